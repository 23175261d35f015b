/*
 * Connects the workspace view model to the desktop UI. The constructor assigns window methods to
 * the view model's delegate properties, so the view model can ask the user for a choice and get
 * the selection back, or null on cancel, without knowing about windows. It also wires the window's
 * lifecycle: a recovery prompt on load, a save or discard prompt on closing, and removal of its
 * static event subscriptions on close. Clicks on the spectrum go either to internal-standard
 * picking or to adding a resonance, depending on the workspace mode. Several small dialogs are
 * built in code, and many numeric edits share EditNumbers. In App.RenderMode the startup work and
 * close prompts are skipped, and dialogs are pinned to this window's position.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Documents;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Dialogs;
using PelbeTor.Desktop.Infrastructure;
using PelbeTor.Desktop.Help;
using PelbeTor.DesktopUi;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;

namespace PelbeTor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after a save started from the Closing handler succeeds, so the second Close() call
    /// passes straight through without prompting again.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// The one help window currently open, or null; ShowHelp reuses it instead of opening a second
    /// one.
    /// </summary>
    private HelpWindow? helpWindow;
    /// <summary>
    /// Captured once so the Closed handler unsubscribes from the same host instance it subscribed
    /// to.
    /// </summary>
    private readonly DesktopAccessHost? accessHost;
    /// <summary>
    /// Remembers the language of the last help window when it closes, so the next one opens in that
    /// language.
    /// </summary>
    private string helpLanguage = "es";

    public WorkspaceViewModel Workspace { get; }

    /// <summary>
    /// Builds a workspace from a null argument when no workspace is supplied.
    /// </summary>
    public MainWindow() : this(new WorkspaceViewModel(null)) { }

    public MainWindow(WorkspaceViewModel workspace)
    {
        // Checked before InitializeComponent, so no bindings or handlers are ever set up against a
        // null workspace.
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        InitializeComponent();
        SpectrumPlot.AcquiredSpectrum = true;
        DataContext = Workspace;
        // Each delegate below is called by the view model when it needs user input; the chooser
        // methods return the dialog's selection, or null when the dialog is cancelled.
        Workspace.SelectLegacyProject = ChooseLegacyProject;
        Workspace.ChooseAcquisitionGroup = ChooseAcquisition;
        Workspace.ShowPeakIdentification = ChoosePeakIdentification;
        Workspace.ShowAcquisitionReview = ReviewAcquisition;
        ProbeStudioPanel.Bind(Workspace);
        // Section 6 shows the probe studio panel; the panel is refreshed each time it is shown,
        // the same way Navigate does it.
        Workspace.ShowProbeStudio = () =>
        {
            Workspace.Section = 6;
            ProbeStudioPanel.Refresh();
        };
        // Turns a ppm value into a screen x and searches for a peak at the vertical middle of the
        // plot, using the screen-unit tolerance. Returns the peak's ppm, or null when no peak is
        // within reach.
        Workspace.FindVisibleResonanceCrest = ppm =>
        {
            var x = SpectrumPlot.DataToScreen(ppm, 0).X;
            return SpectrumPlot.FindSelectionPeak(
                new Point(x, SpectrumPlot.PlotBounds.Top + SpectrumPlot.PlotBounds.Height / 2),
                InternalStandardClickTolerance)?.Ppm;
        };
        Workspace.ChooseInternalStandard = ChooseInternalStandard;
        Workspace.ChooseMolecularShape = ChooseMolecularShape;
        Workspace.ShowPhysicalEncodingReview = () => new PhysicalReviewDialog(Workspace) { Owner = this }.ShowDialog();
        Title = $"PelbeTor Legacy {Workspace.ApplicationVersion} · Laboratorio de difusión";
        Workspace.ShowMolecularZonesDialog = ChooseMolecularZones;
        // Captions and the theme text are set once here, then kept current by the language and
        // theme events subscribed below.
        UpdateStructurePredictorCaption();
        UpdateThemeButton();
        // These are static events, so each subscription is removed in the Closed handler;
        // otherwise the static event would keep this window referenced after it closes.
        ThemeManager.ThemeChanged += OnThemeChanged;
        UiText.LanguageChanged += OnPeakLanguageChanged;
        accessHost = DesktopAccessHost.Current;
        if (accessHost is not null) accessHost.AccessStateChanged += OnAccessStateChanged;
        UpdateAccessStatus();
        // Undoes every subscription made above and stops recovery once the window is gone.
        Closed += (_, _) =>
        {
            Workspace.StopRecovery();
            ThemeManager.ThemeChanged -= OnThemeChanged;
            UiText.LanguageChanged -= OnPeakLanguageChanged;
            if (accessHost is not null) accessHost.AccessStateChanged -= OnAccessStateChanged;
        };
        // F1 opens the guide through the same handler as the help button.
        InputBindings.Add(new KeyBinding(new RelayCommand(() => OpenHelp(this, new()), null), new KeyGesture(Key.F1)));
        // Outside render mode, the window is shrunk to fit the work area; for example, a
        // 1920-pixel-wide work area limits Width to 1843.2.
        if (!App.RenderMode)
        {
            Width = Math.Min(Width, SystemParameters.WorkArea.Width * .96);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height * .94);
        }
        // Keyboard shortcuts call the view model's commands directly; Redo is bound to both Ctrl+Y
        // and Ctrl+Shift+Z.
        InputBindings.Add(new KeyBinding(Workspace.SaveCommand, new KeyGesture(Key.S, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(Workspace.OpenCommand, new KeyGesture(Key.O, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(Workspace.CalculateCommand, new KeyGesture(Key.Enter, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(Workspace.UndoCommand, new KeyGesture(Key.Z, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(Workspace.RedoCommand, new KeyGesture(Key.Y, ModifierKeys.Control)));
        InputBindings.Add(new KeyBinding(Workspace.RedoCommand, new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift)));
        // Two separate Loaded handlers are registered; each skips its work in render mode.
        Loaded += async (_, _) => { if (!App.RenderMode) await Workspace.RefreshPairedProbeCloudOnStartupAsync(); };
        Loaded += async (_, _) =>
        {
            if (App.RenderMode) return;
            await Workspace.InitializeRecoveryAsync(null, true);
            // With no recovery copy there is nothing to ask, so no dialog is shown.
            if (!Workspace.RecoveryAvailable) return;
            // Yes restores the copy and No discards it. Cancel makes neither call, so the copy
            // stays for a later decision.
            MessageBoxResult decision = MessageBox.Show(this,
                Workspace.RecoverySummary + "\n\nSí: restaurar la copia. No: descartarla. Cancelar: decidir más tarde; se conserva la copia.",
                "Recuperar cambios sin guardar", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // A failed restore or discard is reported in the status line and does not stop the
            // window from loading.
            try
            {
                if (decision == MessageBoxResult.Yes) Workspace.RestoreRecovery();
                else if (decision == MessageBoxResult.No) Workspace.DiscardRecovery();
            }
            catch (Exception error) { Workspace.Status = "No se pudo recuperar el proyecto; la copia se conserva: " + error.Message; }
        };
        // The handler is async, but WPF reads e.Cancel when the handler first returns. Every
        // decision to cancel is therefore set before the only await.
        Closing += async (_, e) =>
        {
            // Render mode, or a close requested after a successful save, skips all checks.
            if (App.RenderMode || allowClose) return;
            // Closing is refused while an operation runs, and the status text says whether an
            // import is the reason.
            if (Workspace.Busy)
            {
                e.Cancel = true;
                Workspace.Status = Workspace.IsImporting
                    ? "Cancela la importación o espera a que termine antes de cerrar."
                    : "Espera a que termine la operación antes de cerrar.";
                return;
            }
            // An unmodified workspace closes without a prompt.
            if (!Workspace.IsDirty) return;
            var result = MessageBox.Show(this,
                "¿Guardar los cambios antes de cerrar?\nSí: guardar. No: descartar estos cambios. Cancelar: continuar trabajando.",
                "PelbeTor", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) e.Cancel = true;
            else if (result == MessageBoxResult.No)
            {
                // No discards the recovery copy. If discarding throws, the close is cancelled so
                // the copy and the window both remain.
                try { Workspace.DiscardCurrentRecovery(); }
                catch (Exception error) { e.Cancel = true; MessageBox.Show(this, error.Message, "Copia recuperable conservada"); }
            }
            else if (result == MessageBoxResult.Yes)
            {
                // The close is cancelled first because the save is awaited. After a successful
                // save, allowClose is set and Close() runs again, which returns early at the
                // allowClose check. A false result from SaveAsync leaves the window open.
                e.Cancel = true;
                try { if (await Workspace.SaveAsync(null)) { allowClose = true; Close(); } }
                catch (Exception error) { MessageBox.Show(error.Message); }
            }
        };
    }

    private void OpenScientificReview(object sender, RoutedEventArgs e) => Workspace.OpenScientificReview();

    /// <summary>
    /// The button's Tag must hold an integer section number; a missing or non-integer Tag throws.
    /// Unlike Navigate, this does not refresh the probe studio panel.
    /// </summary>
    private void GuidedNavigate(object sender, RoutedEventArgs e) =>
        Workspace.Section = int.Parse(((Button)sender).Tag!.ToString()!);

    private void Navigate(object sender, RoutedEventArgs e)
    {
        Workspace.Section = int.Parse(((Button)sender).Tag!.ToString()!);
        // Entering section 6 refreshes the probe studio panel so it shows current data.
        if (Workspace.Section == 6) ProbeStudioPanel.Refresh();
    }

    /// <summary>
    /// A UI language change refreshes peak suggestions, probe cloud texts and the structure
    /// predictor caption together.
    /// </summary>
    private void OnPeakLanguageChanged(object? sender, EventArgs e)
    {
        Workspace.RefreshPeakSuggestionLanguage();
        Workspace.RefreshProbeCloudLanguage();
        UpdateStructurePredictorCaption();
    }

    private void UpdateStructurePredictorCaption()
    {
        // Only "en" selects English; any other language code gets the Spanish texts.
        bool english = UiText.Language == "en";
        ProjectionArchiveReport.Content = english
            ? "ZenteTix · component report…"
            : "ZenteTix · informe por componentes…";
        StructurePredictorCaption.Text = english ? "Small molecules" : "Moléculas pequeñas";
        StructurePredictorButton.ToolTip = english
            ? "Predict diffusion from a molecular structure"
            : "Predecir difusión desde una estructura molecular";
        // The accessible name follows the visible caption, so screen readers hear the current
        // language.
        AutomationProperties.SetName(StructurePredictorButton, StructurePredictorCaption.Text);
    }

    private void OpenStructurePredictor(object sender, RoutedEventArgs e)
    {
        var dialog = new DesktopUi.StructureDiffusionWindow(this);
        dialog.ShowDialog();
    }

    private void OpenProjectionArchiveReport(object sender, RoutedEventArgs e)
    {
        // The report viewer is looked up next to the executable, under
        // ProjectionReport/index.html.
        string reportPath = Path.Combine(AppContext.BaseDirectory, "ProjectionReport", "index.html");
        try
        {
            // A missing viewer is thrown into the catch below, so it is reported through the same
            // warning box as a launch failure.
            if (!File.Exists(reportPath))
                throw new FileNotFoundException("Falta el visor de proyecciones / Projection viewer missing.", reportPath);
            Process.Start(new ProcessStartInfo(new Uri(reportPath).AbsoluteUri
                + (Workspace.ReportLanguage == "en" ? "#en" : "#es")) { UseShellExecute = true });
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "ZenteTix", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenHelp(object sender, RoutedEventArgs e) => ShowHelp(HelpMode.Guide);

    private void OpenFaq(object sender, RoutedEventArgs e) => ShowHelp(HelpMode.Faq);

    /// <summary>
    /// Keeps at most one help window. A second request switches the open window's mode and brings
    /// it forward instead of creating another.
    /// </summary>
    private void ShowHelp(HelpMode mode)
    {
        if (helpWindow is not null)
        {
            helpWindow.SetMode(mode);
            helpWindow.Activate();
            return;
        }
        // Opened modeless with Show, so the user can read help while working in the main window.
        HelpWindow reader = new(helpLanguage, mode: mode) { Owner = this };
        helpWindow = reader;
        // On close, the chosen language is kept and the field is cleared so the next request
        // builds a new window.
        reader.Closed += (_, _) =>
        {
            helpLanguage = reader.CurrentLanguage;
            helpWindow = null;
        };
        reader.Show();
    }

    private void ManageProbeProfiles(object sender, RoutedEventArgs e)
    {
        var dialog = new PelbeTor.Desktop.Dialogs.ProbeProfilesDialog(Workspace) { Owner = this };
        // In render mode the dialog is placed at this window's top-left corner instead of its
        // default position; the chooser methods below follow the same pattern.
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left;
            dialog.Top = Top;
        }
        dialog.ShowDialog();
    }

    private void CalibrateProbeReference(object sender, RoutedEventArgs e)
    {
        // The delegate may be unset, so it is invoked null-conditionally, and any exception is
        // shown in the status line.
        try { Workspace.ShowProbeStudio?.Invoke(); }
        catch (Exception error) { Workspace.Status = error.Message; }
    }

    private void OpenProbeCloudLibrary(object sender, RoutedEventArgs e)
    {
        var dialog = new PelbeTor.Desktop.Dialogs.ProbeCloudDialog(Workspace) { Owner = this };
        dialog.ShowDialog();
    }

    private void OpenAccount(object sender, RoutedEventArgs e)
    {
        var dialog = new PelbeTor.Desktop.Dialogs.AccountAccessDialog(Workspace) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Does nothing when no access host exists.
    /// </summary>
    private void OpenSupport(object sender, RoutedEventArgs e) =>
        DesktopAccessHost.Current?.ShowSupport();

    private void ToggleTheme(object sender, RoutedEventArgs e) => ThemeManager.ToggleTheme();

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Both the theme button text and the access status are rewritten, because their texts and
        // fallback values do not come from theme resources.
        UpdateThemeButton();
        UpdateAccessStatus();
        // The rail's Background is a MultiBinding that re-evaluates only when a
        // constituent changes. A theme swap changes none of them, so force a
        // re-pull so the brushes take the new theme's values.
        foreach (var button in SidebarNavigation.Children.OfType<Button>())
            BindingOperations.GetMultiBindingExpression(button, BackgroundProperty)?.UpdateTarget();
    }

    private void OnAccessStateChanged(object? sender, EventArgs e) => UpdateAccessStatus();

    /// <summary>
    /// A null presentation disables the button and shows fallback texts, which differ between
    /// render mode and normal runs.
    /// </summary>
    private void UpdateAccessStatus()
    {
        RegistrationPresentation? presentation = accessHost?.AccessPresentation;
        AccessStatusButton.IsEnabled = presentation is not null;
        AccessStatusHeading.Text = presentation?.Heading
            ?? (App.RenderMode ? "Ejemplo · sin registro real" : "Estado de acceso no disponible");
        AccessStatusAction.Text = presentation is null
            ? (App.RenderMode ? "Vista de demostración" : "Abra Soporte y licencia")
            : UiText.T("Ver registro y autorización");
        AccessStatusButton.ToolTip = presentation is null
            ? "Esta vista no realiza solicitudes de registro."
            : presentation.Guidance + "\n\n" + presentation.Detail;
        // Maps the presentation tone to a brush key; an unknown tone or a missing presentation
        // uses BorderBrush.
        string border = presentation?.Tone switch
        {
            "success" => "SuccessBrush",
            "warning" => "WarningBrush",
            "error" => "ErrorBrush",
            _ => "BorderBrush"
        };
        // A resource reference rather than a fixed brush, so the border follows later theme swaps
        // without another call.
        AccessStatusButton.SetResourceReference(BorderBrushProperty, border);
        AutomationProperties.SetName(AccessStatusButton,
            AccessStatusHeading.Text + ". " + AccessStatusAction.Text);
        // The tooltip text doubles as the automation help text, so both stay identical.
        AutomationProperties.SetHelpText(AccessStatusButton, AccessStatusButton.ToolTip?.ToString());
    }

    /// <summary>
    /// The button label names the theme currently active.
    /// </summary>
    private void UpdateThemeButton() => ThemeButton.Content = ThemeManager.CurrentTheme == AppTheme.Light
        ? "☀  Modo claro" : "☾  Modo oscuro";

    private string? ChooseMolecularZones(MolecularZoneAnalysis analysis)
    {
        var dialog = new MolecularZonesDialog(Workspace.MolecularZoneLibrary, analysis) { Owner = this };
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left;
            dialog.Top = Top;
        }
        // Returns the chosen family id only when the dialog is accepted.
        return dialog.ShowDialog() == true ? dialog.SelectionFamilyId : null;
    }

    private ShapeRecommendation? ChooseMolecularShape(TraceState trace)
    {
        // The title prefers the peak assignment's molecule title over the trace name, and appends
        // the candidate family label and its shape guidance on a new line when a family exists.
        string title = trace.PeakAssignment?.MoleculeTitle ?? trace.Name;
        MolecularFamilyAssignment? family = trace.MolecularAssignment;
        if (family is not null)
            title += " · Familia candidata: " + family.FamilyLabel + "\n" + family.ShapeGuidance;
        var dialog = new ShapeAdvisorDialog(title, Workspace.SelectedGeometryModel,
            Workspace.AspectP, Workspace.AspectQ, trace.ShapeRecommendation) { Owner = this };
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left; dialog.Top = Top;
        }
        return dialog.ShowDialog() == true ? dialog.Selection : null;
    }

    private InternalStandardChoice? ChooseInternalStandard(
        IReadOnlyList<InternalStandardCandidate> candidates)
    {
        // The temperature text is parsed before the dialog opens, so an invalid temperature throws
        // here and no dialog is shown.
        var dialog = new InternalStandardDialog(
            Workspace.InternalStandards, candidates,
            Workspace.Resonances.Select(r => r.Model).ToArray(),
            WorkspaceViewModel.Number(Workspace.TemperatureText, "temperatura"), Workspace.DeclaredPeakNucleus, Workspace.DeclaredPeakSolvent,
            Workspace.InternalStandardSelectionTraceId,
            Workspace.InternalStandardSelectionPpm,
            Workspace.InternalStandardSelectionScope) { Owner = this };
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left;
            dialog.Top = Top;
        }
        bool accepted = dialog.ShowDialog() == true;
        // Checked whether or not the dialog was accepted. The dialog can close without a selection
        // and still start picking on the spectrum; in that case null is returned.
        if (dialog.RequestSpectrumPick)
            Workspace.BeginInternalStandardPeakSelection();
        return accepted ? dialog.Selection : null;
    }

    private void OpenInternalStandardSelector(object sender, RoutedEventArgs e)
    {
        try { Workspace.OpenInternalStandardSelector(); }
        catch (Exception error) { Workspace.Status = error.Message; }
    }

    private void ResetSpectrum(object sender, RoutedEventArgs e) => SpectrumPlot.FitToData();

    /// <summary>
    /// Only switches the interaction mode; the zoom itself happens in the plot when the user drags
    /// a rectangle.
    /// </summary>
    private void ZoomSpectrumRectangle(object sender, RoutedEventArgs e) =>
        Workspace.SpectrumInteractionMode = PlotInteractionMode.ZoomRectangle;

    private void FitSpectrumX(object sender, RoutedEventArgs e) => SpectrumPlot.FitX();

    private void FitSpectrumY(object sender, RoutedEventArgs e) => SpectrumPlot.FitY();

    /// <summary>
    /// Builds a context menu at the button. The first argument of SetAcquiredY selects the mode: 0
    /// for Auto, 1 for full range, 2 for manual limits.
    /// </summary>
    private void ChooseAcquiredY(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (Button)sender };
        void item(string s, Action a)
        {
            var m = new MenuItem { Header = s };
            m.Click += (_, _) => a();
            menu.Items.Add(m);
        }
        item("Auto · ±0.10 ppm", () => SpectrumPlot.SetAcquiredY(0, -1, 1));
        item("Escala completa / Full range", () => SpectrumPlot.SetAcquiredY(1, -1, 1));
        item("Límites manuales / Manual limits…", () =>
        {
            // The manual editor is pre-filled with the current viewport Y limits and applies the
            // edited pair in mode 2.
            var v = SpectrumPlot.Viewport;
            EditNumbers("Y · min / max", new() { ["Y min"] = v.Ymin, ["Y max"] = v.Ymax },
                p => SpectrumPlot.SetAcquiredY(2, p["Y min"], p["Y max"]));
        });
        menu.IsOpen = true;
    }

    private void ReviewSignedAttenuation(object sender, RoutedEventArgs e)
    {
        string text;
        string xLabel = "";
        PlotSeries[] series = [];
        // Any failure becomes the dialog text, and series stays empty.
        try { text = Workspace.ReviewSignedWindow(out series, out xLabel); }
        catch (Exception error) { text = error.Message; }

        var table = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(12)
        };
        var layout = new Grid();
        // Row 0 holds the plot. With no series its height is zero, so the text table fills the
        // whole dialog.
        layout.RowDefinitions.Add(new RowDefinition
        {
            Height = series.Length == 0 ? new GridLength(0) : new GridLength(1, GridUnitType.Star)
        });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        if (series.Length > 0)
            layout.Children.Add(new ScientificPlot { Series = series, XLabel = xLabel, YLabel = "ln(I/I₀)" });
        // The table always goes in row 1, below the plot when one is present.
        Grid.SetRow(table, 1);
        layout.Children.Add(table);
        var dialog = new Window
        {
            Owner = this,
            Title = "ln(I/I₀) · S/N ≥ 5",
            Width = 700,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = layout
        };
        dialog.ShowDialog();
    }

    private void SetAttenuationMode(object sender, RoutedEventArgs e)
    {
        // The button's Tag must name a PlotInteractionMode member; an unparseable or missing Tag
        // leaves the mode unchanged.
        if (sender is Button { Tag: not null } button &&
            Enum.TryParse(button.Tag.ToString(), out PlotInteractionMode mode))
            AttenuationPlot.InteractionMode = mode;
    }

    private void FitAttenuation(object sender, RoutedEventArgs e) => AttenuationPlot.FitToData();

    private void FitAttenuationY(object sender, RoutedEventArgs e) => AttenuationPlot.FitY();

    /// <summary>
    /// Click tolerance in screen units around the click point, used for finding peaks and for the
    /// ppm pick distance.
    /// </summary>
    private const double InternalStandardClickTolerance = 4;

    /// <summary>
    /// Converts the screen tolerance into ppm for the current zoom: visible ppm span × 4 / plot
    /// width. For example, 10 ppm across 800 units gives 0.05 ppm.
    /// </summary>
    private double InternalStandardPickDistance
        => Math.Abs(SpectrumPlot.Viewport.Xmax - SpectrumPlot.Viewport.Xmin)
            * InternalStandardClickTolerance / SpectrumPlot.PlotBounds.Width;

    /// <summary>
    /// async void event handler, so every exception is caught here and shown in the status line.
    /// Clicks are ignored while the workspace is busy.
    /// </summary>
    private async void PickResonance(object? sender, double ppm)
    {
        if (Workspace.Busy) return;
        try
        {
            if (Workspace.IsPickingInternalStandard)
            {
                // In picking mode the plot's last snapped peak is used, not the ppm argument, so
                // the choice rests on an actual sample of the spectrum.
                PlotSelectionPeak? selected = SpectrumPlot.LastSelectionPeak;
                if (selected is null)
                {
                    Workspace.Status =
                        "No hay una muestra original en esa ventana de la vista. Pulsa directamente el pico o reduce el zoom. Esc cancela.";
                    return;
                }
                // The pick distance shrinks by how far the click was from the snapped peak, with a
                // floor of double.Epsilon to stay positive. For example, 0.05 minus a 0.02 offset
                // gives 0.03; a 0.07 offset gives double.Epsilon.
                double distance = Math.Max(double.Epsilon,
                    InternalStandardPickDistance - Math.Abs(selected.Ppm - selected.RequestedPpm));
                Workspace.SelectInternalStandardPeak(selected.Ppm, distance);
                return;
            }
            // Outside picking mode, a click adds a resonance at the clicked ppm.
            await Workspace.AddResonanceAsync(ppm);
        }
        catch (Exception error) { Workspace.Status = error.Message; }
    }

    private void SelectAnnotation(object sender, string id)
    {
        if (Workspace.IsPickingInternalStandard)
        {
            // In picking mode, clicking an annotation whose id matches a resonance snaps to that
            // resonance's visible crest. An id with no match falls through and becomes the active
            // annotation.
            if (Workspace.Resonances.FirstOrDefault(r => r.Model.Id == id)?.Model.Ppm is { } selectedVisiblePpm)
            {
                try
                {
                    // The full pick distance is passed because no click offset exists for an
                    // annotation click.
                    if (Workspace.FindVisibleResonanceCrest?.Invoke(selectedVisiblePpm) is { } snapped)
                        Workspace.SelectInternalStandardPeak(snapped, InternalStandardPickDistance);
                    else
                        Workspace.Status =
                            "No se ha localizado la cima visible. Pulsa directamente el pico del patrón en el espectro.";
                }
                catch (Exception error) { Workspace.Status = error.Message; }
                return;
            }
        }

        Workspace.ActiveAnnotationId = id;
    }

    private void InternalStandardPick_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels only an active pick, and marks the key handled so it is not routed
        // further.
        if (e.Key == Key.Escape && Workspace.IsPickingInternalStandard)
        {
            Workspace.CancelInternalStandardPeakSelection();
            e.Handled = true;
        }
    }

    private void ToggleFitPoint(object? sender, int index)
    {
        if (Workspace.Busy) return;
        // Points are matched by their model index; an unknown index is ignored.
        var point = Workspace.Points.FirstOrDefault(p => p.Model.Index == index);
        if (point is null) return;
        point.Included = !point.Included;
        // Toggling does not recalculate; the status asks the user to press Calculate.
        Workspace.Status = $"Punto {point.Index} {(point.Included ? "incluido" : "excluido")}. Pulsa Calcular para actualizar esta resonancia.";
    }

    /// <summary>
    /// The row commit is deferred through the dispatcher so it runs after the current cell edit
    /// ends, pushing the edited value to the row's source.
    /// </summary>
    private void PointEdited(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(() => ((DataGrid)sender).CommitEdit(DataGridEditingUnit.Row, true));

    /// <summary>
    /// Walks up from the executable directory, then from the current directory, and returns the
    /// first folder that holds the solution file; otherwise returns the executable directory.
    /// </summary>
    public static string FindWorkspace()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            var dir = new DirectoryInfo(start);
            while (dir is not null)
            {
                if (File.Exists(Path.Combine(dir.FullName, "PelbeTor.sln"))) return dir.FullName;
                dir = dir.Parent;
            }
        }
        return AppContext.BaseDirectory;
    }

    private static void OpenPath(string path)
    {
        // Paths are opened through the shell's default handler, and a failure is shown in a
        // message box instead of being thrown.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception error) { MessageBox.Show(error.Message, "PelbeTor"); }
    }

    private void OpenManual(object sender, RoutedEventArgs e)
    {
        // Takes the first manual that exists of the two candidate paths; with neither present, the
        // help guide opens instead.
        var manual = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "docs", "PELBETOR MANUAL.docx"),
            Path.Combine(FindWorkspace(), "legacy", "original", "PELBETOR MANUAL.docx")
        }.FirstOrDefault(File.Exists);
        if (manual is null) { OpenHelp(sender, e); return; }

        OpenPath(manual);
    }

    private void OpenDocs(object sender, RoutedEventArgs e) =>
        OpenPath(Path.Combine(FindWorkspace(), "docs"));

    private void OpenWorkspace(object sender, RoutedEventArgs e) => OpenPath(FindWorkspace());

    private void ReviewAcquisition(AcquisitionGroup group)
    {
        // Collects the spectra of the group by name. The declared list comes from the first of
        // them; an empty group gives null.
        var relevant = Workspace.Spectra.Where(s => group.SpectrumNames.Contains(s.Name)).Select(s => s.Model).ToArray();
        GradientListData? declared = relevant.FirstOrDefault()?.Acquisition?.GradientList;
        // True only when a list is declared and every spectrum's own list index is within its own
        // raw values. Only then are the preview and the unit choice offered.
        bool sequenceDeclaration = declared is not null &&
            relevant.All(s => s.Acquisition?.GradientListIndex is { } index &&
                index >= 0 && index < s.Acquisition!.GradientList!.RawValues.Length);
        var dialog = new Window { Owner = this, Title = "Revisar lista y eje · PelbeTor Legacy", Width = 690, Height = 720,
            MinWidth = 540, MinHeight = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Foreground };
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text = "Origen, unidades y correspondencia", FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        body.Children.Add(new TextBlock { Text = Workspace.DescribeAcquisition(group), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        if (sequenceDeclaration)
        {
            body.Children.Add(new TextBlock { Text = "Valores originales · sólo lectura", FontWeight = FontWeights.SemiBold });
            // Rows are shown 1-based; list index 0 appears as fila 1.
            var preview = new TextBox { Text = string.Join("\n", relevant.Select(s =>
                $"{s.Name} · fila {s.Acquisition!.GradientListIndex + 1}: {WorkspaceViewModel.F(s.Acquisition.GradientList!.RawValues[s.Acquisition.GradientListIndex!.Value], "G12")}")),
                IsReadOnly = true, AcceptsReturn = true, MaxHeight = 150,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 7, 0, 12) };
            body.Children.Add(preview);
        }
        body.Children.Add(new TextBlock { Text = "Unidad documentada de la lista original" });
        // Combo index = enum value + 1; index 0 means no unit is declared, and the combo is
        // disabled without a valid declaration.
        var units = new ComboBox { ItemsSource = new[] { "Sin declarar / conservar", "%", "Fracción (1 = 100 %)", "G/cm", "T/m" },
            SelectedIndex = declared?.Unit is { } u ? (int)u + 1 : 0, IsEnabled = sequenceDeclaration, Margin = new Thickness(0, 6, 0, 14) };
        body.Children.Add(units);
        body.Children.Add(new TextBlock { Text = "Gradiente máximo calibrado · T/m (para G/cm o T/m)" });
        // Starts empty; an empty field is applied as no maximum.
        var maximum = new TextBox { Text = "", Margin = new Thickness(0, 6, 0, 14) };
        body.Children.Add(maximum);
        body.Children.Add(new TextBlock { Text = "Fuente de unidades / calibración y correspondencia de filas" });
        var evidence = new TextBox { MaxLength = 1000, AcceptsReturn = true, MinHeight = 62, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 12) };
        body.Children.Add(evidence);
        // Visible only for unclassified 2rr groups that can confirm the diffusion axis. A hidden
        // box stays unchecked and is passed as false.
        body.Children.Add(new CheckBox
        {
            Visibility = group.Classification == "unclassified-2rr" && group.CanConfirmDiffusionAxis
                ? Visibility.Visible : Visibility.Collapsed,
            Content = new TextBlock
            {
                Text = "He comprobado que las filas son incrementos de gradiente, no un mapa D ni un 2D espectroscópico.",
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 8, 0, 12)
        });
        // The checkbox just added is the last child, so it is recovered by index ^1 for reading on
        // apply.
        var confirm = (CheckBox)body.Children[^1];
        body.Children.Add(new TextBlock { Text = "Los valores originales se conservan. La declaración se guarda con su fuente; los reinicios de gradiente separan bloques y requieren recalcular. Para introducir porcentajes manuales usa g · % en la tabla de experimentos.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        message.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        body.Children.Add(message);
        var apply = new Button { Content = "Aplicar revisión y volver al espectro", Padding = new Thickness(14, 10, 14, 10) };
        apply.Click += (_, _) =>
        {
            try
            {
                // Reverses the combo mapping: index 0 becomes null, any other index n becomes unit
                // n − 1.
                GradientListUnit? selectedUnit = units.SelectedIndex <= 0 ? null : (GradientListUnit)(units.SelectedIndex - 1);
                double? selectedMaximum = string.IsNullOrWhiteSpace(maximum.Text) ? null
                    : WorkspaceViewModel.Number(maximum.Text, "G máximo");
                // A failure in parsing or in the review keeps the dialog open and shows the
                // message in accent colour.
                Workspace.ReviewAcquisitionGradients(group.Key, selectedUnit, selectedMaximum, evidence.Text, confirm.IsChecked == true);
                dialog.DialogResult = true;
            }
            catch (Exception error) { message.Text = error.Message; }
        };
        body.Children.Add(apply);
        // The maximum applies only to the physical units G/cm and T/m (indices 3 and 4); it is
        // called once to set the initial state.
        void refresh() => maximum.IsEnabled = units.SelectedIndex is 3 or 4;
        units.SelectionChanged += (_, _) => refresh();
        refresh();
        dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        dialog.ShowDialog();
    }

    private AcquisitionGroup? ChooseAcquisition(System.Collections.Generic.IReadOnlyList<AcquisitionGroup> groups)
    {
        var dialog = new AcquisitionPicker(groups, Workspace.SelectedAcquisitionGroup) { Owner = this };
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left;
            dialog.Top = Top;
        }
        // Returns the picked group only on acceptance, otherwise null.
        return dialog.ShowDialog() == true ? dialog.Selection : null;
    }

    private PeakAssignment? ChoosePeakIdentification(TraceState? trace)
    {
        // The monitored ppm is passed only when a trace is given.
        var dialog = new PeakIdentificationDialog(Workspace.PeakLibrary, trace,
            Workspace.PeakReferenceNucleus, Workspace.PeakReferenceSolvent, Workspace.ObservedPeakPositions,
            trace is not null ? Workspace.MonitoredPpm : null) { Owner = this };
        if (App.RenderMode)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = Left;
            dialog.Top = Top;
        }
        return dialog.ShowDialog() == true ? dialog.Selection : null;
    }

    /// <summary>
    /// Builds a searchable picker in code; the chosen project is captured by the click handlers,
    /// and the method returns null if the window closes without a choice.
    /// </summary>
    private LegacyStoredProject? ChooseLegacyProject(List<LegacyStoredProject> projects)
    {
        var window = new Window { Owner = this, Title = "Recuperar un proyecto histórico", Width = 720, Height = 610,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground };
        var body = new DockPanel { Margin = new Thickness(22) };
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(search, Dock.Top);
        body.Children.Add(search);
        var summary = new TextBlock
        {
            Text = $"{projects.Count} proyectos recuperados. Se importan las atenuaciones guardadas; los espectros originales no se reconstruyen.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
        };
        DockPanel.SetDock(summary, Dock.Top);
        body.Children.Add(summary);
        // Items are sorted by name, and DisplayMemberPath shows each project's Name.
        var list = new ListBox { ItemsSource = projects.OrderBy(p => p.Name).ToList(), DisplayMemberPath = "Name" };
        var recover = new Button { Content = "Recuperar proyecto seleccionado", Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(recover, Dock.Bottom);
        body.Children.Add(recover);
        // The list is added last so DockPanel's last-child fill gives it all remaining space
        // between search and button.
        body.Children.Add(list);
        // Each keystroke rebuilds the list as a case-insensitive substring match on the name,
        // still sorted by name; an empty search shows every project.
        search.TextChanged += (_, _) => list.ItemsSource = projects
            .Where(p => p.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name).ToList();
        LegacyStoredProject? selected = null;
        recover.Click += (_, _) =>
        {
            if (list.SelectedItem is LegacyStoredProject project)
            {
                selected = project;
                window.DialogResult = true;
            }
        };
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is LegacyStoredProject project)
            {
                selected = project;
                window.DialogResult = true;
            }
        };
        window.Content = body;
        window.ShowDialog();
        return selected;
    }

    private void EditImportOptions(object sender, RoutedEventArgs e)
    {
        var current = Workspace.ImportOptions;
        var dialog = new Window { Owner = this, Title = "Importación Bruker · adquisiciones",
            Width = 520, Height = 650, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Foreground };
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text =
            "1r y 2rr se detectan juntos. Cada muestra, procesado y bloque de condiciones conserva su procedencia; los mapas D y 2D espectroscópicos no se ajustan como atenuación.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
        // All fields start from the current import options; the specific processing number is
        // editable only while automatic detection is off.
        var all = new CheckBox { Content = "Detectar todos los números de procesado (pdata)",
            IsChecked = current.AllProcessingNumbers, Margin = new Thickness(0, 0, 0, 12) };
        body.Children.Add(all);
        body.Children.Add(new TextBlock { Text = "Procesado específico · sólo si desactivas la detección de todos" });
        var proc = new TextBox { Text = current.ProcessingNumber.ToString(), IsEnabled = !current.AllProcessingNumbers,
            Margin = new Thickness(0, 6, 0, 16) };
        body.Children.Add(proc);
        all.Checked += (_, _) => proc.IsEnabled = false;
        all.Unchecked += (_, _) => proc.IsEnabled = true;
        body.Children.Add(new TextBlock { Text = "Índice GPZ del gradiente de difusión" });
        var gpz = new TextBox { Text = current.GradientArrayIndex.ToString(), Margin = new Thickness(0, 6, 0, 16) };
        body.Children.Add(gpz);
        body.Children.Add(new TextBlock { Text = "Unidades documentadas de difflist / gradlist" });
        var units = new ComboBox
        {
            ItemsSource = new[] { "Sin declarar · revisar cada adquisición",
                "Porcentaje (-100 a 100)",
                "Fracción (-1 a 1)", "G/cm", "T/m" },
            SelectedIndex = current.GradientListUnit is { } unit ? (int)unit + 1 : 0,
            Margin = new Thickness(0, 6, 0, 16)
        };
        body.Children.Add(units);
        body.Children.Add(new TextBlock { Text = "G máximo calibrado · T/m (para unidades físicas)" });
        var maximum = new TextBox { Text = current.GradientTeslaPerMeter is { } teslaPerMeter
            ? WorkspaceViewModel.F(teslaPerMeter, "G6") : "", Margin = new Thickness(0, 6, 0, 16) };
        body.Children.Add(maximum);
        body.Children.Add(new TextBlock { Text = "Fuente de calibración / declaración de unidades" });
        var evidence = new TextBox { Text = current.GradientCalibrationEvidence, MaxLength = 1000,
            Margin = new Thickness(0, 6, 0, 16) };
        body.Children.Add(evidence);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        body.Children.Add(error);
        var apply = new Button { Content = "Aplicar para próximas importaciones" };
        apply.Click += (_, _) =>
        {
            try
            {
                // Both indices are validated even when all processing numbers are detected, so the
                // disabled box must still hold an integer ≥ 1; the GPZ index must be ≥ 0.
                if (!int.TryParse(proc.Text, out int processing) || processing < 1 || !int.TryParse(gpz.Text, out int gpzIndex) || gpzIndex < 0)
                    throw new ArgumentException("Introduce índices enteros válidos.");
                // Combo index 0 means no declared unit; any other index n maps to unit n − 1.
                GradientListUnit? selectedUnit = units.SelectedIndex == 0 ? null : (GradientListUnit)(units.SelectedIndex - 1);
                double? selectedMaximum = null;
                // Physical units need a positive maximum and a stated source; for any other unit
                // the maximum stays null whatever the text box holds.
                if (selectedUnit is GradientListUnit.TeslaPerMeter or GradientListUnit.GaussPerCentimeter)
                {
                    selectedMaximum = WorkspaceViewModel.Number(maximum.Text, "G máximo");
                    if (selectedMaximum <= 0 || string.IsNullOrWhiteSpace(evidence.Text))
                        throw new ArgumentException("Las unidades físicas requieren G máximo positivo y procedencia.");
                }
                // A new options object replaces the old one, and only later imports use it;
                // pseudo-2D import is always on.
                Workspace.ImportOptions = new BrukerImportOptions
                {
                    AllProcessingNumbers = all.IsChecked == true,
                    ProcessingNumber = processing,
                    GradientArrayIndex = gpzIndex,
                    GradientListUnit = selectedUnit,
                    GradientTeslaPerMeter = selectedMaximum,
                    GradientCalibrationEvidence = evidence.Text.Trim(),
                    ImportPseudo2D = true
                };
                dialog.DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
        };
        body.Children.Add(apply);
        void refresh() => maximum.IsEnabled = units.SelectedIndex is 3 or 4;
        units.SelectionChanged += (_, _) => refresh();
        refresh();
        dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.ShowDialog();
    }

    private void EditReference(object sender, RoutedEventArgs e)
    {
        // The reference times are edited in milliseconds as stored. Settings are passed as the
        // reference, so sequence and shape combos appear and are written back before the callback
        // runs.
        var settings = Workspace.Settings;
        EditNumbers("Adquisición del patrón", new()
        {
            ["γ · rad/s/T"] = settings.ReferenceGamma,
            ["δ · ms por lóbulo"] = settings.ReferenceDeltaMilliseconds,
            ["Δ · ms"] = settings.ReferenceBigDeltaMilliseconds,
            ["Separación BPP · ms"] = settings.ReferenceBppGapMilliseconds,
            ["Temperatura · K"] = settings.ReferenceTemperatureKelvin
        }, v =>
        {
            settings.ReferenceGamma = v["γ · rad/s/T"];
            settings.ReferenceDeltaMilliseconds = v["δ · ms por lóbulo"];
            settings.ReferenceBigDeltaMilliseconds = v["Δ · ms"];
            settings.ReferenceBppGapMilliseconds = v["Separación BPP · ms"];
            settings.ReferenceTemperatureKelvin = v["Temperatura · K"];
            Workspace.ReferenceChanged();
        }, settings);
    }

    private void EditSequenceExpressions(object sender, RoutedEventArgs e)
    {
        var entry = Workspace.SelectedCatalog?.Model;
        // Only Sequence entries carry these expressions; any other selection only updates the
        // status.
        if (entry is null || entry.Kind != CatalogKind.Sequence)
        {
            Workspace.Status = "Selecciona un registro de Secuencias para editar sus expresiones.";
            return;
        }
        var dialog = new Window { Owner = this, Title = "Secuencia propia · expresiones D/P",
            Width = 510, Height = 510, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Foreground };
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text =
            "Sumas o restas de parámetros Bruker: D20, P30, D20-P30+D16. D se convierte de segundos; P, de microsegundos. Una expresión vacía usa el tiempo fijo del registro.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        // Text boxes are keyed by their label so the apply handler can read them back.
        var fields = new Dictionary<string, TextBox>();
        foreach (var (label, value) in new[]
        {
            ("Δ efectiva", entry.DeltaExpression),
            ("δ por lóbulo", entry.SmallDeltaExpression),
            ("Separación BPP", entry.GapExpression)
        })
        {
            body.Children.Add(new TextBlock { Text = label });
            var box = new TextBox { Text = value, Margin = new Thickness(0, 6, 0, 16) };
            fields[label] = box;
            body.Children.Add(box);
        }
        var specify = new CheckBox
        {
            Content = "Aplicar también el modelo de pulsos y forma del registro",
            IsChecked = entry.SequenceModelSpecified, Margin = new Thickness(0, 6, 0, 18)
        };
        body.Children.Add(specify);
        var apply = new Button { Content = "Guardar expresiones del registro" };
        apply.Click += (_, _) =>
        {
            // Expressions are stored as typed, with no parsing here; per the status text, they are
            // resolved later against the imported parameters.
            entry.DeltaExpression = fields["Δ efectiva"].Text;
            entry.SmallDeltaExpression = fields["δ por lóbulo"].Text;
            entry.GapExpression = fields["Separación BPP"].Text;
            entry.SequenceModelSpecified = specify.IsChecked == true;
            Workspace.Status = "Expresiones editadas. Aplicar selección resuelve los tiempos con los acqus importados; guarda la biblioteca para conservarlas.";
            dialog.DialogResult = true;
        };
        body.Children.Add(apply);
        dialog.Content = body;
        dialog.ShowDialog();
    }

    private void EditCatalog(object sender, RoutedEventArgs e)
    {
        var entry = Workspace.SelectedCatalog?.Model;
        if (entry is null)
        {
            Workspace.Status = "Selecciona un registro de biblioteca.";
            return;
        }

        // Temperature is offered for every kind; the other fields depend on the entry kind.
        var values = new Dictionary<string, double> { ["Temperatura · K"] = entry.TemperatureKelvin };
        if (entry.Kind is CatalogKind.Standard or CatalogKind.Sequence)
        {
            values["γ · rad/s/T"] = entry.Gamma;
            // Stored times are in seconds and shown in ms; for example, SmallDelta 0.002 appears
            // as 2 and is divided by 1000 on apply.
            values["δ · ms por lóbulo"] = entry.SmallDelta * 1000;
            values["Δ · ms"] = entry.Delta * 1000;
            values["Separación BPP · ms"] = entry.Tau * 1000;
            if (entry.Kind == CatalogKind.Standard)
            {
                values["Pendiente · (g/100)²"] = entry.Slope;
                // Diffusion is shown scaled by 1e9; for example, 2.3e-9 m²/s appears as 2.3.
                values["D · ×10⁻⁹ m²/s"] = entry.Diffusion * 1e9;
            }
        }
        if (entry.Kind == CatalogKind.Viscosity)
        {
            // Viscosity is stored in Pa·s and shown in mPa·s; 0.00089 appears as 0.89.
            values["η manual · mPa·s"] = entry.ViscosityPas * 1000;
            values["Ecuación · 0 manual, 1, 2, 3"] = entry.ViscosityEquation;
            values["Logaritmo · 0 natural, 1 decimal"] = entry.DecimalLogarithm ? 1 : 0;
            values["Coeficiente A"] = entry.A;
            values["Coeficiente B"] = entry.B;
            values["Coeficiente C"] = entry.C;
            values["Coeficiente D"] = entry.D;
            values["T mínima · K"] = entry.MinimumTemperatureKelvin;
            values["T máxima · K"] = entry.MaximumTemperatureKelvin;
        }
        // A temporary settings object carries sequence and shape through EditNumbers, which writes
        // the combo choices into it before the callback copies them into the entry.
        var settings = new AnalysisSettings
        {
            ReferenceSequence = entry.Sequence,
            ReferenceShape = entry.GradientShape
        };
        EditNumbers(entry.Name, values, v =>
        {
            entry.TemperatureKelvin = v["Temperatura · K"];
            if (entry.Kind is CatalogKind.Standard or CatalogKind.Sequence)
            {
                entry.Gamma = v["γ · rad/s/T"];
                entry.SmallDelta = v["δ · ms por lóbulo"] / 1000;
                entry.Delta = v["Δ · ms"] / 1000;
                entry.Tau = v["Separación BPP · ms"] / 1000;
                entry.Sequence = settings.ReferenceSequence;
                entry.GradientShape = settings.ReferenceShape;
                if (entry.Kind == CatalogKind.Standard)
                {
                    entry.Slope = v["Pendiente · (g/100)²"];
                    entry.Diffusion = v["D · ×10⁻⁹ m²/s"] * 1e-9;
                }
            }
            if (entry.Kind == CatalogKind.Viscosity)
            {
                entry.ViscosityPas = v["η manual · mPa·s"] * 0.001;
                // The cast truncates, so an entered 2.7 becomes equation 2.
                entry.ViscosityEquation = (int)v["Ecuación · 0 manual, 1, 2, 3"];
                // Any nonzero value selects the decimal logarithm.
                entry.DecimalLogarithm = v["Logaritmo · 0 natural, 1 decimal"] != 0;
                entry.A = v["Coeficiente A"];
                entry.B = v["Coeficiente B"];
                entry.C = v["Coeficiente C"];
                entry.D = v["Coeficiente D"];
                entry.MinimumTemperatureKelvin = v["T mínima · K"];
                entry.MaximumTemperatureKelvin = v["T máxima · K"];
            }
            Workspace.CatalogKind = Workspace.CatalogKind;
            Workspace.Status = "Parámetros del registro actualizados. Guarda la biblioteca para conservarlos.";
        }, entry.Kind is CatalogKind.Standard or CatalogKind.Sequence ? settings : null);
    }

    /// <summary>
    /// Shared numeric editor. Every field is parsed before anything is applied, so one bad value
    /// shows a message, keeps the dialog open and changes no values.
    /// </summary>
    private void EditNumbers(string title, Dictionary<string, double> values, Action<Dictionary<string, double>> apply,
        AnalysisSettings? reference = null)
    {
        // Height grows by 72 per field plus 210, capped at 790; for example, 5 fields give 570 and
        // 11 fields give the cap, with the scroll viewer covering the rest.
        var dialog = new Window { Owner = this, Title = title, Width = 470, Height = Math.Min(790, (values.Count * 72) + 210),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Background, Foreground = Foreground };
        var body = new StackPanel { Margin = new Thickness(24) };
        var boxes = new Dictionary<string, TextBox>();
        foreach (var value in values)
        {
            body.Children.Add(new TextBlock { Text = value.Key, Margin = new Thickness(0, 0, 0, 6) });
            // Values are shown with up to 12 significant digits.
            var box = new TextBox { Text = WorkspaceViewModel.F(value.Value, "G12"), Margin = new Thickness(0, 0, 0, 14) };
            boxes.Add(value.Key, box);
            body.Children.Add(box);
        }
        ComboBox? sequences = null, shapes = null;
        // With a reference, combos list every PulseSequence and GradientShape value and preselect
        // the reference's current ones.
        if (reference is not null)
        {
            body.Children.Add(new TextBlock { Text = "Secuencia del patrón / registro" });
            sequences = new ComboBox { ItemsSource = Enum.GetValues<PulseSequence>(), SelectedItem = reference.ReferenceSequence,
                Margin = new Thickness(0, 6, 0, 14) };
            body.Children.Add(sequences);
            body.Children.Add(new TextBlock { Text = "Forma del gradiente" });
            shapes = new ComboBox { ItemsSource = Enum.GetValues<GradientShape>(), SelectedItem = reference.ReferenceShape,
                Margin = new Thickness(0, 6, 0, 14) };
            body.Children.Add(shapes);
        }
        var applyButton = new Button { Content = "Aplicar parámetros", Margin = new Thickness(0, 12, 0, 0) };
        applyButton.Click += (_, _) =>
        {
            try
            {
                // Each text is parsed with its label, so the error message can name the failing
                // field.
                var parsed = boxes.ToDictionary(e => e.Key, e => WorkspaceViewModel.Number(e.Value.Text, e.Key));
                if (reference is not null)
                {
                    reference.ReferenceSequence = (PulseSequence)sequences!.SelectedItem;
                    reference.ReferenceShape = (GradientShape)shapes!.SelectedItem;
                }
                apply(parsed);
                dialog.DialogResult = true;
            }
            catch (Exception error) { MessageBox.Show(dialog, error.Message, "Revisa los parámetros"); }
        };
        body.Children.Add(applyButton);
        dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.ShowDialog();
    }
}
