/*
 * Describes a refit-based coverage interval whose bounds and Covered flag are nullable, so they
 * may be absent.
 */
namespace PelbeTor.Core;

public sealed record BenchmarkCoverageInterval(
    double? LowerD9,
    double? UpperD9,
    int RequestedRefits,
    int UsableRefits,
    bool Available,
    bool? Covered,
    string Conditioning,
    string Status)
{
    public int ResamplingSeed { get; init; }
    /// <summary>
    /// Omitting Refits yields an empty array rather than null.
    /// </summary>
    public BenchmarkCoverageRefit[] Refits { get; init; } = Array.Empty<BenchmarkCoverageRefit>();
}
