using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelbeTor.DesktopUi;

/// <summary>
/// One captured spectrum: ppm axis, intensity, optional width series, and the gradient.
/// </summary>
public sealed record ReportAttenuatingSpectrum(
    string Key,
    double[] Ppm,
    double[] WidthPpm,
    double[] Intensity,
    double? GradientPercent,
    double MinimumBSi,
    double MaximumBSi,
    double? MinimumDeltaSeconds,
    double? MaximumDeltaSeconds,
    ReportSpectrumContribution[] Contributions,
    bool IsAverage);
