/*
 * Keeps the desktop app running only while the installation has access. AuthorizeAsync builds a
 * host around an InstallationService, refreshes access, and shows a required support center (or
 * calls gateOverride) when access is denied; only an authorized host is published as Current. Any
 * other startup failure shows a recovery window and returns null. After Attach, a one-minute
 * DispatcherTimer runs CheckAccessAsync, which republishes AccessPresentation through
 * AccessStateChanged and forces the required center on denial or error. Closing the main window
 * disposes the host, which cancels pending refreshes through the shared lifetime token.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using PelbeTor.FirstRun;

namespace PelbeTor.DesktopUi;

public sealed class DesktopAccessHost : IDisposable
{
    /// <summary>
    /// Assigned only after startup authorization succeeds; Dispose clears it only while it still
    /// refers to that instance.
    /// </summary>
    public static DesktopAccessHost? Current { get; private set; }
    public RegistrationPresentation AccessPresentation { get; private set; }
    public event EventHandler? AccessStateChanged;
    private readonly InstallationService service;
    private readonly string name;
    private readonly DispatcherTimer timer;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Stands in for the support center window and receives whether access is required; at startup
    /// its true result still needs service.CurrentAccess().Allowed.
    /// </summary>
    private readonly Func<bool, bool>? gateOverride;
    private readonly CancellationTokenSource lifetime = new();
    private Window? main;
    private SupportCenterWindow? center;
    private Func<Window, Task<bool>>? save;
    /// <summary>
    /// The timer ticks every minute, but RefreshAsync runs only once the clock reaches this
    /// deadline.
    /// </summary>
    private DateTimeOffset nextCheck;
    /// <summary>
    /// Re-entrancy guard: Tick is async void, so a slow refresh could otherwise overlap the next
    /// tick.
    /// </summary>
    private bool checking;
    private bool disposed;

    private DesktopAccessHost(string product, string name, string version)
        : this(CreateService(product, version), name)
    {
    }

    private static InstallationService CreateService(string product, string version)
    {
        // For example, an X64 OSArchitecture gives "Windows x64".
        var platform = "Windows " + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        return new InstallationService(product, version, platform, new ProtectedInstallationStore(product));
    }
    internal DesktopAccessHost(InstallationService service, string name, Func<DateTimeOffset>? clock = null,
        Func<bool, bool>? gateOverride = null)
    {
        // Built from the cached access before any refresh, so AccessPresentation is never null.
        AccessPresentation = RegistrationPresentation.Create(service, service.CurrentAccess());
        this.service = service;
        this.name = name;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.gateOverride = gateOverride;
        // The timer runs on the dispatcher thread and stays stopped until Attach.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += Tick;
    }

    /// <summary>
    /// Returns the host only when access is allowed; on denial, caller cancellation or any other
    /// failure it disposes the host and returns null.
    /// </summary>
    public static async Task<DesktopAccessHost?> AuthorizeAsync(string product, string name, string version, CancellationToken ct = default)
    {
        DesktopAccessHost? host = null;
        try
        {
            host = new DesktopAccessHost(product, name, version);
            if (await host.AuthorizeStartupAsync(ct))
            {
                Current = host; return host;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Recovery window for startup failures. It is marked Skip so the localization pass
            // leaves it alone, because Render sets its texts, including the translated error
            // message.
            var recovery = new Window { Width = 700, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            DesktopUiLocalization.SetSkip(recovery, true);
            var panel = new StackPanel { Margin = new System.Windows.Thickness(24) };
            var explanation = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
            var copy = new Button { Content = "Recuperar / copiar archivos…", Margin = new System.Windows.Thickness(0, 20, 0, 10) };
            copy.Click += (_, _) => SupportCenterWindow.RecoveryCopy(recovery);
            var help = new Button { Content = "Abrir soporte web" };
            help.Click += (_, _) => SupportCenterWindow.OpenWebsite("/soporte");
            panel.Children.Add(copy); panel.Children.Add(help);
            void Render()
            {
                recovery.Title = PelbeTor.Core.UiText.F($"{name} · recuperación de acceso");
                explanation.Text = PelbeTor.Core.UiText.TranslateDisplay(error.Message) + "\n\n" +
                    PelbeTor.Core.UiText.T("Sus proyectos no se han borrado. Puede copiar archivos o contactar con soporte.");
                copy.Content = PelbeTor.Core.UiText.T("Recuperar / copiar archivos…");
                help.Content = PelbeTor.Core.UiText.T("Abrir soporte web");
            }
            var selector = new DesktopLanguageSelector(recovery, Render)
            { Margin = new System.Windows.Thickness(0, 0, 0, 16) };
            // Both items go in at index 0, so the selector ends up above the explanation, which
            // sits above the two buttons.
            panel.Children.Insert(0, explanation);
            panel.Children.Insert(0, selector);
            Render();
            recovery.Content = panel;
            recovery.ShowDialog();
        }

        // Reached on every path that did not return the host.
        host?.Dispose();
        return null;
    }

    internal async Task<bool> AuthorizeStartupAsync(CancellationToken ct = default)
    {
        // Either the caller's token or Dispose cancels the startup refresh.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        var decision = await service.RefreshAsync(startup.Token);
        // Dispose may have run while the refresh was awaited.
        if (disposed) return false;
        UpdateAccessPresentation(decision);
        if (decision.Allowed && service.CurrentAccess().Allowed) return true;
        if (gateOverride is not null) return gateOverride(true) && service.CurrentAccess().Allowed;
        // No main window exists yet, so the dialog has no owner.
        var dialog = new SupportCenterWindow(service, name, true); dialog.ShowDialog();
        UpdateAccessPresentation(); return dialog.AuthorizedToContinue && service.CurrentAccess().Allowed;
    }

    /// <summary>
    /// Call once after AuthorizeAsync returns a host. Closing the main window disposes the host.
    /// </summary>
    public void Attach(Window mainWindow, Func<Window, Task<bool>> saveSession)
    {
        main = mainWindow; save = saveSession;
        main.Closed += (_, _) => Dispose();
        UpdateAccessPresentation();
        // The first timed refresh waits a full CheckAfterSeconds, because startup has just
        // refreshed.
        nextCheck = clock().AddSeconds(service.CheckAfterSeconds); timer.Start();
    }

    /// <summary>
    /// Hands this installation's identity to a staged update through the encrypted, expiring
    /// hand-off file, so the new version starts with the same identity (it still checks access).
    /// </summary>
    public void PrepareControlledUpdate(StagedDesktopUpdate staged) => DesktopIdentityHandoff.Prepare(service.State, staged);

    public void ShowSupport()
    {
        // Only one center exists at a time; asking again focuses the open one.
        if (center is not null) { center.Activate(); return; }
        ShowCenter(false);
    }

    private void ShowCenter(bool required)
    {
        if (main is null || !main.IsLoaded || disposed) return;
        if (gateOverride is not null) { gateOverride(required); return; }
        center = new SupportCenterWindow(service, name, required, save) { Owner = main, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        try
        {
            center.ShowDialog();
            // Required center dismissed without authorization: the application window is closed.
            if (required && !center.AuthorizedToContinue)
            {
                main.Close();
                // Closing raises Closed, which disposes the host, so this runs only if the close
                // did not go through; the required center then reopens through the dispatcher
                // after the current dialog unwinds.
                if (!disposed && main.IsLoaded) main.Dispatcher.BeginInvoke(() => ShowCenter(true));
            }
        }
        finally
        {
            // Cleared so that CheckAccessAsync, which skips while a center is open, resumes.
            center = null;
            if (!disposed) UpdateAccessPresentation();
        }
    }

    private void UpdateAccessPresentation(AccessDecision? decision = null)
    {
        AccessPresentation = RegistrationPresentation.Create(service, decision ?? service.CurrentAccess());
        AccessStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async void Tick(object? sender, EventArgs e) => await CheckAccessAsync();

    internal async Task CheckAccessAsync()
    {
        // Skips the tick when disposed, when a check is already running, or while a center is
        // showing.
        if (disposed || checking || center is not null) return;
        checking = true;
        try
        {
            var decision = service.CurrentAccess();
            // With CheckAfterSeconds 3600, ticks reuse the cached decision for an hour; then one
            // refresh moves the deadline an hour ahead.
            if (clock() >= nextCheck) { decision = await service.RefreshAsync(lifetime.Token); nextCheck = clock().AddSeconds(service.CheckAfterSeconds); }
            if (!disposed) UpdateAccessPresentation(decision);
            // Denial forces the required center; an exception other than cancellation does the
            // same.
            if (!disposed && !decision.Allowed) ShowCenter(true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception) { if (!disposed) ShowCenter(true); }
        finally { checking = false; }
    }

    public void Dispose()
    {
        // Idempotent, because main.Closed and callers can both reach it.
        if (disposed) return;
        disposed = true;
        timer.Stop();
        // Cancels before the service and the source are disposed, so pending refreshes observe
        // cancellation and Cancel never runs on a disposed source.
        lifetime.Cancel();
        service.Dispose();
        lifetime.Dispose();
        if (ReferenceEquals(Current, this)) Current = null;
    }
}
