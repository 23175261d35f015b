/*
 * Checks a hand-chosen set of experiments against the same censoring and fit guards as the
 * automatic reference selection. Rows are ordered by b and grouped by equal b. A signal and SNR
 * censor marks the eligible prefix, then both the full and the selected data are fitted, and every
 * failing guard is collected rather than thrown. The result is hashed into its own evidence
 * record.
 */
namespace PelbeTor.Core;

public static partial class ReferenceManualPointSelection
{
    /// <summary>
    /// Assesses an explicit manual mask (the selected experiment ids) of the original signed
    /// raw-window observations under the unchanged policy: eligibility is the same censored prefix
    /// of b levels as the automatic selection, replicates must move together, and the count, span,
    /// transition, information, R², precision, residual and shared calibration guards all apply
    /// without relaxation. Every original observation, the full fit and the selected fit are kept.
    /// A mask that fails any guard is returned as diagnostic evidence, never as accepted.
    /// </summary>
    public static ReferenceManualPointSelectionEvidence Assess(ReferenceAttenuationReviewData data, IEnumerable<int> selectedExperimentIds, string note, System.Threading.CancellationToken ct = default)
    {
        // Both the data and its policy are validated before anything is derived from them.
        data.Validate(); ct.ThrowIfCancellationRequested();
        var policy = data.Policy; policy.Validate();
        // A null mask throws ArgumentNullException through the throw expression.
        var requested = selectedExperimentIds?.ToArray() ?? throw new ArgumentNullException(nameof(selectedExperimentIds));
        // Duplicate ids or ids outside this window are rejected outright, not recorded as guards.
        if (requested.Distinct().Count() != requested.Length || requested.Any(id => !data.Experiments.Contains(id)))
            throw new ArgumentException("The manual mask must name distinct experiments of this reference window.");
        int n = data.BSi.Length;
        double[] y = data.NormalizedSignal, sigma = data.RowSigmaProxy, b = data.BSi;
        // Sorting by b and then by experiment keeps the grouping and the selected row order
        // independent of input order.
        int[] order = Enumerable.Range(0, n).OrderBy(i => b[i]).ThenBy(i => data.Experiments[i]).ToArray();
        // Each group is one exact b value, with the median signal and the largest sigma of its
        // replicates.
        var groups = order.GroupBy(i => b[i]).Select(g => (B: g.Key, Rows: g.ToArray(), Signal: Median(g.Select(i => y[i])), Sigma: g.Max(i => sigma[i]))).ToArray();
        // The lowest-b group's median is the reference level for every floor and transition test.
        double anchor = groups[0].Signal;
        bool[] eligible = new bool[n]; string[] reasons = new string[n]; bool censored = false;
        foreach (var g in groups)
        {
            // The first failing level censors itself and every later level, as in the automatic selection.
            string reason = censored ? "after-first-ineligible-level" : !double.IsFinite(anchor) || anchor <= 0 ? "anchor-not-positive" :
                g.Signal <= 0 ? "nonpositive-signal" : g.Signal <= policy.SignalFloorFraction * anchor ? "below-signal-floor" :
                g.Signal <= policy.MinimumSignalToNoise * g.Sigma ? "below-snr-floor" : "eligible";
            // With a 0.05 floor and medians 1.0, 0.6, 0.02, 0.5, the third group fails and the
            // fourth is censored as well.
            if (reason != "eligible") censored = true;
            foreach (int row in g.Rows) { eligible[row] = !censored; reasons[row] = reason; }
        }
        bool[] used = Enumerable.Range(0, n).Select(i => requested.Contains(data.Experiments[i])).ToArray();
        var eligibleGroups = groups.Where(g => eligible[g.Rows[0]]).ToArray();
        // Only fully selected groups count here; groups selected in part are flagged separately at
        // the next guards.
        var selectedGroups = groups.Where(g => g.Rows.All(i => used[i])).ToArray();
        var selectedEligible = selectedGroups.Where(g => eligible[g.Rows[0]]).ToArray();
        // Groups are in ascending b, so span is the last minus the first, and 0 for fewer than
        // two.
        double Span<TGroup>(TGroup[] set, Func<TGroup, double> key) => set.Length < 2 ? 0 : key(set[^1]) - key(set[0]);
        double eligibleSpan = Span(eligibleGroups, g => g.B), selectedSpan = Span(selectedEligible, g => g.B);
        int[] usedRows = order.Where(i => used[i]).ToArray();
        // The full fit uses every row; the selected fit uses only the masked rows, in b order.
        var full = Fit(data, order, ct);
        var selected = Fit(data, usedRows, ct);
        var guards = new List<string>();
        if (groups.Any(g => g.Rows.Select(i => used[i]).Distinct().Count() > 1)) guards.Add("partial-replicate-b-group");
        if (!double.IsFinite(anchor) || anchor <= 0) guards.Add("anchor-not-positive");
        if (!sigma.Any(v => v > 0)) guards.Add("noise-proxy-unavailable");
        if (usedRows.Any(i => !eligible[i])) guards.Add("selected-observations-below-signal-snr-floor");
        if (selectedEligible.Length < policy.MinimumDistinctB) guards.Add("insufficient-distinct-b");
        // With 10 eligible groups and a 0.2 outlier fraction, up to 2 eligible groups may be left
        // out; leaving out 3 adds this guard.
        if (eligibleGroups.Length - selectedEligible.Length > Math.Floor(eligibleGroups.Length * policy.MaxOutlierFraction)) guards.Add("manual-removal-count-budget");
        if (selectedSpan < eligibleSpan * policy.MinimumBSpanFraction) guards.Add("insufficient-useful-b-span");
        // A transition level has a median strictly between 5% and 95% of the anchor.
        if (selectedGroups.Count(g => g.Signal > 0.05 * anchor && g.Signal < 0.95 * anchor) < ReferencePointSelection.MinimumTransitionGroups) guards.Add("insufficient-transition-levels");
        // An unidentifiable fit skips all fit-based guards below, since their inputs would be
        // meaningless.
        if (!FiniteFit(selected) || selected.InformationRatio < ReferencePointSelection.MinimumInformationRatio) guards.Add("unidentifiable-selected-fit");
        else
        {
            if (selected.R2 < policy.MinimumR2) guards.Add("selected-r2-below-minimum");
            if (selected.RelativeStandardError > policy.MaximumRelativeSE) guards.Add("selected-relative-se-exceeds-maximum");
            double scale = usedRows.Length == 0 ? 0 : ResidualScale(data, usedRows, selected);
            // Flags any selected row more than four times the larger of its own sigma and the
            // residual scale.
            if (usedRows.Any(i => Math.Abs(y[i] - selected.Prediction[i]) > 4 * Math.Max(sigma[i], scale))) guards.Add("selected-maximum-residual");
            int run = 0, previous = 0;
            foreach (var g in selectedGroups)
            {
                double value = Median(g.Rows.Select(i => y[i] - selected.Prediction[i]));
                int sign = Math.Abs(value) > 2.5 * Math.Max(g.Sigma, scale) ? Math.Sign(value) : 0;
                // A run grows only while consecutive groups' median residuals exceed 2.5 sigma
                // with the same sign; a small residual resets it to 0.
                run = sign != 0 ? sign == previous ? run + 1 : 1 : 0; previous = sign;
                if (run >= 3) { guards.Add("structured-adjacent-residuals"); break; }
            }
            // The shared calibration guards signal failure by throwing, so the exception becomes a
            // single guard reason.
            try { SharedReferenceAttenuation.CheckGuards(usedRows.Select(i => y[i]).ToArray(), data.SigmaProxy, selected.MeasuredD!.Value, selected.DStandardError!.Value, selected.R2!.Value); }
            catch (InvalidOperationException) { guards.Add("shared-calibration-guards"); }
        }
        bool accepted = guards.Count == 0;
        // Final reasons overwrite censoring reasons for selected rows and for eligible rows left
        // out; ineligible rows that were not selected keep their censoring reason.
        for (int i = 0; i < n; i++)
            reasons[i] = used[i] ? accepted ? "used" : "selected-requires-review" : eligible[i] ? "manually-rejected" : reasons[i];
        var evidence = new ReferenceManualPointSelectionEvidence
        {
            Version = CurrentVersion, Policy = policy with { }, SelectedExperimentIds = usedRows.Select(i => data.Experiments[i]).ToArray(),
            Used = used, Eligible = eligible, Reasons = reasons, FullFit = full, SelectedFit = selected,
            FullResidual = Residuals(data, full), SelectedResidual = Residuals(data, selected),
            EligibleRows = eligible.Count(v => v), EligibleDistinctB = eligibleGroups.Length, SelectedRows = usedRows.Length, SelectedDistinctB = selectedGroups.Length,
            EligibleBSpan = eligibleSpan, SelectedBSpan = selectedSpan, CoverageFraction = eligibleSpan > 0 ? selectedSpan / eligibleSpan : 0,
            Accepted = accepted, Status = accepted ? "accepted_manual_mask" : "requires_review_manual_mask", GuardReasons = guards.ToArray(),
            Note = note?.Trim() ?? "", InputSha256 = data.InputSha256, NoiseCompatibility = "unknown", Notice = Notice
        };
        // The hash is taken over the record before EvidenceSha256 is filled in, so it never covers
        // itself.
        return evidence with { EvidenceSha256 = EvidenceHash(evidence) };
    }
}
