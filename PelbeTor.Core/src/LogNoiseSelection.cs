/*
 * The noise-selection protocol, its thresholds, and the background, sigma and S/R observations.
 */
namespace PelbeTor.Core;

public sealed record LogNoiseObservation(double? Background, double? Sigma, double? Snr, int OffPeakWindows);

public sealed record LogNoiseSelection(string Protocol, double MinimumSnr, int MinimumDistinctLevels, LogNoiseObservation[] Observations);
