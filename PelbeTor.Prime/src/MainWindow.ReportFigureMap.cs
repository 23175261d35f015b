/*
 * Holds a report figure selection as a sealed record that pairs map options with a string array of
 * ramps.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{
    private sealed record ReportFigureSelection(
        ReportMapOptions Options,
        string[] Ramps);
}
