using System.Text.Json;
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Self-describing benchmark result: solver identity and measured-kernel identity survive outside the surrounding comparison row.</summary>
public sealed record BenchmarkSolverResult
{
    /// <summary>
    /// Version tag for the serialized shape; a consumer can reject or migrate results whose schema
    /// string differs.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.benchmark-solver.v1";
    public string Method { get; init; } = "";
    public string SettingsHash { get; init; } = "";
    public string MeasuredKernelHash { get; init; } = "";
    public bool Executed { get; init; }
    /// <summary>
    /// Nullable so a run that never executed can report no convergence verdict instead of a false
    /// "did not converge".
    /// </summary>
    public bool? Converged { get; init; }
    public string Status { get; init; } = "";
    public string? ExceptionType { get; init; }
    public string? Error { get; init; }
    public double[] MeasuredD9 { get; init; } = [];
    public double[] IntegratedWeights { get; init; } = [];
    public double[] PredictionsAll { get; init; } = [];
    public int Iterations { get; init; }
    public int? MonoFunctionEvaluations { get; init; }
    public double TrainingScale { get; init; }
    public double? SelectedAlpha { get; init; }
    public double? SolverEstimatedResidualNoise { get; init; }
    /// <summary>
    /// Free-form JSON, so each solver can attach its own diagnostics without changing this record.
    /// </summary>
    public JsonElement? SolverDiagnostics { get; init; }
    public string Representation { get; init; } = "integrated-response-per-atom";
    /// <summary>
    /// MeasuredD9 values are in units of 1e-9 m2/s, so 2.3 means 2.3e-9 m2/s.
    /// </summary>
    public string DUnit { get; init; } = "1e-9 m2/s measured";
    public string AmplitudeUnit { get; init; } = "input-response";
    public string NoiseCompatibility { get; init; } = "unknown-effective-fit-dof-and-prediction-uncertainty";
    public string Identifiability { get; init; } = "not-established";
    public bool ExperimentalValidation { get; init; }
    /// <summary>
    /// Defaults to true, so a result built without setting it is flagged for review rather than
    /// silently accepted.
    /// </summary>
    public bool RequiresReview { get; init; } = true;
    public bool MonoAtSupportBoundary { get; init; }
    /// <summary>Wall time of the timed solve/prediction, excluding input validation/operator setup.</summary>
    public double TimeSeconds { get; init; }
    /// <summary>Managed allocation delta across the same timed solve/prediction.</summary>
    public long ManagedAllocatedBytes { get; init; }
    /// <summary>Private bytes before the timed solve/prediction.</summary>
    public long PrivateBytesBefore { get; init; }
    /// <summary>Private bytes after the timed solve/prediction.</summary>
    public long PrivateBytesAfter { get; init; }
    /// <summary>Cumulative process peak; includes prior work, not a per-fit peak.</summary>
    public long ProcessCumulativePeakWorkingSetBytes { get; init; }
    /// <summary>
    /// Plain-text twin of the XML docs on the timing and memory fields, so a serialized result
    /// still says what those numbers cover; keep it in step if the measurement window changes.
    /// </summary>
    public string ResourceScope { get; init; } = "wall-time and managed-allocation delta for timed solve/prediction, excluding input validation/operator setup; private bytes before/after; cumulative PROCESS peak includes prior work, not per-fit peak";
    public string[] Warnings { get; init; } = [];
}
