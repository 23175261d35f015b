/*
 * Decides whether a set of acquired spectra carries enough probe and waveform provenance to take
 * on one embedded, hash-checked gradient calibration profile, and writes that profile into
 * analysis settings when allowed. Assess reads each spectrum's acquisition parameters, requires
 * one shared identity, checks probe header, instrument, frequency, pulse program, waveform name
 * and stored file hashes, and returns a status with evidence and warnings. Apply copies a
 * permitted assessment into AnalysisSettings. ValidateAppliedSettings later confirms those
 * settings still match the profile. The profile is loaded once, and its effective gradient is
 * recomputed from it on each access.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeTor.Core.IO;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// TBO_HDO_20260904_temperature_adjusted_v1: perfil HDO adquirido.
/// Solo se aplica sobre la comprobación de procedencia de este perfil.
/// </summary>
public static class ProbeCalibration
{
    public const string TboId = "TBO_HDO_20260904_temperature_adjusted_v1";
    /// <summary>
    /// Hex SHA-256 that the embedded profile bytes must match before they are parsed. The
    /// comparison ignores case.
    /// </summary>
    public const string TboProfileSha256 = "33cd7523715204b3d1bd6aaf5bc8aea69586950a14e92847178e67cc704bea18";
    /// <summary>
    /// Compared against the serial pattern taken from the PROBHD header in Assess.
    /// </summary>
    public const string TboProbeSerial = "Z148626_0002";
    /// <summary>
    /// Compared, ignoring case, with the hash of each spectrum's stored waveform file and pulse
    /// program file, respectively.
    /// </summary>
    public const string TboWaveformSha256 = "85b3e903dda475b283ac2575e55b69296c94725f946dd728c6965af98cf8e240";
    public const string TboPulseSha256 = "2219e346e7e422a68da6f4001857ddafc46c50b0e508f4c16d932c5870748dca";
    public const double ProtonGamma = 2.6752218744e8; // rad s^-1 T^-1
    /// <summary>
    /// Lazy with its default mode caches the result of the first call. A missing or altered
    /// resource therefore throws the same exception on every later access to the profile.
    /// </summary>
    private static readonly Lazy<JsonDocument> Reference = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelbeTor.TboCalibration.json")
            ?? throw new InvalidDataException("Falta el perfil experimental TBO.");
        // Copies the stream to memory so that the exact bytes that were hashed are the ones
        // parsed.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(TboProfileSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("El perfil TBO no coincide con su huella documentada.");
        }

        return JsonDocument.Parse(bytes);
    });
    /// <summary>
    /// The profile stores diffusion scaled by 1e9, so a Dref_1e9 of 2.0 gives 2.0e-9.
    /// </summary>
    public static double ReferenceDiffusion => Reference.Value.RootElement.GetProperty("Dref_1e9").GetDouble() * 1e-9;
    public static double ReferenceSlopeMagnitude => Reference.Value.RootElement.GetProperty("slope_abs").GetDouble();

    /// <summary>
    /// Solves slope = D·K·G² for G, with the timing factor K built from the profile's times and
    /// half of delta_ms passed as the lobe duration. For example, slope_abs 4, D 2e-9 and K 5e8
    /// give sqrt(4/1) = 2 T/m.
    /// </summary>
    public static double EffectiveGradientTeslaPerMeter
    {
        get
        {
            var p = Reference.Value.RootElement;
            double factor = ScientificEngine.TimingFactor(
                ProtonGamma, p.GetProperty("delta_ms").GetDouble() / 2.0, p.GetProperty("Delta_ms").GetDouble(), p.GetProperty("recovery_ms").GetDouble(),
                PulseSequence.SteBpp, GradientShape.Smsq, "legacy-tbo-0.32525");
            return Math.Sqrt(ReferenceSlopeMagnitude / (ReferenceDiffusion * factor));
        }
    }

    /// <summary>
    /// Tries a key named GPNAM plus the index first, then element index of the GPNAM array, then
    /// falls back to an empty string.
    /// </summary>
    public static string WaveformName(JcampParameters p, int index = 6)
        => p.Text($"GPNAM{index}") ?? p.TextArrayValue("GPNAM", index) ?? "";

    /// <summary>
    /// Whole-word, case-insensitive tests run in order, so a header naming both TBO and TBI gives
    /// "TBO". "TBI LF" gives "TBI_LF", and BBO also maps to "BBFO".
    /// </summary>
    public static string ProbeFamily(string header)
    {
        if (Regex.IsMatch(header, @"\bTBO\b", RegexOptions.IgnoreCase)) return "TBO";
        if (Regex.IsMatch(header, @"\bTBI\b", RegexOptions.IgnoreCase)) return Regex.IsMatch(header, @"\bLF\b", RegexOptions.IgnoreCase) ? "TBI_LF" : "TBI";
        if (Regex.IsMatch(header, @"\b(BBFO|BBO)\b", RegexOptions.IgnoreCase)) return "BBFO";
        return "Unknown";
    }

    /// <summary>
    /// Trims the value, then requires an exact match ignoring case, so " rect " is accepted while
    /// "SMSQ10" is not.
    /// </summary>
    public static bool SupportedWaveform(string value)
    {
        var normalized = value.Trim();
        return new[] { "SMSQ10.100", "SINE.100", "SIN.100", "RECT", "RECTANGULAR", "RECT.100" }.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public static ProbeCalibrationAssessment Assess(IReadOnlyList<Spectrum> spectra)
    {
        // An empty list, or any spectrum lacking acquisition data, returns an assessment with only
        // a warning and no identity fields filled.
        if (spectra.Count == 0 || spectra.Any(s => s.Acquisition is null))
        {
            return new ProbeCalibrationAssessment { Warnings = ["Sin procedencia de sonda adquirida; no se asigna calibración por nombre de carpeta o título."] };
        }

        var sources = spectra.Select(s => s.Acquisition!).ToArray();
        var parameters = sources.Select(s => JcampParameters.FromValues(s.Parameters)).ToArray();
        // Builds a six-field key per spectrum, where a missing text renders as empty. The check
        // requires exactly one distinct key, so two spectra that differ only in BF1 count as mixed
        // evidence.
        if (sources.Select((_, i) =>
                $"{parameters[i].Text("PROBHD")}|{parameters[i].Text("INSTRUM")}|{parameters[i].Text("NUC1")}|{parameters[i].Text("PULPROG")}|{parameters[i].Scalar("BF1")}|{WaveformName(parameters[i], sources[i].GradientArrayIndex)}")
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            return new ProbeCalibrationAssessment { Status = "mixed-instrument-evidence", Warnings = ["Sonda, instrumento, núcleo, frecuencia o forma diferentes; no se transfiere una calibración común."] };
        }

        // From here the first spectrum's parameters stand for all of them, while waveform evidence
        // and file hashes are still checked on every source.
        var p = parameters[0];
        string header = p.Text("PROBHD") ?? "";
        string family = ProbeFamily(header);
        // Takes the first whole word made of a letter, digits, an underscore and digits, such as
        // "Q12_3". The result is empty when the header has none.
        string serial = Regex.Match(header, @"\b[A-Z]\d+_\d+\b", RegexOptions.IgnoreCase).Value;
        string instrument = p.Text("INSTRUM") ?? "";
        string waveform = WaveformName(p, sources[0].GradientArrayIndex);
        bool supported = SupportedWaveform(waveform);
        // Applies only to SMSQ10.100 spectra that have waveform evidence. A missing area factor
        // counts as 0 and so fails the 0.9 check.
        bool waveformMismatch = sources.Any(s => s.WaveformEvidence is { } w
            && waveform.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase)
            && (Math.Abs((w.AreaFactor ?? 0) - 0.9) > 1e-9 || !w.ShapeParameters.Contains("SmoothedSquare", StringComparison.OrdinalIgnoreCase)));
        supported &= !waveformMismatch;
        var evidence = new List<string>
        {
            $"Identidad leída de acqus: PROBHD={header}; INSTRUM={instrument}; BF1={p.Text("BF1")}",
            $"Forma del canal de difusión: GPNAM[{sources[0].GradientArrayIndex}]={waveform}",
        };
        var warnings = new List<string>();
        if (!supported) warnings.Add(waveformMismatch ? "El archivo de forma contradice SMSQ10.100/área 0.9; no se aplica el modelo." : "Forma adquirida no reconocida; seleccione y documente un modelo válido.");
        // Requires the exact acquired identity: the serial, the TBO family, instrument "spect",
        // BF1 within 0.001 of 500.13, and case-sensitive NUC1 and PULPROG values.
        bool hdo = serial.Equals(TboProbeSerial, StringComparison.OrdinalIgnoreCase) && family == "TBO" && instrument.Equals("spect", StringComparison.OrdinalIgnoreCase)
            && p.Scalar("BF1") is { } bf1 && Math.Abs(bf1 - 500.13) < 1e-3 && p.Text("NUC1") == "1H"
            && p.Text("PULPROG") == "stebpgp1s1d" && waveform.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase);
        // Also requires gradient channel 6 on every spectrum, plus positive P30 and D20 and a
        // non-negative D16, which are the inputs to the timing formula recorded in the evidence.
        bool identityComplete = hdo && supported && sources.All(s => s.GradientArrayIndex == 6) && parameters.All(a => a.ArrayValue("P", 30) is > 0 && a.ArrayValue("D", 20) is > 0 && a.ArrayValue("D", 16) is >= 0);
        // Needs both hashes present and equal on every spectrum. Missing waveform evidence makes
        // the comparison null, which counts as false.
        bool evidenceMatch = sources.All(s => s.WaveformEvidence?.Sha256.Equals(TboWaveformSha256, StringComparison.OrdinalIgnoreCase) == true
            && s.PulseProgramFileSha256.Equals(TboPulseSha256, StringComparison.OrdinalIgnoreCase));
        // Counts only evidence that is present and differs; an empty pulse hash is treated as
        // missing. Missing files therefore leave the review path open, while differing files block
        // the match.
        bool hasDifferentEvidence = sources.Any(s => s.WaveformEvidence is { } w && !w.Sha256.Equals(TboWaveformSha256, StringComparison.OrdinalIgnoreCase)
            || s.PulseProgramFileSha256.Length > 0 && !s.PulseProgramFileSha256.Equals(TboPulseSha256, StringComparison.OrdinalIgnoreCase));
        // A declared gradient list in fraction or percent units with a finite absolute gradient
        // blocks the match when that gradient is more than 1e-10 away from the profile's effective
        // value.
        bool declaredListConflict = identityComplete && sources.Any(s => s.GradientSource is "declared-list" or "operator-declared-list" && s.GradientList is
            { PercentValues: not null, Unit: GradientListUnit.MaxFraction or GradientListUnit.MaxPercent, GradientTeslaPerMeter: { } g } && double.IsFinite(g)
            && Math.Abs(g - EffectiveGradientTeslaPerMeter) > 1e-10);
        bool matched = identityComplete && !hasDifferentEvidence && !declaredListConflict;
        if (hasDifferentEvidence && identityComplete) warnings.Add("El programa o forma guardados difieren de la calibración; no se transfiere automáticamente ni con confirmación simple.");
        if (declaredListConflict) warnings.Add("La lista física usa otra calibración de G máximo; revise su conversión antes de cambiar la escala.");
        if (matched)
        {
            evidence.Add($"Calibración HDO experimental {TboId}; SHA-256 {TboProfileSha256}");
            evidence.Add("δeff=2·P30/1000 ms; Δ=D20·1000 ms; τ=D16·1000 ms. G100 efectivo derivado del patrón, no el nominal de la sonda.");
            warnings.Add("Dref térmico es una aproximación Arrhenius local ponderada por los gradientes; incertidumbre de referencia y modelo térmico no cuantificada. SE de pendiente no es incertidumbre total.");
            // Reached when the identity matches but files are missing, which yields review-only
            // status.
            if (!evidenceMatch) warnings.Add("Faltan archivos de programa/forma verificables; coincidencia de metadatos propuesta para revisión explícita.");
        }
        else if (family is "TBI" or "TBI_LF" or "BBFO")
        {
            warnings.Add("Existe una receta histórica de esta familia, sin trazabilidad de este identificador de sonda; requiere calibración o revisión documentada. No se aplica por pertenencia a la familia.");
        }

        // Status is matched-experimental-profile when the files match, compatible-metadata-review
        // when only the metadata matches, and otherwise depends on the family. Any TBO header gets
        // the nominal gradient even without a match.
        return new ProbeCalibrationAssessment
        {
            ProbeFamily = family,
            ProbeHeader = header,
            ProbeSerial = serial,
            Instrument = instrument,
            ProbeSource = "acqus / PROBHD",
            GradientWaveformName = waveform,
            WaveformSource = sources[0].WaveformEvidence?.Path ?? "acqus / GPNAM",
            WaveformSupported = supported,
            Status = matched ? (evidenceMatch ? "matched-experimental-profile" : "compatible-metadata-review") : family is "TBI" or "TBI_LF" or "BBFO" ? "historical-recipe-review" : "no-matching-calibration",
            CalibrationId = matched ? TboId : "",
            ProfileSha256 = matched ? TboProfileSha256 : "",
            EffectiveGradientTeslaPerMeter = matched ? EffectiveGradientTeslaPerMeter : null,
            NominalGradientTeslaPerMeter = family == "TBO" ? 0.535 : null,
            CanApplyAutomatically = matched && evidenceMatch,
            CanApplyAfterReview = matched,
            Evidence = evidence,
            Warnings = warnings,
            Equation = SmsqEquation(PulseSequence.SteBpp, "legacy-tbo-0.32525"),
        };
    }

    /// <summary>
    /// Proceeds only when the assessment allows automatic use, or when the caller passes
    /// explicitlyReviewed and review is permitted.
    /// </summary>
    public static void Apply(AnalysisSettings settings, ProbeCalibrationAssessment assessment, bool explicitlyReviewed = false)
    {
        if (!assessment.CanApplyAutomatically && (!explicitlyReviewed || !assessment.CanApplyAfterReview))
        {
            throw new InvalidOperationException("No hay calibración experimental compatible con procedencia suficiente.");
        }

        // Clears any applied probe profile and disables the reference option, then overwrites
        // shape, sequence, timing model and gradient with the profile's fixed choices.
        settings.AppliedProbeProfile = null;
        settings.Shape = GradientShape.Smsq;
        settings.Sequence = PulseSequence.SteBpp;
        settings.SmsqTimingModel = "legacy-tbo-0.32525";
        settings.GradientWaveformName = "SMSQ10.100";
        settings.WaveformSupported = true;
        // Assess sets this value whenever CanApplyAfterReview is true. A hand-built assessment
        // without it throws when its Value is read.
        settings.GradientTeslaPerMeter = assessment.EffectiveGradientTeslaPerMeter!.Value;
        // Stores the gradient as it stood at application so that ValidateAppliedSettings can
        // detect later edits to GradientTeslaPerMeter.
        settings.GradientCalibrationAppliedGmax = settings.GradientTeslaPerMeter;
        settings.GradientCalibrationId = assessment.CalibrationId;
        settings.GradientCalibrationProfileSha256 = assessment.ProfileSha256;
        settings.Gamma = ProtonGamma;
        settings.UseReference = false;
        // Joins evidence, warnings, the equation text and a note on how the profile was permitted
        // into one record.
        settings.GradientCalibrationEvidence = string.Join(" ", [.. assessment.Evidence, .. assessment.Warnings]) + " " + assessment.Equation
            + (explicitlyReviewed ? " Aplicación revisada explícitamente por el operador." : " Archivos de forma y programa coincidentes con la referencia.");
    }

    public static void ValidateAppliedSettings(AnalysisSettings s)
    {
        // An empty id means no calibration was applied, so nothing is checked.
        if (s.GradientCalibrationId.Length == 0) return;
        // Recomputes the effective gradient from the embedded profile, so the settings stay tied
        // to it. Gradients must agree within 1e-10 and gamma within 1e-3 rad s^-1 T^-1.
        if (s.GradientCalibrationId != TboId || s.GradientCalibrationProfileSha256 != TboProfileSha256
            || s.GradientCalibrationAppliedGmax is not { } gAtApply || !double.IsFinite(gAtApply)
            || !double.IsFinite(s.GradientTeslaPerMeter) || !double.IsFinite(s.Gamma)
            || Math.Abs(gAtApply - EffectiveGradientTeslaPerMeter) > 1e-10
            || Math.Abs(s.GradientTeslaPerMeter - gAtApply) > 1e-10
            || s.Shape != GradientShape.Smsq || s.Sequence != PulseSequence.SteBpp || s.SmsqTimingModel != "legacy-tbo-0.32525"
            || Math.Abs(s.Gamma - ProtonGamma) > 1e-3)
        {
            throw new InvalidOperationException("Los parámetros ya no corresponden a la calibración aplicada. Revise o vuelva a aplicar la calibración detectada.");
        }
    }

    /// <summary>
    /// Returns descriptive text only. The model string is tested first, and the sequence matters
    /// only when the model is not one of the two named ones.
    /// </summary>
    public static string SmsqEquation(PulseSequence sequence, string model)
    {
        if (model == "literal-probe-recipes-0.32525")
            return "Modelo literal de las recetas de sonda: K=γ² δeff²·0.81·(Δ−0.32525·δeff−1 ms/2), δeff=2δlóbulo. Los tiempos se convierten a segundos para K; Dref no recibe una corrección térmica implícita.";
        if (model == "legacy-tbo-0.32525")
            return "Modelo literal TBO: K=γ² δeff²·0.81·(Δ−0.32525·δeff−τ/2), δeff=2δlóbulo. Tiempos en segundos; G100 efectivo=√(|mref|/(Dref·Kref)). Se conserva el coeficiente original de calibracion_tbo.py.";
        return sequence == PulseSequence.SteBpp
            ? "SMSQ10.100 (Sinnaeve 2012, tablas 1–2): K=γ² δeff²·0.81·[Δ−((6344π²−207)/(19440π²))δeff−τ/2]; δeff=2δlóbulo. DOI 10.1002/cmr.a.21223."
            : "SMSQ10.100 (Sinnaeve 2012, tabla 2): K=γ²δ²·0.81·[Δ−((1484π²−207)/(4860π²))δ]. DOI 10.1002/cmr.a.21223.";
    }
}
