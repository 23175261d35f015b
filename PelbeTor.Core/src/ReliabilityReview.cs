/*
 * Immutable records carrying reliability-review results: per-fold regularization choices,
 * per-trial stability outcomes grouped into stability summaries, and a top-level review tying
 * these to the input and method reviews.
 */
using System;

namespace PelbeTor.Core;

public sealed record ReservedRegularizationSelection(
    int Fold,
    double? Alpha,
    string Parameter,
    bool Converged,
    string Status);

public sealed record StabilityTrial(
    string Label,
    bool Converged,
    int? Components,
    int? Unresolved,
    double? MeanD,
    double? PeakD,
    string Status);

public sealed record StabilityReview(
    StabilityTrial[] Trials,
    double? SameCountFraction,
    double? MinimumMeanD,
    double? MaximumMeanD,
    string Conclusion,
    string Notice);

public sealed record MethodStabilityReview(
    string Method,
    string SettingsHash,
    StabilityReview Review);

public sealed record ReliabilityReview(
    string Protocol,
    string InputHash,
    WorkbenchSignal Input,
    MethodReview[] Methods,
    StabilityReview Stability,
    LogFitResult LinearAllPoints,
    string Notice)
{
    /// <summary>
    /// Set only via an object initializer; when omitted it is an empty array rather than null, so
    /// callers can iterate it without a null check.
    /// </summary>
    public MethodStabilityReview[] MethodStabilities { get; init; } =
        Array.Empty<MethodStabilityReview>();
}
