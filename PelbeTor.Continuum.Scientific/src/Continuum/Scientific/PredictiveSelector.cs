/*
 * Fits one signal under a candidate method spec and returns the diffusion axis, amplitudes,
 * predicted signal and an edge flag in a Fitted record. For any method other than
 * single-grid-atom, the work goes to ScientificEngine with the plan's method and lambda replaced,
 * and the fit must converge. Single-grid-atom instead tries each axis cell as a single exponential
 * and keeps the best least-squares fit. PredictiveSelection holds a selection outcome, including
 * the candidates and each row's fold assignment.
 */
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Scientific;

public sealed record PredictiveSelection(
    string Protocol,
    string SourceHash,
    string PlanHash,
    string SelectedMethod,
    double? Lambda,
    double[] DiffusionAxis,
    double[] IntegratedAmplitudes,
    double[] Prediction,
    bool BoundaryReview,
    bool BaselineBoundaryReview,
    double? ProjectedGradientNorm,
    PredictiveCandidate[] Candidates,
    string Decision,
    int[] FoldByRow,
    string PreferredMethod,
    double? PreferredLambda
);

public static class PredictiveSelector
{
    public const string Protocol = "continuum-nnls-anchored-interior-cv3-v2";

    private static Fitted Solve(AnalysisRequest request, Spec spec, double[] axis, CancellationToken token)
    {
        if (spec.Method != "single-grid-atom")
        {
            // Lambda must be set here, because reading Value on a null nullable throws. Only the
            // first signal's result is used.
            var complete = ScientificEngine.Analyze(request with { Plan = request.Plan with { Method = spec.Method, Lambda = spec.Lambda!.Value } }, token);
            var result = complete.Signals[0];
            if (!result.Converged)
                throw new InvalidOperationException("Original KKT gate failed.");
            return new Fitted(complete.DiffusionAxis, result.IntegratedAmplitudes, result.Prediction, result.BoundaryReview, result.ProjectedGradientNorm);
        }

        var values = request.Data.Signals[0].Values;
        var bValues = request.Data.BValues;
        var scale = values.Max(Math.Abs);
        // Dividing by the largest magnitude keeps values within [-1, 1]. An all-zero signal stays
        // zero and yields zero amplitude.
        var y = values.Select(value => scale == 0 ? 0 : value / scale).ToArray();
        var first = bValues.Min();
        var bestError = double.PositiveInfinity;
        var bestCoefficient = 0d;
        var selected = 0;
        for (var cell = 0; cell < axis.Length; cell++)
        {
            token.ThrowIfCancellationRequested();
            // Decay is measured from the smallest b-value, so that point's weight is 1. For
            // example, b = {0, 1000} and D = 0.001 give weights {1, e^-1}.
            var weights = bValues.Select(value => Math.Exp(-(value - first) * axis[cell])).ToArray();
            // This is the closed-form least-squares scale for one basis vector, clamped at zero so
            // the amplitude is never negative.
            var coefficient = Math.Max(0, weights.Zip(y, (weight, value) => weight * value).Sum() / weights.Sum(weight => weight * weight));
            var error = weights.Zip(y, (weight, value) => Math.Pow(value - coefficient * weight, 2)).Sum();
            // The strict comparison keeps the earliest cell when errors are equal.
            if (error < bestError)
            {
                bestError = error;
                bestCoefficient = coefficient;
                selected = cell;
            }
        }
        var amplitudes = new double[axis.Length];
        var basis = Math.Exp(-first * axis[selected]);
        if (bestCoefficient > 0 && basis == 0)
            throw new ArithmeticException("Unrepresentable single-atom amplitude.");
        // Undoes the b-value shift and the normalization, so the prediction at b is
        // exp(-b·D)·amplitude in the original units.
        amplitudes[selected] = bestCoefficient == 0 ? 0 : scale * (bestCoefficient / basis);
        if (!double.IsFinite(amplitudes[selected]))
            throw new ArithmeticException("Nonfinite single-atom amplitude.");
        var prediction = bValues.Select(value => Math.Exp(-value * axis[selected]) * amplitudes[selected]).ToArray();
        // Edge is true when a positive atom sits on the first or last axis cell. No KKT norm is
        // reported.
        return new Fitted(axis, amplitudes, prediction, amplitudes[selected] > 0 && (selected == 0 || selected == axis.Length - 1), null);
    }

    private sealed record Spec(string Method, double? Lambda);

    private sealed record Fitted(double[] Axis, double[] Amplitude, double[] Prediction, bool Edge, double? Kkt);
}
