/*
 * Compares measured diffusion coefficients (D) across sample entries after each entry's reference
 * and temperature factors are applied once, and packages the outcome as a hashed, replayable
 * result. Compare builds from request.Snapshot(). BuildComparison collects reason codes for
 * domain, provenance and confounding checks and computes corrected D with first-order
 * sensitivities to declared uncertainty sources. It can also add a weighted
 * current-versus-controls contrast, per-channel residual regressions, analyte/reference ratios and
 * orthogonal mass comparisons. ValidateEnvelope checks identity, shape and the integrity hash;
 * ValidateResult also replays BuildComparison. A lock-guarded set of recent fingerprints lets that
 * replay be skipped, and Describe renders a result as Spanish or English text.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace PelbeTor.Core;

/// <summary>Versioned comparison of measured SI diffusion estimates.
/// Observables, reference/temperature factors and source IDs remain separate.</summary>
public static class SampleStudies
{
    /// <summary>
    /// Written into each result's Engine field and folded into EngineHash. Changing this string
    /// makes ValidateEnvelope reject earlier envelopes and ValidateResult refuse to replay them.
    /// </summary>
    public const string Engine = "pelbetor.sample-comparison-corrected-d-v1";
    /// <summary>
    /// Single lock object for both cache collections below. Verified and VerifiedOrder must always
    /// be changed together so the queue holds exactly the strings in the set.
    /// </summary>
    static readonly object CacheGate = new();
    /// <summary>
    /// Fingerprints of results that were produced here or have passed a full replay, compared
    /// ordinally. Remember caps the set at 16 entries.
    /// </summary>
    static readonly HashSet<string> Verified = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of the fingerprints in Verified, so Remember can evict the oldest one first
    /// once the cap is exceeded.
    /// </summary>
    static readonly Queue<string> VerifiedOrder = new();

    /// <summary>
    /// Entry point. It computes the comparison, seals it with IntegrityHash =
    /// ResultContentHash(provisional), and records the sealed result's fingerprint so a later
    /// ValidateResult of the same result returns without replaying.
    /// </summary>
    public static SampleComparisonResult Compare(SampleStudyInput request, CancellationToken ct = default)
    {
        // Cancellation is checked before the null check, so a cancelled token raises
        // OperationCanceledException even when request is null.
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        var provisional = BuildComparison(request.Snapshot(), ct);
        // ResultContentHash hashes the record with IntegrityHash set to "". Hashing the
        // provisional result therefore gives the same value ValidateEnvelope later recomputes from
        // the sealed one.
        var sealedEnvelope = provisional with { IntegrityHash = ResultContentHash(provisional) };
        ct.ThrowIfCancellationRequested();
        // Remember runs only after the final cancellation check, so a cancelled call leaves
        // nothing in the verified cache.
        Remember(sealedEnvelope);
        return sealedEnvelope;
    }

    /// <summary>
    /// Returns one reason code per failed domain check for a single entry. "unknown-domain:" marks
    /// missing information on either side; "outside-domain:" marks a known value that differs or
    /// falls outside the bounds. An empty array means the entry is inside the study domain, and
    /// BuildComparison treats any non-empty array as blocking.
    /// </summary>
    static string[] DomainControls(SampleStudyEntry e, SampleStudyDomain domain)
    {
        var missing = new List<string>();
        // Blank values on either side count as unknown rather than a mismatch. Otherwise the two
        // strings must be equal ordinally, so "Linear" versus "linear" is reported as outside the
        // domain.
        void Category(string name, string actual, string allowed)
        {
            if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(allowed)) missing.Add("unknown-domain:" + name);
            else if (actual != allowed) missing.Add("outside-domain:" + name);
        }
        Category("family", e.Context.Family, domain.Family);
        Category("architecture", e.Context.Architecture, domain.Architecture);
        Category("nucleus", e.Context.Nucleus, domain.Nucleus);
        Category("solvent", e.Context.Solvent, domain.Solvent);
        Category("sequence", e.Context.Sequence, domain.Sequence);
        // The domain has no instrument field, so the instrument is only required to be present,
        // not matched.
        if (string.IsNullOrWhiteSpace(e.Context.Instrument)) missing.Add("unknown-domain:instrument");
        // Only analytes must match the domain's signal. Reference entries only need some signal,
        // and only the exact empty string is flagged here, so a whitespace-only reference signal
        // passes this check.
        if (e.Role == "analyte") Category("signal", e.Context.SignalId, domain.SignalId);
        else if (e.Context.SignalId == "") missing.Add("unknown-domain:reference-signal");
        // Protocol hashes are compared as exact strings here. MeasuredIdentity, by contrast,
        // upper-cases them, so hex case matters for the domain but not for duplicate detection.
        Category("processing-protocol", e.Context.ProtocolHash, domain.ProtocolHash);
        // Only an exactly empty evidence string is flagged. Because the domain is shared, every
        // entry receives this code when it applies.
        if (domain.Evidence == "") missing.Add("unknown-domain:evidence");
        if (e.Context.DiffusionDescriptor == "unspecified") missing.Add("unknown-domain:diffusion-descriptor");
        // Any additive whose amount is unknown or inferred also counts as unreviewed, even if the
        // reviewed flag is set.
        if (!e.Context.AdditivesReviewed || e.Context.Additives.Any(a => a.Amount.State is "unknown" or "inferred"))
            missing.Add("unknown-domain:additive-composition-unreviewed");
        // A reference factor other than 1 implies a diffusion reference was used. It is flagged
        // when no internal reference carries the "diffusion" role.
        if (!e.Context.InternalReferencesReviewed || (e.ReferenceFactor != 1d && !e.Context.InternalReferences.Any(r => r.Role == "diffusion")))
            missing.Add("unknown-domain:internal-references-unreviewed");
        // A missing value or either missing bound is unknown; otherwise the value must lie inside
        // the inclusive range [low, high].
        void Range(string name, ExchangeNumberField field, double? low, double? high, Func<ExchangeNumberField, double> convert)
        {
            if (field.Value is null || low is null || high is null) missing.Add("unknown-domain:" + name);
            else
            {
                double v = convert(field);
                if (v < low.Value || v > high.Value) missing.Add("outside-domain:" + name);
            }
        }
        // The documented-state checks run separately from Range. An inferred temperature that lies
        // inside the bounds still yields "temperature-unconfirmed".
        if (e.Conditions.Temperature.State != "documented") missing.Add("unknown-domain:temperature-unconfirmed");
        if (e.Conditions.Concentration.State != "documented") missing.Add("unknown-domain:concentration-unconfirmed");
        // f.Value!.Value is only reached after Range has confirmed the value is not null. The
        // temperature unit is validated to be K, so the raw value is compared directly with the
        // Kelvin bounds.
        Range("temperature", e.Conditions.Temperature, domain.MinimumTemperatureK, domain.MaximumTemperatureK, f => f.Value!.Value);
        // ConcentrationDimension sorts units into two groups: mol/L, and mass fractions (mg/mg,
        // g/g, mg/g). An entry in mg/g against a domain in mol/L is outside the domain without any
        // numeric comparison.
        if (ConcentrationDimension(e.Conditions.Concentration.Unit) != ConcentrationDimension(domain.ConcentrationUnit))
            missing.Add("outside-domain:concentration-dimension");
        else
        {
            // Domain bounds are converted with the same ConcentrationValue scaling as the entry.
            // For example, a domain minimum of 5 mg/g becomes 0.005, which is directly comparable
            // to an entry of 0.01 mg/mg.
            double? minimum = domain.MinimumConcentration is { } lowest
                ? ConcentrationValue(new(lowest, domain.ConcentrationUnit, "documented", "domain"))
                : null;
            double? maximum = domain.MaximumConcentration is { } highest
                ? ConcentrationValue(new(highest, domain.ConcentrationUnit, "documented", "domain"))
                : null;
            Range("concentration", e.Conditions.Concentration, minimum, maximum, ConcentrationValue);
        }
        return missing.ToArray();
    }

    /// <summary>
    /// Core computation shared by Compare and the replay in ValidateResult. It must depend only on
    /// the input, because ValidateResult requires a replay to hash identically. Reason codes
    /// accumulate in failed and are de-duplicated, keeping first-occurrence order, in the returned
    /// FailedControls.
    /// </summary>
    static SampleComparisonResult BuildComparison(SampleStudyInput input, CancellationToken ct)
    {
        input.Validate();
        ct.ThrowIfCancellationRequested();
        var entries = input.Entries;
        int n = entries.Length;
        var failed = new List<string>();
        // Computed once per entry and reused for the per-entry state, the contrast gate and the
        // residual-channel gate.
        string[][] domainControls = entries.Select(e => DomainControls(e, input.Domain)).ToArray();
        for (int i = 0; i < n; i++)
            foreach (string item in domainControls[i]) failed.Add(entries[i].Id + ":" + item);
        // A single out-of-domain entry anywhere disables the contrast for the whole study, not
        // just for that entry.
        bool domainIdentified = domainControls.All(c => c.Length == 0);
        // Entries sharing acquisition, signal (or channel), descriptor and protocol are the same
        // measurement. They are kept in the output but flagged as not independent.
        if (entries.GroupBy(MeasuredIdentity).Any(g => g.Count() > 1)) failed.Add("duplicated-measured-source-retained-not-independent-observation");
        // Analytes must share one diffusion descriptor. This check adds a failure and also
        // disables the contrast, because a fitted D, a distribution mean and a mode are not
        // comparable.
        if (entries.Where(e => e.Role == "analyte").Select(e => e.Context.DiffusionDescriptor).Distinct().Count() != 1)
        { failed.Add("incompatible-diffusion-descriptors"); domainIdentified = false; }
        // Additives are sorted by id with an ordinal comparer before hashing, so two entries
        // listing the same amounts in a different order produce the same key.
        string AdditiveKey(SampleStudyEntry e) => ScientificReliability.Hash(e.Context.Additives.OrderBy(ii => ii.Id, StringComparer.Ordinal).Select(@in => new { @in.Id, @in.Amount.Value, @in.Amount.Unit, @in.Amount.State }));
        foreach (var e in entries)
        {
            if (!e.Context.AdditivesReviewed) failed.Add(e.Id + ":additives-unreviewed");
            if (!e.Context.InternalReferencesReviewed) failed.Add(e.Id + ":internal-references-unreviewed");
            if (e.Conditions.AcquisitionDuration.Value is null) failed.Add(e.Id + ":acquisition-duration-unknown");
            if (e.Conditions.AcquisitionOrder is null) failed.Add(e.Id + ":acquisition-order-unknown");
            // Each inferred field adds the same code. The final Distinct collapses repeats, so an
            // entry gets at most one "inferred-condition-requires-review".
            foreach (var f in new[] { e.Conditions.Temperature, e.Conditions.Concentration, e.Conditions.Viscosity, e.Conditions.AcquisitionDuration, e.Conditions.ElapsedTime })
                if (f.State == "inferred") failed.Add(e.Id + ":inferred-condition-requires-review");
        }
        // The checks from here down flag variation across all entries, analytes and references
        // alike. Any two distinct values are enough to add the code.
        if (entries.Select(AdditiveKey).Distinct().Count() > 1) failed.Add("additive-composition-varies-confounding-not-attributed");
        if (entries.Select(e => string.Join("|", e.Context.InternalReferences.OrderBy(r => r.Id).Select(r => r.Id + ":" + r.Role))).Distinct().Count() > 1)
            failed.Add("internal-patterns-vary-no-automatic-equivalence");
        if (entries.Select(e => e.Context.Instrument).Distinct().Count() > 1) failed.Add("instruments-vary-cross-instrument-equivalence-not-validated");
        // A null duration is one distinct value, so a mix of 60 s and unknown counts as varying.
        if (entries.Select(e => e.Conditions.AcquisitionDuration.Value).Distinct().Count() > 1) failed.Add("acquisition-durations-vary-may-confound");
        // Orders are compared as comma-joined strings, with null shown as "unknown". For example,
        // [0,2,1,3] and [0,1,2,3] differ.
        if (entries.Select(e => e.Conditions.AcquisitionOrder is null ? "unknown" : string.Join(",", e.Conditions.AcquisitionOrder)).Distinct().Count() > 1)
            failed.Add("acquisition-orders-vary-review-time-effects");

        // Corrected D = measured D × (fReference × fTemperature), applied once. ValidateInput
        // requires TotalFactor to equal the product of the two factors.
        var corrected = entries.Select(e => e.MeasuredDSi * e.TotalFactor).ToArray();
        var individual = new List<ScientificUncertaintyOutput>();
        // Each row holds the partial derivatives of corrected D = Dm·fR·fT with respect to every
        // budget source: fR·fT for Dm, Dm·fT for fR and Dm·fR for fT. For Dm = 4e-10, fR = 0.92
        // and fT = 1.0034, these are about 0.923, 4.01e-10 and 3.68e-10. Using += means ids naming
        // the same source add their contributions.
        var sensitivities = Enumerable.Range(0, n).Select(i =>
        {
            if (input.Budget is null) return Array.Empty<double>();
            var e = entries[i];
            var row = new double[input.Budget.Sources.Length];
            row[Index(e.MeasuredDSourceId)] += e.TotalFactor;
            row[Index(e.ReferenceSourceId)] += e.MeasuredDSi * e.TemperatureFactor;
            row[Index(e.TemperatureSourceId)] += e.MeasuredDSi * e.ReferenceFactor;
            return row;
        }).ToArray();
        // Local function used lazily inside the lambda above. ValidateInput's Check requires each
        // of these ids to name exactly one budget source.
        int Index(string id) => Array.FindIndex(input.Budget!.Sources, s => s.Id == id);
        for (int i = 0; i < n; i++)
            individual.Add(new ScientificUncertaintyOutput(entries[i].Id, "corrected-D", "m2/s", corrected[i], sensitivities[i]));
        SampleStudyContrast? contrast = null;
        double[]? controlWeights = null;
        var currentIndex = -1;
        // The contrast runs only when a current entry is named and every entry passed the domain
        // and descriptor checks. Otherwise contrast stays null without adding a reason code.
        if (input.Options.CurrentEntryId != "" && domainIdentified)
        {
            currentIndex = Array.FindIndex(entries, e => e.Id == input.Options.CurrentEntryId);
            var controlIndices = input.Options.ControlEntryIds.Select(id => Array.FindIndex(entries, e => e.Id == id)).ToArray();
            // Replicate acquisitions of the same preparation are one
            // independent preparation and share one weight.
            var independent = controlIndices.GroupBy(i => entries[i].Context.PreparationId, StringComparer.Ordinal).ToArray();
            // Controls are counted by preparation, not by entry. Three ramps of one preparation
            // give one independent control and fail this rule.
            if (independent.Length < 3) failed.Add("contrast-needs-three-independent-control-preparations");
            else if (controlIndices.Any(i => entries[i].Context.PreparationId == entries[currentIndex].Context.PreparationId ||
                                             entries[i].Context.SampleId == entries[currentIndex].Context.SampleId)) failed.Add("contrast-current-sample-or-preparation-is-in-controls");
            else
            {
                // Each preparation gets total weight 1/G, split evenly over its replicates, so the
                // weights sum to 1. With three preparations, one holding two ramps, those ramps
                // get 1/6 each and the others 1/3.
                controlWeights = new double[n];
                foreach (var g in independent)
                    foreach (int i in g) controlWeights[i] = 1d / independent.Length / g.Count();
                double c = SumProducts(controlWeights, corrected);
                // The spread is the sample standard deviation of the per-preparation means, not of
                // individual ramps. This keeps replicates from shrinking the spread.
                double spread = StableSd(independent.Select(g => g.Average(i => corrected[i])).ToArray());
                double diff = corrected[currentIndex] - c;
                double ratio = corrected[currentIndex] / c;
                // The z score is only defined when the spread exceeds 1e-12 of |c|. Identical
                // controls give z = null instead of a division by a zero spread.
                double? z = spread > Math.Abs(c) * 1e-12 ? diff / spread : null;
                if (!double.IsFinite(ratio) || !double.IsFinite(diff) || (z is not null && !double.IsFinite(z.Value))) throw new ArgumentException("Comparison overflows; choose coherent SI values, not infinities.");
                // t and rt hold the sensitivities of the difference and the ratio to each budget
                // source. Both have length zero without a budget.
                var t = new double[input.Budget?.Sources.Length ?? 0]; var rt = new double[t.Length];
                // For each source k, d(diff)/dk = s_current − Σ w_i·s_i. By the quotient rule,
                // d(ratio)/dk = (s_current − ratio·Σ w_i·s_i)/c.
                for (int k = 0; k < t.Length; k++)
                {
                    double denominator = Enumerable.Range(0, n).Sum(i => controlWeights[i] * sensitivities[i][k]);
                    t[k] = sensitivities[currentIndex][k] - denominator;
                    rt[k] = sensitivities[currentIndex][k] / c - ratio * denominator / c;
                }
                // When the current entry and all controls use one reference/temperature source
                // pair, the common factor f cancels: ratio = Dm_cur·f/(Σ w·Dm_i·f) =
                // Dm_cur/preparationD. The ratio's sensitivity is then rebuilt from measured-D
                // sources alone.
                if (input.Budget is { } referenceBudget && controlIndices.Append(currentIndex).Select(i => (entries[i].ReferenceSourceId, entries[i].TemperatureSourceId)).Distinct().Count() == 1)
                {
                    double preparationD = SumProducts(controlWeights, entries.Select(e => e.MeasuredDSi).ToArray());
                    Array.Clear(rt);
                    for (int i = 0; i < n; i++)
                    {
                        int shared = Array.FindIndex(referenceBudget.Sources, s => s.Id == entries[i].MeasuredDSourceId);
                        // The derivative of Dm_cur/preparationD is 1/preparationD for the current
                        // source and −ratio·w_i/preparationD for each control. Other entries have
                        // weight 0, and the current entry is never a control here, so it
                        // contributes only the first term.
                        rt[shared] += (i == currentIndex ? 1d / preparationD : 0d) - ratio * controlWeights[i] / preparationD;
                    }
                }
                // The difference and the ratio are propagated jointly through the budget. Their
                // uncertainties therefore retain any declared correlation between shared sources.
                var jointRatio = input.Budget is null ? null : ScientificUncertainty.PropagateJoint(input.Budget,
                    new[] { new ScientificUncertaintyOutput("contrast-difference", "D difference", "m2/s", diff, t),
                            new ScientificUncertaintyOutput("contrast-ratio", "D ratio", "dimensionless", ratio, rt) });
                // The screening flag is |z| > DescriptiveZLimit (limit validated to 1–10). Without
                // a z score, any difference larger than 1e-12·|c| sets it. The two positional
                // nulls are filled by the initializer from the joint propagation.
                contrast = new(entries[currentIndex].Id, input.Options.ControlEntryIds.ToArray(), independent.Length, c, spread,
                    diff, ratio, null, null, z, z.HasValue ? Math.Abs(z.Value) > input.Options.DescriptiveZLimit : Math.Abs(diff) > Math.Abs(c) * 1e-12,
                    "Descriptive between-preparation screening, not a defect probability or acceptance test. Replicate ramps share one preparation weight. Ratio/difference uncertainty retains declared shared sources; missing covariance is unknown.")
                { DifferenceStandardUncertaintySi = jointRatio?.Outputs[0].StandardUncertainty, RatioStandardUncertainty = jointRatio?.Outputs[1].StandardUncertainty };
            }
        }
        // One joint propagation covers all corrected-D outputs in entry order. ResidualReview
        // relies on that order when it indexes Covariance by entry index.
        var uncertainty = input.Budget is null ? null : ScientificUncertainty.PropagateJoint(input.Budget, individual.ToArray());
        if (input.Budget is null) failed.Add("D-and-factor-uncertainty-budget-unknown");
        else if (!uncertainty!.Complete) failed.AddRange(uncertainty.Missing.Select(s => "uncertainty-unknown:" + s));
        // Each entry's state reflects only its own domain controls, so one entry can be
        // "in-domain" while the study as a whole is blocked. Single throws unless exactly one
        // budget source has the entry's measured-D id.
        var results = entries.Select((e, i) => new SampleStudyDResult(e.Id, e.Context.PreparationId, domainControls[i].Length == 0 ? "in-domain" : "blocked-domain",
            e.MeasuredDSi, e.ReferenceFactor, e.TemperatureFactor, e.TotalFactor, corrected[i],
            input.Budget?.Sources.Single(s => s.Id == e.MeasuredDSourceId).StandardUncertainty,
            uncertainty?.Outputs[i].StandardUncertainty,
            domainControls[i])).ToArray();
        var models = new List<SampleResidualDependency>();
        // Residual models are fitted per channel. A channel containing any out-of-domain entry is
        // skipped with a reason code rather than fitted on partial data.
        if (input.Options.ResidualCovariates.Length != 0)
        {
            foreach (var channel in Enumerable.Range(0, n).GroupBy(i => entries[i].ChannelId))
            {
                var indices = channel.ToArray();
                if (indices.Any(i => domainControls[i].Length != 0))
                    failed.Add("residual-model-blocked-domain:" + channel.Key);
                else
                {
                    var model = ResidualReview(input, indices, corrected, uncertainty, ct);
                    models.Add(model); failed.AddRange(model.FailedControls.Select(s => channel.Key + ":" + s));
                }
            }
        }
        // The single ResidualDependency field holds the first analyte-role model in
        // channel-grouping order, or null; every model also appears in ResidualDependencies.
        var residual = models.FirstOrDefault(r => r.Role == "analyte");
        var references = new List<SampleReferenceControl>();
        // An analyte is paired with a reference only when both come from the same preparation,
        // acquisition fingerprint and correction block. Because they share a block, the same
        // factor applies to both and cancels in the ratio.
        foreach (int i in Enumerable.Range(0, n).Where(i => entries[i].Role == "analyte"))
            foreach (int j in Enumerable.Range(0, n).Where(j => entries[j].Role == "reference" && entries[j].Context.PreparationId == entries[i].Context.PreparationId &&
                                                               entries[j].AcquisitionFingerprint == entries[i].AcquisitionFingerprint && entries[j].CorrectionBlockId == entries[i].CorrectionBlockId))
            {
                ct.ThrowIfCancellationRequested();
                // The ratio uses measured D rather than corrected D; with a shared block factor
                // the two ratios are equal.
                double ratio = entries[i].MeasuredDSi / entries[j].MeasuredDSi;
                double? ratioUncertainty = null;
                if (!double.IsFinite(ratio)) throw new ArgumentException("Analyte/reference ratio overflow.");
                if (input.Budget is { } rb)
                {
                    var t = new double[rb.Sources.Length];
                    // First-order sensitivities of Da/Dr: 1/Dr for the analyte source and
                    // −ratio/Dr for the reference source. Here ratio/Dr equals Da/Dr².
                    t[Array.FindIndex(rb.Sources, s => s.Id == entries[i].MeasuredDSourceId)] += 1d / entries[j].MeasuredDSi;
                    t[Array.FindIndex(rb.Sources, s => s.Id == entries[j].MeasuredDSourceId)] -= ratio / entries[j].MeasuredDSi;
                    ratioUncertainty = ScientificUncertainty.PropagateJoint(rb, new[] { new ScientificUncertaintyOutput("ratio", "analyte/reference D ratio", "dimensionless", ratio, t) }).Outputs[0].StandardUncertainty;
                }
                // The expected reference D is scaled by the reference's own temperature factor to
                // put it on the corrected coordinate.
                var expectedAnchor = entries[j].ReferenceExpectedDSi is { } ea ? ea * entries[j].TemperatureFactor : (double?)null;
                // For a self-conditioned calibrant, fR = Dexpected/Dm, so corrected = Dm·fR·fT =
                // Dexpected·fT = anchor and the anchored deviation is about 0. That is why the
                // notice below refuses to treat it as validation.
                double? anchoredRatio = expectedAnchor is { } ev ? corrected[j] / ev - 1d : null;
                references.Add(new SampleReferenceControl(entries[i].Id, entries[j].Id, entries[i].Context.PreparationId,
                    entries[j].ReferenceIdentity, entries[i].MeasuredDSi, entries[j].MeasuredDSi, corrected[i], corrected[j], ratio, ratioUncertainty,
                    entries[j].ReferenceUsedForCorrection, expectedAnchor, anchoredRatio,
                    entries[j].ReferenceUsedForCorrection
                        ? "SELF-CONDITIONED calibrant: fReference was defined from this same measured pattern D. Its agreement after correction is not independent calibration validation. Common factors cancel algebraically in the analyte/reference ratio; declared measured-D covariance is still needed."
                        : "Same-preparation/acquisition reference control, separate from analyte. No identity, expected diffusion, independent calibration validity or noise model is inferred from ppm alone; common factors cancel in the ratio."));
            }
        // Each orthogonal reference of each entry produces one row. Adding to failed inside this
        // lambda works because ToArray enumerates it before FailedControls is built.
        var orthogonal = entries.SelectMany(e => e.OrthogonalReferences.Select(r =>
        {
            // Only Mn and Mw targets have an apparent counterpart on the entry; D, PDI and
            // conversion targets keep both masses null.
            var reference = r.Target == "Mn" ? e.ApparentMn : r.Target == "Mw" ? e.ApparentMw : null;
            var apparent = reference?.Value is { } raw ? FamilyCalibrationProfiles.ToMassDa(raw, reference.Unit) : (double?)null;
            // The stated value is converted only for Mn or Mw, and only when a value is present.
            // Mn is never compared with Mw.
            var stated = r.Target is "Mn" or "Mw" && r.Value.Value is { } rawReference ? FamilyCalibrationProfiles.ToMassDa(rawReference, r.Value.Unit) : (double?)null;
            // Context is complete only with a reviewed same-preparation match, a solvent,
            // documented temperature and value, an instrument, a calibration, a documented or
            // not-applicable dn/dc, and at least one limitation.
            bool contextComplete = r.PreparationMatchedReviewed && r.Solvent != "" && r.Temperature.State == "documented" &&
                r.Value.State == "documented" && r.Instrument != "" && r.Calibration != "" &&
                r.DnDc.State is "documented" or "not-applicable" && r.Limitations.Length != 0;
            if (!contextComplete) failed.Add(e.Id + ":orthogonal-context-incomplete:" + r.Id);
            // A difference is reported only for analytes with complete context and both masses
            // present. The state string records which of these conditions failed.
            return new SampleOrthogonalComparison(e.Id, r.Id, r.Target, r.Method, apparent, stated,
                e.Role == "analyte" && contextComplete && apparent is not null && stated is not null ? apparent - stated : null,
                e.Role != "analyte" ? "reference-role-retained-not-analyte-molecular-comparison" : !contextComplete ? "reference-retained-context-incomplete" : apparent is not null && stated is not null ? "descriptive-apparent-versus-independent-same-target" : "reference-retained-no-compatible-apparent-target",
                "The independent reference is retained with its same-preparation provenance. Mn and Mw are never interchanged; this descriptive difference is not a calibrated disagreement interval. Branched/star/brush masses stay apparent.");
        })).ToArray();
        ct.ThrowIfCancellationRequested();
        // SyntheticQaOnly is true only when every entry is synthetic; ValidateInput rejects mixing
        // synthetic and real origins.
        return new()
        {
            Input = input, InputHash = input.Fingerprint, EngineHash = EngineHash,
            SyntheticQaOnly = entries.All(e => e.Context.Origin == "synthetic"),
            Entries = results,
            Uncertainty = uncertainty,
            Contrast = contrast,
            ResidualDependency = residual,
            ResidualDependencies = models.ToArray(),
            ReferenceControls = references.ToArray(),
            OrthogonalComparisons = orthogonal,
            FailedControls = failed.Distinct(StringComparer.Ordinal).ToArray(),
            Limitations = new[]
            {
                "Measured SI D is preserved; fReference × fTemperature is applied once after the measured-coordinate calculation, separately per block. No historical result, table or calibration is changed.",
                "Residual associations are conditional descriptive models, not causal attribution, aggregation, exchange, restricted diffusion, curing, defect probability or species identification.",
                "Covariance describes declared first-order source errors only. Unknown noise, shape uncertainty, model bias and experimental validation remain unknown; replicate ramps do not create independent preparations.",
                "Orthogonal measurements retain their target, preparation and source. Linear-polymer mass calibration does not establish absolute star/brush masses. No automatic concentration, viscosity or temperature correction is fitted to controls."
            }
        };
    }

    /// <summary>
    /// Zip stops at the shorter array, so mismatched lengths silently use only the common prefix.
    /// </summary>
    internal static double SumProducts(double[] a, double[] b) => a.Zip(b, (x, y) => x * y).Sum();
    /// <summary>
    /// Sample standard deviation (n − 1 denominator) computed after dividing by the largest
    /// magnitude, so squaring cannot overflow. For [1e200, 3e200]: the scaled values are [1/3, 1]
    /// with mean 2/3, the sum of squares is 2/9, and the result is √(2/9)·3e200 ≈ 1.414e200.
    /// </summary>
    internal static double StableSd(double[] values)
    {
        var scale = values.Max(Math.Abs);
        // All-zero input returns 0 directly, avoiding a 0/0 division by the scale.
        if (scale == 0) return 0;
        var scaled = values.Select(x => x / scale).ToArray();
        var mean = scaled.Average();
        // A single value gives 0/0 = NaN, which the finiteness check below turns into an
        // ArgumentException. The contrast always passes at least three means.
        double sd = Math.Sqrt(scaled.Sum(x => Math.Pow(x - mean, 2)) / (scaled.Length - 1)) * scale;
        if (!double.IsFinite(sd)) throw new ArgumentException("Sample-study spread overflow.");
        return sd;
    }

    /// <summary>
    /// Combines the engine name with ScientificCheckpoint.EngineFingerprint. A change to either one
    /// makes ValidateResult refuse to replay older results.
    /// </summary>
    public static string EngineHash => ScientificReliability.Hash(new { Engine, ScientificCheckpoint.EngineFingerprint });
    /// <summary>
    /// JSON round trip with the shared options. The returned graph is newly deserialized, and it
    /// keeps only what those options serialize.
    /// </summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonDefaults.Options), JsonDefaults.Options)!;

    /// <summary>
    /// Starting input with no entries or budget. It asks for temperature and concentration residual
    /// covariates by default.
    /// </summary>
    public static SampleStudyInput Template() => new()
    {
        Provenance = "Editable study proposal; no measurements, conditions, covariance or domain have been supplied.",
        Options = new() { ResidualCovariates = new[] { "temperature", "concentration" } }
    };

    /// <summary>
    /// Builds a self-consistent synthetic input of six preparations, each with an analyte and a
    /// self-conditioned reference entry (twelve entries), and four budget sources per preparation
    /// (24 sources). The factors are chosen so that correcting each analyte recovers the generated
    /// true D.
    /// </summary>
    public static SampleStudyInput Example()
    {
        // Frozen nonlinear first-order forward surface. It is a QA generator,
        // not a physical calibration from uncorrected ramps.
        var temperatures = new[] { 292d, 294d, 296d, 292d, 294d, 296d };
        var concentrations = new[] { .01, .01, .015, .025, .030, .035 };
        var protocol = ScientificReliability.Hash("sample-comparison-synthetic-shared-protocol-v1");
        var entries = new List<SampleStudyEntry>();
        var sources = new List<ScientificUncertaintySource>();
        for (int i = 0; i < temperatures.Length; i++)
        {
            string prep = "synthetic-prep-" + i, acq = ScientificReliability.Hash("synthetic-acquisition-" + i), block = "synthetic-block-" + i;
            // fRef rises by 0.01 per preparation (0.92 to 0.97). fT = 293/T is the form the
            // correction evidence text describes.
            double rf = .92 + .01 * i, tf = 293d / temperatures[i];
            // The true analyte D depends nonlinearly on temperature and concentration. For i = 0
            // (292 K, 0.01) it is 4e-10·exp(−0.006 − 0.08) ≈ 3.670e-10 m²/s.
            double daTrue = 4e-10 * Math.Exp(.006 * (temperatures[i] - 293) + 8 * (concentrations[i] - .02));
            double expected = 1.1e-09 * temperatures[i] / 293d;
            // Measured values are obtained by dividing out the factors. For i = 0: the expected
            // reference D ≈ 1.0962e-9, the measured reference ≈ 1.0962e-9/0.92 ≈ 1.1916e-9, and
            // the measured analyte ≈ 3.670e-10/0.92/1.00342 ≈ 3.976e-10. Multiplying back by fR·fT
            // returns 3.670e-10.
            double referenceMeasured = expected / rf, analyteMeasured = daTrue / rf / tf;
            // Sources are added in a fixed order per preparation: D at 4i, reference-D at 4i+1,
            // fRef at 4i+2, fT at 4i+3. The correlation loop below relies on this order.
            sources.Add(Source(prep + ":D", "fit", "m2/s", analyteMeasured, analyteMeasured * .01));
            sources.Add(Source(prep + ":reference-D", "fit", "m2/s", referenceMeasured, referenceMeasured * .01));
            sources.Add(Source(block + ":fRef", "reference", "dimensionless", rf, rf * .02));
            sources.Add(Source(block + ":fT", "temperature", "dimensionless", tf, tf * .002));
            // Analyte and reference share the acquisition fingerprint and block but differ in
            // signal, so MeasuredIdentity does not treat them as duplicates.
            entries.Add(Entry(false)); entries.Add(Entry(true));
            ScientificUncertaintySource Source(string id, string kind, string unit, double value, double u) => new()
            {
                Id = id, Kind = kind, Unit = unit, Value = value, StandardUncertainty = u,
                ValueEvidence = "Frozen synthetic nominal coordinate, not an experimentally measured calibration.",
                Evidence = "Explicit synthetic first-order standard uncertainty; no unknown source has been replaced by zero.",
                SharedGroup = block
            };
            // The reference entry's measured D equals ReferenceMeasuredDSi and it is marked as
            // used for correction. ValidateInput's self-conditioned-calibrant rule requires
            // exactly that pairing.
            SampleStudyEntry Entry(bool reference) => new()
            {
                Id = prep + (reference ? ":reference" : ":analyte"), Role = reference ? "reference" : "analyte",
                ChannelId = reference ? "synthetic-pattern" : "synthetic-analyte", ReferenceIdentity = reference ? "synthetic-pattern" : "",
                ReferenceUsedForCorrection = reference,
                Context = new() { SampleId = "synthetic-sample-" + i, PreparationId = prep, LotId = "synthetic-lot-" + i,
                    Family = "SYNTHETIC LINEAR FAMILY", Architecture = "linear", Nucleus = "1H", Solvent = "CDCl3",
                    Sequence = "synthetic-PGSE", Instrument = "SYNTHETIC", SignalId = reference ? "synthetic-pattern" : "synthetic-analyte",
                    DiffusionDescriptor = "monoexponential-fit", ProtocolHash = protocol, Origin = "synthetic",
                    Provenance = "Frozen mathematical QA; no real spectra or compounds.", AdditivesReviewed = true, InternalReferencesReviewed = true,
                    InternalReferences = new[] { new SampleStudyReference { Id = "synthetic-pattern", Role = "diffusion", Provenance = "Synthetic calibration reference, not a chemical assignment." } } },
                Conditions = new() { Temperature = ExchangeNumberField.Known(temperatures[i], "K", "Synthetic design coordinate"),
                    Concentration = ExchangeNumberField.Known(concentrations[i], "mg/mg", "Synthetic design coordinate"),
                    Viscosity = new(null, "Pa s", "unknown", ""), AcquisitionDuration = ExchangeNumberField.Known(60, "s", "Synthetic duration"),
                    ElapsedTime = ExchangeNumberField.Known(i * 600, "s", "Synthetic elapsed coordinate"), AcquisitionOrder = [0, 2, 1, 3], AcquisitionOrderEvidence = "Frozen synthetic zero-based acquisition permutation." },
                AcquisitionFingerprint = acq,
                RevisionId = "0000000000000000000000000000000" + (i + 1), MeasuredDSi = reference ? referenceMeasured : analyteMeasured,
                MeasuredDEvidence = "Synthetic generated measured-coordinate D; not an experimental inversion.", CorrectionBlockId = block,
                CorrectionProtocol = "synthetic-reference-temperature-product",
                CorrectionEvidence = "Synthetic fRef=Dexpected(T)/Dmeasured(pattern); fT=293/T; product once, not an additional factor at any later step.",
                ReferenceFactor = rf, TemperatureFactor = tf, TotalFactor = rf * tf,
                ReferenceExpectedDSi = expected, ReferenceMeasuredDSi = referenceMeasured, MeasuredDSourceId = prep + (reference ? ":reference-D" : ":D"),
                ReferenceSourceId = block + ":fRef", TemperatureSourceId = block + ":fT",
                ApparentMn = reference ? new(null, "Da", "unknown", "") : ExchangeNumberField.Known(12000, "Da", "Synthetic apparent Mn descriptor; not mass from central D or a real calibration."),
                OrthogonalReferences = !reference && i == 0
                    ? new[] { new SampleStudyOrthogonalReference { Id = "synthetic-sec-mn", PreparationId = prep, Target = "Mn", Value = ExchangeNumberField.Known(10000, "Da", "Synthetic independent same-target reference"),
                        StandardUncertainty = 700, Method = "synthetic SEC relative calibration", Provenance = "SYNTHETIC QA ONLY", SourceHash = ScientificReliability.Hash("synthetic-sec-mn"),
                        Solvent = "THF", Temperature = ExchangeNumberField.Known(308.15, "K", "Synthetic SEC conditions"), Instrument = "SYNTHETIC SEC",
                        Calibration = "Synthetic relative PS-equivalent SEC curve, not an absolute mass measurement.",
                        DnDc = new(null, "mL/g", "not-applicable", "Synthetic concentration detector with conventional relative SEC calibration; no MALS claim."),
                        PreparationMatchedReviewed = true, Limitations = new[] { "Synthetic demonstration, not experimental mass validation." } } }
                    : [] };
        }
        // Returns unit row i, so the correlation matrix below starts as the identity, with every
        // source independent.
        double[] Sensitivity(int i) => Enumerable.Range(0, sources.Count).Select(j => i == j ? 1d : 0d).ToArray();
        // Each measured pattern D and its block's ratio-derived fRef are correlated.
        double[][] correlations = Enumerable.Range(0, sources.Count).Select(Sensitivity).ToArray();
        // For each of the six preparations, the reference-D source (4k+1) and the fRef source
        // (4k+2) get correlation −0.5 in both symmetric cells.
        for (int k = 0; k < 6; k++)
            correlations[k * 4 + 1][k * 4 + 2] = correlations[k * 4 + 2][k * 4 + 1] = -.5;
        // The contrast compares preparation 5 against preparations 0–2. That is exactly the three
        // independent controls the contrast requires, and none of them shares preparation 5's
        // sample or preparation.
        var input = new SampleStudyInput
        {
            Revision = "00000000000000000000000020261006", CreatedUtc = new(2026, 10, 6, 0, 0, 0, TimeSpan.Zero),
            Provenance = "Frozen synthetic first-order comparison recipe v1; no experimental validation or training data.",
            Entries = entries.ToArray(),
            Domain = new() { Family = "SYNTHETIC LINEAR FAMILY", Architecture = "linear", Nucleus = "1H", Solvent = "CDCl3", Sequence = "synthetic-PGSE",
                SignalId = "synthetic-analyte", ProtocolHash = protocol, MinimumTemperatureK = 290, MaximumTemperatureK = 298,
                MinimumConcentration = .005, MaximumConcentration = .04, Evidence = "Frozen synthetic interpolation bounds; not a validated chemical domain." },
            Options = new() { CurrentEntryId = "synthetic-prep-5:analyte", ControlEntryIds = new[] { "synthetic-prep-0:analyte", "synthetic-prep-1:analyte", "synthetic-prep-2:analyte" } },
            Budget = new()
            {
                Revision = "00000000000000000000000020261007",
                Sources = sources.ToArray(),
                Correlations = correlations,
                CorrelationsReviewed = true,
                CorrelationEvidence = "Frozen synthetic covariance: each measured pattern and its ratio-derived fRef have rho=-0.5. Other sources explicitly independent for this QA model only. Shared block factors use one source each, not independent duplicates.",
                Limitations = new[] { "Declared synthetic scale-source budget only; model bias/viscosity/shape effects are unknown and no experimental coverage is claimed." }
            }
        };
        // The example is validated before return, so a change that breaks its consistency throws
        // here.
        input.Validate();
        return input;
    }

    // The model's public uncertainty is empty if the declared source covariance
    // used for the GLS fit is incomplete or singular. Residual variance never
    // invents missing data.
    static SampleResidualDependency ResidualReview(SampleStudyInput input, int[] indices, double[] corrected,
        ScientificJointUncertainty? uncertainty, CancellationToken ct)
    {
        // Fits ln(corrected D) per preparation against the centered, scaled covariates. It uses
        // GLS when the propagated covariance is complete and well conditioned, and otherwise OLS
        // with no published coefficient uncertainty. Every early exit returns a "not-run" model
        // through Fail with its reason.
        ct.ThrowIfCancellationRequested();
        var first = input.Entries[indices[0]];
        // Groups are sorted by preparation id with an ordinal comparer, so the design-row order,
        // and with it the replayed hash, does not depend on entry order.
        var groups = indices.GroupBy(i => input.Entries[i].Context.PreparationId, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();
        string coordinate = "ln(Dcorrected / (1 m2/s))";
        string notice = "Conditional descriptive associations after the preserved corrections; equal weight per independent preparation, not per ramp. No causal, chemical, curing or concentration inference; coefficients are not new correction factors. Known uncertainty uses declared first-order log-D covariance, never residual variance in place of missing errors. Changing additives, pattern, sequence, architecture, duration or acquisition order can confound an association. No extrapolation or experimental validation is established.";
        // One column per covariate plus the intercept.
        int columns = input.Options.ResidualCovariates.Length + 1;
        // A not-run model keeps the preparation ids and channel identity so a reader can see which
        // channel was skipped.
        SampleResidualDependency Fail(params string[] reasons) =>
            new(coordinate, groups.Select(g => g.Key).ToArray(), Array.Empty<SampleResidualCoefficient>(), null, Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), null, 0, "not-run", "unknown", "not-established", reasons, notice)
            { ChannelId = first.ChannelId, Role = first.Role, ReferenceIdentity = first.ReferenceIdentity };
        // At least two residual degrees of freedom are required. With temperature and
        // concentration (three columns), five preparations are needed.
        if (groups.Length < columns + 2) return Fail("insufficient-independent-preparations-for-residual-model");
        var covariates = input.Options.ResidualCovariates;
        // Unsupported or missing covariates become NaN and fail the next check. Missing values are
        // never imputed.
        double Value(int i, string name) => name switch
        {
            "temperature" => input.Entries[i].Conditions.Temperature.Value ?? double.NaN,
            "concentration" => SampleStudies.ConcentrationValue(input.Entries[i].Conditions.Concentration),
            "elapsed-time" => input.Entries[i].Conditions.ElapsedTime.Value ?? double.NaN,
            _ => double.NaN
        };
        if (indices.Any(i => covariates.Any(name => !double.IsFinite(Value(i, name))))) return Fail("unknown-residual-covariate-not-imputed");
        // Replicate ramps are averaged into one preparation value, so their covariates must agree
        // within a 1e-12 relative tolerance; otherwise the average would stand for conditions that
        // were not measured.
        bool VaryWithin(IGrouping<string, int> g) => covariates.Any(name => g.Skip(1).Any(i => !SampleStudies.Same(Value(i, name), Value(g.First(), name))));
        if (groups.Any(VaryWithin)) return Fail("within-preparation-conditions-vary-no-false-independent-average");
        int m = groups.Length;
        // The response is the mean of ln D over the ramps in each preparation, giving every
        // preparation equal weight.
        double[] y = groups.Select(g => g.Average(i => Math.Log(corrected[i]))).ToArray();
        double[] centers = covariates.Select(name => groups.Average(g => Value(g.First(), name))).ToArray();
        // Each covariate is centered on the preparation mean and scaled by the largest absolute
        // deviation, which puts the design into [−1, 1]. Temperatures 292, 294 and 296 become −1,
        // 0 and 1.
        double[] scales = covariates.Select((name, k) => groups.Max(g => Math.Abs(Value(g.First(), name) - centers[k]))).ToArray();
        if (scales.Any(s => s <= 0 || !double.IsFinite(s))) return Fail("residual-design-has-no-covariate-variation");
        // Column 0 is the intercept; column c uses covariate c − 1.
        var X = Matrix<double>.Build.Dense(m, columns, (r, c) => c == 0 ? 1 : (Value(groups[r].First(), covariates[c - 1]) - centers[c - 1]) / scales[c - 1]);
        var qr = X.Svd(true);
        var sigma = qr.S;
        // A smallest singular value at or below 1e-10 of the largest means the covariates are
        // collinear, for example when concentration rises exactly with temperature, and the fit is
        // refused.
        if (sigma[^1] <= 1e-10 * qr.S[0]) return Fail("residual-covariates-confounded-rank-deficient");
        var response = Vector<double>.Build.DenseOfArray(y);
        Matrix<double>? covariance = null;
        var reasons = new List<string>();
        // The covariance diagnostic is valid only for a complete invertible
        // group covariance. Missing or singular covariance reverts to
        // descriptive OLS rather than treating replicate ramps as independent.
        if (uncertainty is not null && groups.All(ga => groups.All(gb => ga.All(i => gb.All(j => uncertainty.Covariance![i][j] is not null)))))
        {
            // First-order log transform: cov(ln Di, ln Dj) ≈ cov(Di, Dj)/(Di·Dj). Averaging over
            // both groups' members gives the covariance of the preparation means. Uncertainty
            // outputs are in entry order, so entry indices address the matrix directly.
            covariance = Matrix<double>.Build.Dense(m, m, (a, b) => groups[a].Sum(i => groups[b].Sum(j => uncertainty.Covariance![i][j]!.Value / corrected[i] / corrected[j])) / groups[a].Count() / groups[b].Count());
            var ev = covariance.Evd(Symmetricity.Symmetric).EigenValues.Select(e => e.Real).ToArray();
            // The covariance is discarded when it is non-positive, non-finite, or has a condition
            // ratio worse than 1e12. The fit then falls back to descriptive OLS with a reason
            // code.
            if (ev.Max() <= 0 || ev.Min() <= ev.Max() * 1e-12 || !double.IsFinite(ev.Max())) { covariance = null; reasons.Add("declared-log-D-covariance-singular-no-GLS-interval"); }
        }
        if (covariance is null) reasons.Add("residual-uncertainty-unknown-descriptive-OLS-only");
        ct.ThrowIfCancellationRequested();
        Matrix<double>? coefficientCovariance = null;
        double? generalizedVariance = null;
        Vector<double> coefficients;
        // OLS through a thin QR solve. In this branch coefficientCovariance and
        // generalizedVariance stay null.
        if (covariance is null)
            coefficients = X.QR(QRMethod.Thin).Solve(response);
        else
        {
            // GLS with weight matrix W = Σ⁻¹: β = (XᵀWX)⁻¹·XᵀWy, and (XᵀWX)⁻¹ is the coefficient
            // covariance.
            var whitener = covariance.Inverse();
            var normal = X.TransposeThisAndMultiply(whitener * X);
            var ev = normal.Evd(Symmetricity.Symmetric).EigenValues.Select(e => e.Real).ToArray();
            // An ill-conditioned normal matrix stops the fit instead of publishing unstable
            // coefficients.
            if (ev.Min() <= ev.Max() * 1e-12) return Fail("residual-GLS-design-unresolved");
            coefficientCovariance = normal.Inverse();
            coefficients = coefficientCovariance * X.TransposeThisAndMultiply(whitener * response);
            Vector<double> glsResidual = response - X * coefficients;
            // χ² = rᵀWr for the GLS residual. It is reported with m − columns degrees of freedom.
            generalizedVariance = glsResidual.DotProduct(whitener * glsResidual);
        }
        var predicted = (X * coefficients).ToArray();
        var residual = y.Zip(predicted, (a, b) => a - b).ToArray();
        // Standardized-design coefficients are rescaled to natural units.
        // This is algebra, not a condition conversion.
        var transforms = new[] { 1d }.Concat(scales.Select(s => 1 / s)).ToArray();
        // The response is a natural log, so each slope has the inverse unit of its covariate.
        // Concentration uses the dimension of the domain's concentration unit.
        string? InverseUnit(string name) => name switch
        {
            "temperature" => "1/K",
            "concentration" => "1/(" + ConcentrationDimension(input.Domain.ConcentrationUnit) + ")",
            "elapsed-time" => "1/s",
            _ => "dimensionless"
        };
        // Slopes fitted on scaled covariates are divided by each scale to return to natural units.
        // With scale 2 K, a fitted 0.012 becomes 0.006 per K. The intercept keeps factor 1 and is
        // the prediction at the covariate centers.
        var out_coefficients = new[] { "intercept" }.Concat(covariates).Select((name, k) =>
            new SampleResidualCoefficient(name, InverseUnit(name), k == 0 ? 0 : centers[k - 1], coefficients[k] * transforms[k],
                coefficientCovariance is null ? null : Math.Sqrt(Math.Max(0, coefficientCovariance[k, k])) * Math.Abs(transforms[k]))).ToArray();
        // The coefficient covariance is rescaled by tᵢ·tⱼ so it stays consistent with the rescaled
        // coefficients.
        var out_covariance = coefficientCovariance is null ? null : Enumerable.Range(0, columns).Select(i =>
            Enumerable.Range(0, columns).Select(j => coefficientCovariance[i, j] * transforms[i] * transforms[j]).ToArray()).ToArray();
        // Any non-finite coefficient, uncertainty, prediction, residual or χ² throws instead of
        // being returned.
        if (out_coefficients.Any(c => !double.IsFinite(c.Value) || c.StandardUncertainty is not null && !double.IsFinite(c.StandardUncertainty.Value)) ||
            new[] { predicted, residual }.SelectMany(v => v).Any(v => !double.IsFinite(v)) ||
            (generalizedVariance is not null && !double.IsFinite(generalizedVariance.Value)))
            throw new ArgumentException("Residual model overflow; no nonfinite coefficient is published.");
        ct.ThrowIfCancellationRequested();
        // Degrees of freedom are m − columns; the check above guarantees at least 2.
        return new SampleResidualDependency(coordinate, groups.Select(g => g.Key).ToArray(), out_coefficients, out_covariance,
            y, predicted, residual, generalizedVariance, m - columns,
            covariance is null ? "completed-descriptive-OLS" : "completed-conditional-GLS",
            covariance is null ? "unknown" : "conditional-first-order-covariance-diagnostic-not-experimental-validation",
            "linear-design-resolved-not-mechanism-or-species",
            reasons.ToArray(), notice)
        { ChannelId = first.ChannelId, Role = first.Role, ReferenceIdentity = first.ReferenceIdentity };
    }

    /// <summary>
    /// Produces a human-readable summary. Only the exact string "es" selects Spanish with es-ES
    /// number formatting; any other value gives English with invariant formatting.
    /// </summary>
    public static string Describe(SampleComparisonResult result, string language = "es")
    {
        result.Validate();
        bool es = language == "es";
        var culture = es ? CultureInfo.GetCultureInfo("es-ES") : CultureInfo.InvariantCulture;
        string L(string s, string e) => es ? s : e;
        // Null values print as "unknown" in the chosen language; numbers use up to seven
        // significant digits.
        string N(double? x) => x?.ToString("G7", culture) ?? L("desconocida", "unknown");
        var lines = new List<string>
        {
            L("Comparación de muestras · revisión independiente · requiere revisión", "Sample comparison · independent revision · requires review"),
            L("Revisión", "Revision") + " " + result.Revision + " · SHA-256 " + result.InputHash,
            L(result.SyntheticQaOnly ? "EJEMPLO SINTÉTICO; no son muestras reales." : "Datos documentados; no se establece validación experimental.",
              result.SyntheticQaOnly ? "SYNTHETIC EXAMPLE; not real samples." : "Documented data; experimental validation is not established."),
            L("D medida y D corregida en m²/s. Factores por bloque: fReferencia × fTemperatura aplicado exactamente una vez.",
              "Measured and corrected D in m²/s. Per-block factors: fReference × fTemperature applied exactly once."),
        };
        // Two lines per entry: the D values and factors, then the conditions taken from the
        // matching input entry.
        foreach (var r in result.Entries)
        {
            // Single throws unless exactly one input entry has this id. ValidateEnvelope requires
            // the ids to match the input in order.
            var source = result.Input.Entries.Single(e => e.Id == r.EntryId);
            lines.Add(r.EntryId + " · " + source.Role + "/" + source.ChannelId + " · " + L("preparación", "preparation") + "=" + r.PreparationId +
                "; D " + L("medida", "measured") + "=" + N(r.MeasuredDSi) + "; D " + L("corregida", "corrected") + "=" + N(r.CorrectedDSi) +
                "; fRef=" + N(r.ReferenceFactor) + "; fT=" + N(r.TemperatureFactor) + "; f=" + N(r.TotalFactor) +
                "; u(Dcorr,k=1)=" + N(r.CorrectedStandardUncertaintySi) + "; " + r.State);
            lines.Add("T=" + N(source.Conditions.Temperature.Value) + " K; C=" + N(source.Conditions.Concentration.Value) + " " + source.Conditions.Concentration.Unit +
                "; " + L("disolvente", "solvent") + "=" + source.Context.Solvent + "; " + L("duración", "duration") + "=" + N(source.Conditions.AcquisitionDuration.Value) + " s; " +
                L("orden", "order") + "=" + (source.Conditions.AcquisitionOrder is null ? L("desconocido", "unknown") : string.Join(",", source.Conditions.AcquisitionOrder)));
        }
        // The contrast line appears only when a contrast was computed.
        if (result.Contrast is { } c) lines.Add(L("Contraste descriptivo: controles independientes", "Descriptive contrast: independent controls") + "=" + c.IndependentControlPreparations +
            "; ΔD=" + N(c.DifferenceDSi) + "; u(ΔD)=" + N(c.DifferenceStandardUncertaintySi) +
            "; " + L("razón", "ratio") + "=" + N(c.Ratio) + "; u=" + N(c.RatioStandardUncertainty) + "; z=" + N(c.DescriptiveZ) + ". " +
            L("No es una probabilidad de defecto ni certificación; rampas repetidas no son preparaciones nuevas.",
              "Not a defect probability or certification; repeated ramps are not new preparations."));
        // Every fitted or not-run residual model is listed, each followed by its coefficients and
        // a fixed notice.
        foreach (var model in result.ResidualDependencies)
        {
            lines.Add(L("Dependencia residual tras correcciones", "Residual dependency after corrections") + " · " + model.Role + "/" + model.ChannelId + ": " + model.Execution + "; " + L("preparaciones", "preparations") + "=" + model.PreparationIds.Length +
                "; χ²=" + N(model.ChiSquare) + "; df=" + model.DegreesOfFreedom + "; " + model.NoiseCompatibility);
            foreach (var k in model.Coefficients) lines.Add(k.Name + "=" + N(k.Value) + " " + k.Unit + "; u=" + N(k.StandardUncertainty) + "; " + L("centro", "center") + "=" + N(k.Center));
            lines.Add(L("Modelo condicional descriptivo de ln(Dcorregida / (1 m²/s)); mismo peso por preparación. Los coeficientes NO son nuevas correcciones ni prueban un mecanismo. Con incertidumbre desconocida sólo OLS descriptivo, sin inventar errores a partir del residuo.",
                        "Conditional descriptive ln(Dcorrected / (1 m²/s)) model; equal weight per preparation. Coefficients are NOT new corrections or proof of a mechanism. Unknown uncertainty permits descriptive OLS only, not residual-invented errors."));
        }
        // The notice wording depends on whether the reference defined its own correction factor.
        foreach (var r in result.ReferenceControls) lines.Add(L("Control analito/patrón", "Analyte/reference control") + " " + r.AnalyteEntryId + "/" + r.ReferenceIdentity + "; " + L("razón D", "D ratio") + "=" + N(r.Ratio) + "; u=" + N(r.RatioStandardUncertainty) + ". " + (r.SelfConditionedCalibrant
            ? L("Patrón AUTOCONDICIONADO: su D define fRef; coincidir después de corregir NO valida independientemente la calibración.",
                "SELF-CONDITIONED calibrant: its D defines fRef; agreement after correction does NOT independently validate calibration.")
            : L("Control separado de la misma preparación y adquisición; no se infiere identidad ni D esperada.",
                "Separate same-preparation/acquisition control; no identity or expected D is inferred.")));
        foreach (var o in result.OrthogonalComparisons) lines.Add(o.ReferenceId + " · " + o.Target + " · " + o.Method + "; " + L("masa aparente", "apparent mass") + "=" + N(o.ApparentMassDa) + " Da; " + L("referencia", "reference") + "=" + N(o.ReferenceMassDa) + " Da; Δ=" + N(o.DifferenceDa) + " Da; " + o.State);
        // Failed or unknown controls are printed only when there is at least one.
        if (result.FailedControls.Length != 0) lines.Add(L("Controles fallidos/desconocidos", "Failed/unknown controls") + ": " + string.Join("; ", result.FailedControls));
        lines.Add(L("Covarianza de fuentes declaradas y propagación de primer orden; sesgo de modelo, forma y ruido ausentes permanecen desconocidos. No se ajusta D a lotes anteriores ni se valida masa absoluta de estrellas/cepillos. Se conserva el resultado histórico; esta revisión no lo sustituye.",
                  "Declared-source covariance and first-order propagation; absent model bias, shape and noise remain unknown. No D fitting to earlier lots or absolute star/brush-mass validation. Historical results remain preserved; this revision does not replace them."));
        // Lines are joined with "\n" regardless of platform.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Requires exactly 64 hexadecimal digits. \A and \z reject leading or trailing characters,
    /// including a final newline.
    /// </summary>
    internal static bool IsHash(string? value) => value is not null && Regex.IsMatch(value, "\\A[0-9A-Fa-f]{64}\\z");
    /// <summary>
    /// Relative equality with tolerance 1e-12. Same(1, 1 + 1e-13) is true. The 1e-300 floor makes
    /// two zeros equal, and any NaN or infinity makes the result false.
    /// </summary>
    internal static bool Same(double a, double b, double relative = 1e-12) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= relative * Math.Max(1e-300, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Key for "the same measurement": upper-cased acquisition hash, the signal (or the channel
    /// when no signal is given), the descriptor and the upper-cased protocol hash. BuildComparison
    /// and ValidateInput both group by it.
    /// </summary>
    internal static (string, string, string, string) MeasuredIdentity(SampleStudyEntry e) => (e.AcquisitionFingerprint.ToUpperInvariant(),
        e.Context.SignalId == "" ? "channel:" + e.ChannelId : "signal:" + e.Context.SignalId, e.Context.DiffusionDescriptor, e.Context.ProtocolHash.ToUpperInvariant());
    /// <summary>
    /// Null always throws, even when not required. required additionally rejects blank or
    /// whitespace-only text.
    /// </summary>
    internal static void Text(string? value, int limit = 500, bool required = false)
    { if (value is null || value.Length > limit || required && string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Missing or oversized sample-study text."); }
    /// <summary>
    /// States "documented" and "inferred" must carry a value; "unknown" and "not-applicable" must
    /// not, so unknown is never encoded as 0. A present value must be finite, meet the sign option
    /// and have non-blank evidence. Evidence itself must be non-null.
    /// </summary>
    public static void ValidateNumberField(ExchangeNumberField field, string[] units, bool positive = false, bool nonnegative = false)
    {
        ArgumentNullException.ThrowIfNull(field);
        Text(field.Evidence, 20000);
        if (!units.Contains(field.Unit, StringComparer.Ordinal) || field.State is not ("unknown" or "documented" or "inferred" or "not-applicable") ||
            (field.State is "documented" or "inferred") != field.Value.HasValue ||
            (field.Value is { } v && (!double.IsFinite(v) || positive && v <= 0 || nonnegative && v < 0)) ||
            (field.Value.HasValue && string.IsNullOrWhiteSpace(field.Evidence)))
            throw new ArgumentException("Sample-study numeric metadata need explicit supported units, availability, finite physical values and evidence; unknown is not zero.");
    }
    /// <summary>
    /// Checks one entry's sample context: bounded texts, a known descriptor and origin, an empty or
    /// 64-hex protocol hash, and at most 32 uniquely identified additives and internal references
    /// each.
    /// </summary>
    public static void ValidateContext(SampleStudyContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Text(context.SampleId, required: true); Text(context.PreparationId, required: true); Text(context.LotId);
        foreach (string text in new[] { context.Family, context.Architecture, context.Nucleus, context.Solvent, context.Sequence, context.Instrument, context.SignalId })
            Text(text);
        // The four descriptors are kept distinct because a fitted D, a distribution mean and a
        // mode are different observables.
        if (context.DiffusionDescriptor is not ("unspecified" or "monoexponential-fit" or "signal-weighted-mean" or "mode"))
            throw new ArgumentException("A fitted D, distribution mean and mode are distinct observables.");
        Text(context.Provenance, 20000, true);
        if (context.Origin is not ("experimental" or "control" or "synthetic") || context.ProtocolHash != "" && !IsHash(context.ProtocolHash) ||
            context.Additives is null || context.Additives.Length > 32 || context.Additives.Any(a => a is null) ||
            context.InternalReferences is null || context.InternalReferences.Length > 32 || context.InternalReferences.Any(a => a is null) ||
            context.Additives.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != context.Additives.Length ||
            context.InternalReferences.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != context.InternalReferences.Length)
            throw new ArgumentException("Invalid sample context, source protocol, origin or repeated additive/reference identity.");
        // Additive amounts accept mass fractions, concentrations or absolute amounts, and may be
        // zero but not negative.
        foreach (var additive in context.Additives) { Text(additive.Id, required: true); Text(additive.Provenance, 20000, true); ValidateNumberField(additive.Amount, new[] { "mg/mg", "mg/g", "g/g", "mol/L", "mg", "g", "mmol", "mol" }, nonnegative: true); }
        foreach (var reference in context.InternalReferences) { Text(reference.Id, required: true); Text(reference.Provenance, 20000, true); if (reference.Role is not ("diffusion" or "quantitative")) throw new ArgumentException("Reference role must remain diffusion or quantitative, not silently interchanged."); }
    }
    /// <summary>
    /// Temperature, viscosity and duration must be positive when known; concentration and elapsed
    /// time may be zero.
    /// </summary>
    public static void ValidateConditions(SampleStudyConditions conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions);
        ValidateNumberField(conditions.Temperature, new[] { "K" }, positive: true);
        ValidateNumberField(conditions.Concentration, new[] { "mg/mg", "mg/g", "g/g", "mol/L" }, nonnegative: true);
        ValidateNumberField(conditions.Viscosity, new[] { "Pa s", "mPa s" }, positive: true);
        ValidateNumberField(conditions.AcquisitionDuration, new[] { "s" }, positive: true);
        ValidateNumberField(conditions.ElapsedTime, new[] { "s" }, nonnegative: true);
        Text(conditions.AcquisitionOrderEvidence, 20000);
        // A present order must be a zero-based permutation of 1–10000 items with evidence: sorted,
        // it must equal 0..n−1. [0,2,1,3] passes; [1,2,3] and [0,0,1] fail.
        if (conditions.AcquisitionOrder is { } order && (order.Length is < 1 or > 10000 || !order.Order().SequenceEqual(Enumerable.Range(0, order.Length)) || string.IsNullOrWhiteSpace(conditions.AcquisitionOrderEvidence)))
            throw new ArgumentException("Acquisition order is a documented zero-based permutation, not a reordered set of unspecified observations.");
    }
    /// <summary>
    /// An orthogonal reference must belong to the entry's own preparation, carry its own 64-hex
    /// source hash, and declare a finite non-negative uncertainty or none.
    /// </summary>
    public static void ValidateOrthogonalReference(SampleStudyOrthogonalReference reference, string preparationId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        Text(reference.Id, required: true); Text(reference.Method, required: true); Text(reference.Provenance, 20000, true);
        if (reference.PreparationId != preparationId || !IsHash(reference.SourceHash) || reference.StandardUncertainty is { } u && (!double.IsFinite(u) || u < 0))
            throw new ArgumentException("Orthogonal references need the same preparation, their own source hash and declared finite nonnegative uncertainty or unknown.");
        // Accepted units depend on the target. An unlisted target throws inside the switch
        // expression.
        string[] units=reference.Target switch
        {
            "Mn" or "Mw" => new[]{"Da","g/mol","kDa","kg/mol"},
            "D" => new[]{"m2/s","1e-9 m2/s","cm2/s"},
            "PDI" or "conversion" => new[]{"dimensionless"},
            _ => throw new ArgumentException("Unknown orthogonal molecular target; Mn, Mw and conversion are not interchangeable.")
        };
        // Conversion may be zero; every other target must be strictly positive.
        ValidateNumberField(reference.Value, units, reference.Target!="conversion", reference.Target=="conversion");
        Text(reference.Solvent); Text(reference.Instrument); Text(reference.Calibration,20000);
        ValidateNumberField(reference.Temperature,new[]{"K"},positive:true);
        ValidateNumberField(reference.DnDc,new[]{"mL/g"},positive:true);
        if (reference.Limitations is null or { Length: > 100 }) throw new ArgumentException("Missing orthogonal-reference limitations.");
        foreach (string item in reference.Limitations) Text(item, 10000, true);
    }
    /// <summary>
    /// Converts to a comparable scale: mg/mg and g/g pass through, mg/g is divided by 1000 (5 mg/g
    /// → 0.005), mol/L is unchanged. A missing value gives NaN; other units throw.
    /// </summary>
    public static double ConcentrationValue(ExchangeNumberField field) => field.Value is not { } v ? double.NaN : field.Unit switch
    { "mg/mg" or "g/g" => v, "mg/g" => v / 1000, "mol/L" => v, _ => throw new ArgumentException("Unsupported concentration units.") };
    /// <summary>
    /// Only two dimensions exist: mol/L, and mass fraction for every other unit.
    /// </summary>
    internal static string ConcentrationDimension(string unit) => unit == "mol/L" ? "mol/L" : "mg/mg";
    /// <summary>
    /// Full input validation. It covers identity and lineage, the per-entry correction rules,
    /// duplicate-measurement and correction-block consistency, channel uniformity, domain bounds,
    /// comparison options and the budget. BuildComparison assumes these rules hold.
    /// </summary>
    public static void ValidateInput(SampleStudyInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Text(input.Provenance, 20000, true);
        // Revisions are 32-digit GUIDs in "N" form. A parent revision is optional but may not
        // equal the current one. The study holds 2–32 entries with unique ids.
        if (input.Schema != "pelbetor.sample-study.v1" || !Guid.TryParseExact(input.Revision, "N", out _) || input.CreatedUtc == default ||
            input.ParentRevision is not null && (!Guid.TryParseExact(input.ParentRevision, "N", out _) || input.ParentRevision == input.Revision) ||
            input.Entries is null || input.Entries.Length is < 2 or > 32 || input.Entries.Any(e => e is null) ||
            input.Entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != input.Entries.Length || input.References is null || input.References.Length > 100 || input.Domain is null || input.Options is null)
            throw new ArgumentException("Invalid versioned sample-study identity, lineage, bounded entry count (2–32) or domain/options.");
        foreach (string r in input.References) Text(r, 2000, true);
        foreach (var e in input.Entries)
        {
            Text(e.Id, 100, true); ValidateContext(e.Context); ValidateConditions(e.Conditions);
            Text(e.ChannelId, 100, true); Text(e.ReferenceIdentity);
            // Roles are exactly "analyte" or "reference". A reference must name a diffusion-role
            // internal reference; an analyte may carry no reference identity and may not be marked
            // as a correction calibrant.
            if (e.Role is not ("analyte" or "reference") || e.Role == "reference" && (string.IsNullOrWhiteSpace(e.ReferenceIdentity) || !e.Context.InternalReferences.Any(r => r.Role == "diffusion" && r.Id == e.ReferenceIdentity)) ||
                e.Role == "analyte" && (e.ReferenceIdentity != "" || e.ReferenceUsedForCorrection))
                throw new ArgumentException("Analyte and reference channels are explicit; a reference needs its exact documented diffusion identity.");
            Text(e.MeasuredDEvidence, 20000, true); Text(e.CorrectionBlockId, 500, true);
            Text(e.CorrectionProtocol, 500, true); Text(e.CorrectionEvidence, 20000, true);
            // Only measured-coordinate input is accepted. The correction is applied exactly once,
            // both factors are finite and positive, and their product matches TotalFactor within
            // Same's tolerance.
            if (!IsHash(e.AcquisitionFingerprint) || !Guid.TryParseExact(e.RevisionId, "N", out _) || e.InputCoordinate != "measured" || !double.IsFinite(e.MeasuredDSi) || e.MeasuredDSi <= 0 ||
                e.CorrectionApplications != 1 || !double.IsFinite(e.ReferenceFactor) || e.ReferenceFactor <= 0 || !double.IsFinite(e.TemperatureFactor) || e.TemperatureFactor <= 0 ||
                !Same(e.TotalFactor, e.ReferenceFactor * e.TemperatureFactor) || !double.IsFinite(e.MeasuredDSi * e.TotalFactor) || e.MeasuredDSi * e.TotalFactor <= 0)
                throw new ArgumentException("Measured SI D, preserved input revision/hash and reference×temperature factors applied exactly once are required.");
            // The declared protocol must agree with the factors. "none" needs both factors to be
            // 1. "kk2-ttms-temperature-293" needs fT = 293/T, a diffusion reference, and both
            // pattern D values.
            if (e.CorrectionProtocol == "none" && (e.ReferenceFactor != 1 || e.TemperatureFactor != 1) ||
                e.CorrectionProtocol == "kk2-ttms-temperature-293" && !(e.Conditions.Temperature.Value is { } temperatureK && Same(e.TemperatureFactor, 293 / temperatureK) && e.Context.InternalReferences.Any(r => r.Role == "diffusion") && e.ReferenceExpectedDSi is not null && e.ReferenceMeasuredDSi is not null))
                throw new ArgumentException("The correction declaration disagrees with its factors or KK2 temperature/pattern context.");
            // Expected and measured pattern D come as a pair of positive values, and their ratio
            // must equal the reference factor. For example, 1.1e-9/1.2e-9 ≈ 0.9167.
            if (e.ReferenceExpectedDSi is null != e.ReferenceMeasuredDSi is null || e.ReferenceExpectedDSi is { } expected && (!double.IsFinite(expected) || expected <= 0) ||
                e.ReferenceMeasuredDSi is { } measured0 && (!double.IsFinite(measured0) || measured0 <= 0) ||
                e.ReferenceExpectedDSi is not null && !Same(e.ReferenceFactor, e.ReferenceExpectedDSi.Value / e.ReferenceMeasuredDSi!.Value))
                throw new ArgumentException("Expected and measured pattern D are paired SI values and their ratio is fReference, not an additional correction.");
            // A self-conditioned calibrant is a reference whose own measured D is the pattern D
            // that defined fR, with the expected D kept alongside it.
            if (e.ReferenceUsedForCorrection && (e.Role != "reference" || e.ReferenceMeasuredDSi is not { } measured1 || !Same(measured1, e.MeasuredDSi) || e.ReferenceExpectedDSi is null))
                throw new ArgumentException("A self-conditioned calibrant retains the measured D and expected D that defined its factor; it is not an independent validation reference.");
            foreach (string source in new[] { e.MeasuredDSourceId, e.ReferenceSourceId, e.TemperatureSourceId }) Text(source, 160);
            ValidateNumberField(e.ApparentMn, new[] { "Da", "g/mol", "kDa", "kg/mol" }, positive: true); ValidateNumberField(e.ApparentMw, new[] { "Da", "g/mol", "kDa", "kg/mol" }, positive: true);
            if (e.OrthogonalReferences is null || e.OrthogonalReferences.Length > 32 || e.OrthogonalReferences.Any(r => r is null) || e.OrthogonalReferences.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != e.OrthogonalReferences.Length) throw new ArgumentException("Invalid orthogonal references.");
            foreach (var reference in e.OrthogonalReferences) ValidateOrthogonalReference(reference, e.Context.PreparationId);
        }
        // Synthetic entries cannot share a study with experimental or control entries.
        if (input.Entries.Any(e => e.Context.Origin == "synthetic") && input.Entries.Any(e => e.Context.Origin != "synthetic")) throw new ArgumentException("Synthetic QA cannot be mixed with real preparations or relabelled as experimental controls.");
        // Entries with the same measured identity must agree on preparation, sample and measured
        // D. With a budget, they must also point to one measured-D source, so a repeated
        // measurement never counts as an independent error.
        foreach (var g in input.Entries.GroupBy(MeasuredIdentity))
        {
            var first = g.First();
            if (g.Any(e => e.Context.PreparationId != first.Context.PreparationId || e.Context.SampleId != first.Context.SampleId || !Same(e.MeasuredDSi, first.MeasuredDSi)) ||
                input.Budget is not null && g.Select(e => e.MeasuredDSourceId).Distinct(StringComparer.Ordinal).Count() != 1)
                throw new ArgumentException("A repeated acquisition/signal/protocol is the same measured D source, not an independent fit error or another preparation. Distinct measurements need their own acquisition/protocol provenance.");
        }
        // All entries in one correction block share identical factors, protocol and evidence. With
        // a budget, they also share one reference/temperature source pair; the contrast's
        // shared-factor cancellation depends on this.
        foreach (var block in input.Entries.GroupBy(e => e.CorrectionBlockId, StringComparer.Ordinal))
            if (block.Select(e => (e.ReferenceFactor, e.TemperatureFactor, e.TotalFactor, e.CorrectionProtocol, e.CorrectionEvidence)).Distinct().Count() != 1 ||
                (input.Budget is not null && block.Select(e => (e.ReferenceSourceId, e.TemperatureSourceId)).Distinct().Count() != 1))
                throw new ArgumentException("One correction block must retain one documented set of separate factors; use distinct block IDs when factors differ.");
        if (!input.Entries.Any(e => e.Role == "analyte")) throw new ArgumentException("The study needs an explicitly identified analyte channel.");
        // Bounds are both present or both absent, finite, and in order. Temperature lower bounds
        // must be positive; concentration lower bounds may be zero.
        static void Bounds(double? low, double? high, bool positive)
        { if (low.HasValue != high.HasValue || low is { } v && (!double.IsFinite(v) || (positive ? v <= 0 : v < 0)) || high is { } hi && (!double.IsFinite(hi) || hi < low!.Value)) throw new ArgumentException("A domain has paired finite ordered bounds, never automatic extrapolation."); }
        // A channel groups entries of one role, reference identity, signal and descriptor.
        // Residual models are fitted per channel on this basis.
        foreach (var channel in input.Entries.GroupBy(e => e.ChannelId))
            if (channel.Select(e => (e.Role, e.ReferenceIdentity, e.Context.SignalId, e.Context.DiffusionDescriptor)).Distinct().Count() != 1)
                throw new ArgumentException("One channel cannot silently merge different signals, descriptors or reference roles.");
        var d = input.Domain;
        foreach (string field in new[] { d.Family, d.Architecture, d.Nucleus, d.Solvent, d.Sequence, d.SignalId, d.Evidence }) Text(field, 20000);
        if (d.ProtocolHash != "" && !IsHash(d.ProtocolHash) || d.ConcentrationUnit is not ("mg/mg" or "g/g" or "mg/g" or "mol/L"))
            throw new ArgumentException("Invalid study domain units or protocol.");
        Bounds(d.MinimumTemperatureK, d.MaximumTemperatureK, true); Bounds(d.MinimumConcentration, d.MaximumConcentration, false);
        // Controls require a current entry. All ids must exist, controls must be unique and
        // exclude the current entry, covariates are at most three known unique names, and the z
        // limit lies in [1, 10].
        var o = input.Options; Text(o.CurrentEntryId, 100); if (o.ControlEntryIds is null || o.ControlEntryIds.Length > 32 || o.ControlEntryIds.Distinct().Count() != o.ControlEntryIds.Length ||
            o.ResidualCovariates is null || o.ResidualCovariates.Length > 3 || o.ResidualCovariates.Any(s => s is not ("temperature" or "concentration" or "elapsed-time")) || o.ResidualCovariates.Distinct().Count() != o.ResidualCovariates.Length ||
            double.IsFinite(o.DescriptiveZLimit) is false || o.DescriptiveZLimit is < 1 or > 10 || (o.CurrentEntryId == "" && o.ControlEntryIds.Length != 0) || (o.CurrentEntryId != "" && (!input.Entries.Any(e => e.Id == o.CurrentEntryId) || o.ControlEntryIds.Any(id => !input.Entries.Any(e => e.Id == id) || id == o.CurrentEntryId)))) throw new ArgumentException("Comparison options must reference retained entries; descriptive limits are not defect probabilities.");
        if (o.CurrentEntryId != "")
        {
            // The current entry and every control must be analytes on the same channel.
            var current = input.Entries.Single(e => e.Id == o.CurrentEntryId);
            if (current.Role != "analyte" || o.ControlEntryIds.Any(id => input.Entries.Single(e => e.Id == id).Role != "analyte" ||
                input.Entries.Single(e => e.Id == id).ChannelId != current.ChannelId))
                throw new ArgumentException("The lot contrast uses the same analyte channel, never a calibrant or another molecular descriptor.");
        }
        if (input.Budget is { } b)
        {
            b.Validate();
            // Bounds the joint work: entries² × sources² may not exceed 16,000,000. With 32
            // entries that allows up to 125 sources (1024 × 15625 = 16,000,000); 126 sources would
            // throw.
            if ((long)input.Entries.Length * input.Entries.Length * b.Sources.Length * b.Sources.Length > 16_000_000L)
                throw new ArgumentException("The declared joint sample/source covariance exceeds the shared 16-million-product work bound; reduce or scope entries/sources explicitly.");
            // SingleOrDefault also throws when two sources share an id. Each referenced source
            // must be a "scale" effect whose nominal value matches the entry's number and that
            // carries value evidence.
            void Check(string id, double value, string unit, string kind)
            {
                var source = b.Sources.SingleOrDefault(s => s.Id == id);
                if (source is null || source.Unit != unit || source.Kind != kind || source.Effect != "scale" || !Same(source.Value, value) || string.IsNullOrWhiteSpace(source.ValueEvidence))
                    throw new ArgumentException("The shared uncertainty source must match its measured SI D/factor, units, role and nominal evidence; no invented missing factor source.");
            }
            foreach (var e in input.Entries) { Check(e.MeasuredDSourceId, e.MeasuredDSi, "m2/s", "fit"); Check(e.ReferenceSourceId, e.ReferenceFactor, "dimensionless", "reference"); Check(e.TemperatureSourceId, e.TemperatureFactor, "dimensionless", "temperature"); }
        }
    }
    /// <summary>
    /// Checks identity and integrity without recomputing numbers. The input must still validate,
    /// the result must be a distinct and not-earlier revision bound to the input's fingerprint and
    /// this engine, the stored integrity hash must match, and entries must mirror the input in
    /// order.
    /// </summary>
    public static void ValidateEnvelope(SampleComparisonResult result, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(result.Input);
        // Revalidate the frozen source before using its fingerprint.
        result.Input.Validate();
        // Shape limits are checked before hashing so oversized arrays are rejected early.
        ValidateResultShape(result);
        if (result.Schema != "pelbetor.sample-comparison.v1" || !Guid.TryParseExact(result.Revision, "N", out _) || result.CreatedUtc < result.Input.CreatedUtc ||
            result.Revision == result.Input.Revision || result.InputHash != result.Input.Fingerprint || result.Engine != Engine ||
            !IsHash(result.EngineHash) || !IsHash(result.IntegrityHash) || result.IntegrityHash != ResultContentHash(result) || !result.RequiresReview || result.ExperimentalValidation != "not-established" ||
            result.SyntheticQaOnly != result.Input.Entries.All(e => e.Context.Origin == "synthetic") || result.Entries.Length != result.Input.Entries.Length ||
            !result.Entries.Select(e => e.EntryId).SequenceEqual(result.Input.Entries.Select(e => e.Id)))
            throw new InvalidDataException("Invalid preserved sample-comparison envelope identity, provenance, bounded shape or content integrity; envelope integrity does not revalidate scientific numbers.");
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Adds a full replay on top of ValidateEnvelope. A fingerprint already in the cache returns
    /// early; otherwise the result is rebuilt from its input and accepted only if the replayable
    /// projections hash equally.
    /// </summary>
    public static void ValidateResult(SampleComparisonResult result, CancellationToken ct = default)
    {
        ValidateEnvelope(result, ct);
        // Envelope integrity does NOT imply scientific integrity. Only a result
        // produced by this exact engine may be deeply replayed.
        if (result.EngineHash != EngineHash)
            throw new InvalidDataException("The preserved sample-comparison envelope belongs to a different engine; its numbers are not revalidated by this current engine.");
        string fingerprint = result.Fingerprint;
        // The lock guards only the cache lookup; the replay below runs outside it.
        lock (CacheGate) if (Verified.Contains(fingerprint)) { ct.ThrowIfCancellationRequested(); return; }
        // The replay uses the same BuildComparison as Compare, so any nondeterminism there would
        // make stored results fail this check.
        var replay = BuildComparison(result.Input.Snapshot(), ct);
        if (ScientificReliability.Hash(Replayable(result)) != ScientificReliability.Hash(Replayable(replay)))
            throw new InvalidDataException("Rehashed sample-comparison numbers or statuses do not replay from preserved measured entries and their declared covariance.");
        ct.ThrowIfCancellationRequested();
        // Only a successful replay adds the fingerprint to the cache.
        Remember(result);
    }
    // Exclude only the integrity hash itself; every other field enters the content hash.
    internal static string ResultContentHash(SampleComparisonResult r) => ScientificReliability.Hash(r with { IntegrityHash = "" });
    /// <summary>
    /// Caps array lengths and text sizes in the result before any deeper work, throwing
    /// InvalidDataException on the first violation.
    /// </summary>
    static void ValidateResultShape(SampleComparisonResult r)
    {
        if (r.Entries is null || r.Entries.Length > 32 || r.Entries.Any(e => e is null) || r.ResidualDependencies is null || r.ResidualDependencies.Length > 32 ||
            r.ReferenceControls is null || r.ReferenceControls.Length > 256 || r.ReferenceControls.Any(e => e is null) || r.OrthogonalComparisons is null || r.OrthogonalComparisons.Length > 1024 || r.OrthogonalComparisons.Any(e => e is null))
            throw new InvalidDataException("Oversized sample-result arrays.");
        // Also applied to the separate ResidualDependency field, which holds one model outside the
        // array.
        static void Model(SampleResidualDependency model)
        {
            ArgumentNullException.ThrowIfNull(model); Text(model.Coordinate,500); Text(model.Notice,20000); Text(model.Execution,500); Text(model.NoiseCompatibility,500); Text(model.Identifiability,500);
            Text(model.ChannelId,100); Text(model.Role,500); Text(model.ReferenceIdentity,500); Strings(model.PreparationIds,32); Strings(model.FailedControls,64);
            if (model.Coefficients is null || model.Coefficients.Length > 4 || model.Coefficients.Any(v => v is null) || model.ObservedLogD is null || model.ObservedLogD.Length > 32 ||
                model.PredictedLogD is null || model.PredictedLogD.Length > 32 || model.ResidualLogD is null || model.ResidualLogD.Length > 32 ||
                model.ParameterCovariance is { Length: > 4 } || model.ParameterCovariance?.Any(row => row is null || row.Length > 4) == true)
                throw new InvalidDataException("Oversized residual model arrays.");
            foreach (var k in model.Coefficients) { Text(k.Name); Text(k.Unit); }
        }
        Strings(r.FailedControls, 2048); Strings(r.Limitations, 100);
        foreach (var e in r.Entries) { Text(e.EntryId,100); Text(e.PreparationId,500); Text(e.State,500); Strings(e.FailedControls,64); }
        foreach (var c in r.ReferenceControls) { Text(c.AnalyteEntryId,100); Text(c.ReferenceEntryId,100); Text(c.PreparationId,500); Text(c.ReferenceIdentity,500); Text(c.Notice,20000); }
        foreach (var c in r.OrthogonalComparisons) { Text(c.EntryId,100); Text(c.ReferenceId,500); Text(c.Target,500); Text(c.Method,500); Text(c.State,500); Text(c.Notice,20000); }
        if (r.Contrast is { } contrast) { Strings(contrast.ControlEntryIds,32); Text(contrast.CurrentEntryId,100); Text(contrast.Notice,20000); }
        foreach (var model in r.ResidualDependencies) Model(model);
        if (r.ResidualDependency is { } legacy) Model(legacy);
        if (r.Uncertainty is { } u)
        {
            u.Budget.Validate(); Text(u.Protocol,500); Text(u.Revision,500); Text(u.InputHash,500); Text(u.EngineFingerprint,500); Text(u.Notice,20000); Text(u.ModelBiasStatus,500); Text(u.ShapeStatus,500);
            Strings(u.Missing,256); Matrix(u.Covariance,32); Matrix(u.ScaleCovariance,32); Matrix(u.ShapeCovariance,32); Matrix(u.ModelBiasCovariance,32); Matrix(u.CrossEffectCovariance,32);
            if (u.Outputs is null || u.Outputs.Length > 32 || u.Outputs.Any(o => o is null) || u.OutputModel is null || u.OutputModel.Length > 32 || u.OutputModel.Any(o => o is null || o.Sensitivities is null || o.Sensitivities.Length > 128))
                throw new InvalidDataException("Oversized shared uncertainty output.");
            foreach (var o in u.Outputs) { Text(o.Id,100); Text(o.Quantity,500); Text(o.Unit,500); }
            foreach (var o in u.OutputModel) { Text(o.Id,100); Text(o.Quantity,500); Text(o.Unit,500); }
        }
    }
    /// <summary>
    /// Projection of the computed content for replay comparison. Revision, timestamps, hashes and
    /// the input are left out, and the uncertainty revision is set to a fixed value because a
    /// replay produces a different one.
    /// </summary>
    static object Replayable(SampleComparisonResult r)
    {
        bool syntheticQaOnly = r.SyntheticQaOnly; bool requiresReview = r.RequiresReview; string experimentalValidation = r.ExperimentalValidation;
        SampleStudyDResult[] entries = r.Entries; SampleStudyContrast? contrast = r.Contrast; SampleResidualDependency? residualDependency = r.ResidualDependency;
        SampleResidualDependency[] residualDependencies = r.ResidualDependencies; SampleReferenceControl[] referenceControls = r.ReferenceControls; SampleOrthogonalComparison[] orthogonalComparisons = r.OrthogonalComparisons; string[] failedControls = r.FailedControls; string[] limitations = r.Limitations;
        return new { syntheticQaOnly, requiresReview, experimentalValidation, entries, contrast, residualDependency, residualDependencies, referenceControls, orthogonalComparisons, failedControls, limitations,
            uncertainty = r.Uncertainty is null ? null : r.Uncertainty with { Revision = "replay-identity-neutral" } };
    }
    /// <summary>
    /// The array must exist, hold at most count items, and contain no null or over-20000-character
    /// strings.
    /// </summary>
    static void Strings(string[]? a, int count) { if (a is null || a.Length > count || a.Any(s => s is null || s.Length > 20000)) throw new InvalidDataException("Oversized sample-result text arrays."); }
    /// <summary>
    /// A null matrix is allowed; otherwise rows and columns are bounded and no row may be null.
    /// </summary>
    static void Matrix(double?[][]? a, int size) { if (a is not null && (a.Length > size || a.Any(row => row is null || row.Length > size))) throw new InvalidDataException("Oversized sample-result matrix."); }
    /// <summary>
    /// Adds a fingerprint to a first-in, first-out cache of at most 16. Adding a 17th distinct
    /// fingerprint evicts the oldest, which then needs a full replay again.
    /// </summary>
    internal static void Remember(SampleComparisonResult result)
    {
        string fingerprint = result.Fingerprint;
        // HashSet.Add returns false for a fingerprint already present, so a repeat is not enqueued
        // twice and does not refresh its position.
        lock (CacheGate) if (Verified.Add(fingerprint))
            {
                VerifiedOrder.Enqueue(fingerprint);
                while (Verified.Count > 16) Verified.Remove(VerifiedOrder.Dequeue());
            }
    }

}
