/*
 * Y-axis scaling modes parsed from "auto", "full" and "manual" settings.
 */
namespace PelbeTor.Prime.App;

public enum AcquiredYMode
{
    Auto = 0,
    Full = 1,
    Manual = 2,
}
