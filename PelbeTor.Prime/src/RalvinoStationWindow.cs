/*
 * The window holds at most one prepared plan and runs at most one step at a time. Prepare and
 * Execute both go through RunAsync, which refuses to start while a step is running or while the
 * host reports that it is busy, and which owns the cancellation source. After every step, whether
 * it succeeded, failed or was cancelled, Execute is enabled only when IsCurrent approves the plan:
 * the plan is executable, its source context hash equals the host's current hash, and the host
 * offers execution. A successful execution discards the plan, so running again requires a new
 * preparation.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.SharedUI;

/// <summary>
/// Ralvino's station: the user names the output folder, the program prepares a plan for the open
/// study (shown with its validation issues) and only an explicitly executed, still current plan is
/// run. The window reaches the program only through its host.
/// </summary>
public sealed class RalvinoStationWindow : Window
{
    readonly RalvinoStationUiHost host;
    /// <summary>
    /// Language flag chosen once; every visible text picks its Spanish or English form from it.
    /// </summary>
    readonly bool es;
    readonly TextBox request = new();
    readonly TextBlock context = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock planText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button prepare, execute, cancel;
    /// <summary>
    /// Non-null only while a step runs; it blocks new steps and turns a close attempt into a
    /// cancellation.
    /// </summary>
    CancellationTokenSource? running;
    /// <summary>
    /// The last prepared plan; null before any preparation, while a new one is being prepared, and
    /// after a successful execution.
    /// </summary>
    RalvinoStationUiPlan? plan;

    public RalvinoStationWindow(Window owner, RalvinoStationUiHost host, string language, string? initialFolder)
    {
        Owner = owner; this.host = host; es = language == "es";
        // Takes the application's Window style explicitly, because an implicit style keyed to
        // Window does not apply to a derived window type.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = es ? "Ralvino · estación local" : "Ralvino · local station";
        Width = 900; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        request.Text = initialFolder ?? "";
        prepare = new Button { Content = es ? "Preparar plan" : "Prepare plan", Margin = new Thickness(0, 0, 8, 0) };
        prepare.SetResourceReference(StyleProperty, "Primary");
        execute = new Button { Content = es ? "Ejecutar plan revisado" : "Execute reviewed plan", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        cancel = new Button { Content = es ? "Cancelar" : "Cancel", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        var close = new Button { Content = es ? "Cerrar" : "Close", IsCancel = true };
        var browse = new Button { Content = es ? "Elegir carpeta…" : "Choose folder…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = es ? "Carpeta de salida del plan" : "Plan output folder" };
            if (dialog.ShowDialog(this) == true) request.Text = dialog.FolderName;
        };
        prepare.Click += async (_, _) => await RunAsync(PrepareAsync);
        execute.Click += async (_, _) => await RunAsync(ExecuteAsync);
        // Only signals the token; the buttons are reset by RunAsync's finally block when the step
        // ends.
        cancel.Click += (_, _) => running?.Cancel();
        close.Click += (_, _) => Close();
        Closing += (_, e) => { if (running is not null) { e.Cancel = true; running.Cancel(); } };
        var body = new StackPanel
        {
            Children =
            {
                context,
                new TextBlock { Text = es ? "Carpeta de salida del plan" : "Plan output folder", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) },
                request, browse,
                new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { prepare, execute, cancel, close } },
                planText, status,
            }
        };
        Content = new ScrollViewer { Content = body, Padding = new Thickness(20), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        RefreshContext();
    }

    void RefreshContext()
    {
        // Shows the host's scientific title followed by one "key: value" line per fact.
        var scientific = host.ScientificContext();
        context.Text = scientific.Title + "\n" + string.Join("\n", scientific.Facts.Select(f => $"{f.Key}: {f.Value}"));
    }

    async Task RunAsync(Func<CancellationToken, Task> step)
    {
        if (running is not null) return;
        // Returns before the cancellation source is created, so there is no state to reset.
        if (host.IsBusy()) { status.Text = es ? "Prime está ocupado; espere a que termine la operación actual." : "Prime is busy; wait for the current operation to finish."; return; }
        running = new CancellationTokenSource();
        prepare.IsEnabled = execute.IsEnabled = false; cancel.IsEnabled = true;
        try { await step(running.Token); }
        catch (OperationCanceledException) { status.Text = es ? "Cancelado." : "Cancelled."; }
        catch (Exception error) { status.Text = UiText.TranslateDisplay(error.Message); }
        finally
        {
            running.Dispose(); running = null;
            prepare.IsEnabled = true; cancel.IsEnabled = false;
            // Re-checked after every outcome, so a failed or cancelled step, or a study that
            // changed meanwhile, leaves Execute disabled.
            execute.IsEnabled = IsCurrent(plan);
        }
    }

    /// <summary>A plan may run only while it is executable and was prepared for the study as it is now.</summary>
    bool IsCurrent(RalvinoStationUiPlan? candidate) =>
        candidate is { CanExecute: true } && candidate.SourceContextSha256 == host.ContextSha256() && host.ExecuteAsync is not null;

    async Task PrepareAsync(CancellationToken ct)
    {
        // A host without a PrepareAsync delegate cannot prepare plans, and the step fails with
        // that message on the status line.
        var prepareAsync = host.PrepareAsync ?? throw new InvalidOperationException(es ? "Esta estación no prepara planes." : "This station does not prepare plans.");
        if (string.IsNullOrWhiteSpace(request.Text)) throw new InvalidOperationException(es ? "Elija la carpeta de salida." : "Choose the output folder.");
        // The context is refreshed before preparing, so the facts on screen match the study the
        // plan is built against.
        RefreshContext();
        // Dropped first, so a failed or cancelled preparation leaves no earlier plan that could be
        // executed.
        plan = null;
        var prepared = await prepareAsync(request.Text.Trim(), ct);
        plan = prepared;
        // Issues are joined with a line break and "· ": ["A", "B"] gives "Review: A" on one line
        // and "· B" on the next.
        planText.Text = prepared.Summary + "\n" + (es ? "Carpeta de salida: " : "Output folder: ") + prepared.OutputDirectory +
            (prepared.ValidationIssues.Count == 0 ? "" : "\n" + (es ? "Revise: " : "Review: ") + string.Join("\n· ", prepared.ValidationIssues));
        status.Text = prepared.CanExecute
            ? (es ? "Plan preparado. Revíselo antes de ejecutarlo." : "Plan prepared. Review it before executing.")
            : (es ? "El plan no puede ejecutarse tal como está." : "The plan cannot be executed as it stands.");
    }

    async Task ExecuteAsync(CancellationToken ct)
    {
        // Copied to a local so the plan that is executed is the same one IsCurrent checked.
        var current = plan;
        if (!IsCurrent(current)) throw new InvalidOperationException(es ? "El estudio cambió o el plan no es ejecutable; prepárelo de nuevo." : "The study changed or the plan is not executable; prepare it again.");
        // Progress created on the UI thread sends its reports back to that thread, so the host can
        // update the status line from any thread.
        var progress = new Progress<string>(text => status.Text = text);
        // The null-forgiving operators rest on IsCurrent, which has just confirmed both the plan
        // and host.ExecuteAsync.
        var result = await host.ExecuteAsync!(current!, progress, ct);
        // Cleared only on success; if execution throws, the plan is kept and RunAsync decides
        // again whether it is still current.
        plan = null;
        status.Text = result;
    }
}
