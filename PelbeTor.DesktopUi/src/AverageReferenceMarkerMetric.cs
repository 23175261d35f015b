/*
 * Immutable record pairing one marker's values with its WPF point and label rectangle.
 */
namespace PelbeTor.DesktopUi;

internal sealed record AverageReferenceMarkerMetric(
    int SourceIndex,
    string Name,
    double Ppm,
    double Coordinate,
    System.Windows.Point Point,
    System.Windows.Rect LabelBounds,
    bool MolecularEquivalent);
