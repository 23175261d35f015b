namespace PelbeTor.Core;

/// <summary>Settings for the explicit two-parameter luminal comparator.</summary>
public sealed record UfSeparableSettings(
    double MinimumD,
    double MaximumD,
    int DBins,
    double MinimumT2,
    double MaximumT2,
    int T2Bins,
    double Lambda,
    int MaximumIterations,
    double KktTolerance = 0.00001);
