using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using PelbeTor.DesktopUi;

namespace PelbeTor.FirstRun;

/// <summary>
/// The installation's registration and support center, which DesktopAccessHost opens when access
/// is refused (required) or on request. It shows the access state, sends the registration request
/// or checks the authorization through InstallationService, reads and sends support messages, and
/// offers a copy of the user's files. Only a check that the service itself allows lets the program
/// continue; in required mode closing without it keeps the program closed.
/// </summary>
public sealed class SupportCenterWindow : Window
{
    private readonly InstallationService service;
    private readonly string name;
    private readonly bool required;
    private readonly Func<Window, Task<bool>>? save;
    private readonly CancellationTokenSource lifetime = new();
    private readonly List<Action> captions = [];
    private readonly TextBlock heading = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock guidance = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox identity = new() { IsReadOnly = true, BorderThickness = new Thickness(0), Name = "InstallationId" };
    private readonly TextBox alias = new() { MaxLength = 80, Name = "InstallationAlias", Margin = new Thickness(0, 2, 0, 6) };
    private readonly CheckBox notice = new() { Name = "RegistrationNoticeAccepted", Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock noticeText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button check = new() { Name = "CheckAuthorization", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button proceed = new() { Name = "ContinueToApplication", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button saveWork = new() { Name = "SaveBeforeClosing", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button recovery = new() { Name = "RecoveryCopy", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button website = new() { Name = "OpenSupportWebsite", Padding = new Thickness(12, 5, 12, 5) };
    private readonly ComboBox kind = new() { Name = "SupportKind", MinWidth = 180, Margin = new Thickness(0, 2, 0, 6) };
    private readonly TextBox email = new() { Name = "SupportEmail", MaxLength = 180, Margin = new Thickness(0, 2, 0, 6) };
    private readonly TextBox subject = new() { Name = "SupportSubject", MaxLength = 180, Margin = new Thickness(0, 2, 0, 6) };
    private readonly TextBox body = new() { Name = "SupportBody", MaxLength = 12_000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox replyTicket = new() { Name = "SupportReplyTicket", MaxLength = 180, Margin = new Thickness(0, 2, 0, 6) };
    private readonly Button send = new() { Name = "SendSupportMessage", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 8, 0) };
    private readonly Button retry = new() { Name = "RetrySupportMessage", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 8, 0) };
    private readonly Button readTickets = new() { Name = "ReadSupportTickets", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 8, 0) };
    private readonly TextBox tickets = new() { Name = "SupportTickets", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock status = new() { Name = "SupportStatus", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly SupportDraftStore? drafts;
    private bool busy;

    public bool AuthorizedToContinue { get; private set; }

    public SupportCenterWindow(InstallationService service, string name, bool required, Func<Window, Task<bool>>? save = null)
    {
        this.service = service; this.name = name; this.required = required; this.save = save;
        Width = 860; Height = 760; MinWidth = 560; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Texts are set by Render in the chosen language.
        DesktopUiLocalization.SetSkip(this, true);
        // Drafts are kept only for the products whose store accepts them.
        try { drafts = new SupportDraftStore(service.State.Product, service.State.InstallationId); } catch (ArgumentException) { drafts = null; }

        var root = new StackPanel { Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new DesktopLanguageSelector(this, Render) { Margin = new Thickness(0, 0, 0, 12) });
        root.Children.Add(heading); root.Children.Add(guidance); root.Children.Add(detail);
        root.Children.Add(Label("ID de esta instalación")); root.Children.Add(identity);

        var registration = new GroupBox { Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10) };
        Caption(() => registration.Header = UiText.T("Esta instalación"));
        var registrationPanel = new StackPanel(); registration.Content = registrationPanel;
        registrationPanel.Children.Add(Label("Alias (opcional, máximo 80 caracteres)")); registrationPanel.Children.Add(alias);
        notice.Content = noticeText; registrationPanel.Children.Add(notice);
        var actions = new WrapPanel();
        actions.Children.Add(check); actions.Children.Add(proceed); actions.Children.Add(saveWork);
        actions.Children.Add(recovery); actions.Children.Add(website);
        registrationPanel.Children.Add(actions);
        root.Children.Add(registration);

        var support = new GroupBox { Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10) };
        Caption(() => support.Header = UiText.T("Soporte"));
        var supportPanel = new StackPanel(); support.Content = supportPanel;
        supportPanel.Children.Add(Label("Tipo")); supportPanel.Children.Add(kind);
        supportPanel.Children.Add(Label("Correo de contacto")); supportPanel.Children.Add(email);
        supportPanel.Children.Add(Label("Asunto")); supportPanel.Children.Add(subject);
        supportPanel.Children.Add(Label("Mensaje")); supportPanel.Children.Add(body);
        supportPanel.Children.Add(Label("Responder a la solicitud (opcional)")); supportPanel.Children.Add(replyTicket);
        var supportActions = new WrapPanel();
        supportActions.Children.Add(send); supportActions.Children.Add(retry); supportActions.Children.Add(readTickets);
        supportPanel.Children.Add(supportActions); supportPanel.Children.Add(tickets);
        root.Children.Add(support);
        root.Children.Add(status);

        foreach (var value in new[] { "incident", "suggestion", "question" }) kind.Items.Add(new ComboBoxItem { Tag = value });
        kind.SelectedIndex = 0;
        alias.Text = service.State.Label;
        notice.IsChecked = service.State.NoticeAccepted;
        identity.Text = service.State.InstallationId;
        saveWork.Visibility = save is null ? Visibility.Collapsed : Visibility.Visible;
        LoadDraft();

        check.Click += async (_, _) => await Run(CheckAsync);
        proceed.Click += (_, _) =>
        {
            // Re-read from the service so a stale display never lets the program continue; on
            // request (not required) the button only closes the center.
            var allowed = service.CurrentAccess().Allowed;
            if (required && !allowed) { Render(); return; }
            AuthorizedToContinue = allowed; Close();
        };
        saveWork.Click += async (_, _) => await Run(async _ =>
        {
            var saved = await save!(this);
            status.Text = UiText.T(saved ? "Trabajo guardado." : "No se ha guardado el trabajo.");
        });
        recovery.Click += (_, _) => RecoveryCopy(this);
        website.Click += (_, _) => OpenWebsite("/soporte");
        send.Click += async (_, _) => await Run(SendAsync);
        retry.Click += async (_, _) => await Run(async token => { ShowTickets(await service.RetryMessageAsync(token)); status.Text = UiText.T("Envío pendiente confirmado."); });
        readTickets.Click += async (_, _) => await Run(async token => ShowTickets(await service.ReadTicketsAsync(ct: token)));
        Closing += (_, _) => SaveDraft();
        Closed += (_, _) => lifetime.Cancel();
        Render();
    }

    private TextBlock Label(string source)
    {
        var label = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        Caption(() => label.Text = UiText.T(source));
        return label;
    }

    private void Caption(Action update) { captions.Add(update); update(); }

    private void Render()
    {
        var presentation = RegistrationPresentation.Create(service, service.CurrentAccess());
        Title = UiText.F($"{name} · registro y soporte");
        heading.Text = presentation.Heading;
        guidance.Text = presentation.Guidance;
        detail.Text = presentation.Detail;
        detail.Visibility = presentation.Detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        check.Content = presentation.ActionLabel;
        noticeText.Text = UiText.T("He leído el aviso de registro: se envían el ID de esta instalación, el alias, el producto, la versión y la plataforma.");
        proceed.Content = UiText.T(required ? "Continuar en la aplicación" : "Cerrar");
        saveWork.Content = UiText.T("Guardar trabajo…");
        recovery.Content = UiText.T("Recuperar / copiar archivos…");
        website.Content = UiText.T("Abrir soporte web");
        send.Content = UiText.T("Enviar mensaje");
        retry.Content = UiText.T("Reintentar envío pendiente");
        readTickets.Content = UiText.T("Ver mis solicitudes");
        foreach (ComboBoxItem item in kind.Items)
            item.Content = UiText.T(item.Tag switch { "incident" => "Incidencia", "suggestion" => "Sugerencia", _ => "Pregunta" });
        foreach (var update in captions) update();
        // In required mode the program may continue only with access the service allows; on
        // request the button just closes the center.
        proceed.IsEnabled = !busy && (!required || service.CurrentAccess().Allowed);
        notice.IsEnabled = alias.IsEnabled = !busy && !service.State.Registered;
        check.IsEnabled = !busy; saveWork.IsEnabled = !busy;
        send.IsEnabled = !busy && !service.HasPendingMessage;
        retry.IsEnabled = !busy && service.HasPendingMessage;
        readTickets.IsEnabled = !busy;
    }

    private async Task Run(Func<CancellationToken, Task> work)
    {
        if (busy) return;
        busy = true; status.Text = UiText.T("Conectando…"); Render();
        try { await work(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            status.Text = UiText.TranslateDisplay(error.Message);
        }
        finally { busy = false; }
        if (!lifetime.IsCancellationRequested) Render();
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        // A copy that has not sent its request registers (which also checks); otherwise the
        // stored identity is checked again.
        var decision = service.State.Registered || service.CurrentAccess().Status == "pending"
            ? await service.RefreshAsync(ct)
            : await service.RegisterAsync(alias.Text, notice.IsChecked == true, ct);
        status.Text = UiText.TranslateDisplay(service.LastConnectionMessage.Length > 0 ? service.LastConnectionMessage : decision.Message);
    }

    private async Task SendAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(body.Text))
            throw new InvalidOperationException("Indique el asunto y el mensaje.");
        var reply = replyTicket.Text.Trim().Length > 0;
        var fields = new Dictionary<string, object?>
        {
            ["kind"] = (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "incident",
            ["email"] = email.Text.Trim(),
            ["subject"] = subject.Text.Trim(),
            ["body"] = body.Text,
            ["product"] = service.State.Product,
            ["language"] = UiText.Language
        };
        if (reply) fields["ticket"] = replyTicket.Text.Trim();
        ShowTickets(await service.SendMessageAsync(fields, reply, ct));
        status.Text = UiText.T("Mensaje enviado.");
        subject.Text = body.Text = replyTicket.Text = "";
        SaveDraft();
    }

    private void ShowTickets(JsonElement response) =>
        tickets.Text = JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true });

    private void LoadDraft()
    {
        try
        {
            if (drafts?.Load() is not { } draft) return;
            email.Text = draft.Email; subject.Text = draft.Subject; body.Text = draft.Body; replyTicket.Text = draft.ReplyTicket;
            kind.SelectedItem = kind.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, draft.Kind)) ?? kind.Items[0];
        }
        catch (Exception error) when (error is InvalidDataException or IOException or System.Security.Cryptography.CryptographicException or JsonException)
        {
            status.Text = UiText.TranslateDisplay(error.Message);
        }
    }

    private void SaveDraft()
    {
        if (drafts is null) return;
        try
        {
            drafts.Save(new SupportDraft(email.Text.Trim(), subject.Text, body.Text,
                (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "incident", "", replyTicket.Text.Trim()));
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            status.Text = UiText.TranslateDisplay(error.Message);
        }
    }

    /// <summary>
    /// Copies files the user picks into a folder the user picks, never overwriting: a name already
    /// there gets " (n)" before its extension. Nothing is moved or deleted.
    /// </summary>
    public static void RecoveryCopy(Window owner)
    {
        var files = new OpenFileDialog { Multiselect = true, Title = UiText.T("Archivos que desea copiar") };
        if (files.ShowDialog(owner) != true || files.FileNames.Length == 0) return;
        var folder = new OpenFolderDialog { Title = UiText.T("Carpeta de destino de la copia") };
        if (folder.ShowDialog(owner) != true) return;
        int copied = 0; var failures = new List<string>();
        foreach (var file in files.FileNames)
        {
            try
            {
                var target = Path.Combine(folder.FolderName, Path.GetFileName(file));
                for (int n = 2; File.Exists(target); n++)
                    target = Path.Combine(folder.FolderName, $"{Path.GetFileNameWithoutExtension(file)} ({n}){Path.GetExtension(file)}");
                File.Copy(file, target, overwrite: false); copied++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { failures.Add(Path.GetFileName(file) + ": " + error.Message); }
        }
        MessageBox.Show(owner, UiText.F($"Archivos copiados: {copied}.") + (failures.Count == 0 ? "" : "\n" + string.Join("\n", failures)),
            UiText.T("Recuperar / copiar archivos…"), MessageBoxButton.OK, failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>Opens a page of the service's website (a path such as "/soporte") in the browser.</summary>
    public static void OpenWebsite(string path) =>
        Process.Start(new ProcessStartInfo(InstallationService.Website + path) { UseShellExecute = true });
}
