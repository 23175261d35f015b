/*
 * Holds the observations and raw window prepared for a manual reference review, and checks them
 * before use. Validate first runs the spec and policy checks, then one structural test on counts,
 * finiteness, normalization and window bounds. Only after that does it compare the stored digests
 * with ones recomputed from the current contents. Any failure throws InvalidDataException, so
 * stale or edited review data must be prepared again.
 */
using System.Security.Cryptography;

namespace PelbeTor.Core;

public sealed record ReferenceAttenuationReviewData
{
    public ReferenceExtractionSpec Spec { get; init; } = new();
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public int[] IndicesZeroBased { get; init; } = Array.Empty<int>();
    public double[] Ppm { get; init; } = Array.Empty<double>();
    public double[] Weights { get; init; } = Array.Empty<double>();
    public int[] Experiments { get; init; } = Array.Empty<int>();
    public double[] BSi { get; init; } = Array.Empty<double>();
    public double[] Signal { get; init; } = Array.Empty<double>();
    public double[] NormalizedSignal { get; init; } = Array.Empty<double>();
    public double[] RowSigmaProxy { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Divisor that maps Signal onto NormalizedSignal. Validate requires it to equal the largest
    /// absolute Signal value, so signals 2, -4 and 1 need a scale of 4.
    /// </summary>
    public double NormalizationScale { get; init; }
    public double SigmaProxy { get; init; }
    public ReferenceInputHash[] InputHashes { get; init; } = Array.Empty<ReferenceInputHash>();
    public string InputSetSha256 { get; init; } = "";
    public string FootprintSha256 { get; init; } = "";
    public string InputSha256 { get; init; } = "";

    public void Validate()
    {
        Spec.Validate();
        Policy.Validate();
        int n = Experiments.Length, m = IndicesZeroBased.Length;
        // The || chain short-circuits, so the length checks run before NormalizedSignal[i] is
        // indexed and before Signal.Max, which would throw on an empty array. The Spec must carry
        // no selection yet, and the weights must be uniform: with m = 4, each must be 0.25 within
        // 1e-14.
        if (Spec.ManualSelection is not null || Spec.PointSelection is not null || n < 6 || m < 2 ||
            Experiments.Any(v => v < 1) || Experiments.Distinct().Count() != n || BSi.Length != n || Signal.Length != n ||
            NormalizedSignal.Length != n || RowSigmaProxy.Length != n || Ppm.Length != m || Weights.Length != m ||
            IndicesZeroBased.Any(v => v < 0) || IndicesZeroBased.Distinct().Count() != m || BSi.Any(v => !double.IsFinite(v) || v < 0) ||
            BSi.Distinct().Count() < 6 || Signal.Concat(NormalizedSignal).Concat(RowSigmaProxy).Concat(Ppm).Concat(Weights).Any(v => !double.IsFinite(v)) ||
            RowSigmaProxy.Any(v => v < 0) || !double.IsFinite(NormalizationScale) || NormalizationScale <= 0 ||
            !double.IsFinite(SigmaProxy) || SigmaProxy < 0 ||
            Signal.Where((v, i) => Math.Abs(v / NormalizationScale - NormalizedSignal[i]) > 1e-12).Any() ||
            Math.Abs(Signal.Max(Math.Abs) / NormalizationScale - 1) > 1e-12 ||
            Ppm.Any(v => Math.Abs(v - Spec.CenterPpm) > Spec.HalfWidthPpm) || Weights.Any(v => Math.Abs(v - 1.0 / m) > 1e-14))
            throw new InvalidDataException("Manual reference review needs the complete finite signed observations and their unchanged raw window.");
        // Each digest is recomputed from the current fields, so any change to the inputs, the
        // window or this record after preparation is rejected.
        if (InputSetSha256 != SharedReferenceAttenuation.InputHash(InputHashes) ||
            FootprintSha256 != SharedReferenceAttenuation.FootprintHash(new ReferenceExtractionEvidence
            {
                Spec = Spec, IndicesZeroBased = IndicesZeroBased, Ppm = Ppm, Weights = Weights, Experiments = Experiments
            }) ||
            InputSha256 != ReferenceManualPointSelection.InputHash(this))
            throw new InvalidDataException("Manual reference review inputs or geometry changed; prepare and confirm the review again.");
    }
}
