/*
 * Carries the observed-support policy and per-endpoint term limit; Validate accepts only their
 * default values.
 */
namespace PelbeTor.Core;

/// <summary>Explicit observed-support policy: one fixed half-height basis per observed endpoint.</summary>
public sealed record DosyProjectionObservedSupportOptions
{
    public string Policy { get; init; } = "one-fixed-halfheight-basis-per-observed-endpoint-v1";
    public int MaximumTermsPerEndpoint { get; init; } = 1;

    public void Validate()
    {
        // Any other policy string, or a term count such as 0 or 2, throws ArgumentException.
        if (Policy != "one-fixed-halfheight-basis-per-observed-endpoint-v1" || MaximumTermsPerEndpoint != 1) throw new ArgumentException("Observed support requires the explicit fixed one-basis endpoint policy.");
    }
}
