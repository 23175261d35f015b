/*
 * Declares compile-time string constants for batch-related identifiers; because they are const,
 * callers compile their values in.
 */
namespace PelbeTor.Continuum.Contracts;

public static class BatchProtocol
{
    public const string Project = "pelbetor.continuum.batch-project.v1";
    public const string Run = "pelbetor.continuum.batch-run.v1";
    public const string Reference = "pelbetor.continuum.local-ttms.v1";
    public const string Correction = "kk2-fttms-times-293-over-T-v1";
}
