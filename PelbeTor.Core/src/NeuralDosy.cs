/*
 * Refits each chemical-shift column of a direct23 neural DOSY revision against a physical
 * diffusion kernel on a measured-D grid. For each column it first solves an unregularized
 * nonnegative least-squares reference, then tries prior-pulled ridge solves from the largest
 * lambda downward, stopping at the first that converges within the reference residual budget. The
 * columns are wrapped in a refinement record that carries hashes of the parent, input and output.
 * Validate later replays the same kernel, reference, trials and selection from that saved record
 * to show nothing changed. A separate options record loads runtime paths from the first
 * runtime.json found near the application directory.
 */
using System.Security.Cryptography;
using System.Runtime;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

/// <summary>Physical NNLS and prior-ridge refinement of a direct23 neural DOSY revision.</summary>
public static class NeuralDosyDirectPhysical
{
    /// <summary>
    /// Thirteen lambda ratios in descending order, 10^(2-i): i=0 gives 100 and i=12 gives 1e-10.
    /// Because they descend, the first admissible trial is the one with the strongest prior pull.
    /// </summary>
    private static readonly double[] Ratios = Enumerable.Range(0, 13)
        .Select(i => Math.Pow(10, 2 - i)).ToArray();

    /// <summary>
    /// Builds one column's result and is shared by Refine and Validate, so Validate can rebuild the
    /// expected column the same way and compare it with the stored one. It picks the first trial
    /// that is both converged and within budget, falling back to the lambda-zero reference. It then
    /// derives flags, the prediction k·w, the distance from the reference weights and the amounts
    /// at the two grid ends.
    /// </summary>
    private static NeuralDosyPhysicalColumn Column(
        int index, double ppm, double[] prior, NeuralDosyPriorAudit audit,
        NeuralDosyPhysicalTrial reference, NeuralDosyPhysicalTrial[] trials,
        Matrix<double> k, Vector<double> y)
    {
        // Here the 5% margin and the epsilon are recorded as separate values, while Refine adds
        // them into one test budget. For example, a residual of 2.0 and ‖y‖=50 give a budget of
        // 2.1 and an epsilon of 5e-9.
        double budget = 1.05 * reference.ResidualL2;
        double epsilon = 1e-10 * Math.Max(1, y.L2Norm());
        // Returns -1 when no trial qualifies, including when the trial list is empty because the
        // prior was unsupported.
        int selected = Array.FindIndex(
            trials, t => t.NumericallyConverged && t.WithinReferenceBudget);
        var coefficients = selected < 0 ? reference : trials[selected];
        var w = DenseVector.OfArray(coefficients.Weights);
        var flags = new List<string>
        {
            "direct23-adaptation-not-native-published-model",
            "independent-model-qualification-failed",
            "scientific-acceptance-unknown",
            "noise-compatibility-unknown",
            "conditional-on-acquired-bmin-not-I0",
            "nnls-residual-budget-is-not-measured-noise"
        };
        if (audit.OutOfGridPositiveCount > 0)
            flags.Add("adapted-prior-outside-reviewed-grid-excluded-not-clamped");
        // Written as a negated comparison so that a NaN mapped amount also counts as unsupported.
        if (!(audit.MappedAmountBeforeNormalization > 0))
            flags.Add("no-supported-neural-prior-physical-only-reference");
        if (selected < 0)
            flags.Add("lambda-zero-physical-only-reference-not-neural-output");
        if (trials.Any(t => !t.NumericallyConverged))
            flags.Add("selection-incomplete-larger-candidate-uncertified");
        // Raised only when the very first trial, at ratio 100, was the one chosen, so no larger
        // lambda was ever tested.
        if (selected == 0 && trials[0].LambdaRatio == Ratios[0])
            flags.Add("lambda-at-largest-tested-value");
        // w has one entry per grid node; any positive amount at either end means the solution
        // touches the edge of the grid.
        if (w[0] > 0) flags.Add("positive-amount-at-lower-grid-boundary");
        if (w[w.Count - 1] > 0) flags.Add("positive-amount-at-upper-grid-boundary");
        if (coefficients.PriorDistanceL2 > 0)
            flags.Add("refined-coefficients-differ-from-mapped-prior");

        return new NeuralDosyPhysicalColumn(
            index, ppm, prior, audit, reference, trials, selected, budget, epsilon,
            (k * w).ToArray(), (w - DenseVector.OfArray(reference.Weights)).L2Norm(),
            w[0], w[w.Count - 1], flags.ToArray());
    }

    /// <summary>Produce a new, parent-pinned direct23+ MATLAB-NNLS candidate revision.</summary>
    public static NeuralDosyDirectRevision Refine(
        NeuralDosyDirectRevision parent, NeuralDosyPhysicalOptions options,
        CancellationToken ct = default, IProgress<string>? progress = null)
    {
        // Cancellation, option and parent checks all run before any copying or numerical work.
        ct.ThrowIfCancellationRequested(); options.Validate();
        NeuralDosyDirectService.ValidateRevision(parent);
        // Only an unrefined parent is accepted, so a refinement is never layered on top of another
        // refinement.
        if (parent.PhysicalRefinement is not null)
            throw new ArgumentException(
                "Select the original direct23 adapted review, not an existing physical refinement.");

        // Durable deep copy; original bytes, prediction, qualification and acceptance facts are never mutated.
        var receiptParent = NeuralDosyDirectPreparation.Copy(parent);
        double[] grid = NeuralDosyPhysical.Grid(options);
        // The grid must be strictly increasing. Two equal adjacent nodes fail the p.First >=
        // p.Second test, as does any zero, negative or non-finite node.
        if (grid.Any(v => !double.IsFinite(v) || v <= 0) ||
            grid.Zip(grid.Skip(1)).Any(p => p.First >= p.Second))
            throw new ArgumentException(
                "Physical measured-D nodes must be distinct finite positive values.");
        Matrix<double> k = NeuralDosyPhysical.Kernel(receiptParent.Input, grid);
        // KᵀK and the squared largest singular value depend only on the grid and the input, so
        // they are computed once and reused for every column.
        Matrix<double> normal = k.TransposeThisAndMultiply(k);
        // Lambda is scaled by this value so the ratios are relative to the kernel's own scale. For
        // example, S[0]=3 gives 9, so ratio 100 gives lambda 900.
        double spectralSquared = Math.Pow(k.Svd(false).S[0], 2);
        var columns = new List<NeuralDosyPhysicalColumn>();
        for (int i = 0; i < receiptParent.Input.Ppm.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Direct23 + physical · {i + 1}/{receiptParent.Input.Ppm.Length} · all23 signed original observations");
            Vector<double> y = NeuralDosyPhysical.Observed(receiptParent.Input, i);
            var (prior, audit) = NeuralDosyPhysical.Prior(
                receiptParent.Output.MeasuredDSi,
                receiptParent.Output.Mean[i], grid);
            // The reference is plain NNLS with a 10000-iteration cap, and only ExitFlag 1 is
            // labelled "completed".
            var physical = MatlabCompatibleNnls.Solve(k, y, ct, null, 10000);
            var reference = NeuralDosyPhysical.Assess(
                k, y, prior, 0, 0, physical.X,
                physical.ExitFlag == 1 ? "completed" : "iteration-limit",
                physical.OuterIterations + physical.InnerIterations, double.PositiveInfinity);
            // An uncertified reference aborts the whole refinement, so no partially refined
            // revision is ever returned.
            if (!reference.NumericallyConverged)
                throw new InvalidOperationException(
                    $"Physical NNLS reference uncertified at column{i}; no direct23 refinement adopted.");
            // For example, a residual of 2 and ‖y‖=0.5 give 1.05·2 + 1e-10·max(1, 0.5) =
            // 2.1000000001.
            double budget = 1.05 * reference.ResidualL2 + 1e-10 * Math.Max(1, y.L2Norm());
            reference = reference with { WithinReferenceBudget = reference.ResidualL2 <= budget };
            var trials = new List<NeuralDosyPhysicalTrial>();
            // The solves are warm-started: the first trial starts from the prior, and each later
            // trial starts from the previous trial's weights.
            var start = prior;
            // With no supported prior the trial list stays empty, and Column falls back to the
            // reference.
            if (audit.MappedAmountBeforeNormalization > 0)
            {
                foreach (double ratio in Ratios)
                {
                    double lambda = spectralSquared * ratio;
                    var solved = NeuralDosyPhysical.Ridge(
                        normal, k.TransposeThisAndMultiply(y), prior, lambda, start, ct);
                    var t = NeuralDosyPhysical.Assess(
                        k, y, prior, lambda, ratio, solved.Weights, solved.Status,
                        solved.Iterations, budget);
                    trials.Add(t);
                    // The loop stops at the first admissible lambda. Validate depends on this
                    // order and requires that only the last stored trial may be admissible.
                    if (t.NumericallyConverged && t.WithinReferenceBudget) break;
                    start = solved.Weights;
                }
            }
            columns.Add(Column(
                i, receiptParent.Input.Ppm[i], prior, audit, reference, trials.ToArray(), k, y));
        }

        var refinement = new NeuralDosyDirectPhysicalRefinement
        {
            ParentCreatedUtc = receiptParent.CreatedUtc,
            ParentRevisionSha256 = ScientificReliability.Hash(receiptParent),
            InputFingerprint = receiptParent.Input.Fingerprint,
            DirectOutputSha256 = ScientificReliability.Hash(receiptParent.Output),
            Options = options with { },
            MeasuredDSi = grid,
            Ppm = [.. receiptParent.Input.Ppm],
            KernelSpectralNormSquared = spectralSquared,
            Columns = [.. columns]
        };
        // The evidence hash covers every other field. Validate recomputes it with EvidenceSha256
        // set to "".
        refinement = refinement with
        {
            EvidenceSha256 = ScientificReliability.Hash(refinement)
        };
        // ParentRevisionSha256 was taken from receiptParent before this change. Validate
        // reproduces that input by restoring ParentCreatedUtc and clearing PhysicalRefinement.
        var revised = receiptParent with { CreatedUtc = DateTimeOffset.UtcNow,
            PhysicalRefinement = refinement };
        // The new revision is checked by the same replay used on load before it is returned.
        refinement.Validate(revised);
        return revised;
    }

    /// <summary>
    /// Replays the refinement from the saved record and the revision. Each Require throws with its
    /// message when its condition fails, so the first mismatch stops validation.
    /// </summary>
    internal static void Validate(
        NeuralDosyDirectPhysicalRefinement saved, NeuralDosyDirectRevision revision)
    {
        saved.Options.Validate(); NeuralDosyDirectService.ValidateBase(revision);
        NeuralDosyDirectPins.Require(
            saved.Schema == "pelbetor.neural-dosy.direct-b23-physical.v1" &&
            saved.Protocol == "direct-b23-neural-prior-positive-ridge-v1" &&
            saved.Status == "requires-review" &&
            saved.ParentRevisionSha256 == ScientificReliability.Hash(revision with
            {
                CreatedUtc = saved.ParentCreatedUtc,
                PhysicalRefinement = null
            }) &&
            saved.InputFingerprint == revision.Input.Fingerprint &&
            saved.DirectOutputSha256 == ScientificReliability.Hash(revision.Output) &&
            saved.EvidenceSha256 == ScientificReliability.Hash(saved with { EvidenceSha256 = "" }) &&
            NeuralDosyPhysical.Equivalent(saved.MeasuredDSi, NeuralDosyPhysical.Grid(saved.Options)) &&
            saved.MeasuredDSi.All(v => double.IsFinite(v) && v > 0) &&
            saved.MeasuredDSi.Zip(saved.MeasuredDSi.Skip(1)).All(p => p.First < p.Second) &&
            saved.Ppm.SequenceEqual(revision.Input.Ppm) &&
            saved.Columns.Length == saved.Ppm.Length,
            "Direct23 physical refinement differs from its own adapted parent, signed observations, reviewed support or protocol.");
        // The kernel is rebuilt from the stored grid, and its scale must be near the archived
        // value before any column is checked.
        var k = NeuralDosyPhysical.Kernel(revision.Input, saved.MeasuredDSi);
        double spectralSquared = Math.Pow(k.Svd(false).S[0], 2);
        NeuralDosyDirectPins.Require(
            NeuralDosyPhysical.Near(saved.KernelSpectralNormSquared, spectralSquared),
            "Direct23 physical kernel scale changed.");
        for (int c = 0; c < saved.Columns.Length; c++)
        {
            var stored = saved.Columns[c];
            var y = NeuralDosyPhysical.Observed(revision.Input, c);
            var (prior, audit) = NeuralDosyPhysical.Prior(
                revision.Output.MeasuredDSi, revision.Output.Mean[c], saved.MeasuredDSi);
            var reference = stored.Reference;
            // The reference must be the lambda-zero solve, and there can be no more trials than
            // there are ratios.
            NeuralDosyDirectPins.Require(
                reference.Lambda == 0 && reference.LambdaRatio == 0 &&
                reference.SolverIterations is >= 0 and <= 100000 &&
                stored.Trials.Length <= Ratios.Length,
                "Invalid direct23 physical reference/trial sequence.");
            // This matches the budget formula in Refine, so WithinReferenceBudget recomputes to
            // the same result.
            double budget = 1.05 * reference.ResidualL2 + 1e-10 * Math.Max(1, y.L2Norm());
            var recomputed = NeuralDosyPhysical.Assess(
                k, y, prior, 0, 0, reference.Weights, reference.SolverStatus,
                reference.SolverIterations, budget);
            NeuralDosyDirectPins.Require(
                recomputed.NumericallyConverged && NeuralDosyPhysical.Equivalent(recomputed, reference),
                "Uncertified/changed direct23 archived NNLS reference.");
            // An unsupported prior must have produced no trials.
            NeuralDosyDirectPins.Require(
                audit.MappedAmountBeforeNormalization > 0 || stored.Trials.Length == 0,
                "Unsupported direct23 prior cannot claim neural influence.");
            var recomputedTrials = new List<NeuralDosyPhysicalTrial>();
            for (int i = 0; i < stored.Trials.Length; i++)
            {
                var archived = stored.Trials[i];
                // Trial i must use Ratios[i], which pins both the order and the lambda. Its
                // iteration count must lie between 0 and 4096, and its status must be one of the
                // four listed values.
                NeuralDosyDirectPins.Require(
                    archived.LambdaRatio == Ratios[i] &&
                    NeuralDosyPhysical.RelativeNear(archived.Lambda, spectralSquared * Ratios[i]) &&
                    archived.SolverIterations is >= 0 and <= 4096 &&
                    archived.SolverStatus is "completed" or "iteration-limit" or
                        "factorization-failed" or "nonfinite-passive-solution",
                    "Direct23 physical trial policy/resource changed.");
                var value = NeuralDosyPhysical.Assess(
                    k, y, prior, archived.Lambda, archived.LambdaRatio, archived.Weights,
                    archived.SolverStatus, archived.SolverIterations, budget);
                NeuralDosyDirectPins.Require(NeuralDosyPhysical.Equivalent(value, archived),
                    "Direct23 physical candidate certificate/residual changed.");
                recomputedTrials.Add(value);
                // Any admissible trial before the last would mean the loop failed to stop early,
                // so only the final trial may be admissible.
                NeuralDosyDirectPins.Require(
                    !value.NumericallyConverged || !value.WithinReferenceBudget ||
                    i == stored.Trials.Length - 1,
                    "Direct23 physical selection passed over largest admissible certified candidate.");
            }
            bool selected = recomputedTrials.Any(t => t.NumericallyConverged && t.WithinReferenceBudget);
            // With a supported prior, either some trial was accepted or all thirteen ratios were
            // tried.
            NeuralDosyDirectPins.Require(
                !(audit.MappedAmountBeforeNormalization > 0) || selected ||
                recomputedTrials.Count == Ratios.Length,
                "Unrecorded direct23 physical lambda trials.");
            // The expected column is rebuilt from the recomputed reference and trials, so flags,
            // prediction and boundary amounts are all checked again.
            var expected = Column(c, revision.Input.Ppm[c], prior, audit, recomputed,
                recomputedTrials.ToArray(), k, y);
            NeuralDosyDirectPins.Require(NeuralDosyPhysical.Equivalent(stored, expected),
                "Direct23 physical prior, selected coefficients, prediction or boundary facts changed.");
        }
    }
}

/// <summary>
/// Runtime settings: paths default to empty strings, Threads to 4 and TimeoutSeconds to 600.
/// </summary>
public sealed record NeuralDosyDirectRuntimeOptions
{
    public string PythonExecutable { get; init; } = "";
    public string RunnerScript { get; init; } = "";
    public string ModelScript { get; init; } = "";
    public string OriginalRunnerScript { get; init; } = "";
    public string DrectSourceDirectory { get; init; } = "";
    public string DreamSourceDirectory { get; init; } = "";
    public string DrectManifestPath { get; init; } = "";
    public string DreamManifestPath { get; init; } = "";
    public string QualificationReceiptPath { get; init; } = "";
    public int Threads { get; init; } = 4;
    public int TimeoutSeconds { get; init; } = 600;

    /// <summary>
    /// Candidate paths are tried in order. The first two are relative to the base directory,
    /// followed by desktop/runtime/neural-direct-b23/runtime.json under the base directory and up
    /// to eight of its ancestors. The first file that exists wins.
    /// </summary>
    public static NeuralDosyDirectRuntimeOptions Discover()
    {
        var locations = new List<string> {
            Path.Combine(AppContext.BaseDirectory, "NeuralDirectB23/runtime.json"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "../../runtime/neural-direct-b23/runtime.json"))
        };
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; directory is not null && i < 9; i++, directory = directory.Parent)
            locations.Add(Path.Combine(directory.FullName,
                "desktop/runtime/neural-direct-b23/runtime.json"));
        // Duplicates are dropped case-insensitively while the first occurrence keeps its place in
        // the order.
        foreach (var file in locations.Distinct(StringComparer.OrdinalIgnoreCase))
            if (File.Exists(file))
            {
                // The 64 KiB size limit is checked before the file is read.
                if (new FileInfo(file).Length > 64 * 1024)
                    throw new InvalidDataException("Direct23 configuration resource limit exceeded.");
                // A JSON null literal deserializes to null and is rejected here.
                return JsonSerializer.Deserialize<NeuralDosyDirectRuntimeOptions>(File.ReadAllBytes(file))
                    ?? throw new InvalidDataException("Empty direct23 configuration.");
            }
        // If no candidate file exists, the defaults are returned.
        return new();
    }
}
