/*
 * Turns a saved, already fitted DOSY projection model and its map into a snapshot of per-band
 * component entities, each carrying densities, areas, shape metrics and an attributed ppm signal,
 * all tied to content hashes. Create validates the inputs, fingerprints the map and projection,
 * derives a fit key and per-component entity keys, builds each component, and finally stamps a
 * payload hash before running Validate. Validate recomputes every key, the areas and the payload
 * hash, so a snapshot edited after capture is rejected. ExportAsync writes a checksummed JSON
 * document plus CSV and notice files into a new folder, and LoadAsync verifies the checksum
 * sidecar when one is present.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>
/// Describes a saved fit as source-bound projected densities. Components are descriptive entities,
/// not identified species, and never imply mole fractions or molecular-weight distributions.
/// </summary>
public static class DosyProjectionComponents
{
    /// <summary>
    /// Mixed into every fit, entity and analysis hash, so changing this string changes every
    /// derived id, and saved snapshots then fail Validate's FitId and EntityId checks.
    /// </summary>
    public const string Protocol = "pelbetor.projection-component-analysis.v1";
    /// <summary>
    /// Hashing serializes with these options, so the exact JSON text and every hash depend on them;
    /// the named-literal setting lets NaN and infinity serialize as strings instead of throwing.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonDefaults.Options)
    { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// Removes properties named "seconds" or "notice" (any case) at any depth, recursing through
    /// nested objects and arrays, so these fields do not change the projection hash.
    /// </summary>
    internal static void StripVolatileFields(JsonNode? item)
    {
        if (item is JsonObject obj)
        {
            // Keys are copied into an array first because removing entries from obj while
            // enumerating it directly would break the enumeration.
            foreach (var name in obj.Select(p => p.Key).ToArray())
                if (name.Equals("seconds", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("notice", StringComparison.OrdinalIgnoreCase)) obj.Remove(name);
                else StripVolatileFields(obj[name]);
            return;
        }
        // Array elements are walked one by one; scalar values and null nodes are left untouched.
        if (item is JsonArray arr) foreach (var child in arr) StripVolatileFields(child);
    }

    /// <summary>
    /// Returns 64 uppercase hex characters of SHA-256 over the UTF-8 JSON. Anonymous objects
    /// serialize their properties in declaration order, so reordering fields in the callers'
    /// anonymous types changes every key.
    /// </summary>
    static string Hash<T>(T value) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));
    /// <summary>
    /// Accepts exactly 64 hex digits in either case; for null, the comparison null == 64 is false.
    /// </summary>
    static bool IsHash(string? s) => s?.Length == 64 && s.All(Uri.IsHexDigit);
    /// <summary>
    /// Relative tolerance of 1e-9 of the larger magnitude, with a floor of 1e-280 so two zeros
    /// compare equal. Example: 1000 and 1000.0000005 differ by 5e-7, which is within 1e-6, so they
    /// are close.
    /// </summary>
    static bool Close(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1e-280, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Maps NaN, infinity, zero and negative values to null, so metrics carry only positive finite
    /// numbers or nothing.
    /// </summary>
    static double? Positive(double value) => double.IsFinite(value) && value > 0 ? value : null;

    /// <summary>
    /// Content fingerprint of the model's fitted state, built from an explicit field list rather
    /// than the whole object.
    /// </summary>
    static string ProjectionHash(DosyProjectionModel model)
    {
        var node = JsonSerializer.SerializeToNode(new
        {
            model.Schema, model.Algorithm, model.SourceRepresentation, model.SourceSha256, model.InputSha256,
            model.AxisMode, model.Axis, model.Options, model.Bands, model.Observed, model.Fitted, model.Residual,
            model.Profiles, model.AssignedProfiles, model.Unassigned, model.UnassignedAreaFraction,
            model.DetectedModes, model.UnresolvedModes, model.Rejected, model.SupportAudit, model.OptimizerAudit,
            model.LateralRefinementAudit, model.ObservedSupportAudit, model.RelativeError, model.RelativeAreaError,
            model.Status
        }, Json)!;
        // Added only when present, so a model without this audit has no such property in the
        // hashed JSON rather than a null entry.
        if (model.PpmSelectionAudit is not null)
            node["PpmSelectionAudit"] = JsonSerializer.SerializeToNode(model.PpmSelectionAudit, Json);
        // Stripping happens after the node is complete, so volatile fields inside nested audits
        // are removed too.
        StripVolatileFields(node);
        return Hash(node);
    }

    /// <summary>
    /// Binds a source revision to both fingerprints; Validate recomputes it, so changing any of the
    /// three invalidates FitId.
    /// </summary>
    static string FitKey(string revision, string mapHash, string projectionHash) =>
        Hash(new { Protocol, revision, mapHash, projectionHash });
    /// <summary>
    /// Identifies a component by its fit, 1-based position, band id and kind. The three-character
    /// "pc-" prefix is what ExportAsync strips with [3..] when building file names.
    /// </summary>
    static string EntityKey(string fit, int number, string band, string kind) =>
        "pc-" + Hash(new { Protocol, fit, number, band, kind });

    /// <summary>
    /// Covers every snapshot field except PayloadSha256 itself, so Create can store the hash in the
    /// set and Validate can recompute and compare it.
    /// </summary>
    static string Payload(DosyProjectionComponentSet s) => Hash(new
    {
        s.Protocol, s.SourceRevisionId, s.FitId, s.MapFingerprint, s.ProjectionFingerprint,
        s.AxisMode, s.SourceRepresentation, s.Axis, s.Ppm, s.WidthPpm,
        s.OriginalContinuousDensity, s.ActiveObservedDensity, s.TotalFittedDensity,
        s.SignedResidualDensity, s.UnassignedPositiveDensity, s.Components
    });

    /// <summary>Source-bound analysis key for a model + map. The caller must name that fit explicitly.</summary>
    public static string AnalysisRevisionId(DosyProjectionModel model, DosyMapResult map,
                                            DosyGaussianField? field = null)
    {
        // The key depends only on map and model content, not on any source revision, so identical
        // content always yields the same key.
        model.Validate(map, model.Axis, model.AxisMode, field, model.SourceRepresentation);
        return "analysis-" + Hash(new { Protocol,
            MapFingerprint = DosyGaussianField.Fingerprint(map, model.Axis),
            ProjectionFingerprint = ProjectionHash(model) });
    }

    /// <summary>Stable revision for a saved average/model. Computing this key never fits implicitly.</summary>
    public static string AnalysisRevisionId(Average2D average)
    {
        ArgumentNullException.ThrowIfNull(average);
        // Throws rather than fitting when no projection is saved.
        if (average.Projection is not { } model)
            throw new InvalidOperationException(
                "No saved fitted projection; this analysis never fits implicitly.");
        average.Validate();
        // Uses the display grid and stored field so the key matches what Create(Average2D)
        // fingerprints.
        return AnalysisRevisionId(model, average.DisplayGrid(), average.Field);
    }

    public static DosyProjectionComponentSet Create(Average2D average)
    {
        ArgumentNullException.ThrowIfNull(average);
        if (average.Projection is not { } model)
            throw new InvalidOperationException(
                "No hay una proyección ajustada guardada. Ajústela explícitamente primero; este " +
                "análisis no calcula un ajuste. / No saved fitted projection. Fit it explicitly first; " +
                "this analysis does not fit a model.");
        average.Validate();
        // The average's own RevisionId becomes the source revision that FitKey binds.
        return Create(model, average.DisplayGrid(), average.RevisionId, average.Field);
    }

    public static DosyProjectionComponentSet Create(DosyProjectionModel model, DosyMapResult map,
                                                    string sourceRevisionId,
                                                    DosyGaussianField? field = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(map);
        // Blank revisions are refused here because Validate also rejects a whitespace
        // SourceRevisionId.
        if (string.IsNullOrWhiteSpace(sourceRevisionId))
            throw new ArgumentException("An explicit source revision or content-bound analysis key is required.");
        // Dictionary-marginal models are refused before validation, so only lateral fits become
        // components.
        if (model.IsDictionaryMarginal)
            throw new InvalidOperationException(
                "Las marginales de átomos 2D no son gaussianas macroscópicas de la proyección. Seleccione " +
                "un ajuste lateral explícito. / Marginals of 2D atoms are not macroscopic projection " +
                "Gaussian components. Select an explicit lateral fit.");
        model.Validate(map, model.Axis, model.AxisMode, field, model.SourceRepresentation);

        // The original source ignores the field and uses the "original" representation; its
        // continuous density is the presentation reference. The active source uses the model's
        // field and representation and feeds PpmSignal.
        var original = new DosyProjectionSource(map, model.Axis, model.AxisMode, null, "original");
        var active = new DosyProjectionSource(map, model.Axis, model.AxisMode, field, model.SourceRepresentation);
        var presentation = ProjectionPresentation.From(model, model.Axis, original.Continuous);
        string mapHash = DosyGaussianField.Fingerprint(map, model.Axis);
        string projectionHash = ProjectionHash(model);
        string fit = FitKey(sourceRevisionId, mapHash, projectionHash);
        // Log10 bin widths per axis point weight every integral; Validate recomputes them from the
        // stored Axis with the same call.
        double[] widths = DosyGaussianField.LogWidths(model.Axis);
        // Assignment is all-or-nothing: it needs assigned support and one assigned profile per
        // band, otherwise every component's assigned fields stay null.
        bool assigned = model.HasAssignedSupport && model.AssignedProfiles.Length == model.Bands.Length;

        var component = model.Bands.Select((band, k) =>
        {
            // Presentation bands and model profiles are matched to model bands by index k, so all
            // three lists rely on the same order.
            var shape = presentation.Bands[k];
            // Support evidence is matched by band id and may be missing, in which case the
            // evidence-based metrics below fall back to null or false.
            var evidence = model.SupportAudit?.Bands.FirstOrDefault(e => e.BandId == band.Id);
            // ToArray copies the profile, so the snapshot does not share arrays with the model.
            var profile = model.Profiles[k].ToArray();
            var assignedProfile = assigned ? model.AssignedProfiles[k].ToArray() : null;
            // Sum of density times bin width. Example: profile [1, 2] with widths [0.5, 0.5] gives
            // area 1.5.
            double modelArea = Integral(profile, widths);
            double? assignedArea = assignedProfile is null ? null
                : Integral(assignedProfile, widths);
            // Area-weighted mean Q of the assigned profile, withheld for axis-censored or
            // censored-continuous bands, statuses other than ObservedSupported or Boundary, no
            // assignment, or non-positive area. Non-finite or non-positive axis points add 0 to
            // the numerator but still count in the area. Example: assigned [1, 1], widths [1, 1],
            // axis [2, 4] gives (2 + 4) / 2 = 3.
            double? centroid = shape.IsAxisCensored || shape.Status is not ProjectionBandStatus.ObservedSupported and not ProjectionBandStatus.Boundary || band.IsCensoredContinuous
                || assignedProfile is null || assignedArea is not > 0
                ? null
                : Positive(assignedProfile.Select((v, i) => double.IsFinite(model.Axis[i]) && model.Axis[i] > 0
                    ? v * widths[i] * model.Axis[i] : 0).Sum() / assignedArea.Value);
            // Widths stay null unless the band is a Gaussian with positive sigma or a mixture
            // whose two half-height crossings are both closed.
            double? modelFwhm = null, modelLower = null, modelUpper = null;
            if (band.Kind == "gaussian" && band.SigmaLog > 0)
            {
                // Half-width at half maximum in log10 Q is sqrt(2 ln 2) times sigma, about 1.1774
                // sigma. Example: sigma 0.1 gives half 0.1177, FWHM 0.2355, and bounds 10^(center
                // ± 0.1177).
                double half = Math.Sqrt(2 * Math.Log(2)) * band.SigmaLog;
                modelFwhm = 2 * half;
                modelLower = Positive(Math.Pow(10, band.LogCenter - half));
                modelUpper = Positive(Math.Pow(10, band.LogCenter + half));
            }
            else if (band.IsMixture && band.MixtureShape is { LeftHalfClosed: true, RightHalfClosed: true } mix)
            {
                // For mixtures, the FWHM is the log10 distance between the stored crossings, and
                // Positive turns a non-positive distance into null.
                modelFwhm = Positive(mix.RightHalfLog - mix.LeftHalfLog);
                modelLower = Positive(Math.Pow(10, mix.LeftHalfLog));
                modelUpper = Positive(Math.Pow(10, mix.RightHalfLog));
            }
            // The matched maximum is reported only when the evidence confirms the original mode
            // matched, while the nearest maximum is passed unconditionally. Each censoring side
            // comes from either the evidence or the censored shape's side.
            var metrics = new DosyProjectionComponentMetrics(
                Positive(band.Center),
                evidence?.OriginalModeMatched == true ? shape.NearestOriginalMaximum : null,
                shape.NearestOriginalMaximum, modelFwhm, modelLower, modelUpper,
                modelArea, assignedArea, centroid,
                evidence?.LeftCensored == true || band.CensoredShape?.Side == "lower",
                evidence?.RightCensored == true || band.CensoredShape?.Side == "upper",
                band.Boundary || shape.IsAxisCensored, band.Overlap, assigned);
            // Record copies made with "with { }" give the snapshot its own peak instances.
            var peaks = band.Peaks.Select(p => p with { }).ToArray();
            // ModelDefinition copies the band along with its nested peak, basis, mixture and
            // censored-shape records, so later edits to the model do not reach the snapshot.
            var modelDef = band with
            {
                Peaks = band.Peaks.Select(p => p with { }).ToArray(),
                BasisComponents = band.BasisComponents?.Select(b => b with { }).ToArray(),
                MixtureShape = band.MixtureShape is { } mixShape ? mixShape with { } : null,
                CensoredShape = band.CensoredShape is { } censShape ? censShape with { } : null
            };
            // RemainingModelDensity[i] is the sum of all other bands' profiles at i. Validate
            // requires selected plus remaining to match TotalFittedDensity at each point, which
            // holds when the model's Fitted equals the sum of its profiles.
            return new DosyProjectionComponent(EntityKey(fit, k + 1, band.Id, band.Kind), k + 1,
                band.Id, band.Kind, shape with { }, evidence is null ? null : evidence with { },
                profile, assignedProfile,
                Enumerable.Range(0, model.Axis.Length).Select(i => model.Profiles.Where((_, j) => j != k)
                .Sum(profile => profile[i])).ToArray(),
                peaks, metrics)
            { AssignedPpmSignal = assigned ? PpmSignal(model, map, active, k) : null, ModelDefinition = modelDef };
        }).ToArray();

        // Every array is copied into the set, so the snapshot owns its data.
        var result = new DosyProjectionComponentSet
        {
            SourceRevisionId = sourceRevisionId, FitId = fit, MapFingerprint = mapHash,
            ProjectionFingerprint = projectionHash, AxisMode = model.AxisMode,
            SourceRepresentation = model.SourceRepresentation,
            Axis = model.Axis.ToArray(), Ppm = map.Ppm.ToArray(), WidthPpm = map.WidthPpm.ToArray(),
            OriginalContinuousDensity = original.Continuous.ToArray(),
            ActiveObservedDensity = model.Observed.ToArray(), TotalFittedDensity = model.Fitted.ToArray(),
            SignedResidualDensity = model.Residual.ToArray(),
            UnassignedPositiveDensity = assigned ? model.Unassigned.ToArray() : null,
            Components = component
        };
        // The payload hash must be assigned after every other field is set; Validate then
        // recomputes it, so an inconsistent set throws here instead of being returned.
        result.PayloadSha256 = Payload(result);
        result.Validate();
        return result;
    }

    /// <summary>
    /// Riemann sum in log10 Q; Validate uses the same function, so stored areas and recomputed
    /// integrals agree within Close.
    /// </summary>
    static double Integral(double[] density, double[] widths) =>
        density.Select((p, i) => p * widths[i]).Sum();

    /// <summary>
    /// For each ppm column, reads the active source's row over the Q axis and weights each bin by
    /// the model's share of this component. Validate requires the ppm-width-weighted sum of the
    /// result to equal the assigned area, so Share and Row must agree with the assigned profile.
    /// </summary>
    static double[] PpmSignal(DosyProjectionModel model, DosyMapResult map, DosyProjectionSource active, int component)
    {
        bool wantDiscrete = model.Bands[component].Kind == "discrete";
        var ppm = new double[map.Ppm.Length];
        var row = new double[model.Axis.Length];
        for (int d = 0; d < ppm.Length; d++)
        {
            // Excluded columns keep a signal of 0.
            if (DosyGaussianField.Excluded(map, d)) continue;
            // Columns whose discreteness differs from the band's are skipped only when the map has
            // no descriptive discrete weights; otherwise every non-excluded column contributes.
            if (map.DescriptiveDiscreteWeights is null && map.IsDiscrete(d) != wantDiscrete) continue;
            active.Row(d, row, wantDiscrete);
            for (int q = 0; q < row.Length; q++) ppm[d] += row[q] * model.Share(component, q);
        }
        return ppm;
    }

    /// <summary>
    /// Rebuilds every derived key, integral and hash from the stored data and throws
    /// InvalidDataException at the first inconsistency.
    /// </summary>
    internal static void Validate(DosyProjectionComponentSet s)
    {
        // Header rules: matching protocol, non-blank revision, well-formed hashes, FitId
        // recomputed from its inputs, representation "original" or "model", at least two axis
        // points, equal-length finite ppm arrays, and strictly positive ppm widths.
        if (s.Protocol != Protocol || string.IsNullOrWhiteSpace(s.SourceRevisionId) || !IsHash(s.FitId)
            || !IsHash(s.MapFingerprint) || !IsHash(s.ProjectionFingerprint)
            || s.FitId != FitKey(s.SourceRevisionId, s.MapFingerprint, s.ProjectionFingerprint)
            || s.SourceRepresentation is not ("original" or "model") || s.Axis is null || s.Axis.Length < 2
            || s.Ppm is null || s.WidthPpm is null || s.Ppm.Length != s.WidthPpm.Length
            || s.Ppm.Any(v => !double.IsFinite(v)) || s.WidthPpm.Any(v => !double.IsFinite(v) || v <= 0)
            || s.Components is null)
            throw new InvalidDataException("Invalid source-bound projection component snapshot.");
        int n = s.Axis.Length;
        var widths = DosyGaussianField.LogWidths(s.Axis);
        // A valid profile has length n and finite values, which must also be non-negative unless
        // the profile is signed.
        bool array(double[]? a, bool signed = false) => a is not null && a.Length == n
            && a.All(v => double.IsFinite(v) && (signed || v >= 0));
        // Only the residual may be negative; the unassigned density is optional, but if present it
        // must be a valid profile. Any null component also fails here.
        if (!array(s.OriginalContinuousDensity) || !array(s.ActiveObservedDensity)
            || !array(s.TotalFittedDensity) || !array(s.SignedResidualDensity, true)
            || (s.UnassignedPositiveDensity is not null && !array(s.UnassignedPositiveDensity)
                || s.Components.Any(c => c is null)))
            throw new InvalidDataException("Invalid projection profile arrays.");

        for (int k = 0; k < s.Components.Length; k++)
        {
            var c = s.Components[k]; var m = c.Metrics;
            // Identity must match position and recomputed key, and the kind must be one of four
            // values. The model area must equal its recomputed integral, and optional metrics must
            // be positive when present. Cross peaks need an in-range column whose ppm equals the
            // grid value exactly, with their values checked for finiteness through their sum.
            if (c.Number != k + 1 || c.EntityId != EntityKey(s.FitId, c.Number, c.BandId, c.Kind)
                || c.Kind is not ("gaussian" or "gaussian-mixture-lobe" or "censored-continuous" or "discrete")
                || c.Presentation is null || c.Presentation.Id != c.BandId || !array(c.ModelDensity)
                || !array(c.RemainingModelDensity) || c.CrossPeaks is null || m is null
                || !double.IsFinite(m.FittedSignalArea) || m.FittedSignalArea < 0
                || !Close(Integral(c.ModelDensity, widths), m.FittedSignalArea)
                || new double?[] { m.FittedCenter, m.MatchedOriginalMaximum, m.NearestOriginalMaximum,
                       m.ModelFwhmLog10, m.ModelHalfHeightLowerQ, m.ModelHalfHeightUpperQ, m.ObservedSupportMeanQ }
                    .Any(v => v is { } q && (!double.IsFinite(q) || q <= 0))
                || c.CrossPeaks.Any(p => p is null || p.Column < 0 || p.Column >= s.Ppm.Length || p.Ppm != s.Ppm[p.Column]
                || !double.IsFinite(p.Q + p.Amplitude + p.BandShare)))
                throw new InvalidDataException("Invalid projection component identity, profile or descriptive metric.");
            // When a model definition is present, its id and kind must match, its parameters must
            // be finite with non-negative sigma, its peaks must equal the cross peaks by record
            // equality, and any bases must be non-null, finite and have positive sigma.
            if (c.ModelDefinition is { } def && !(def.Id == c.BandId && def.Kind == c.Kind &&
                double.IsFinite(def.Amplitude + def.LogCenter + def.SigmaLog + def.AreaFraction) &&
                def.SigmaLog >= 0 && def.Peaks is not null && def.Peaks.SequenceEqual(c.CrossPeaks) &&
                def.BasisComponents?.Any(b => b is null || !double.IsFinite(b.Amplitude + b.LogCenter + b.SigmaLog)
                    || b.SigmaLog <= 0) != true))
                throw new InvalidDataException("Saved component shape parameters do not match their entity.");
            // With assignment, the assigned density must integrate to the recorded area and the
            // ppm signal, weighted by ppm widths, must give that same area. Without assignment,
            // assigned density, ppm signal, assigned area and centroid must all be null.
            if (m.AssignedAvailable)
            {
                if (!array(c.AssignedDensity) || m.AssignedSignalArea is not { } ma || !double.IsFinite(ma) || ma < 0
                    || !Close(Integral(c.AssignedDensity!, widths), ma)
                    || c.AssignedPpmSignal is null || c.AssignedPpmSignal.Length != s.Ppm.Length
                    || c.AssignedPpmSignal.Any(v => !double.IsFinite(v) || v < 0)
                    || !Close(c.AssignedPpmSignal.Select((v, j) => v * s.WidthPpm[j]).Sum(), ma))
                    throw new InvalidDataException("Assigned density and attributed ppm signal do not conserve the recorded component area.");
            }
            else if (c.AssignedDensity is not null || c.AssignedPpmSignal is not null
                     || (m.AssignedSignalArea ?? m.ObservedSupportMeanQ) is not null)
                throw new InvalidDataException("Historical unassigned fits cannot acquire fabricated assignment or moment data.");
            // Per-bin decomposition check: selected plus remaining model must reproduce the total
            // fitted density within Close.
            for (int i = 0; i < n; i++)
                if (!Close(c.ModelDensity[i] + c.RemainingModelDensity[i], s.TotalFittedDensity[i]))
                    throw new InvalidDataException("Selected and remaining model profiles are inconsistent.");
            // Discrete and censored-continuous kinds may carry no FWHM and no half-height bound.
            if (c.Kind is "discrete" or "censored-continuous" && (m.ModelFwhmLog10 ?? m.ModelHalfHeightLowerQ ?? m.ModelHalfHeightUpperQ) is not null)
                throw new InvalidDataException("Discrete/censored support cannot claim a full model FWHM.");
        }
        // Duplicate entity ids are rejected, and the payload hash is recomputed last, so any field
        // changed after Create is detected.
        if (s.Components.Select(c => c.EntityId).Distinct().Count() != s.Components.Length || s.PayloadSha256 != Payload(s))
            throw new InvalidDataException("Projection component payload changed after capture.");
    }

    /// <summary>
    /// Builds three sentences: a fixed disclaimer, a width sentence chosen by kind and FWHM
    /// availability, and an assignment sentence. Only "es" selects Spanish; any other language gets
    /// English.
    /// </summary>
    public static string MetricsNotice(DosyProjectionComponent c, string language)
    {
        bool es = language == "es";
        return (es ? "Entidad descriptiva del ajuste, no especie identificada. " +
                   "Áreas de señal sobre soporte guardado, no fracción molar. "
                   : "Descriptive fit entity, not an identified species. " +
                   "Signal areas on stored support, not mole fractions. ") +
               (c.Kind == "censored-continuous"
                   ? (es ? "Soporte censurado: cola exterior y FWHM completa desconocidas. "
                         : "Censored support: exterior tail and full FWHM unknown. ")
                   : c.Kind == "discrete"
                       ? (es ? "Soporte discreto: FWHM no aplicable. "
                             : "Discrete support: FWHM not applicable. ")
                       : c.Metrics.ModelFwhmLog10 is null
                           ? (es ? "FWHM completa no disponible. " : "Full FWHM unavailable. ")
                           : (es ? "FWHM del modelo en log10(Q), no anchura observada validada. "
                                 : "Model FWHM in log10(Q), not a validated observed width. ")) +
               (c.Metrics.AssignedAvailable
                    ? (es ? "El centroide, si est\u00e1 disponible, usa s\u00f3lo se\u00f1al asignada guardada; no Mn ni Mw. No se publica para bandas censuradas, s\u00f3lo ajustadas o sin se\u00f1al asignada positiva. Perfil ppm atribuido por reparto del ajuste; no espectro adquirido separado." : "The centroid, if available, uses saved assigned signal only; not Mn or Mw. It is withheld for censored, fit-only or zero-assigned-signal bands. Ppm profile attributed by fit allocation; not a separately acquired spectrum.")
                    : (es ? "Este ajuste hist\u00f3rico no conserva asignaci\u00f3n observada: no se inventan centroide ni perfil ppm individual."
                          : "This historical fit has no saved observed assignment: no individual centroid or ppm profile is invented."));
    }

    public static async Task<DosyProjectionComponentDocument> LoadAsync(
        string jsonPath, CancellationToken ct = default)
    {
        // The sidecar is optional: without it the checksum step is skipped, but the document is
        // still validated.
        string shaPath = jsonPath + ".sha256";
        if (File.Exists(shaPath))
        {
            // Trim drops the newline ExportAsync writes after the digest; the comparison ignores
            // case because ToHexString returns uppercase.
            string expected = (await File.ReadAllTextAsync(shaPath, ct)).Trim();
            // The file is opened twice, first for hashing and then for deserialization.
            await using var input = File.OpenRead(jsonPath);
            string actual = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
            if (!IsHash(expected) || !actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Component export file checksum does not match.");
        }
        await using var file = File.OpenRead(jsonPath);
        // A JSON null payload deserializes to null and is turned into an exception before
        // validation.
        var doc = await JsonSerializer.DeserializeAsync<DosyProjectionComponentDocument>(file, Json, ct)
            ?? throw new InvalidDataException("Empty component analysis export.");
        doc.Validate();
        return doc;
    }

    /// <summary>
    /// Order matters: the snapshot and document are validated before anything touches disk, then
    /// the JSON and its checksum are written, then the per-component CSVs, and finally
    /// components.csv and NOTICE.txt. Returns the JSON path.
    /// </summary>
    internal static async Task<string> ExportAsync(DosyProjectionComponentSet set, string folder,
        string language, string? componentId,
        IReadOnlyList<DosyProjectionComponentAnnotation>? annotations, CancellationToken ct)
    {
        set.Validate();
        var document = new DosyProjectionComponentDocument
        {
            Snapshot = set, SelectedComponentId = componentId, Language = language,
            Annotations = annotations?.Select(a => a with { }).ToArray() ?? Array.Empty<DosyProjectionComponentAnnotation>()
        };
        document.Validate();
        // The target must not exist yet, and every file is opened with CreateNew, so a name
        // collision raises IOException instead of overwriting.
        if (Directory.Exists(folder) || File.Exists(folder))
            throw new IOException("Choose a new component-analysis folder; existing files are never overwritten.");
        Directory.CreateDirectory(folder);
        // Uses the FitId when exporting all components, otherwise the component id without its
        // "pc-" prefix.
        string token = componentId is null ? set.FitId : componentId[3..];
        string file = Path.Combine(folder, "projection-component-" + token + ".json");
        await using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
                   FileShare.None, 4096, useAsync: true))
            await JsonSerializer.SerializeAsync(stream, document, Json, ct);
        // The digest is taken from the bytes as written on disk, which is what LoadAsync later
        // rehashes.
        await using (var written = File.OpenRead(file))
        {
            string digest = Convert.ToHexString(await SHA256.HashDataAsync(written, ct));
            await WriteNew(file + ".sha256", digest + Environment.NewLine, ct);
        }

        bool es = language == "es";
        // A null id selects every component; otherwise only the matching entity is kept, which may
        // be none.
        var components = set.Components.Where(c => componentId is null || c.EntityId == componentId).ToArray();
        var csv = new StringBuilder();
        csv.AppendLine(es
            ? "ID,Numero,Etiqueta local,Tipo,Estado,Centro ajustado,Maximo original coincidente,FWHM modelo log10Q,Area ajustada,Area asignada,Centroide soporte guardado,Amplitud modelo,Centro modelo log10Q,Sigma gaussiana log10Q,Numero de bases gaussianas,Nombre usuario,Notas"
            : "ID,Number,Local label,Kind,Status,Fitted center,Matched original maximum,Model FWHM log10Q,Fitted area,Assigned area,Stored-support centroid,Model amplitude,Model log10Q center,Gaussian log10Q sigma,Gaussian basis count,User name,Notes");
        foreach (var c in components)
        {
            var user = document.Annotations.FirstOrDefault(a => a.EntityId == c.EntityId);
            var m = c.Metrics;
            var shape = c.ModelDefinition;
            // Basis count is 1 for a plain Gaussian, the number of bases for a mixture, and blank
            // otherwise or when no definition was saved.
            int? basisCount = shape is null ? null
                : c.Kind == "gaussian" ? 1
                : shape.IsMixture ? shape.BasisComponents?.Length : null;
            // Text goes through Cell and numbers through N. Sigma is written only for the
            // "gaussian" kind because a grouped lobe has no single sigma.
            csv.AppendLine(string.Join(',', Cell(c.EntityId), N(c.Number), Cell(c.BandId), Cell(c.Kind),
                Cell(c.Presentation.Label(language)), N(m.FittedCenter), N(m.MatchedOriginalMaximum), N(m.ModelFwhmLog10),
                N(m.FittedSignalArea), N(m.AssignedSignalArea), N(m.ObservedSupportMeanQ),
                N(shape?.Amplitude), N(shape?.LogCenter), c.Kind == "gaussian" ? N(shape?.SigmaLog) : "",
                N(basisCount), Cell(user?.DisplayName ?? ""), Cell(user?.Notes ?? "")));

            var profile = new StringBuilder();
            profile.AppendLine(es
                ? "Q,Ancho bin log10Q,Original continuo,Observada activa,Ajuste seleccionado,Asignada,Otros modelos,Residuo global firmado,No asignada positiva"
                : "Q,log10Q bin width,Original continuous,Active observed,Selected model,Assigned,Other models,Global signed residual,Positive unassigned");
            var widths = DosyGaussianField.LogWidths(set.Axis);
            for (int j = 0; j < set.Axis.Length; j++)
                profile.AppendLine(string.Join(',', N(set.Axis[j]), N(widths[j]), N(set.OriginalContinuousDensity[j]),
                    N(set.ActiveObservedDensity[j]), N(c.ModelDensity[j]), N(c.AssignedDensity?[j]),
                    N(c.RemainingModelDensity[j]), N(set.SignedResidualDensity[j]),
                    N(set.UnassignedPositiveDensity?[j])));
            // File names use the 64 hex characters of the entity id after its "pc-" prefix.
            await WriteNew(Path.Combine(folder, "profile-" + c.EntityId[3..] + ".csv"),
                           profile.ToString(), ct);
            var peaks = new StringBuilder();
            peaks.AppendLine(es ? "Columna,ppm,Q,Amplitud,Reparto descriptivo" : "Column,ppm,Q,Amplitude,Descriptive share");
            foreach (var p in c.CrossPeaks) peaks.AppendLine(string.Join(',', N(p.Column), N(p.Ppm), N(p.Q),
                N(p.Amplitude), N(p.BandShare)));
            await WriteNew(Path.Combine(folder, "crosspeaks-" + c.EntityId[3..] + ".csv"), peaks.ToString(), ct);
            // The attributed ppm file is written only for components that carry an assigned
            // signal.
            if (c.AssignedPpmSignal is { } ppmSignal)
            {
                var ppm = new StringBuilder();
                ppm.AppendLine(es ? "ppm,Ancho ppm,Senal atribuida por reparto del ajuste" : "ppm,ppm width,Signal attributed by fit allocation");
                for (int i = 0; i < set.Ppm.Length; i++)
                    ppm.AppendLine(string.Join(',', N(set.Ppm[i]), N(set.WidthPpm[i]), N(ppmSignal[i])));
                await WriteNew(Path.Combine(folder, "attributed-ppm-" + c.EntityId[3..] + ".csv"), ppm.ToString(), ct);
            }
        }

        await WriteNew(Path.Combine(folder, "components.csv"), csv.ToString(), ct);
        // The notice holds a fixed paragraph followed by one MetricsNotice line for each exported
        // component.
        await WriteNew(Path.Combine(folder, "NOTICE.txt"),
            (es ? "Densidades de proyección por log10(Q); áreas integradas con anchuras de bin log10(Q). Perfiles de un ajuste ya guardado, sin inversión ni fitting nuevo. La revisión de origen y los ID no son identidades químicas. La observada activa puede proceder de la representación modelada y no se sustituye por la proyección original. El residual es global, no un residual medido independiente de cada componente. ModelDefinition conserva los parámetros numéricos archivados: AreaFraction no es fracción molar; las bases de un lóbulo compuesto no son especies adicionales y no tienen una sigma gaussiana única. No se calculan Mn, Mw, PDI ni fracciones molares.\n"
                : "Projection densities per log10(Q); areas integrated with log10(Q) bin widths. Profiles from an already saved fit, with no new inversion or fitting. Source revision and IDs are not chemical identities. Active observed may belong to a modelled representation and does not replace the original projection. Residual is global, not an independently measured component residual. ModelDefinition preserves archived numerical parameters: AreaFraction is not a mole fraction; bases within a grouped lobe are not additional species and do not define a single Gaussian sigma. No Mn, Mw, PDI or mole fractions are calculated.\n")
            + string.Join(Environment.NewLine, components.Select(c => MetricsNotice(c, language))), ct);
        return file;
    }

    /// <summary>
    /// Null and non-finite values become empty cells. Invariant "R" formatting round-trips the
    /// double with a '.' decimal point in any culture; for example, 0.1 prints as "0.1".
    /// </summary>
    static string N(double? number) => number is { } v && double.IsFinite(v)
        ? v.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// An apostrophe is prefixed when the first character is a tab or carriage return, or when the
    /// first non-blank character is =, +, - or @, so spreadsheets read the value as text. The value
    /// is then quoted with inner quotes doubled. Example: -5 becomes "'-5" and a"b becomes "a""b".
    /// </summary>
    static string Cell(string value)
    {
        var trimmed = value.TrimStart();
        if (value.Length > 0 && ("\t\r".Contains(value[0]) || (trimmed.Length > 0 && "=+-@".Contains(trimmed[0]))))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// CreateNew throws if the path exists; Encoding.UTF8.GetBytes writes no byte-order mark.
    /// </summary>
    static async Task WriteNew(string path, string value, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(value), ct);
    }
}
