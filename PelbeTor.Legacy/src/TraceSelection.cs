namespace PelbeTor.Desktop;

using System;
using System.Linq;
using System.Text;

/// <summary>One retained source coordinate in the save-ready trace selection.</summary>
/// <param name="Index">One-based source-file observation number.</param>
/// <param name="Coordinate">Acquisition coordinate.</param>
/// <param name="Intensity">Measured intensity.</param>
/// <param name="Included">Whether the observation remains in the selected preview.</param>
public sealed record TraceObservation(
    int Index,
    double Coordinate,
    double Intensity,
    bool Included)
{
    /// <summary>One-based experiment ordinal for a physical-spectrum trace.</summary>
    public int? ExperimentNumber { get; init; }
}

/// <summary>Chemical-shift, ramp, or physical-spectrum trace saved by preprocessing.</summary>
/// <param name="Resonance">Original resonance label when a chemical shift was declared.</param>
/// <param name="Ppm">Declared resonance frequency in parts per million.</param>
/// <param name="Ramp">RAMP trace name, or <c>null</c> when the source has no ramp column.</param>
/// <param name="Scope">Measured interval for ramp ordering proof.</param>
/// <param name="Physical">Whether this is a spectrum over an instrument coordinate.</param>
/// <param name="Encoding">Separator-delimited columns in the persisted trace.</param>
/// <param name="Observations">All source values with their inclusion marker.</param>
public sealed record TraceSelection(
    string? Resonance,
    double? Ppm,
    string? Ramp,
    string? Scope,
    bool Physical,
    string Encoding,
    TraceObservation[] Observations)
{
    /// <summary>Retained points in acquisition order.</summary>
    public TraceObservation[] Selected => Observations.Where(point => point.Included).ToArray();
}
