/*
 * Refits each spectral column's diffusion distribution as a non-negative least-squares problem
 * anchored to the native neural output, then packages the result as a hash-bound revision of the
 * parent. Refine checks the parent and builds a log-spaced D grid and exponential kernel. For
 * every column it solves a pure NNLS reference and then a descending ladder of ridge trials pulled
 * toward the mapped neural prior, stopping at the first trial whose KKT measures and residual are
 * acceptable. Validate repeats the same Observed, Prior, Assess and Column steps on stored
 * evidence, so any change to these helpers changes what archived revisions pass. Describe
 * summarises a stored refinement for display.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>Physically positive refinement around one native spectral-DOSY AI candidate.</summary>
public static class NeuralDosyPhysical
{
    /// <summary>
    /// Caps the active-set iterations in Ridge; Validate rejects stored trials that report more
    /// than this.
    /// </summary>
    const int SolverBudget = 4096;
    /// <summary>
    /// Thirteen lambda multipliers in descending order, 100, 10, 1 down to 1e-10; Refine tries them
    /// in this order and Validate requires trial i to use entry i.
    /// </summary>
    static readonly double[] Ratios = Enumerable.Range(0, 13).Select(i => Math.Pow(10, 2 - i)).ToArray();
    /// <summary>
    /// Tolerance of 2e-11 relative to the larger magnitude, floored at 1, so values near zero
    /// compare absolutely: 1e-12 and 0 count as near. NaN or infinity is never near.
    /// </summary>
    internal static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 2e-11 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Same tolerance, but the floor is 1e-280, so tiny values must agree relatively: 1e-12 and 0
    /// differ here.
    /// </summary>
    internal static bool RelativeNear(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 2e-11 * Math.Max(1e-280, Math.Max(Math.Abs(a), Math.Abs(b)));
    internal static bool Equivalent(object a, object b) => JsonEquivalent(JsonSerializer.SerializeToElement(a), JsonSerializer.SerializeToElement(b));
    /// <summary>
    /// Compares two JSON trees structurally, carrying the nearest property name down through arrays
    /// so elements inherit their field's rule. Numbers under a name ending in "Scaled" or equal to
    /// "ConservationError" use the absolute-floor test; every other number, including any at top
    /// level where the name is empty, uses the relative test. Objects must have equal property
    /// counts and each property must be found in the other tree.
    /// </summary>
    internal static bool JsonEquivalent(JsonElement x, JsonElement y, string name = "")
    {
        if (x.ValueKind != y.ValueKind) return false;
        return x.ValueKind switch
        {
            JsonValueKind.Number => name.EndsWith("Scaled", StringComparison.Ordinal) || name == "ConservationError" ? Near(x.GetDouble(), y.GetDouble()) : RelativeNear(x.GetDouble(), y.GetDouble()),
            JsonValueKind.String => x.GetString() == y.GetString(),
            JsonValueKind.Array => x.GetArrayLength() == y.GetArrayLength() && x.EnumerateArray().Zip(y.EnumerateArray()).All(p => JsonEquivalent(p.First, p.Second, name)),
            JsonValueKind.Object => x.EnumerateObject().Count() == y.EnumerateObject().Count() && x.EnumerateObject().All(p => y.TryGetProperty(p.Name, out var v) && JsonEquivalent(p.Value, v, p.Name)),
            _ => x.GetRawText() == y.GetRawText()
        };
    }

    /// <summary>
    /// Bins nodes spaced evenly in log D; the two ends are assigned directly so they equal the
    /// option bounds exactly rather than through exp(log(...)).
    /// </summary>
    internal static double[] Grid(NeuralDosyPhysicalOptions o) => Enumerable.Range(0, o.Bins).Select(i => i == 0 ? o.MinimumMeasuredDSi : i == o.Bins - 1 ? o.MaximumMeasuredDSi : Math.Exp(Math.Log(o.MinimumMeasuredDSi) + (Math.Log(o.MaximumMeasuredDSi) - Math.Log(o.MinimumMeasuredDSi)) * i / (o.Bins - 1))).ToArray();
    /// <summary>
    /// Entry (i, j) is exp(-(b_i - bmin) * D_j), so the row at the smallest b is all ones and
    /// amplitudes are relative to that acquisition, not an extrapolated zero-gradient intensity.
    /// </summary>
    internal static Matrix<double> Kernel(NeuralDosyRequest input, double[] d) => DenseMatrix.Create(input.BSi.Length, d.Length, (i, j) => Math.Exp(-(input.BSi[i] - input.BSi.Min()) * d[j]));
    internal static Vector<double> Observed(NeuralDosyRequest input, int column)
    {
        // Divides the column by its value at the smallest-b row; a zero or nonfinite amplitude
        // there produces nonfinite entries and the throw below.
        var amplitude = input.SignedSpectra[Array.IndexOf(input.BSi, input.BSi.Min())][column];
        var b = DenseVector.OfEnumerable(input.SignedSpectra.Select(row => row[column] / amplitude));
        if (b.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Nonfinite normalized physical observations; no clipping or replacement.");
        return b;
    }

    /// <summary>
    /// Spreads each positive native amplitude onto the grid by linear interpolation in D between
    /// its two bracketing nodes. The split keeps both the amount and the D-weighted amount: value 3
    /// between nodes 2 and 4 has weight 0.5, giving 0.5 to each node and a first moment 0.5×2 +
    /// 0.5×4 = 3. Negative amplitudes are only counted, while zero-D and out-of-grid points are
    /// counted and left out.
    /// </summary>
    internal static (double[] Prior, NeuralDosyPriorAudit Audit) Prior(double[] nativeD, double[] raw, double[] d)
    {
        var prior = new double[d.Length];
        int negatives = 0, zero = 0, outside = 0;
        double negative = 0, positive = 0, zeroMass = 0, outsideMass = 0, denominator = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            var r = raw[i];
            if (r < 0) { negatives++; negative -= r; }
            if (r <= 0) continue;
            positive += r;
            var value = nativeD[i];
            if (value == 0) { zero++; zeroMass += r; continue; }
            if (value < d[0] || value > d[^1]) { outside++; outsideMass += r; continue; }
            denominator += value * r;
            // An exact match, including either grid end, gives a non-negative index, so the
            // interpolation branch always has a lower neighbour.
            var index = Array.BinarySearch(d, value);
            if (index >= 0) prior[index] += r;
            else
            {
                // The complement of a negative BinarySearch result is the first node greater than
                // the value, so lower and index bracket it.
                index = ~index;
                var lower = index - 1;
                var weight = (value - d[lower]) / (d[index] - d[lower]);
                prior[lower] += r * (1 - weight);
                prior[index] += r * weight;
            }
        }
        var mapped = prior.Sum();
        var mappedD = prior.Zip(d).Sum(p => p.First * p.Second);
        // The ninth audit value is the positive amount left unaccounted for, which should sit at
        // rounding level; denominator and mappedD are the native and mapped first moments, which
        // the split above keeps equal.
        var audit = new NeuralDosyPriorAudit(negatives, negative, positive, zero, zeroMass, outside, outsideMass, mapped, positive - zeroMass - outsideMass - mapped, denominator, mappedD);
        // Normalises the prior to unit sum. With nothing mapped it stays all zeros, and Refine
        // then runs no ridge trials.
        if (mapped > 0) for (int i = 0; i < prior.Length; i++) prior[i] /= mapped;
        return (prior, audit);
    }

    /// <summary>
    /// Scores a candidate for 0.5‖Kf − y‖² + 0.5λ‖f − prior‖² using scaled KKT measures for f ≥ 0:
    /// how negative f gets, how negative the gradient gets, the largest |f·g| product, and the
    /// largest gradient on clearly positive entries. The budget flag is only residual ≤ budget.
    /// </summary>
    internal static NeuralDosyPhysicalTrial Assess(Matrix<double> k, Vector<double> y, double[] prior, double lambda, double ratio, double[] weights, string status, int iterations, double budget)
    {
        if (weights.Length != k.ColumnCount || weights.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Nonfinite physical candidate.");
        var f = DenseVector.OfArray(weights); var b = DenseVector.OfArray(prior);
        var residual = k * f - y; var gradient = k.TransposeThisAndMultiply(residual) + lambda * (f - b);
        // Both scales are at least 1, so small weights or data are measured absolutely rather than
        // inflated by division.
        double sf = Math.Max(1, f.AbsoluteMaximum()), sg = Math.Max(1, Math.Max(k.TransposeThisAndMultiply(y).AbsoluteMaximum(), lambda * b.AbsoluteMaximum())), worstF = Math.Max(0, -f.Minimum()) / sf, worstG = Math.Max(0, -gradient.Minimum()) / sg;
        double complement = f.Zip(gradient).Max(p => Math.Abs(p.First * p.Second)) / (sf * sg);
        // Components above 1e-10 of the weight scale count as free; with none, this measure is 0.
        double free = Enumerable.Range(0, f.Count).Where(i => f[i] > 1e-10 * sf).Select(i => Math.Abs(gradient[i]) / sg).DefaultIfEmpty(0).Max();
        double residualNorm = residual.L2Norm(), pd = (f - b).L2Norm();
        return new(lambda, ratio, weights.ToArray(), status, iterations, new(worstF, worstG, complement, free), residualNorm, residualNorm / Math.Max(y.L2Norm(), 1e-300), pd, .5 * residualNorm * residualNorm + .5 * lambda * pd * pd, residualNorm <= budget);
    }

    /// <summary>
    /// Active-set solver for the same objective written as min 0.5xᵀHx − rhsᵀx with x ≥ 0. It
    /// alternates between solving the free subsystem and adding the bound variable with the most
    /// negative gradient. The warm start decides the first free set.
    /// </summary>
    internal static (double[] Weights, string Status, int Iterations) Ridge(Matrix<double> gram, Vector<double> ky, double[] prior, double lambda, double[] initial, CancellationToken ct)
    {
        int n = prior.Length;
        // H = KᵀK + λI; for λ > 0 it is positive definite, so every principal submatrix can be
        // Cholesky-factored.
        var h = gram.Clone(); for (int i = 0; i < n; i++) h[i, i] += lambda;
        var rhs = ky + lambda * DenseVector.OfArray(prior);
        var x = DenseVector.OfArray(initial);
        // Only strictly positive start entries begin free; the rest start fixed at zero.
        var free = Enumerable.Range(0, n).Where(i => x[i] > 0).ToHashSet();
        double tolerance = 1e-10 * Math.Max(1, rhs.AbsoluteMaximum());
        for (int iteration = 0; iteration < SolverBudget; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            if (free.Count > 0)
            {
                // Sorting gives a deterministic submatrix order, so the same inputs always yield
                // the same steps and the same stored result.
                var ids = free.Order().ToArray();
                var a = DenseMatrix.Create(ids.Length, ids.Length, (i, j) => h[ids[i], ids[j]]);
                Vector<double> candidate;
                try { candidate = a.Cholesky().Solve(DenseVector.OfEnumerable(ids.Select(i => rhs[i]))); }
                catch (ArgumentException) { return (x.ToArray(), "factorization-failed", iteration + 1); }
                if (candidate.Any(v => !double.IsFinite(v))) return (x.ToArray(), "nonfinite-passive-solution", iteration + 1);
                // Alpha is the longest step toward the unconstrained solution that keeps every
                // free entry non-negative. For x = 2 and a candidate of −2, the entry reaches zero
                // at alpha = 2/(2+2) = 0.5.
                double alpha = 1;
                foreach (var pair in ids.Select((id, at) => (id, value: candidate[at])))
                    if (pair.value < 0) alpha = Math.Min(alpha, x[pair.id] / (x[pair.id] - pair.value));
                foreach (var pair in ids.Select((id, at) => (id, value: candidate[at]))) x[pair.id] = Math.Max(0, x[pair.id] + alpha * (pair.value - x[pair.id]));
                // After a shortened step, entries driven to about zero leave the free set and the
                // subsystem is solved again before any variable is added.
                if (alpha < 1) { double scale = Math.Max(1, x.AbsoluteMaximum()); foreach (var id in ids.Where(id => x[id] <= 1e-14 * scale)) { x[id] = 0; free.Remove(id); } continue; }
            }
            var gradient = h * x - rhs;
            // Picks the bound index with the most negative gradient. When every index is free, the
            // −1 default signals that nothing can be added.
            int add = Enumerable.Range(0, n).Where(i => !free.Contains(i)).DefaultIfEmpty(-1).MinBy(i => i < 0 ? double.PositiveInfinity : gradient[i]);
            // Stops when no bound variable could lower the objective beyond the tolerance, which
            // scales with the largest rhs entry.
            if (add < 0 || gradient[add] >= -tolerance) return (x.ToArray(), "completed", iteration + 1);
            free.Add(add);
        }
        return (x.ToArray(), "iteration-limit", SolverBudget);
    }

    static NeuralDosyPhysicalColumn Column(int index, double ppm, double[] prior, NeuralDosyPriorAudit audit, NeuralDosyPhysicalTrial reference, NeuralDosyPhysicalTrial[] trials, Matrix<double> k, Vector<double> y)
    {
        // Stored limit is 1.05 × the reference residual without the small additive term used in
        // Refine and Validate; the two are kept as separate column facts.
        var limit = 1.05 * reference.ResidualL2;
        var tolerance = 1e-10 * Math.Max(1, y.L2Norm());
        // Takes the first admissible trial. Refine stops at that trial, so it is also the last one
        // recorded; with none, the λ = 0 reference is reported instead.
        int selected = Array.FindIndex(trials, trial => trial.NumericallyConverged && trial.WithinReferenceBudget);
        var accepted = selected < 0 ? reference : trials[selected];
        var d = DenseVector.OfArray(accepted.Weights);
        var flags = new List<string> { "scientific-acceptance-unknown", "noise-compatibility-unknown", "conditional-on-acquired-bmin-not-I0", "nnls-residual-budget-is-not-measured-noise" };
        if (audit.NegativeCount > 0) flags.Add("negative-native-ordinates-preserved-but-not-in-positive-prior");
        if (audit.ZeroPositiveCount > 0) flags.Add("zero-D-native-amount-excluded-not-clamped");
        if (audit.OutOfGridPositiveCount > 0) flags.Add("native-prior-amount-outside-reviewed-grid-excluded-not-clamped");
        if (!(audit.MappedAmountBeforeNormalization > 0)) flags.Add("no-supported-neural-prior-physical-only-reference");
        if (selected < 0) flags.Add("lambda-zero-physical-only-reference-not-neural-output");
        if (trials.Any(t => !t.NumericallyConverged)) flags.Add("selection-incomplete-larger-candidate-uncertified");
        // Ratios[0] is the largest multiplier, so this flags a selection that never moved to
        // weaker regularisation.
        if (selected == 0 && trials[0].LambdaRatio == Ratios[0]) flags.Add("lambda-at-largest-tested-value");
        if (d[0] > 0) flags.Add("positive-amount-at-lower-grid-boundary");
        if (d[^1] > 0) flags.Add("positive-amount-at-upper-grid-boundary");
        if (accepted.PriorDistanceL2 > 0) flags.Add("refined-coefficients-differ-from-mapped-prior");
        // Stores the fitted curve K·d, the distance of the selection from the NNLS reference, and
        // the two boundary bin amounts that drive the flags above.
        return new(index, ppm, prior, audit, reference, trials, selected, limit, tolerance, (k * d).ToArray(), (d - DenseVector.OfArray(reference.Weights)).L2Norm(), d[0], d[^1], flags.ToArray());
    }

    /// <summary>Create only a new auditable physical revision above a native input.</summary>
    public static NeuralDosyRevision Refine(NeuralDosyRevision parent, NeuralDosyPhysicalOptions options, CancellationToken ct = default, IProgress<string>? progress = null)
    {
        ct.ThrowIfCancellationRequested(); options.Validate();
        parent.Input.Validate(true);
        parent.Output.Validate(parent.Input, parent.RequestSha256);
        // The request hash must be the uppercase hex SHA-256 of the serialized input, and the
        // runner hash in the native output must match the revision's.
        if (parent.RequestSha256 != Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parent.Input))) || parent.Output.Runtime.GetProperty("RunnerSha256").GetString() != parent.RunnerSha256) throw new InvalidDataException("Native parent request/runner binding mismatch; no physical refinement performed.");
        parent.QualityAssessment?.Validate(parent.Input, parent.Output);
        // Refinements are only built on a native revision, so a revision never carries more than
        // one refinement.
        if (parent.PhysicalRefinement is not null || parent.PredictiveRefinement is not null) throw new ArgumentException("Seleccione la revisión neuronal original para crear otro refinamiento. / Select the original native neural review before creating another refinement.");
        // A JSON round trip gives a separate copy, so what is hashed and stored does not depend on
        // the caller's object afterwards.
        var trustedParent = JsonSerializer.Deserialize<NeuralDosyRevision>(JsonSerializer.Serialize(parent))!;
        var d = Grid(options);
        if (d.Any(v => !double.IsFinite(v) || v <= 0) || d.Zip(d.Skip(1)).Any(p => p.First >= p.Second)) throw new ArgumentException("Physical D grid cannot be represented by distinct finite positive nodes.");
        // Scale is the squared largest singular value of K, the largest eigenvalue of KᵀK. Lambda
        // = ratio × scale makes each trial's prior pull relative to the data term's curvature.
        var k = Kernel(trustedParent.Input, d); var gram = k.TransposeThisAndMultiply(k); var scale = Math.Pow(k.Svd(false).S[0], 2);
        var columns = new List<NeuralDosyPhysicalColumn>();
        for (int j = 0; j < trustedParent.Input.Ppm.Length; j++)
        {
            ct.ThrowIfCancellationRequested(); progress?.Report($"IA + physical · {j + 1}/{trustedParent.Input.Ppm.Length} · all {trustedParent.Input.BSi.Length} signed observations");
            var y = Observed(trustedParent.Input, j); var (prior, audit) = Prior(trustedParent.Output.MeasuredDSi, trustedParent.Output.Mean[j], d);
            var r0 = MatlabCompatibleNnls.Solve(k, y, ct, null, 10000);
            var reference = Assess(k, y, prior, 0, 0, r0.X, r0.ExitFlag == 1 ? "completed" : "iteration-limit", r0.OuterIterations + r0.InnerIterations, double.PositiveInfinity);
            if (!reference.NumericallyConverged) throw new InvalidOperationException($"Physical NNLS numerical reference is uncertified at column {j}; no result adopted.");
            // Admissible residual is 5% above the NNLS optimum plus a tiny term. For residual 0.2
            // and ‖y‖ = 3, the limit is 0.21 + 3e-10.
            var limit = 1.05 * reference.ResidualL2 + 1e-10 * Math.Max(1, y.L2Norm());
            // Assess ran with an infinite budget, so the flag is reset against the real limit;
            // Validate recomputes it the same way.
            reference = reference with { WithinReferenceBudget = reference.ResidualL2 <= limit };
            var attempts = new List<NeuralDosyPhysicalTrial>();
            var initial = prior;
            // Without any mapped prior amount, no trials run and the column reports the NNLS
            // reference.
            if (audit.MappedAmountBeforeNormalization > 0)
                foreach (var ratio in Ratios)
                {
                    var lambda = scale * ratio;
                    var start = Ridge(gram, k.TransposeThisAndMultiply(y), prior, lambda, initial, ct);
                    var trial = Assess(k, y, prior, lambda, ratio, start.Weights, start.Status, start.Iterations, limit);
                    attempts.Add(trial);
                    // Stops at the strongest admissible regularisation; weaker lambdas are never
                    // tried after it.
                    if (trial.NumericallyConverged && trial.WithinReferenceBudget) break;
                    // Each failed trial warm-starts the next, smaller lambda.
                    initial = start.Weights;
                }
            columns.Add(Column(j, trustedParent.Input.Ppm[j], prior, audit, reference, attempts.ToArray(), k, y));
        }
        // Binds the refinement to the parent revision, input fingerprint and native output by
        // hashes, and stores the grid and spectral scale used for every column.
        var saved = new NeuralDosyPhysicalRefinement { ParentCreatedUtc = trustedParent.CreatedUtc, ParentRevisionSha256 = ScientificReliability.Hash(trustedParent), InputFingerprint = trustedParent.Input.Fingerprint, NativeOutputSha256 = ScientificReliability.Hash(trustedParent.Output), Options = options with { }, MeasuredDSi = d, Ppm = trustedParent.Input.Ppm.ToArray(), KernelSpectralNormSquared = scale, Columns = columns.ToArray() };
        // The evidence hash covers the finished record before that field is set; Validate
        // recomputes it with the field cleared.
        saved = saved with { EvidenceSha256 = ScientificReliability.Hash(saved) };
        // Only CreatedUtc and the refinement change, so Validate can rebuild the parent hash by
        // restoring ParentCreatedUtc and removing the refinement.
        var next = trustedParent with { CreatedUtc = DateTimeOffset.UtcNow, PhysicalRefinement = saved };
        // Runs the full archive check on the new revision before returning it, so Refine never
        // returns a revision that Validate rejects.
        saved.Validate(next);
        return next;
    }

    internal static void Validate(NeuralDosyPhysicalRefinement saved, NeuralDosyRevision revision)
    {
        saved.Options.Validate();
        // Checks the protocol constants, the parent, input and native-output bindings, the
        // evidence hash, and that the grid equals the one the stored options produce and is
        // strictly increasing and positive.
        if (saved.Schema != "pelbetor.neural-dosy.physical.v1" || saved.Protocol != "neural-prior-positive-ridge-v1" || saved.Status != "requires-review" || saved.ParentRevisionSha256 != ScientificReliability.Hash(revision with { CreatedUtc = saved.ParentCreatedUtc, PhysicalRefinement = null }) || saved.InputFingerprint != revision.Input.Fingerprint || saved.NativeOutputSha256 != ScientificReliability.Hash(revision.Output) || saved.EvidenceSha256 != ScientificReliability.Hash(saved with { EvidenceSha256 = "" }) || !Equivalent(saved.MeasuredDSi, Grid(saved.Options)) || saved.MeasuredDSi.Any(v => !double.IsFinite(v) || v <= 0) || saved.MeasuredDSi.Zip(saved.MeasuredDSi.Skip(1)).Any(p => p.First >= p.Second) || !saved.Ppm.SequenceEqual(revision.Input.Ppm) || saved.Columns.Length != saved.Ppm.Length) throw new InvalidDataException("Physical refinement differs from its native parent, signed observations, reviewed support or protocol.");
        var k = Kernel(revision.Input, saved.MeasuredDSi); var scale = Math.Pow(k.Svd(false).S[0], 2);
        if (!Near(saved.KernelSpectralNormSquared, scale)) throw new InvalidDataException("Physical kernel spectral scale mismatch.");
        for (int j = 0; j < saved.Columns.Length; j++)
        {
            var c = saved.Columns[j]; var y = Observed(revision.Input, j); var (prior, audit) = Prior(revision.Output.MeasuredDSi, revision.Output.Mean[j], saved.MeasuredDSi);
            var reference = c.Reference;
            // A reference must have lambda and ratio of zero, and a column cannot hold more trials
            // than the ratio ladder has entries.
            if (reference.Lambda != 0 || reference.LambdaRatio != 0 || reference.SolverIterations < 0 || reference.SolverIterations > 100_000 || c.Trials.Length > Ratios.Length) throw new InvalidDataException("Invalid physical reference or trial sequence.");
            var limit = 1.05 * reference.ResidualL2 + 1e-10 * Math.Max(1, y.L2Norm());
            // Re-scoring the stored reference against the same limit as Refine also re-derives its
            // budget flag, so any stored change fails the comparison.
            var certifiedReference = Assess(k, y, prior, 0, 0, reference.Weights, reference.SolverStatus, reference.SolverIterations, limit);
            if (!certifiedReference.NumericallyConverged || !Equivalent(certifiedReference, reference)) throw new InvalidDataException("Uncertified or changed archived NNLS reference.");
            if (!(audit.MappedAmountBeforeNormalization > 0) && c.Trials.Length != 0) throw new InvalidDataException("Unsupported prior cannot claim neural influence.");
            var recomputed = new List<NeuralDosyPhysicalTrial>();
            for (int i = 0; i < c.Trials.Length; i++)
            {
                var trial = c.Trials[i];
                // Trial i must use the i-th ratio, a lambda equal to the recomputed scale times
                // that ratio, an iteration count within SolverBudget, and a status Ridge can
                // produce.
                if (trial.LambdaRatio != Ratios[i] || !RelativeNear(trial.Lambda, scale * Ratios[i]) || trial.SolverIterations < 0 || trial.SolverIterations > SolverBudget || trial.SolverStatus is not ("completed" or "iteration-limit" or "factorization-failed" or "nonfinite-passive-solution")) throw new InvalidDataException("Physical trial policy/order/resource evidence changed.");
                var r = Assess(k, y, prior, trial.Lambda, trial.LambdaRatio, trial.Weights, trial.SolverStatus, trial.SolverIterations, limit);
                if (!Equivalent(trial, r)) throw new InvalidDataException("Physical candidate certificate/residual changed.");
                recomputed.Add(r);
                // An admissible trial anywhere but last means the search went past where Refine
                // stops.
                if (r.NumericallyConverged && r.WithinReferenceBudget && i != c.Trials.Length - 1) throw new InvalidDataException("Physical selection passed over the largest certified admissible candidate.");
            }
            bool completedTrial = recomputed.Any(t => t.NumericallyConverged && t.WithinReferenceBudget);
            // With a supported prior and no admissible trial, all thirteen ratios must have been
            // recorded.
            if (audit.MappedAmountBeforeNormalization > 0 && !completedTrial && recomputed.Count != Ratios.Length) throw new InvalidDataException("Unrecorded physical lambda trials.");
            var expected = Column(j, revision.Input.Ppm[j], prior, audit, certifiedReference, recomputed.ToArray(), k, y);
            // Rebuilding the column from recomputed parts checks the prior, audit, selection,
            // fitted curve, boundary amounts and flags together.
            if (!Equivalent(c, expected)) throw new InvalidDataException("Physical column, prior, selected coefficients or boundary facts changed.");
        }
    }

    /// <summary>
    /// Builds a two-part bilingual summary ("es" or else English) with culture-specific percentage
    /// formatting. A column whose largest positive weight lies in both end bins counts toward both
    /// boundary totals.
    /// </summary>
    public static string Describe(NeuralDosyRevision revision, string language)
    {
        bool es = language == "es";
        var p = revision.PhysicalRefinement; if (p is null) return es ? "Salida neuronal original; sin refinamiento físico." : "Original neural output; no physical refinement.";
        var culture = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB");
        return (es ? "IA + AJUSTE FÍSICO · REVISIÓN NECESARIA; no aceptación científica. " : "AI + PHYSICAL REFINEMENT · REVIEW REQUIRED; not scientific acceptance. ") +
            $"{p.Columns.Count(c => c.UsesNeuralPrior)}/{p.Columns.Length}" + (es ? " columnas con prior neuronal; " : " columns with neural prior; ") +
            $"{p.Columns.Count(c => !c.UsesNeuralPrior)}" + (es ? " sólo referencia NNLS (λ=0). " : " NNLS reference only (λ=0). ") +
            $"{(es ? "Certificados KKT: " : "KKT certificates: ")}{p.Columns.Count(c => c.Selected.NumericallyConverged)}/{p.Columns.Length}" + (es ? ". Residuo relativo máximo: " : ". Maximum relative residual: ") + p.Columns.Max(c => c.Selected.RelativeResidualL2).ToString("P2", culture) + ".\n" +
            (es ? "Máximo positivo en el límite D inferior/superior: " : "Positive maximum at lower/upper D boundary: ") + $"{p.Columns.Count(c => c.Selected.Weights.Max() > 0 && c.Selected.Weights[0] == c.Selected.Weights.Max())}/{p.Columns.Count(c => c.Selected.Weights.Max() > 0 && c.Selected.Weights[^1] == c.Selected.Weights.Max())}" + (es ? "; columnas con cantidad positiva en algún borde: " : "; columns with positive amount at either boundary: ") + $"{p.Columns.Count(c => c.FirstBinAmount > 0 || c.LastBinAmount > 0)}" + (es ? "; selección incompleta: " : "; incomplete selection: ") + $"{p.Columns.Count(c => !c.SelectionComplete)}" + ".\n" +
            (es ? "Todos los puntos firmados originales; amplitudes condicionadas a I(bmín). El límite 1,05 × residuo NNLS es numérico, no ruido medido. D, TTMS y temperatura originales conservados; no calcula Mn/Mw/PDI." : "All original signed points; amplitudes conditional on I(bmin). The 1.05 × NNLS residual limit is numerical, not measured noise. Original D, TTMS and temperature retained; no Mn/Mw/PDI is calculated.");
    }
}
