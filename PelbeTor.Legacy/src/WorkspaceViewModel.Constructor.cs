/*
 * Loads the local library, runs the workspace's setup steps and wires every toolbar command to its
 * handler and enable rule. Most handlers run inside Guard or GuardAsync, which turn any exception
 * into a status line and a message box. Point and spectrum edits open a scientific-edit scope,
 * update the trace's exclusions and drop cached calculations for the affected acquisition scopes.
 * They then clear or recompute the active result. MarkDirty sets the dirty flag and takes an undo
 * checkpoint, and the dedicated clearing and refresh methods also raise the related property
 * notifications.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;
using PelbeTor.Core.IO;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Keyed by SpectrumIdentity with ordinal comparison. It records spectra the operator switched
    /// off by hand, so applying an acquisition group again keeps them excluded. It is only updated
    /// outside batched group application.
    /// </summary>
    private HashSet<string> manuallyExcludedSpectra = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by acquisition group key. ApplyAcquisitionGroup saves the current scope first whenever
    /// the target key already has an entry here.
    /// </summary>
    public Dictionary<string, RampConfiguration> RampConfigurations { get; private set; } = new();
    public PelbeTor.Desktop.Controls.PlotAnnotation[] SpectrumAnnotations { get; private set; } = [];
    public PelbeTor.Core.Analysis.InternalStandardCatalog InternalStandards { get; private set; } = PelbeTor.Core.Analysis.InternalStandardCatalog.Empty;
    private PelbeTor.Desktop.Controls.PlotInteractionMode spectrumInteractionMode = PelbeTor.Desktop.Controls.PlotInteractionMode.SelectResonance;
    private string selectedGeometryModel = "Esfera";
    private string selectedMicrofriction = "Sin corrección";
    private readonly Dictionary<string, AttenuationInspectionOptions> attenuationInspectionOptions = [];
    private readonly Dictionary<string, AttenuationInspectionSnapshot> attenuationInspectionCache = [];
    private readonly Dictionary<string, string> latestAttenuationInspectionRequests = [];
    private readonly Dictionary<string, Task> pendingAttenuationInspections = [];
    private readonly Dictionary<string, string> failedAttenuationInspections = [];
    private readonly AttenuationInspectionOptions emptyAttenuationInspectionOptions = new();
    private string attenuationInspectionIssue = "";
    public PelbeTor.Desktop.Controls.PlotSeries[] AttenuationInspectionSeries { get; private set; } = [];
    public IReadOnlyList<AttenuationComponentRow> AttenuationComponentRows { get; private set; } = [];
    public IReadOnlyList<AttenuationResonanceRow> AttenuationResonanceRows { get; private set; } = [];
    private ProbeCalibrationAssessment calibrationAssessment = new();
    private string suggestionCacheKey = "";
    private string standardSuggestionSummary = "Importa y selecciona una rampa para proponer un patrón interno.";
    private readonly Dictionary<string, string> input = new();
    public AnalysisSettings Settings { get; private set; } = new();
    public List<SourceFile> Provenance { get; private set; } = [];
    public Dictionary<string, string> AcquisitionMetadata { get; private set; } = new();
    public Dictionary<string, CatalogEntry> AppliedCatalog { get; private set; } = new();
    public BrukerImportOptions ImportOptions { get; set; } = new();
    public ObservableCollection<SpectrumRow> Spectra { get; } = [];
    public ObservableCollection<ResonanceRow> Resonances { get; } = [];
    public ObservableCollection<PointRow> Points { get; } = [];
    public ObservableCollection<CatalogRow> CatalogRows { get; } = [];
    public ObservableCollection<AcquisitionGroup> AcquisitionGroups { get; } = [];
    public PelbeTor.Desktop.Controls.PlotSeries[] SpectrumSeries { get; private set; } = [];
    public PelbeTor.Desktop.Controls.PlotSeries[] FitSeries { get; private set; } = [];
    public PelbeTor.Desktop.Controls.PlotSeries[] MicroSeries { get; private set; } = [];
    private string projectName = "Nuevo experimento";
    private string notes = "";
    private string dataKind = "Sin datos · importa un experimento";
    private string diagnostics = "Sin importaciones.";
    private string projectPath = "Proyecto todavía sin guardar";
    private string sourceSummary = "Importa una carpeta Bruker con espectros procesados o un CSV de atenuación.";
    private string status = "Listo. Importa tus datos o explora el ejemplo sintético.";
    private string manualPpm = "";
    private string catalogKind = "Núcleos";
    private string lastBrukerImportSource = "";
    private string lastBrukerImportSummary = "";
    private string lastBrukerImportDetails = "";
    public string InternalStandardSelectionTraceId { get; private set; } = "";
    public PelbeTor.Desktop.Controls.PlotSeries[] MassCalibrationSeries { get; private set; } = [];
    public PelbeTor.Desktop.Controls.PlotSeries[] MassSensitivitySeries { get; private set; } = [];
    private string massDiagnostic = "Selecciona el método y comprueba su aplicabilidad a la muestra.";
    public string MassComparisonText { get; private set; } = "Los escenarios de calibración aparecerán después de estimar la masa.";

    public ObservableCollection<SpectrumRow> MonitoringSpectra { get; } = [];
    private string trackingWindowText = "26";
    private string trackingDistanceText = "";
    public PeakCatalog PeakLibrary { get; private set; } = PeakCatalog.Empty;
    public Dictionary<string, PeakReferenceContext> PeakReferenceContexts { get; private set; } = new();
    public IReadOnlyList<PeakSuggestion> PeakSuggestions { get; private set; } = [];
    private string peakSuggestionKey = "";
    private ProbeCloudStore probeCloudStore = new();
    /// <summary>
    /// Initial and maximum count are both one, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim probeCloudSyncGate = new(1, 1);
    public ProbeCloudCache ProbeCloudCache { get; private set; } = new();
    public string ProbeCloudDiagnostic { get; private set; } = "";
    private ProbeProfileStore profileStore = new();
    private ProbeProfileRegistryDocument localProfiles = new();
    private List<ProbeProfile> projectProbeProfiles = [];
    public List<AppliedProbeProfile> ProbeProfileHistory { get; private set; } = [];
    public string ProbeRegistryDiagnostic { get; private set; } = "";
    private readonly List<HistoryEntry> undoHistory = [];
    private readonly List<HistoryEntry> redoHistory = [];
    private string editLabel = "Edición científica";
    /// <summary>
    /// Resolves under the per-user local application data folder, in PelbeTor/Recovery.
    /// </summary>
    private string recoveryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Recovery", "workspace.pelbetor-recovery.json");
    public string CreatedEngineVersion { get; private set; } = "";
    public string ImportProgressText { get; private set; } = "";
    private string reportLanguage = "es";

    public PelbeTor.Core.Analysis.MolecularZoneCatalog MolecularZoneLibrary { get; private set; } = PelbeTor.Core.Analysis.MolecularZoneCatalog.Empty;
    // The spectrum draws the zone bands only while ShowMolecularZones is on.
    public IReadOnlyList<PelbeTor.Desktop.Controls.PlotMolecularZone> MolecularZones { get => showMolecularZones ? molecularZones : []; private set => molecularZones = value; }
    /// <summary>
    /// Holds the zones even while they are hidden, so turning ShowMolecularZones back on shows the
    /// same list without rebuilding it.
    /// </summary>
    private IReadOnlyList<PelbeTor.Desktop.Controls.PlotMolecularZone> molecularZones = [];
    private bool showMolecularZones = true;

    /// <summary>
    /// The library must be loaded before RefreshCatalog, because the catalog rows are rebuilt from
    /// Library, as the catalog commands below also do after each change.
    /// </summary>
    public WorkspaceViewModel(string? probeProfileStorePath = null)
    {
        try
        {
            // The legacy file is read only when no file exists yet at the default path. Once a
            // default library file exists, the legacy copy is ignored.
            var legacy = Path.Combine(MainWindow.FindWorkspace(), "migration", "legacy-library.json");
            Library = !File.Exists(LocalLibrary.DefaultPath) && File.Exists(legacy)
                ? LocalLibrary.Load(legacy)
                : LocalLibrary.Load();
        }
        catch (Exception exception)
        {
            // Any failure, including one from locating the workspace folder, falls back to
            // built-in defaults. Nothing is written here, so the unreadable file stays on disk as
            // the status says.
            Library = LocalLibrary.CreateDefaults();
            Status = "La biblioteca no se pudo cargar; se conserva el archivo: " + exception.Message;
        }

        RefreshCatalog();
        InitializeGraphCommands();
        InitializeAcquisitionReview();
        InitializePhysicalReview();
        InitializePeakCommands();
        InitializeAnalysisAssistance();
        InitializeProbeProfiles(probeProfileStorePath);
        InitializeCalibrationAssistance();
        InitializeMonitoring();
        InitializeMolecularZones();
        InitializeMolecularMass();

        // Most enable rules check Busy. SetBusy forces WPF to re-query them, so the buttons grey
        // out while work runs.
        ImportBrukerCommand = new RelayCommand(async () => await ImportBruker(), () => !Busy);
        ImportCsvCommand = new RelayCommand(() => Guard(ImportCsv), () => !Busy);
        OpenCommand = new RelayCommand(async () => await GuardAsync(OpenAsync), () => !Busy);
        SaveCommand = new RelayCommand(async () => await GuardAsync(async () => await SaveAsync()), () => !Busy);
        ReportCommand = new RelayCommand(() => Guard(ExportReport), () => !Busy && Points.Count > 0);
        ExcelCommand = new RelayCommand(() => Guard(ExportExcel), () => !Busy && Points.Count > 0);
        ExportCsvCommand = new RelayCommand(() => Guard(ExportCsv), () => !Busy && Resonances.Count > 0);
        DemoCommand = new RelayCommand(() => { if (ConfirmReplace()) LoadDemo(); }, () => !Busy);
        // Fitting needs at least three rows in Points and an acquisition that
        // CanCalculateAcquisition accepts.
        CalculateCommand = new RelayCommand(() => Guard(() => CalculateWithSelection()), () => !Busy && Points.Count >= 3 && CanCalculateAcquisition);
        FitOnlyCommand = new RelayCommand(() => Guard(FitOnly), () => !Busy && Points.Count >= 3 && CanCalculateAcquisition);
        ImportLegacyCommand = new RelayCommand(() => Guard(ImportLegacy), () => !Busy);
        // Number runs inside the lambda, so a bad ManualPpm such as "abc" throws ArgumentException
        // inside GuardAsync and is reported rather than escaping the command.
        AddResonanceCommand = new RelayCommand(async () => await GuardAsync(() => AddResonanceAsync(Number(ManualPpm, "ppm"))), () => !Busy && Spectra.Count > 0);
        ApplyAcquisitionGroupCommand = new RelayCommand(() => Guard(ApplyAcquisitionGroup), () => !Busy && SelectedAcquisitionGroup is not null);
        RemoveResonanceCommand = new RelayCommand(() =>
        {
            // The edit scope is opened before the null check, so the removal and MarkDirty fall in
            // one undoable edit. After removal, selection moves to the first remaining row, or to
            // null when none remain.
            using var _ = BeginScientificEdit("Quitar resonancia");
            var selected = SelectedResonance;
            if (selected is null) return;
            Resonances.Remove(selected);
            SelectedResonance = Resonances.FirstOrDefault();
            MarkDirty();
        }, () => !Busy && SelectedResonance is not null);
        // Enabled whenever a fit exists, independent of Busy.
        CaptureReferenceCommand = new RelayCommand(() => Guard(CaptureReference), () => Fit is not null);
        AddCatalogCommand = new RelayCommand(() =>
        {
            // A new entry takes the current catalog Kind and starting values of 2e-9 for diffusion
            // and -10 for slope. It lives only in memory until Save is pressed.
            var entry = new CatalogEntry { Kind = Kind, Name = "Nuevo registro", Diffusion = 2e-9, Slope = -10 };
            Library.Entries.Add(entry);
            RefreshCatalog();
            SelectedCatalog = CatalogRows.LastOrDefault();
            Status = "Nuevo registro: completa sus parámetros y guarda la biblioteca.";
        });
        // Removes the underlying library entry, then rebuilds the rows. The library file is not
        // saved here.
        RemoveCatalogCommand = new RelayCommand(() => { if (SelectedCatalog is { } row) { Library.Entries.Remove(row.Model); RefreshCatalog(); } }, () => SelectedCatalog is not null);
        SaveCatalogCommand = new RelayCommand(() => Guard(() => { LocalLibrary.Save(Library); Status = "Biblioteca guardada localmente."; }), () => true);
        ApplyCatalogCommand = new RelayCommand(() => Guard(ApplyCatalog), () => SelectedCatalog is not null);
        ImportCatalogCommand = new RelayCommand(() => Guard(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Biblioteca JSON|*.json" };
            if (dialog.ShowDialog() != true) return;
            // Replaces the whole in-memory library. The previous entries are lost unless they were
            // already saved.
            Library = LocalLibrary.Import(dialog.FileName);
            RefreshCatalog();
            Status = "Biblioteca importada. Pulsa Guardar biblioteca para conservarla.";
        }), () => true);
        ExportCatalogCommand = new RelayCommand(() => Guard(() =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Biblioteca JSON|*.json", FileName = "biblioteca-pelbetor.json" };
            if (dialog.ShowDialog() == true) { LocalLibrary.Export(dialog.FileName, Library); Status = "Biblioteca exportada."; }
        }), () => true);
        // These setup steps run after all command properties above are assigned.
        InitializeInterchange();
        InitializeResilience();
        InitializeWorkflow();
        InitializeAttenuationInspection();
    }

    /// <summary>
    /// Always uses the invariant culture. With the default G6, 0.000123456789 becomes "0.000123457"
    /// whatever the user's locale.
    /// </summary>
    public static string F(double value, string format = "G6") => value.ToString(format, Invariant);
    /// <summary>
    /// A comma is turned into a dot, so "1,5" parses as 1.5. Thousands separators are rejected
    /// because NumberStyles.Float does not allow them: "1.000,5" becomes "1.000.5" and fails. NaN
    /// and infinities are also rejected.
    /// </summary>
    public static bool TryNumber(string text, out double value) => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, Invariant, out value) && double.IsFinite(value);
    /// <summary>
    /// Throws ArgumentException naming the field, which Guard shows to the user.
    /// </summary>
    public static double Number(string text, string label) => TryNumber(text, out var value) ? value : throw new ArgumentException($"Introduce un número válido para {label}.");
    /// <summary>
    /// Swallows every exception: its message becomes the status and is shown in an information box,
    /// and execution continues after the call.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            Status = exception.Message;
            System.Windows.MessageBox.Show(exception.Message, "PelbeTor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Cancellation only updates the status, with no dialog. Any other failure is rewrapped with
    /// the same message and sent through Guard, so async and sync commands report errors the same
    /// way.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { Status = "Operación cancelada. El proyecto anterior se conserva."; }
        catch (Exception exception) { Guard(() => throw new InvalidOperationException(exception.Message, exception)); }
    }
    /// <summary>
    /// Raises change notices for both Busy and IsIdle and asks WPF to re-evaluate command enable
    /// rules.
    /// </summary>
    private void SetBusy(bool value) { Busy = value; Notify(nameof(Busy)); Notify(nameof(IsIdle)); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    private void MarkDirty()
    {
        IsDirty = true;
        Notify(nameof(IsDirty));
        // Takes the undo checkpoint every time the workspace is marked dirty.
        CheckpointScientificEdit();
    }
    /// <summary>
    /// Records a user change to one point of a trace and invalidates only the calculations that
    /// depend on it.
    /// </summary>
    private void PointChanged(TraceState trace, DataPoint point, bool inclusionChanged)
    {
        using var _ = BeginScientificEdit(inclusionChanged ? "Inclusión de un punto" : "Intensidad o gradiente");
        if (inclusionChanged)
        {
            // The exclusion set is created on first use. Re-including a point removes its index;
            // excluding it adds the index.
            trace.UserExcludedIndices ??= [];
            if (point.Included)
                trace.UserExcludedIndices.Remove(point.Index);
            else
                trace.UserExcludedIndices.Add(point.Index);
            TrackNoiseOverride(trace, point);
        }
        TrackReferenceOverride(trace, point, inclusionChanged);
        // Finds every acquisition group whose spectra include the spectrum at the point's index.
        // For example, index 2 with Spectra[2] named "s3" in groups A and B drops the cached
        // results for A and B only. An index outside Spectra matches no group, so every cached
        // result of the trace is cleared.
        var affectedScopes = AcquisitionGroups
            .Where(g => point.Index >= 0 && point.Index < Spectra.Count && g.SpectrumNames.Contains(Spectra[point.Index].Name))
            .Select(g => g.Key).ToArray();
        if (affectedScopes.Length == 0)
            trace.Calculations.Clear();
        else
            foreach (var scope in affectedScopes) trace.Calculations.Remove(scope);
        // The internal standard feeds other traces, so a change to it invalidates the displayed
        // scope for every resonance instead of only the active result.
        if (Settings.UseInternalStandard && trace.Id == Settings.InternalStandardTraceId)
        {
            Invalidate();
            // Returning here skips RefreshSelectedCalculation; the user must recalculate.
            return;
        }
        ClearActiveCalculation();
        RefreshSelectedCalculation();
    }
    /// <summary>
    /// Drops stored results for all resonances. When no scope is displayed, every scope is cleared;
    /// otherwise only the displayed one is.
    /// </summary>
    public void Invalidate()
    {
        var resultScope = DisplayedScopeKey();
        foreach (var row in Resonances)
        {
            if (resultScope is null) row.Model.Calculations.Clear();
            else row.Model.Calculations.Remove(resultScope);
        }
        ClearActiveCalculation();
        RefreshAnnotations();
    }
    private void ClearActiveCalculation()
    {
        // Also empties the micro-fit plot data, so no stale curve is shown next to a cleared
        // result.
        Fit = null; Diffusion = null; Hydro = null; MicroSeries = [];
        MarkDirty();
        UpdateFitPlot();
        NotifyResults();
        // Left for the user to act on; nothing is recomputed here.
        Status = "Parámetros o selección cambiados. Pulsa Calcular para actualizar el resultado.";
    }
    private void NotifyResults()
    {
        // Each listed property is re-read by the view. The mass estimate and command enable rules
        // are refreshed too, since both depend on the fit.
        foreach (var property in new[] { nameof(DiffusionText), nameof(FitQuality), nameof(RadiusText), nameof(SelectionText), nameof(FrictionText), nameof(EquationText), nameof(SphereDetails), nameof(CylinderDetails), nameof(EllipsoidDetails), nameof(CorrectionDetails), nameof(MicroSeries), nameof(NeedsAcquisitionSelection), nameof(CalculationActionText), nameof(AcquisitionHint) })
            Notify(property);
        RefreshMolecularMass();
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
    private void SpectrumChanged(Spectrum spectrum, bool inclusionChanged)
    {
        using var _ = BeginScientificEdit(inclusionChanged ? "Inclusión de espectros" : "Gradiente del espectro");
        // The row is found by reference, not by name. A spectrum not in Spectra gives -1, and then
        // no trace points are touched.
        var index = Spectra.ToList().FindIndex(s => ReferenceEquals(s.Model, spectrum));
        // While ApplyAcquisitionGroup batches row changes, group membership rather than the
        // operator drives inclusion, so the manual exclusion list is left alone.
        if (!batchingSpectra && inclusionChanged)
        {
            if (spectrum.Included) manuallyExcludedSpectra.Remove(SpectrumIdentity(spectrum));
            else manuallyExcludedSpectra.Add(SpectrumIdentity(spectrum));
        }
        if (!batchingSpectra && !inclusionChanged && spectrum.Acquisition is { } manualPercentSource)
        {
            // A hand-edited gradient percent marks the acquisition's gradient source as manual. It
            // appends an evidence line with the new value and a UTC ISO 8601 timestamp.
            manualPercentSource.GradientSource = "operator-manual-percent";
            manualPercentSource.Evidence.Add($"Porcentaje editado manualmente: {F(spectrum.GradientPercent, "G6")} % · {DateTimeOffset.UtcNow:O}");
        }
        foreach (var trace in Resonances.Where(r => r.Model.Ppm is not null))
        {
            if (index >= 0 && index < trace.Model.Points.Count)
            {
                trace.Model.Points[index].GradientPercent = spectrum.GradientPercent;
                // A point is included only when its spectrum is included, the user hasn't excluded
                // that index, and the trace's automatic exclusion doesn't apply.
                if (inclusionChanged)
                    trace.Model.Points[index].Included = spectrum.Included &&
                        !(trace.Model.UserExcludedIndices?.Contains(trace.Model.Points[index].Index) ?? false) &&
                        !IsAutomaticallyExcluded(trace.Model, trace.Model.Points[index].Index);
            }
        }

        // During batching only point values are synced; scope handling runs once at the end of
        // ApplyAcquisitionGroup.
        if (batchingSpectra) return;
        var previousScope = inclusionChanged ? DisplayedScopeKey(spectrum) : null;
        var newScope = DisplayedScopeKey();
        var restoredGradient = false;
        // When the inclusion change moves to a different scope, the old ramp's parameters are
        // saved before any saved ones for the new scope are restored.
        if (inclusionChanged && previousScope != newScope)
        {
            RememberRampConfiguration(previousScope);
            if (newScope is not null)
                restoredGradient = RestoreRampConfiguration(newScope);
        }
        if (inclusionChanged)
            SelectedAcquisitionGroup = AcquisitionGroups.FirstOrDefault(g => g.Key == newScope);
        // Clearing the backing field first means the assignment reaches SelectedResonance's setter
        // with a different stored value, even though the same row is selected again.
        var anchor = selected;
        selected = null;
        SelectedResonance = anchor;
        UpdateSpectra();
        // An inclusion change recomputes the selected result. A gradient edit instead saves the
        // current ramp parameters and regroups only this spectrum.
        if (inclusionChanged)
            RefreshSelectedCalculation();
        else
        {
            RememberRampConfiguration(DisplayedScopeKey());
            RegroupReviewedSpectra(AcquisitionGroups.ToArray(), [spectrum]);
        }
        if (inclusionChanged && previousScope != newScope)
            Status = restoredGradient
                ? "Selección de rampa cambiada; se han recuperado sus parámetros guardados."
                : "Selección de espectros cambiada. Elige una rampa y revisa sus parámetros antes de calcular.";
    }
    /// <summary>
    /// Applies one acquisition group: saves and restores ramp parameters, sets spectrum and point
    /// inclusion to the group, then refreshes the result and views.
    /// </summary>
    private void ApplyAcquisitionGroup()
    {
        using var _ = BeginScientificEdit("Selección y parámetros de rampa");
        var group = SelectedAcquisitionGroup; if (group is null) return;
        if (IsPickingInternalStandard)
            CancelInternalStandardPeakSelection();
        var previousKey = DisplayedScopeKey();
        // Saves the current scope when switching groups, or when re-applying a group that already
        // has saved parameters.
        if (previousKey != group.Key || RampConfigurations.ContainsKey(group.Key))
            RememberRampConfiguration(previousKey);
        var restoredGradient = RestoreRampConfiguration(group.Key);
        // Parameter suggestions are applied only when no saved parameters exist and the group
        // allows attenuation analysis.
        if (!restoredGradient && GroupAllowsAttenuation(group))
            ApplyAcquisitionParameterSuggestions(group);
        var included = group.SpectrumNames.ToHashSet(StringComparer.Ordinal);
        // The finally block resets the batching flag even if a row update throws, so later
        // spectrum edits are not silently treated as batched.
        batchingSpectra = true;
        // A row is included only when the group lists its name and the operator hasn't excluded it
        // by hand. For example, with group {s1, s2} and s2 excluded by hand, only s1 stays on.
        try { foreach (var row in Spectra) row.Included = included.Contains(row.Name) && !manuallyExcludedSpectra.Contains(SpectrumIdentity(row.Model)); }
        finally { batchingSpectra = false; }
        // Only traces that have a ppm and exactly one point per spectrum are updated. Each point
        // needs its spectrum included and in the group, plus no user or automatic exclusion.
        foreach (var trace in Resonances.Where(r => r.Model.Ppm is not null && r.Model.Points.Count == Spectra.Count))
            foreach (var point in trace.Model.Points)
                if (point.Index >= 0 && point.Index < Spectra.Count)
                    point.Included = Spectra[point.Index].Included &&
                        included.Contains(Spectra[point.Index].Name) &&
                        !(trace.Model.UserExcludedIndices?.Contains(point.Index) ?? false) &&
                        !IsAutomaticallyExcluded(trace.Model, point.Index);
        var anchor = selected;
        selected = null;
        SelectedResonance = anchor;
        UpdateSpectra();
        RefreshSelectedCalculation();
        MarkDirty();
        NotifyAcquisitionPresentation();
        // The status reports the group, its acquisition state, whether saved parameters were
        // restored and the unchanged spectrum count.
        Status = $"Serie seleccionada: {group.Label}. {AcquisitionStatus(group)} {(restoredGradient ? "Parámetros guardados de esta rampa recuperados." : "Revisa los tiempos y la calibración.")} Se conservan los {Spectra.Count} espectros originales.";
    }
}
