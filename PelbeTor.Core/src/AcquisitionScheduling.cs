/*
 * Immutable records for planning a diffusion acquisition: one gathers the diffusivity range, pilot
 * noise, scan timing budget and pulsed-gradient hardware limits, and the other describes one
 * planned shot with its b-value, gradient strength and expected signal-to-noise.
 */
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>
/// EvolvingSample, Seed and the gyromagnetic ratio take default values when omitted, and the
/// gyromagnetic ratio is in radians per second per tesla.
/// </summary>
public sealed record AcquisitionPlanningInput(
    double SlowestD,
    double FastestD,
    int Points,
    double TargetFinalFraction,
    double PilotInitialSignal,
    double PilotNoiseSd,
    int PilotScans,
    int Scans,
    double RepetitionSeconds,
    double TimeBudgetSeconds,
    double GmaxTeslaPerMeter,
    double SmallDeltaSeconds,
    double BigDeltaSeconds,
    double OtherGradientOnSeconds,
    double MaximumGradientDutyFraction,
    string HardwareEvidence,
    bool RectangularPgseReviewed,
    bool EvolvingSample = false,
    int Seed = 73019,
    double GammaRadiansPerSecondTesla = 267_522_187.44);

/// <summary>
/// RampIndex is nullable, so a shot can have no ramp position.
/// </summary>
public sealed record AcquisitionShot(
    int Order,
    int? RampIndex,
    bool LowBControl,
    double BSi,
    double GradientTeslaPerMeter,
    double SlowSignalToNoise,
    double FastSignalToNoise);
