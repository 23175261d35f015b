using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.DesktopServices;
using PelbeTor.Prime.App;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.IO;
using System.Globalization;

namespace PelbeTor.DesktopUi;

public sealed partial class RampMapAverageWindow : Window
{
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    readonly CheckBox automaticD;
    readonly TextBox manualDMin;
    readonly TextBox manualDMax;
    readonly TextBox manualDBins;
    readonly Button applyManualD;
    readonly Button discardManualD;
    readonly TextBlock pendingDNotice;
    readonly TextBlock automaticDNotice;
    readonly Expander diffusionSupportEditor;
#endif
    bool refreshingD;
    bool supportDraftDirty;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    readonly Button inspectProjectionComponents;
    readonly Button openProjectionAnalysis;
    readonly IReadOnlyList<RampMapJob> jobs;
    readonly string product, axisMode;
    readonly StackPanel selectionPanel;
    readonly Dictionary<string, CheckBox> selections = new(StringComparer.Ordinal);
    readonly TextBlock selectionConflict;
    readonly CheckBox reviewed;
    readonly CheckBox automatic;
    readonly CheckBox fitView;
    readonly ComboBox sourceChoice;
    readonly ComboBox representationChoice;
    readonly ComboBox peakRecipeChoice;
    string selectedPeakFieldProtocol = DosyOptions.PeakConstrainedProtocol;
    readonly ComboBox algorithmChoice;
    readonly TextBlock algorithmHeading;
    readonly TextBlock algorithmSummary;
    readonly Button algorithmParameters;
    readonly Button neuralReview;
    readonly Button focusPlot;
    readonly Expander modelTools;
#endif
    bool plotFocused;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    readonly DosyOptions? initialSolver;
    readonly bool inheritedLibrary;
    string selectedAlgorithm;
#endif
    DosyOptions? selectedSolverDraft;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    readonly ComboBox topPanelChoice;
    readonly ComboBox spectrumChoice;
    readonly ComboBox spectrumGainChoice;
    readonly Button averageAxis;
    readonly Button previousZoom;
    readonly Button resetZoom;
    readonly CheckBox boxZoom;
    readonly TextBlock zoomHint;
    readonly TextBlock topPanelHeading;
    readonly TextBlock spectrumChoiceHeading;
    readonly TextBlock spectrumGainHeading;
    readonly TextBlock spectrumNotice;
    readonly Button calculate;
    readonly Button cancel;
    readonly Button fit;
    readonly Button refine;
    readonly Button refinePeak;
    readonly Button save;
    readonly Button open;
    readonly Button png;
    readonly TextBlock heading;
    readonly TextBlock explanation;
    readonly TextBlock status;
    readonly TextBlock summary;
    readonly TextBlock diagnostics;
    readonly TextBlock selectionHeading;
    readonly TextBlock progressLabel;
    readonly TextBlock summaryHeading;
    readonly TextBlock advancedHint;
    readonly TextBlock sourceHint;
    readonly Button editFieldJson;
    readonly Button viewEvidence;
    readonly ProgressBar progressBar;
    readonly Border progressPanel;
    readonly Expander diagnosticDetails;
    readonly Expander sourceDetails;
    readonly VisualThresholdControl visualThreshold;
    readonly DispatcherTimer thresholdRefresh;
    readonly TextBox evidence;
    readonly TextBox fieldJson;
    readonly Expander advanced;
#endif
    CancellationTokenSource? cancellation;
    bool busy;
    bool closing;
    bool refreshing;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    bool initialStatus;
#endif
    long generation;
    long presentationGeneration;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    RampMapSource[] completed;
    RampMapSource[] attempted;
#endif
    bool showAttempted;
    const int SpectrumMenuPageSize = 200;
    int spectrumMenuPage;
    AverageSpectrumContext? spectrumMenuContext;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    string representation;
#endif
    DosyFieldOptions fieldOptions;
    DosyProjectionOptions projectionOptions;
#if RAMP_MAP_AVERAGE_FIELDS_WITHOUT_INITIALIZERS // declared with their initializers in RampMapAverageWindow.CompleteState.cs (merge of the two versions)
    readonly Button refineLateral;
    readonly Button reviewSupport;
    readonly Button adaptObservedLateral;
    readonly Button correctObservedSupport;
    readonly Button detailProjection;
    readonly Button addReport;
    readonly Func<ReportMapAverageCapture, IProgress<string>, CancellationToken, Task<string>>? addToReport;
#endif
    void InitializeProjectionComponents(Panel actions)
    {
        Add(actions, inspectProjectionComponents, "InspectAverageProjectionComponents", () =>
        {
            OpenProjectionComponents();
            return Task.CompletedTask;
        });
        Add(actions, openProjectionAnalysis, "OpenAverageProjectionAnalysis",
            OpenSavedProjectionAnalysisAsync);
        ToolTipService.SetShowOnDisabled(inspectProjectionComponents, true);
        RefreshProjectionComponentControls();
    }
    bool HasDisplayedComponentFit()
    {
        // The components button only applies when an idle, open window shows the average itself
        // (source index 0) with a non-dictionary-marginal projection model and a non-empty display
        // label.
        if (busy || closing || Average?.Projection is not { IsDictionaryMarginal: false } model
            || sourceChoice.SelectedIndex != 0 || Plot.DisplayLabel.Length == 0) return false;
        // The prepared plot must still reference this exact average and model, and its
        // representation must be the one the model was fitted on, so the components shown belong
        // to what is on screen.
        var current = Plot.CapturePrepared();
        return ReferenceEquals(current.DisplayedAverage, Average)
            && ReferenceEquals(current.ProjectionModel, model)
            && current.Representation == model.SourceRepresentation;
    }
    void RefreshProjectionComponentControls()
    {
        inspectProjectionComponents.Content = L(
            "Analizar componentes de la proyección…",
            "Analyse projection components…");
        inspectProjectionComponents.ToolTip = L(
            "Abre entidades independientes del ajuste lateral que ya se muestra. No calcula ni acepta bandas. Seleccione el promedio y una representación con ajuste guardado; las marginales históricas de átomos 2D no son gaussianas macroscópicas.",
            "Open independent entities from the displayed saved lateral fit. No calculation or band acceptance. Select the average and a representation with a saved fit; historical 2D-atom marginals are not macroscopic Gaussians.");
        openProjectionAnalysis.Content = L(
            "Abrir análisis de componentes…",
            "Open component analysis…");
        inspectProjectionComponents.IsEnabled = HasDisplayedComponentFit();
        openProjectionAnalysis.IsEnabled = !busy;
    }
    void OpenProjectionComponents()
    {
        // Nothing is refitted here. Opening without a displayed saved fit is an error, not a
        // silent recalculation.
        if (!HasDisplayedComponentFit())
            throw new InvalidOperationException(L(
                "No hay un ajuste lateral guardado en la representación visible. No se recalcula automáticamente; revise la vista o ajuste explícitamente una nueva revisión.",
                "No saved lateral fit belongs to the visible representation. No automatic refitting; review the view or explicitly fit a new revision."));
        var average = Average!;
        // Reading the projection here makes the model that the components snapshot and revision
        // key are taken from the same one HasDisplayedComponentFit just accepted.
        _ = average.Projection;  // force the displayed model before acquiring its snapshots
        var snapshot = DosyProjectionComponents.Create(average);
        string currentKey = DosyProjectionComponents.AnalysisRevisionId(average);
        // The label joins the distinct non-blank sample names in ordinal order and adds the source
        // count. For example, two sources both from sample "A" give "A · n=2".
        string label = string.Join(" / ", average.SourceSnapshots.Select(s => s.Map.Project.SampleName)
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal)) + " · n=" + average.Sources.Length;
        // The window stays bound to the average captured here. Its current check turns false once
        // the displayed fit, the Average instance, its revision or the analysis revision key
        // changes, so a stale snapshot is never treated as current.
        new ProjectionComponentsWindow(
            this, product, snapshot, label,
            current: () => HasDisplayedComponentFit()
                && ReferenceEquals(Average, average)
                && Average!.RevisionId == snapshot.SourceRevisionId
                && DosyProjectionComponents.AnalysisRevisionId(Average) == currentKey,
            openExplicitNewRevision: OpenProjectionComponents).Show();
    }
    /// <summary>
    /// Opening a saved analysis does not depend on the displayed average, which is why its button
    /// only requires the window to be idle.
    /// </summary>
    async Task OpenSavedProjectionAnalysisAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Abrir análisis de componentes guardado",
                      "Open a saved component analysis"),
            Filter = "Projection component analysis|*.json", CheckFileExists = true
        };
        // A cancelled dialog or a null result leaves the window unchanged.
        if (dialog.ShowDialog(this) == true)
            (await ProjectionComponentsWindow.OpenSavedAsync(
                this, product, dialog.FileName)).Show();
    }
    public Average2D? Average { get; private set; }
    public RampMapAveragePlot Plot { get; } = new() { MinHeight = 600 };
    public bool IsBusy => busy;
    public string SelectedAlgorithmId
    {
        get => selectedAlgorithm;
        set
        {
            if (busy) throw new InvalidOperationException(
                "Cannot change the inversion algorithm during a running batch.");
            if (initialSolver is null) throw new InvalidOperationException(
                "This host has not supplied selectable inversion recipes.");
            // Reselecting the same method returns before the pending-edit check, so it neither
            // throws nor clears the review.
            if (selectedAlgorithm == value) return;
            // Unapplied D text edits block a method change, so the new draft never carries bounds
            // other than the ones shown as applied.
            RequireAppliedDiffusionSupport();
            // The result of Apply for "current" is replaced below. The current draft is still read
            // first, so its bounds and automatic mode can be carried over.
            var currentDraft = SelectedSolverOptions ?? initialSolver;
            var draft = RampMapAlgorithmSelection.Apply(currentDraft, value);
            if (value == "current")
            {
                // Restore every option of the host recipe, then keep the
                // search bounds of the current draft.
                draft = AnalysisRunner.Clone(initialSolver);
                draft.MinimumD = currentDraft.MinimumD;
                draft.MaximumD = currentDraft.MaximumD;
                draft.Bins = currentDraft.Bins;
                draft.AutomaticSupport = currentDraft.AutomaticSupport;
                // The API grid settings hold their own copy of the bounds and size, so both copies
                // are kept in step. Otherwise the grid would run with the host recipe's range.
                var settingsForCurrent = draft.ApiGridSettings;
                if (settingsForCurrent is not null)
                {
                    settingsForCurrent.MinimumDiffusion = draft.MinimumD;
                    settingsForCurrent.MaximumDiffusion = draft.MaximumD;
                    settingsForCurrent.GridSize = draft.Bins;
                    if (draft.AutomaticSupport is null) settingsForCurrent.AutomaticSupport = null;
                }
                draft.Validate();
            }
            selectedAlgorithm = value;
            selectedSolverDraft = draft;
            RefreshAlgorithmChoices();
            // Any change to the recipe clears the review checkbox, so the next calculation needs a
            // fresh confirmation.
            reviewed.IsChecked = false;
            status.Text = L("Método cambiado para el próximo cálculo. Confirme la revisión; el promedio visible conserva su receta anterior.", "Method changed for the next calculation. Confirm the review; the visible average retains its previous recipe.");
            SetBusy();
        }
    }
    /// <summary>
    /// Every read returns a separate copy. Setters edit that copy and store it back, so callers
    /// cannot change the stored draft in place.
    /// </summary>
    public DosyOptions? SelectedSolverOptions =>
        selectedSolverDraft is not null ? AnalysisRunner.Clone(selectedSolverDraft)
        : initialSolver is not null
        ? RampMapAlgorithmSelection.Apply(initialSolver, selectedAlgorithm) : null;
    public void SetSelectedGridSettings(AnalysisSettings settings)
    {
        if (busy) throw new InvalidOperationException("Cannot edit a running batch.");
        RequireAppliedDiffusionSupport();
        var draft = SelectedSolverOptions ?? throw new InvalidOperationException("No host solver recipe.");
        // Only settings for the same inversion method that the draft's API grid already uses are
        // accepted. A non-grid draft is rejected as well.
        if (!draft.IsApiGrid || draft.ApiGridSettings!.InversionMethod != settings.InversionMethod)
            throw new ArgumentException("The settings belong to a different grid method.");
        // Explicit grid settings switch off automatic support both on the recipe and on the copied
        // settings, so neither one can widen the grid later.
        draft.AutomaticSupport = null;
        draft.ApiGridSettings = AnalysisRunner.Clone(settings);
        draft.ApiGridSettings.AutomaticSupport = null;
        draft.Bins = settings.GridSize;
        draft.MinimumD = settings.MinimumDiffusion;
        draft.MaximumD = settings.MaximumDiffusion;
        draft.MaxIterations = settings.MaxIterations;
        // The selected settings are the only grid source of the copied recipe.
        draft.TrainGridSpacing = settings.GridSpacing;
        // The grid spacing is copied before the geometry is derived, so WithGridGeometry sees the
        // new spacing and not the old recipe's spacing.
        draft = DiffusionAlgorithmCatalogue.WithGridGeometry(draft);
        draft.Validate();
        selectedSolverDraft = draft;
        reviewed.IsChecked = false;
        RefreshAlgorithmChoices();
        SetBusy();
    }
    public bool HasPendingDiffusionSupportEdits => supportDraftDirty;
    void RequireAppliedDiffusionSupport()
    {
        if (supportDraftDirty) throw new InvalidOperationException(L(
            "Hay límites D escritos sin aplicar. Aplique los límites manuales o descarte la edición antes de calcular o cambiar de método.",
            "D bounds have unapplied edits. Apply manual bounds or discard the draft before calculating or changing the method."));
    }
    public void DiscardPendingDiffusionSupportEdits()
    {
        if (busy) throw new InvalidOperationException("Cannot edit the support of a running batch.");
        supportDraftDirty = false; RefreshDiffusionSupportControls(); initialStatus = false;
        status.Text = L("Edición D descartada; se recupera la última receta aplicada. El mapa guardado no cambia.",
            "D draft discarded; the last applied recipe is restored. The saved map is unchanged.");
        SetBusy();
    }
    public bool UseAutomaticDiffusionSupport
    {
        get => SelectedSolverOptions?.AutomaticSupport is not null;
        set
        {
            if (busy) throw new InvalidOperationException("Cannot edit the support of a running batch.");
            RequireAppliedDiffusionSupport();
            var draft = SelectedSolverOptions ?? throw new InvalidOperationException("No solver recipe is supplied by the host.");
            draft.AutomaticSupport = value ? new AdaptiveDiffusionSupportOptions() : null;
            draft.Validate(); selectedSolverDraft = draft; reviewed.IsChecked = false;
            RefreshDiffusionSupportControls(); RefreshAlgorithmChoices(); SetBusy();
        }
    }
    public void SetManualDiffusionSupport(double minimumD, double maximumD, int bins)
    {
        if (busy) throw new InvalidOperationException("Cannot edit the support of a running batch.");
        var draft = SelectedSolverOptions ?? throw new InvalidOperationException("No solver recipe is supplied by the host.");
        // A proposal fixed to the source has to be cleared explicitly first, so manual bounds
        // never silently replace it.
        if (draft.SupportPolicy?.Proposal is not null || draft.SupportPolicy?.LinearProposal is not null)
            throw new InvalidOperationException(L("Retire explícitamente la propuesta fijada al origen antes de editar estos límites.", "Explicitly clear the source-bound proposal before editing these limits."));
        draft.AutomaticSupport = null;
        draft.MinimumD = minimumD;
        draft.MaximumD = maximumD;
        draft.Bins = bins;
        var settings = draft.ApiGridSettings;
        if (settings is not null)
        {
            settings.MinimumDiffusion = minimumD;
            settings.MaximumDiffusion = maximumD;
            settings.GridSize = bins;
            settings.AutomaticSupport = null;
        }
        draft.Validate();
        // Applying the bounds clears the dirty flag, because the text boxes now match the stored
        // draft.
        selectedSolverDraft = draft; supportDraftDirty = false; reviewed.IsChecked = false;
        status.Text = L("Modo manual aplicado sólo al próximo cálculo. El promedio mostrado no cambia.", "Manual bounds applied to the next calculation only. The displayed average is unchanged.");
        RefreshDiffusionSupportControls(); RefreshAlgorithmChoices(); SetBusy();
    }
    FrameworkElement BuildDiffusionSupportControls()
    {
        // The names are registered so these controls can be found by name from the window's name
        // scope.
        foreach (FrameworkElement child in new FrameworkElement[] { automaticD, manualDMin, manualDMax, manualDBins,
            applyManualD, discardManualD, pendingDNotice, automaticDNotice, diffusionSupportEditor }) RegisterName(child.Name, child);
        var panel = new StackPanel(); var row = new WrapPanel();
        void Field(string label, TextBox box)
        {
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
            row.Children.Add(box);
        }
        panel.Children.Add(row); row.Children.Add(automaticD);
        Field("D min", manualDMin); Field("D max", manualDMax); Field("N", manualDBins);
        row.Children.Add(applyManualD); row.Children.Add(discardManualD);
        panel.Children.Add(pendingDNotice); panel.Children.Add(automaticDNotice);
        diffusionSupportEditor.Content = panel;
        foreach (var box in new[] { manualDMin, manualDMax, manualDBins })
            box.TextChanged += (_, _) => { if (!refreshingD && !busy && !supportDraftDirty) { supportDraftDirty = true; RefreshDiffusionSupportControls(); SetBusy(); } };
        discardManualD.Click += (_, _) => DiscardPendingDiffusionSupportEdits();
        automaticD.Checked += (_, _) => { if (!refreshingD) UseAutomaticDiffusionSupport = true; };
        automaticD.Unchecked += (_, _) => { if (!refreshingD) UseAutomaticDiffusionSupport = false; };
        // D values are parsed with the UI culture to match how they are displayed. Bin counts use
        // the invariant culture, to match how they are written. Text that cannot be parsed throws
        // out of the click handler.
        applyManualD.Click += (_, _) => SetManualDiffusionSupport(double.Parse(manualDMin.Text, UiText.Culture),
            double.Parse(manualDMax.Text, UiText.Culture), int.Parse(manualDBins.Text, CultureInfo.InvariantCulture));
        RefreshDiffusionSupportControls();
        return diffusionSupportEditor;
    }
    void RefreshDiffusionSupportControls()
    {
        // A host without a solver recipe gets no D editor at all. This also guards the non-null
        // assertion below.
        if (initialSolver is null) { diffusionSupportEditor.Visibility = Visibility.Collapsed; return; }
        // The flag stops the programmatic Text writes below from marking the draft dirty. finally
        // resets it even if formatting throws.
        refreshingD = true;
        try
        {
            var draft = SelectedSolverOptions!;
            diffusionSupportEditor.Header = L("Escala de D del próximo cálculo · automática o manual",
                "Next calculation D scale · automatic or manual");
            automaticD.Content = L("Automática por rampa", "Automatic per ramp");
            automaticD.IsChecked = draft.AutomaticSupport is not null;
            // Automatic support is offered only for native, independent-train, log-spaced recipes,
            // and only when every job can calculate with options, and never while edits are
            // pending.
            automaticD.IsEnabled = !busy && !supportDraftDirty && draft.Engine == "native" && draft.IsIndependentTrain
                && draft.TrainGridSpacing == "log" && jobs.All(j => j.CalculateWithOptions is not null);
            applyManualD.Content = L("Aplicar límites manuales", "Apply manual bounds");
            applyManualD.IsEnabled = !busy && jobs.All(j => j.CalculateWithOptions is not null);
            discardManualD.Content = L("Descartar edición", "Discard draft");
            discardManualD.IsEnabled = !busy && supportDraftDirty;
            pendingDNotice.Visibility = supportDraftDirty ? Visibility.Visible : Visibility.Collapsed;
            pendingDNotice.Text = L("Cambios D pendientes de aplicar. Calcular no usará otros valores en su lugar.",
                "Unapplied D changes. Calculate will not silently use different values.");
            // Pending text is not overwritten, so the user's unapplied values stay visible until
            // they apply or discard them.
            if (!supportDraftDirty)
            {
                manualDMin.Text = draft.MinimumD.ToString("G8", UiText.Culture);
                manualDMax.Text = draft.MaximumD.ToString("G8", UiText.Culture);
                manualDBins.Text = draft.Bins.ToString(CultureInfo.InvariantCulture);
            }
            manualDMin.IsEnabled = manualDMax.IsEnabled = manualDBins.IsEnabled = !busy;
            automaticDNotice.Text = draft.AutomaticSupport is not null
                ? L("D medida antes de TTMS y temperatura. Los campos son la receta solicitada; cada rampa calcula su propuesta inicial y registra la malla usada por separado. Hasta dos ampliaciones si se detecta corte. Aplicar límites manuales desactiva automático. Los promedios e informes guardados no cambian.",
                    "Measured D before TTMS and temperature. Fields hold the requested recipe; each ramp computes its initial proposal and records the effective grid separately. Up to two expansions on truncation. Applying manual bounds disables automatic mode. Saved averages and reports are unchanged.")
                : L("D medida en 10⁻⁹ m²/s. Se conservan estos límites manuales. Automático disponible para TRAIn nativo/log; no cambia algoritmo, referencias ni criterios de aceptación.",
                    "Measured D in 10⁻⁹ m²/s. These manual bounds are retained. Automatic mode supports native/log TRAIn; it does not change the algorithm, references or acceptance criteria.");
        }
        finally { refreshingD = false; }
    }
    public string StatusText => status.Text;
    public string SelectedPeakRefinementProtocol
    {
        get => selectedPeakFieldProtocol;
        set
        {
            if (busy) throw new InvalidOperationException(
                "Cannot change a running numerical recipe.");
            // Only these two protocol ids are accepted. Any other value throws before the stored
            // recipe changes.
            bool supported = value == "dictionary-v5-peak-constrained"
                || value == "dictionary-v6-residual-recycled-peak-constrained";
            if (!supported) throw new ArgumentException(
                "Unsupported explicit peak recipe.", nameof(value));
            if (selectedPeakFieldProtocol == value) return;
            selectedPeakFieldProtocol = value;
            RefreshPeakRecipeChoices();
            SetBusy();
            status.Text = L(
                "Receta elegida para la próxima acción explícita; el resultado actual se conserva.",
                "Recipe selected for the next explicit action; the current result is retained.");
        }
    }
    /// <summary>
    /// Copies are returned, so callers cannot change the window's source arrays.
    /// </summary>
    public IReadOnlyList<RampMapSource> CompletedSources => completed.ToArray();
    public IReadOnlyList<RampMapSource> LastAttemptSources => attempted.ToArray();
    public bool ReviewedSelection { get => reviewed.IsChecked == true; set { reviewed.IsChecked = value; SetBusy(); } }
    public bool AutomaticGaussianField { get => automatic.IsChecked == true; set => automatic.IsChecked = value; }
    public bool FitViewToSignal { get => fitView.IsChecked == true; set => fitView.IsChecked = value; }
    public double VisualThreshold { get => visualThreshold.Value; set => visualThreshold.Value = value; }
    public string TopPanelMode { get => Plot.TopPanelMode; set { Plot.TopPanelMode = value; RefreshSpectrumChoices(); } }
    public string SpectrumSelectionKey { get => Plot.SpectrumSelectionKey; set { Plot.SpectrumSelectionKey = value; RefreshSpectrumChoices(); } }
    public double SpectrumGain { get => Plot.SpectrumGain; set { Plot.SpectrumGain = value; RefreshSpectrumChoices(); } }
    void EditAverageAxis()
    {
        var acquired = Plot.InteractiveAcquiredAxis();
        // There is no axis dialog when the plot has no acquired axis.
        if (acquired is null) return;
        var dialog = new Window { Owner = this, Title = L("Escala compartida · espectros adquiridos", "Shared scale · acquired spectra"),
            Width = Math.Min(420, SystemParameters.WorkArea.Width), SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new StackPanel { Margin = new Thickness(12) };
        dialog.Content = root;
        TextBox Number(string label, double value)
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { Text = value.ToString("0.###", UiText.Culture) };
            root.Children.Add(box);
            return box;
        }
        // The item order must follow the AcquiredYMode values, because the selected index and the
        // mode are cast to each other.
        var list = new ComboBox { ItemsSource = new[] { L("Automática · detalle fuera de 0 ppm", "Auto · detail outside 0 ppm"),
            L("Completa", "Full"), "Manual" }, SelectedIndex = (int)Plot.SpectrumAxisMode };
        root.Children.Add(list);
        // Manual mode starts from the stored manual bounds. The other modes start from the full
        // acquired bounds, and ApplyMode then replaces them with the bounds for the chosen mode.
        var range = Plot.SpectrumAxisMode == AcquiredYMode.Manual ? Plot.ManualSpectrumBounds : acquired.Bounds;
        var min = Number(L("Mínimo Y", "Minimum Y"), range.Low);
        var max = Number(L("Máximo Y", "Maximum Y"), range.High);
        void ApplyMode()
        {
            int selected = list.SelectedIndex;
            bool manual = selected == (int)AcquiredYMode.Manual;
            min.IsEnabled = max.IsEnabled = manual;
            if (!manual)
            {
                var next = selected == (int)AcquiredYMode.Full ? acquired.Bounds : Plot.AcquiredAxisBounds(AcquiredYMode.Auto);
                min.Text = next.Low.ToString("0.###", UiText.Culture);
                max.Text = next.High.ToString("0.###", UiText.Culture);
            }
        }
        ApplyMode();
        list.SelectionChanged += (_, _) => ApplyMode();
        var msg = new TextBlock { Text = L("La misma escala se aplica a todas las trazas, sin promediar ni cambiar sus intensidades. Los límites manuales sustituyen a la ganancia.", "One scale for all traces, without averaging or changing intensities. Manual limits replace the gain."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        root.Children.Add(msg);
        var apply = new Button { Content = L("Aplicar a la vista", "Apply to view"), IsDefault = true };
        root.Children.Add(apply);
        apply.Click += (_, _) =>
        {
            var mode = (AcquiredYMode)list.SelectedIndex;
            // Only manual mode passes numeric bounds. The other modes pass NaN, so the plot
            // derives them itself. Unparseable manual text throws before the axis changes.
            var bounds = mode == AcquiredYMode.Manual
                ? new RampMapAveragePlot.YBounds(double.Parse(min.Text, UiText.Culture), double.Parse(max.Text, UiText.Culture))
                : new RampMapAveragePlot.YBounds(double.NaN, double.NaN);
            Plot.SetAverageSpectrumAxis(mode, bounds);
            string modeText = mode == AcquiredYMode.Manual ? L("Manual", "Manual")
                : mode == AcquiredYMode.Full ? L("Completa", "Full") : L("Exterior al agua", "Outside water");
            // With no finite values there is no meaningful unit, so "N/D" is shown.
            status.Text = string.Format(L("Escala Y aplicada a todos los espectros adquiridos: {0}. Unidad {1}; no se promedian ni se alteran las intensidades.", "Y scale applied to all acquired spectra: {0}. Unit {1}; intensities are not averaged or altered."), modeText, Plot.AcquiredFiniteValueCount() == 0 ? "N/D" : Plot.DisplayedSpectrumUnit);
            RefreshSpectrumChoices();
            dialog.Close();
        };
        dialog.ShowDialog();
    }
}
