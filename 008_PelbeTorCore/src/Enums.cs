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
    Calculate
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
    Conflict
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
    Fraction
}

public enum GradientShape
{
    Rectangular,
    Sine,
    Smsq
}

public enum PulseSequence
{
    Pgse,
    SteBpp
}
