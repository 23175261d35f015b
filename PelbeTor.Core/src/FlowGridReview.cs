/*
 * Bundles one review outcome: a state, findings, counts, optional nullable measures, an axis,
 * bounds and limitations.
 */
namespace PelbeTor.Core;

/// <summary>
/// Record equality compares the array members by reference, so copies with equal contents are not
/// equal.
/// </summary>
public sealed record FlowGridReview(
    string State,
    string[] Findings,
    int Anchors,
    int UniqueB,
    int UniqueA,
    double? RankOneRelativeResidual,
    double? MaximumClosure,
    double? PolarityRmse,
    double? WaveformRmse,
    double[] Axis,
    FlowBound[] Bounds,
    string[] Limitations);
