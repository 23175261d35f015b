/*
 * Immutable record that bundles identifiers and hashes, a calibration profile and context, a
 * source signal, two distribution measures with moment summaries, and status strings. Callers fill
 * it with object initializers, and any property they leave unset takes the default shown here.
 * Checking is done outside the record by FamilyMolecularWorkflow.Validate.
 */
using System.Text.Json;
using Numerics = System.Numerics;

namespace PelbeTor.Core;

public sealed record FamilyMolecularRevision
{
    public string Schema { get; init; } = "pelbetor.family-molecular-revision.v1";
    /// <summary>
    /// Each instance created without an explicit Revision gets a fresh 32-hex-digit GUID with no
    /// hyphens. A with-expression copies the existing value instead of generating a new one.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string SourceFingerprint { get; init; } = "";
    public string InputHash { get; init; } = "";
    public string EngineFingerprint { get; init; } = ScientificCheckpoint.EngineFingerprint;
    public FamilyCalibrationProfile Profile { get; init; } = new();
    public MolecularFamilyContext Context { get; init; } = new();
    public WorkbenchSignal Source { get; init; } = new([], [], 1, 1, null, null, "", null);
    /// <summary>
    /// This property and the others without an initializer stay at their type's default unless set.
    /// </summary>
    public MethodReview Inversion { get; init; }
    public DistributionMeasure Diffusion { get; init; } = new();
    public DistributionMeasure Molecular { get; init; } = new();
    public DistributionMomentSummary Moments { get; init; }
    public DistributionMomentSummary FullSupportMoments { get; init; }
    public FamilyMassEstimate CentralDiffusionMass { get; init; }
    public ScientificJointUncertainty CoefficientContribution { get; init; }
    public string ResponseEvidence { get; init; } = "";
    public string ExecutionStatus { get; init; } = "completed";
    public string ConvergenceStatus { get; init; } = "unknown";
    public string NoiseCompatibility { get; init; } = "unknown";
    public string Identifiability { get; init; } = "unknown";
    public string ExperimentalValidation { get; init; } = "unknown";
    /// <summary>
    /// Defaults to true, so a record is flagged for review unless a caller explicitly sets false.
    /// </summary>
    public bool RequiresReview { get; init; } = true;
    public string Notice { get; init; } = "";
    /// <summary>
    /// The record enforces nothing itself; every consistency check lives in the workflow.
    /// </summary>
    public void Validate() => FamilyMolecularWorkflow.Validate(this);
}
