/*
 * Carries frozen report choices as one sealed record: five boolean flags, a string array of paths
 * and an illustrative response string.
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
    private sealed record FrozenReportChoice(
        bool Previous,
        bool Archived,
        bool Batch,
        string[] Paths,
        bool Figure,
        bool Components,
        string IllustrativeResponse);
}
