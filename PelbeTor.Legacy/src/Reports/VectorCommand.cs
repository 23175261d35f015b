namespace PelbeTor.Desktop.Reports;

/// <summary>Base type for a single vector drawing command.</summary>
internal abstract record VectorCommand;

/// <summary>Straight-line stroke from (<paramref name="X1"/>,<paramref name="Y1"/>) to (<paramref name="X2"/>,<paramref name="Y2"/>).</summary>
internal sealed record VectorLine(
    double X1,
    double Y1,
    double X2,
    double Y2,
    ReportColor Color,
    double Width) : VectorCommand;

/// <summary>Axis-aligned rectangle. One or both of <paramref name="Fill"/>/<paramref name="Stroke"/> may be null.</summary>
internal sealed record VectorRect(
    double X,
    double Y,
    double Width,
    double Height,
    ReportColor? Fill,
    ReportColor? Stroke,
    double LineWidth) : VectorCommand;

/// <summary>Circle with optional fill and a stroke colour/width.</summary>
internal sealed record VectorCircle(
    double X,
    double Y,
    double Radius,
    ReportColor? Fill,
    ReportColor Stroke,
    double Width) : VectorCommand;
