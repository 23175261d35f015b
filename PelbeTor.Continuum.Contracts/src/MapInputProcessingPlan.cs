/*
 * Holds immutable map input processing settings: method, review flag and provenance.
 */
namespace PelbeTor.Continuum.Contracts;

public sealed record MapInputProcessingPlan
{
    public string Method { get; init; } = "";
    public bool Reviewed { get; init; }
    public string Provenance { get; init; } = "";
}
