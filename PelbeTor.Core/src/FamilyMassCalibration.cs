/*
 * Fits a straight line between log10 of D and log10 of molar mass for one family and set of
 * conditions, using independent preparations. It returns the line as a calibration that can turn a
 * measured D back into a mass. Fit validates the samples, splits them by the ValidationOnly flag,
 * fits the training points by least squares, and scores the held-out points by the RMSE of their
 * predicted log10 mass. Estimate inverts the stored line, but only inside the training D range
 * that Fit recorded.
 */
namespace PelbeTor.Core;

public sealed record CalibrationSample(string PreparationId, double D, double MolarMass, bool ValidationOnly);
public sealed record FamilyCalibration(string Family, string Conditions, string InputHash,
    double Slope, double Intercept, double MinimumD, double MaximumD, double? ValidationRmseLog10Mass,
    int TrainingPreparations, int ValidationPreparations, string Notice)
{
    public double Estimate(double d)
    {
        // Any D outside the training range, with both bounds counted as valid, is rejected so the
        // line is never extrapolated.
        if (!double.IsFinite(d) || d < MinimumD || d > MaximumD) throw new ArgumentException("D fuera del dominio de calibración; no se extrapola.");
        // Inverts log10(D) = Slope·log10(M) + Intercept; with Slope -0.5, Intercept 2 and d = 1,
        // log10(M) = (0 - 2) / -0.5 = 4, so M = 10000.
        return Math.Pow(10.0, (Math.Log10(d) - Intercept) / Slope);
    }
}

/// <summary>Calibración empírica D–M (OLS en log–log). Mínimo 4 masas de preparaciones independientes.
/// Se reservan preparaciones sin uso de ajuste (validación de RMSE), nunca una réplica del mismo punto.
/// PS/PPG siguen con su recta propia.</summary>
public static class FamilyMassCalibration
{
    public static FamilyCalibration Fit(string family, string conditions, CalibrationSample[] samples)
    {
        // Preparation ids must be unique across training and validation together, so one
        // preparation cannot serve in both sets.
        if (string.IsNullOrWhiteSpace(family) || string.IsNullOrWhiteSpace(conditions) ||
            samples.Any(s => string.IsNullOrWhiteSpace(s.PreparationId) || !double.IsFinite(s.D) || s.D <= 0 || !double.IsFinite(s.MolarMass) || s.MolarMass <= 0)
            || samples.Select(s => s.PreparationId).Distinct().Count() != samples.Length)
            throw new ArgumentException("Preparaciones independientes, D/M positivas y condiciones documentadas requeridas; no reutilizar una preparación entre ajuste y validación.");
        var training = samples.Where(s => !s.ValidationOnly).ToArray();
        var validation = samples.Where(s => s.ValidationOnly).ToArray();
        // Four distinct masses, not just four rows, keep the spread of log10 mass nonzero, so den
        // below cannot be zero.
        if (training.Length < 4 || training.Select(s => s.MolarMass).Distinct().Count() < 4)
            throw new ArgumentException("≥4 masas de preparaciones independientes para ajustar.");
        var mx = training.Average(s => Math.Log10(s.MolarMass)); var my = training.Average(s => Math.Log10(s.D));
        var den = training.Sum(s => Math.Pow(Math.Log10(s.MolarMass) - mx, 2));
        var slope = training.Sum(s => (Math.Log10(s.MolarMass) - mx) * (Math.Log10(s.D) - my)) / den;
        var intercept = my - slope * mx;
        // D must fall as mass rises by more than a tiny margin; this check also rejects a NaN or
        // infinite slope.
        if (!double.IsFinite(slope) || slope >= -1e-6) throw new InvalidOperationException("No se ha obtenido una relación decreciente D–M resoluble.");
        var min = training.Min(s => s.D); var max = training.Max(s => s.D);
        // Held-out points must lie within the training D range, the same domain Estimate later
        // enforces.
        if (validation.Any(s => s.D < min || s.D > max)) throw new ArgumentException("Validación fuera del dominio de ajuste: ampliar las muestras, no extrapolar.");
        // Each residual is the predicted log10 mass from the inverted line minus the reference
        // log10 mass; with no validation rows the RMSE stays null.
        double? rmse = validation.Length == 0 ? null : Math.Sqrt(validation.Average(s => Math.Pow((Math.Log10(s.D) - intercept) / slope - Math.Log10(s.MolarMass), 2)));
        // The hash covers family, conditions and every sample, including the validation ones.
        return new FamilyCalibration(family, conditions, ScientificReliability.Hash(new { family, conditions, samples }), slope, intercept,
            min, max, rmse, training.Length, validation.Length,
            "OLS log10(D)=a·log10(M)+b. Calibración empírica por familia/condiciones; la M de referencia y su incertidumbre " +
            "deben documentarse. RMSE reservado no es incertidumbre individual ni validación absoluta. No modifica PS/PPG ni la calibración TBO. Sin validación reservada: exploratoria.");
    }
}
