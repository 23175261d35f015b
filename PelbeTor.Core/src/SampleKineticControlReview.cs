/*
 * Holds the result of reviewing repeated controls over time in an init-only record:
 * per-observation arrays (indices, time midpoints, signed and relative responses, relative
 * covariance) next to fitted slope, predicted responses, constant-model test results and status
 * strings. The nullable statistics stay null, and the status strings keep their defaults, until
 * the producer sets them at construction.
 */
using System;
namespace PelbeTor.Core;
/// <summary>Constant-response and response-rate review of repeated controls.</summary>
public sealed record SampleKineticControlReview
{
 /// <summary>
 /// The getters return the stored arrays themselves, so element writes by a caller change this
 /// record, and record equality compares these arrays by reference.
 /// </summary>
 private readonly double[] signedResponse=Array.Empty<double>();private readonly double[]relativeResponse;private readonly int[]observationIndices=Array.Empty<int>();
 public string GroupId{get;init;}="";public string EncodingHash{get;init;}="";public int[]ObservationIndices{get{return observationIndices;}init{observationIndices=value;}}
 public double[] TimeMidpointsSeconds{get{return timeMidpointsSeconds;}init{timeMidpointsSeconds=value;}}public double[] SignedResponse{get{return signedResponse;}init{signedResponse=value;}}
 public double[] RelativeResponse{get{return relativeResponse;}init{relativeResponse=value;}}private readonly double[]timeMidpointsSeconds=Array.Empty<double>();private readonly double[][]relativeResponseCovariance;
 /// <summary>
 /// A with-expression copies field references, so the copy shares these arrays and covariance rows
 /// with the original.
 /// </summary>
 public double[][] RelativeResponseCovariance{get{return relativeResponseCovariance;}init{relativeResponseCovariance=value;}}
 public string NormalizationScope{get;init;}="signed response divided by earliest control; covariance is first-order delta-method with its shared denominator, never independent ratio errors";
 /// <summary>
 /// Null in any nullable statistic means the producer did not supply it.
 /// </summary>
 public string NormalizationStatus{get;init;}="unknown-denominator-noise";public double? SignalSlopePerSecond{get;init;}public double? SignalSlopeStandardUncertainty{get;init;}
 public double? PredictedInitialResponse{get;init;}public double? PredictedFinalResponse{get;init;}public double? FractionalResponseChange{get;init;}public double? FractionalResponseChangeStandardUncertainty{get;init;}
 public double? ApparentFractionalResponseRatePerSecond{get;init;}public double? ApparentFractionalRateStandardUncertainty{get;init;}public double? ConstantModelChiSquared{get;init;}public int? ConstantModelDegreesOfFreedom{get;init;}
 public double? ConstantModelPValue{get;init;}public bool? ConstantResponseNoiseCompatible{get;init;}public string NoiseCompatibilityStatus{get;init;}="unknown-no-adequate-noise-model";
 public bool? TimeVariationDetected{get;init;}public bool? OperationalThresholdExceeded{get;init;}public string Status{get;init;}="insufficient-controls";
 /// <summary>
 /// FailedControls defaults to an empty array, so an unset list reads as empty rather than null.
 /// </summary>
 public string RateAvailability{get;init;}="unavailable-no-quantitative-domain-review";string[]failedControls=Array.Empty<string>();public string[] FailedControls{get{return failedControls;}init{failedControls=value;}}
}
