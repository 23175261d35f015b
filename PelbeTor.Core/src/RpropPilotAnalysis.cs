/*
 * Immutable records hold the results of a pilot analysis. RpropDesignComparison nests an array of
 * RpropPilotShot and one RpropFractionPrecision, so a single value carries a design's shots,
 * timing, gradient figures and precision statistics. The records only store data and compute
 * nothing.
 */
namespace PelbeTor.Core;

public sealed record RpropPilotShot(
    int Index,
    double RampFraction,
    GradientWaveform Waveform,
    GradientWaveformSummary Encoding,
    RpropPilotComplex RestrictedSignal,
    double FreeSignal,
    RpropPilotComplex MixedSignal,
    double NumericalRefinementDifference);

/// <summary>
/// Every statistic and the covered count are nullable, so each may be absent, while Replicates,
/// Status and Interpretation must always be given.
/// </summary>
public sealed record RpropFractionPrecision(
    double? StandardError,
    double? IntervalHalfWidth95,
    double? EmpiricalBias,
    double? EmpiricalRootMeanSquareError,
    int? Covered,
    int Replicates,
    double? Coverage,
    double? CoverageWilsonLower95,
    double? CoverageWilsonUpper95,
    string Status,
    string Interpretation);

/// <summary>
/// WithinDeclaredLimits is stored as passed in; the record does not derive it from the maximum
/// gradient or slew fields.
/// </summary>
public sealed record RpropDesignComparison(
    string Design,
    string Observable,
    RpropPilotShot[] Shots,
    double ActualSeconds,
    double ActualGradientSquaredIntegralTotal,
    double GradientDutyFraction,
    double MaximumGradientTeslaPerMeter,
    double MaximumSlewTeslaPerMeterPerSecond,
    bool WithinDeclaredLimits,
    double FreeTailFraction,
    double RestrictedTailMagnitude,
    RpropFractionPrecision ConditionalFractionPrecision);
