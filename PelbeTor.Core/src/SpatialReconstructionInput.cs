/*
 * Positional record grouping complex echo arrays, echo order, timing, spatial axes, a reviewed
 * kernel, hash, evidence text and review flag.
 */
namespace PelbeTor.Core;

public sealed record SpatialReconstructionInput(
 double[][] Real,
 double[][] Imaginary,
 int[] EchoOrder,
 bool[] ReverseReadout,
 double EchoSpacingSeconds,
 double ObserveMHz,
 double CarrierPpm,
 double[] PositionAxis,
 double[] SpatialPhaseRadians,
 double[] MeasuredD,
 double[][] ReviewedKernel,
 string SequenceHash,
 string KernelEvidence,
 bool Reviewed);
