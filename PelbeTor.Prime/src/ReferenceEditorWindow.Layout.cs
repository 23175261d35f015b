/*
 * The constructor takes the result of PrimeJson.Clone of the draft, builds the controls into
 * fields declared elsewhere in the class, and places the definition form on the left with the
 * diagnostic panel on the right. It then wires the handlers and finally calls Load to fill the
 * fields. Every handler returns early while updating is set, so text filled in by the code is not
 * treated as a user edit. A catalogue choice rebuilds the draft from the catalogue definition,
 * using the current ppm and width text, and loads it again. Closing is refused while a point
 * inspection is running, which is cancelled instead.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

// Layout and wiring of the reference editor: the definition fields, the original-window options,
// the manual point review and the documentary diagnostic. Any edit withdraws the confirmation;
// Result is set only by Save, through Read and ReferenceEditing.Review.
internal sealed partial class ReferenceEditorWindow
{
    public ReferenceEditorWindow(Window owner, PrimeStudy study, CalibrationSettings settings, ReferenceRegion draft)
    {
        Owner = owner; this.study = study; this.settings = settings; this.draft = PrimeJson.Clone(draft)!;
        Title = L("Prime · patrón interno", "Prime · internal standard");
        Width = 1040; Height = 860; MinWidth = 820; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        previousRampHint = PrimeReferenceDiagnosticContext.ForOwner(owner, study);

        name = new TextBox(); ppm = new TextBox(); width = new TextBox(); radius = new TextBox(); diffusion = new TextBox();
        evidence = new TextBox { AcceptsReturn = true, MinHeight = 44, TextWrapping = TextWrapping.Wrap };
        reviewed = new CheckBox { Content = L("Confirmo la identidad, la región y el Rh de este patrón", "I confirm this standard's identity, region and Rh") };
        rawWindow = new CheckBox { Content = L("Ajustar sobre la ventana original", "Fit on the original window") };
        selectAdmissiblePoints = new CheckBox { Content = L("Seleccionar automáticamente los puntos admisibles", "Automatically select admissible points") };
        // Local factory so the preview, status and point-review blocks share the same wrapping and
        // margins.
        TextBlock info() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        preview = info(); status = info(); pointReviewInfo = info();
        referenceDiagnostic = new ReferenceDiagnosticPanel { MinHeight = 220 };
        // The loader draws this study's diagnostics into the panel and is disposed when the window
        // closes.
        diagnosticLoader = new PrimeReferenceDiagnosticLoader(study, referenceDiagnostic);
        catalogue = new ComboBox { ItemsSource = InternalReferenceCatalogue.All, ItemTemplate = ReferenceNameTemplate() };
        reviewPointsButton = new Button { Content = L("Revisar puntos originales…", "Review original points…") };
        cancelInspectionButton = new Button { Content = L("Cancelar lectura", "Cancel reading"), Visibility = Visibility.Collapsed };
        saveButton = new Button { Content = L("Guardar definición", "Save definition") };
        saveButton.SetResourceReference(StyleProperty, "Primary");
        inspectionProgress = new ProgressBar { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed };

        definitionPanel = new StackPanel();
        // Each field is a size-12 label followed by its control, added to the definition column in
        // the order of the calls below.
        void field(string label, Control control) { definitionPanel.Children.Add(StudioUi.Text(label, 12)); definitionPanel.Children.Add(control); }
        field(L("Catálogo de patrones (opcional)", "Standard catalogue (optional)"), catalogue);
        field(L("Nombre", "Name"), name);
        field("δ / ppm", ppm);
        field(L("Semianchura / ppm", "Half-width / ppm"), width);
        field("Rh / Å", radius);
        field(L("D esperada a T adquirida / 10⁻⁹ m²/s", "Expected D at acquisition T / 10⁻⁹ m²/s"), diffusion);
        definitionPanel.Children.Add(preview);
        field(L("Fuente y evidencia", "Source and evidence"), evidence);
        definitionPanel.Children.Add(rawWindow);
        definitionPanel.Children.Add(selectAdmissiblePoints);
        definitionPanel.Children.Add(pointReviewInfo);
        definitionPanel.Children.Add(reviewed);

        var close = new Button { Content = L("Cancelar", "Cancel"), IsCancel = true };
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { reviewPointsButton, cancelInspectionButton, saveButton, close } };
        var bottom = new StackPanel { Children = { inspectionProgress, status, actions } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The 1 : 1.2 star split gives the diagnostic panel 1.2/2.2 of the width, about 55%.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        var left = new ScrollViewer { Content = definitionPanel, Margin = new Thickness(0, 0, 14, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(referenceDiagnostic, 1);
        columns.Children.Add(left); columns.Children.Add(referenceDiagnostic);
        // The bottom bar is docked first, and the columns, as the last child, fill the remaining
        // space.
        Content = new DockPanel { Margin = new Thickness(16), Children = { bottom, columns } };

        // Every edit withdraws the confirmation; a changed window also drops the manual point choice.
        void edited() { if (updating) return; reviewed.IsChecked = false; }
        // Changes to ppm, width or the window options also clear the manual point choice and
        // redraw the diagnostic, because these fields define the region the points come from.
        void windowEdited() { if (updating) return; reviewed.IsChecked = false; ClearManualSelection(); RefreshDiagnostic(); }
        name.TextChanged += (_, _) => edited();
        evidence.TextChanged += (_, _) => edited();
        diffusion.TextChanged += (_, _) => edited();
        // Rh changes only withdraw the confirmation and update the preview; the diagnostic is not
        // redrawn.
        radius.TextChanged += (_, _) => { if (updating) return; reviewed.IsChecked = false; Preview(); };
        ppm.TextChanged += (_, _) => windowEdited();
        width.TextChanged += (_, _) => windowEdited();
        // Automatic selection of admissible points can be set only while fitting on the original
        // window is checked.
        rawWindow.Click += (_, _) => { selectAdmissiblePoints.IsEnabled = rawWindow.IsChecked == true; windowEdited(); };
        selectAdmissiblePoints.Click += (_, _) => windowEdited();
        catalogue.SelectionChanged += (_, _) =>
        {
            // A cleared selection, or an item that is not a definition, is ignored, as is a change
            // made by the code itself.
            if (updating || catalogue.SelectedItem is not InternalReferenceDefinition definition) return;
            try
            {
                // If the current ppm or width text fails to parse, or the catalogue rebuild
                // throws, the message goes to the status line and the draft stays as it was.
                this.draft = ReferenceEditing.FromCatalogue(study, definition.Id, Dialogs.Number(ppm.Text), Dialogs.Number(width.Text));
                Load();
            }
            catch (Exception error) { status.Text = L("Revise: ", "Review: ") + error.Message; }
        };
        // The review runs in the background; its task is stored in PointReviewTask and is not
        // awaited here.
        reviewPointsButton.Click += (_, _) => PointReviewTask = ReviewPointsAsync();
        cancelInspectionButton.Click += (_, _) => inspectionCancellation?.Cancel();
        saveButton.Click += (_, _) =>
        {
            // Read throws on invalid input, so DialogResult, which closes the dialog, is set only
            // when a definition could be read.
            try { Result = Read(); DialogResult = true; }
            catch (Exception error) { status.Text = L("No guardado: ", "Not saved: ") + error.Message; }
        };
        // The first diagnostic is drawn only once the window has loaded.
        Loaded += (_, _) => RefreshDiagnostic();
        // A close attempt during an inspection cancels it and keeps the window open until the user
        // closes it again.
        Closing += (_, e) => { if (inspectionCancellation is not null) { e.Cancel = true; inspectionCancellation.Cancel(); } };
        Closed += (_, _) => diagnosticLoader.Dispose();
        // Called last, after every handler has been wired, so the fields are filled from the
        // draft.
        Load();
    }
}
