using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core.Analysis;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop.Dialogs;

/// <summary>
/// The probe-profile registry: lists the available profiles (built-in, local, project and cloud),
/// shows the selected one's recipe and review, applies it to the displayed ramp, deletes local
/// profiles, and imports or exports the local registry.
/// </summary>
public sealed class ProbeProfilesDialog : Window
{
    private readonly WorkspaceViewModel workspace;
    /// <summary>
    /// The list shows each profile's Name. Selection yields the ProbeProfile object itself.
    /// </summary>
    private readonly ListBox profiles = new() { DisplayMemberPath = nameof(ProbeProfile.Name), MinHeight = 180 };
    private readonly TextBlock details = DialogLayout.Text("");
    private readonly TextBlock status = DialogLayout.Text("");

    public ProbeProfilesDialog(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        Title = "Perfiles de sonda · PelbeTor";
        Width = 760; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(DialogLayout.Text("Registro: " + workspace.ProbeRegistryPath));
        body.Children.Add(profiles);
        body.Children.Add(details);
        var actions = new WrapPanel();
        Add(actions, "Aplicar a la rampa", () =>
        {
            if (Selected is not { } profile) return;
            var review = workspace.ProbeProfileReview(profile);
            // An empty review string applies without asking. Otherwise anything but OK, including
            // closing the message box, aborts without applying.
            if (review.Length > 0 && MessageBox.Show(this, review, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            workspace.ApplyProbeProfile(profile);
            status.Text = "Perfil aplicado: " + profile.Name;
        });
        Add(actions, "Eliminar", () =>
        {
            if (Selected is not { } profile) return;
            // The selection is removed by Id, and the list is then reloaded so it no longer shows
            // the deleted profile.
            workspace.DeleteCustomProbeProfile(profile.Id);
            Reload();
        });
        Add(actions, "Importar…", () =>
        {
            var dialog = new OpenFileDialog { Filter = "JSON|*.json" };
            if (dialog.ShowDialog(this) != true) return;
            workspace.ImportProbeProfiles(dialog.FileName);
            Reload();
        });
        Add(actions, "Exportar…", () =>
        {
            var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "probe-profiles.json" };
            if (dialog.ShowDialog(this) != true) return;
            workspace.ExportProbeProfiles(dialog.FileName);
            status.Text = "Perfiles exportados: " + dialog.FileName;
        });
        body.Children.Add(actions);
        body.Children.Add(status);
        profiles.SelectionChanged += (_, _) => ShowSelected();
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Reload runs last because ShowSelected writes to details, which must already be in the
        // layout.
        Reload();
    }

    private ProbeProfile? Selected => profiles.SelectedItem as ProbeProfile;

    private void Reload()
    {
        profiles.ItemsSource = workspace.AvailableProbeProfiles;
        // Every reload overwrites the status line with the registry diagnostic. This replaces any
        // earlier message, including the result of an import.
        status.Text = workspace.ProbeRegistryDiagnostic;
        ShowSelected();
    }

    private void ShowSelected()
    {
        if (Selected is not { } profile) { details.Text = ""; return; }
        // Description errors are shown in the details pane instead of the status line, so one bad
        // profile does not hide the registry diagnostic.
        try { details.Text = workspace.DescribeProbeProfile(profile) + "\n" + workspace.ProbeCloudRevisionReview(profile); }
        catch (ArgumentException error) { details.Text = error.Message; }
    }

    /// <summary>
    /// Every action runs inside a catch-all, so any failure becomes a status message and the dialog
    /// stays open.
    /// </summary>
    private void Add(Panel panel, string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 6, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) { status.Text = error.Message; }
        };
        panel.Children.Add(button);
    }
}

/// <summary>
/// Cloud probe library: pairs the laboratory account by device code (the browser confirms the
/// code), synchronizes the library, lists inheritance requests and grants, and unpairs.
/// </summary>
public sealed class ProbeCloudDialog : Window
{
    private readonly WorkspaceViewModel workspace;
    private readonly TextBlock summary = DialogLayout.Text("");
    private readonly TextBlock status = DialogLayout.Text("");
    private readonly ListBox requests = new() { MinHeight = 120 };
    /// <summary>
    /// Token source for the pairing in progress. It is cancelled when a new pairing starts or the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? pairing;

    public ProbeCloudDialog(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        Title = "Biblioteca de sondas en la nube · PelbeTor";
        Width = 720; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(summary);
        var actions = new WrapPanel();
        Add(actions, "Asociar cuenta…", PairAsync);
        Add(actions, "Sincronizar", async () => { await workspace.SynchronizeProbeCloudAsync(); status.Text = workspace.ProbeCloudDiagnostic; });
        Add(actions, "Solicitudes y permisos", LoadRequestsAsync);
        Add(actions, "Desvincular", () => { workspace.ForgetProbeCloud(); status.Text = workspace.ProbeCloudDiagnostic; return Task.CompletedTask; });
        body.Children.Add(actions);
        body.Children.Add(requests);
        body.Children.Add(status);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Cancelling on close stops the polling loop. Without it, the loop would keep polling and
        // writing to a closed window.
        Closed += (_, _) => pairing?.Cancel();
        Refresh();
    }

    private void Refresh()
    {
        summary.Text = workspace.ProbeCloudSummary;
        // An existing status message is kept, so an error set by a failed action survives the
        // refresh in the button's finally block.
        if (status.Text.Length == 0) status.Text = workspace.ProbeCloudDiagnostic;
    }

    private async Task PairAsync()
    {
        pairing?.Cancel();
        pairing = new CancellationTokenSource();
        var token = pairing.Token;
        using var client = new ProbeCloudClient();
        var device = await client.StartDevice(token);
        status.Text = $"Confirma el código {device.UserCode} en {device.VerificationUri}.";
        // The complete URI is preferred when the service supplies one. An empty string falls back
        // to the plain verification URI.
        Process.Start(new ProcessStartInfo(device.VerificationUriComplete.Length > 0 ? device.VerificationUriComplete : device.VerificationUri) { UseShellExecute = true });
        // The deadline counts ExpiresIn seconds from when the start response arrived. For example,
        // 600 gives ten minutes of polling.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The interval is floored at one second, so a zero or negative value cannot make the
            // loop poll without pause. Cancellation throws here and Add swallows it silently.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, device.Interval)), token);
            // A null result means the code is not yet confirmed, and polling continues until the
            // deadline.
            if (await client.PollDevice(device, token) is { } identity)
            {
                workspace.AssociateProbeCloud(identity);
                status.Text = workspace.ProbeCloudDiagnostic;
                return;
            }
        }
        status.Text = "El código ha caducado; vuelve a asociar la cuenta.";
    }

    private async Task LoadRequestsAsync()
    {
        // Without a paired identity this throws. Add shows the message in the status line.
        if (workspace.ProbeCloudIdentity is not { } identity) throw new InvalidOperationException("Asocia una cuenta antes de consultar solicitudes.");
        using var client = new ProbeCloudClient();
        var list = await client.Requests(identity);
        // Incoming requests, outgoing requests and grants are flattened into one list in that
        // order.
        requests.ItemsSource = list.Incoming.Concat(list.Outgoing).Concat(list.Grants).ToArray();
    }

    /// <summary>
    /// The clicked button is disabled while its action is awaited, so the same action cannot run
    /// twice at once. Other buttons stay enabled.
    /// </summary>
    private void Add(Panel panel, string label, Func<Task> action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 6, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception error) { status.Text = error.Message; }
            finally { button.IsEnabled = true; Refresh(); }
        };
        panel.Children.Add(button);
    }
}
