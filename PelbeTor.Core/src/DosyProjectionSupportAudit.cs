/*
 * Builds and checks an audit of candidate lobes in a projected inverse result. Create takes two
 * signals on the positive, finite, ascending log axis: the map's continuous projection, and the
 * model's observed signal minus its discrete profiles. It normalises both, runs five smoothing and
 * decimation controls through DosyProjectionSupport.Find, and greedily matches the modes found to
 * the model's closed-lobe bands. Each band gets a status from a fixed order of checks, plus an
 * optional cosine against a compatible measured kernel, and these roll up into the review flags.
 * The schema decides whether residual and censored-support evidence are added. Validate reruns
 * Create with the stored schema and compares serialized JSON, so any change to Create's output
 * also changes which stored audits validate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Inverse-domain audit for candidate morphology of exact projected modes.</summary>
public sealed class DosyProjectionSupportAudit
{
    /// <summary>
    /// The schema selects the optional evidence: v1 adds neither residual nor censored supports, v2
    /// adds ResidualEvidence, v3 requires a mixture-lobe model and v4 also requires observed
    /// support and adds CensoredSupports.
    /// </summary>
    public const string LegacySchema = "pelbetor.projection-morphology-audit.v1";
    public const string CurrentSchema = "pelbetor.projection-morphology-audit.v2";
    public const string MixtureSchema = "pelbetor.projection-morphology-audit.v3-mixture-lobes";
    public const string ObservedSupportSchema = "pelbetor.projection-morphology-audit.v4-observed-support";
    /// <summary>
    /// Create always overwrites this with the schema it was called with.
    /// </summary>
    public string Schema { get; set; } = CurrentSchema;
    public string OriginalSourceSha256 { get; set; } = "";
    public string ActiveSourceSha256 { get; set; } = "";
    /// <summary>
    /// A band whose baseline cosine is at or above this value sets
    /// PersistentSignalOffsetConfounding.
    /// </summary>
    public double BaselineCosineReviewThreshold { get; set; } = .95;
    public string MeasuredKernelDiagnostic { get; set; } = "unavailable";
    /// <summary>
    /// Omitted from JSON when no compatible forward operator exists; OperatorMatches then expects
    /// it to be null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MeasuredOperatorSha256 { get; set; }
    public string SelectionBasis { get; set; } = "inverse_projection_morphology";
    public bool FitTargetReached { get; set; }
    public string StatisticalSupport { get; set; } = "unknown";
    public string ExperimentalSpeciesCount { get; set; } = "unknown";
    public bool MorphologyReviewRequired { get; set; }
    public bool MeasuredEncodingReviewRequired { get; set; }
    /// <summary>
    /// Derived from the two stored flags and not serialized, so it plays no part in Validate's JSON
    /// comparison.
    /// </summary>
    [JsonIgnore]
    public bool RequiresReview => MorphologyReviewRequired || MeasuredEncodingReviewRequired;
    public int OriginalDetectedModes { get; set; }
    public int StableClosedCandidates { get; set; }
    /// <summary>
    /// Bands whose FWHM, measured in local axis widths, is below this value become
    /// grid_resolution_limited.
    /// </summary>
    public double MinimumFwhmBins { get; set; } = 3;
    /// <summary>
    /// A centre plus or minus this many sigma falling outside the supported log axis marks that
    /// side as truncated.
    /// </summary>
    public double TailSupportSigma { get; set; } = 2;
    public DosyProjectionMorphologyControl[] Controls { get; set; } = [];
    public DosyProjectionBandEvidence[] Bands { get; set; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionCensoredEvidence[]? CensoredSupports { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DosyProjectionResidualEvidence? ResidualEvidence { get; set; }
    /// <summary>
    /// This text is serialized, so a stored audit whose notice differs from the default fails
    /// Validate.
    /// </summary>
    public string Notice { get; set; } =
        "Deterministic representation-sensitivity controls, not independent replicates or a noise-calibrated component test. Original and model projections derive from the same inverse result. Half-height closure, grid resolution and available tails limit morphology only. Candidate counts are not species counts. Statistical support in measured attenuations remains unknown. No signal or experimental data are removed.";
    public string Describe(string language)
    {
        // Only "es" gives Spanish; every other language value gives English.
        bool es = language == "es";
        string text = es
            ? $"{StableClosedCandidates}/{Bands.Length} candidatas cerradas y estables en todos los controles; " +
              $"{OriginalDetectedModes} máximos en la inversión original; " +
              $"{Bands.Count(b => b.PersistentSignalOffsetConfounding)} requieren revisión por posible señal persistente/offset. " +
              "Apoyo estadístico en atenuaciones: desconocido. Los controles no son réplicas ni validación experimental."
            : $"{StableClosedCandidates}/{Bands.Length} closed candidates stable across all controls; " +
              $"{OriginalDetectedModes} maxima in the original inversion; " +
              $"{Bands.Count(b => b.PersistentSignalOffsetConfounding)} require review for possible persistent-signal/offset confounding. " +
              "Statistical support in attenuations: unknown. Controls are not replicates or experimental validation.";
        var residual = ResidualEvidence;
        // Conditional sentences are appended rather than interpolated so every
        // ordinary v2 audit retains its exact description.
        if (residual != null)
        {
            // P1 prints a fraction as a percentage with one decimal, so 0.123 shows as about
            // 12.3%.
            text += es
                ? $" Señal continua sin asignar {residual.UnassignedContinuousAreaFraction:P1}; exceso gaussiano no observado {residual.GaussianOvershootAreaFraction:P1}."
                : $" Unassigned continuous signal {residual.UnassignedContinuousAreaFraction:P1}; unobserved Gaussian overshoot {residual.GaussianOvershootAreaFraction:P1}.";
            if (residual.MaximumAtLeftBoundary || residual.MaximumAtRightBoundary)
            {
                // Endpoint evidence is not a centre: the inverse result has no
                // pre-axis or post-axis state to complete any candidate.
                text += es
                    ? $" Máximo en un extremo del eje: {residual.LeftEdgeAreaFraction:P1}/{residual.RightEdgeAreaFraction:P1} del área continua en los {residual.BoundaryWindowBins} bins iniciales/finales. No se identifica un centro ni una anchura cerrados fuera del soporte."
                    : $" Maximum at an axis endpoint: {residual.LeftEdgeAreaFraction:P1}/{residual.RightEdgeAreaFraction:P1} of continuous area in the first/last {residual.BoundaryWindowBins} bins. No closed centre or width is identified beyond the support.";
            }
        }
        // The pattern is false for both null and empty arrays, so v1 to v3 audits never add this
        // sentence.
        if (CensoredSupports is { Length: > 0 })
        {
            // Separate descriptions keep their independent evidence meanings.
            text += es
                ? $" {CensoredSupports.Length} soportes continuos de borde censurados, separados de los lóbulos cerrados y depósitos discretos; la censura mantiene la revisión. Anchura completa y cola exterior desconocidas."
                : $" {CensoredSupports.Length} censored continuous endpoint supports, separate from closed lobes and discrete deposits; censoring retains review. Full width and exterior tail remain unknown.";
        }
        return text;
    }

    /// <summary>
    /// Throws InvalidDataException unless the schema and model agree: v1 and v2 need a non-mixture,
    /// non-observed model, v3 needs a mixture model without observed support, and v4 needs both.
    /// </summary>
    internal static DosyProjectionSupportAudit Create(DosyProjectionModel model, DosyMapResult map, CancellationToken ct, string schema = CurrentSchema)
    {
        // The schema is selected by the caller and must agree with the model's representation.
        bool supported = schema == LegacySchema || schema == CurrentSchema ||
                         schema == MixtureSchema || schema == ObservedSupportSchema;
        if (!supported || (schema is MixtureSchema or ObservedSupportSchema) != model.IsMixtureLobes ||
            (schema == ObservedSupportSchema) != model.IsObservedSupport)
            throw new InvalidDataException("Unsupported projection morphology audit schema.");
        // Scales values so the largest becomes 1, e.g. [2, 4] becomes [0.5, 1]; an empty input or
        // one with no positive value gives zeros of the same length.
        static double[] Normalize(double[] values)
        {
            double top = values.DefaultIfEmpty(0).Max();
            return top > 0 ? values.Select(v => v / top).ToArray() : new double[values.Length];
        }

        ct.ThrowIfCancellationRequested();
        // Project exactly this map and support for both controls. No solver,
        // inverse state, bootstrap state or Random is touched.
        var source = new DosyProjectionSource(map, model.Axis, model.AxisMode, null, "original");
        // These per-column log widths serve as integration weights for areas and as the unit for
        // FWHM in bins.
        var widths = DosyGaussianField.LogWidths(model.Axis);
        // Keep only columns with a strictly positive finite measure. A NaN width
        // fails the > 0 comparison and is rejected from this evidence definition.
        int[] index = Enumerable.Range(0, model.Axis.Length)
            .Where(i => widths[i] > 0 && model.Axis[i] > 0 && double.IsFinite(model.Axis[i]))
            .OrderBy(i => model.Axis[i]).ToArray();
        // Because index is sorted by axis value, x ascends, so x[0] and x[^1] are the support's
        // ends.
        double[] x = index.Select(i => Math.Log10(model.Axis[i])).ToArray();
        // Discrete model components are subtracted from the observed projection;
        // the remainder is the continuous signal used by the controls.
        var discrete = model.Profiles.Where((_, i) => model.Bands[i].Kind == "discrete").ToArray();
        // Negative remainders are clipped to zero so oversubtraction cannot create negative
        // signal.
        double[] active = index.Select(i => Math.Max(0, model.Observed[i] - discrete.Sum(p => p[i]))).ToArray();
        double[] original = index.Select(i => source.Continuous[i]).ToArray();
        // Both signals are scaled to a maximum of 1 so Find compares them on the same amplitude
        // scale.
        active = Normalize(active); original = Normalize(original);
        // Coarse controls omit existing columns; they never invent omitted
        // measurements or move the surviving measurements onto a regular grid.
        var controlDefinitions = new[]
        {
            ("raw", 0, 1, 0),
            ("triangular-3", 1, 1, 0),
            ("binomial-5-interior-fixed-endpoints", 2, 1, 0),
            ("coarse-even-triangular-3", 1, 2, 0),
            ("coarse-odd-triangular-3", 1, 2, 1)
        };
        // These lists follow controlDefinitions order; position 1, triangular-3, serves as the
        // reference control throughout.
        var activeModes = new List<DosyProjectionSupport.Mode[]>();
        var originalModes = new List<DosyProjectionSupport.Mode[]>();
        var controls = new List<DosyProjectionMorphologyControl>();
        foreach (var (name, sigmaBins, stride, offset) in controlDefinitions)
        {
            ct.ThrowIfCancellationRequested();
            // Positions are into x, not the original axis, so decimation acts on the sorted
            // support.
            int[] selected = Enumerable.Range(0, x.Length).Where(i => i >= offset && (i - offset) % stride == 0).ToArray();
            double[] localX = selected.Select(i => x[i]).ToArray();
            var localActiveModes = DosyProjectionSupport.Find(localX, selected.Select(i => active[i]).ToArray(), model.Options, sigmaBins);
            var localOriginalModes = DosyProjectionSupport.Find(localX, selected.Select(i => original[i]).ToArray(), model.Options, sigmaBins);
            activeModes.Add(localActiveModes); originalModes.Add(localOriginalModes);
            controls.Add(new DosyProjectionMorphologyControl(name, localActiveModes.Length, localOriginalModes.Length));
        }
        // Only closed lobes are matched and audited; these may include mixtures, not just single
        // Gaussians.
        var gaussians = model.Bands.Where(b => b.IsClosedLobe).ToArray();
        // Picks the nearest log column, with ties going to the first, and maps it back through
        // index to its axis width.
        double LocalWidth(double center)
        {
            int nearest = Enumerable.Range(0, x.Length).MinBy(i => Math.Abs(x[i] - center));
            return widths[index[nearest]];
        }
        // Greedy one-to-one assignment: each band takes at most one mode and each mode serves at
        // most one band. Candidates are sorted by distance over tolerance, so a pair at ratio 0.5
        // claims its mode before one at 0.8. 1.177410022 turns sigma into half width at half
        // maximum.
        Dictionary<string, DosyProjectionSupport.Mode> Match(DosyProjectionSupport.Mode[] modes)
        {
            // Tolerance is Max(2 x local axis width, HWHM of the narrower shape);
            // ties go to band order, then mode order.
            var ordered = gaussians
                .SelectMany((b, k) => modes.Select((m, j) => (Band: b, Mode: m, K: k, J: j,
                    Distance: Math.Abs(b.LogCenter - m.Center),
                    Tolerance: Math.Max(2 * LocalWidth(b.LogCenter), 1.177410022 * Math.Min(FwhmSigmaLog(b), m.SigmaEstimate)))))
                .Where(p => p.Distance <= p.Tolerance)
                .OrderBy(p => p.Distance / p.Tolerance).ThenBy(p => p.K).ThenBy(p => p.J);
            var result = new Dictionary<string, DosyProjectionSupport.Mode>();
            // Modes are tracked by position J so that one mode cannot be assigned to two bands.
            var consumed = new HashSet<int>();
            foreach (var m in ordered)
                if (!result.ContainsKey(m.Band.Id) && consumed.Add(m.J)) result.Add(m.Band.Id, m.Mode);
            return result;
        }
        var activeMatches = activeModes.Select(Match).ToArray();
        var originalMatches = originalModes.Select(Match).ToArray();
        var audit = new DosyProjectionSupportAudit
        {
            Schema = schema,
            OriginalSourceSha256 = source.Sha256, ActiveSourceSha256 = model.SourceSha256,
            FitTargetReached = model.RelativeError <= model.Options.TargetError,
            OriginalDetectedModes = originalModes[1].Length, Controls = controls.ToArray()
        };
        // Null unless the map's forward model validates and aligns with the map; the kernel
        // diagnostic then stays "unavailable".
        var forward = CompatibleForward(map);
        if (forward != null)
        {
            audit.MeasuredOperatorSha256 = OperatorHash(forward);
            audit.MeasuredKernelDiagnostic = "unwhitened_cosine_to_constant_measured_response; descriptive_only_not_identifiability";
        }
        var bands = new List<DosyProjectionBandEvidence>();
        foreach (var b in gaussians)
        {
            ct.ThrowIfCancellationRequested();
            // Detection and closure use the triangular-3 control only, and closure needs both the
            // original and active modes closed.
            bool originalDetectable = originalMatches[1].TryGetValue(b.Id, out var original0);
            bool activeDetectable = activeMatches[1].TryGetValue(b.Id, out var active0);
            bool leftClosed = originalDetectable && original0.LeftClosed && activeDetectable && active0.LeftClosed;
            bool rightClosed = originalDetectable && original0.RightClosed && activeDetectable && active0.RightClosed;
            // Width evidence uses the candidate's own equivalent FWHM, not the
            // size of a surrounding group.
            double fwhm = 2.354820045 * FwhmSigmaLog(b) / LocalWidth(b.LogCenter);
            // A mixture can denote several Gaussian shape lobes when no single
            // model maximum survives. Tail censoring of any basis can therefore
            // make the grouped profile inadmissible, not just its largest lobe.
            bool leftTruncated = b.IsMixture ? b.BasisComponents.Any(p => p.LogCenter - audit.TailSupportSigma * p.SigmaLog < x[0])
                : b.LogCenter - audit.TailSupportSigma * b.SigmaLog < x[0];
            bool rightTruncated = b.IsMixture ? b.BasisComponents.Any(p => p.LogCenter + audit.TailSupportSigma * p.SigmaLog > x[^1])
                : b.LogCenter + audit.TailSupportSigma * b.SigmaLog > x[^1];
            // A half-height interval is admissible only when the lobe closes on
            // both sides of its integrated grouped shape, not merely at its peak.
            if (b.IsMixture) { leftClosed &= b.MixtureShape.LeftHalfClosed; rightClosed &= b.MixtureShape.RightHalfClosed; }
            bool sampleLimited = fwhm < audit.MinimumFwhmBins;
            // Counts controls in which both the active and original signals matched this band.
            int stable = Enumerable.Range(0, controls.Count).Count(k => activeMatches[k].ContainsKey(b.Id) && originalMatches[k].ContainsKey(b.Id));
            // The first failing check wins, e.g. a detected, closed, untruncated band of 4 bins
            // matched in 4 of 5 controls is representation_sensitive.
            string status = !originalDetectable ? "model_only_candidate"
                : !leftClosed || !rightClosed ? "open_half_height"
                : leftTruncated || rightTruncated ? "axis_censored"
                : sampleLimited ? "grid_resolution_limited"
                : stable < controls.Count ? "representation_sensitive" : "stable_morphological_candidate";
            if (b.IsMixture)
            {
                // This overrides any earlier status, but only when the group's profile has a
                // positive maximum and Find returns a mode count other than one.
                int bandIndex = Array.FindIndex(model.Bands, v => v.Id == b.Id);
                // Grouping cannot admit two surviving maxima inside its own
                // profile. Use the attested profile on the ordered support.
                var groupContribution = index.Select(i => model.Profiles[bandIndex][i]).ToArray();
                double groupMaximum = groupContribution.Max();
                if (groupMaximum > 0 && DosyProjectionSupport.Find(x, groupContribution.Select(v => v / groupMaximum).ToArray(), model.Options, 1).Length != 1)
                    status = "mixture_group_multimodal";
            }
            // Optional diagnostic only. It is unwhitened, never replaces the
            // selected processed-information basis, and leaves status unchanged.
            double? baselineCosine = null;
            if (forward != null)
            {
                var contribution = model.Profiles[Array.FindIndex(model.Bands, band => band.Id == b.Id)];
                double scale = contribution.Max();
                // The peak-scaled profile is weighted by column width and then scaled to sum to 1,
                // so the kernel response integrates an area-normalised shape.
                var shape = contribution.Select((v, i) => scale > 0 ? v / scale * widths[i] : 0).ToArray();
                double shapeMass = shape.Sum();
                if (shapeMass > 0)
                {
                    for (int i = 0; i < shape.Length; i++) shape[i] /= shapeMass;
                    // Each response is the dot product of one kernel row with the shape.
                    var response = forward.KernelRows.Select(row => row.Zip(shape, (k, w) => k * w).Sum()).ToArray();
                    double top = response.Max();
                    if (top > 0)
                    {
                        var normalized = response.Select(v => v / top).ToArray();
                        double norm = Math.Sqrt(normalized.Sum(v => v * v));
                        // This is the cosine between the response and a constant vector; [1,1,1,1]
                        // gives 4/(2·2)=1 and [1,0,0,0] gives 1/(1·2)=0.5. Scaling by top does not
                        // change it.
                        baselineCosine = Math.Clamp(normalized.Sum() / (norm * Math.Sqrt(normalized.Length)), 0, 1);
                    }
                }
            }
            // >= makes the borderline reviewable: 0.95 is an abstract, transparent
            // cap. It is support evidence, not proof of experimental offset/
            // persistence, so it must never clear the central morphology flag.
            bool persistentSignalOffsetConfounding = baselineCosine is double cosine && cosine >= audit.BaselineCosineReviewThreshold;
            // Prominence and half-height span are reported only for bands detected in the original
            // triangular-3 control.
            bands.Add(new DosyProjectionBandEvidence(b.Id, originalDetectable, activeDetectable, leftClosed, rightClosed,
                leftTruncated, rightTruncated, sampleLimited, fwhm, stable, controls.Count,
                originalDetectable ? original0.Prominence : null, originalDetectable ? original0.RightHalf - original0.LeftHalf : null, status)
            {
                MeasuredKernelBaselineCosine = baselineCosine, PersistentSignalOffsetConfounding = persistentSignalOffsetConfounding,
                GaussianBasisCount = b.IsMixture ? b.BasisComponents.Length : null,
                ShapeDefinition = b.IsMixture ? "Grouped nonnegative Gaussian mixture; matching width is measured group FWHM/2.354820045, not a pure-Gaussian sigma. Tail censoring uses the union of every basis centre +/- 2 sigma." : null
            });
        }
        audit.Bands = bands.ToArray();
        audit.StableClosedCandidates = bands.Count(b => b.MorphologyStatus == "stable_morphological_candidate");
        // Review is needed for requested components, unresolved or rejected modes, any band not
        // stable, or any control whose counts differ from triangular-3.
        audit.MorphologyReviewRequired = model.Options.Components > 0 || model.UnresolvedModes > 0 || model.Rejected.Length > 0 || bands.Any(b => b.MorphologyStatus != "stable_morphological_candidate") || controls.Any(c => c.ActiveModes != controls[1].ActiveModes || c.OriginalModes != controls[1].OriginalModes);
        // New schema only: endpoint supports are census evidence. Legacy v1/v2
        // audits keep producer-run bytes and down-stream artifact bindings.
        if (schema == ObservedSupportSchema)
        {
            // Unlike the index-based arrays, this covers every axis column in axis order, without
            // the positivity filter or sorting.
            double[] observedContinuous = Enumerable.Range(0, model.Axis.Length)
                .Select(i => Math.Max(0, model.Observed[i] - discrete.Sum(p => p[i]))).ToArray();
            audit.CensoredSupports = DosyProjectionObservedSupport.Discover(map, model.Axis, model.AxisMode,
                model.Options, observedContinuous, model.SourceSha256, ct);
            // An endpoint-censored support is still unresolved shape evidence,
            // including when no complete amplitude peak survived. Keep the
            // promoted, separated candidate and report review, not a lobe.
            if (audit.CensoredSupports.Length != 0) audit.MorphologyReviewRequired = true;
        }
        if (schema is CurrentSchema or MixtureSchema or ObservedSupportSchema)
        {
            // Subtracts every continuous profile, which can include bands that were not audited as
            // closed lobes.
            var gaussianProfiles = model.Profiles.Where((_, i) => model.Bands[i].IsContinuous).ToArray();
            // Same observed-data definition as the controls: discrete coverage has no
            // shared integrable continuous measure and cannot make this area zero.
            double[] continuous = index.Select(i => Math.Max(0, model.Observed[i] - discrete.Sum(p => p[i]))).ToArray();
            // Area is the width-weighted sum over the filtered, sorted support; when it is zero no
            // residual evidence is written.
            double continuousArea = Enumerable.Range(0, index.Length).Sum(k => continuous[k] * widths[index[k]]);
            if (continuousArea > 0)
            {
                // With 7 supported columns the window is 3; with 20 or more it is 5.
                int boundaryWindow = Math.Min(5, index.Length / 2);
                var residual = index.Select((i, k) => continuous[k] - gaussianProfiles.Sum(p => p[i])).ToArray();
                double fullBandMaximum = continuous.Max();
                // MaxBy returns the first maximum, so ties favour the left end when setting the
                // boundary flags.
                int positiveMaximum = Enumerable.Range(0, continuous.Length).MaxBy(i => continuous[i]);
                int maximumAxisIndex = Enumerable.Range(0, residual.Length).MaxBy(i => residual[i]);
                // Fractions are width-weighted over continuous area: positive residual counts as
                // unassigned signal and negative residual as Gaussian overshoot. The last two
                // values are the axis position of the largest residual and its share of the
                // continuous maximum.
                audit.ResidualEvidence = new DosyProjectionResidualEvidence(
                    boundaryWindow,
                    Enumerable.Range(0, boundaryWindow).Sum(k => continuous[k] * widths[index[k]]) / continuousArea,
                    Enumerable.Range(index.Length - boundaryWindow, boundaryWindow).Sum(k => continuous[k] * widths[index[k]]) / continuousArea,
                    positiveMaximum == 0,
                    positiveMaximum == index.Length - 1,
                    index.Select((i, k) => Math.Max(0, residual[k]) * widths[i]).Sum() / continuousArea,
                    index.Select((i, k) => Math.Max(0, -residual[k]) * widths[i]).Sum() / continuousArea,
                    model.Axis[index[maximumAxisIndex]],
                    fullBandMaximum > 0 ? Math.Max(0, residual[maximumAxisIndex]) / fullBandMaximum : 0
                );
                // Continuous signal with no closed lobe at all always requires review.
                if (gaussians.Length == 0) audit.MorphologyReviewRequired = true;
            }
        }
        audit.MeasuredEncodingReviewRequired = bands.Any(b => b.PersistentSignalOffsetConfounding);
        return audit;
    }
    /// <summary>
    /// Returns null when no model exists, when Validate throws ArgumentException or
    /// InvalidDataException, or when the model is misaligned with the map. B values must match
    /// exactly, and map diffusion values equal SI values times 1e9 within a relative 1e-12, e.g.
    /// 2.0e-9 SI against 2.0.
    /// </summary>
    static ForwardObservationModel? CompatibleForward(DosyMapResult map)
    {
        var forward = map.ForwardModel;
        if (forward == null) return null;
        try { forward.Validate(); }
        catch (Exception e) when (e is ArgumentException or InvalidDataException) { return null; }
        bool aligned = forward.ObservationCount > 0 &&
                       forward.MeasuredDSi.Length == map.MeasuredD.Length &&
                       forward.BDisplaySi.SequenceEqual(map.BValuesSi) &&
                       forward.MeasuredDSi.Select((v, i) => Math.Abs(v * 1e9 - map.MeasuredD[i]) <=
                           1e-12 * Math.Max(1, Math.Abs(map.MeasuredD[i]))).All(v => v);
        return aligned ? forward : null;
    }
    /// <summary>
    /// Every listed field feeds the hash, so adding or removing one changes MeasuredOperatorSha256
    /// and makes OperatorMatches fail for stored audits.
    /// </summary>
    static string OperatorHash(ForwardObservationModel f) => ScientificReliability.Hash(new
    {
        f.BUnit, f.DUnit, f.AmplitudeUnit, f.CoefficientUnit, f.EncodingEvidence, f.SourceBSi,
        f.BDisplaySi, f.MeasuredDSi, f.KernelRows, f.RowOperator, f.ResponseDependentSourceIndices,
        f.ProcessingTrace, f.Noise, f.Covariance
    });
    /// <summary>True when the stored hash matches the map's compatible forward operator, or both are absent.</summary>
    public bool OperatorMatches(DosyMapResult map)
    {
        var forward = CompatibleForward(map);
        // A forward model that is present but invalid or misaligned never matches, even if no hash
        // was stored.
        if (map.ForwardModel != null && forward == null) return false;
        return MeasuredOperatorSha256 == (forward == null ? null : OperatorHash(forward));
    }
    /// <summary>Verifies caller-owned evidence only. It deliberately does not inspect producer provenance files.</summary>
    internal void Validate(DosyProjectionModel model, DosyMapResult map)
    {
        // Rejects an unusable operator before recomputing; Create would otherwise just leave the
        // hash out.
        if (map.ForwardModel != null && CompatibleForward(map) == null)
            throw new InvalidDataException("Projection audit cannot accept an invalid or mismatched measured operator.");
        // Create throws if the stored schema no longer agrees with the model's representation.
        var expected = Create(model, map, CancellationToken.None, Schema);
        // Every serialized property must match, including defaults such as Notice and the
        // thresholds; RequiresReview is excluded by JsonIgnore.
        if (JsonSerializer.Serialize(this, JsonDefaults.Options) != JsonSerializer.Serialize(expected, JsonDefaults.Options))
            throw new InvalidDataException("Projection morphology audit is not bound to its original map, active projection and declared controls.");
    }

    /// <summary>
    /// Same rule as Create's local Normalize: the largest value becomes 1, and empty or
    /// non-positive input gives zeros.
    /// </summary>
    internal static double[] NormalizeToMaximum(double[] values) { double top = values.DefaultIfEmpty(0).Max(); return top > 0 ? values.Select(v => v / top).ToArray() : new double[values.Length]; }
    // Mixtures use their measured equivalent FWHM width; single Gaussians their own sigma.
    internal static double FwhmSigmaLog(DosyProjectionBand band) => band.IsMixture ? band.MixtureShape.EquivalentFwhmSigmaLog : band.SigmaLog;
}
