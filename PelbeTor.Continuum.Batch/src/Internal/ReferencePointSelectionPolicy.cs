/*
 * Holds the limits for accepting reference points, each defaulting to a bound that Validate
 * allows. Validate, not the init properties, enforces that a policy only tightens the versioned
 * limits.
 */
using System;
using System.Numerics;
namespace PelbeTor.Core;
/// <summary>Separately versioned, conservative reference acceptance policy.</summary>
public sealed record ReferencePointSelectionPolicy
{
    public const string CurrentVersion = "reference-points-balanced-v1";
    public string Version { get; init; } = CurrentVersion;
    public int MinimumDistinctB { get; init; } = 6;
    public double MaxOutlierFraction { get; init; } = .2; public double MinimumBSpanFraction { get; init; } = .8;
    public double SignalFloorFraction { get; init; } = .02; public double MinimumSignalToNoise { get; init; } = 8;
    public double OutlierSigma { get; init; } = 4; public double MinimumR2 { get; init; } = .98; public double MaximumRelativeSE { get; init; } = .2;
    public int SearchBudget { get; init; } = 2000;
    public void Validate()
    {
        // SignalFloorFraction, MinimumSignalToNoise and OutlierSigma must equal their defaults
        // exactly. The other limits may only move the strict way: MinimumR2 0.99 passes but 0.97
        // throws. Summing the doubles catches NaN or infinity in any of them.
        if (Version != CurrentVersion || MinimumDistinctB < 6 || MinimumDistinctB > 1000 || SearchBudget < 1 || SearchBudget > 2000 ||
            !double.IsFinite(MaxOutlierFraction + MinimumBSpanFraction + SignalFloorFraction + MinimumSignalToNoise + OutlierSigma + MinimumR2 + MaximumRelativeSE) ||
            MaxOutlierFraction is < 0 or > .2 || MinimumBSpanFraction is < .8 or > 1 || SignalFloorFraction != .02 || MinimumSignalToNoise != 8 || OutlierSigma != 4 || MinimumR2 is < .98 or > 1 || MaximumRelativeSE is <= 0 or > .2)
            throw new ArgumentException("Invalid reference-point policy: bounds cannot relax the versioned minimum count, support, SNR, R2, precision or outlier limits.");
    }
}
