/*
 * Holds one immutable set of CPMG calibration data (echo ordering and times, spatial axis and
 * phase, coil profile, diffusion kernel, measured and effective relaxation values, a ridge factor)
 * together with evidence text and source hashes.
 */
namespace PelbeTor.Core;

/// <summary>
/// Record equality compares the array members by reference, so two calibrations holding equal
/// contents in separate arrays are unequal, and the array elements remain mutable despite the
/// record's init-only properties.
/// </summary>
public sealed record CpmgWorkflowCalibration(
    CpmgPreviewRecipe Processing,
    int[] EchoOrder,
    double[] EchoTimesSeconds,
    int[] SpatialIndices,
    double[] PositionAxis,
    string PositionUnit,
    double[] SpatialPhaseRadians,
    double[] CoilProfile,
    double[][] DiffusionKernel,
    double[] MeasuredD,
    double[] EffectiveT2Seconds,
    double Ridge,
    string EchoOrderEvidence,
    string PhaseEvidence,
    string PositionEvidence,
    string CoilEvidence,
    string CoilSourceHash,
    string KernelEvidence,
    string KernelSourceHash,
    bool PhaseAndSequenceReviewed,
    string AcquisitionSourceHash = "");
