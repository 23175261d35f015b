using System.Globalization;

namespace PelbeTor.Core;

/// <summary>The probe read from the original acquisition parameters, with what it implies for the
/// gradient encoding.</summary>
public sealed record DetectedInstrument(string Probe, string Label, string Notice);

/// <summary>A reviewed gradient calibration as it was computed: the request, the study it was
/// computed for, and the reason shown to the user.</summary>
public sealed record GradientCalibrationRecord(GradientCalibrationRequest Request, string StudyFingerprint, string Explanation, DateTimeOffset CreatedUtc);

/// <summary>The b values (s/m², one per row) a calibration would give, not yet applied.</summary>
public sealed record GradientCalibrationPreview(GradientCalibrationRecord Record, double[] B);

/// <summary>
/// Gradient calibration of a Prime study: every method yields a new b column for a derived copy of
/// the study; the originals and the study itself are never changed. A study encoded with the
/// protected experimental TBO HDO calibration keeps it.
/// </summary>
public static class InstrumentConfiguration
{
    private const string ProtectedTboTag = "TBO_HDO_20260904";

    public static bool ProtectedTbo(PrimeStudy study) => study.EncodingEvidence.Contains(ProtectedTboTag, StringComparison.Ordinal);

    /// <summary>Reads PROBHD from the first experiment's acqus.</summary>
    public static DetectedInstrument Detect(PrimeStudy study)
    {
        string probe = "";
        if (!study.Synthetic && !string.IsNullOrWhiteSpace(study.Root) && study.Rows.Length > 0)
        {
            var acqus = Path.Combine(study.Root, study.Rows[0].Experiment.ToString(CultureInfo.InvariantCulture), "acqus");
            if (File.Exists(acqus))
                probe = File.ReadLines(acqus).Where(l => l.StartsWith("##$PROBHD=", StringComparison.Ordinal))
                    .Select(l => l["##$PROBHD=".Length..].Trim().Trim('<', '>').Trim()).FirstOrDefault() ?? "";
        }
        var label = probe.Length > 0 ? "Sonda (PROBHD): " + probe : "Sonda no disponible en los originales";
        var notice = ProtectedTbo(study)
            ? "Codificación con la calibración experimental TBO protegida; no se sustituye por un valor nominal."
            : study.BSi.Length == 0 ? "Todavía no hay b revisada para esta adquisición."
            : "La etiqueta de sonda no cambia b; la calibración del gradiente se revisa aparte.";
        return new DetectedInstrument(probe, label, notice);
    }

    /// <summary>Computes the b column of a method without applying it. The method must be reviewed
    /// with at least 30 characters of source evidence.</summary>
    public static GradientCalibrationPreview Preview(PrimeStudy study, GradientCalibrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(study); ArgumentNullException.ThrowIfNull(request);
        if (request.Mode is GradientCalibrationMode.None or GradientCalibrationMode.CurrentOnly)
            throw new InvalidOperationException("Elija un método de calibración que cambie b.");
        if (ProtectedTbo(study))
            throw new InvalidOperationException("La calibración experimental TBO protegida se conserva; no se sustituye por otra codificación.");
        if (!request.Reviewed || request.Evidence.Trim().Length < 30)
            throw new InvalidOperationException("Marque la revisión e indique fuente, método y condiciones (mínimo 30 caracteres).");
        int n = study.Rows.Length;
        if (n == 0 || n != study.Spectra.Length) throw new InvalidOperationException("Cada espectro necesita su fila de adquisición.");
        double[] b; string explanation;
        switch (request.Mode)
        {
            case GradientCalibrationMode.RescaleExisting:
                RequireB(study);
                if (!(request.Gmax > 0) || !(request.PreviousGmax > 0)) throw new InvalidOperationException("Ambas Gmax deben ser positivas.");
                double ratio = request.Gmax / request.PreviousGmax;
                b = study.BSi.Select(v => v * ratio * ratio).ToArray();
                explanation = $"b reescalada por (Gmax nueva / anterior)² = ({F(request.Gmax)} / {F(request.PreviousGmax)} {request.GradientUnit})² = {F(ratio * ratio)}.";
                break;
            case GradientCalibrationMode.RectangularPgse:
                if (!(request.Gmax > 0) || !(request.SmallDeltaMs > 0) || !(request.DeltaMs > request.SmallDeltaMs / 3))
                    throw new InvalidOperationException("Gmax, δ y Δ deben ser positivos, con Δ > δ/3.");
                if (study.Rows.Any(r => r.Nucleus != "1H")) throw new InvalidOperationException("El modelo PGSE rectangular aquí usa γ de 1H.");
                if (study.Rows.Any(r => !(r.GradientPercent >= 0) || r.GradientPercent > 100)) throw new InvalidOperationException("Cada fila necesita su porcentaje de gradiente entre 0 y 100.");
                double delta = request.SmallDeltaMs * 1e-3, bigDelta = request.DeltaMs * 1e-3;
                // Stejskal–Tanner for two rectangular pulses: b = (γ·g·δ)²·(Δ − δ/3).
                b = study.Rows.Select(r =>
                {
                    double g = request.Gmax * r.GradientPercent / 100;
                    double q = PelbeTor.Core.Analysis.ProbeCalibration.ProtonGamma * g * delta;
                    return q * q * (bigDelta - delta / 3);
                }).ToArray();
                explanation = $"PGSE rectangular (Stejskal–Tanner): Gmax={F(request.Gmax)} T/m, δ={F(request.SmallDeltaMs)} ms, Δ={F(request.DeltaMs)} ms, γ(1H).";
                break;
            case GradientCalibrationMode.Solute:
                RequireB(study);
                if (!(request.ExpectedD > 0) || !(request.HalfWidthPpm > 0) || !(request.ReferenceTemperatureK > 0))
                    throw new InvalidOperationException("D documentada, semianchura y temperatura deben ser positivas.");
                var fit = Signals.Fit(study, request.Ppm, request.HalfWidthPpm, new CalibrationSettings());
                if (!(fit.MeasuredD > 0)) throw new InvalidOperationException("La ventana del soluto no muestra una atenuación medible.");
                // D·b is what the attenuation fixes, so b scales by measured/documented D.
                double scale = fit.MeasuredD / request.ExpectedD;
                b = study.BSi.Select(v => v * scale).ToArray();
                explanation = $"b escalada por D medida / D documentada = {F(fit.MeasuredD)} / {F(request.ExpectedD)} = {F(scale)} (soluto {F(request.Ppm)} ± {F(request.HalfWidthPpm)} ppm, R²={F(fit.R2)}; D documentada a {F(request.ReferenceTemperatureK)} K, adquisición a {F(study.TemperatureK)} K).";
                break;
            default:
                throw new InvalidOperationException("Método de calibración no disponible en esta ventana.");
        }
        if (b.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidOperationException("La calibración da valores b no válidos.");
        return new GradientCalibrationPreview(new GradientCalibrationRecord(PrimeJson.Clone(request)!, study.Fingerprint,
            explanation + "\n" + request.Evidence.Trim(), DateTimeOffset.UtcNow), b);
    }

    /// <summary>A derived copy of <paramref name="study"/> with the previewed b and its evidence,
    /// refused when the study is not the one the preview was computed for.</summary>
    public static PrimeStudy Apply(PrimeStudy study, GradientCalibrationPreview preview)
    {
        if (preview.Record.StudyFingerprint != study.Fingerprint)
            throw new InvalidOperationException("La vista previa se calculó para otra adquisición; repítala.");
        if (ProtectedTbo(study)) throw new InvalidOperationException("La calibración experimental TBO protegida se conserva.");
        if (preview.B.Length != study.Spectra.Length) throw new InvalidOperationException("La vista previa no tiene un valor b por espectro.");
        var derived = PrimeJson.Clone(study)!;
        derived.Id = Guid.NewGuid();
        derived.BSi = preview.B.ToArray();
        derived.EncodingEvidence = $"Calibración {preview.Record.Request.Mode} ({preview.Record.CreatedUtc:yyyy-MM-dd HH:mm} UTC): {preview.Record.Explanation}";
        return derived.Seal();
    }

    private static void RequireB(PrimeStudy study)
    {
        if (study.BSi.Length != study.Spectra.Length) throw new InvalidOperationException("Este método necesita una b revisada por espectro.");
    }

    private static string F(double value) => value.ToString("G6", CultureInfo.InvariantCulture);
}
