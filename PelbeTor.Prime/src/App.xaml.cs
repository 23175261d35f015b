/*
 * Starts the Prime desktop app and renders report map images. Startup applies localization and
 * theme, installs a handler that logs and reports UI-thread exceptions, then takes one of two
 * paths. With "--smoke" and a following argument, it runs the main window's smoke routine without
 * authorization. Otherwise the access host must authorize first, and then the main window opens a
 * project or the demo. The report provider renders one map to PNG-style bytes through the shared
 * desktop renderer and writes them to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class App : Application
{
    private void Button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Passing null to BeginAnimation removes any running opacity animation; otherwise the
        // animated value would override the local Opacity of 1.
        if (sender is System.Windows.Controls.Button b) { b.BeginAnimation(System.Windows.Controls.Button.OpacityProperty, null); b.Opacity = 1; }
    }
    private void Button_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is System.Windows.Controls.Button b) { b.BeginAnimation(System.Windows.Controls.Button.OpacityProperty, null); b.Opacity = 1; }
    }
    protected override async void OnStartup(StartupEventArgs e)
    {
        DesktopUiLocalization.Install(this, "prime");
        base.OnStartup( e);
        PrimeTheme.Apply(false);
        // This takes effect whenever "--smoke" is present, even when no argument follows it and
        // the smoke run below is skipped.
        if (e.Args.Contains("--smoke")) System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        DispatcherUnhandledException += (s, args) =>
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTorPrime", "logs");
                Directory.CreateDirectory(dir);
                // If logging fails, the empty catch swallows the error so the message box is still
                // shown.
                File.AppendAllText(Path.Combine(dir, "errors.log"), $"{DateTimeOffset.UtcNow} {args.Exception}\n");
            }
            catch { }
            MessageBox.Show(UiText.TranslateDisplay(args.Exception.Message) + "\n" + UiText.T("Los originales no se han modificado."),
                UiText.T("Prime · operación no completada"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the application running instead of terminating.
            args.Handled = true;
        };
        int at = Array.IndexOf(e.Args, "--smoke");
        if (at >= 0 && at + 1 < e.Args.Length)
        {
            var smoke = new MainWindow(); MainWindow = smoke; ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.InvokeAsync(() => smoke.SmokeAsync(e.Args[at + 1]));
            return;
        }
        // Explicit shutdown during authorization stops any window that opens and closes there from
        // ending the app; the mode switches to main-window close only after authorization
        // succeeds.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var host = await DesktopAccessHost.AuthorizeAsync("prime", "PelbeTor Prime",
            typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.12.0");
        if (host is null) { Shutdown(); return; }
        var main = new MainWindow();
        MainWindow = main; ShutdownMode = ShutdownMode.OnMainWindowClose;
        host.Attach(main, main.SaveForAccessRecoveryAsync);
        main.Show();
        int pr = Array.IndexOf(e.Args, "--project");
        // "--project" takes precedence over "--demo" when both are given.
        if (pr >= 0 && pr + 1 < e.Args.Length) await main.OpenProjectPathAsync(e.Args[pr + 1], true);
        else if (e.Args.Contains("--demo")) main.LoadDemo();
    }

}

public sealed partial class AutomaticPrimeZentetixReportProvider : IPrimeZentetixReportFigureProvider
{
    private static readonly System.Threading.SemaphoreSlim PreparationGate = new(1, 1);

    public AutomaticPrimeZentetixReportProvider(string? reportLanguage = null,
        Func<PrimeStudy, PrimeMapOptions, IProgress<string>, CancellationToken, PrimeMap>? createMap = null)
    {
        _reportLanguage = reportLanguage;
        _createMap = createMap;
    }

    private readonly string? _reportLanguage;
    private readonly Func<PrimeStudy, PrimeMapOptions, IProgress<string>, CancellationToken, PrimeMap>? _createMap;

    private static async Task RenderAsync(PrimeStudy study, PrimeMap map, string path, string language, PelbeTor.Core.ReportSpectrumAnnotations? annotations, CancellationToken ct)
    {
        // Renders the map built from the study and map source, then writes the returned bytes to
        // the path, replacing any existing file.
        byte[] bytes = await PelbeTor.DesktopUi.ReportMapRenderer.RenderAsync(null, AutomaticPrimeRampMeanReportProvider.Source(study, map),
            language, ct, true, 0.02, annotations, null).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
    }
}
