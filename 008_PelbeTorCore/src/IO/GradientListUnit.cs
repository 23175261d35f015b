namespace PelbeTor.Core.IO;

/// <summary>
/// Unlike BrukerGradientUnit, this has no undeclared member, so a list must state its unit.
/// </summary>
public enum GradientListUnit
{
    Percent,
    Fraction,
    GaussPerCentimeter,
    TeslaPerMeter
}
