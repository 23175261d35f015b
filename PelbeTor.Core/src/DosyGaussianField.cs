/*
 * Holds a saved descriptive Gaussian-mixture fit over a DOSY map in ppm and log10(Q), together
 * with the recipe options and audit records that produced it. Matches decides whether a stored
 * field can be reused for a given map, axis, mode and options. Validate rejects any saved record
 * whose tags, counts and audits disagree. Sampler renders model rows, and ExportAsync writes the
 * field, component and residual files, then a manifest. The input fingerprint (InputSha256) ties
 * the field to its map: ExportAsync refuses to write unless the recomputed fingerprint matches.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// IJsonOnDeserialized lets the serializer call back after all properties are read, so a record
/// that never set Options can be given the legacy recipe before validation runs.
/// </summary>
public sealed class DosyGaussianField : IJsonOnDeserialized
{
    /// <summary>
    /// Algorithm tags are compared by exact string. Matches maps an options protocol to one of
    /// these tags, and Validate maps the tag back to a protocol, so both tables must change
    /// together.
    /// </summary>
    const string GreedyAlgorithm = "nonnegative-greedy-LM-separable-log-field-v1";
    const string LegacyAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v1";
    const string SparseAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v2";
    const string SeparableAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v3-separable";
    const string RefinedAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v4-refined";
    const string PeakConstrainedAlgorithm = "nonnegative-fixed-v4-shape-peak-constrained-QP-v5";
    const string ResidualRecycledAlgorithm = "nonnegative-residual-recycled-peak-constrained-QP-v6";
    const string ObservedSupportAlgorithm = "nonnegative-observed-domain-boundary-support-QP-v7";

    /// <summary>
    /// Validate throws unless this exact schema string is present.
    /// </summary>
    public string Schema { get; set; } = "resinatonce.gaussian-field.v1";

    /// <summary>
    /// Set only through the Options setter, including when the deserializer assigns Options. It
    /// stays false when the JSON has no Options property, which triggers the legacy defaults in
    /// OnDeserialized.
    /// </summary>
    bool _optionsSupplied;
    DosyFieldOptions _options = new();
    public DosyFieldOptions Options
    {
        get => _options;
        set
        {
            _options = value;
            // A serialized field may omit "Options"; V1 must not silently reuse
            // a default option object initialized by another protocol. The V1
            // legacy recipe is supplied at the serializer boundary.
            _optionsSupplied = true;
        }
    }
    // Intentionally not JsonRequired: immutable records predating V2 omit the
    // legacy-v1 default and are normalized exactly at the serializer boundary.
    void IJsonOnDeserialized.OnDeserialized() { if (!_optionsSupplied) _options = new() { Protocol = "legacy-v1", MaximumComponents = 48 }; }
    /// <summary>
    /// The default equals GreedyAlgorithm, which is also what Matches falls back to for an
    /// unrecognised protocol.
    /// </summary>
    public string Algorithm { get; set; } = "nonnegative-greedy-LM-separable-log-field-v1";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RevisionId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? CreatedUtc { get; set; }
    public string AxisMode { get; set; } = "DOSY";
    /// <summary>
    /// Compared with Fingerprint's 64-character hex output; Validate requires exactly 64
    /// characters.
    /// </summary>
    public string InputSha256 { get; set; } = "";
    /// <summary>
    /// Raw Q values. Validate requires at least two, and LogWidths requires their finite log10
    /// values to be strictly monotone.
    /// </summary>
    public double[] Axis { get; set; } = Array.Empty<double>();
    public DosyFieldComponent[] Components { get; set; } = Array.Empty<DosyFieldComponent>();
    public double RelativeError { get; set; }
    public double RelativeAreaError { get; set; }
    public double MappedSignalFraction { get; set; }
    public double MaximumDensity { get; set; }
    public double ElapsedSeconds { get; set; }
    public string ProtocolVersion { get; set; } = "";
    public int FitPpmPoints { get; set; }
    public int FitAxisPoints { get; set; }
    public int DictionaryAtoms { get; set; }
    public int ActiveAtoms { get; set; }
    public int SolverIterations { get; set; }
    public double RegularizationRelative { get; set; }
    public string CoefficientConvention { get; set; } = "";
    public bool DictionaryResourceLimited { get; set; }
    /// <summary>
    /// The else-if chain after the dictionary block in Validate runs only when this property is
    /// false.
    /// </summary>
    [JsonIgnore] public bool IsDictionary => GaussianFieldDictionary.IsAlgorithm(Algorithm);
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyDictionaryAudit? DictionaryAudit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyFieldRefinementAudit? RefinementAudit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyFieldPeakRefinementAudit? PeakRefinementAudit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DosyFieldResidualRefinementAudit? ResidualRefinementAudit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GaussianFieldObservedSupportAudit? ObservedSupportAudit { get; set; }
    public string Status { get; set; } = "";
    public string Notice { get; set; } = "Descriptive fit to an already inverted map, not a new diffusion inversion. Gaussian in ppm and log10(Q). Components are not molecules; widths are not measured polydispersity. No change to original D, masses, moments or convection status.";

    /// <summary>
    /// Builds each component's log10(Q) profile once per axis, so rendering a ppm row only scales
    /// and sums cached vectors.
    /// </summary>
    public sealed class Sampler
    {
        readonly DosyFieldComponent[] _components;
        readonly double[][] _vertical;
        public Sampler(DosyGaussianField field, double[] axis)
        {
            _components = field.Components;
            // A vertical factor is zero for non-finite or non-positive q, and for q outside a
            // component's ObservedBoundarySupport when one is set. Otherwise it is exp(-0.5·z²)
            // with z = (log10 q − Log10Q)/SigmaLog10Q. Example: q=10, Log10Q=0.5, SigmaLog10Q=0.25
            // gives z=2 and a factor of about 0.135.
            _vertical = _components.Select(c => axis.Select(q => double.IsFinite(q)&&q>0&&(c.ObservedBoundarySupport==null||c.ObservedBoundarySupport.Contains(Math.Log10(q)))
                ?Math.Exp(-.5*Math.Pow((Math.Log10(q)-c.Log10Q)/c.SigmaLog10Q,2)):0).ToArray()).ToArray();
        }
        /// <summary>
        /// The destination length must not exceed the axis length given to the constructor, because
        /// it indexes the cached vertical arrays. The destination is cleared first because each
        /// component adds into it.
        /// </summary>
        public void Row(double ppm, double[] destination)
        {
            Array.Clear(destination);
            for(int a=0;a<_components.Length;a++)
            {
                var c=_components[a];
                double u=(ppm-c.Ppm)/c.SigmaPpm;
                // A component contributes nothing outside its [MinimumPpm, MaximumPpm] window or
                // beyond 8 ppm-sigmas, where the Gaussian factor is below exp(-32).
                if(ppm<c.MinimumPpm||ppm>c.MaximumPpm||Math.Abs(u)>8)continue;
                double activation=c.Amplitude*Math.Exp(-.5*u*u);
                var vertical=_vertical[a];
                for(int d=0;d<destination.Length;d++)destination[d]+=activation*vertical[d];
            }
        }
    }
    /// <summary>
    /// Both methods sum each component's own contribution at the given coordinates.
    /// </summary>
    public double Value(double ppm, double logQ) => Components.Sum(c => c.Value(ppm, logQ));
    public double Projection(double logQ) => Components.Sum(c => c.Projection(logQ));
    /// <summary>
    /// Reuse test. The axis must be equal element by element, the mode must match when one is
    /// given, and the recomputed fingerprint must match. Each attached audit must also record the
    /// same original ppm and axis sizes as the map.
    /// </summary>
    public bool Matches(DosyMapResult map, double[] axis, string? mode = null, DosyFieldOptions? options = null)
    {
        // Fingerprint hashes every map array on each call, so this check costs a full pass over
        // the map.
        if (!Axis.SequenceEqual(axis) || (mode != null && AxisMode != mode) || InputSha256 != Fingerprint(map, axis)) return false;
        if (PeakRefinementAudit is {} peak&&(peak.OriginalPpmCells!=map.Ppm.Length||peak.OriginalAxisCells!=axis.Length)) return false;
        if (ResidualRefinementAudit is {} residual&&(residual.CurrentQp.OriginalPpmCells!=map.Ppm.Length||residual.CurrentQp.OriginalAxisCells!=axis.Length||!residual.OriginalPpm.SequenceEqual(map.Ppm))) return false;
        if (ObservedSupportAudit is {} observed&&(observed.OriginalPpm.Length!=map.Ppm.Length||observed.CurrentQp.OriginalAxisCells!=axis.Length||!observed.OriginalPpm.SequenceEqual(map.Ppm))) return false;
        // Only V7 fields need their observed-support check; when no mode is passed, the stored
        // AxisMode is used.
        if (Algorithm==ObservedSupportAlgorithm&&!GaussianFieldDictionary.ObservedSupportMatches(this,map,axis,mode??AxisMode)) return false;
        // When options are supplied, the protocol must map to this field's algorithm, and both
        // option objects must serialize to identical JSON. Any unlisted protocol maps to the
        // greedy tag.
        return options == null || (Algorithm == (options.Protocol switch{"dictionary-v1"=>LegacyAlgorithm,"dictionary-v2"=>SparseAlgorithm,"dictionary-v3-separable"=>SeparableAlgorithm,"dictionary-v4-refined"=>RefinedAlgorithm,"dictionary-v5-peak-constrained"=>PeakConstrainedAlgorithm,"dictionary-v6-residual-recycled-peak-constrained"=>ResidualRecycledAlgorithm,"dictionary-v7-observed-boundary-support"=>ObservedSupportAlgorithm,_=>GreedyAlgorithm})
            && JsonSerializer.Serialize(Options, JsonDefaults.Options) == JsonSerializer.Serialize(options, JsonDefaults.Options));
    }
    /// <summary>
    /// Throws InvalidDataException at the first broken rule. Options are checked first, then
    /// generic numeric sanity, then the rules for the algorithm tag, then audit ownership, and
    /// finally the axis shape.
    /// </summary>
    public void Validate()
    {
        Options.Validate();
        // Adding values and testing whether the sum is finite rejects a NaN or infinity in any
        // term, and also a sum that overflows. The component cap is 256 for V7 and 128 otherwise,
        // and every component needs positive widths and MinimumPpm < MaximumPpm.
        if (Schema != "resinatonce.gaussian-field.v1" || InputSha256.Length != 64 || Axis.Length < 2 || Components.Length > (Algorithm == ObservedSupportAlgorithm ? 256 : 128)
            || !double.IsFinite(RelativeError + RelativeAreaError + MappedSignalFraction + MaximumDensity) || RelativeError < 0 || MaximumDensity < 0
            || Components.Any(c => !double.IsFinite(c.Amplitude + c.Ppm + c.Log10Q + c.SigmaPpm + c.SigmaLog10Q + c.MinimumPpm + c.MaximumPpm) || c.Amplitude < 0 || c.SigmaPpm <= 0 || c.SigmaLog10Q <= 0 || c.MinimumPpm >= c.MaximumPpm))
            throw new InvalidDataException("Invalid saved Gaussian field.");
        if (IsDictionary)
        {
            // Reverse of the table in Matches; any dictionary tag not named here is treated as
            // dictionary-v3-separable.
            string protocol = Algorithm == LegacyAlgorithm ? "dictionary-v1" : Algorithm == SparseAlgorithm ? "dictionary-v2" : Algorithm == RefinedAlgorithm ? "dictionary-v4-refined" : Algorithm == PeakConstrainedAlgorithm ? "dictionary-v5-peak-constrained" : Algorithm == ResidualRecycledAlgorithm ? "dictionary-v6-residual-recycled-peak-constrained" : Algorithm == ObservedSupportAlgorithm ? "dictionary-v7-observed-boundary-support" : "dictionary-v3-separable";
            // From V4 on, Components are fixed slots that may hold zero amplitude, so ActiveAtoms
            // must equal the count of positive amplitudes. Older tags count every component.
            bool positiveSlots = Algorithm is RefinedAlgorithm or PeakConstrainedAlgorithm or ResidualRecycledAlgorithm or ObservedSupportAlgorithm;
            // V7 may hold more atoms than MaximumDictionaryAtoms, up to the slots its audit says
            // were added.
            int addedSlots = Algorithm == ObservedSupportAlgorithm ? ObservedSupportAudit?.AddedSlots ?? 0 : 0;
            // RegularizationRelative must equal the option exactly, and ProtocolVersion must
            // repeat the options protocol.
            if (Options.Protocol != protocol || ProtocolVersion != Options.Protocol
                || ActiveAtoms != (positiveSlots ? Components.Count(c => c.Amplitude > 0) : Components.Length)
                || ActiveAtoms > Options.MaximumComponents || DictionaryAtoms < ActiveAtoms || DictionaryAtoms > Options.MaximumDictionaryAtoms + addedSlots
                || SolverIterations < 0 || FitAxisPoints < 0 || !double.IsFinite(RegularizationRelative) || RegularizationRelative != Options.RegularizationRelative)
                throw new InvalidDataException("Invalid Gaussian dictionary recipe/coefficients.");
        }
        // ObservedSupportAudit and per-component support intervals are accepted only on V7
        // records.
        if (Algorithm != ObservedSupportAlgorithm && (ObservedSupportAudit != null || Components.Any(c => c.ObservedBoundarySupport != null)))
            throw new InvalidDataException("Observed-support metadata belongs only to V7.");
        // V2 and V3 records must carry a DictionaryAudit whose counts agree with the field.
        if (Algorithm is SparseAlgorithm or SeparableAlgorithm)
        {
            var g = DictionaryAudit;
            // SparseCutoffSigma and both omitted-Gaussian bounds are compared for exact equality,
            // so the writer must store those exact doubles. DictionaryAtoms, SparseEntries and
            // CoveredCenters must be zero together or nonzero together. Skipped candidates are
            // allowed only when DictionaryResourceLimited is set.
            if (g == null || g.SparseCutoffSigma != 4 || g.SparseEntries < 0 || g.SparseEntries > 8_000_000 || g.EligiblePpmPoints < 0 || FitPpmPoints < 0 || FitPpmPoints > g.EligiblePpmPoints
                || g.CandidateCenters < 0 || g.CoveredCenters < 0 || g.CoveredCenters > g.CandidateCenters || g.CoveredCenters > DictionaryAtoms || g.SkippedCandidates < 0 || g.SparseEntries < DictionaryAtoms
                || g.GroupingOperator != "weighted-mean-original-cell-Gaussians" || (DictionaryAtoms == 0) != (g.SparseEntries == 0) || (DictionaryAtoms == 0) != (g.CoveredCenters == 0)
                || DictionaryAtoms > 0 && g.CandidateCenters == 0 || g.CandidateCenters > (long)g.EligiblePpmPoints * Axis.Length || FitAxisPoints > Axis.Length
                || g.OmittedGaussianAreaUpperBound != 0.000127 || g.OmittedGaussianSquaredNormUpperBound != 3.1e-08 || !double.IsFinite(g.FullResolutionPeakResidual) || g.FullResolutionPeakResidual < 0
                || g.SkippedCandidates > 0 && !DictionaryResourceLimited)
                throw new InvalidDataException("Invalid dictionary-v2 sparse/grouping/coverage audit.");
            // V3 must name its separable storage convention and report expanded entries; V2 must
            // leave all three storage fields empty or zero.
            if (Algorithm == SeparableAlgorithm && (g.StorageConvention != "separable-original-grouped-factors-v1" || g.ExpandedCellEquivalentEntries < DictionaryAtoms || g.BoundaryOnlyPpmPoints < 0 || g.BoundaryOnlyPpmPoints > g.EligiblePpmPoints)
                || Algorithm == SparseAlgorithm && (g.StorageConvention != null || g.ExpandedCellEquivalentEntries != 0 || g.BoundaryOnlyPpmPoints != 0))
                throw new InvalidDataException("Dictionary storage/support diagnostics belong to another scientific protocol.");
            // The peak target is max(2·MinimumPeakFraction, 0.2·TargetRelativeError). Example:
            // 0.01 and 0.05 give max(0.02, 0.01) = 0.02.
            if (Status == "target_reached" && (RelativeError > Options.TargetRelativeError || g.FullResolutionPeakResidual > Math.Max(Options.MinimumPeakFraction * 2, Options.TargetRelativeError * 0.2)))
                throw new InvalidDataException("Dictionary target status contradicts recorded original-cell criteria.");
            // A V3 record without an execution audit is accepted only as an empty outcome whose
            // status fits the support counts and whose other metrics are all zero.
            if (Algorithm == SeparableAlgorithm && g.Execution == null)
            {
                // Each empty status is tied to its support condition. For example, "empty" needs
                // at least 2 fit ppm points and 3 axis points, while
                // "sparse_continuous_support_requires_review" needs fewer.
                bool emptyOutcome = Status switch
                {
                    "no_signal_supported" => true,
                    "no_continuous_support" => FitPpmPoints == 0,
                    "sparse_continuous_support_requires_review" => FitPpmPoints < 2 || FitAxisPoints < 3,
                    "empty" => FitPpmPoints >= 2 && FitAxisPoints >= 3,
                    _ => false
                };
                if (!emptyOutcome || DictionaryAtoms != 0 || ActiveAtoms != 0 || SolverIterations != 0 || DictionaryResourceLimited || RelativeError != 0 || RelativeAreaError != 0 || MappedSignalFraction != 0 || MaximumDensity != 0
                    || g.CandidateCenters != 0 || g.CoveredCenters != 0 || g.SkippedCandidates != 0 || g.SparseEntries != 0 || g.ExpandedCellEquivalentEntries != 0 || g.BoundaryOnlyPpmPoints != 0 || g.FullResolutionPeakResidual != 0)
                    throw new InvalidDataException("Separable dictionary execution audit is required after optimization/support inspection.");
            }
            // The execution audit must be bound to this field by its schema and InputSha256, and
            // its counters must add up.
            if (g.Execution is {} h)
            {
                double peakTarget = Math.Max(Options.MinimumPeakFraction * 2, Options.TargetRelativeError * 0.2);
                bool separable = Algorithm == SeparableAlgorithm;
                // Candidate conservation: Templates = Examined + Unexamined, and Examined =
                // DictionaryAtoms + Skipped + ZeroNorm. Example: 100 atoms, 5 skipped and 2
                // zero-norm give 107 examined, plus 10 unexamined gives 110 templates. Long casts
                // keep these sums from overflowing int.
                bool unbound = h.Schema != (separable ? "pelbetor.dictionary-execution.v2" : "pelbetor.dictionary-execution.v1") || h.InputSha256 != InputSha256
                    || h.TemplateCandidates < 0 || h.ExaminedCandidates < 0 || h.ZeroNormCandidates < 0 || h.UnexaminedCandidates < 0
                    || h.TemplateCandidates != (long)h.ExaminedCandidates + h.UnexaminedCandidates || h.ExaminedCandidates != (long)DictionaryAtoms + g.SkippedCandidates + h.ZeroNormCandidates
                    || h.CandidateCountLimitReached != (h.UnexaminedCandidates > 0 && DictionaryAtoms == Options.MaximumDictionaryAtoms) || h.SparseEntryLimitReached != (g.SkippedCandidates > 0)
                    || DictionaryResourceLimited != (h.CandidateCountLimitReached || h.SparseEntryLimitReached) || h.SelectedAtoms < ActiveAtoms || h.SelectedAtoms > Options.MaximumComponents || h.SelectedAtoms > DictionaryAtoms
                    || h.ActiveSelectionLimitReached != (h.StoppingReason == "active_atom_limit") || h.ActiveSelectionLimitReached && h.SelectedAtoms != Options.MaximumComponents;
                // Checked only when the counts already agree. The two extra stopping reasons are
                // accepted only for the separable protocol.
                if (!unbound)
                    unbound = h.StoppingReason is not ("active_atom_limit" or "coefficient_stationary" or "target_reached" or "unresolved_support_retained")
                        && !(separable && h.StoppingReason is "selection_iteration_limit" or "censored_support_requires_review");
                // Sweeps are capped at 300. Converged means at least one selected atom and a
                // relative change of at most 1e-8, and the sweep-limit flag must equal "300 sweeps
                // and not converged". Status is derived: resource limits give
                // dictionary_resource_requires_review; target_reached with a failed
                // full-resolution criterion gives full_resolution_requires_review; otherwise it is
                // the stopping reason.
                if (unbound || h.LastCoefficientSweeps < 0 || h.LastCoefficientSweeps > 300 || (h.SelectedAtoms == 0) != (h.LastCoefficientSweeps == 0)
                    || h.LastCoefficientsConverged != (h.SelectedAtoms > 0 && h.LastCoefficientChangeRelative <= 1e-08)
                    || h.CoefficientSweepLimitReached != (h.LastCoefficientSweeps == 300 && !h.LastCoefficientsConverged)
                    || !double.IsFinite(h.LastCoefficientChangeRelative + h.ProjectedGradientRelative + h.GroupedRelativeError + h.GroupedPeakResidual)
                    || h.LastCoefficientChangeRelative < 0 || h.ProjectedGradientRelative < 0 || h.GroupedRelativeError < 0 || h.GroupedPeakResidual < 0
                    || h.GlobalRelativeErrorTarget != Options.TargetRelativeError || h.PositivePeakResidualTarget != peakTarget
                    || h.GroupedGlobalCriterionPassed != (h.GroupedRelativeError <= Options.TargetRelativeError) || h.GroupedPeakCriterionPassed != (h.GroupedPeakResidual <= peakTarget)
                    || h.FullResolutionGlobalCriterionPassed != (RelativeError <= Options.TargetRelativeError) || h.FullResolutionPeakCriterionPassed != (g.FullResolutionPeakResidual <= peakTarget)
                    || h.StoppingReason == "target_reached" && (!h.GroupedGlobalCriterionPassed || !h.GroupedPeakCriterionPassed)
                    || Status != (DictionaryResourceLimited ? "dictionary_resource_requires_review" : h.StoppingReason == "target_reached" && (!h.FullResolutionGlobalCriterionPassed || !h.FullResolutionPeakCriterionPassed) ? "full_resolution_requires_review" : h.StoppingReason))
                    throw new InvalidDataException("Invalid or unbound dictionary execution audit.");
                // Separable capacity rules. MaximumSelectionAttempts = DictionaryAtoms +
                // MaximumComponents, attempts = selected + recycled, and selected must equal
                // ActiveAtoms. Workspace entries are at most DictionaryAtoms·(MaximumComponents+2)
                // and, after any attempt, at least 2·DictionaryAtoms.
                if (separable && (g.StorageConvention != "separable-original-grouped-factors-v1" || g.ExpandedCellEquivalentEntries < DictionaryAtoms || g.BoundaryOnlyPpmPoints < 0 || g.BoundaryOnlyPpmPoints > g.EligiblePpmPoints
                    || h.MaximumSelectionAttempts != DictionaryAtoms + Options.MaximumComponents || h.SelectionAttempts < h.SelectedAtoms || h.SelectionAttempts > h.MaximumSelectionAttempts
                    || h.RecycledAtoms < 0 || h.SelectionAttempts != h.SelectedAtoms + h.RecycledAtoms || h.SelectedAtoms != ActiveAtoms
                    || h.CoefficientWorkspaceEntries < 0 || h.CoefficientWorkspaceEntries > (long)DictionaryAtoms * (Options.MaximumComponents + 2)
                    || h.SelectionAttempts > 0 && h.CoefficientWorkspaceEntries < 2L * DictionaryAtoms
                    || h.StoppingReason == "coefficient_stationary" && DictionaryAtoms == 0
                    || h.StoppingReason == "censored_support_requires_review" && (DictionaryAtoms != 0 || g.BoundaryOnlyPpmPoints == 0)))
                    throw new InvalidDataException("Invalid separable dictionary capacity/support audit.");
                // Historical V2 executions must leave every separable counter at zero.
                if (!separable && (h.SelectionAttempts != 0 || h.MaximumSelectionAttempts != 0 || h.RecycledAtoms != 0 || h.CoefficientWorkspaceEntries != 0))
                    throw new InvalidDataException("Separable execution diagnostics attached to a historical dictionary.");
            }
        }
        else if (Algorithm == RefinedAlgorithm) GaussianFieldDictionary.ValidateRefined(this);
        else if (Algorithm == PeakConstrainedAlgorithm) GaussianFieldDictionary.ValidatePeakRefined(this);
        else if (Algorithm == ResidualRecycledAlgorithm) GaussianFieldDictionary.ValidateResidualRefined(this);
        else if (Algorithm == ObservedSupportAlgorithm) GaussianFieldDictionary.ValidateObservedSupport(this);
        else if (DictionaryAudit != null) throw new InvalidDataException("Dictionary-v2 audit attached to another scientific protocol.");
        // Each continuation audit may appear only under its own algorithm tag.
        if (Algorithm != RefinedAlgorithm && RefinementAudit != null)
            throw new InvalidDataException("Refinement audit attached to another protocol.");
        // && binds tighter than ||, so each audit is tested only against its own tag.
        if (Algorithm != PeakConstrainedAlgorithm && PeakRefinementAudit != null || Algorithm != ResidualRecycledAlgorithm && ResidualRefinementAudit != null)
            throw new InvalidDataException("Peak/residual continuation audit attached to another protocol.");
        // Called only for its exceptions: it rejects a non-monotone axis or one without two
        // adjacent distinct positive values.
        LogWidths(Axis);
    }
    /// <summary>
    /// Round-trip format with the invariant culture, so CSV values reparse exactly and use '.' in
    /// any locale.
    /// </summary>
    internal static string gbn(double v)=>v.ToString("R",CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes the field JSON, the components CSV and the residuals CSV into the folder, then a
    /// manifest over those files. The fingerprint check runs before any directory or file is
    /// created.
    /// </summary>
    public async Task ExportAsync(DosyMapResult map, string folder, AnalysisSettings settings, bool concentration, bool corrected, CancellationToken ct = default)
    {
        if (Fingerprint(map, Axis) != InputSha256) throw new InvalidDataException("Gaussian field does not match the original map.");
        // The display is built from this field in "model" mode, and its preserved and added area
        // fractions are stored beside the field, the settings and the map's manifest hash.
        Directory.CreateDirectory(folder); var display = new DosyFieldDisplay(map, Axis, this, "model"); await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"gaussian_field.json"),new{field=this,schema="gaussian-plus-positive-residual-v1",preservedAreaFraction=display.PreservedAreaFraction,addedAreaFraction=display.AddedAreaFraction,settings,displayConcentration=concentration,displayCorrected=corrected,map.InputManifestSha256},ct);
        // Components are numbered from 1, and BoundaryLimited is written with the default bool
        // text.
        using(var sw=new StreamWriter(Path.Combine(folder,"gaussian_components.csv"))){await sw.WriteLineAsync("component,amplitude_density,ppm,log10_Q,sigma_ppm,sigma_log10_Q,ppm_min,ppm_max,boundary_limited");for(int i=0;i<Components.Length;i++){var c=Components[i];await sw.WriteLineAsync(string.Join(',',i+1,gbn(c.Amplitude),gbn(c.Ppm),gbn(c.Log10Q),gbn(c.SigmaPpm),gbn(c.SigmaLog10Q),gbn(c.MinimumPpm),gbn(c.MaximumPpm),c.BoundaryLimited));}}
        // Widths are in log10(Q) units and turn cell weights into densities per log10(Q); the row
        // buffer is reused for every ppm column.
        var widths=LogWidths(Axis);int nAxis=Axis.Length;var renderer=new Sampler(this,Axis);var vertical=new double[nAxis];
        // The residual file has one line per ppm column × axis point, in column order.
        using(var residuals=new StreamWriter(Path.Combine(folder,"gaussian_field_residuals.csv"))){await residuals.WriteLineAsync("ppm,Q,original_density_per_log10Q,model_density_per_log10Q,residual_original_minus_model,excluded,retained_positive_residual,display_density");
        // Weights are indexed as i·nAxis + j. Excluded cells and zero-width axis points write NaN.
        // Discrete columns use the original as the model, so their residual is zero. Example:
        // weight 0.3 and width 0.1 give 3.0; with a model of 2.5 the residual and retained
        // residual are both 0.5. Cancellation is checked once per column.
        for(int i=0;i<map.Ppm.Length;i++){ct.ThrowIfCancellationRequested();bool ex=Excluded(map,i);renderer.Row(map.Ppm[i],vertical);for(int j=0;j<nAxis;j++){bool v=!ex&&widths[j]>0;double orig=v?map.Weights[i*nAxis+j]/widths[j]:double.NaN;double model=v?(map.IsDiscrete(i)?orig:vertical[j]):double.NaN;await residuals.WriteLineAsync(string.Join(',',gbn(map.Ppm[i]),gbn(Axis[j]),gbn(orig),gbn(model),gbn(orig-model),ex?"1":"0",gbn(Math.Max(0,orig-model)),gbn(v?display.Density[i*nAxis+j]:double.NaN)));}}}
        // The manifest is written last, after the residual writer is disposed, and its own file is
        // excluded from the listing it hashes.
        string output=Path.Combine(folder,"gaussian_manifest.json");await TraceabilityService.WriteJsonAndHashAsync(output,await new TraceabilityService().CreateDirectoryManifestAsync(folder,p=>Path.GetFileName(p)!="gaussian_manifest.json"),ct);
    }
    /// <summary>
    /// Combines an algorithm-specific prefix, a generic fit sentence and the execution guidance.
    /// "es" selects Spanish; any other value gives English.
    /// </summary>
    public string Summary(string language)
    {
        // For V7 with no audit, the null description concatenates as empty, leaving just the
        // space. Tags with no branch get an empty prefix.
        string summary = Algorithm == ObservedSupportAlgorithm ? ObservedSupportAudit?.Describe(language)+" " : Algorithm == PeakConstrainedAlgorithm ? language=="es" ? $"Continuación QP V5 · {ActiveAtoms} átomos positivos en {Components.Length} ranuras de formas V4 fijas; catálogo V3 sólo histórico. " : $"V5 QP continuation · {ActiveAtoms} positive atoms in {Components.Length} fixed-V4-shape slots; V3 catalogue is historical only. " : Algorithm == ResidualRecycledAlgorithm ? language=="es" ? $"Reciclaje residual acotado V6 · {ActiveAtoms} átomos positivos en {Components.Length} ranuras; sustituciones de forma registradas por separado, catálogo V3 sólo histórico. " : $"Bounded V6 residual recycling · {ActiveAtoms} positive atoms in {Components.Length} slots; shape replacements separately audited, V3 catalogue is historical only. " : Algorithm == RefinedAlgorithm ? language=="es" ? $"Refinamiento continuo V4 · {ActiveAtoms} átomos positivos en {Components.Length} ranuras; catálogo de la semilla V3: {DictionaryAtoms}. " : $"Continuous V4 refinement · {ActiveAtoms} positive atoms in {Components.Length} slots; preserved V3 seed catalogue: {DictionaryAtoms}. " : IsDictionary ? language=="es" ? $"Diccionario automático · {ActiveAtoms} átomos activos de {DictionaryAtoms}; marginalización completa, sin tres componentes prefijados. " : $"Automatic dictionary · {ActiveAtoms} active atoms out of {DictionaryAtoms}; full marginalization, no preset three components. " : "";
        // P1 prints a percentage with one decimal. The area format always shows the sign, so
        // 0.0123 becomes "+1.2%" and zero becomes "0.0%".
        string plain=language=="es" ? $"Campo gaussiano · {Components.Length} gaussianas · error relativo {RelativeError:P1} · cambio de área {RelativeAreaError:+0.0%;-0.0%;0.0%} · señal dentro del dominio del eje {MappedSignalFraction:P1} (no cobertura del ajuste). " + (Status=="target_reached"?"Objetivo descriptivo alcanzado; no es validación física.":"Ajuste descriptivo pendiente de revisión; compare los residuos.") + $" {Components.Count(c=>c.BoundaryLimited)} gaussianas limitadas por bordes/resolución. No modifica resultados cuantitativos." : $"Gaussian field · {Components.Length} Gaussians · relative error {RelativeError:P1} · area change {RelativeAreaError:+0.0%;-0.0%;0.0%} · signal inside axis domain {MappedSignalFraction:P1} (not fit coverage). " + (Status=="target_reached"?"Descriptive target reached; not physical validation.":"Descriptive fit requires review; compare residuals.") + $" {Components.Count(c=>c.BoundaryLimited)} Gaussians limited by boundaries/resolution. Quantitative results unchanged.";
        return summary + plain + DosyFieldGuidance.ExecutionSummary(this,language);
    }
    /// <summary>
    /// Non-positive or non-finite Q values get NaN logs and width 0. The finite logs, with gaps
    /// skipped, must be strictly increasing or strictly decreasing. An interior point's width is
    /// the mean of its two neighbour gaps, and an edge point or a point beside NaN uses its single
    /// gap. A point isolated between NaNs gets the upper median of the finite adjacent gaps.
    /// Example: [1,10,1000] gives widths 1, 1.5, 2. [1,NaN,10] throws, since no two finite values
    /// are adjacent.
    /// </summary>
    public static double[] LogWidths(double[] axis){var logs=axis.Select(v=>v>0&&double.IsFinite(v)?Math.Log10(v):double.NaN).ToArray();var f=logs.Where(double.IsFinite).ToArray();var deltas=f.Zip(f.Skip(1),(a,b)=>b-a).ToArray();if(deltas.Length==0||!(deltas.All(d=>d>0)||deltas.All(d=>d<0)))throw new InvalidDataException("Field requires a strictly monotone positive axis (missing molecular bins may remain NaN).");var fallbackDeltas=logs.Zip(logs.Skip(1),(a,b)=>Math.Abs(b-a)).Where(v=>v>0&&double.IsFinite(v)).Order().ToArray();if(fallbackDeltas.Length==0)throw new InvalidDataException("Field requires at least two adjacent, distinct positive axis values.");var w=new double[logs.Length];for(int i=0;i<w.Length;i++){if(!double.IsFinite(logs[i]))continue;double left=i>0?Math.Abs(logs[i]-logs[i-1]):double.NaN,right=i+1<w.Length?Math.Abs(logs[i+1]-logs[i]):double.NaN;w[i]=double.IsFinite(left)&&double.IsFinite(right)?(left+right)/2:double.IsFinite(left)?left:double.IsFinite(right)?right:fallbackDeltas[fallbackDeltas.Length/2];}return w;}
    /// <summary>
    /// j is a ppm column index. A column is excluded if it is flagged, or if its ppm falls inside
    /// any exclusion range, with both ends included.
    /// </summary>
    public static bool Excluded(DosyMapResult map, int j)=>map.Excluded[j]||map.Options.Exclusions.Any(e=>map.Ppm[j]>=e.MinimumPpm&&map.Ppm[j]<=e.MaximumPpm);
    /// <summary>
    /// Fitting also skips discrete columns, which ExportAsync reports with a model equal to the
    /// original.
    /// </summary>
    public static bool SkipFit(DosyMapResult map, int j)=>Excluded(map,j)||map.IsDiscrete(j);
    /// <summary>
    /// Hashes the raw bytes of the ppm, width, D, axis and weight arrays in this fixed order, then
    /// the exclusion flags as bytes, then the exclusions as JSON, then any optional parts. Changing
    /// the order or encoding changes every stored InputSha256.
    /// </summary>
    public static string Fingerprint(DosyMapResult map, double[] axis)
    {
        using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach(var values in new[]{map.Ppm,map.WidthPpm,map.MeasuredD,axis,map.Weights})h.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()));
        h.AppendData(map.Excluded.Select(v=>(byte)(v?1:0)).ToArray());
        h.AppendData(JsonSerializer.SerializeToUtf8Bytes(map.Options.Exclusions,JsonDefaults.Options));
        if(map.Attenuation!=null)h.AppendData(JsonSerializer.SerializeToUtf8Bytes(map.Attenuation,JsonDefaults.Options));
        // Signed V22 MF maps also bind their recipe fields and signal mask, so a change to any of
        // them changes the fingerprint.
        if (map.Options.IsSignedV22Mf) h.AppendData(JsonSerializer.SerializeToUtf8Bytes(new{map.Options.MfProtocol,map.Options.MfImplementation,map.Options.MfV22,map.Options.MfV22SigmaSource,map.Options.MfV22SigmaIndependentReviewed,map.Options.MfV22NoiseModel,map.Options.MfV22SignalMask,map.SignedV22Fit?.SignalMask},JsonDefaults.Options));
        // Descriptive grids add a tagged identity string and, when present, their discrete
        // weights.
        if(map.DescriptiveGridIdentity is{} identity){h.AppendData(System.Text.Encoding.UTF8.GetBytes("pelbetor.average2d:"+identity));if(map.DescriptiveDiscreteWeights is{} discrete)h.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(discrete.AsSpan()));}
        // Produces 64 uppercase hex characters, matching the length rule in Validate.
        return Convert.ToHexString(h.GetHashAndReset());
    }
    /// <summary>
    /// Maps without a descriptive identity use their own Validate. A descriptive grid needs a
    /// 64-character identity, at least 2 ppm columns and 3 D values, and strictly decreasing ppm.
    /// Its acquisition, forward-model and calibration fields must be empty or neutral.
    /// </summary>
    internal static void ValidateFitGrid(DosyMapResult map)
    {
        if(map.DescriptiveGridIdentity==null){map.Validate();return;}
        if(map.DescriptiveGridIdentity.Length!=64||map.Ppm.Length<2||map.MeasuredD.Length<3||map.WidthPpm.Length!=map.Ppm.Length||map.Excluded.Length!=map.Ppm.Length||map.Weights.Length!=(long)map.Ppm.Length*map.MeasuredD.Length
            ||map.Ppm.Any(v=>!double.IsFinite(v))||map.WidthPpm.Any(v=>!double.IsFinite(v)||v<=0)||Enumerable.Zip(map.Ppm,map.Ppm.Skip(1)).Any(p=>p.First<=p.Second)
            ||map.Weights.Any(v=>!double.IsFinite(v)||v<0)||map.MeasuredD.Any(v=>!double.IsFinite(v)||v<=0)||map.Spectra.Length!=0||map.BValuesSi.Length!=0||map.ForwardModel!=null||map.Attenuation!=null||map.AutomaticReportCalibration!=null||map.ReferenceFactor!=1||map.TemperatureFactor!=1
            ||map.DescriptiveDiscreteWeights is{} wins&&(wins.Length!=map.Weights.Length||wins.Any(v=>!double.IsFinite(v)||v<0)))
            throw new InvalidDataException("Invalid descriptive average grid; no acquisition/operator may be fabricated.");
    }
    /// <summary>
    /// With ppm decreasing, the first value is column−1's centre minus half its width and the
    /// second is this column's centre plus half its width. A gap is reported when the first exceeds
    /// the second by more than 1e-10·max(1, |values|). Example: 5.0 and 4.7 with widths 0.2 give
    /// 4.9 − 4.8 = 0.1, which is a gap.
    /// </summary>
    internal static bool DescriptiveGapBefore(DosyMapResult map,int column)
    {
        if(map.DescriptiveGridIdentity==null||column<=0)return false;
        double previousHigh=map.Ppm[column-1]-map.WidthPpm[column-1]/2,currentLow=map.Ppm[column]+map.WidthPpm[column]/2;
        return previousHigh-currentLow>1e-10*Math.Max(1,Math.Max(Math.Abs(previousHigh),Math.Abs(currentLow)));
    }
}
