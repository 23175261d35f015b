/*
 * Immutable record of one gradient interval: start and end times with their gradient strengths.
 */
namespace PelbeTor.Core;

public sealed record GradientSegment(double StartSeconds, double EndSeconds,
    double StartTeslaPerMeter, double EndTeslaPerMeter);
