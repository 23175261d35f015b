/*
 * Immutable record holding a dalton mass estimate, its optional uncertainty and status, and listed
 * limitations.
 */
namespace PelbeTor.Core;

public sealed record FamilyMassEstimate(
    string ProfileRevision,
    string ProfileHash,
    string Quantity,
    double D9,
    double MassDa,
    double? StandardUncertaintyDa,
    string UncertaintyStatus,
    string[] Limitations)
{
    /// <summary>
    /// Stays null unless set in an object initializer; record equality compares this array by
    /// reference.
    /// </summary>
    public double[][]? InputCovariance { get; init; }

    public string UncertaintyEvidence { get; init; } = "";
}
