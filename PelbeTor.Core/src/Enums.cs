namespace PelbeTor.Core;

/// <summary>
/// Classifies what a 2D dataset appears to hold; Unknown is the default when nothing matches.
/// </summary>
public enum Bruker2DDataKind
{
    Unknown,
    AttenuationSeriesCandidate,
    CalculatedDiffusionMap,
    Spectral2D
}

/// <summary>
/// Says whether an issue arose while reading data or while calculating.
/// </summary>
public enum Bruker2DIssueScope
{
    Read,
    Calculate,
    // Names that callers of another version use for the same values.
    InputReadability = Read,
    Source = Read
}

public enum Bruker2DIssueSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>
/// Coherent and Conflict describe how several sources of encoding evidence agree, beyond a single
/// Known value.
/// </summary>
public enum BrukerEncodingEvidenceState
{
    Unknown,
    Known,
    Coherent,
    Conflict,
    NotRequired
}

/// <summary>
/// Unknown is the default, so an undeclared convention is never taken as either form.
/// </summary>
public enum BrukerGradientConvention
{
    Unknown,
    BrukerEffectiveArea,
    PeakAmplitude
}

/// <summary>
/// Undeclared is the default, so a unit is never assumed.
/// </summary>
public enum BrukerGradientUnit
{
    Undeclared,
    GaussPerCentimeter,
    TeslaPerMeter,
    Percent,
    Fraction,
    // Names that callers of another version use for the same values.
    Unknown = Undeclared
}

public enum GradientShape
{
    Rectangular,
    Sine,
    Smsq,
    // Names that callers of another version use for the same values.
    ConstantTrapezoid = Rectangular,
    SineBell = Sine,
    Sine100 = Sine,
    Sinusoidal = Sine,
    SmsqOff = Smsq,
    SquareWave = Smsq,
    Smsq10_100 = Smsq,
    SmoothedSmsq10100 = Smsq,
    Trapezoidal = Smsq,
    ConstantSquare = Smsq,
    BppLorentzChordSquared = Smsq
}

public enum PulseSequence
{
    Pgse,
    SteBpp,
    // Names that callers of another version use for the same values.
    NormalBpp = Pgse,
    Ste = Pgse,
    PgseStimulatingEcho = Pgse,
    StimulatedEcho = SteBpp,
    DoubleEcho = SteBpp,
    BipolarPulsePair = SteBpp,
    PgsteBipolarLongitudinalEddyCurrentDelay = SteBpp
}
