/*
 * Builds an account-and-access window entirely in code, with no XAML. It reads the Windows
 * authorization state from the desktop access host and the probe-cloud summary from the workspace,
 * and shows text in Spanish or English. Buttons open website pages for register, account, recover
 * or verify through `Open`, which reports success or failure in a status line at the bottom. Other
 * buttons open the support view and a probe pairing dialog.
 */
using PelbeTor.Core;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.DesktopUi;
namespace PelbeTor.Desktop.Dialogs;
public sealed class AccountAccessDialog : Window
{
    private readonly WorkspaceViewModel workspace;
    /// <summary>
    /// Feedback line that `Open` writes to. It is added as the last child of the scrolling content.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,0) };
    /// <summary>
    /// Returns English only when `UiText.Language` is exactly "en". Any other value, including
    /// null, returns the Spanish text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "en" ? en : es;
    public AccountAccessDialog(WorkspaceViewModel workspace)
    {
        this.workspace = workspace;
        Title = L("Mi cuenta y acceso", "My account & access");
        Width = 700; Height = 660; MinWidth = 480; MinHeight = 480;
        // Caps the height at 93% of the screen work area. For example, a 1040-pixel work area
        // gives 967.2, so the 660 height still fits.
        MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.93;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        // Resource references rather than fixed brushes, so the colours follow later theme
        // changes.
        SetResourceReference(BackgroundProperty, "BackgroundBrush"); SetResourceReference(ForegroundProperty, "TextBrush");
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var close = new Button { Content = L("Cerrar", "Close"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new Thickness(20,9,20,9), Margin = new Thickness(0,14,0,0) };
        // The button is docked and added before the ScrollViewer because a DockPanel by default
        // fills its remaining space with its last child. Reversing the order would give the
        // content area to the button.
        close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        var content = new StackPanel(); root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        content.Children.Add(Text(L("Tu cuenta, con un estado claro.", "Your account, with a clear status."), 24, true));
        content.Children.Add(Text(L("La autorización de Windows y la cuenta web son dos accesos independientes.", "Windows authorization and your web account are separate access systems."), 13));
        // The host may be null. In that case the null-conditional chain yields null, and the
        // heading and guidance fall back to the texts below.
        var access = DesktopAccessHost.Current?.AccessPresentation;
        content.Children.Add(Text(L("ESTA INSTALACIÓN DE WINDOWS", "THIS WINDOWS INSTALLATION"), 11, true));
        content.Children.Add(Text(access?.Heading ?? L("Estado no consultado en esta vista", "State not checked in this view"), 16, true));
        content.Children.Add(Text(access?.Guidance ?? L("Consulta Soporte y licencia para revisar el registro y la aprobación.", "Open Support & license to inspect registration and approval.")));
        Add(content, L("Ver registro y autorización", "View registration & authorization"), () => DesktopAccessHost.Current?.ShowSupport());
        content.Children.Add(Text(L("CUENTA DE INVESTIGACIÓN", "RESEARCHER ACCOUNT"), 11, true));
        // In render mode a fixed placeholder is shown, and `ProbeCloudSummary` is not read.
        content.Children.Add(Text(App.RenderMode ? L("Prueba de interfaz · no se consulta ninguna cuenta real", "Interface test · no real account is inspected") : workspace.ProbeCloudSummary));
        content.Children.Add(Text(L("La vinculación de sondas muestra la cuenta asociada y su última sincronización; no confirma por sí sola que el acceso web siga autorizado. «Mi cuenta» muestra el estado actual, la verificación y las opciones de contraseña.", "Probe pairing shows the linked account and last synchronization; it does not by itself confirm that web access is still authorized. My account shows current status, verification and password options.")));
        var row = new WrapPanel { Margin = new Thickness(0,5,0,8) }; content.Children.Add(row);
        Add(row, L("Crear cuenta", "Create account"), () => Open("register"));
        Add(row, L("Abrir mi cuenta", "Open my account"), () => Open("account"));
        Add(row, L("Recuperar contraseña", "Recover password"), () => Open("recover"));
        Add(row, L("Verificar mi email", "Verify my email"), () => Open("verify"));
        // Owner set to this window, so the modal child opens centred over it and blocks it until
        // closed.
        Add(content, L("Biblioteca de sondas y vinculación…", "Probe library & account pairing…"), () => new ProbeCloudDialog(workspace) { Owner = this }.ShowDialog());
        content.Children.Add(Text(L("Las contraseñas se introducen y cambian en la web oficial. La aplicación no te pide que copies contraseñas ni enlaces personales. Si el mensaje no aparece, revisa Correo no deseado y utiliza únicamente el enlace más reciente.", "Enter and change passwords on the official website. This application does not ask you to copy passwords or personal links. If the email is missing, check Junk and use only the most recent link.")));
        content.Children.Add(status); status.SetResourceReference(ForegroundProperty, "SecondaryTextBrush");
    }
    private void Open(string action)
    {
        // Passes only "en" or "es" to `AccountLinks.For`. `UseShellExecute` must be true so the
        // URL goes to the default browser instead of being started as an executable. The success
        // text is set only after `Process.Start` returns without throwing.
        try { Process.Start(new ProcessStartInfo(AccountLinks.For(action, UiText.Language == "en" ? "en" : "es").AbsoluteUri) { UseShellExecute = true }); status.Text = L("Página oficial abierta en tu navegador. El estado y la contraseña se gestionan allí.", "Official page opened in your browser. Manage account status and password there."); }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    /// <summary>
    /// Bold headings get a 14-pixel top margin, while body text gets 6. This spaces the sections
    /// apart without separate dividers.
    /// </summary>
    private static TextBlock Text(string content, double size = 13, bool bold = false) => new() { Text = content, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, bold ? 14 : 6, 0, 6) };
    /// <summary>
    /// Left-aligned buttons. Each runs its action on click, and inside the WrapPanel row they wrap
    /// onto new lines when the window is narrow.
    /// </summary>
    private static void Add(Panel parent, string label, Action action) { var b = new Button { Content = label, Margin = new Thickness(0,4,8,4), Padding = new Thickness(12,9,12,9), HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; b.Click += (_, _) => action(); parent.Children.Add(b); }
}
