/*
 * Collects compile-time string constants used as identifiers; referencing assemblies embed these
 * values, so changing one requires rebuilding them.
 */
namespace PelbeTor.Continuum.Contracts;

public static class BrukerProtocol
{
    public const string Import = "pelbetor.continuum.bruker-import.v1";
    public const string Explicit2D = "pelbetor.continuum.bruker-2rr-encoding.v1";
    public const string Reader = "continuum-bruker-signed-fv-v1";
    public const string TboCalibrationId =
        "TBO_HDO_20260904_temperature_adjusted_v1";
}
