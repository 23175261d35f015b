namespace PelbeTor.Desktop.Controls;

/// <summary>
/// Semiaxes (A, B, C) of the drawn ellipsoid in units of its largest semiaxis, with the projected
/// outline's major and minor radii. Valid is false for a geometry that cannot be drawn.
/// </summary>
public sealed record GeometryIllustrationMetrics(
    string Classification,
    double A,
    double B,
    double C,
    double ProjectedMajor,
    double ProjectedMinor,
    bool Valid);
