/*
 * Holds the result record of a procedure-uncertainty run and a sampler that draws correlated
 * Gaussian noise for the current observation. The sampler checks a reviewed noise model once and
 * stores a square root of its covariance. Each Draw then maps independent standard normals through
 * that root, so a seeded Random gives a repeatable sequence of draws.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

public sealed record ProcedureUncertaintyResult
{
    public string Schema { get; init; } = "pelbetor.procedure-uncertainty.v1"; public string Revision { get; init; } = Guid.NewGuid().ToString("N"); public string SourceRevision { get; init; } = "";
    public string InputHash { get; init; } = ""; public string EngineFingerprint { get; init; } = ""; public WorkbenchSignal Input { get; init; } = new([], []); public AnalysisSettings[] CandidateRecipes { get; init; } = [];
    public string Evidence { get; init; } = ""; public bool FrozenPreprocessingReviewed { get; init; } public string Mode { get; init; } = "";
    public string Scope { get; init; } = "shape-conditional-on-frozen-experimental-operator";
    public int Seed { get; init; } public int RequestedSamples { get; init; } public int AcceptedSamples { get; init; } public int RejectedSamples { get; init; }
    /// <summary>
    /// Requested samples that produced no trial entry, e.g. 100 requested with 97 trials gives 3.
    /// </summary>
    public int NotPerformedSamples => RequestedSamples - Trials.Length;
    public bool Complete { get; init; } public string CompletionMeaning { get; init; } = "Numerical refit execution/convergence only; not a complete total uncertainty budget, noise-compatibility test or validation.";
    public string NoiseCompatibility { get; init; } = "Unknown statistical compatibility; covariance is a supplied noise model, not residual acceptance or effective degrees of freedom.";
    public string Identifiability { get; init; } = "Not established by percentile interval, component count or solver convergence.";
    public bool ExperimentalValidation { get; init; }
    public string[] FrozenDecisions { get; init; } = []; public string[] Limitations { get; init; } = [];
    public ForwardNoiseModel Noise { get; init; } = ForwardNoiseModel.Unknown("", "input-response");
    public MethodReview Nominal { get; init; } = null!; public ProcedureTrial[] Trials { get; init; } = []; public ProcedureInterval[] Intervals { get; init; } = [];
    public int[] SelectionCounts { get; init; } = []; public double[] BinAxis { get; init; } = []; public double[] MeanIntegratedWeights { get; init; } = [];
    public double[][] IntegratedBinCovariance { get; init; } = [];
    public string IntegratedAmplitudeUnit { get; init; } = "input-response"; public string CovarianceUnit => IntegratedAmplitudeUnit + "^2";
    public string Notice { get; init; } = "";
}

/// <summary>Reproducible current-observation noise sampler.</summary>
public sealed class GaussianObservationSampler
{
    /// <summary>
    /// Square root R of the covariance with R·Rᵀ equal to the covariance, so R·z carries that
    /// covariance when z is standard normal.
    /// </summary>
    private readonly Matrix<double> root;
    public int Dimension => root.RowCount;
    public GaussianObservationSampler(ForwardNoiseModel noise, int dimension)
    {
        ArgumentNullException.ThrowIfNull(noise);
        noise.Validate(dimension);
        // Refuses to sample from an unreviewed or undocumented model, so a missing covariance is
        // never treated as zero noise.
        if (!noise.Reviewed || string.IsNullOrWhiteSpace(noise.Evidence) || noise.Model == "unknown")
            throw new ArgumentException("A documented reviewed current-observation noise covariance is required; unknown noise is not zero.");
        var raw = noise.Matrix(dimension);
        // The largest diagonal variance, used to normalise the matrix before decomposition.
        double scale = raw.Select((row, i) => row[i]).Max();
        // With every diagonal variance at most zero, the root is all zeros and each draw returns a
        // zero vector.
        if (scale == 0)
        {
            root = Matrix<double>.Build.Dense(dimension, dimension);
            return;
        }
        // Dividing by scale and averaging each entry with its transpose gives an exactly symmetric
        // matrix for the symmetric eigen solver.
        var symmetric = Matrix<double>.Build.Dense(dimension, dimension,
            (i, j) => 0.5 * (raw[i][j] / scale + raw[j][i] / scale));
        var evd = symmetric.Evd(Symmetricity.Symmetric);
        // Negative eigenvalues from rounding are clamped to zero, and √scale undoes the
        // normalisation; raw diag(4,1) gives scale 4, eigenvalues 1 and 0.25, and a root of
        // diag(2,1).
        root = evd.EigenVectors * Matrix<double>.Build.DenseDiagonal(dimension, dimension,
            i => Math.Sqrt(Math.Max(0, evd.EigenValues[i].Real)) * Math.Sqrt(scale));
    }
    public double[] Draw(Random random, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(random);
        ct.ThrowIfCancellationRequested();
        var z = Vector<double>.Build.Dense(Dimension, _ => ScientificUncertainty.DrawStandardNormal(random));
        double[] value = (root * z).ToArray();
        // Rejects NaN or infinite components so they never reach the caller.
        if (value.Any(v => !double.IsFinite(v))) throw new ArithmeticException("Noise draw exceeds finite observation units.");
        return value;
    }
}
