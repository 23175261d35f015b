/*
 * Immutable summary of a distribution holding nullable statistics, amplitude totals and fractions,
 * a point count, a threshold and text fields, plus two init-only moment amplitudes set outside the
 * constructor.
 */
namespace PelbeTor.Core;

public sealed record DistributionMomentSummary(
    double? Peak,
    double? Mean,
    double? HarmonicMean,
    double? Mn,
    double? Mw,
    double? Pdi,
    double IntegratedAmplitude,
    double RetainedAmplitude,
    double RetainedFraction,
    double DomainAmplitudeFraction,
    int Points,
    double RelativeThreshold,
    string ResponseBasis,
    string Notice,
    string Status)
{
    public double MomentAmplitude { get; init; }

    public double MomentAmplitudeFraction { get; init; }
}
