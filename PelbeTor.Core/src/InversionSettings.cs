// Planner validation and Advanced inversion options.
using System.Reflection; using System.Text; using System.Text.Json.Serialization;
namespace PelbeTor.Core;
/// <summary>
/// Holds the grid-method list, the helpers that classify an engine/method pair, the JSON-loaded
/// method catalogue, settings validation and construction of the inversion axis.
/// </summary>
public static class InversionSettings {
    public const string TrainVersion = "shared-signed-maxabs-v4-descent-checked"; public const string RepositoryCommit = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";
    /// <summary>
    /// The api engine accepts only these method names (checked in Validate); any other method
    /// string is rejected for that engine.
    /// </summary>
    public static readonly string[] GridMethods = { "nnls", "tikhonov", "flint", "gnat_ilt_nnls", "itamed", "elastic_net", "group_sparse", "train", "maxent", "palma", "curvature_reweighted", "lowrank_sparse", "reweighted_lowrank_sparse", "brd", "pdhg_l1", "kaczmarz", "l1_ls_nonnegative", "flint_fista", "omp" };
    /// <summary>
    /// TRAIn is used whenever the engine is not "api" (so "matlab" and "native" both count), or
    /// when the api engine is asked for "train" itself; for example api + tikhonov gives false,
    /// matlab + tikhonov gives true.
    /// </summary>
    public static bool UsesTrain(AnalysisSettings s) => s.InversionEngine != "api" || s.InversionMethod == "train";
    /// <summary>
    /// The "or" chain is a pattern on InversionMethod, so this is true only for the api engine with
    /// one of these five methods; Validate relies on it to reject L-curve selection for every other
    /// combination.
    /// </summary>
    public static bool SupportsLcurve(AnalysisSettings s) => !UsesTrain(s) && s.InversionMethod is "tikhonov" or "flint" or "gnat_ilt_nnls" or "brd" or "flint_fista";
    /// <summary>
    /// Any method string not in this list, including an unknown one, is reported as using a
    /// penalty.
    /// </summary>
    public static bool UsesPenalty(string method) => method is not ("nnls" or "train" or "palma" or "omp" or "lowrank_sparse" or "reweighted_lowrank_sparse");
    public static bool UsesOrder(string method) => method is "tikhonov" or "gnat_ilt_nnls" or "elastic_net" or "curvature_reweighted";
    public static bool UsesSparse(string method) => method is "elastic_net" or "lowrank_sparse" or "reweighted_lowrank_sparse";
    /// <summary>
    /// The TRAIn label wins whenever UsesTrain is true, even if InversionMethod names another
    /// algorithm; methods not matched below (tikhonov, flint, elastic_net and the rest) fall to the
    /// "lambda L2" label.
    /// </summary>
    public static string ParameterName(AnalysisSettings s) => UsesTrain(s) ? "TRAIn alpha = termFac" : s.InversionMethod switch {
        "nnls" => "none (nonnegativity)", "gnat_ilt_nnls" => "lambda (squared in objective)", "itamed" or "pdhg_l1" or "l1_ls_nonnegative" => "lambda L1",
        "group_sparse" => "lambda group L2,1", "maxent" => "lambda entropy", "palma" => "entropy weight + noise radius", "omp" => "noise radius + support limit", "lowrank_sparse" or "reweighted_lowrank_sparse" => "L1 + low-rank weights", "curvature_reweighted" => "curvature reweighting scale", _ => "lambda L2" };
    /// <summary>
    /// Loaded once, when the class is first initialised, from the embedded InversionCatalogue.json
    /// resource, with case-insensitive property matching.
    /// </summary>
    public static IReadOnlyList<InversionMethodInfo> Catalogue { get; } = Load();
    private static InversionMethodInfo[] Load() {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InversionCatalogue.json")!;
        return System.Text.Json.JsonSerializer.Deserialize<InversionMethodInfo[]>(stream, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }
    /// <summary>
    /// Throws InvalidOperationException at the first rule that fails, so the order of checks
    /// decides which message the user sees.
    /// </summary>
    public static void Validate(AnalysisSettings s) {
        // Support-policy checks run first, so an unknown protocol is reported before any numeric
        // setting.
        s.SupportPolicy?.Validate();
        if (s.AutomaticSupport is not null) AdaptiveDiffusionSupportPlanner.RequireCompatible(s);
        if (s.ComponentSeparationProtocol is not null and not "valley-basin-native-v2-censored")
            throw new InvalidOperationException("Protocolo de componentes desconocido; no se reinterpreta el histórico. / Unknown component protocol; historical results are not reinterpreted.");
        if (s.SupportPolicy is not null && (s.InversionAxisMode != "diffusion" || s.InversionEngine == "matlab"))
            throw new InvalidOperationException("El soporte medido explícito requiere eje difusión y motor C#; el protocolo MATLAB/histórico no se reinterpreta. / Explicit measured support requires a diffusion axis and C# engine; MATLAB/historical protocols are not reinterpreted.");
        GaussianComponentPolicy.Validate(s.MaximumGaussianComponents);
        // Finiteness is checked before any range test because NaN makes every comparison below
        // false and would otherwise pass checks such as "v <= 0".
        if (new[] { s.MinimumKernelCoefficient, s.MaximumKernelCoefficient, s.MinimumDiffusion, s.MaximumDiffusion, s.RegularizationAlpha, s.AlphaSearchMinimum, s.AlphaSearchMaximum, s.TrainTerminationFactor, s.InversionTolerance, s.NoiseRadius, s.SparsePenalty, s.LowRankPenalty, s.EntropyWeight }.Any(v => !double.IsFinite(v))) throw new InvalidOperationException("Enter finite numeric values in Advanced inversion settings; an invalid edit cannot reuse the previous value.");
        if (s.InversionEngine is not ("matlab" or "native" or "api")) throw new InvalidOperationException("Unknown inversion engine.");
        // The native engine runs only TRAIn; other methods must be requested through the api
        // engine rather than being replaced by a different algorithm.
        if (s.InversionEngine == "native" && s.InversionMethod != "train") throw new InvalidOperationException($"El motor native ejecuta TRAIn. Seleccione el motor api (biblioteca C# local) para {s.InversionMethod}; no se sustituye un algoritmo por otro.");
        if (s.InversionMethod == "maxent" && s.RegularizationAlpha <= 0) throw new InvalidOperationException("MaxEnt necesita λ de entropía > 0; para λ = 0 seleccione NNLS.");
        if (s.InversionAxisMode is not ("kernel" or "diffusion") || s.GridSpacing is not ("log" or "linear")) throw new InvalidOperationException("Unknown diffusion grid convention.");
        // Only the bounds of the active axis are checked, so kernel bounds are ignored in
        // diffusion mode and the reverse.
        var bounds = s.InversionAxisMode == "kernel" ? new[] { s.MinimumKernelCoefficient, s.MaximumKernelCoefficient } : new[] { s.MinimumDiffusion, s.MaximumDiffusion };
        // Both bounds must be positive and strictly increasing; for example 0.01–10 passes, while
        // 0–10 or 5–5 fails.
        if (bounds.Any(v => !double.IsFinite(v) || v <= 0) || bounds[0] >= bounds[1]) throw new InvalidOperationException("Grid: require finite 0 < minimum < maximum.");
        if (s.GridSize is < 64 or > 8192 || s.MaxIterations is < 1 or > 100000) throw new InvalidOperationException("Grid: 64–8192 bins; iterations: 1–100000.");
        // The api engine adds a tighter cap of 512 bins on top of the general 64–8192 range.
        if (s.InversionEngine == "api" && (!GridMethods.Contains(s.InversionMethod) || s.GridSize > 512)) throw new InvalidOperationException("The DOSY API adapter supports the listed grid methods with at most 512 bins (dense-matrix resource limit). Tensor/FID/MRI methods need different inputs.");
        // The OMP support limit is bounded by the actual bin count, so with 256 bins it must lie
        // in 1–256.
        if (s.InversionEngine == "api" && s.InversionMethod == "omp" && (s.ApiSparsity < 1 || s.ApiSparsity > s.GridSize)) throw new InvalidOperationException("OMP support limit must be between 1 and the number of bins.");
        // This applies whatever the engine, so even TRAIn runs need a finite, nonnegative
        // RegularizationAlpha and a known alpha mode.
        if (s.AlphaMode is not ("manual" or "lcurve") || s.RegularizationAlpha < 0 || !double.IsFinite(s.RegularizationAlpha)) throw new InvalidOperationException("API lambda must be finite and nonnegative; select manual or L-curve.");
        if (UsesTrain(s) && s.LegacyTrainL2RequiresReview) throw new InvalidOperationException("Review and accept the TRAIn alpha correction in Advanced settings. The v0.19 L2 extension will not be silently reinterpreted.");
        // Accepts 1.02 to 1.05 inclusive; the default-like value 0 is refused.
        if (UsesTrain(s) && (s.TrainTerminationFactor < 1.02 || s.TrainTerminationFactor > 1.05))
            throw new InvalidOperationException("TRAIn alpha = termFac must be between 1.02 and 1.05 (inclusive). Zero is not a valid TRAIn alpha.");
        // L-curve needs 5–15 candidates and a search interval with 0 < minimum < maximum.
        if (s.AlphaMode == "lcurve" && (s.AlphaSearchCount is < 5 or > 15 || !double.IsFinite(s.AlphaSearchMinimum) || !double.IsFinite(s.AlphaSearchMaximum) || s.AlphaSearchMinimum <= 0 || s.AlphaSearchMaximum <= s.AlphaSearchMinimum)) throw new InvalidOperationException("L-curve: 5–15 candidates and positive increasing alpha bounds.");
        if (s.AlphaMode == "lcurve" && !SupportsLcurve(s)) throw new InvalidOperationException("L-curve requires a supported fixed quadratic penalty (Tikhonov, FLINT, GNAT, BRD or FLINT-FISTA). TRAIn alpha = termFac is a discrepancy multiplier, not a penalized least-squares lambda.");
        // Penalty order is limited to 0, 1 or 2, and outer iterations to 1–1000.
        if (s.InversionTolerance <= 0 || s.RegularizationOrder is < 0 or > 2 || s.OuterIterations is < 1 or > 1000) throw new InvalidOperationException("Invalid stopping factor, tolerance, penalty order or outer iterations.");
        // All four values must be nonnegative, and EntropyWeight is additionally capped at 1.
        if (new[] { s.NoiseRadius, s.SparsePenalty, s.LowRankPenalty, s.EntropyWeight }.Any(v => !double.IsFinite(v) || v < 0) || s.EntropyWeight > 1) throw new InvalidOperationException("Invalid API penalty/noise parameters.");
        if (s.InversionEngine == "api" && s.InversionMethod == "palma" && s.NoiseRadius <= 0) throw new InvalidOperationException("PALMA requires an explicit positive noise radius.");
        if (s.InversionEngine == "api" && s.InversionMethod == "palma" && s.EntropyWeight <= 0) throw new InvalidOperationException("PALMA requires a positive entropy weight.");
        if (s.InversionEngine == "api" && s.InversionMethod is "brd" or "kaczmarz" or "l1_ls_nonnegative" && s.RegularizationAlpha <= 0) throw new InvalidOperationException("This method requires lambda > 0; a zero penalty would divide by zero or invalidate its dual/barrier formulation.");
    }
    /// <summary>Builds the inversion axis when a single conversion coefficient is used for base and final values.</summary>
    public static double[] Axis(AnalysisSettings s, double finalCoefficient) {
        // With a measured or automatic support, the single-coefficient overload is accepted only
        // at 1.0; it then passes that value as both base and final coefficient.
        if ((s.SupportPolicy is not null || s.AutomaticSupport is not null) && finalCoefficient != 1.0) throw new InvalidOperationException("El soporte medido requiere coeficientes base y final explícitos. / Measured support requires explicit base and final coefficients.");
        return Axis(s, finalCoefficient, finalCoefficient);
    }
    /// <summary>Builds the inversion axis of GridSize points from the configured grid bounds and spacing.</summary>
    public static double[] Axis(AnalysisSettings s, double baseCoefficient, double finalCoefficient) {
        // Every axis build revalidates the settings, so an invalid configuration cannot produce an
        // axis.
        Validate(s);
        if (!double.IsFinite(finalCoefficient) || finalCoefficient <= 0 || !double.IsFinite(baseCoefficient) || baseCoefficient <= 0) throw new InvalidOperationException("The diffusion conversion coefficient must be positive and finite.");
        // Without a support policy the bounds are scaled by the final coefficient; with one, by
        // the base coefficient.
        var report = s.SupportPolicy is null && s.AutomaticSupport is null ? finalCoefficient : baseCoefficient;
        // Kernel mode uses its bounds unchanged; diffusion bounds are divided by the chosen
        // coefficient, e.g. MinimumDiffusion 0.1 with coefficient 2 gives lo = 0.05.
        var lo = s.InversionAxisMode == "kernel" ? s.MinimumKernelCoefficient : s.MinimumDiffusion / report;
        var hi = s.InversionAxisMode == "kernel" ? s.MaximumKernelCoefficient : s.MaximumDiffusion / report;
        // The first point is lo and the last is hi; for lo 1, hi 100 and three points, log spacing
        // gives 1, 10, 100 and linear gives 1, 50.5, 100. Validate guarantees at least 64 points,
        // so GridSize − 1 is never zero.
        return Enumerable.Range(0, s.GridSize).Select(i => s.GridSpacing == "log" ? Math.Exp(Math.Log(lo) + (Math.Log(hi) - Math.Log(lo)) * i / (s.GridSize - 1)) : lo + (hi - lo) * i / (s.GridSize - 1)).ToArray();
    }
}
/// <summary>
/// Serialisable policy; the two proposals are omitted from JSON output when null.
/// </summary>
public sealed class InversionSupportPolicy {
    public const string CurrentProtocol = "measured-support-preflight-v1";
    public string Protocol { get; set; } = CurrentProtocol;
    public string RangeBasis { get; set; } = "measured";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DistributionSupportProposal? Proposal { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public SampleDiffusionSupportProposal? LinearProposal { get; set; }
    /// <summary>
    /// Only the current protocol with a "measured" range basis is accepted, and at most one of the
    /// two proposals may be present.
    /// </summary>
    public void Validate() {
        if (Protocol != CurrentProtocol || RangeBasis != "measured") throw new InvalidOperationException("Política de soporte desconocida; no se reinterpretan los límites históricos. / Unknown support policy; historical bounds are not reinterpreted.");
        Proposal?.Validate(); LinearProposal?.Validate();
        if (Proposal is not null && LinearProposal is not null) throw new InvalidOperationException("Historical and sample-linear support proposals cannot be combined; review one explicit protocol for this ramp.");
    }
}
/// <summary>
/// One preflight result per signal; Index is zero-based and displayed one-based by
/// SupportPreflightAudit.Describe.
/// </summary>
public sealed record SupportPreflightEstimate(int Index, double? Ppm, double? MeasuredD, string State, string Evidence, int[] SourceRows, string InputSha256) {
    public double? ExploratoryRSquared { get; init; }
    public double? ExploratoryRelativeResidual { get; init; }
    public double? ExploratoryRelativePrecisionProxy { get; init; }
}
/// <summary>
/// Audit record whose defaults describe an unassessed, exploratory check; Describe turns it into a
/// user-facing summary.
/// </summary>
public sealed class SupportPreflightAudit {
    public string Schema { get; set; } = "pelbetor.inversion-support-preflight.v1";
    public string Protocol { get; set; } = InversionSupportPolicy.CurrentProtocol;
    public string RangeBasis { get; set; } = "measured";
    public string DiffusionUnit { get; set; } = "1e-9 m2/s";
    public double MinimumMeasuredD { get; set; }
    public double MaximumMeasuredD { get; set; }
    public string Status { get; set; } = "unassessed";
    public string NoiseCompatibility { get; set; } = "unknown";
    public string Interpretation { get; set; } = "Exploratory monoexponential support check only; not distribution identification, noise compatibility or experimental validation.";
    public SupportPreflightEstimate[] Estimates { get; set; } = Array.Empty<SupportPreflightEstimate>();
    /// <summary>
    /// Any language other than "es" yields English text; numbers are formatted with the invariant
    /// culture so the decimal separator does not follow the local machine's culture.
    /// </summary>
    public string Describe(string language = "es") {
        var es = language == "es"; var range = $"{MinimumMeasuredD.ToString("G8", System.Globalization.CultureInfo.InvariantCulture)}–{MaximumMeasuredD.ToString("G8", System.Globalization.CultureInfo.InvariantCulture)}";
        // Every estimate whose state is not "within-configured-support" is reported.
        var flagged = Estimates.Where(e => e.State != "within-configured-support").ToArray();
        // At most 12 flagged signals are listed, each with its ppm and D when present.
        var lines = string.Join("; ", flagged.Take(12).Select(e => $"{(es ? "señal " : "signal ")}{e.Index + 1}{(e.Ppm is { } p ? $" · δ {p.ToString("G7", System.Globalization.CultureInfo.InvariantCulture)} ppm" : "")}{(e.MeasuredD is { } d ? $" · D={d.ToString("G8", System.Globalization.CultureInfo.InvariantCulture)}" : "")} · {e.State}"));
        // A trailing ellipsis marks that more than 12 signals were flagged.
        return (es ? "Comprobación previa del soporte D medido " : "Measured-D support preflight ") + range + " ×10⁻⁹ m²/s: " + Status + ". " + lines + (flagged.Length > 12 ? " …" : "") + (es ? " Revise el rango y las atenuaciones antes de crear una nueva revisión; no se amplía la malla ni se omiten señales automáticamente. No valida componentes; compatibilidad con ruido desconocida. Los resultados anteriores se conservan." : " Review bounds and attenuations before creating a new revision; no automatic grid expansion or signal omission. Components are not validated; noise compatibility remains unknown. Previous results are retained.");
    }
}
/// <summary>
/// Carries the audit so callers can present the flagged signals alongside the fixed message.
/// </summary>
public sealed class SupportPreflightException(SupportPreflightAudit audit) : InvalidOperationException("The requested measured-D support leaves detectable signals outside the fixed inversion grid. Review the audit and create a new revision with a 64-2048-bin grid spanning that full support; no component is used for validation and no component dictionary is substituted.") { public SupportPreflightAudit Audit { get; } = audit; }
