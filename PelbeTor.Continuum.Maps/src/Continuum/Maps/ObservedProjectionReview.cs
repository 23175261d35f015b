/*
 * Holds one reviewed observed-mass projection fit with the identifiers, settings and mass bounds
 * recorded alongside it.
 */
namespace PelbeTor.Continuum.Maps;

/// <summary>
/// Positional record, so equality compares every listed value, using each member's own Equals.
/// </summary>
public sealed record ObservedProjectionReview(
    string SourceRevision,
    string ScientificHash,
    string TargetId,
    string ReviewHash,
    string Calibration,
    string AreaProtocol,
    int ExcludedReferenceColumns,
    double MinimumMass,
    double MaximumMass,
    PelbeTor.Core.ObservedMassProjectionOrder.Result Fit);
