/*
 * Immutable drawing command records: a point path with color and width, a rectangular clip region,
 * and a data-free restore marker.
 */
namespace PelbeTor.Desktop.Reports;

internal sealed record VectorPath(ReportPoint[] Points, ReportColor Color, double Width) : VectorCommand;

internal sealed record VectorClip(double X, double Y, double Width, double Height) : VectorCommand;

internal sealed record VectorRestore : VectorCommand;
