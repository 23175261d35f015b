namespace PelbeTor.Core.IO;

/// <summary>
/// Unlike BrukerGradientUnit, this has no undeclared member, so a list must state its unit.
/// </summary>
public enum GradientListUnit
{
    Percent,
    Fraction,
    GaussPerCentimeter,
    TeslaPerMeter,
    /// <summary>Percent of a calibrated maximum gradient.</summary>
    MaxPercent,
    /// <summary>Fraction (1 = 100 %) of a calibrated maximum gradient.</summary>
    MaxFraction,
    /// <summary>Percent values whose 100 % is given in mT/m.</summary>
    PercentMilliTeslaPerMeter
}
