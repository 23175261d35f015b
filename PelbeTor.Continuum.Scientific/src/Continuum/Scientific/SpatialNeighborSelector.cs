/*
 * Estimates a central signal's spectrum by blending its own nonnegative least-squares fit with a
 * fit of its neighbours. Nnls reruns ScientificEngine.Analyze on one signal with the method forced
 * to "nnls" and lambda zero, and throws if that fit did not converge. Shrink takes the centre's
 * model, fits the neighbour mean, scales it to the centre, averages the amplitudes and rebuilds
 * the predicted decay.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Continuum.Contracts;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Continuum.Scientific;

public static class SpatialNeighborSelector
{
    public const string Protocol = "continuum-spatial-neighbor-half-interior-cv3-v5";
    private const string Spatial = "spatial-neighbor-shrinkage";
    private sealed record Model(double[] Axis, double[] Amplitudes, double[] Prediction,
        bool Edge, double? Kkt);
    private static Model Nnls(AnalysisRequest request, SignalSeries signal, CancellationToken token)
    {
        var revision = ScientificEngine.Analyze(request with
        {
            Plan = request.Plan with { Method = "nnls", Lambda = 0 },
            Data = request.Data with { Signals = [signal] }
        }, token);
        var result = revision.Signals.Single();
        if (!result.Converged)
            throw new InvalidOperationException("NNLS failed original KKT gate.");
        return new Model(revision.DiffusionAxis, result.IntegratedAmplitudes,
            result.Prediction, result.BoundaryReview, result.ProjectedGradientNorm);
    }
    private static Model Shrink(AnalysisRequest request, Model centre,
        CancellationToken token)
    {
        var signals = request.Data.Signals;
        // Signals[0] is the centre; with two signals the neighbour is signals[1], otherwise the
        // mean of signals[1] and signals[2], and any later signals are ignored.
        var neighbor = signals.Length == 2 ? signals[1].Values : signals[1].Values
            .Zip(signals[2].Values, (left, right) => 0.5 * left + 0.5 * right).ToArray();
        var adjacent = Nnls(request, new SignalSeries
        {
            Id = "mean-neighbor", Values = neighbor
        }, token);
        var centralScale = signals[0].Values.Max(Math.Abs);
        var neighborScale = adjacent.Prediction.Max(Math.Abs);
        if (neighborScale == 0 || centralScale == 0)
            throw new InvalidOperationException("No informative neighbor alignment.");
        var unit = adjacent.Prediction.Select(value => value / neighborScale).ToArray();
        // Least-squares gain of the max-normalised centre data on the unit neighbour prediction,
        // sum(u·y/cs)/sum(u²); u=[1,0.5] and y/cs=[1,0.5] give 1.25/1.25=1.
        var coefficient = unit.Zip(signals[0].Values, (value, output) =>
            value * (output / centralScale)).Sum() / unit.Sum(value => value * value);
        if (coefficient <= 0 || !double.IsFinite(coefficient))
            throw new InvalidOperationException("No positive neighbor alignment.");
        // Half the centre amplitude plus half the neighbour amplitude rescaled by
        // coefficient·centralScale/neighborScale.
        var amplitudes = centre.Amplitudes.Zip(adjacent.Amplitudes, (local, near) =>
            0.5 * local + coefficient * 0.5 * (near / neighborScale) * centralScale)
            .ToArray();
        // Predicted decay at each b is the sum over the axis of exp(-b·D)·amplitude.
        var fit = request.Data.BValues.Select(b => centre.Axis.Zip(amplitudes,
            (diffusion, amount) => Math.Exp(-b * diffusion) * amount).Sum()).ToArray();
        if (amplitudes.Concat(fit).Any(value => !double.IsFinite(value)))
            throw new ArithmeticException("Nonfinite spatial estimate.");
        // Flags an edge when the first or last amplitude reaches 1% of the peak; Kkt stays null
        // because no optimiser produced this blend.
        var edge = amplitudes.Max() > 0 && (amplitudes[0] >= .01 * amplitudes.Max() ||
            amplitudes[^1] >= .01 * amplitudes.Max());
        return new Model(centre.Axis, amplitudes, fit, edge, null);
    }
}
