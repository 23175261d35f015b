using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>
/// Shown after a scope report export: where the exported files are (the scope's root folder),
/// with the newest files listed, a copy of the path and a button that opens the folder, so the
/// outputs can be handed to other analysis tools. Nothing is changed or sent anywhere.
/// </summary>
public sealed class AnalyticsHandoffWindow : Window
{
    private readonly TextBox path = new() { Name = "HandoffFolder", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly ListBox files = new() { Name = "HandoffFiles", MinHeight = 160, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public AnalyticsHandoffWindow(Window owner, string product, string scopeRoot)
    {
        Owner = owner;
        Title = product + L(" · archivos exportados", " · exported files");
        Width = 720; Height = 520; MinWidth = 460; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        DesktopUiLocalization.SetSkip(this, true);
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("El informe se ha exportado en esta carpeta. Puede abrirla o copiar su ruta para usar los archivos en otras herramientas de análisis.", "The report was exported to this folder. Open it or copy its path to use the files in other analysis tools.") });
        path.Text = Path.GetFullPath(scopeRoot);
        top.Children.Add(path);
        var actions = new WrapPanel();
        var open = new Button { Name = "OpenHandoffFolder", Content = L("Abrir carpeta", "Open folder"), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
        var copy = new Button { Name = "CopyHandoffFolder", Content = L("Copiar ruta", "Copy path"), Padding = new Thickness(10, 5, 10, 5) };
        open.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the folder path instead of running it as a
            // program. A failure is shown in the status line rather than thrown.
            try { Process.Start(new ProcessStartInfo(path.Text) { UseShellExecute = true }); }
            catch (Exception error) { status.Text = error.Message; }
        };
        copy.Click += async (_, _) =>
        {
            var result = await DesktopClipboard.CopyTextAsync(path.Text);
            status.Text = UiText.TranslateDisplay(result.MessageSource);
        };
        actions.Children.Add(open); actions.Children.Add(copy);
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        // Bottom-docked children stack from the edge in the order they are added, so status sits
        // at the very bottom with the actions above it.
        root.Children.Add(status);
        root.Children.Add(actions);
        // Added last, so the DockPanel's default fill gives the list all the space left between
        // the top and bottom docks.
        root.Children.Add(files);
        // Sorting reads the whole tree before any item is added, so an IO or access error leaves
        // the list empty. Only the 200 newest files are shown.
        try
        {
            // Newest first, so the files this export just wrote lead the list.
            foreach (var file in new DirectoryInfo(path.Text).EnumerateFiles("*", SearchOption.AllDirectories)
                         .OrderByDescending(f => f.LastWriteTimeUtc).Take(200))
                files.Items.Add($"{Path.GetRelativePath(path.Text, file.FullName)} · {file.LastWriteTime.ToString("g", UiText.Culture)}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            status.Text = error.Message;
        }
    }

    /// <summary>
    /// Only the exact value "es" selects Spanish. Any other language value gets English.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
}
