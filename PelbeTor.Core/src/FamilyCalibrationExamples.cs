namespace PelbeTor.Core;

// Synthetic validation fixtures do not contain experimental evidence.
// / Los datos sintéticos están marcados como sin evidencia experimental.
public static class FamilyCalibrationExamples
{
    /// <summary>
    /// Builds a fixed, synthetic nine-sample calibration on an exact log-log line, with a declared
    /// partition and covariance.
    /// </summary>
    public static FamilyCalibrationRequest Request()
    {
        // Nine samples from 1 to 100 kDa.
        // / Nueve muestras de 1 a 100 kDa.
        var samples = Enumerable.Range(0, 9)
            .Select(i =>
            {
                // Exponents run 3.0 to 5.0 in steps of 0.25, so masses span 1,000 to 100,000.
                var exponent = 3.0 + i * 0.25;
                var mass = Math.Pow(10.0, exponent);
                // Lies exactly on log10(D) = -0.5 log10(M) + 1.5: mass 1e3 gives D = 10^0 = 1.0
                // and mass 1e5 gives D = 10^-1 = 0.1, matching the declared domain bounds.
                var diffusion = Math.Pow(10.0, -0.5 * exponent + 1.5);
                // Uncertainties are mass and D times ln(10) times 0.015, i.e. a standard error of
                // 0.015 in log10, whose square 0.000225 is the diagonal variance declared below.
                return new FamilyCalibrationMeasurement
                {
                    Id = "synthetic-" + i,
                    PreparationId = "synthetic-prep-" + i,
                    LotId = "synthetic-lot-" + i,
                    // Rows 2 and 6 are reserved from training by declared role.
                    // / Las filas 2 y 6 se reservan de entrenamiento.
                    Role = i is 2 or 6 ? "validation" : i == 4 ? "external" : "training",
                    D = diffusion,
                    Mass = mass,
                    DStandardUncertainty = diffusion * Math.Log(10.0) * 0.015,
                    MassStandardUncertainty = mass * Math.Log(10.0) * 0.015,
                    DEvidence = "Synthetic declared Gaussian log error",
                    MassEvidence = "Synthetic known reference values, not experimental standards",
                    TemperatureK = 293.0,
                    Concentration = 0.01,
                    Provenance = "Analytic fixture log10(D9)=-0.5 log10(M Da)+1.5"
                };
            }).ToArray();
        // The covariance is 18 by 18 because each of the nine samples contributes two log
        // observations, D and mass; off-diagonal zeros encode independence.
        return new FamilyCalibrationRequest
        {
            Metadata = new FamilyCalibrationMetadata
            {
                Family = "SYNTHETIC-linear-polymer",
                Architecture = "linear",
                Solvent = "CDCl3",
                Signal = "1H region 4.4 ppm",
                Instrument = "synthetic instrument",
                Protocol = "synthetic-local-v1",
                MassReferenceKind = "monodisperse",
                MassReferenceMethod = "synthetic exact masses",
                Provenance = "Analytic teaching example, NOT experimental validation",
                Origin = "synthetic",
                References = ["https://doi.org/10.6028/NIST.IR.4834"]
            },
            Domain = new FamilyCalibrationDomain
            {
                MinimumD = 0.1, MaximumD = 1.0, MinimumMass = 1_000, MaximumMass = 100_000,
                MinimumTemperatureK = 293.0, MaximumTemperatureK = 293.0,
                MinimumConcentration = 0.01, MaximumConcentration = 0.01,
                Evidence = "Synthetic declared domain; observed training range still restricts it."
            },
            Samples = samples,
            // Independent Gaussian log errors are declared as their full diagonal
            // covariance before fitting.
            // / Los errores gaussianos logarítmicos se declaran de forma congruente.
            CovarianceReviewed = true,
            CovarianceEvidence = "Synthetic independent log errors; diagonal full observation covariance declared before fit",
            LogObservationCovariance = Enumerable.Range(0, 18).Select(i => Enumerable.Range(0, 18)
                .Select(j => i == j ? 0.000225 : 0.0).ToArray()).ToArray(),
            PartitionEvidence = "Preparations and lots reserved in advance: rows 2/6 validation, row 4 external; never used in training."
        };
    }
}
