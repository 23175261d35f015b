/*
 * Chooses which observations of a reference series feed a mono-exponential fit of signal against
 * b, and records why each row was used or left out. Rows are sorted and grouped by identical b,
 * and each group is summarized by its median signal. Walking upward in b, the first group that is
 * nonpositive, below a fraction of the lowest-b anchor, or below the SNR floor censors itself and
 * every later group. The eligible prefix is then either revalidated against an operator's
 * experiment list or fitted whole. If the whole fit fails, groups flagged by leave-one-group-out
 * fits are removed in the smallest admissible combination within the removal and search budgets.
 */
namespace PelbeTor.Core;

public static class ReferencePointSelection
{
    public const string Notice = "Operational signed mono-exponential reference-point selection. The first failed distinct-b signal/SNR level censors that level and every later level; this is not a claim that those observations are erroneous. Replicates move together. Only independently leave-one-b-group-out flagged, isolated outliers may be removed, within the frozen count/span budget. Maximum retained count takes precedence over R2. Full and selected fits and every original observation must be retained. Selected-fit SE is conditional on this data-dependent selection and uses an operational spectral-noise proxy, not a covariance model or total uncertainty. Noise compatibility, chemical identity, absence of convection and experimental validation remain unknown. No historical calibration or result is changed by this assessment.";
    public const double MinimumInformationRatio = 1e-6;
    /// <summary>
    /// Only used as the minimum number of eligible groups before a fallback fit is made for a
    /// rejected automatic run.
    /// </summary>
    public const int MinimumTransitionGroups = 3;
    /// <summary>
    /// Transition groups lie strictly between 5% and 95% of the anchor signal; any single row whose
    /// residual exceeds 4 noise units fails acceptance.
    /// </summary>
    private const double TransitionLow = 0.05, TransitionHigh = 0.95, MaximumResidualSigma = 4.0;

    /// <summary>
    /// Rows are addressed throughout by their index in the four parallel arrays. Experiment
    /// identifiers break ties between equal b values and name rows for a manual selection. A null
    /// policy becomes a default one, and cancellation is checked at every stage, including inside
    /// each fit.
    /// </summary>
    public static ReferencePointSelectionEvidence Assess(double[] bSi, double[] intensity, double[] sigmaProxy, int[] experiments, ReferencePointSelectionPolicy? policy = null, CancellationToken ct = default, int[]? selectedExperiments = null)
    {
        ct.ThrowIfCancellationRequested();
        policy ??= new ReferencePointSelectionPolicy();
        policy.Validate();
        // Intensities may be negative or zero. Only b and the noise proxy must be nonnegative, and
        // experiment identifiers must be distinct and at least 1.
        if (bSi is null || intensity is null || sigmaProxy is null || experiments is null || bSi.Length == 0 ||
            intensity.Length != bSi.Length || sigmaProxy.Length != bSi.Length || experiments.Length != bSi.Length ||
            bSi.Any(v => !double.IsFinite(v) || v < 0) || intensity.Any(v => !double.IsFinite(v)) || sigmaProxy.Any(v => !double.IsFinite(v) || v < 0) ||
            experiments.Any(v => v < 1) || experiments.Distinct().Count() != experiments.Length)
            throw new InvalidDataException("Reference selection requires finite signed intensities, nonnegative measured b/noise proxies, equal array lengths and distinct positive experiment identifiers.");
        // This order fixes group ordinals and the order of replicates inside each group, so equal
        // inputs always yield the same groups and the same input hash.
        var sorted = Enumerable.Range(0, bSi.Length).OrderBy(i => bSi[i]).ThenBy(i => experiments[i]).ToArray();
        // Grouping uses exact double equality, so b values that differ only by rounding form
        // separate groups. GroupBy keeps first-occurrence order, so ordinals rise with b.
        var groups = sorted.GroupBy(i => bSi[i]).Select((g, j) => new Group(j, g.Key, g.ToArray(),
            Median(g.Select(i => intensity[i])), g.Max(i => sigmaProxy[i]))).ToArray();
        // The floor keeps later divisions defined when every intensity is zero.
        var normalization = Math.Max(intensity.Max(Math.Abs), 1e-300);
        // Rows never reached by an explicit reason keep the default censoring reason.
        var eligible = new bool[bSi.Length]; var used = new bool[bSi.Length]; var reasons = Enumerable.Repeat("after-first-ineligible-level", bSi.Length).ToArray();
        // The full fit covers every row regardless of eligibility and is reported alongside the
        // selected fit.
        ReferencePointFitStatistics? full = Fit(sorted); ReferencePointFitStatistics? selected = null;
        // The anchor is the median signal of the lowest-b group and scales both the signal floor
        // and the transition band.
        double anchor = groups[0].Signal; bool censored = false;
        foreach (var g in groups)
        {
            ct.ThrowIfCancellationRequested();
            // Only the first failing group records its own cause; later groups get the censoring
            // reason because censored is already set.
            var reason = censored ? "after-first-ineligible-level" : !double.IsFinite(anchor) || anchor <= 0 ? "anchor-not-positive" :
                g.Signal <= 0 ? "nonpositive-signal" : g.Signal <= policy.SignalFloorFraction * anchor ? "below-signal-floor" :
                g.Signal <= policy.MinimumSignalToNoise * g.Sigma ? "below-snr-floor" : "eligible";
            if (reason != "eligible") censored = true;
            foreach (var row in g.Rows) { eligible[row] = !censored; reasons[row] = reason; }
        }
        // Because censoring is sticky, the eligible groups always form a prefix of the b-ordered
        // groups, and their ordinals run 0, 1, 2 and so on.
        var useful = groups.Where(g => eligible[g.Rows[0]]).ToArray();
        int flaggedCount = 0, inspected = 0, leaveouts = 0; int[] flagged = Array.Empty<int>(); bool searchCompleted = true;
        string status;
        bool manual = selectedExperiments is not null;
        if (manual)
        {
            // An operator's explicit choice of experiments is revalidated under the same frozen
            // policy instead of searched for: whole replicate groups, eligible rows only, the
            // count/span budget and the same fit acceptance.
            var chosen = selectedExperiments!.ToHashSet();
            if (chosen.Count != selectedExperiments!.Length || !chosen.IsSubsetOf(experiments))
                throw new ArgumentException("The manual selection must name distinct experiments of this reference series.");
            // The selection is matched by experiment, so a row's eligibility does not stop it from
            // being marked used.
            foreach (var row in sorted) used[row] = chosen.Contains(experiments[row]);
            var chosenGroups = groups.Where(g => used[g.Rows[0]]).ToArray();
            var chosenRows = sorted.Where(i => used[i]).ToArray();
            selected = Fit(chosenRows); inspected++;
            // Checks run in a fixed order and the first failure names the status. For example,
            // with 10 useful groups and a MaxOutlierFraction of 0.2, dropping 3 groups exceeds
            // floor(2.0) = 2 and yields the removal-budget status.
            status = groups.Any(g => g.Rows.Any(i => used[i]) && !g.Rows.All(i => used[i])) ? "requires_review_manual_partial_replicate_group"
                : chosenRows.Any(i => !eligible[i]) ? "requires_review_manual_ineligible_rows"
                : useful.Length - chosenGroups.Length > Math.Floor(useful.Length * policy.MaxOutlierFraction) ? "requires_review_manual_removal_budget"
                : Span(chosenGroups) < Span(useful) * policy.MinimumBSpanFraction ? "requires_review_manual_span"
                : acceptable(selected, chosenGroups, chosenRows) ? "accepted_manual_selection" : "requires_review_manual_selection";
        }
        else if (anchor <= 0) status = "requires_review_anchor_not_positive";
        else if (!sigmaProxy.Any(v => v > 0)) status = "requires_review_noise_proxy_unavailable";
        else if (useful.Length < policy.MinimumDistinctB) status = "requires_review_insufficient_distinct_b";
        else if (TransitionCount(useful) < 3) status = "requires_review_insufficient_transition";
        else
        {
            int[] usefulRows = useful.SelectMany(g => g.Rows).ToArray();
            // This fit counts as the first inspected candidate, so it also consumes one unit of
            // the search budget.
            selected = Fit(usefulRows); inspected++;
            if (!HasFiniteFit(selected) || selected.InformationRatio! < MinimumInformationRatio) status = "requires_review_unidentifiable_fit";
            else
            {
                var flaggedList = new List<int>();
                foreach (var group in useful)
                {
                    ct.ThrowIfCancellationRequested();
                    // The left-out group is excluded from the fit, but Fit predicts every row
                    // index, so its rows can still be compared against the prediction.
                    var rows = useful.Where(g => g.Ordinal != group.Ordinal).SelectMany(g => g.Rows).ToArray();
                    var leave = Fit(rows); leaveouts++;
                    if (!HasFiniteFit(leave) || leave.InformationRatio! < MinimumInformationRatio) continue;
                    // The scale comes only from the retained rows, so the suspect group cannot
                    // inflate the threshold used to judge it.
                    var scale = RobustScale(rows, leave);
                    if (group.Rows.Any(i => isolatedOutlier(i, leave, scale))) flaggedList.Add(group.Ordinal);
                }
                flagged = flaggedList.ToArray();
                flaggedCount = flagged.Length;
                // Flagged ordinals are ascending because useful is walked in order. Two
                // consecutive ordinals point to a systematic misfit rather than isolated outliers.
                bool adjacent = flagged.Zip(flagged.Skip(1)).Any(p => p.Second == p.First + 1);
                // For example, with 10 useful groups, a MinimumDistinctB of 6 and a fraction of
                // 0.2, the budget is min(4, 2) = 2.
                int budget = Math.Min(useful.Length - policy.MinimumDistinctB, (int)Math.Floor(useful.Length * policy.MaxOutlierFraction));
                if (adjacent) status = "requires_review_adjacent_outliers_or_model_misfit";
                else if (flaggedCount > budget) status = "requires_review_outlier_budget";
                else if (acceptable(selected, useful, usefulRows)) { foreach (var row in usefulRows) used[row] = true; status = "accepted_all_eligible"; }
                else if (flaggedCount == 0) status = "requires_review_model_misfit";
                else
                {
                    ReferencePointFitStatistics? best = null; int[]? bestRows = null; int[]? bestMask = null; double bestResidual = double.PositiveInfinity;
                    // Removal sizes are tried from one upward, so a smaller acceptable removal
                    // always wins over a larger one with a lower residual.
                    for (int requiredCount = 1; requiredCount <= Math.Min(budget, flaggedCount); requiredCount++)
                    {
                        ct.ThrowIfCancellationRequested();
                        int[] mask = new int[requiredCount];
                        void Search(int start, int depth)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (!searchCompleted) return;
                            if (depth == mask.Length)
                            {
                                // The budget is tested before counting, so inspected never exceeds
                                // SearchBudget. Candidates rejected by the cheap span or
                                // transition tests still count.
                                if (inspected >= policy.SearchBudget) { searchCompleted = false; return; }
                                inspected++;
                                var selectedGroups = useful.Where(g => !mask.Contains(g.Ordinal)).ToArray();
                                if (selectedGroups.Length < policy.MinimumDistinctB || Span(selectedGroups) < Span(useful) * policy.MinimumBSpanFraction || TransitionCount(selectedGroups) < 3) return;
                                var rows = selectedGroups.SelectMany(g => g.Rows).ToArray();
                                var fit = Fit(rows);
                                if (!acceptable(fit, selectedGroups, rows)) return;
                                double residual = fit.RelativeResidual ?? double.PositiveInfinity;
                                // The 1e-14 margin makes near-ties keep the earlier combination in
                                // enumeration order.
                                if (best is null || residual < bestResidual - 1e-14) { best = fit; bestRows = rows; bestMask = mask.ToArray(); bestResidual = residual; }
                                return;
                            }
                            // The upper bound leaves enough flagged entries for the remaining
                            // depths. For example, flagged [1, 4, 7] with size 2 yields {1, 4},
                            // {1, 7} and {4, 7}.
                            for (int i = start; i <= flagged.Length - (mask.Length - depth); i++) { mask[depth] = flagged[i]; Search(i + 1, depth + 1); if (!searchCompleted) break; }
                        }
                        Search(0, 0);
                        // The search stops after the first size that produced any acceptable
                        // candidate, or as soon as the budget runs out.
                        if (!searchCompleted || best is not null) break;
                    }
                    if (!searchCompleted) status = "requires_review_search_budget";
                    else if (best is null) status = "requires_review_no_admissible_selection";
                    else
                    {
                        selected = best; foreach (var row in bestRows!) used[row] = true;
                        // These reasons survive the final pass because removed rows are not marked
                        // used.
                        foreach (var group in useful.Where(g => bestMask!.Contains(g.Ordinal))) foreach (var row in group.Rows) reasons[row] = "isolated-leave-one-group-out-outlier";
                        status = "accepted_bounded_outlier_selection";
                    }
                }
            }
        }
        bool accepted = status.StartsWith("accepted_", StringComparison.Ordinal);
        if (!accepted && !manual)
        {
            // A rejected automatic run still reports the whole eligible prefix as the proposed
            // rows. A manual run keeps the operator's choice as given.
            used = eligible.ToArray();
            if (selected is null && useful.Length >= MinimumTransitionGroups) selected = Fit(useful.SelectMany(g => g.Rows).ToArray());
        }
        // Unused rows keep their censoring or outlier reason, except eligible rows an operator
        // left out.
        for (int row = 0; row < reasons.Length; row++) if (used[row]) reasons[row] = accepted ? "used" : "eligible-requires-review";
            else if (manual && eligible[row]) reasons[row] = "manually-rejected";
        // The policy is copied so the evidence does not share the caller's instance. The input
        // hash uses the sorted order, so it does not depend on the caller's row order.
        return new() { Policy = policy with { }, Eligible = eligible, Used = used, Reasons = reasons, FullFit = full, SelectedFit = selected,
            EligibleRows = eligible.Count(v => v), EligibleDistinctB = useful.Length, SelectedRows = used.Count(v => v), SelectedDistinctB = groups.Count(g => used[g.Rows[0]]),
            EligibleBSpan = Span(useful), SelectedBSpan = Span(groups.Where(g => used[g.Rows[0]]).ToArray()), ExcludedRows = used.Count(v => !v),
            FlaggedGroups = flaggedCount, CandidateOutlierGroups = flagged, CandidatesInspected = inspected, LeaveOneGroupOutFits = leaveouts, SearchCompleted = searchCompleted,
            Accepted = accepted, ManualSelection = manual, Status = status, PolicySha256 = ScientificReliability.Hash(policy),
            InputSha256 = ScientificReliability.Hash(sorted.Select(i => new { experiment = experiments[i], bSi = bSi[i], intensity = intensity[i], sigma = sigmaProxy[i] }).ToArray()) };

        ReferencePointFitStatistics Fit(int[] rows)
        {
            ct.ThrowIfCancellationRequested();
            // Sorting makes rows[0] the smallest b, so the shifted coordinate starts at zero and
            // the first fitted value is the amplitude at the origin.
            rows = rows.OrderBy(i => bSi[i]).ThenBy(i => experiments[i]).ToArray();
            int distinct = rows.Select(i => bSi[i]).Distinct().Count();
            var stats = new ReferencePointFitStatistics { Rows = rows.Length, DistinctB = distinct };
#pragma warning disable CA1031
            if (rows.Length < 3 || distinct < 3) return stats with { Error = "fewer-than-three-distinct-b" };
            try
            {
                double origin = bSi[rows[0]];
                // Shifting to the smallest b and multiplying by 1e-9, with intensities divided by
                // the shared normalization, keeps the native fit's inputs near unit size.
                double[] bUm = rows.Select(i => (bSi[i] - origin) * 1e-9).ToArray();
                double[] scaled = rows.Select(i => intensity[i] / normalization).ToArray();
                var fit = NativeScience.Fit(bUm, scaled, true);
                ct.ThrowIfCancellationRequested();
                if (!double.IsFinite(fit.Decay + fit.DecaySE + fit.R2) || fit.Decay <= 0 || fit.DecaySE < 0 || fit.Prediction.Any(v => !double.IsFinite(v)) || fit.Prediction[0] <= 0) return stats with { Error = "nonfinite-or-nonpositive-fit" };
                // The prediction is evaluated at every row's b, not only the fitted rows, so
                // leave-out and acceptance checks can index it by any row.
                var prediction = bSi.Select(b => normalization * fit.Prediction[0] * Math.Exp(-fit.Decay * (b - origin) * 1e-9)).ToArray();
                if (prediction.Any(v => !double.IsFinite(v))) return stats with { Error = "nonfinite-original-coordinate-prediction" };
                // RelativeResidual is the root of the residual energy over the signal energy of
                // the fitted rows, both in normalized units.
                double scale = rows.Sum(i => Math.Pow(intensity[i] / normalization, 2));
                double residual = rows.Sum(i => Math.Pow((intensity[i] - prediction[i]) / normalization, 2));
                var a = fit.Prediction.ToArray();
                // The column d is the sensitivity of each fitted value to the decay rate. Together
                // with a it forms the two columns of the fit's design.
                var d = a.Select((v, i) => -fit.Decay * bUm[i] * v).ToArray();
                double normA = Math.Sqrt(a.Sum(v => v * v)), normD = Math.Sqrt(d.Sum(v => v * v));
                // A zero-norm column is treated as fully correlated, which drives the information
                // ratio to zero.
                double correlation = normA > 0 && normD > 0 ? a.Zip(d).Sum(p => p.First / normA * (p.Second / normD)) : 1;
                // Normalize the 2-vector to its larger singular value before squaring. This keeps tiny but finite
                // derivative/intercept norms strictly positive rather than underflowing to the classical singular case.
                double maxNorm = Math.Max(normA, normD);
                double relA = maxNorm > 0 ? normA / maxNorm : 0, relD = maxNorm > 0 ? normD / maxNorm : 0;
                double rootDenominator = relA * relA + relD * relD;
                // This equals 4·det/trace² of the 2×2 Gram matrix of a and d. It is 1 when the
                // columns are orthogonal with equal norms and 0 when they are collinear; for
                // example, relA = relD = 1 and correlation = 0 give 4/4 = 1.
                double infoRatio = rootDenominator > 0
                    ? Math.Clamp(4 * relA * relA * relD * relD * (1 - correlation * correlation) / (rootDenominator * rootDenominator), 0, 1)
                    : 0;
                return stats with { MeasuredD = fit.Decay, DStandardError = fit.DecaySE, R2 = fit.R2,
                    RelativeStandardError = fit.DecaySE / fit.Decay, RelativeResidual = Math.Sqrt(residual / Math.Max(scale, 1e-300)), InformationRatio = infoRatio, Prediction = prediction };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or ArithmeticException) { return stats with { Error = ex.Message }; }
#pragma warning restore CA1031
        }
        // For example, with an anchor of 100 a group at 50 counts, while groups at 96 or 5 do not.
        int TransitionCount(Group[] selectedGroups) => selectedGroups.Count(g => g.Signal > TransitionLow * anchor && g.Signal < TransitionHigh * anchor);
        bool acceptable(ReferencePointFitStatistics fit, Group[] selectedGroups, int[] rows)
        {
            // These screens repeat the identifiability and transition rules so that manual and
            // searched candidates face the same tests as the whole-prefix fit.
            if (!HasFiniteFit(fit) || selectedGroups.Length < policy.MinimumDistinctB || TransitionCount(selectedGroups) < 3 ||
                fit.R2 < policy.MinimumR2 || fit.RelativeStandardError > policy.MaximumRelativeSE || fit.InformationRatio < MinimumInformationRatio) return false;
            double scale = RobustScale(rows, fit);
            // Each row's tolerance uses the larger of its own noise proxy and the robust scale, so
            // rows with a zero proxy still get a finite band.
            if (rows.Any(i => Math.Abs(intensity[i] - fit.Prediction[i]) > MaximumResidualSigma * Math.Max(sigmaProxy[i], scale))) return false;
            int run = 0, sign = 0;
            foreach (var group in selectedGroups)
            {
                double residual = Median(group.Rows.Select(i => intensity[i] - fit.Prediction[i]));
                int current = Math.Abs(residual) > 2.5 * Math.Max(group.Sigma, scale) ? Math.Sign(residual) : 0;
                // Runs track consecutive groups whose median residual is significant with the same
                // sign. For example, +, +, + gives runs 1, 2, 3 and rejects, while +, 0, + resets
                // to 1.
                run = current == 0 ? 0 : current == sign ? run + 1 : 1;
                sign = current;
                if (run >= 3) return false;
            }
            return true;
        }
        double RobustScale(int[] rows, ReferencePointFitStatistics fit)
        {
            var residuals = rows.Select(i => intensity[i] - fit.Prediction[i]).ToArray();
            double center = Median(residuals);
            // 0.6744897501960817 is the standard normal 0.75 quantile, so MAD divided by it
            // estimates a standard deviation. The median noise proxy and a tiny multiple of the
            // normalization act as floors.
            return Math.Max(Median(rows.Select(i => sigmaProxy[i])), Math.Max(1e-12 * normalization, Median(residuals.Select(v => Math.Abs(v - center))) / 0.6744897501960817));
        }
        bool isolatedOutlier(int i, ReferencePointFitStatistics fit, double scale) => Math.Abs(intensity[i] - fit.Prediction[i]) > policy.OutlierSigma * Math.Max(sigmaProxy[i], scale);
    }

    /// <summary>
    /// Ordinal is the group's position in ascending b, Signal is its median intensity, and Sigma is
    /// the largest noise proxy among its replicates.
    /// </summary>
    private sealed record Group(int Ordinal, double B, int[] Rows, double Signal, double Sigma);
    /// <summary>
    /// Requires a positive decay, a nonnegative standard error, finite R2, relative SE, information
    /// ratio and residual, and a nonempty prediction.
    /// </summary>
    private static bool HasFiniteFit(ReferencePointFitStatistics fit) => fit is { Error: "", MeasuredD: > 0, DStandardError: >= 0, R2: { } r2, RelativeStandardError: { } relative, InformationRatio: { } info, RelativeResidual: { } residual } && double.IsFinite(r2) && double.IsFinite(relative) && double.IsFinite(info) && double.IsFinite(residual) && fit.Prediction.Length != 0;
    /// <summary>
    /// Fewer than two groups have no span.
    /// </summary>
    private static double Span(Group[] groups) => groups.Length < 2 ? 0 : groups.Max(g => g.B) - groups.Min(g => g.B);
    /// <summary>
    /// An empty input yields 0. For even counts each middle value is halved before adding, so
    /// values near double.MaxValue do not overflow.
    /// </summary>
    private static double Median(IEnumerable<double> values) { var ordered = values.Order().ToArray(); return ordered.Length == 0 ? 0 : ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : ordered[(ordered.Length / 2) - 1] / 2.0 + ordered[ordered.Length / 2] / 2.0; }
}
