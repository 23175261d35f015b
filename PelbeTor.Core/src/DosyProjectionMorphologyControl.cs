/*
 * Two immutable records that hold projection measurements as plain data, with no logic.
 */
namespace PelbeTor.Core;

/// <summary>
/// Equality compares all three values, and nothing checks ActiveModes against OriginalModes.
/// </summary>
public sealed record DosyProjectionMorphologyControl(
    string Id,
    int ActiveModes,
    int OriginalModes);

/// <summary>
/// Fractions and flags are stored as given, with no range checks.
/// </summary>
public sealed record DosyProjectionResidualEvidence(
    int BoundaryWindowBins,
    double LeftEdgeAreaFraction,
    double RightEdgeAreaFraction,
    bool MaximumAtLeftBoundary,
    bool MaximumAtRightBoundary,
    double UnassignedContinuousAreaFraction,
    double GaussianOvershootAreaFraction,
    double LargestPositiveResidualQ,
    double LargestPositiveResidualRelativeToPeak);
