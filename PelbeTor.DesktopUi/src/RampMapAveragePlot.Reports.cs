/*
 * Record of one per-ramp reference: source, name, ppm, axis coordinate or null, measured D,
 * reliability and bin width.
 */
using System.Windows;


using PelbeTor.Core;



namespace PelbeTor.DesktopUi;



internal sealed record AverageReferenceCoordinate(int SourceIndex, string SourceReferenceId,
    string SourceLabel, string Name, double Ppm, double? Coordinate, double? MeasuredD, bool Reliable,
    double PpmBinWidth);
