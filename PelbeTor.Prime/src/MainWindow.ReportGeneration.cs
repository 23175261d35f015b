/*
 * Pairs a frozen report context with its frozen export in one sealed record, so both can be passed
 * together.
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
    private sealed record FrozenReportPublication(
        FrozenPrimeReportContext Context,
        FrozenPrimeReportExport Export);
}
