/*
 * Declares two positional records that carry Gaussian field support figures per ppm row and per
 * segment; they hold values only and compute nothing.
 */
namespace PelbeTor.Core;

/// <summary>
/// The record does not check its values against each other, so the nullable maximum fields and the
/// two boundary flags are set independently.
/// </summary>
public sealed record GaussianFieldSupportRow(
    int PpmIndex,
    double Ppm,
    double WidthPpm,
    int PpmIntervalSlots,
    int SamplerPpmSupportSlots,
    int PositiveAmplitudePpmSupportSlots,
    int SupportedAxisCells,
    int ZeroSupportCells,
    int ObservedZeroSupportCells,
    double ContinuousObservedAmplitude,
    double DiscreteObservedAmplitude,
    double UnsupportedObservedAmplitude,
    double MaximumUnsupportedDensity,
    int? ObservedMaximumAxisIndex,
    double? ObservedMaximumQ,
    bool ObservedMaximumAtLowerAxisBoundary,
    bool ObservedMaximumAtUpperAxisBoundary);

/// <summary>
/// PpmIndices is an array, so record equality compares it by reference, not by contents.
/// </summary>
public sealed record GaussianFieldSupportSegment(
    int[] PpmIndices,
    double MinimumPpm,
    double MaximumPpm,
    bool EntireSegmentWithoutShapeSupport,
    double ContinuousObservedAmplitude,
    double UnsupportedObservedAmplitude,
    double MaximumUnsupportedDensity);
