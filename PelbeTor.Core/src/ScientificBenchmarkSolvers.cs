/*
 * Fits one benchmark method to a frozen measured forward operator using only the chosen training
 * rows. It returns fitted amplitudes, predictions for every row, hashes of the recipe and kernel,
 * timing and memory counters, and warnings. Evaluate checks the inputs and recipe, requires
 * training and reserved rows to come from disjoint sources, regrids the operator onto the recipe's
 * diffusion axis, and divides the responses by the training maximum. The "mono-profile" method
 * fits a single exponential atom through MonoProfile, while the other methods call
 * NativeInversion.Solve and have their returned training prediction checked against the operator's
 * own prediction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core;

// Executes one declared method on the enforced measured operator and reports
// its amplitudes, predictions, timing and memory use for comparison.
public static class ScientificBenchmarkSolvers
{
    /// <summary>
    /// Folded into the settings hash, so changing this string changes every SettingsHash.
    /// </summary>
    public const string Version = "benchmark-signed-measured-operator-v1";
    /// <summary>
    /// Only these names pass Evaluate. "mono-profile" is handled locally, and each of the others
    /// must equal recipe.InversionMethod.
    /// </summary>
    public static readonly string[] Methods = ["mono-profile", "train", "nnls", "tikhonov", "maxent"];
    /// <summary>
    /// D9 is exp of the winning log-D, the same unit the recipe axis uses before the 1e-9 factor.
    /// Prediction is in divided response units, and Evaluations counts grid points, two per
    /// golden-section iteration and the three final candidates.
    /// </summary>
    private sealed record MonoResult(double D9, double Amplitude, double[] Prediction, bool Boundary,
        bool Converged, int Iterations, int Evaluations);

    public static BenchmarkSolverResult Evaluate(ForwardObservationModel model,
        int[] trainingRows, double[] completeObserved, AnalysisSettings settings, string method,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(trainingRows);
        ArgumentNullException.ThrowIfNull(completeObserved);
        ArgumentNullException.ThrowIfNull(settings);
        ct.ThrowIfCancellationRequested();
        model.Validate();
        // Rejects an unknown method, a length mismatch, non-finite observations, fewer than 3
        // training rows, duplicate or out-of-range rows, more than 512 observations, and models
        // with response-dependent processing.
        if (!Methods.Contains(method) || completeObserved.Length != model.ObservationCount ||
            completeObserved.Any(v => !double.IsFinite(v)) || trainingRows.Length < 3 ||
            trainingRows.Distinct().Count() != trainingRows.Length ||
            trainingRows.Any(i => i < 0 || i >= model.ObservationCount) ||
            model.ObservationCount > 512 || model.HasResponseDependentProcessing)
            throw new ArgumentException("Benchmark requires an explicit unnormalized measured operator, finite signed observations, 3 or more unique training rows, at most 512 current rows, and a declared initial method.");
        // When the model carries its own observations, they must match the supplied ones element
        // for element.
        if (model.Observed is not null && !model.Observed.SequenceEqual(completeObserved))
            throw new ArgumentException("Benchmark observations do not match the frozen measured operator.");
        var source = model.Snapshot();
        var observed = completeObserved.ToArray();
        var rows = trainingRows.ToArray();
        var recipe = AnalysisRunner.Clone(settings);
        var requested = AnalysisRunner.Clone(recipe);
        // For mono-profile only the requested copy is forced to nnls/api/manual so that validation
        // passes, while the hash still uses the caller's recipe. Any other method must already
        // match the recipe, with "train" requiring the native engine and the rest requiring api.
        if (method == "mono-profile")
        {
            requested.InversionMethod = "nnls";
            requested.InversionEngine = "api";
            requested.AlphaMode = "manual";
        }
        else if (recipe.InversionMethod != method || recipe.InversionEngine !=
                 (method == "train" ? "native" : "api"))
            throw new ArgumentException("Benchmark method/engine must exactly match the frozen recipe; no fallback or silent algorithm substitution.");
        InversionSettings.Validate(requested);
        // The checks run on the requested copy after the mono-profile overrides, so mono-profile
        // always satisfies the manual alpha condition here.
        if (requested.InversionAxisMode != "diffusion" || requested.GridSize > 512 ||
            requested.AlphaMode != "manual")
            throw new ArgumentException("Benchmark uses a frozen manual recipe and measured D support with at most 512 bins; selection occurs outside this adapter.");
        var reservation = source.Reservation;
        // The comparison ignores order, so {4,1,2} matches a reservation of {1,2,4}.
        if (reservation is not null && !rows.Order().SequenceEqual(reservation.TrainIndices.Order()))
            throw new ArgumentException("Training rows differ from the pre-response-processing reservation.");
        // Reserved rows are every index not in training. With 6 observations and rows {0,3,5},
        // reserved is {1,2,4}.
        var reserved = Enumerable.Range(0, observed.Length).Except(rows).ToArray();
        // A random scalar partition is not sufficient: correlated complex
        // channels/raw copies of one manifest row must not span train and test.
        if (!source.IsSourceDisjointPartition(rows, reserved))
            throw new ArgumentException("Benchmark training and reserved rows share ORIGINAL acquisition sources.");
        // Hashes the unmodified recipe, not the mono-profile overrides.
        var h = ScientificReliability.Hash(new { Version, method, recipe });
        // The axis is in units of 1e-9 m^2/s and is converted to SI only for Regrid, while the
        // native solver receives it unconverted.
        var axis = InversionSettings.Axis(requested, 1d);  // measured D support [1e-9 m^2/s]
        source = source.Regrid(axis.Select(d => d * 1e-9).ToArray(), ct);
        // Hashed after regridding, so the hash reflects the operator the solvers actually use.
        var kernelHash = ScientificReliability.Hash(new {
            source.SourceBSi, source.RowOperator, source.MeasuredDSi, source.KernelRows });
        // Arithmetic conditioning only: the model never receives a witness scale.
        double trainingMaximum = rows.Max(i => Math.Abs(observed[i]));
        double divisor = trainingMaximum > 0 ? trainingMaximum : 1d;
        var warnings = new List<string> {
            "Unweighted signed least-squares methods: the declared heterogeneous/correlated covariance is NOT silently whitened into a new solver.",
            "Training max-absolute conditioning only; reserved responses never set a scale, support, penalty, mask, or model.",
            "TRAIn residual-based discrepancy estimate is numerical and is not independently measured noise.",
            "Cancellation is cooperative: vendor NNLS/Tikhonov are checked before/after their bounded synchronous call, not inside the vendor active-set loop."
        };
        if (source.Noise.Model == "unknown")
            warnings.Add("No adequate noise model: compatibility and uncertainty remain unknown.");
        else
            warnings.Add("Declared observation covariance is available for diagnostic/resampling use; fit degrees of freedom and statistical compatibility remain unknown.");
        // The memory baseline is taken before the timed region. PrivateMemorySize64 is read after
        // Refresh, because Process values are cached from the last refresh.
        using var process = Process.GetCurrentProcess();
        process.Refresh();
        long workingBefore = process.PrivateMemorySize64;
        long allocatedBefore = GC.GetTotalAllocatedBytes();
        var stopwatch = Stopwatch.StartNew();
        BenchmarkSolverResult result;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (method == "mono-profile")
            {
                // Builds a full-length vector with non-training entries set to zero. MonoProfile
                // reads only the training indices.
                var trainingSet = rows.ToHashSet();
                var mono = MonoProfile(source, rows,
                    observed.Select((v, i) => trainingSet.Contains(i) ? v / divisor : 0d).ToArray(),
                    requested, ct);
                // A zero amplitude yields empty weights and an empty D, so no atom is reported at
                // an unidentified D.
                var w = mono.Amplitude > 0 ? new[] { mono.Amplitude * divisor } : Array.Empty<double>();
                var monoD = w.Length == 0 ? Array.Empty<double>() : new[] { mono.D9 };
                // The mono prediction covers every operator row, reserved ones included, and is
                // scaled back to response units.
                var mp = mono.Prediction.Select(v => v * divisor).ToArray();
                if (w.Any(v => !double.IsFinite(v)) || mp.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException("Mono amplitude/prediction exceeds finite response units; no arbitrary finite replacement.");
                if (mono.Boundary) warnings.Add("Bounded mono optimum at support endpoint: this is censoring, not an identified external component.");
                if (w.Length == 0) warnings.Add("Null/nonpositive projected mono amplitude; D is not identified and no arbitrary point mass is created.");
                // RequiresReview is set by nonconvergence, an endpoint optimum, or a null
                // amplitude.
                result = new BenchmarkSolverResult {
                    Executed = true, Converged = mono.Converged,
                    Status = w.Length == 0 ? "mono-null-amplitude-D-unidentified" :
                        (mono.Converged ? "mono-profile-bounded-converged" : "mono-profile-maximum-iterations"),
                    MeasuredD9 = monoD, IntegratedWeights = w, PredictionsAll = mp,
                    Iterations = mono.Iterations, MonoFunctionEvaluations = mono.Evaluations,
                    Representation = "parametric-mono-response-atom; NOT a resolved distribution",
                    MonoAtSupportBoundary = mono.Boundary, RequiresReview = !mono.Converged || mono.Boundary || w.Length == 0
                };
            }
            else
            {
                // Only training rows are passed: their display b-values, converted to SI for the
                // second argument and raw for the later one, and their kernel rows.
                var trainingDisplay = rows.Select(i => source.BDisplaySi[i]).ToArray();
                var trainingOperators = rows.Select(i => source.KernelRows[i].ToArray()).ToArray();
                // Passes a batch holding one scaled response series, so exactly one fit is
                // expected back.
                var batch = NativeInversion.Solve(axis, trainingDisplay.Select(v => v * 1e-9).ToArray(),
                    [rows.Select(i => observed[i] / divisor).ToArray()], 1d, recipe,
                    ct, trainingDisplay, trainingOperators);
                ct.ThrowIfCancellationRequested();
                // Single throws unless exactly one fit is returned, and that throw becomes an
                // execution-failure result below.
                var fit = batch.Fits.Single();
                var weights = fit.Distribution.Select(v => v * divisor).ToArray();
                // The distribution must have one non-negative finite weight per axis bin and a
                // finite sum after rescaling.
                if (weights.Length != axis.Length || weights.Any(v => !double.IsFinite(v) || v < 0) ||
                    !double.IsFinite(weights.Sum()))
                    throw new InvalidDataException("Nonfinite or negative integrated solver response; no cleanup or substitute.");
                // Predicts all rows, reserved included, from the rescaled weights through the full
                // operator.
                var prediction = source.Predict(weights, ct);
                if (prediction.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException("Nonfinite measured-operator prediction.");
                // The returned training projection is recomputed through the
                // certified operator in its declared response units.  A solver
                // function that disagrees with the audited measured operator is
                // a failed execution, not a value silently copied from the run.
                if (fit.Prediction.Length != rows.Length || fit.Prediction.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException("Returned solver prediction is missing/nonfinite.");
                // The solver's prediction is in divided units, so the operator prediction is
                // divided before subtracting. Example: divisor 2, operator prediction 4, solver
                // prediction 2 gives a mismatch of 0.
                var mismatchPrediction = fit.Prediction.Select((v, i) => v - prediction[rows[i]] / divisor).ToArray();
                // An all-zero solver prediction is tested on its own, so any nonzero mismatch
                // against it fails regardless of the relative norm.
                if (mismatchPrediction.Any(v => !double.IsFinite(v)) ||
                    fit.Prediction.All(v => v == 0d) && mismatchPrediction.Any(v => v != 0d) ||
                    ScientificBenchmarkMetrics.RelativeNorm(mismatchPrediction, fit.Prediction) > 1e-8)
                    throw new InvalidDataException("Returned solver prediction disagrees with the full measured operator; not silently repaired by the adapter.");
                if (!fit.Converged)
                    warnings.Add("Numerical nonconvergence is retained with its actual amplitudes and predictions, not a promoted solution.");
                if (weights.Sum() == 0)
                    warnings.Add("Zero fitted amplitude: normalized shape, mean D and identifiability are unavailable.");
                // The noise estimate is scaled back to response units and reported only if finite.
                // A non-finite alpha is reported as null.
                result = new BenchmarkSolverResult {
                    Executed = true, Converged = fit.Converged, Status = fit.ExitReason,
                    MeasuredD9 = axis, IntegratedWeights = weights, PredictionsAll = prediction,
                    Iterations = fit.Iterations,
                    SelectedAlpha = double.IsFinite(fit.Alpha) ? fit.Alpha : null,
                    SolverEstimatedResidualNoise = double.IsFinite(fit.NoiseLevel * divisor) ? fit.NoiseLevel * divisor : null,
                    SolverDiagnostics = fit.ApiDiagnostics,
                    RequiresReview = !fit.Converged || weights.Sum() == 0
                };
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // Cancellation and out-of-memory skip this handler and propagate. Every other
            // exception becomes Executed = false with its type and message.
            warnings.Add("Execution failure retained; no successful result, fabricated weights, solver substitution, or automatic retry.");
            result = new BenchmarkSolverResult {
                Executed = false, Status = "execution-exception", ExceptionType = exception.GetType().FullName,
                Error = exception.Message
            };
        }
        // The timer stops before the process refresh, so the refresh itself is not timed.
        stopwatch.Stop();
        process.Refresh();
        // Checked after the run, so a cancellation during a run that produced a result, including
        // a failure result, still throws instead of returning.
        ct.ThrowIfCancellationRequested();
        // Adds the shared fields to either branch's result. Allocated bytes are clamped at zero,
        // and the peak working set is the process-wide peak, not a per-run figure.
        return result with {
            Method = method, SettingsHash = h, MeasuredKernelHash = kernelHash,
            TrainingScale = trainingMaximum, AmplitudeUnit = source.CoefficientUnit,
            TimeSeconds = stopwatch.Elapsed.TotalSeconds,
            ManagedAllocatedBytes = Math.Max(0L, GC.GetTotalAllocatedBytes() - allocatedBefore),
            PrivateBytesBefore = workingBefore,
            PrivateBytesAfter = process.PrivateMemorySize64,
            ProcessCumulativePeakWorkingSetBytes = process.PeakWorkingSet64,
            Warnings = warnings.ToArray()
        };
    }

    // One-dimensional profile for minimum measured residual over the exact
    // training rows. The grid is a deterministic localizer; golden-section
    // refinement uses the measured support span as its resolution bound.
    private static MonoResult MonoProfile(ForwardObservationModel model, int[] training,
        double[] response, AnalysisSettings recipe, CancellationToken ct)
    {
        // Works in log space. The recipe bounds are in 1e-9 m^2/s units, matching the 1e-9 factor
        // applied in Evaluate.
        var minimum = Math.Log(recipe.MinimumDiffusion);
        var maximum = Math.Log(recipe.MaximumDiffusion);
        // 65 log-spaced points spanning the bounds in 64 equal steps, endpoints included.
        var grid = Enumerable.Range(0, 65).Select(i => minimum + (maximum - minimum) * i / 64d).ToArray();
        (double Amplitude, double ResidualSs, double[] Kernel) Evaluate(double logD)
        {
            ct.ThrowIfCancellationRequested();
            double d = Math.Exp(logD) * 1e-9;
            // Builds a kernel value for every row: the weighted sum over that row's sources of
            // exp(-b*D).
            var kernel = model.RowOperator.Select(row => row.SourceIndices.Select((source, k) =>
                row.Weights[k] * Math.Exp(-model.SourceBSi[source] * d)).Sum()).ToArray();
            // Project the amplitude onto the measured row operator.  A
            // nonpositive projection gives zero amplitude and ``D`` remains
            // unidentified rather than becoming an arbitrary point mass.
            double denominator = training.Sum(i => kernel[i] * kernel[i]);
            // Least-squares amplitude: sum(k*r)/sum(k^2) over training rows, clamped at zero.
            // Example: k = 1, 0.5 and r = 2, 1 give (2 + 0.5)/1.25 = 2. A near-zero denominator
            // yields zero instead of dividing.
            double amplitude = denominator > 1e-290
                ? Math.Max(0, training.Sum(i => kernel[i] * response[i]) / denominator) : 0;
            // The residual sum of squares uses only training rows, so reserved responses never
            // steer D.
            double ss = training.Sum(i => Math.Pow(response[i] - amplitude * kernel[i], 2));
            return (amplitude, ss, kernel);
        }
        var evaluations = grid.Select(Evaluate).ToArray();
        // MinBy returns the first index on ties, favouring smaller D.
        int best = Enumerable.Range(0, grid.Length).MinBy(i => evaluations[i].ResidualSs);
        // Brackets the best grid point by its neighbours. At an edge, the bracket shrinks to one
        // grid step.
        var left = grid[Math.Max(0, best - 1)];
        var right = grid[Math.Min(64, best + 1)];
        int iteration = 0;
        // The floor of 1e-12 keeps the loop bounded by width when the recipe tolerance is zero or
        // tiny.
        double tolerance = Math.Max(recipe.InversionTolerance, 1e-12);
        while (iteration < recipe.MaxIterations &&
               right - left > tolerance * Math.Max(1.0, maximum - minimum))
        {
            ct.ThrowIfCancellationRequested();
            // Golden-section interior points at 0.382 and 0.618 of the bracket. For [0,1], a =
            // 0.382 and b = 0.618, and both are re-evaluated each iteration.
            double a = left + (1.0 - 0.618033988749894848) * (right - left);
            double b = right - (1.0 - 0.618033988749894848) * (right - left);
            // On a tie the left part [left, b] is kept.
            if (Evaluate(a).ResidualSs <= Evaluate(b).ResidualSs) right = b; else left = a;
            iteration++;
        }
        double center = (left + right) / 2.0;
        // The endpoints compete with the centre, so a better global edge wins even when the
        // bracket lay elsewhere.
        var candidates = new[] { center, minimum, maximum };
        var finalEvaluations = candidates.Select(Evaluate).ToArray();
        int winner = Enumerable.Range(0, candidates.Length).MinBy(i => finalEvaluations[i].ResidualSs);
        var state = finalEvaluations[winner];
        double d9 = Math.Exp(candidates[winner]);
        // Marks a boundary when an endpoint wins or the centre lies within tolerance of one. It is
        // reported only when the amplitude is positive.
        bool boundary = winner > 0 || Math.Abs(candidates[winner] - minimum) <= tolerance ||
                        Math.Abs(candidates[winner] - maximum) <= tolerance;
        // False when MaxIterations stopped the loop before the bracket reached the width
        // threshold.
        bool converged = right - left <= tolerance * Math.Max(1.0, maximum - minimum);
        // The evaluation count is 65 + 2 × iterations + 3. For example, 10 iterations give 88.
        return new MonoResult(d9, state.Amplitude, state.Kernel.Select(v => v * state.Amplitude).ToArray(),
            boundary && state.Amplitude > 0, converged, iteration, grid.Length + 2 * iteration + candidates.Length);
    }
}
