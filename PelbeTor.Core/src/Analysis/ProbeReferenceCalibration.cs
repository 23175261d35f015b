/*
 * Evaluate checks one gradient ramp measured on a reference of known diffusion coefficient, fits
 * its attenuation through ScientificEngine.Fit and turns the negative slope into an absolute
 * gradient using the acquisition timing factor. It returns a copy of the measurement that carries
 * the fit, the timing settings, the gradient and a SHA-256 digest of every input. CreateProfile
 * expects such an evaluated measurement and builds a disabled absolute-mode probe profile from it,
 * then validates it through ProbeProfiles.Validate. ProbeSeriesEvidence holds versioned fit
 * evidence for several ramps.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// Un punto medido de una rampa de gradiente.
/// </summary>
public sealed record ProbeReferencePoint(
    string SpectrumId, double GradientPercent, double Intensity, bool Included)
{
    /// <summary>
    /// Index is init-only and outside the positional constructor, so it stays 0 unless set;
    /// Evaluate numbers points by list position instead.
    /// </summary>
    public int Index { get; init; }
}

/// <summary>
/// Deriva G100 desde una rampa medida sobre una referencia de D conocida.
/// </summary>
public static class ProbeReferenceCalibration
{
    /// <summary>
    /// Deriva el gradiente absoluto del ajuste de atenuación de la referencia
    /// con el modelo de tiempos adquirido.
    /// </summary>
    public static ProbeReferenceMeasurement Evaluate(
        ProbeReferenceMeasurement context,
        IReadOnlyList<ProbeReferencePoint> points,
        AnalysisSettings settings,
        double? normalizationIntensity = null)
    {
        // Lists with fewer than 3 or more than 2000 points are rejected before any other check
        // runs.
        if (points.Count is < 3 or > 2000)
        {
            throw new ArgumentException(
                "La calibración requiere entre 3 y 2000 puntos de una única rampa.");
        }

        // A string that is only spaces counts as missing; the evidence text is later hashed and
        // copied verbatim into the profile evidence.
        if (string.IsNullOrWhiteSpace(context.AcquisitionKey)
            || string.IsNullOrWhiteSpace(context.ReferenceTraceId)
            || string.IsNullOrWhiteSpace(context.ReferenceDiffusionEvidence))
        {
            throw new ArgumentException(
                "Documenta adquisición, referencia y fuente de D a la temperatura real.");
        }

        // NaN and infinity fail IsFinite, so only strictly positive finite values pass; D is in
        // units of 10⁻⁹ m²/s.
        if (!double.IsFinite(context.ReferenceDiffusion1e9)
            || context.ReferenceDiffusion1e9 <= 0
            || !double.IsFinite(context.TemperatureKelvin)
            || context.TemperatureKelvin <= 0)
        {
            throw new ArgumentException("D de referencia y temperatura deben ser positivos.");
        }

        // An unsupported waveform always fails. For SMSQ, an empty waveform name passes, and a
        // non-empty one passes only if it equals SMSQ10.100, ignoring case.
        if (!settings.WaveformSupported
            || (settings.Shape == GradientShape.Smsq
                && settings.GradientWaveformName.Length > 0
                && !settings.GradientWaveformName.Equals(
                    "SMSQ10.100", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException(
                "La forma adquirida debe corresponder a un modelo admitido antes de calibrar.");
        }

        // Gradients must lie within -100 to 100 percent. Included is not checked, so excluded
        // points still pass. IDs compare ordinally, so "A" and "a" count as distinct.
        if (points.Any(p =>
                !double.IsFinite(p.GradientPercent) || p.GradientPercent is < -100.0 or > 100.0
                || !double.IsFinite(p.Intensity))
            || points.Select(p => p.SpectrumId).Distinct(
                StringComparer.Ordinal).Count() != points.Count)
        {
            throw new ArgumentException(
                "Puntos no finitos, gradientes fuera de porcentaje o identidades repetidas.");
        }

        // Each DataPoint gets its position in the list as its index, and a null
        // normalizationIntensity is passed through unchanged.
        var fit = ScientificEngine.Fit(
            points.Select((p, i) => new DataPoint
                {
                    Index = i,
                    GradientPercent = p.GradientPercent,
                    Intensity = p.Intensity,
                    Included = p.Included
                })
                .ToArray(),
            normalizationIntensity);

        // A zero slope is rejected too, because the square root below needs a strictly positive
        // numerator.
        if (fit.Slope >= 0)
        {
            throw new ArgumentException("La referencia debe atenuarse: la pendiente debe ser negativa.");
        }

        // Gamma and every timing setting feed one factor; the waveform name is not part of it.
        var factor = ScientificEngine.TimingFactor(
            settings.Gamma,
            settings.DeltaMilliseconds,
            settings.BigDeltaMilliseconds,
            settings.BppGapMilliseconds,
            settings.Sequence,
            settings.Shape,
            settings.SmsqTimingModel);

        // The gradient is derived as G = sqrt(-slope / (D·10⁻⁹·factor)), with D converted to m²/s.
        // For example, slope -0.5, D 2.0 and factor 1e8 give 0.5 / 0.2 = 2.5, so G ≈ 1.58. Results
        // that are not finite, not positive or above 100 are rejected.
        var gradient = Math.Sqrt(-fit.Slope
            / (context.ReferenceDiffusion1e9 * 1e-9 * factor));
        if (!double.IsFinite(gradient) || gradient <= 0 || gradient > 100)
        {
            throw new ArgumentException("El gradiente derivado no es válido.");
        }

        // Changing any of these fields, including the order or Included flag of a point, changes
        // the digest.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                context.AcquisitionKey,
                context.ReferenceTraceId,
                context.ReferencePpm,
                context.Solvent,
                context.Nucleus,
                context.TemperatureKelvin,
                context.ReferenceDiffusion1e9,
                context.ReferenceDiffusionEvidence,
                settings.Gamma,
                settings.DeltaMilliseconds,
                settings.BigDeltaMilliseconds,
                settings.BppGapMilliseconds,
                settings.Sequence,
                settings.Shape,
                settings.SmsqTimingModel,
                normalizationIntensity,
                points
            },
            ProbeProfiles.SerializerOptions);
        // Lowercase hex of a SHA-256 hash is always 64 characters, which is the length
        // CreateProfile checks.
        var digest = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();

        // The with expression copies context and leaves the original unchanged. Without an
        // explicit normalization, the stored value falls back to the first listed point's
        // intensity, even when that point is excluded.
        return context with
        {
            Model = "absolute-timing",
            Sequence = settings.Sequence.ToString(),
            Shape = settings.Shape.ToString(),
            SmsqTimingModel = settings.SmsqTimingModel,
            WaveformName = settings.GradientWaveformName,
            DeltaLobeMs = settings.DeltaMilliseconds,
            BigDeltaMs = settings.BigDeltaMilliseconds,
            BppGapMs = settings.BppGapMilliseconds,
            Gamma = settings.Gamma,
            Fit = new ProbeReferenceFit
            {
                Slope = fit.Slope,
                Intercept = fit.Intercept,
                RSquared = fit.RSquared,
                StandardError = fit.StandardError,
                Count = fit.Count
            },
            NormalizationIntensity = normalizationIntensity ?? points[0].Intensity,
            GradientTeslaPerMeter = gradient,
            InputSha256 = digest,
            Points = points.ToArray()
        };
    }

    /// <summary>Perfil custom inactivo a partir de la medida de referencia.</summary>
    /// <remarks>
    /// Crea sólo un borrador inactivo.
    /// </remarks>
    public static ProbeProfile CreateProfile(
        ProbeReferenceMeasurement measurement,
        string name,
        string family,
        string serial,
        string instrument)
    {
        // These checks only test whether the measurement looks evaluated: at least three included
        // points, a negative slope and a 64-character digest. The digest content itself is not
        // recomputed.
        if (measurement.IncludedCount < 3
            || measurement.Slope >= 0
            || measurement.InputSha256.Length != 64)
        {
            throw new ArgumentException("Evalúa y revisa primero el ajuste de la referencia.");
        }

        // G17 writes doubles with enough digits to round-trip exactly, while ppm uses G8. The same
        // text becomes both evidence fields.
        var evidence =
            $"G100 derivado del ajuste de referencia {measurement.ReferenceName}, " +
            $"{measurement.ReferencePpm:G8} ppm; Dref={measurement.ReferenceDiffusion1e9:G17} " +
            $"×10⁻⁹ m²/s a {measurement.TemperatureKelvin:G17} K ({measurement.Solvent}). " +
            $"{measurement.ReferenceDiffusionEvidence} Pendiente={measurement.Slope:G17}; " +
            $"R²={measurement.RSquared:G17}; SE(m)={measurement.SlopeStandardError:G17}; " +
            $"n={measurement.IncludedCount}; δlóbulo={measurement.DeltaLobeMs:G17} ms; " +
            $"Δ={measurement.BigDeltaMs:G17} ms; gap={measurement.BppGapMs:G17} ms; " +
            $"{measurement.Sequence}/{measurement.Shape}/{measurement.SmsqTimingModel}; " +
            $"entrada SHA-256 {measurement.InputSha256}. " +
            "SE(m) no es incertidumbre total de G100.";

        // The Id is "custom-" followed by 32 hex digits from the GUID. A blank serial or
        // instrument gives an empty array rather than a blank entry. Enabled stays false, so the
        // result is only a draft.
        var profile = new ProbeProfile
        {
            Id = "custom-" + Guid.NewGuid().ToString("N"),
            Name = name.Trim(),
            ProbeFamily = family.Trim(),
            Serials = string.IsNullOrWhiteSpace(serial)
                ? Array.Empty<string>()
                : [serial.Trim()],
            Instruments = string.IsNullOrWhiteSpace(instrument)
                ? Array.Empty<string>()
                : [instrument.Trim()],
            Nucleus = measurement.Nucleus,
            Gamma = measurement.Gamma,
            Enabled = false,
            Mode = "absolute",
            AbsoluteGradientTeslaPerMeter = measurement.GradientTeslaPerMeter,
            AbsoluteGradientSource = "manual-calibration",
            AbsoluteGradientEvidence = evidence,
            Source = "Reference attenuation fit · " + measurement.AcquisitionKey,
            Evidence = evidence,
            CalibrationDate = measurement.AcquiredAtUtc.ToString("yyyy-MM-dd")
        };

        // Validation errors from ProbeProfiles propagate to the caller, and no profile is returned
        // in that case.
        ProbeProfiles.Validate(profile);
        return profile;
    }
}

/// <summary>
/// Evidencia agregada de los ajustes de una serie de rampas.
/// </summary>
public sealed record ProbeSeriesEvidence
{
    /// <summary>
    /// The defaults give version 1, an empty selection and an empty, non-null ramp array.
    /// </summary>
    public int Version { get; init; } = 1;

    public string SelectedRampId { get; init; } = "";

    public ProbeRampFitEvidence[] Ramps { get; init; } = Array.Empty<ProbeRampFitEvidence>();
}
