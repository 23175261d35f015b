/*
 * Re-derives each saved benchmark trial from the frozen plan and rejects any payload whose
 * evidence, solver output, scores or coverage interval differ from what this code recomputes.
 * Verify regenerates the phase's fixtures and a recipe table. For each trial it then checks the
 * case hash, the solver state and units, the measured kernel hash, the predictions and the
 * corrected-axis metrics, and finally calls VerifyCoverage. VerifyCoverage replays the seeded
 * noise draws, gathers converged refit means and recomputes the percentile bounds. Each failed
 * check throws InvalidDataException; nothing is repaired or skipped.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PelbeTor.Core;

public static class ScientificBenchmarkEvidence
{
    /// <summary>
    /// Returns normally only when every trial passes; the first failing trial aborts the whole
    /// result, and cancellation is polled per trial and per refit.
    /// </summary>
    public static void Verify(BenchmarkPhaseResult result, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The plan is validated before its fingerprint is compared with PlanHash and before
        // fixtures are regenerated from it.
        result.Plan.Validate(); ct.ThrowIfCancellationRequested();
        // Nulls are rejected here so the loop below can dereference Case, Solver and Metrics
        // freely, and the 20000-trial cap bounds the work.
        if (result.Phase is not ("development" or "selection" or "test") || result.PlanHash != result.Plan.Fingerprint ||
            result.Trials is null || result.Trials.Length > 20000 ||
            result.Trials.Any(t => t is null || t.Case is null || t.Solver is null || t.Metrics is null))
            throw new InvalidDataException("Benchmark trial/evidence payload is missing or outside the resource bound.");
        // Fixtures are rebuilt from the plan rather than read from the payload; ToDictionary
        // throws on a duplicate evidence Id.
        var fixtures = ScientificBenchmark.Fixtures(result.Plan, result.Phase, ct).ToDictionary(f => f.Evidence.Id, StringComparer.Ordinal);
        var recipes = result.Plan.Recipes.ToDictionary(r => r.Id, StringComparer.Ordinal);
        // The combined axis correction, applied exactly once to solver and truth D values before
        // scoring; for example 1.02 * 0.98 gives 0.9996.
        double factor = result.Plan.ReferenceFactor * result.Plan.TemperatureFactor;
        foreach (var trial in result.Trials)
        {
            ct.ThrowIfCancellationRequested();
            // Matching by Id alone is not enough: the saved case must hash identically to the
            // regenerated evidence.
            if (!fixtures.TryGetValue(trial.Case.Id, out var fixture) || !recipes.TryGetValue(trial.RecipeId, out var recipe) ||
                ScientificReliability.Hash(fixture.Evidence) != ScientificReliability.Hash(trial.Case))
                throw new InvalidDataException("Benchmark case evidence differs from the frozen generator, preparation, partition, observations, truth, or noise.");
            // Tagged with a fixed schema string; the same hash is passed on to VerifyCoverage and
            // required of every refit.
            var solver = trial.Solver; string settingsHash = ScientificReliability.Hash(new
            { schema = "benchmark-signed-measured-operator-v1", method = recipe.Method, settings = recipe.Settings });
            if (solver.Schema != "pelbetor.benchmark-solver.v1" || solver.Method != recipe.Method || solver.SettingsHash != settingsHash ||
                solver.ExperimentalValidation || solver.Identifiability != "not-established" ||
                solver.NoiseCompatibility != new BenchmarkSolverResult().NoiseCompatibility ||
                solver.DUnit != "1e-9 m2/s measured" || solver.AmplitudeUnit != fixture.Model.CoefficientUnit ||
                solver.MeasuredD9 is null || solver.IntegratedWeights is null || solver.PredictionsAll is null ||
                solver.MeasuredD9.Length != solver.IntegratedWeights.Length || solver.MeasuredD9.Length > 512 ||
                solver.PredictionsAll.Length > 512 || solver.MeasuredD9.Any(d => !double.IsFinite(d) || d <= 0) ||
                solver.IntegratedWeights.Any(w => !double.IsFinite(w) || w < 0) || solver.PredictionsAll.Any(v => !double.IsFinite(v)) ||
                !double.IsFinite(solver.IntegratedWeights.Sum()) ||
                solver.Iterations < 0 || solver.ManagedAllocatedBytes < 0 || solver.PrivateBytesBefore < 0 || solver.PrivateBytesAfter < 0 ||
                solver.ProcessCumulativePeakWorkingSetBytes < 0 || !double.IsFinite(solver.TimeSeconds) || solver.TimeSeconds < 0 ||
                solver.SelectedAlpha is { } aValue && (!double.IsFinite(aValue) || aValue < 0) ||
                solver.SolverEstimatedResidualNoise is { } noiseValue && (!double.IsFinite(noiseValue) || noiseValue < 0) ||
                solver.MonoFunctionEvaluations is { } fallbackEvals && fallbackEvals < 0 ||
                solver.Warnings is null || solver.Warnings.Length > 128 ||
                solver.Warnings.Any(w => w is null || w.Length > 20000) || string.IsNullOrWhiteSpace(solver.Status))
                throw new InvalidDataException("Benchmark solver method/settings, units, numerical states, resources, or scientific claim are inconsistent.");
            // Largest absolute observed value over the training rows, compared exactly; for
            // training values -4 and 2.5 the scale is 4, and an empty TrainingRows makes Max
            // throw.
            double noiseScale = trial.Case.TrainingRows.Select(i => Math.Abs(fixture.Observed[i])).Max();
            if (solver.TrainingScale != noiseScale)
                throw new InvalidDataException("Benchmark conditioning scale differs from training-only signed observations.");
            var kernelRecipe = AnalysisRunner.Clone(recipe.Settings);
            // A mono-profile recipe takes its grid from settings forced to manual nnls via the api
            // engine, so its kernel hash is bound to that grid.
            if (recipe.Method == "mono-profile") { kernelRecipe.InversionMethod = "nnls"; kernelRecipe.InversionEngine = "api"; kernelRecipe.AlphaMode = "manual"; }
            var grid = InversionSettings.Axis(kernelRecipe, 1);
            // The grid is in 1e-9 m2/s units, so it is multiplied by 1e-9 to reach SI before
            // regridding.
            var measuredModel = fixture.Model.Regrid(grid.Select(d => d * 1e-9).ToArray(), ct);
            var measuredHash = ScientificReliability.Hash(new { measuredModel.SourceBSi, rows = measuredModel.RowOperator, measuredModel.MeasuredDSi, kernel = measuredModel.KernelRows });
            if (solver.MeasuredKernelHash != measuredHash)
                throw new InvalidDataException("Benchmark kernel binding differs from the exact measured A*exp(-bD) rows and frozen grid.");
            // An unexecuted solver must look exactly like a typed failure: null convergence, empty
            // arrays, the fixed status, a nonblank exception type and error, and RequiresReview
            // set.
            if (!solver.Executed && (solver.Converged is not null || solver.MeasuredD9.Length != 0 || solver.IntegratedWeights.Length != 0 ||
                solver.PredictionsAll.Length != 0 || solver.Status != "execution-exception" || string.IsNullOrWhiteSpace(solver.ExceptionType) ||
                string.IsNullOrWhiteSpace(solver.Error) || !solver.RequiresReview))
                throw new InvalidDataException("A failed execution must retain its typed failure and unknown convergence, not invented successful arrays.");
            if (solver.Executed)
            {
                // Unless the fit converged with a nonzero weight sum and not at the mono support
                // boundary, RequiresReview must be set; predictions need one value per observed
                // row.
                if (solver.Converged is null || solver.ExceptionType is not null || solver.Error is not null ||
                    solver.PredictionsAll.Length != fixture.Observed.Length ||
                    (!(solver.Converged == true && solver.IntegratedWeights.Sum() != 0 && !solver.MonoAtSupportBoundary) && !solver.RequiresReview))
                    throw new InvalidDataException("Executed, converged, null and review-required states are not interchangeable.");
                // Mono fits allow one atom within the bounds widened by 1e-12 relative, or none
                // with the unidentified status; every other method must reproduce the frozen grid
                // point by point within 1e-12 relative.
                if (recipe.Method == "mono-profile")
                {
                    if (solver.MeasuredD9.Length > 1 || solver.MeasuredD9.Any(d => d < kernelRecipe.MinimumDiffusion * 0.999999999999 || d > kernelRecipe.MaximumDiffusion * 1.000000000001) ||
                        (solver.MeasuredD9.Length == 0 && solver.Status != "mono-null-amplitude-D-unidentified") ||
                        (solver.MeasuredD9.Length == 1 && solver.IntegratedWeights[0] <= 0) ||
                        solver.SelectedAlpha is not null || solver.Representation != "parametric-mono-response-atom; NOT a resolved distribution")
                        throw new InvalidDataException("A bounded mono model is one atom or an unidentified null model, not a recovered distribution.");
                }
                else if (solver.MeasuredD9.Length != grid.Length || solver.MeasuredD9.Where((d, i) => !RelativeClose(d, grid[i], 1e-12)).Any() ||
                    solver.MonoAtSupportBoundary || solver.MonoFunctionEvaluations is not null || solver.Representation != "integrated-response-per-atom")
                    throw new InvalidDataException("Benchmark ILT axis/orientation must equal the frozen measured grid, before any output correction.");
                // Nullable equality, so a saved alpha where null is expected, or the reverse,
                // fails too.
                if (solver.SelectedAlpha != recipe.Method switch
                {
                    "mono-profile" or "nnls" => (double?)null,
                    "train" => recipe.Settings.TrainTerminationFactor,
                    _ => recipe.Settings.RegularizationAlpha
                })
                    throw new InvalidDataException("Saved solver penalty/stopping multiplier differs from the frozen manual recipe.");
                // Predictions are recomputed on the solver's own D values and weights; zero atoms
                // means an all-zero prediction, and length was already checked above so Zip
                // compares every row.
                var predictionGrid = solver.MeasuredD9.Length == 0 ? new double[fixture.Observed.Length] :
                    fixture.Model.Regrid(solver.MeasuredD9.Select(d => d * 1e-9).ToArray(), ct).Predict(solver.IntegratedWeights, ct);
                if (!predictionGrid.Zip(solver.PredictionsAll).All(p => RelativeClose(p.First, p.Second, 1e-10)))
                    throw new InvalidDataException("Saved benchmark prediction differs from measured coordinates and integrated amplitudes; no reconstruction is silently accepted.");
            }
            // Scoring uses corrected coordinates: solver D, truth D, windows and modes are all
            // scaled by factor, while weights and observations are not.
            var scored = solver with { MeasuredD9 = solver.MeasuredD9.Select(d => d * factor).ToArray() };
            double[] truthD9 = fixture.TruthD9.Select(d => d * factor).ToArray();
            double[] truthWeights = fixture.TruthIntegratedWeights;
            double[] prepared = fixture.Observed;
            // epsilon and upper scale with the axis; with factor 0.9996 they become 0.04998 and
            // 2.9988.
            var reservedRows = fixture.Evidence.ReservedRows; double epsilon = .05 * factor; double upper = 3 * factor;
            var windows = fixture.ScoringOnlyWindows.Select(w => w with
            {
                MinimumD9 = w.MinimumD9 * factor,
                MaximumD9 = w.MaximumD9 * factor
            }).ToArray();
            // Stays null when the fixture defines no scoring modes.
            double[]? modes = fixture.ScoringOnlyModesD9?.Select(d => d * factor).ToArray();
            // The metrics are recomputed and relabelled with the correction note, then compared by
            // hash so any differing field fails.
            var expected = ScientificBenchmarkMetrics.Score(scored, truthD9, truthWeights, prepared, reservedRows, epsilon, upper, windows, modes, .15, ct) with
            { Coordinate = result.Plan.WassersteinCoordinate + "; corrected axis fTTMS*fT applied once" };
            if (ScientificReliability.Hash(expected) != ScientificReliability.Hash(trial.Metrics))
                throw new InvalidDataException("Saved benchmark scoring differs from frozen truth, windows, method output, reserved rows, or once-only full-axis corrections.");
            // Runs only after the nominal fit has passed every check above.
            VerifyCoverage(result, trial, fixture, recipe, settingsHash, factor, ct);
        }
    }

    /// <summary>
    /// Checks the optional parametric coverage interval for one trial by replaying its resampled
    /// refits.
    /// </summary>
    static void VerifyCoverage(BenchmarkPhaseResult phase, BenchmarkTrial trial, BenchmarkCaseFixture fixture,
        BenchmarkRecipe recipe, string settingsHash, double factor, CancellationToken ct)
    {
        // Coverage is demanded only for replicate 0 of a listed scenario in the test phase with
        // refits configured; anywhere else it must be absent.
        bool required = phase.Phase == "test" && trial.Case.Replicate == 0 && phase.Plan.CoverageRefits > 0 &&
            phase.Plan.CoverageScenarios.Contains(trial.Case.Scenario);
        var c = trial.Coverage;
        if (!required)
        {
            if (c is not null) throw new InvalidDataException("Coverage cannot appear in an unrequested phase, scenario or dependent replicate.");
            return;
        }
        if (c is null || c.RequestedRefits != phase.Plan.CoverageRefits ||
            c.Conditioning != "95% parametric percentile, conditional on frozen recipe/operator/regularization/model selection; no scale/model-bias budget" ||
            c.Refits is null || c.Refits.Length > 256 || c.UsableRefits < 0 || c.UsableRefits > c.RequestedRefits)
            throw new InvalidDataException("Coverage recipe, conditional scope, counts or retained refits are inconsistent.");
        // A nominal fit that did not execute and converge is accepted only as the exact empty
        // placeholder, keeping it in the coverage denominator.
        if (!(trial.Solver.Executed && trial.Solver.Converged == true))
        {
            if (c.Refits.Length == 0 && c.UsableRefits == 0 && !c.Available && c.Covered == false &&
                c.LowerD9 is null && c.UpperD9 is null && c.ResamplingSeed == 0 && c.Status == "nominal-not-converged; retained in all-preparation coverage denominator")
                return;
            throw new InvalidDataException("Failed nominal fits cannot publish an interval or disappear from coverage's all-preparation denominator.");
        }
        // The seed comes from the plan and a case/recipe label and must differ from the case's own
        // seed.
        int seed = ScientificBenchmark.Seed(phase.Plan, "interval-" + trial.Case.Id + "-" + recipe.Id);
        if (c.ResamplingSeed != seed || seed == trial.Case.Seed || c.Refits.Length != c.RequestedRefits || c.Refits.Any(r => r is null))
            throw new InvalidDataException("Conditional resampling uses a frozen independent seed and retains every requested refit, including failures.");
        // Quantile interpolates linearly in the sorted means and needs a non-empty list; with 40
        // means and p = .025, z = 0.975, lo = 0, so the result is m0 + 0.975(m1 - m0).
        var sampler = new GaussianObservationSampler(fixture.Model.Noise, fixture.Observed.Length); var random = new Random(seed); List<double> means = []; double Quantile(double p) { double z = (means.Count - 1) * p; int lo = (int)z; return means[lo] + (means[Math.Min(lo + 1, means.Count - 1)] - means[lo]) * (z - lo); }
        for (int i = 0; i < c.Refits.Length; i++)
        {
            // A draw is taken for every refit, failed ones included, so the random stream stays
            // aligned with the refit index.
            ct.ThrowIfCancellationRequested(); var r = c.Refits[i]; double[] draw = sampler.Draw(random, ct);
            // A mean is allowed only on an executed, converged refit and must fall within the
            // corrected diffusion bounds with 1e-12 relative slack.
            if (r.Index != i || r.DrawHash != ScientificReliability.Hash(draw) || r.SettingsHash != settingsHash || string.IsNullOrWhiteSpace(r.Status) ||
                (!r.Executed && r.Converged is not null) ||
                (r.Executed && r.Converged is null) ||
                (r.MeanD9 is { } m && (!double.IsFinite(m) || m < recipe.Settings.MinimumDiffusion * factor * 0.999999999999 || m > recipe.Settings.MaximumDiffusion * factor * 1.000000000001 || !r.Executed || r.Converged != true)))
                throw new InvalidDataException("Retained refit index, draw, settings, execution/convergence, or corrected mean D differs from the frozen procedure.");
            if (r.MeanD9 is { } convergedMean) means.Add(convergedMean);
        }
        // At least 32 means and at least 95% of the requested refits; 100 requested needs 95,
        // while 30 requested can never reach 32.
        bool available = means.Count >= 32 && means.Count >= Math.Ceiling(.95 * c.RequestedRefits);
        if (c.UsableRefits != means.Count || c.Available != available)
            throw new InvalidDataException("Coverage availability must retain the >=32 usable and >=95% successful-refit publication guard.");
        if (!available && (c.LowerD9 is not null || c.UpperD9 is not null || c.Covered is not false || c.Status != "too-many-failed-refits; >=32 and >=95% usable required; no selective successful-only interval"))
            throw new InvalidDataException("Insufficient refits cannot publish selective intervals or a fabricated uncertainty bound.");
        // Sorting must precede the Quantile calls.
        if (!available) return; means.Sort(); double lower = Quantile(.025), upper = Quantile(.975);
        // If the truth mean is null, covered stays null and a non-null saved Covered fails.
        var truth = ScientificBenchmarkMetrics.MeanD9(fixture.TruthD9, fixture.TruthIntegratedWeights) * factor;
        bool? covered = truth is { } actual ? actual >= lower && actual <= upper : null;
        // Bounds are compared by exact double equality with the recomputed percentiles.
        if (c.LowerD9 != lower || c.UpperD9 != upper || c.Covered != covered || c.Status != "executed-conditional; coverage simulation only")
            throw new InvalidDataException("Coverage percentiles and truth inclusion must be recomputed from retained corrected scalar refits, not trusted from a rehashed summary.");
    }

    /// <summary>
    /// Compares after dividing both values by the larger magnitude; non-finite input is never
    /// close, and two zeros are. For example, 1 and 1 + 1e-13 pass at 1e-12.
    /// </summary>
    static bool RelativeClose(double left, double right, double tolerance)
    {
        if (!double.IsFinite(left) || !double.IsFinite(right)) return false;
        double scale = Math.Max(Math.Abs(left), Math.Abs(right));
        return scale == 0 || Math.Abs(left / scale - right / scale) <= tolerance;
    }
}
