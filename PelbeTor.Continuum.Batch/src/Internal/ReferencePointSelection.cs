using PelbeTor.Core;

namespace PelbeTor.Continuum.Batch.Internal;

/// <summary>Operational, censored, group-respecting reference-point selection. Reported uncertainty is conditional on this data-dependent selection and is not a complete covariance model.</summary>
public static class ReferencePointSelection
{
    /// <summary>Scientific status statement for reference-point selection.</summary>
    public const string Notice = "Operational signed mono-exponential reference-point selection. The first failed distinct-b signal/SNR level censors that level and every later level; this is not a claim that those observations are erroneous. Replicates move together. Only independently leave-one-b-group-out flagged, isolated outliers may be removed, within the frozen count/span budget. Maximum retained count takes precedence over R2. Full and selected fits and every original observation must be retained. Selected-fit SE is conditional on this data-dependent selection and uses an operational spectral-noise proxy, not a covariance model or total uncertainty. Noise compatibility, chemical identity, absence of convection and experimental validation remain unknown. No historical calibration or result is changed by this assessment.";
    /// <summary>Minimum information ratio of an accepted fit. It is a deliberately conservative operational floor, not a physical Fisher-information threshold.</summary>
    public const double MinimumInformationRatio = 0.000001;
    /// <summary>Minimum number of selected groups whose signal lies within the transition range.</summary>
    public const int MinimumTransitionGroups = 3;
    private const double TransitionLow = 0.05, TransitionHigh = 0.95, MaximumResidualSigma = 4;
    private sealed record Group(int Ordinal, double B, int[] Rows, double Signal, double Sigma);
    /// <summary>
    /// A fit counts only with no error text, a positive MeasuredD, a non-negative SE, finite R2,
    /// relative SE, information ratio and residual, and at least one prediction. A null or NaN in
    /// any of these rejects it.
    /// </summary>
    private static bool HasFiniteFit(ReferencePointFitStatistics fit) => fit.Error.Length == 0
        && fit.MeasuredD is > 0
        && fit.DStandardError is >= 0
        && fit.R2 is var r && r.HasValue && double.IsFinite(r.Value)
        && fit.RelativeStandardError is var s && s.HasValue && double.IsFinite(s.Value)
        && fit.InformationRatio is var i && i.HasValue && double.IsFinite(i.Value)
        && fit.RelativeResidual is var rr && rr.HasValue && double.IsFinite(rr.Value)
        && fit.Prediction.Length > 0;
    /// <summary>
    /// Fewer than two groups give a span of 0. Otherwise it is the largest minus the smallest B, so
    /// {10, 40, 250} spans 240.
    /// </summary>
    private static double Span(Group[] groups) => groups.Length < 2 ? 0 : groups.Max(g => g.B) - groups.Min(g => g.B);
    /// <summary>
    /// Sorts a copy and returns 0 for no values, so an empty input cannot be told apart from a true
    /// median of 0. For an even count it averages the two middle values as a[k-1]/2 + a[k]/2 to
    /// avoid overflow near double.MaxValue; {1, 3, 8, 10} gives 3/2 + 8/2 = 5.5.
    /// </summary>
    private static double Median(IEnumerable<double> values) { var a = values.Order().ToArray(); return a.Length == 0 ? 0 : a.Length % 2 == 1 ? a[a.Length / 2] : a[a.Length / 2 - 1] / 2 + a[a.Length / 2] / 2; }
}
