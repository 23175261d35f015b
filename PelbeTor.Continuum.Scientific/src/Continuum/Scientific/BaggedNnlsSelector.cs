/*
 * Builds a bagged non-negative estimate by refitting one signal once for each interior b-value
 * level left out, then averaging the resulting amplitude distributions. Subset keeps the first
 * signal and the chosen rows. Solve runs ScientificEngine.Analyze as a plain nnls fit and rejects
 * unconverged members. Bag drives the loop, then predicts and checks the grid boundary. Selection
 * packages a model fit and a control fit with scores and folds, stamped with the training hashes.
 */
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Scientific;

public static class BaggedNnlsSelector
{
    public const string Protocol = "continuum-nnls-interior-jackknife-cv3-v3";
    private const string Bagged = "bagged-nnls";

    private static AnalysisRequest Subset(AnalysisRequest original, IEnumerable<int> retained)
    {
        var rows = retained.ToArray();
        // Only the first signal survives, and any others are dropped; this is what lets Solve call
        // Single on the revision's results.
        var signal = original.Data.Signals[0];
        return original with
        {
            Data = original.Data with
            {
                BValues = rows.Select(index => original.Data.BValues[index]).ToArray(),
                Signals = [signal with { Values = rows.Select(index => signal.Values[index]).ToArray() }]
            }
        };
    }

    private sealed record FitState(
        double[] Axis,
        double[] Amplitude,
        double[] Prediction,
        bool Edge,
        double? Kkt);

    private static FitState Solve(AnalysisRequest request, CancellationToken token)
    {
        var revision = ScientificEngine.Analyze(request with
        {
            Plan = request.Plan with { Method = "nnls", Lambda = 0 },
        }, token);
        var result = revision.Signals.Single();
        if (!result.Converged) throw new InvalidOperationException("Member failed the original KKT gate.");
        return new FitState(
            revision.DiffusionAxis,
            result.IntegratedAmplitudes,
            result.Prediction,
            result.BoundaryReview,
            result.ProjectedGradientNorm);
    }

    private static FitState Bag(AnalysisRequest request, CancellationToken token)
    {
        var coordinates = request.Data.BValues;
        // Drops the smallest and largest distinct b-values so that only interior levels are left
        // out. With 23 distinct values this gives 21 members, each weighted 1/21. With two
        // distinct values the loop never runs, and with fewer the range throws.
        double[] levels = coordinates.Distinct().Order().ToArray()[1..^1];
        var average = new double[request.Plan.GridSize];
        var axis = Array.Empty<double>();
        foreach (var omitted in levels)
        {
            token.ThrowIfCancellationRequested();
            var member = Solve(Subset(request, Enumerable.Range(0, coordinates.Length)
                .Where(index => coordinates[index] != omitted)), token);
            axis = member.Axis;
            for (var index = 0; index < axis.Length; index++) average[index] += member.Amplitude[index] / levels.Length;
        }

        var prediction = coordinates.Select(value => Enumerable.Zip(axis, average,
            (diffusion, amplitude) => amplitude * Math.Exp(-diffusion * value)).Sum()).ToArray();
        if (average.Concat(prediction).Any(value => !double.IsFinite(value))) throw new ArithmeticException("Nonfinite ensemble.");
        var top = average.Max();
        // The boundary is flagged when either end of the grid holds at least 1% of the peak; for
        // example, a peak of 2.0 flags an end amplitude of 0.02 or more.
        var edge = top > 0 && (average[0] >= 0.01 * top || average[^1] >= 0.01 * top);
        return new FitState(axis, average, prediction, edge, null);
    }

    private static PredictiveSelection Selection(
        AnalysisRequest training,
        FitState model,
        bool applied,
        FitState control,
        PredictiveCandidate[] scores,
        string reason,
        int[] folds,
        bool preferred)
    {
        return new(
            Protocol,
            ScientificEngine.ComputeSourceHash(training.Data),
            ScientificEngine.ComputePlanHash(training.Plan),
            applied ? Bagged : "nnls",
            applied ? null : 0,
            model.Axis,
            model.Amplitude,
            model.Prediction,
            model.Edge,
            control.Edge,
            model.Kkt,
            scores,
            reason,
            folds,
            preferred ? Bagged : "nnls",
            preferred ? null : 0);
    }
}
