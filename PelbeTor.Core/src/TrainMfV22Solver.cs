/*
 * Fits a signed nonnegative factor model. Solve validates its inputs, splits the gradient rows
 * into training and held-out sets, chooses a rank, refits every row at that rank, and then derives
 * per-column D descriptors, boundary masses, a noise chi-square test and a diagnostics record.
 * Factorize does the core work for each candidate rank and for the final fit: it seeds S with
 * SeedColumns, then alternates NNLS updates of A and S. The Nnls wrapper records inner solves that
 * did not exit cleanly into a list shared by one Factorize call. Outputs are in input units, with
 * inactive factors removed.
 */
using System.Diagnostics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>
/// Native TRAIn-MF signed-v2.2: Y ≈ K·S·A with K = exp(-b·D), S ≥ 0 (each active column of unit
/// signal mass) and A ≥ 0. Signed observations enter unchanged (no minimum subtraction, clipping or
/// column normalisation); only one RMS scale per training split is divided out and restored.
/// A is updated by exact NNLS per column, S by exact NNLS per factor on its rank-one residual, until
/// the residual reaches TermFactor × the full NNLS residual or stops changing. With no fixed rank,
/// ranks 0..MaxRank are compared by their loss on the held-out rows.
/// </summary>
public static class TrainMfV22Solver
{
    /// <summary>
    /// X is S·A on the D grid by ppm columns, S holds unit-mass active columns, A is in Y units,
    /// and Prediction is K·X for every gradient row.
    /// </summary>
    public sealed record Result(Matrix<double> X, Matrix<double> S, Matrix<double> A, Matrix<double> Prediction, TrainMfV22Diagnostics Diagnostics);

    /// <summary>
    /// Held-out rows: the explicit rows when given; none for a fixed rank; otherwise every fourth
    /// row in ascending b (starting with the third), so the lowest and highest b always train.
    /// Fewer than six rows leave nothing held out.
    /// </summary>
    public static bool[] CreateValidationRows(double[] b, int? fixedRank, int[]? validationRows)
    {
        // A row left false is a training row, so an all-false array means everything trains.
        var reserved = new bool[b.Length];
        if (validationRows is not null)
        {
            // This range check needs b.Length, which Options.Validate cannot see. For example, 5
            // rows with 3 held out throw, because only 2 training rows would remain.
            if (validationRows.Any(r => r < 0 || r >= b.Length) || validationRows.Distinct().Count() != validationRows.Length || b.Length - validationRows.Length < 3)
                throw new ArgumentException("Validation rows must be distinct gradient rows and leave at least three training rows.");
            foreach (var r in validationRows) reserved[r] = true;
            return reserved;
        }
        // A fixed rank, or fewer than six rows, holds nothing out.
        if (fixedRank is not null || b.Length < 6) return reserved;
        // Ties in b are broken by index, so the partition does not depend on sort stability.
        var order = Enumerable.Range(0, b.Length).OrderBy(i => b[i]).ThenBy(i => i).ToArray();
        // With 10 rows, the sorted positions 2 and 6 are held out; with 6 rows only position 2 is.
        // Positions 0, 1 and the last are never reached.
        for (int p = 2; p < order.Length - 1; p += 4) reserved[order[p]] = true;
        return reserved;
    }

    public static Result Solve(Matrix<double> y, double[] bSi, double[] dSi, TrainMfV22Options options, CancellationToken ct, IProgress<string>? progress)
    {
        options.Validate();
        int g = y.RowCount, f = y.ColumnCount, n = dSi.Length;
        // D must be strictly positive because BoundaryMass takes logarithms, and b must be
        // non-negative and finite.
        if (bSi.Length != g || g < 3 || f < 1 || n < 2 || y.Enumerate().Any(v => !double.IsFinite(v)) || bSi.Any(v => !double.IsFinite(v) || v < 0) || dSi.Any(v => !double.IsFinite(v) || v <= 0))
            throw new ArgumentException("Invalid signed-v2.2 arrays.");
        var clock = Stopwatch.StartNew();
        var reserved = CreateValidationRows(bSi, options.FixedRank, options.ValidationRows);
        int[] validation = Enumerable.Range(0, g).Where(i => reserved[i]).ToArray();
        int[] training = Enumerable.Range(0, g).Where(i => !reserved[i]).ToArray();
        var kernel = DosyNativeMath.Kernel(bSi, dSi);

        // applicable means a rank search runs. resolved is true only for a fixed rank, or when the
        // search stopped at a non-improving rank.
        int selected; bool applicable = options.FixedRank is null, resolved, limitReached = false;
        var trials = new List<TrainMfV22RankTrial>(); var candidateConverged = new List<bool>(); var candidateSupported = new List<bool>();
        var lossByGradient = new List<double?[]>(); var meanLoss = new List<double?>(); var signalZ = new List<double?>();
        // trainingScale is the RMS over training rows only and also normalises the held-out
        // errors. candidateTarget keeps the target of the last candidate fitted.
        double? zThreshold = null; double trainingScale = Rms(Rows(y, training)), candidateTarget = 0, scoringScale = trainingScale;
        if (!applicable) { selected = options.FixedRank!.Value; resolved = true; }
        else if (validation.Length == 0)
        {
            // Nothing is held out, so no predictive comparison exists: the largest rank is fitted and
            // the selection stays unresolved.
            selected = options.MaxRank; resolved = false;
        }
        else
        {
            // Candidates are fitted on training rows only and scored on the held-out rows.
            var ky = Rows(kernel, training); var yt = Rows(y, training); var kv = Rows(kernel, validation); var yv = Rows(y, validation);
            double? previous = null; selected = -1;
            // With Sigma, improvement is judged by a one-sided z test; an alpha of 0.05 gives a
            // threshold of about 1.645.
            if (options.Sigma is { } sigma && scoringScale > 0) zThreshold = Normal.InvCDF(0, 1, 1 - options.DiagnosticAlpha);
            // Rank 0 is always fitted first and always counts as improving, because previous is
            // still null.
            for (int rank = 0; rank <= options.MaxRank; rank++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"TRAIn-MF signed-v2.2 · rango {rank}/{options.MaxRank}");
                // Factorize divides yt by its own RMS, which equals trainingScale when positive;
                // fit.Scale restores Y units in the prediction.
                var fit = Factorize(ky, yt, rank, options, ct);
                candidateTarget = fit.Target;
                var predicted = kv * fit.X * fit.Scale;
                double?[] losses = new double?[validation.Length];
                for (int i = 0; i < validation.Length; i++)
                {
                    // Errors are divided by the scoring scale, with double.Epsilon guarding a zero
                    // scale, so each row's loss is a mean squared relative error over the f
                    // columns.
                    double sum = 0; for (int j = 0; j < f; j++) { double e = (predicted[i, j] - yv[i, j]) / Math.Max(scoringScale, double.Epsilon); sum += e * e; }
                    losses[i] = sum / f;
                }
                // Every entry was set in the loop above, and this branch has at least one held-out
                // row, so .Value and Average are safe here.
                double meanValue = losses.Average(v => v!.Value);
                lossByGradient.Add(losses); meanLoss.Add(meanValue);
                // The drop in mean loss is converted back to Y² units and divided by sigma² times
                // sqrt(2/(rows·f)). The result is null for rank 0 or when Sigma is not set.
                double? z = previous is null || options.Sigma is not { } s ? null
                    : (previous.Value - meanValue) * scoringScale * scoringScale / (s * s * Math.Sqrt(2d / (validation.Length * f)));
                signalZ.Add(z);
                // Without Sigma, a drop from 1.000 to 0.9995 does not pass the 0.1 % test, so the
                // search stops.
                bool improves = previous is null || (zThreshold is { } t ? z > t : meanValue < previous.Value * (1 - 1e-3));
                candidateConverged.Add(fit.Converged); candidateSupported.Add(rank == 0 || improves);
                trials.Add(Trial(rank, fit));
                // The first non-improving rank ends the search and selects the rank below it; its
                // own trial is still recorded.
                if (!improves) { selected = rank - 1; break; }
                previous = meanValue;
            }
            resolved = selected >= 0;
            // If every rank up to MaxRank improved, MaxRank is used, limitReached is set and the
            // selection stays unresolved.
            if (selected < 0) { selected = options.MaxRank; limitReached = true; }
        }

        // The final factors are fitted on every row at the selected rank.
        var final = Factorize(kernel, y, selected, options, ct);
        // With a fixed rank no search ran, so the final fit is the only trial.
        if (!applicable) { trials.Add(Trial(selected, final)); candidateConverged.Add(final.Converged); candidateSupported.Add(true); }
        // A factor is active only with some positive A entry and positive S mass. Factors that
        // fail this are dropped from the outputs and listed as InactiveFactors.
        var active = Enumerable.Range(0, final.S.ColumnCount).Where(k => final.A.Row(k).Any(v => v > 0) && final.S.Column(k).Sum() > 0).ToArray();
        var sMatrix = DenseMatrix.Create(n, active.Length, (i, k) => final.S[i, active[k]]);
        // Only A takes final.Scale, so S keeps unit-mass columns while X and the prediction come
        // out in Y units.
        var aMatrix = DenseMatrix.Create(active.Length, f, (k, j) => final.A[active[k], j] * final.Scale);
        var x = sMatrix * aMatrix;
        var prediction = kernel * x;
        double residual = (prediction - y).FrobeniusNorm(), norm = y.FrobeniusNorm();
        // The floor is the smallest normal double, so an all-zero Y gives a finite ratio of 0.
        double relative = residual / Math.Max(norm, 2.2250738585072014e-308);

        var mean = new double?[f]; var mode = new double?[f]; var hit = new bool[f]; var boundaryMass = new double?[f];
        for (int j = 0; j < f; j++)
        {
            // X entries are non-negative because S and A are. A zero maximum marks an empty
            // column, which leaves its descriptors null and its hit false.
            double maximum = Enumerable.Range(0, n).Max(i => x[i, j]);
            if (maximum == 0) continue;
            // Dividing by the maximum keeps the sums in range; the mean Σx·D/Σx is unchanged by
            // that scaling.
            double mass = Enumerable.Range(0, n).Sum(i => x[i, j] / maximum);
            mean[j] = Enumerable.Range(0, n).Sum(i => x[i, j] / maximum * dSi[i]) / mass;
            // On ties, MaxBy picks the first bin, that is, the first D on the axis.
            mode[j] = dSi[Enumerable.Range(0, n).MaxBy(i => x[i, j])];
            boundaryMass[j] = BoundaryMass(x.Column(j).ToArray(), dSi, options.BoundaryLogFraction);
            hit[j] = boundaryMass[j] > options.BoundaryMassFraction;
        }
        // The same boundary test is applied to the D profile of each active component.
        var componentMass = Enumerable.Range(0, active.Length).Select(k => (double?)BoundaryMass(sMatrix.Column(k).ToArray(), dSi, options.BoundaryLogFraction)).ToArray();
        var componentHit = componentMass.Select(v => v > options.BoundaryMassFraction).ToArray();

        bool? compatible = null; double? chi = null, upper = null;
        if (options.Sigma is { } sig)
        {
            // This compares (residual/sigma)² with the chi-square quantile for g·f degrees of
            // freedom at 1 − alpha. compatible is taken from the raw values, so an infinite c
            // gives false.
            double ratio = residual / sig; double c = ratio * ratio; double u = ChiSquared.InvCDF((double)g * f, 1 - options.DiagnosticAlpha);
            chi = double.IsFinite(c) ? c : null; upper = double.IsFinite(u) ? u : null; compatible = c <= u;
        }
        bool numerical = final.Converged;
        // With no Sigma, compatible stays null, so the fit is never robust and the status is
        // always "train_mf_requires_review".
        bool robust = numerical && compatible == true && resolved && !hit.Any(v => v) && !componentHit.Any(v => v);
        // A robust fit with no active factor reports that no signal is supported, rather than that
        // the checks passed.
        string status = robust ? active.Length == 0 ? "no_signal_supported" : "train_mf_checks_passed" : "train_mf_requires_review";
        var diagnostics = new TrainMfV22Diagnostics
        {
            Status = status, Success = robust, NumericalConverged = numerical, ModelCompatible = compatible,
            SelectedRank = selected, ActiveRank = active.Length, RankSelectionApplicable = applicable, RankSelectionResolved = resolved,
            SelectionMode = applicable ? "predictive held-out rows" : "fixed rank", SearchLimit = applicable ? options.MaxRank : selected, SearchLimitReached = limitReached,
            RankTrials = trials.ToArray(), CandidateNumericalConverged = candidateConverged.ToArray(), CandidateSignalSupported = candidateSupported.ToArray(),
            CandidateFitScale = trainingScale, CandidateResidualTarget = candidateTarget,
            ValidationRows = validation, TrainingRows = training, ValidationLossByGradient = lossByGradient.ToArray(), ValidationMeanLoss = meanLoss.ToArray(),
            ValidationScoringScale = scoringScale, ValidationSignalZ = signalZ.ToArray(), ValidationSignalThreshold = zThreshold,
            SignalScale = final.Scale, NnlsResidual = final.NnlsResidual * final.Scale, ResidualTarget = final.Target * final.Scale, RoundoffTolerance = final.Roundoff * final.Scale,
            Residual = residual, RelativeResidual = relative, ResidualHistory = final.History.Select(v => v * final.Scale).ToArray(),
            Iterations = final.Iterations, ExitReason = final.ExitReason, SeedFailures = final.SeedFailures, SubproblemFailures = final.Failures.Count,
            SubproblemFailureDetails = final.Failures.ToArray(), SeedColumns = final.Seeds, InactiveFactors = Enumerable.Range(0, final.S.ColumnCount).Except(active).ToArray(),
            InputNegativeCount = y.Enumerate().Count(v => v < 0), MeanDiffusionSi = mean, ModalDiffusionSi = mode, BoundaryHit = hit, BoundaryMass = boundaryMass,
            ComponentBoundaryHit = componentHit, ComponentBoundaryMass = componentMass, NoiseChiSquare = chi, NoiseChiSquareUpper = upper,
            Options = options, ElapsedSeconds = clock.Elapsed.TotalSeconds
        };
        return new Result(x, sMatrix, aMatrix, prediction, diagnostics);
    }

    /// <summary>
    /// Every matrix and residual here is in units of y divided by its RMS; Scale converts them
    /// back.
    /// </summary>
    private sealed record Factors(Matrix<double> S, Matrix<double> A, Matrix<double> X, double Scale, double NnlsResidual, double Target, double Roundoff,
        List<double> History, int Iterations, string ExitReason, bool Converged, int SeedFailures, int[] Seeds, List<TrainMfV22InnerDiagnostics> Failures);

    /// <summary>Fits rank factors to y/rms(y); X, S, A and the residuals are in the scaled units.</summary>
    private static Factors Factorize(Matrix<double> k, Matrix<double> y, int rank, TrainMfV22Options o, CancellationToken ct)
    {
        int n = k.ColumnCount, f = y.ColumnCount;
        // An all-zero or empty y gives a scale of 0, which is replaced by 1 so that ys stays zero
        // instead of turning into NaN.
        double scale = Rms(y);
        var failures = new List<TrainMfV22InnerDiagnostics>();
        if (!(scale > 0)) scale = 1;
        var ys = y / scale;
        // The roundoff floor never falls below 1e-12, even when ys is tiny.
        double roundoff = 1e-12 * Math.Max(1, ys.FrobeniusNorm());
        // The full (unlimited-rank) NNLS residual is the floor the factor model is judged against.
        double floorSquared = 0;
        // Each column is fitted by NNLS against the full kernel, and the squared residuals are
        // summed to give the floor.
        for (int j = 0; j < f; j++) floorSquared += Nnls(k, ys.Column(j), o, ct, failures).ResidualSquared;
        // For example, a TermFactor of 1.02 with a floor of 0.5 gives a target of about 0.51, plus
        // roundoff.
        double nnls = Math.Sqrt(floorSquared), target = o.TermFactor * nnls + roundoff;
        var s = DenseMatrix.Create(n, rank, 0); var a = DenseMatrix.Create(rank, f, 0);
        // SeedColumns returns at most min(rank, f) columns, so factors beyond that get an empty
        // seed.
        var seeds = SeedColumns(ys, rank); int seedFailures = 0;
        for (int r = 0; r < rank; r++)
        {
            var seed = r < seeds.Length ? Nnls(k, ys.Column(seeds[r]), o, ct, failures).X : new double[n];
            double mass = seed.Sum();
            // A seed with no mass becomes a uniform 1/n column and counts as a seed failure. Other
            // seeds are normalised to unit mass.
            if (!(mass > 0)) { seedFailures++; for (int i = 0; i < n; i++) s[i, r] = 1d / n; }
            else for (int i = 0; i < n; i++) s[i, r] = seed[i] / mass;
        }
        var history = new List<double>(); string exit = "maximum_iterations"; int iterations = 0;
        // Rank 0 returns after the floor is computed, with residual ‖ys‖, converged set true and
        // no seeds. Any failures from the floor solves are still reported.
        if (rank == 0)
        {
            history.Add(ys.FrobeniusNorm());
            exit = "null_rank";
            return new(s, a, DenseMatrix.Create(n, f, 0), scale, nnls, target, roundoff, history, 0, exit, true, 0, [], failures);
        }
        for (int it = 0; it < o.MaxOuterIterations; it++)
        {
            ct.ThrowIfCancellationRequested();
            iterations = it + 1;
            var ks = k * s;
            // A is updated column by column by exact NNLS against the current K·S.
            for (int j = 0; j < f; j++) a.SetColumn(j, Nnls(ks, ys.Column(j), o, ct, failures).X);
            for (int r = 0; r < rank; r++)
            {
                var ar = a.Row(r); double energy = ar.DotProduct(ar);
                // A factor whose A row is all zero is skipped and keeps its S column.
                if (!(energy > 0)) continue;
                // This adds factor r's own contribution back to the full residual, leaving the
                // part of ys that only factor r has to explain.
                var others = ys - k * (s * a) + (k * s.Column(r)).ToColumnMatrix() * ar.ToRowMatrix();
                // Multiplying by a_r / ‖a_r‖² gives the least-squares target for K·s_r, and NNLS
                // keeps s_r non-negative.
                var column = Nnls(k, others * ar / energy, o, ct, failures).X;
                double mass = column.Sum();
                // A zero-mass column zeroes the A row, which makes the factor inactive.
                if (!(mass > 0)) { a.SetRow(r, new double[f]); continue; }
                for (int i = 0; i < n; i++) s[i, r] = column[i] / mass;
                // Renormalising s to unit mass and multiplying a by the same mass leaves the
                // product s·a unchanged.
                a.SetRow(r, ar * mass);
            }
            double residual = (ys - k * (s * a)).FrobeniusNorm();
            history.Add(residual);
            if (residual <= target) { exit = "residual_target_reached"; break; }
            // The test is a relative change floored by roundoff; for example, a tolerance of 1e-7
            // after a residual of 2.0 stops once the change is at most 2e-7.
            if (history.Count > 1 && Math.Abs(history[^2] - residual) <= o.OuterTolerance * Math.Max(history[^2], roundoff)) { exit = "stationary"; break; }
        }
        // A final exact A solve keeps A optimal for the last S.
        var finalKs = k * s;
        // This extra A solve also runs after a stop at maximum_iterations.
        for (int j = 0; j < f; j++) a.SetColumn(j, Nnls(finalKs, ys.Column(j), o, ct, failures).X);
        // Converged requires a target or stationary exit and no inner failure anywhere in the fit,
        // including the floor and seed solves.
        return new(s, a, s * a, scale, nnls, target, roundoff, history, iterations, exit, exit != "maximum_iterations" && failures.Count == 0, seedFailures, seeds, failures);
    }

    private static NnlsResult Nnls(Matrix<double> c, Vector<double> d, TrainMfV22Options o, CancellationToken ct, List<TrainMfV22InnerDiagnostics> failures)
    {
        // The NNLS result is used even when it failed; only the failure is recorded.
        var result = MatlabCompatibleNnls.Solve(c, d, ct, null, o.MaxInnerIterations);
        if (result.ExitFlag != 1)
            failures.Add(new TrainMfV22InnerDiagnostics { Converged = false, ExitReason = "maximum_iterations", NnlsResidual = Math.Sqrt(result.ResidualSquared), Residual = Math.Sqrt(result.ResidualSquared), Iterations = result.InnerIterations, RoundoffTolerance = result.Tolerance, InputScale = 1 });
        return result;
    }

    /// <summary>Successive projection: the column with the largest norm, then the one least explained by those chosen.</summary>
    private static int[] SeedColumns(Matrix<double> y, int rank)
    {
        var residual = y.Clone(); var seeds = new List<int>();
        for (int r = 0; r < Math.Min(rank, y.ColumnCount); r++)
        {
            // Columns already chosen are excluded, and on equal norms the first column wins.
            int best = Enumerable.Range(0, y.ColumnCount).Where(j => !seeds.Contains(j)).MaxBy(j => residual.Column(j).L2Norm());
            var u = residual.Column(best); double norm = u.L2Norm();
            seeds.Add(best);
            // A zero-norm column is still added as a seed but removes nothing from the residual.
            if (!(norm > 0)) continue;
            u /= norm;
            // Subtracting the projection onto u makes the next choice the column least explained
            // by the seeds already chosen.
            residual -= u.ToColumnMatrix() * (u.ToRowMatrix() * residual);
        }
        return seeds.ToArray();
    }

    /// <summary>
    /// The residual stored here is in scaled units, and inactive factors are judged by their A row
    /// alone.
    /// </summary>
    private static TrainMfV22RankTrial Trial(int rank, Factors fit) => new()
    {
        Rank = rank, Status = fit.Converged ? "train_mf_numerically_converged" : "train_mf_requires_review", Success = fit.Converged,
        Residual = fit.History.Count > 0 ? fit.History[^1] : 0, ResidualHistory = fit.History.ToArray(), Iterations = fit.Iterations, ExitReason = fit.ExitReason,
        SeedFailures = fit.SeedFailures, SubproblemFailures = fit.Failures.Count, SubproblemFailureDetails = fit.Failures.ToArray(), SeedColumns = fit.Seeds,
        InactiveFactors = Enumerable.Range(0, fit.S.ColumnCount).Where(r => !fit.A.Row(r).Any(v => v > 0)).ToArray()
    };

    private static double BoundaryMass(double[] w, double[] d, double fraction)
    {
        double total = w.Sum(); if (!(total > 0)) return 0;
        // For D from 1e-11 to 1e-9, the log span is about 4.61, so a fraction of 0.05 marks about
        // 0.23 log units at each end.
        double lo = Math.Log(d[0]), hi = Math.Log(d[^1]), span = (hi - lo) * fraction, edge = 0;
        for (int i = 0; i < d.Length; i++) { double l = Math.Log(d[i]); if (l <= lo + span || l >= hi - span) edge += w[i]; }
        // The result is the share of total weight in the two edge bands; zero or negative total
        // weight returns 0.
        return edge / total;
    }

    /// <summary>
    /// The RMS is the Frobenius norm over sqrt(rows × columns); an empty matrix gives 0.
    /// </summary>
    private static double Rms(Matrix<double> y) => y.RowCount * y.ColumnCount == 0 ? 0 : y.FrobeniusNorm() / Math.Sqrt((double)y.RowCount * y.ColumnCount);
    private static Matrix<double> Rows(Matrix<double> m, int[] rows) => DenseMatrix.Create(rows.Length, m.ColumnCount, (i, j) => m[rows[i], j]);
}
