namespace PelbeTor.Core;

/// <summary>
/// Where the calibration of a DOSY map comes from: values entered in the settings, or the
/// automatic route through detected standards and reactivity.
/// </summary>
public enum CalibrationSourceMode
{
    Manual,
    AutomaticStandardsAndReactivity
}
