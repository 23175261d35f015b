/*
 * Turns analysis settings into a molecular-mass calibration model, with its coefficients, valid
 * mass range, concentration exponent and display text, and derives a SHA-256 protocol key from the
 * settings and the project's references. Resolve is the common gate: most members call it first,
 * so an unknown model name throws before any coefficient or text is produced.
 * UseCurrentConcentrationSystem and Freeze change the settings in place, and those changes alter
 * what Resolve and ProtocolKey later return, so call order matters. ProtocolKey builds its hash in
 * layers, each optional block wrapping the previous serialized text or hash. A separate check
 * limits acquisitions to ¹H in CDCl₃, and a record carries report presentation options.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public static class MolecularCalibration
{
    // Must remain immutable. Otherwise v0.39 review-table rows would silently
    // change their archived row identity merely because the compatibility
    // adapter is loaded.
    internal const string PreviousCaptureTrainImplementation = "shared-signed-maxabs-v3";

    /// <summary>
    /// An explicit MolecularCalibration wins; when it is null the choice falls back on
    /// ApplyConcentrationCorrection (true gives "infiniteDilution", false gives "standard"). Any
    /// other string, including an empty one, throws, so callers only ever see one of the five
    /// accepted names.
    /// </summary>
    public static string Resolve(AnalysisSettings s)
    {
        var v = s.MolecularCalibration ??
                (s.ApplyConcentrationCorrection ? "infiniteDilution" : "standard");
        if (v is not ("standard" or "infiniteDilution" or "ps" or "ppg" or "empirical"))
            throw new InvalidOperationException("Unknown molecular-mass calibration: " + v);
        return v;
    }

    public static bool IsLegacy(string model) => model is "standard" or "infiniteDilution";

    /// <summary>
    /// Three cases: a resolved "empirical" model forces the correction flag on; correction off with
    /// any other model leaves everything unchanged; correction on with any other model records the
    /// previous selection in the origin text and switches the model to "empirical". An unknown name
    /// throws in Resolve before anything is changed.
    /// </summary>
    public static void UseCurrentConcentrationSystem(AnalysisSettings s)
    {
        if (Resolve(s) == "empirical") s.ApplyConcentrationCorrection = true;
        else if (!s.ApplyConcentrationCorrection) return;
        else
        {
            // v0.41 is the public model-system upgrade: migrate the previous
            // one correction plus hidden A/B selector to one common model.
            if (Resolve(s) != "empirical")
                s.MolecularCalibrationOrigin = "Concentration system explicitly updated in v0.41: common empirical PS-derived model; previous selection=" + Resolve(s);
            s.MolecularCalibration = "empirical";
        }
    }

    /// <summary>
    /// Returns slope and intercept of log₁₀(Dη∞) against log₁₀(M). The guarded "ps" and "ppg" cases
    /// must stay above their plain cases, or the concentration variants would never be reached;
    /// with the default false, "ps" gives the same pair as "standard".
    /// </summary>
    public static (double Kappa, double Alpha) Coefficients(string model, bool concentrationModel = false)
    {
        switch (model)
        {
            case "ps" when concentrationModel:  // PelbeTor's PS-derived common concentration model
            case "empirical":
                // These constants are written for a natural-log left side; dividing by ln 10
                // (≈2.302585) converts them to log₁₀ form, e.g. −1.2606 becomes ≈−0.5475 and
                // −4.3142 becomes ≈−1.8736.
                return (-1.2606 / Math.Log(10), -4.3142 / Math.Log(10));
            case "ps": case "standard":
                return (-0.5682, -1.775);
            case "ppg" when concentrationModel:
                // Here both sides start in natural logs, so only the intercept is scaled: −4.31/ln
                // 10 ≈ −1.8718, while the slope −0.5593 is unchanged by converting both
                // logarithms.
                return (-0.5593, -4.31 / Math.Log(10));
            case "ppg": case "infiniteDilution":
                return (-0.546, -1.8882);
            default: throw new InvalidOperationException("Unknown molecular calibration: " + model);
        }
    }

    /// <summary>
    /// Mass range per model: "empirical" ignores the flag and gives 1 to 5,000,000; concentration
    /// "ppg" gives 1 to 100,000; every other pair, including unknown names, falls to 1 to
    /// 1,000,000,000 instead of throwing.
    /// </summary>
    public static (double Minimum, double Maximum) Domain(string model, bool concentrationModel = false) => (model, concentrationModel) switch
    {
        ("ps", true) or ("empirical", _) => (1, 5_000_000),
        ("ppg", true) => (1, 100_000),
        _ => (1, 1_000_000_000)
    };

    /// <summary>
    /// Slope k(M) of the concentration exponent. "ppg" is linear; every other name, unknown ones
    /// included, uses the piecewise form split at 117,000. Example: M = 100,000 gives −21.94 −
    /// 1.9007 = −23.8407, while M = 117,000 switches branch and gives −1.2285 − 26.355 = −27.5835.
    /// </summary>
    public static double Kappa(string model, double mass) =>
        model == "ppg" ? -0.0016 * mass - 4.2223
        : mass < 117_000 ? -0.0002194 * mass - 1.9007
        : -1.05e-05 * mass - 26.355;

    public static string Label(string model) => model switch
    {
        "ps" => "PS · alta dilución / high dilution",
        "ppg" => "PPG · alta dilución / high dilution",
        "empirical" => "Concentración · modelo empírico común, desarrollado con PS / shared empirical concentration model, developed with PS",
        "standard" => "Legacy A / heredada A · log₁₀(Dη) = −0.5682 log₁₀(M) − 1.775",
        "infiniteDilution" => "Legacy B / heredada B · log₁₀(Dη) = −0.546 log₁₀(M) − 1.8882",
        _ => throw new InvalidOperationException("Unknown molecular calibration: " + model)
    };

    /// <summary>
    /// Checks run in order and the first failure throws: model name, law ("family" or "constant"),
    /// a finite positive ν, then for "constant" a finite k and a non-blank parameter source.
    /// </summary>
    public static void ValidateConcentration(AnalysisSettings s)
    {
        Resolve(s);                                  // reject an unknown calibration
        // v0.41 keeps the legacy ResinAtOnce parameterization and default:
        // tabulated/family k plus ν.
        var law = s.ConcentrationLaw; if (law is not ("family" or "constant")) throw new InvalidOperationException("Concentration law: family k(M) or constant k.");
        if (!double.IsFinite(s.ConcentrationNu) || s.ConcentrationNu <= 0) throw new InvalidOperationException("Concentración / concentration: ν must be finite and > 0.");
        if (s.ConcentrationLaw == "constant" && (s.ConcentrationK is not { } k || !double.IsFinite(k))) throw new InvalidOperationException("Introduzca k finito / enter finite k for Dηc = Dη∞ exp(k C^ν).");
        if (s.ConcentrationLaw == "constant" && string.IsNullOrWhiteSpace(s.ConcentrationParameterSource)) throw new InvalidOperationException("Documente el origen de k y ν / document the source of k and ν.");
    }

    /// <summary>
    /// Returns k·C^ν, the exponent in Dηc = Dη∞ exp(k C^ν). With the "constant" law, ConcentrationK
    /// must be set, as ValidateConcentration requires, or .Value throws. Example: k = −23.8407, C =
    /// 0.01, ν = 1 gives −0.2384, a factor of about 0.788.
    /// </summary>
    public static double Exponent(AnalysisSettings s, double mass, double concentration)
    {
        var k = s.ConcentrationLaw == "constant" ? s.ConcentrationK!.Value : Kappa(Resolve(s), mass);
        return k * Math.Pow(concentration, s.ConcentrationNu);
    }

    public static string Description(AnalysisSettings s)
    {
        // Numbers are formatted with invariant culture and G8 so the decimal separator stays a dot
        // under any locale; a missing constant k prints as "missing" instead of throwing.
        var model = s.ApplyConcentrationCorrection
            ? $"Dηc = Dη∞ exp(k C^ν); C = m_solute/m_solvent (mg/mg); k={(s.ConcentrationLaw == "constant" ? s.ConcentrationK?.ToString("G8", System.Globalization.CultureInfo.InvariantCulture) ?? "missing" : "k(M) / " + Resolve(s))}; ν={s.ConcentrationNu.ToString("G8", System.Globalization.CultureInfo.InvariantCulture)}; {ParameterSource(s)}"
            : "Dηc ≈ Dη∞ · infinite-dilution approximation / aproximación dilución infinita";
        return Label(Resolve(s)) + "; " + model;
    }

    /// <summary>
    /// User-supplied source text takes precedence; otherwise the constant law gets a reminder that
    /// a source is required, and the family law gets a default per model, with both legacy names
    /// landing in the final arm.
    /// </summary>
    public static string ParameterSource(AnalysisSettings s) =>
        !string.IsNullOrWhiteSpace(s.ConcentrationParameterSource) ? s.ConcentrationParameterSource
        : s.ConcentrationLaw == "constant" ? "Custom parameters: source required"
        : Resolve(s) switch
        {
            "ps" or "empirical" => "PRILARIA/mwcestimation_ps.m (2026-09-26); empirical transfer outside PS is not independent validation",
            "ppg" => "Archived family-specific PPG concentration implementation; not offered for new calculations",
            _ => "Archived ResinAtOnce concentration implementation; not silently migrated"
        };

    public static string Equation(AnalysisSettings s)
    {
        var model = Resolve(s);
        // "empirical" enters the concentration form even when the correction flag is off, while
        // the two legacy names fall through to the log₁₀ form even when it is on.
        if (s.ApplyConcentrationCorrection || model == "empirical")
        {
            if (!IsLegacy(model))
            {
                var usesSharedLog10ExponentMass = model is "ps" or "empirical";
                var primary = usesSharedLog10ExponentMass
                    ? "ln(Dη∞) = −1.2606 log₁₀(M) − 4.3142"
                    : "ln(Dη∞) = −0.5593 ln(M) − 4.31";
                var law = s.ConcentrationLaw == "constant"
                    ? ""
                    : usesSharedLog10ExponentMass
                        ? "; k(M) = −0.0002194 M − 1.9007 (M < 117000), −0.0000105 M − 26.355 (M ≥ 117000)"
                        : "; k(M) = −0.0016 M − 4.2223";
                return primary + law;
            }
        }
        // Uses the non-concentration coefficients. For "standard" the text reads "log₁₀(Dη∞) =
        // -0.5682 log₁₀(M) -1.775": the intercept's sign comes from the number itself, with no
        // operator inserted.
        var (kappa, alpha) = Coefficients(model);
        return "log₁₀(Dη∞) = " + kappa.ToString("G8", System.Globalization.CultureInfo.InvariantCulture) + " log₁₀(M) " + alpha.ToString("G8", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pins the fallback choice so later changes to ApplyConcentrationCorrection no longer change
    /// Resolve. An explicit model, and its origin text, are left untouched.
    /// </summary>
    public static void Freeze(AnalysisSettings s)
    {
        var model = Resolve(s);
        if (s.MolecularCalibration is null)
        {
            s.MolecularCalibration = model;
            s.MolecularCalibrationOrigin = "Legacy curve preserved explicitly; independent of concentration from v0.10.0.";
        }
    }

    /// <summary>
    /// Keys are built under the current namespace; the previous one stays accepted by the internal
    /// method so archived keys can still be reproduced.
    /// </summary>
    public static string ProtocolKey(AnalysisProject p) =>
        // v0.30/v0.39 intentionally archive the previous protocol beneath a
        // non-colliding key rather than rejecting a stable preview transport
        // or migrating immutable capture evidence.
        ProtocolKeyForTrainImplementation(p, "shared-signed-maxabs-v4-descent-checked");

    internal static string ProtocolKeyForTrainImplementation(AnalysisProject p, string trainImplementation)
    {
        if (trainImplementation != "shared-signed-maxabs-v4-descent-checked" && trainImplementation != PreviousCaptureTrainImplementation)
            throw new ArgumentException("Unsupported archived TRAIn protocol namespace.", nameof(trainImplementation));

        var s = p.Settings;
        // Only schema v7 projects carry the namespace name; every other schema serializes
        // "legacy", so both namespaces yield the same key for them.
        var train = p.Schema == "resinatonce.project.v7" ? trainImplementation : "legacy";
        // Settings that do not apply are replaced by fixed values ("" , 0 or null), so changing
        // them cannot change the key; with correction off, editing ν leaves the hash the same.
        // References are ordinal-sorted by label, so list order does not matter; "consensus"
        // includes every enabled reference, other modes only enabled primary ones.
        var settings = JsonSerializer.Serialize(new
        {
            Train = train,
            s.ProbeType,
            s.CustomCalibration,
            Calibration = Resolve(s),
            s.ApplyConcentrationCorrection,
            ConcentrationLaw = s.ApplyConcentrationCorrection ? s.ConcentrationLaw : "",
            ConcentrationNu = s.ApplyConcentrationCorrection ? s.ConcentrationNu : 0d,
            ConcentrationK = s.ApplyConcentrationCorrection && s.ConcentrationLaw == "constant" ? s.ConcentrationK : null,
            ConcentrationParameterSource = s.ApplyConcentrationCorrection ? s.ConcentrationParameterSource : "",
            s.CorrectTemperature,
            s.UseAcquisitionTemperature,
            ReferenceTemperatureK = s.CorrectTemperature ? s.ReferenceTemperatureK : 0d,
            ManualTemperatureK = s.UseAcquisitionTemperature ? 0d : s.ManualTemperatureK,
            s.ReferenceFitMethod,
            s.ReferenceCombinationMode,
            s.PeakExtractionMode,
            s.PeakHalfWindowPoints,
            s.GridSize,
            s.MaxIterations,
            s.ComponentsEnabled,
            s.MaximumGaussianComponents,
            s.InversionEngine,
            s.InversionMethod,
            s.InversionAxisMode,
            s.GridSpacing,
            s.MinimumKernelCoefficient,
            s.MaximumKernelCoefficient,
            s.MinimumDiffusion,
            s.MaximumDiffusion,
            s.AlphaMode,
            s.RegularizationAlpha,
            s.AlphaSearchMinimum,
            s.AlphaSearchMaximum,
            s.AlphaSearchCount,
            s.TrainTerminationFactor,
            s.RegularizationOrder,
            s.InversionTolerance,
            s.NoiseRadius,
            s.SparsePenalty,
            s.LowRankPenalty,
            s.EntropyWeight,
            s.OuterIterations,
            s.ApiSparsity,
            References = p.Sample.References
                .Where(r => r.Enabled && (s.ReferenceCombinationMode == "consensus" || r.IsPrimary))
                .OrderBy(r => r.Label, StringComparer.Ordinal)
                .Select(r => new { r.Label, r.KnownRadiusAngstrom })
                .ToArray()
        }, JsonDefaults.Options);

        // Up to here the protocol is still plain JSON text; the support blocks wrap it as nested
        // fields instead of being hashed.
        var protocol = s.SupportPolicy == null
            ? settings
            : JsonSerializer.Serialize(new { Settings = settings, s.SupportPolicy }, JsonDefaults.Options);
        if (s.AutomaticSupport is not null)
            protocol = JsonSerializer.Serialize(new { Protocol = protocol, s.AutomaticSupport }, JsonDefaults.Options);

        var pointSelections = p.Sample.References
            .Where(r => r.Enabled && (s.ReferenceCombinationMode == "consensus" || r.IsPrimary) && r.Extraction?.PointSelection is not null)
            .OrderBy(r => r.Label, StringComparer.Ordinal)
            .Select(r => new { r.Label, r.Extraction!.PointSelection })
            .ToArray();
        // Hashing always happens at this step, so from here the key is 64 uppercase hex
        // characters. Each later layer wraps the previous hash only when its block is present, so
        // projects without it keep the same key.
        var withPoints = TraceabilityServiceHash(pointSelections.Length == 0
            ? protocol
            : JsonSerializer.Serialize(new { Protocol = protocol, PointSelections = pointSelections }, JsonDefaults.Options));

        var withSeparation = s.ComponentSeparationProtocol == null
            ? withPoints
            : TraceabilityServiceHash(JsonSerializer.Serialize(new { Protocol = withPoints, s.ComponentSeparationProtocol }, JsonDefaults.Options));

        var manualSelections = p.Sample.References
            .Where(r => r.Enabled && (s.ReferenceCombinationMode == "consensus" || r.IsPrimary) && r.Extraction?.ManualSelection is not null)
            .OrderBy(r => r.Label, StringComparer.Ordinal)
            .Select(r => new { r.Label, r.Extraction!.ManualSelection!.Version, r.Extraction.ManualSelection.Evidence.Policy })
            .ToArray();
        // Only each manual selection's Version and evidence Policy enter the key, not the
        // selection itself.
        var key = manualSelections.Length == 0
            ? withSeparation
            : TraceabilityServiceHash(JsonSerializer.Serialize(new { Protocol = withSeparation, ManualSelections = manualSelections }, JsonDefaults.Options));

        var transfer = p.Sample.ReferenceFactorTransfer;
        if (transfer is null) return key;
        // Validation runs before hashing, so an invalid transfer throws instead of producing a
        // key.
        transfer.Validate();
        return TraceabilityServiceHash(JsonSerializer.Serialize(new
        {
            Protocol = key,
            transfer.Schema,
            transfer.Source.SourceRevisionKind,
            transfer.Source.SourceRevisionId,
            transfer.Source.SourceArtifact.Sha256,
            transfer.Source.Context.CalibrationIdentitySha256,
            transfer.Source.ReferenceFactor
        }, JsonDefaults.Options));
    }

    /// <summary>
    /// UTF-8 bytes of the JSON text, SHA-256, rendered as uppercase hexadecimal.
    /// </summary>
    private static string TraceabilityServiceHash(string data) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
}

/// <summary>
/// Checks that acquisitions lie inside the molecular model's ¹H/CDCl₃ domain.
/// </summary>
public static class MolecularDomain
{
    /// <summary>
    /// Any single mismatching acquisition throws; an empty sequence passes. The solvent is
    /// normalized before comparison, but the nucleus must equal "1H" exactly.
    /// </summary>
    public static void Validate(IEnumerable<NumericExperimentInfo> acquisitions)
    {
        if (acquisitions.Any(a => InternalReferenceCatalogue.NormalizeSolvent(a.Solvent) != "CDCl3" || a.ObservedNucleus != "1H"))
            throw new InvalidOperationException(ReferenceText.Pick(
                "El modelo molecular actual requiere ¹H/CDCl₃. Otro disolvente o núcleo necesita viscosidad y calibración molecular validadas; añadir una referencia no amplía este dominio.",
                "The current molecular model requires 1H/CDCl3. Other solvents or nuclei need a validated viscosity and molecular calibration; adding a standard does not extend this domain."));
    }
}

/// <summary>
/// Immutable Zentetix presentation request.
/// </summary>
public sealed record ZentetixReportView
{
    /// <summary>
    /// Defaults describe a full-range, corrected view with a 0.02 threshold when a request sets
    /// nothing.
    /// </summary>
    public string Mode { get; init; } = "ps";
    public string Representation { get; init; } = "original";
    public bool Corrected { get; init; } = true;
    public double Threshold { get; init; } = 0.02;
    /// <summary>
    /// Each instance gets its own settings object, but the record holds only a reference, so a
    /// with-expression copy shares it and changes made to it through one copy show in both.
    /// </summary>
    public AnalysisSettings MolecularSettings { get; init; } = new AnalysisSettings();
    public string FieldSha256 { get; init; }
    public string ProjectionSha256 { get; init; }

    /// <summary>
    /// The ignore conditions below leave false or null members out of the serialized request, so a
    /// request that never sets them serializes identically to one written before they were set; the
    /// two hash strings above carry no such condition.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasProjectionSnapshot { get; init; }

    public bool FullRange { get; init; } = true;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyViewport? Viewport { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SelectedProjectionBand { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyCrossPeak? SelectedCrossPeak { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PresentationRevision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReportSpectrumAnnotations? SpectrumAnnotations { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpectrumAnnotationsSha256 { get; init; }
}
