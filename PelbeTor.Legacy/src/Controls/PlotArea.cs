/*
 * Init-only data holders: an annotation at an X position with title, text lines, color, status and
 * an optional monitor point, and a labelled X range with color and info text. String and list
 * properties default to empty values rather than null.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;

namespace PelbeTor.Desktop.Controls;

public sealed class PlotAnnotation
{
    public string Id { get; init; } = string.Empty;
    public double X { get; init; }
    public string Title { get; init; } = string.Empty;
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public Color Color { get; init; } = Color.FromRgb(79, 224, 208);
    public bool HasResult { get; init; }
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a missing monitor point differs from one at zero.
    /// </summary>
    public double? MonitorX { get; init; }
    public double? MonitorY { get; init; }
    public string MonitorSpectrumName { get; init; } = string.Empty;
    public string MonitorInfo { get; init; } = string.Empty;
}

public sealed class PlotMolecularZone
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here checks that MinX ≤ MaxX.
    /// </summary>
    public double MinX { get; init; }
    public double MaxX { get; init; }
    public Color Color { get; init; } = Color.FromRgb(125, 164, 215);
    public string Info { get; init; } = string.Empty;
}
