/*
 * Immutable records carry gradient waveform data with no behavior of their own: a computed summary
 * of one waveform, a named proposal grouping several waveforms with a rationale, and a set of
 * instrument limits. Units exist only in property names, so callers must convert values before
 * setting them. String and array properties start empty, not null, so readers can iterate or
 * compare them without null checks.
 */
using System;
namespace PelbeTor.Core
{
public sealed record GradientWaveformSummary
{
    public string WaveformHash { get; init; } = "";
    public double EchoTimeSeconds { get; init; }
    public double GammaRadiansPerSecondTesla { get; init; }
    public double BSi { get; init; }
    public double TerminalQRadiansPerMeter { get; init; }
    public double PeakAbsoluteQ { get; init; }
    public bool EchoBalanced { get; init; }
    public double CoherenceTimeIntegralSeconds { get; init; }
    public bool StaticOffsetRefocused { get; init; }
    public double PhysicalAreaTeslaSecondPerMeter { get; init; }
    public double EffectiveAreaTeslaSecondPerMeter { get; init; }
    public double EffectiveFirstMomentTeslaSecondSquaredPerMeter { get; init; }
    public double PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared { get; init; }
    public double GradientOnSeconds { get; init; }
    public double MaximumAbsoluteGradientTeslaPerMeter { get; init; }
    public double MaximumFiniteSlewTeslaPerMeterPerSecond { get; init; }
    public bool HasGradientSteps { get; init; }
    /// <summary>
    /// Both arrays default to the shared empty instance, so a summary that was never filled reports
    /// zero pieces and zero limitations rather than null.
    /// </summary>
    public GradientEffectivePiece[] EffectivePieces { get; init; } = Array.Empty<GradientEffectivePiece>();
    public string[] Limitations { get; init; } = Array.Empty<string>();
}
public sealed record GradientProposal
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public GradientWaveform[] Waveforms { get; init; } = Array.Empty<GradientWaveform>();
    public string Rationale { get; init; } = "";
}
public sealed record GradientInstrumentConstraints
{
    /// <summary>
    /// Defaults to one scan per shot; every other numeric limit here defaults to zero unless set.
    /// </summary>
    public int ScansPerShot { get; init; } = 1;
    public double RepetitionSeconds { get; init; }
    public double TimeBudgetSeconds { get; init; }
    public double MaximumGradientTeslaPerMeter { get; init; }
    public double MaximumSlewTeslaPerMeterPerSecond { get; init; }
    public double MaximumEchoTimeSeconds { get; init; }
    public double MaximumGradientDutyFraction { get; init; }
    public double MaximumTotalGradientSquaredIntegral { get; init; }
    /// <summary>
    /// Unlike the other limits, this tolerance has a nonzero default of 0.02, which as a relative
    /// fraction is two percent.
    /// </summary>
    public double ThermalMatchRelativeTolerance { get; init; } = 0.02;
    public string HardwareLimitsEvidence { get; init; } = "";
    public string ThermalProxyEvidence { get; init; } = "";
}}
