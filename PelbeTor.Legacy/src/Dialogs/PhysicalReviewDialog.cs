/*
 * Builds, in code, a WPF window where a user records one SI b value for each acquired row of a
 * Bruker 2rr matrix, along with the model, reviewer, evidence and a review-document hash, and then
 * applies that review through the workspace view model. The constructor inspects the first
 * spectrum that has acquisition data and stores its fingerprint. It stops early with only
 * informational text when there is no such spectrum or when the source is not a 2rr matrix. On
 * apply, the source is inspected again and must still match the fingerprint taken at open.
 * Validation errors appear in the status line and the window stays open.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.Core.IO;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.Desktop.Dialogs;

public sealed class PhysicalReviewDialog : Window
{
    /// <summary>
    /// Supplies the spectra and the saved settings, and receives either the applied review or the
    /// request to return to gradient encoding.
    /// </summary>
    private readonly WorkspaceViewModel vm;
    /// <summary>
    /// Holds the free text passed whole to ParseBValues on apply. A saved review prefills it with
    /// one value per line.
    /// </summary>
    private readonly TextBox bValues = new() { AcceptsReturn = true, MinHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas") };
    private readonly TextBox model = new();
    private readonly TextBox reviewer = new();
    private readonly TextBox evidence = new() { AcceptsReturn = true, MinHeight = 64 };
    private readonly TextBox documentHash = new();
    private readonly CheckBox rowsConfirmed = new();
    private readonly CheckBox encodingConfirmed = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) };
    /// <summary>
    /// Holds one entry per distinct resolvable warning code. Only the codes whose box is checked
    /// reach Create.
    /// </summary>
    private readonly List<(string Code, CheckBox Accepted)> resolutions = new();
    /// <summary>
    /// Holds the fingerprint taken when the window opens. It is an empty string when no spectrum
    /// has acquisition data, and in that case no apply button is built.
    /// </summary>
    private readonly string sourceAtOpen;

    /// <summary>
    /// Any language value other than exactly "en" selects the Spanish text.
    /// </summary>
    private static bool English => UiText.Language == "en";
    private static string T(string es, string en) => English ? en : es;

    public PhysicalReviewDialog(WorkspaceViewModel workspace)
    {
        vm = workspace;
        Title = T("Revisión física de Bruker · b SI", "Bruker physical review · SI b");
        // Clamps the size to the work area. For a work area 800 wide, 800 × .94 = 752 is less than
        // 790, so the width is 752 and MinWidth becomes min(650, 752) = 650.
        Width = Math.Min(790, SystemParameters.WorkArea.Width * .94);
        Height = Math.Min(810, SystemParameters.WorkArea.Height * .92);
        MinWidth = Math.Min(650, Width);
        MinHeight = Math.Min(500, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        var stack = new StackPanel { Margin = new Thickness(22) };
        // Text and Field find this StackPanel by casting Content, so this assignment must come
        // before any call to them.
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Text(Title, true);
        Text(T("Importar conserva los datos. Esta revisión confirma por separado la codificación física de una única matriz: no deduce b de sus números de fila ni de un gradiente nominal.", "Import preserves the data. This review separately confirms the physical encoding of one matrix; b is never inferred from row numbers or a nominal gradient."));
        IReadOnlyList<Spectrum> spectra = vm.PhysicalReviewSpectra;
        // Only this first spectrum drives the inspection, the fingerprint and the source-kind
        // check, even though the full spectra list is passed to Create.
        var first = spectra.FirstOrDefault(s => s.Acquisition is not null);
        // The readonly sourceAtOpen has to be assigned on every path before the early return.
        if (first is null) { Text(T("Selecciona una adquisición Bruker.", "Select a Bruker acquisition.")); sourceAtOpen = ""; return; }
        var inspected = LegacyBrukerPhysicalReview.Inspect(first);
        sourceAtOpen = inspected.Fingerprint;
        Text(first.Acquisition!.ProcessingPath);
        Text("SHA-256 · " + sourceAtOpen);
        Text(LegacyBrukerPhysicalReview.Describe(inspected.Issues, English));
        // Any source kind other than "bruker-2rr" gets only the issue text and a close button,
        // with no editor.
        if (first.Acquisition.SourceKind != "bruker-2rr")
        {
            Text(T("Esta adquisición es una serie 1r. Conserva su ruta de calibración y tiempos; los problemas físicos anteriores bloquean el cálculo. El editor b SI se habilita para matrices 2rr.", "This acquisition is a 1r series. It retains its calibration and timing route; physical conflicts listed above block calculation. The SI b editor is available for 2rr matrices."));
            CloseButton(stack);
            return;
        }
        Text(T("Un b SI por fila adquirida, en el orden original (s/m²)", "One SI b per acquired row, in original order (s/m²)"), true);
        Text(T("No pegues porcentajes ni una lista inventada. Se requieren todas las filas de esta matriz, al menos tres niveles distintos y una revisión física atribuida. Aplicar b desactiva la calibración externa/sonda y no ejecuta el ajuste.", "Do not paste percentages or an invented list. Every acquired row of this matrix, at least three distinct levels, and an attributed physical review are required. Applying b disables external/probe calibration and does not run a fit."));
        // A saved review prefills the fields. G17 with the invariant culture writes each double so
        // it parses back to the same value, with a '.' separator whatever the locale.
        var previous = vm.Settings.BrukerExplicitBReview;
        if (previous is not null)
        {
            bValues.Text = string.Join(Environment.NewLine, previous.BValuesSi.Select(v => v.ToString("G17", CultureInfo.InvariantCulture)));
            model.Text = previous.Model;
            reviewer.Text = previous.Reviewer;
            evidence.Text = previous.Evidence;
            documentHash.Text = previous.SourceReviewSha256;
        }
        Field("b · s/m²", bValues);
        Field(T("Modelo físico revisado", "Reviewed physical model"), model);
        Field(T("Revisor", "Reviewer"), reviewer);
        Field(T("Fuente, correspondencia de filas y justificación física", "Source, row mapping and physical rationale"), evidence);
        Field(T("SHA-256 del documento de revisión física", "SHA-256 of the physical review document"), documentHash);
        var chooseDocument = new Button { Content = T("Elegir documento y calcular SHA-256…", "Choose document and calculate SHA-256…"), Margin = new Thickness(0, 0, 0, 12) };
        chooseDocument.Click += (_, _) =>
        {
            // The chosen file is only read to hash it. Its contents are not parsed.
            var dialog = new OpenFileDialog { Title = T("Documento de revisión (sólo se calcula su hash)", "Review document (only its hash is calculated)"), Filter = "Review document|*.pdf;*.json;*.txt;*.csv;*.md|All files|*.*" };
            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    using var stream = File.OpenRead(dialog.FileName);
                    // Convert.ToHexString gives uppercase hex for the 32-byte digest, which is 64
                    // characters.
                    documentHash.Text = Convert.ToHexString(SHA256.HashData(stream));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // If the read fails, the message goes to the status line and the hash box
                    // keeps its previous text.
                    status.Text = ex.Message;
                }
            }
        };
        stack.Children.Add(chooseDocument);
        // Checkboxes are offered only for warnings whose code is in ResolvableIssueCodes.
        // DistinctBy keeps the first issue per code, so a repeated warning yields one checkbox.
        foreach (var issue in inspected.Issues.Where(i => i.Severity == Bruker2DIssueSeverity.Warning && LegacyBrukerPhysicalReview.ResolvableIssueCodes.Contains(i.Code)).DistinctBy(i => i.Code))
        {
            var accepted = new CheckBox { Content = new TextBlock { Text = T("Mi documento resuelve explícitamente ", "My document explicitly resolves ") + issue.Code + ": " + issue.Message(English), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 3, 0, 8) };
            resolutions.Add((issue.Code, accepted));
            stack.Children.Add(accepted);
        }
        rowsConfirmed.Content = new TextBlock { Text = T("He comprobado muestra, procesado, identidad y orden de todas las filas adquiridas.", "I reviewed the sample, processing, identities and original order of all acquired rows."), TextWrapping = TextWrapping.Wrap };
        rowsConfirmed.Margin = new Thickness(0, 8, 0, 8);
        stack.Children.Add(rowsConfirmed);
        encodingConfirmed.Content = new TextBlock { Text = T("Confirmo que los b SI corresponden a esta fuente, modelo, forma y coherencia; no son una nueva calibración de sonda.", "I confirm these SI b values correspond to this source, model, waveform and coherence; they are not a new probe calibration."), TextWrapping = TextWrapping.Wrap };
        encodingConfirmed.Margin = new Thickness(0, 5, 0, 8);
        stack.Children.Add(encodingConfirmed);
        // The status line sits below the confirmations and above the action buttons, so errors
        // appear next to where the user clicks.
        stack.Children.Add(status);
        var actions = new WrapPanel();
        stack.Children.Add(actions);
        var apply = new Button { Content = T("Aplicar revisión · sin calcular", "Apply review · no calculation"), Margin = new Thickness(0, 6, 10, 0) };
        apply.Click += ReviewAndClose;
        actions.Children.Add(apply);
        var back = new Button { Content = T("Volver a gradientes · sin calcular", "Return to gradients · no calculation"), Margin = new Thickness(0, 6, 10, 0) };
        // Ignores every entered field. It hands control back to gradient encoding and closes with
        // a true result.
        back.Click += (_, _) => { vm.ReturnToGradientEncoding(); DialogResult = true; };
        actions.Children.Add(back);
        CloseButton(stack);

        // This local function captures first and spectra, so the check and Create use the same
        // objects that were inspected at open.
        void ReviewAndClose(object sender, RoutedEventArgs args)
        {
            try
            {
                // Re-inspecting detects a source that changed on disk during the review. A
                // mismatch throws, and the catch below reports it.
                if (LegacyBrukerPhysicalReview.Inspect(first).Fingerprint != sourceAtOpen)
                    throw new InvalidDataException(T("La fuente cambió mientras revisabas. Cierra y reimporta.", "The source changed during review. Close and reimport."));
                // The checkbox states are passed as plain booleans, and an unset (null) checkbox
                // counts as false. Create and ParseBValues decide whether the input is valid.
                var review = LegacyBrukerPhysicalReview.Create(
                    spectra,
                    LegacyBrukerPhysicalReview.ParseBValues(bValues.Text),
                    model.Text,
                    reviewer.Text,
                    evidence.Text,
                    documentHash.Text,
                    rowsConfirmed.IsChecked == true,
                    encodingConfirmed.IsChecked == true,
                    resolutions.Where(r => r.Accepted.IsChecked == true).Select(r => r.Code));
                // The review is applied only after Create returns, so a throw from any earlier
                // step leaves the workspace untouched.
                vm.ApplyPhysicalEncodingReview(review);
                DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
            {
                // Only the four listed exception types are shown here; any other exception
                // propagates out of the click handler.
                status.Text = ex.Message;
            }
        }
    }

    private void CloseButton(Panel panel)
    {
        // IsCancel lets the Escape key trigger this button, so closing without applying is always
        // reachable.
        var close = new Button { Content = T("Cerrar sin aplicar", "Close without applying"), IsCancel = true, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
    }

    /// <summary>
    /// Adds a label line and then the box. Any margin the box already had is overwritten.
    /// </summary>
    private void Field(string label, TextBox box)
    {
        Text(label);
        box.Margin = new Thickness(0, 0, 0, 8);
        ((StackPanel)((ScrollViewer)Content).Content).Children.Add(box);
    }

    /// <summary>
    /// A heading uses 20pt text and a 12 top margin; normal text uses 12pt and a 5 top margin.
    /// </summary>
    private void Text(string value, bool heading = false) => ((StackPanel)((ScrollViewer)Content).Content).Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, heading ? 12 : 5, 0, 8), FontSize = heading ? 20 : 12 });

    /// <summary>
    /// Uses the same picker and SHA-256 hashing as the inline handler, but any exception from
    /// opening the file propagates.
    /// </summary>
    private void BrowseReviewDocument(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = T("Documento de revisión (sólo se calcula su hash)", "Review document (only its hash is calculated)"),
            Filter = "Review document|*.pdf;*.json;*.txt;*.csv;*.md|All files|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            using var stream = File.OpenRead(dialog.FileName);
            documentHash.Text = Convert.ToHexString(SHA256.HashData(stream));
        }
    }

    /// <summary>
    /// Does the same as the "back" button: it returns to gradient encoding and closes with a true
    /// result.
    /// </summary>
    private void ApplyAndClose(object sender, RoutedEventArgs e)
    {
        vm.ReturnToGradientEncoding();
        DialogResult = true;
    }
}
