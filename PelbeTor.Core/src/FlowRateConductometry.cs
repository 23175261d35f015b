namespace PelbeTor.Core;
/// A read-only profile row: the candidate D, its fitted objective/convergence, and whether
/// its implied D agrees with the protocol's D reference.
public sealed record FlowProfilePoint(double D, double Objective, bool Converged, bool Compatible);
/// Review of a flow-rate profile: fitted models and the preferred one,
/// with a sensitivity profile (NOT a confidence interval).
public sealed record FlowComplexReview(
    string Protocol, string State,
    ComplexFlowFit[] Models, string PreferredModel,
    FlowProfilePoint[] Profile,
    double? MinimumD, double? MaximumD,
    string[] Limitations, string NextAction)
{
    /// <summary>
    /// A null MinimumD or MaximumD formats as empty text, leaving "D compatible=.." with no bounds.
    /// Both print as multiples of 1e-9 m2/s. An empty Limitations array leaves the summary ending
    /// after "interval. ".
    /// </summary>
    public string Summary => $"Complex review: {State}; model={PreferredModel}; " +
        $"D compatible={MinimumD:G5}..{MaximumD:G5} (1e-9 m2/s); " +
        "profile is an operational sensitivity envelope, NOT a confidence interval. " +
        string.Join("; ", Limitations);
}
