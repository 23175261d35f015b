namespace PelbeTor.DesktopUi;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;
using IOPath = System.IO.Path;
using MediaBrushes = System.Windows.Media.Brushes;

public sealed partial class RampMapAverageWindow : Window
{
    private readonly string product;
    private readonly RampMapJob[] jobs;
    private readonly string axisMode;
    private readonly Func<ReportMapAverageCapture, IProgress<string>, CancellationToken, Task<string>>? addToReport;
    private readonly DosyOptions? initialSolver;
    private readonly bool inheritedLibrary;
    private bool initialStatus = true;
    private RampMapSource[] completed = [];
    private RampMapSource[] attempted = [];
    private string representation = "original";
#if RAMP_MAP_AVERAGE_PLOT_FIELD // RampMapAverageWindow.cs exposes Plot as a public property (with this MinHeight)
    private readonly RampMapAveragePlot Plot = new() { MinHeight = 600 };
#endif
    private readonly CheckBox automaticD = new() { Name = "AverageAutomaticDiffusionSupport", Margin = new Thickness(0, 0, 16, 7) };
    private readonly TextBox manualDMin = new() { Name = "AverageMinimumMeasuredD", Width = 100, Margin = new Thickness(4, 0, 12, 7) };
    private readonly TextBox manualDMax = new() { Name = "AverageMaximumMeasuredD", Width = 100, Margin = new Thickness(4, 0, 12, 7) };
    private readonly TextBox manualDBins = new() { Name = "AverageDiffusionNodes", Width = 76, Margin = new Thickness(4, 0, 12, 7) };
    private readonly Button applyManualD = new() { Name = "AverageApplyManualDiffusion", Margin = new Thickness(4, 0, 0, 7) };
    private readonly Button discardManualD = new() { Name = "AverageDiscardDiffusionEdits", Margin = new Thickness(6, 0, 0, 7) };
    private readonly TextBlock pendingDNotice = new() { Name = "AveragePendingDiffusionEdits", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 7) };
    private readonly TextBlock automaticDNotice = new() { Name = "AverageDiffusionSupportNotice", TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 18 };
    private readonly Expander diffusionSupportEditor = new() { Name = "AverageDiffusionSupportEditor", HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
    private readonly Button inspectProjectionComponents = new();
    private readonly Button openProjectionAnalysis = new();
    private readonly StackPanel selectionPanel = new();
    private readonly Dictionary<string, CheckBox> selections = new(StringComparer.Ordinal);
    private readonly TextBlock selectionConflict = new() { Name = "AverageAcquisitionConflict", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 13, LineHeight = 19, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
    private readonly CheckBox reviewed = new();
    private readonly CheckBox automatic = new() { IsChecked = true };
    private readonly CheckBox fitView = new() { IsChecked = true };
    private readonly ComboBox sourceChoice = new();
    private readonly ComboBox representationChoice = new();
    private readonly ComboBox peakRecipeChoice = new() { MinWidth = 260, MaxWidth = 390, Margin = new Thickness(4, 0, 8, 8) };
    private string selectedPeakFieldProtocol = "dictionary-v5-peak-constrained";
    private readonly ComboBox algorithmChoice = new();
    private readonly TextBlock algorithmHeading = new();
    private readonly TextBlock algorithmSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button algorithmParameters = new();
    private readonly Button neuralReview = new();
    private readonly Button refineLateral = new();
    private readonly Button reviewSupport = new();
    private readonly Button adaptObservedLateral = new();
    private readonly Button correctObservedSupport = new();
    private readonly Button detailProjection = new();
    private readonly Button focusPlot = new()
    {
        Name = "AverageFocusPlot",
        Margin = new Thickness(0, 0, 10, 8)
    };
    private readonly Button addReport = new();
    private readonly Expander modelTools = new()
    {
        Name = "AverageModelTools",
        Margin = new Thickness(0, 0, 0, 5),
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private string selectedAlgorithm = "current";
    private readonly ComboBox topPanelChoice = new();
    private readonly ComboBox spectrumChoice = new();
    private readonly ComboBox spectrumGainChoice = new();
    private readonly Button averageAxis = new()
    {
        Name = "AverageAcquiredYAxis",
        MinWidth = 85,
        Margin = new Thickness(0, 4, 8, 9),
        VerticalAlignment = VerticalAlignment.Bottom
    };
    private readonly Button previousZoom = new();
    private readonly Button resetZoom = new();
    private readonly CheckBox boxZoom = new()
    { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 6, 4) };
    private readonly TextBlock zoomHint = new()
    {
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 460,
        FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(3, 2, 6, 4)
    };
    private readonly TextBlock topPanelHeading = new();
    private readonly TextBlock spectrumChoiceHeading = new();
    private readonly TextBlock spectrumGainHeading = new();
    private readonly TextBlock spectrumNotice = new()
    {
        Name = "AverageSpectrumNotice",
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontSize = 12.5,
        LineHeight = 17,
        MaxHeight = 51
    };
    private readonly Button calculate = new()
    ;
    private readonly Button cancel = new();
    private readonly Button fit = new();
    private readonly Button refine = new();
    private readonly Button refinePeak = new();
    private readonly Button save = new();
    private readonly Button open = new();
    private readonly Button png = new();
    private readonly TextBlock heading = new();
    private readonly TextBlock explanation = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock diagnostics = new() { TextWrapping = TextWrapping.Wrap };
    private Expander diagnosticDetails = null!;
    private readonly TextBlock selectionHeading = new();
    private readonly TextBlock progressLabel = new();
    private readonly TextBlock summaryHeading = new();
    private readonly TextBlock advancedHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock sourceHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button editFieldJson = new()
    ;
    private readonly Button viewEvidence = new()
    ;
    private readonly ProgressBar progressBar = new()
    {
        Height = 5,
        Minimum = 0,
        Maximum = 1
    };
    private readonly Border progressPanel = new()
    {
        Padding = new Thickness(12, 8, 12, 8),
        Margin = new Thickness(0, 0, 0, 10),
        CornerRadius = new CornerRadius(8)
    };
    private readonly Expander advanced;
    private readonly Expander sourceDetails;
    private readonly VisualThresholdControl visualThreshold = new(new Slider())
    {
        Value = 0.002
    };
    private readonly DispatcherTimer thresholdRefresh = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    private readonly TextBox evidence = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBox fieldJson = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        MinHeight = 220
    };

    public RampMapAverageWindow(
        Window owner,
        string product,
        IReadOnlyList<RampMapJob> jobs,
        string axisMode = "DOSY",
        DosyFieldOptions? fieldOptions = null,
        DosyProjectionOptions? projectionOptions = null,
        DosyOptions? initialSolver = null,
        bool inheritedLibrary = false,
        Func<ReportMapAverageCapture, IProgress<string>, CancellationToken, Task<string>>? addToReport = null)
    {
        // Every job needs a non-blank, ordinally unique Id and a Calculate callback, because the
        // Id keys the selections dictionary and a duplicate would make Dictionary.Add throw
        // partway through building the sidebar. An empty plan is rejected too, since there would
        // be nothing to average.
        if (jobs.Count == 0 || jobs.Any(job => string.IsNullOrWhiteSpace(job.Id)
            || job.Calculate is null)
            || jobs.Select(job => job.Id).Distinct(StringComparer.Ordinal).Count() != jobs.Count)
        {
            throw new ArgumentException("A nonempty, uniquely identified ramp plan is required.");
        }
        Owner = owner;
        this.product = product;
        this.jobs = jobs.ToArray();
        this.axisMode = axisMode;
        this.addToReport = addToReport;
        // An explicit initial solver means ramps are run with a chosen algorithm, so every job
        // must expose CalculateWithAlgorithm or CalculateWithOptions. This check runs before any
        // options are cloned, so a bad plan fails without partial setup.
        if (initialSolver is not null
            && jobs.Any(job => job.CalculateWithAlgorithm is null
                && job.CalculateWithOptions is null))
        {
            throw new ArgumentException(
                "Every ramp must implement the explicit algorithm callback.");
        }
        // The caller's solver options are cloned so that later edits in this window never reach
        // back into the caller's object. The clone is validated, not the original.
        this.initialSolver = initialSolver is null
            ? null
            : AnalysisRunner.Clone(initialSolver);
        this.initialSolver?.Validate();
        this.inheritedLibrary = inheritedLibrary;
        // A window-level NameScope is created before any RegisterName call, so the named controls
        // can be found by name on this window.
        NameScope.SetNameScope(this, new NameScope());
        // Field and projection options are cloned for the same reason, and a null argument falls
        // back to fresh defaults. Both are validated only after the non-DOSY protocol swap below,
        // so the swapped value is the one that gets checked.
        this.fieldOptions = AnalysisRunner.Clone(
            fieldOptions ?? new DosyFieldOptions());
        this.projectionOptions = AnalysisRunner.Clone(
            projectionOptions ?? new DosyProjectionOptions());
        // Outside DOSY mode, and only when no fixed component count is set, the audited
        // lateral-modes protocol is replaced by the ppm-block Gaussian one. A protocol the caller
        // pinned with PreserveMolecularProtocol is left as it is.
        if (axisMode != "DOSY" && this.projectionOptions.Components == 0)
        {
            if (this.projectionOptions.PreserveMolecularProtocol != true
                && this.projectionOptions.DecompositionProtocol
                    == "lateral-modes-v2-audited")
            {
                this.projectionOptions.DecompositionProtocol =
                    "ppm-block-gaussian-1se-v1";
            }
        }
        this.fieldOptions.Validate();
        this.projectionOptions.Validate();
        Width = 1380;
        Height = 900;
        MinWidth = 940;
        MinHeight = 680;
        FontSize = 13;
        FontFamily = new FontFamily("Segoe UI");
        ScientificWorkflowTheme.Set(this, ScientificWorkflowTheme.IsDark(owner));
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var titleRow = new DockPanel();
        // The language selector re-runs RefreshLanguage, which sets the texts of the headings and
        // buttons that are built here without text.
        var languageSelector = new DesktopLanguageSelector(this, RefreshLanguage)
        {
            Name = "RampAverageLanguage",
            Margin = new Thickness(8, 0, 0, 8)
        };
        languageSelector.SetResourceReference(FrameworkElement.StyleProperty,
            typeof(ComboBox));
        RegisterName(languageSelector.Name, languageSelector);
        DockPanel.SetDock(languageSelector, Dock.Right);
        titleRow.Children.Add(languageSelector);
        // Items docked Right take up space from the right edge in the order they are added, so the
        // language selector ends up outermost and the heading fills whatever width is left.
        Button selector = ScientificWorkflowTheme.Selector(this);
        DockPanel.SetDock(selector, Dock.Right);
        titleRow.Children.Add(selector);
        RegisterName(focusPlot.Name, focusPlot);
        DockPanel.SetDock(focusPlot, Dock.Right);
        titleRow.Children.Add(focusPlot);
        heading.FontSize = 22;
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextWrapping = TextWrapping.Wrap;
        heading.Margin = new Thickness(0, 3, 8, 8);
        titleRow.Children.Add(heading);
        header.Children.Add(titleRow);
        explanation.TextWrapping = TextWrapping.Wrap;
        explanation.Margin = new Thickness(0, 0, 0, 10);
        explanation.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        header.Children.Add(explanation);
        var toolbar = new WrapPanel();
        header.Children.Add(toolbar);
        // The calculate handler is given the window itself, while the other toolbar buttons bind
        // handlers that take no argument.
        Add(toolbar, calculate, "CalculateRampAverage",
            RunCalculationAsync);
        Add(toolbar, cancel, "CancelRampAverage", CancelAsync);
        // Calculate and several model tools keep showing their tooltips while disabled, presumably
        // so the tooltip can explain why the action is unavailable.
        ToolTipService.SetShowOnDisabled(calculate, true);
        Add(toolbar, fit, "FitAverageGaussian", FitGaussianAsync);
        Add(toolbar, save, "SaveRampAverage", ChooseSaveAsync);
        Add(toolbar, open, "OpenRampAverage", ChooseOpenAsync);
        // This local WrapPanel shadows the modelTools Expander field. The field is reached through
        // this.modelTools, and the panel becomes its content.
        var modelTools = new WrapPanel();
        RegisterName(this.modelTools.Name, this.modelTools);
        this.modelTools.Content = modelTools;
        header.Children.Add(this.modelTools);
        Add(modelTools, refine, "RefineAverageGaussian", RefineGaussianAsync);
        Add(modelTools, refinePeak, "RefineAveragePeak", RefineGaussianFieldAsync);
        ToolTipService.SetShowOnDisabled(refinePeak, true);
        Add(modelTools, refineLateral, "RefineAverageLateral",
            RefineLateralAsync);
        ToolTipService.SetShowOnDisabled(refineLateral, true);
        Add(modelTools, reviewSupport, "ReviewAverageSupport",
            ReviewSupportAsync);
        ToolTipService.SetShowOnDisabled(reviewSupport, true);
        Add(modelTools, adaptObservedLateral, "AdaptObservedLateral",
            AdaptObservedLateralAsync);
        ToolTipService.SetShowOnDisabled(adaptObservedLateral, true);
        Add(modelTools, correctObservedSupport, "CorrectObservedSupport",
            CorrectObservedSupportAsync);
        ToolTipService.SetShowOnDisabled(correctObservedSupport, true);
        peakRecipeChoice.Name = "PeakRefinementRecipe";
        RegisterName(peakRecipeChoice.Name, peakRecipeChoice);
        modelTools.Children.Add(peakRecipeChoice);
        // Index 1 selects the peak-free dictionary protocol, and any other index, including -1
        // when nothing is selected, falls back to the peak-constrained one. Cached export
        // artifacts are dropped because they were built with the previous protocol.
        peakRecipeChoice.SelectionChanged += (_, _) =>
        {
            selectedPeakFieldProtocol = peakRecipeChoice.SelectedIndex == 1
                ? "dictionary-v6-residual-recycled-peak-constrained"
                : ScientificGaussianRefinement.PeakFieldProtocol;
            ExportArtifacts = null;
            // ActualWidth stays 0 until the window has been laid out, so selection changes made
            // during construction do not redraw a plot that is not there yet.
            if (ActualWidth > 0)
            {
                UpdateView();
            }
        };
        Add(toolbar, png, "ExportRampAveragePng", SavePngAsync);
        Add(toolbar, detailProjection, "InspectOriginalAverageProjection",
            InspectOriginalProjectionAsync);
        InitializeProjectionComponents(toolbar);
        Add(toolbar, addReport, "AddAverageToReport", ChooseReportAverageAsync);
        Add(modelTools, neuralReview, "ReviewNeuralRampSources",
            ReviewNeuralSourcesAsync);
        // Without a report callback there is nowhere to send a capture, so the button is hidden
        // instead of being merely disabled.
        addReport.Visibility = addToReport is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        var algorithmPanel = new DockPanel { Margin = new Thickness(0, 2, 0, 10) };
        // The algorithm panel only makes sense when an initial solver was given; otherwise the
        // jobs may not support choosing an algorithm.
        algorithmPanel.Visibility = this.initialSolver is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        algorithmHeading.FontWeight = FontWeights.SemiBold;
        algorithmHeading.Margin = new Thickness(0, 0, 12, 6);
        DockPanel.SetDock(algorithmHeading, Dock.Top);
        algorithmPanel.Children.Add(algorithmHeading);
        algorithmChoice.Name = "AverageInversionAlgorithm";
        RegisterName(algorithmChoice.Name, algorithmChoice);
        algorithmChoice.Width = 360;
        algorithmChoice.Margin = new Thickness(0, 0, 14, 0);
        algorithmChoice.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(algorithmChoice, Dock.Left);
        algorithmPanel.Children.Add(algorithmChoice);
        algorithmParameters.Name = "AverageGridSettings";
        RegisterName(algorithmParameters.Name, algorithmParameters);
        algorithmParameters.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(algorithmParameters, Dock.Left);
        algorithmPanel.Children.Add(algorithmParameters);
        algorithmParameters.Click += (_, _) => ShowAlgorithmParametersDialog();
        algorithmSummary.FontSize = 12.5;
        algorithmSummary.LineHeight = 18;
        algorithmPanel.Children.Add(algorithmSummary);
        header.Children.Add(algorithmPanel);
        // Programmatic selection changes are ignored through ignoreAlgorithmChange, and
        // reselecting the current algorithm does nothing. A real change clears the standard
        // dimensions and resets the peak recipe to the constrained protocol before switching.
        algorithmChoice.SelectionChanged += (_, _) =>
        {
            if (refreshing || algorithmChoice.SelectedIndex < 0)
            {
                return;
            }
            string selected = (string)((ComboBoxItem)algorithmChoice.SelectedItem).Tag;
            if (selected == selectedAlgorithm)
            {
                return;
            }
            standardDimensions = false;
            selectedPeakFieldProtocol = ScientificGaussianRefinement.PeakFieldProtocol;
            SelectedAlgorithmId = selected;
        };
        header.Children.Add(BuildDiffusionSupportControls());
        // The accent style is based on the theme's implicit Button style so that it keeps the
        // themed template and only overrides colours and weight. The DynamicResourceExtension
        // setters follow theme switches.
        var calculateStyle = new Style(typeof(Button), (Style)FindResource(typeof(Button)));
        calculateStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccentBrush")));
        calculateStyle.Setters.Add(new Setter(Control.ForegroundProperty, MediaBrushes.White));
        calculateStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
        calculateStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        calculate.Style = calculateStyle;
        progressPanel.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        var progressGrid = new DockPanel();
        progressLabel.TextWrapping = TextWrapping.Wrap;
        progressLabel.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(progressLabel, Dock.Top);
        progressGrid.Children.Add(progressLabel);
        progressGrid.Children.Add(progressBar);
        progressPanel.Child = progressGrid;
        header.Children.Add(progressPanel);
        var body = new Grid();
        // The sidebar is a fixed 300 px wide with a 14 px gutter, and the plot takes the star
        // column. ApplyResponsiveLayout is hooked to SizeChanged to adjust the layout as the
        // window is resized.
        var sidebarColumn = new ColumnDefinition { Width = new GridLength(300) };
        body.ColumnDefinitions.Add(sidebarColumn);
        body.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(14) });
        body.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(body);
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        var left = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        var leftScroll = new ScrollViewer
        {
            Name = "AverageSidebarScroll",
            Content = left,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        RegisterName(leftScroll.Name, leftScroll);
        body.Children.Add(leftScroll);
        var selectionStack = new StackPanel();
        selectionHeading.FontSize = 15;
        selectionHeading.FontWeight = FontWeights.SemiBold;
        selectionHeading.TextWrapping = TextWrapping.Wrap;
        selectionHeading.Margin = new Thickness(0, 0, 0, 10);
        selectionStack.Children.Add(selectionHeading);
        RegisterName(selectionConflict.Name, selectionConflict);
        selectionConflict.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        selectionStack.Children.Add(selectionConflict);
        selectionStack.Children.Add(selectionPanel);
        // One checkbox is made per job, keyed by its unique Id, with its initial state taken from
        // job.Selected. Check and uncheck share a single handler.
        foreach (RampMapJob job in jobs)
        {
            var box = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = job.Label,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    LineHeight = 20
                },
                IsChecked = job.Selected,
                Margin = new Thickness(0, 7, 0, 7),
                VerticalContentAlignment = VerticalAlignment.Top
            };
            selections.Add(job.Id, box);
            selectionPanel.Children.Add(box);
            box.Checked += Selection_Changed;
            box.Unchecked += Selection_Changed;
        }
        reviewed.Name = "ReviewedRampAverage";
        RegisterName(reviewed.Name, reviewed);
        reviewed.Margin = new Thickness(0, 14, 0, 14);
        selectionStack.Children.Add(reviewed);
        // Toggling the reviewed mark invalidates cached export artifacts, because the export
        // reflects the review state.
        reviewed.Checked += (_, _) => { ExportArtifacts = null; UpdateStatus(); Refresh(); };
        reviewed.Unchecked += (_, _) => { ExportArtifacts = null; UpdateStatus(); Refresh(); };
        automatic.Name = "AutomaticAverageGaussian";
        RegisterName(automatic.Name, automatic);
        automatic.Margin = new Thickness(0, 0, 0, 4);
        selectionStack.Children.Add(automatic);
        left.Children.Add(Card(selectionStack, "AverageSelectionCard"));
        var summaryStack = new StackPanel();
        summaryHeading.FontSize = 15;
        summaryHeading.FontWeight = FontWeights.SemiBold;
        summaryHeading.Margin = new Thickness(0, 0, 0, 10);
        summaryStack.Children.Add(summaryHeading);
        summary.FontSize = 14;
        summary.LineHeight = 21;
        summaryStack.Children.Add(summary);
        left.Children.Add(Card(summaryStack, "AverageSummaryCard"));
        diagnostics.FontSize = 14;
        diagnostics.LineHeight = 21;
        diagnostics.Margin = new Thickness(0, 12, 0, 0);
        diagnosticDetails = new Expander
        {
            Name = "AverageDiagnosticsExpander",
            Content = diagnostics,
            IsExpanded = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        RegisterName(diagnosticDetails.Name, diagnosticDetails);
        left.Children.Add(Card(diagnosticDetails, "AverageDiagnosticsCard"));
        var advancedStack = new StackPanel();
        advancedHint.FontSize = 14;
        advancedHint.LineHeight = 20;
        advancedHint.Margin = new Thickness(0, 12, 0, 12);
        advancedStack.Children.Add(advancedHint);
        editFieldJson.Name = "OpenAverageOptionsEditor";
        RegisterName(editFieldJson.Name, editFieldJson);
        editFieldJson.HorizontalAlignment = HorizontalAlignment.Stretch;
        editFieldJson.Padding = new Thickness(10, 9, 10, 9);
        editFieldJson.Margin = new Thickness(0, 0, 0, 12);
        editFieldJson.Click += EditFieldJson_Click;
        advancedStack.Children.Add(editFieldJson);
        ConfigureJsonBox(fieldJson);
        fieldJson.Height = 260;
        advancedStack.Children.Add(fieldJson);
        advanced = new Expander
        {
            Name = "AverageAdvancedExpander",
            Content = advancedStack,
            IsExpanded = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        RegisterName(advanced.Name, advanced);
        left.Children.Add(Card(advanced, "AverageAdvancedCard"));
        // The JSON editor starts from the cloned and validated field options rather than from the
        // caller's object.
        fieldJson.Text = JsonSerializer.Serialize(
            this.fieldOptions, JsonDefaults.Options);
        var sourceStack = new StackPanel();
        sourceHint.FontSize = 14;
        sourceHint.LineHeight = 20;
        sourceHint.Margin = new Thickness(0, 12, 0, 12);
        sourceStack.Children.Add(sourceHint);
        viewEvidence.Name = "OpenAverageProvenanceViewer";
        RegisterName(viewEvidence.Name, viewEvidence);
        viewEvidence.HorizontalAlignment = HorizontalAlignment.Stretch;
        viewEvidence.Padding = new Thickness(10, 9, 10, 9);
        viewEvidence.Margin = new Thickness(0, 0, 0, 12);
        viewEvidence.Click += ViewEvidence_Click;
        sourceStack.Children.Add(viewEvidence);
        ConfigureJsonBox(evidence);
        evidence.MinHeight = 220;
        evidence.Height = 260;
        sourceStack.Children.Add(evidence);
        sourceDetails = new Expander
        {
            Name = "AverageProvenanceExpander",
            Content = sourceStack,
            IsExpanded = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        RegisterName(sourceDetails.Name, sourceDetails);
        left.Children.Add(Card(sourceDetails, "AverageProvenanceCard"));
        var rightPanel = new DockPanel();
        Grid.SetColumn(rightPanel, 2);
        body.Children.Add(rightPanel);
        var topControls = new WrapPanel();
        DockPanel.SetDock(topControls, Dock.Top);
        rightPanel.Children.Add(topControls);
        sourceChoice.Name = "AverageRampChoice";
        RegisterName(sourceChoice.Name, sourceChoice);
        sourceChoice.Width = 330;
        sourceChoice.MaxWidth = 560;
        sourceChoice.VerticalAlignment = VerticalAlignment.Center;
        sourceChoice.Margin = new Thickness(0, 0, 10, 8);
        topControls.Children.Add(sourceChoice);
        representationChoice.Name = "AverageRepresentation";
        RegisterName(representationChoice.Name, representationChoice);
        representationChoice.Width = 240;
        representationChoice.VerticalAlignment = VerticalAlignment.Center;
        representationChoice.Margin = new Thickness(0, 0, 0, 8);
        topControls.Children.Add(representationChoice);
        fitView.Name = "FitAverageViewToSignal";
        RegisterName(fitView.Name, fitView);
        fitView.VerticalAlignment = VerticalAlignment.Center;
        fitView.Margin = new Thickness(8, 6, 12, 8);
        topControls.Children.Add(fitView);
        foreach (Button item in new Button[]
        {
            previousZoom, resetZoom })
        {
            item.Margin = new Thickness(2, 2, 6, 4);
            topControls.Children.Add(item);
        }
        topControls.Children.Add(boxZoom);
        topControls.Children.Add(zoomHint);
        // Previous zoom only steps back through the navigation history. Reset also calls
        // UpdateView, so the full view is redrawn with the current data.
        previousZoom.Click += (_, _) => Plot.RestorePreviousView();
        resetZoom.Click += (_, _) => { Plot.RestoreFullView(); UpdateView(); };
        Plot.Navigation.HistoryChanged += UpdateZoomControls;
        boxZoom.Checked += (_, _) => SelectPlotZoomMode();
        boxZoom.Unchecked += (_, _) => SelectPlotPanMode();
        visualThreshold.Name = "AverageVisualThreshold";
        RegisterName(visualThreshold.Name, visualThreshold);
        visualThreshold.Width = 500;
        visualThreshold.Margin = new Thickness(4, 0, 0, 8);
        topControls.Children.Add(visualThreshold);
        // Threshold changes are debounced by the 180 ms timer. The tick stops the timer first so
        // it fires once per burst, then drops the cached artifacts and redraws.
        visualThreshold.ValueChanged += (_, _) => QueueThresholdResponse();
        thresholdRefresh.Tick += (_, _) =>
        {
            thresholdRefresh.Stop();
            ExportArtifacts = null;
            UpdateView();
            InvalidateVisual();
        };
        fitView.Checked += (_, _) => UpdatePlotViewportMode();
        fitView.Unchecked += (_, _) => UpdatePlotViewportMode();
        var spectrumPanel = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
        DockPanel.SetDock(spectrumPanel, Dock.Top);
        rightPanel.Children.Add(spectrumPanel);
        var spectrumControls = new WrapPanel();
        spectrumPanel.Children.Add(spectrumControls);
        focusLayout = new PlotFocusLayout { window = this, initialSolver = this.initialSolver, sidebarColumn = sidebarColumn, body = body,
            spectrumControls = spectrumControls, leftScroll = leftScroll, spectrumPanel = spectrumPanel, algorithmPanel = algorithmPanel };
        RegisterName(spectrumNotice.Name, spectrumNotice);
        spectrumNotice.Margin = new Thickness(0, 0, 8, 3);
        spectrumPanel.Children.Add(spectrumNotice);
        ConfigureSpectrumChoice(topPanelChoice, topPanelHeading,
            "AverageTopPanelChoice", 220);
        ConfigureSpectrumChoice(spectrumChoice, spectrumChoiceHeading,
            "AverageAcquisitionChoice", 370);
        ConfigureSpectrumChoice(spectrumGainChoice, spectrumGainHeading,
            "AverageSpectrumGainChoice", 130);
        RegisterName(averageAxis.Name, averageAxis);
        spectrumControls.Children.Add(averageAxis);
        averageAxis.Click += (_, _) => ChooseAcquiredYAxis();
        // Each spectrum combo writes its index straight to the matching property, which holds the
        // index, including -1 when nothing is selected.
        topPanelChoice.SelectionChanged += (_, _) =>
            SelectedTopPanelIndex = topPanelChoice.SelectedIndex;
        spectrumChoice.SelectionChanged += (_, _) =>
            SelectedSpectrumIndex = spectrumChoice.SelectedIndex;
        spectrumGainChoice.SelectionChanged += (_, _) =>
            SelectedSpectrumGainIndex = spectrumGainChoice.SelectedIndex;
        status.Margin = new Thickness(8, 6, 8, 6);
        status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var statusScroll = new ScrollViewer
        {
            Content = status,
            MaxHeight = 62,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DockPanel.SetDock(statusScroll, Dock.Bottom);
        rightPanel.Children.Add(statusScroll);
        // Horizontal scrolling is disabled so the plot always fits the width. Vertical scrolling
        // is allowed because the plot's MinHeight of 600 can exceed the space left.
        var plotScroll = new ScrollViewer
        {
            Name = "AveragePlotScroll",
            Content = Plot,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        RegisterName(plotScroll.Name, plotScroll);
        rightPanel.Children.Add(plotScroll);
        focusPlot.Click += (_, _) => FocusPlotArea();
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        // Only an item whose Tag is a numeric JsonElement gives a source index. Any other item, or
        // no item at all, yields -1. The redraw is skipped while a programmatic fill or a locked
        // source selection is in progress.
        sourceChoice.SelectionChanged += (_, _) =>
        {
            ComboBoxItem? item = sourceChoice.SelectedItem as ComboBoxItem;
            sourceIndex = item?.Tag is JsonElement selection && selection.ValueKind == JsonValueKind.Number
                ? selection.GetInt32() : -1;
            if (!refreshing && !busy) UpdateView();
        };
        // Items without a non-blank string Tag are ignored. The chosen representation is persisted
        // to user settings, and IO or invalid-operation failures while saving are swallowed so
        // that a settings write can never block the view change.
        representationChoice.SelectionChanged += (_, _) =>
        {
            // RefreshChoices lists the representations in this order, as plain texts.
            string? value = representationChoice.SelectedIndex switch { 0 => "original", 1 => "model", 2 => "residual", _ => null };
            if (string.IsNullOrWhiteSpace(value)) return;
            representation = value;
            Properties.Settings.Default.RampMapPeak1DVisualization = value;
            try { Properties.Settings.Default.Save(); } catch (IOException) { } catch (InvalidOperationException) { }
            if (!refreshing) UpdateView();
        };
        // Window settings are saved on Closing, while the window is still intact. Transient
        // overlays are detached only after it has closed.
        Closing += (_, _) => SaveWindowSettings();
        Closed += (_, _) => DetachTransientOverlays();
        // RefreshLanguage runs after every control exists, because it fills in the texts that were
        // left empty above. SetBusy then sets the initial enabled state.
        RefreshLanguage();
        SetBusy();
    }
}
