/*
 * Re-checks a stored manual reference-point selection against its raw observations without
 * refitting or adding anything. Manual first matches hashes and array shapes, then rebuilds
 * replicate b groups and their eligibility through Geometry. It compares every stored count, span
 * and label to that rebuild, has Fit confirm the full and selected fit statistics, and ends with
 * AcceptedMask and the shared guard check on the selected rows. Every failed rule throws
 * InvalidDataException through Require, so a call that returns has passed all checks.
 */
namespace PelbeTor.Core;

/// <summary>
/// Independent coordinate-safe validation of archived reference-selection
/// labels.  It never adds evidence or recalculates persisted fit derivatives.
/// </summary>
public static class ArchivedReferenceValidation
{
    /// <summary>
    /// One replicate level: the rows sharing an exact b value. Ordinal is its position in ascending
    /// b, Signal is the median y of those rows, and Sigma is the largest row sigma.
    /// </summary>
    private sealed record Group(int Ordinal,double B,int[] Rows,double Signal,double Sigma);

    /// <summary>
    /// Returns 0 for an empty source. For an even count it halves each middle value before adding,
    /// so [1,3,5,7] gives 3/2+5/2=4.
    /// </summary>
    private static double Median(IEnumerable<double> source)
    {var a=source.Order().ToArray();return a.Length==0?0:a.Length%2==1?a[a.Length/2]:a[(a.Length/2)-1]/2+a[a.Length/2]/2;}
    /// <summary>
    /// Distance from the lowest to the highest b, which relies on groups being in ascending b
    /// order; fewer than two groups give 0.
    /// </summary>
    private static double Span(Group[] groups)=>groups.Length<2?0:groups[^1].B-groups[0].B;
    private static void Require(bool condition,string message)
    {if(!condition)throw new InvalidDataException("Archived reference: "+message);}

    private static (int[] Original,Group[] Groups,bool[] Eligible) Geometry(
        double[] b,double[] y,double[] sigma,int[] experiments,
        ReferencePointSelectionPolicy policy)
    {
        policy.Validate();
        int n=b.Length;
        // All arrays must match in length and be finite, b and sigma nonnegative, and experiment
        // IDs positive and unique, since the IDs break ties in the sort below.
        Require(n>0 && y.Length==n && sigma.Length==n && experiments.Length==n &&
            b.Concat(y).Concat(sigma).All(double.IsFinite) &&
            b.All(v=>v>=0) && sigma.All(v=>v>=0) && experiments.All(v=>v>0) &&
            experiments.Distinct().Count()==n,"invalid original signed arrays or experiment identities.");
        // Rows are ordered by b with ties broken by experiment ID, so this order is reproducible
        // and the stored selected-ID list can be compared against it.
        int[] order=Enumerable.Range(0,n).OrderBy(i=>b[i]).ThenBy(i=>experiments[i]).ToArray();
        // GroupBy keeps first-appearance order, so groups come out in ascending b and Ordinal
        // numbers them from 0.
        var groups=order.GroupBy(i=>b[i]).Select((g,i)=>new Group(i,g.Key,g.ToArray(),
                Median(g.Select(j=>y[j])),g.Max(j=>sigma[j]))).ToArray();
        bool[] eligible=new bool[n];
        bool noUsefulLevels=false;
        // The lowest-b group supplies the reference signal; the n>0 check above guarantees that it
        // exists.
        double anchor=groups[0].Signal;
        foreach(var group in groups)
        {
            // The flag latches. Once a group is nonpositive, at or below the floor fraction of the
            // anchor, or at or below the SNR limit, it and every higher-b group become ineligible.
            // With anchor 1.0, floor 0.05 and later signals 0.6, 0.02, 0.3, the 0.3 group is
            // excluded too.
            if(anchor<=0||group.Signal<=0||group.Signal<=policy.SignalFloorFraction*anchor||
               group.Signal<=policy.MinimumSignalToNoise*group.Sigma) noUsefulLevels=true;
            foreach(int i in group.Rows) eligible[i]=!noUsefulLevels;
        }
        return (order,groups,eligible);
    }

    private static void Fit(ReferencePointFitStatistics fit,int[] rows,double[] b,double[] y)
    {
        Require(fit!=null,"stored fit metadata absent.");
        // The mask must agree with the fit on both row count and number of distinct b values.
        Require(fit.Rows==rows.Length && fit.DistinctB==rows.Select(i=>b[i]).Distinct().Count(),
            "fit row count differs from its mask.");
        if(fit.Error.Length>0)
        {
            // A failed fit must carry no prediction and must leave every numeric statistic null.
            Require(fit.Prediction.Length==0 && new double?[]
                {fit.MeasuredD,fit.DStandardError,fit.R2,fit.RelativeStandardError,
                    fit.RelativeResidual,fit.InformationRatio}.All(v=>!v.HasValue),
                "failed fit contains invented numeric statistics.");
            return;
        }
        Require(fit.MeasuredD is > 0 && fit.DStandardError is >= 0 && fit.R2 is { } &&
            fit.RelativeStandardError is { } && fit.RelativeResidual is { } &&
            fit.InformationRatio is { } && new double?[]
                {fit.MeasuredD,fit.DStandardError,fit.R2,fit.RelativeStandardError,
                    fit.RelativeResidual,fit.InformationRatio}.All(v=>double.IsFinite(v!.Value)),
            "nonfinite fit statistics.");
        // Recomputes the residual and information figures from the stored prediction over these
        // rows. y is scaled by its largest magnitude, floored at 1e-300 so an all-zero signal does
        // not give a zero scale.
        var check=ArchivedFitIntegrity.Check(b,y,fit.Prediction,rows,fit.MeasuredD!.Value,
            fit.DStandardError!.Value,fit.R2!.Value,rows.Min(i=>b[i]),
            Math.Max(y.Max(Math.Abs),1e-300));
        // The stored relative SE must equal SE divided by D, and the stored residual and
        // information figures must match the recomputation, each within the given tolerances.
        Require(ArchivedFitIntegrity.Near(fit.RelativeStandardError!.Value,
            fit.DStandardError.Value/fit.MeasuredD.Value,1e-12,1e-10) &&
            ArchivedFitIntegrity.Near(fit.RelativeResidual!.Value,check.RelativeResidual,1e-12,1e-8) &&
            ArchivedFitIntegrity.Near(fit.InformationRatio!.Value,check.InformationRatio,1e-12,1e-8),
            "derived fit statistics changed.");
    }

    private static void AcceptedMask(
        ReferencePointSelectionPolicy policy,Group[] groups,
        bool[] eligible,bool[] used,ReferencePointFitStatistics fit,
        double[] y,double[] sigma)
    {
        // Each replicate group must be wholly selected or wholly dropped. That rule is what lets
        // the checks below read a group's state from its first row.
        Require(groups.All(g=>Enumerable.Distinct(g.Rows.Select(i=>used[i])).Count()==1),
            "a replicate b group was only partly selected.");
        var eligibleGroups=groups.Where(g=>eligible[g.Rows[0]]).ToArray();
        var selectedGroups=groups.Where(g=>used[g.Rows[0]]).ToArray();
        Require(selectedGroups.Length>=policy.MinimumDistinctB &&
            selectedGroups.All(g=>eligible[g.Rows[0]]) &&
            sigma.Any(v=>v>0),
            "accepted mask violates useful-level/noise guards.");
        // At most floor(eligible × MaxOutlierFraction) eligible groups may be left out, so 10
        // eligible groups with 0.2 allow 2. The selected b span must also cover at least
        // MinimumBSpanFraction of the eligible span.
        Require(eligibleGroups.Length-selectedGroups.Length<=
                Math.Floor(eligibleGroups.Length*policy.MaxOutlierFraction) &&
            Span(selectedGroups)>=Span(eligibleGroups)*policy.MinimumBSpanFraction,
            "accepted mask violates count/span budgets.");
        double anchor=groups[0].Signal;
        // At least three selected levels must lie strictly between 5% and 95% of the lowest-b
        // signal.
        Require(selectedGroups.Count(g=>g.Signal>0.05*anchor && g.Signal<0.95*anchor)>=3,
            "accepted mask lacks transition levels.");
        Require(fit is { Error.Length:0 } && fit.MeasuredD is > 0 && fit.R2 is { } &&
            fit.RelativeStandardError is { } && fit.InformationRatio is { } &&
            fit.R2>=policy.MinimumR2 && fit.RelativeStandardError<=policy.MaximumRelativeSE &&
            fit.InformationRatio>=1e-6,
            "accepted fit violates unchanged R², precision or information guards.");
        int[] selectedRows=selectedGroups.SelectMany(g=>g.Rows).ToArray();
        // Prediction is indexed by original row, so it must span all rows and not just the
        // selected ones.
        double[] residual=selectedRows.Select(i=>y[i]-fit.Prediction[i]).ToArray();
        double center=Median(residual);
        // The robust scale is the largest of three values: the median row sigma, a tiny floor
        // relative to the largest |y|, and the median absolute deviation of the residuals divided
        // by 0.6745 to put it on a standard-deviation scale.
        double scale=Math.Max(Median(selectedRows.Select(i=>sigma[i])),Math.Max(
            1e-12*Math.Max(y.Max(Math.Abs),1e-300),
            Median(residual.Select(v=>Math.Abs(v-center)))/.67448975019608171));
        // Every selected row must sit within four times the larger of its own sigma and the robust
        // scale.
        Require(selectedRows.All(i=>Math.Abs(y[i]-fit.Prediction[i])<=4*Math.Max(sigma[i],scale)),
            "accepted fit exceeds the unchanged maximum residual guard.");
        int run=0,previous=0;
        foreach(var group in selectedGroups)
        {
            double value=Median(group.Rows.Select(i=>y[i]-fit.Prediction[i]));
            // A group's median residual counts as signed only when it exceeds 2.5 times the larger
            // of its sigma and the scale; smaller residuals reset the run.
            int sign=Math.Abs(value)>2.5*Math.Max(group.Sigma,scale)?Math.Sign(value):0;
            // Counts consecutive groups with the same nonzero sign in ascending b. The signs +,+,+
            // reach 3 and fail, while +,0,+ never exceed 1.
            run=sign!=0?sign==previous?run+1:1:0;
            previous=sign;
            Require(run<3,"accepted fit has structured adjacent residuals.");
        }
    }

    /// <summary>
    /// Revalidates one explicit retained-row mask.  Acceptance uses the
    /// selected subset fit's own residuals; all original rows, the complete
    /// fit and rejection diagnostics remain available.
    /// </summary>
    public static void Manual(ReferenceManualSelectionDecision decision,
        ReferenceAttenuationReviewData data)
    {
        decision.Validate();
        data.Validate();
        var e=decision.Evidence;
        // Eligibility and groups are rebuilt from the raw arrays with the decision's own policy
        // rather than taken from the stored evidence.
        var (order,groups,eligible)=Geometry(data.BSi,data.NormalizedSignal,
            data.RowSigmaProxy,data.Experiments,e.Policy);
        int n=data.BSi.Length;
        Require(decision.InputSha256==data.InputSha256 &&
            decision.InputSetSha256==data.InputSetSha256 &&
            decision.BaseFootprintSha256==data.FootprintSha256,
            "manual decision belongs to other raw inputs or geometry.");
        // Stored eligibility must equal the rebuilt one. The selected IDs must list the used rows'
        // experiments in the sorted b-then-ID order.
        Require(e.Used.Length==n && e.Eligible.Length==n && e.Reasons.Length==n &&
            e.FullResidual.Length==n && e.SelectedResidual.Length==n &&
            e.Eligible.SequenceEqual(eligible) &&
            e.SelectedExperimentIds.SequenceEqual(order
                .Where(i=>e.Used[i]).Select(i=>data.Experiments[i])),
            "manual mask, observations or selected IDs changed.");
        var eligibleGroups=groups.Where(g=>eligible[g.Rows[0]]).ToArray();
        // Only fully used groups count here; a partly used group is rejected later by
        // AcceptedMask.
        var selectedGroups=groups.Where(g=>g.Rows.All(i=>e.Used[i])).ToArray();
        double eligibleSpan=Span(eligibleGroups),
            selectedSpan=Span(selectedGroups.Where(g=>eligible[g.Rows[0]]).ToArray());
        // Counts, spans and coverage are compared with exact equality, so stored values must be
        // bit-identical to this recomputation. Coverage is 0 when the eligible span is 0, and the
        // notice text must match word for word.
        Require(e.EligibleRows==eligible.Count(v=>v) &&
            e.EligibleDistinctB==eligibleGroups.Length &&
            e.SelectedRows==e.Used.Count(v=>v) &&
            e.SelectedDistinctB==selectedGroups.Length &&
            e.EligibleBSpan==eligibleSpan && e.SelectedBSpan==selectedSpan &&
            e.CoverageFraction==(eligibleSpan>0?selectedSpan/eligibleSpan:0) &&
            e.Accepted && e.Status=="accepted_manual_mask" &&
            e.GuardReasons.Length==0 && e.NoiseCompatibility=="unknown" &&
            e.Notice=="Explicit manual mask of the original signed raw-window observations. No automatic R2-maximizing subset search. Full and selected fits and every original observation are retained; replicate b groups move together. Acceptance requires at least six useful distinct b levels, unchanged positive-signal/SNR/floor, count, coverage, transition, information, R2, precision and residual controls. A rejected mask is diagnostic only and cannot supply a calibration factor. Confirmation is local to the exact input hashes and is separate from chemical identity/Rh review. Selected-fit SE is conditional, not full-procedure uncertainty; noise compatibility and experimental validation remain unknown.",
            "manual count/span/status or guard metadata changed.");
        Fit(e.FullFit,order,data.BSi,data.NormalizedSignal);
        Fit(e.SelectedFit,order.Where(i=>e.Used[i]).ToArray(),data.BSi,data.NormalizedSignal);
        // Full residuals are null only when the full fit failed. Selected residuals are checked
        // for every row, so the selected prediction must cover unselected rows as well.
        for(int i=0;i<n;i++) Require((e.FullFit.Prediction.Length==0 ? e.FullResidual[i]==null :
                e.FullResidual[i]==data.NormalizedSignal[i]-e.FullFit.Prediction[i]) &&
            e.SelectedResidual[i]==data.NormalizedSignal[i]-e.SelectedFit.Prediction[i],
            "manual retained residuals changed.");
        AcceptedMask(e.Policy,groups,eligible,e.Used,e.SelectedFit,data.NormalizedSignal,
            data.RowSigmaProxy);
        // Runs last because the non-null reads of the selected fit depend on Fit and AcceptedMask
        // having already required these statistics.
        SharedReferenceAttenuation.CheckGuards(
            order.Where(i=>e.Used[i]).Select(i=>data.NormalizedSignal[i]).ToArray(),
            data.SigmaProxy,e.SelectedFit.MeasuredD!.Value,
            e.SelectedFit.DStandardError!.Value,e.SelectedFit.R2!.Value);
    }
}
