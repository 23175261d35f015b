/*
 * Holds a precommitted joint reconstruction request whose fields start empty, at 1 or at fixed
 * labels until set by an initializer. The request exposes a hash-based fingerprint, delegates its
 * validation to ScientificJointReconstruction and can copy itself into a detached snapshot. A
 * second record holds a run's iteration count, product counts, elapsed time and allocated bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// A precommitted reconstruction request. It binds the measured decay window, calibration, preparation, factors,
/// row partitions, candidate recipe and noise model before a scientific verdict exists.
/// </summary>
public sealed record ScientificJointReconstructionRequest
{
    public string Schema { get; init; } = "pelbetor.joint-reconstruction.request.v1";
    public double[] BSi { get; init; } = [];
    public double[] Ppm { get; init; } = [];
    public double[][] SignedSpectra { get; init; } = [];
    public int[] TrainingRows { get; init; } = [];
    public int[] SelectionRows { get; init; } = [];
    public int[] TestRows { get; init; } = [];
    public ScientificJointReconstructionRecipe Recipe { get; init; } = new();
    public double ReferenceFactor { get; init; } = 1;
    public double TemperatureFactor { get; init; } = 1;
    public string SourceHash { get; init; } = "";
    public string PreparationId { get; init; } = "";
    public string Evidence { get; init; } = "";
    public bool StationarySampleReviewed { get; init; }
    public bool Synthetic { get; init; }
    public string Scenario { get; init; } = "user-measured-region";
    public string Operator { get; init; } = "measured-single-b-exp(-b*Dsi)";
    public string NoiseModel { get; init; } = "unknown";
    /// <summary>
    /// Null means no independent per-cell sigma was supplied; the type lets this case differ from a
    /// sigma of zero.
    /// </summary>
    public double? IndependentCellSigma { get; init; }
    public string NoiseEvidence { get; init; } = "";
    public ScientificJointReconstructionTruth? Truth { get; init; }

    /// <summary>
    /// Recomputed from the current record on every read rather than stored, and marked JsonIgnore
    /// so serialized JSON does not include it.
    /// </summary>
    [JsonIgnore] public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => ScientificJointReconstruction.Validate(this);

    /// <summary>
    /// A bare with expression would share the array instances with the source. Every array, each
    /// spectrum row and the two Truth arrays are copied, so later edits to the source do not reach
    /// the snapshot. Recipe and the other Truth members get only a shallow record copy.
    /// </summary>
    public ScientificJointReconstructionRequest Snapshot() => this with
    {
        BSi = BSi.ToArray(),
        Ppm = Ppm.ToArray(),
        SignedSpectra = SignedSpectra.Select(r => r.ToArray()).ToArray(),
        TrainingRows = TrainingRows.ToArray(),
        SelectionRows = SelectionRows.ToArray(),
        TestRows = TestRows.ToArray(),
        Recipe = Recipe with {},
        Truth = Truth is null ? null : Truth with
        {
            MeasuredD9 = Truth.MeasuredD9.ToArray(),
            IntegratedBinWeights = Truth.IntegratedBinWeights.Select(r => r.ToArray()).ToArray()
        }
    };
}

public sealed record ScientificJointReconstructionCost(
    int Iterations, long KernelProducts, long KernelScalarProducts,
    long RegularizationScalarProducts, double ElapsedSeconds,
    long ManagedAllocatedBytes, string Scope)
{
    /// <summary>
    /// This is not a constructor parameter, so it stays true unless an object initializer sets it.
    /// </summary>
    public bool ExactKernelWorkKnown { get; init; } = true;
}
