/*
 * Keeps a crash-recovery copy of the workspace and automatically prepares the internal reference
 * signal for each ramp scope. At startup, InitializeRecoveryAsync loads the first readable
 * recovery file into pendingRecovery. A 60-second dispatcher timer then calls TryAutosaveAsync,
 * which writes a snapshot only while there are unsaved changes and no recovery is waiting to be
 * resolved. Restoring, discarding or retiring a copy clears that pending state and renames files
 * rather than deleting them. For the reference, PrepareInternalReference runs
 * InternalReferenceAutoAnalyzer on the displayed scope and stores a per-scope selection. That
 * selection holds the original points, automatic exclusions, manual keeps and manual values.
 * TrackReferenceOverride and RestoreInternalReference keep user decisions in step with later
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// When storePath is given it replaces recoveryPath as a full path; otherwise the current
    /// recoveryPath is used. Pending state is cleared first, so a failed load leaves nothing
    /// restorable.
    /// </summary>
    public async Task InitializeRecoveryAsync(string? storePath = null, bool startTimer = true)
    {
        if (storePath is not null)
            recoveryPath = Path.GetFullPath(storePath);

        pendingRecovery = null;
        pendingRecoveryPath = null;

        if (File.Exists(recoveryPath))
        {
            Exception? failure = null;
            // Candidates are tried in order: the main file, then .bak, .bak.1 and .bak.2. The
            // first one that loads and has the expected DocumentKind wins. Backups are only looked
            // at when the main file exists.
            foreach (var candidate in new[] { recoveryPath, recoveryPath + ".bak", recoveryPath + ".bak.1", recoveryPath + ".bak.2" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var recovery = await Task.Run(() => JsonFileStore.Load<WorkspaceRecovery>(candidate));
                    // A document of another kind is turned into InvalidDataException so the catch
                    // below moves on to the next candidate instead of accepting it.
                    if (recovery.DocumentKind != nameof(WorkspaceRecovery))
                        throw new InvalidDataException("Copia recuperable no reconocida.");
                    recovery.State = PrepareWorkspaceState(recovery.State);
                    pendingRecovery = recovery;
                    pendingRecoveryPath = candidate;
                    break;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException)
                {
                    failure = ex;
                }
            }
            // The message appears only when every existing candidate failed; the files on disk are
            // left untouched either way.
            if (pendingRecovery is null && failure is not null)
                Status = "La copia recuperable no pudo abrirse; sus archivos se conservan: " + failure.Message;
        }
        // Both notifications are raised even when no file exists, so bindings reflect the cleared
        // pending state.
        Notify(nameof(RecoveryAvailable));
        Notify(nameof(RecoverySummary));

        if (startTimer && recoveryTimer is null)
        {
            // The timer is created only once: a second call, or a call after StopRecovery, finds
            // recoveryTimer set and does not start another.
            recoveryTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            recoveryTimer.Tick += async (_, _) => await TryAutosaveAsync();
            recoveryTimer.Start();
        }
        // RecoveryAvailable may have changed, so WPF is asked to re-evaluate CanExecute on all
        // commands.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public async Task<bool> TryAutosaveAsync()
    {
        // Autosave is skipped when nothing is unsaved, when busy, or while a pending recovery
        // awaits a decision, so that copy is not overwritten. It is also skipped while a write is
        // in progress. The flag is set before the first await, so a Tick arriving during a save
        // returns false.
        if (!IsDirty || Busy || RecoveryAvailable || autosaveWriting) return false;
        autosaveWriting = true;
        try
        {
            // The recovery record carries the project path, application version, workspace state
            // and a UTC timestamp that RecoverySummary can report.
            var recovery = new WorkspaceRecovery
            {
                ProjectPath = ProjectPath,
                EngineVersion = ApplicationVersion,
                State = CloneWorkspaceState(Snapshot()),
                SavedAtUtc = DateTimeOffset.UtcNow
            };
            // The JSON write runs on the thread pool. lastRecoverySavedAt changes only after Save
            // returns without throwing.
            await Task.Run(() => JsonFileStore.Save(recoveryPath, recovery, keepBackups: 3));
            lastRecoverySavedAt = recovery.SavedAtUtc;
            Notify(nameof(RecoverySummary));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A failed write only updates Status; the dirty flag stays set, so the next tick tries
            // again.
            Status = "No se pudo actualizar la copia recuperable: " + ex.Message;
            return false;
        }
        finally
        {
            // The flag is cleared before RetireRecoveryAfterSave, which returns early while it is
            // true. If the project was saved during this write, the file just written is then
            // renamed to .saved.
            autosaveWriting = false;
            if (!IsDirty)
                RetireRecoveryAfterSave();
        }
    }

    /// <summary>
    /// The recovered state and path are loaded and the workspace is marked dirty, so the user must
    /// save to keep them. The recovery file itself is not moved; clearing pendingRecovery lets the
    /// next autosave overwrite it.
    /// </summary>
    public void RestoreRecovery()
    {
        if (Busy || pendingRecovery is null) return;
        LoadState(pendingRecovery.State);
        ProjectPath = pendingRecovery.ProjectPath;
        IsDirty = true;
        Notify(nameof(IsDirty));
        pendingRecovery = null;
        pendingRecoveryPath = null;
        Notify(nameof(RecoveryAvailable));
        Notify(nameof(RecoverySummary));
        Status = "Copia recuperada. Revisa los cambios y guarda el proyecto para conservarlos.";
    }

    /// <summary>
    /// The main recovery file is renamed to .discarded, replacing any earlier one; the .bak files
    /// are not touched. Errors from File.Move are not caught here.
    /// </summary>
    public void DiscardRecovery()
    {
        if (Busy) return;
        if (File.Exists(recoveryPath))
            File.Move(recoveryPath, recoveryPath + ".discarded", overwrite: true);
        pendingRecovery = null;
        pendingRecoveryPath = null;
        Notify(nameof(RecoveryAvailable));
        Notify(nameof(RecoverySummary));
        Status = "Copia descartada; se conserva una copia de seguridad local.";
    }

    public void DiscardCurrentRecovery()
    {
        // Does nothing while a pending recovery exists, so that copy cannot be lost this way.
        // Clearing IsDirty makes later autosave ticks return false until new edits arrive.
        if (RecoveryAvailable) return;
        IsDirty = false;
        Notify(nameof(IsDirty));
        if (File.Exists(recoveryPath))
            File.Move(recoveryPath, recoveryPath + ".discarded", overwrite: true);
    }

    private void RetireRecoveryAfterSave()
    {
        // Returns early while a recovery is pending or an autosave is writing. Only IOException is
        // caught, and the file then stays in place.
        if (RecoveryAvailable || autosaveWriting) return;
        try
        {
            if (File.Exists(recoveryPath))
                File.Move(recoveryPath, recoveryPath + ".saved", overwrite: true);
        }
        catch (IOException ex)
        {
            Status = "Proyecto guardado; la copia recuperable se conserva: " + ex.Message;
        }
    }
    /// <summary>
    /// Stops the timer without clearing the field, so InitializeRecoveryAsync will not create or
    /// restart one.
    /// </summary>
    public void StopRecovery() => recoveryTimer?.Stop();

    public ICommand RefineInternalReferenceCommand { get; private set; } = null!;
    public ICommand RestoreInternalReferenceCommand { get; private set; } = null!;

    /// <summary>
    /// The reference is the Resonances row whose model id equals Settings.InternalStandardTraceId;
    /// null when no such row exists.
    /// </summary>
    private TraceState? ActiveInternalReference =>
        Resonances.FirstOrDefault(row => row.Model.Id == Settings.InternalStandardTraceId)?.Model;

    /// <summary>
    /// The selection for the displayed scope key is null when there is no reference, no displayed
    /// scope, or no earlier preparation pass for that scope.
    /// </summary>
    private InternalReferenceAutoSelection? ActiveReferenceAutoSelection
    {
        get
        {
            TraceState? trace = ActiveInternalReference;
            string? key = DisplayedScopeKey();
            return trace is not null && key is not null
                && trace.InternalReferenceAutoSelections.TryGetValue(key, out InternalReferenceAutoSelection? selection)
                ? selection
                : null;
        }
    }

    public string InternalReferenceAutomationCaption
    {
        get
        {
            InternalReferenceAutoSelection? selection = ActiveReferenceAutoSelection;
            // Empty text when no selection exists; the count shown is the size of the current
            // automatic exclusion set.
            return selection is null ? ""
                : selection.SuppressedByUser ? "Referencia: preparación automática desactivada por el usuario."
                : $"Referencia: ventana adaptada · {selection.ExcludedIndices.Count} puntos débiles excluidos · decisiones reversibles.";
        }
    }

    public string InternalReferenceAutomationDetails
    {
        get
        {
            InternalReferenceAutoSelection? selection = ActiveReferenceAutoSelection;
            TraceState? trace = ActiveInternalReference;
            if (selection is null || trace is null) return "Sin revisión automática de referencia para esta rampa.";
            // Observation InputIndex values are positions in the scope's points sorted by Index,
            // the same order PrepareInternalReference feeds to the analyzer. An out-of-range index
            // gives a null point, shown as "excluido".
            DataPoint[] points = ScopePoints(trace, selection.ScopeKey).OrderBy(point => point.Index).ToArray();
            return string.Join("\n", selection.Result.Observations.Select(observation =>
            {
                DataPoint? point = observation.InputIndex >= 0 && observation.InputIndex < points.Length
                    ? points[observation.InputIndex] : null;
                string decision = point?.Included == true ? "incluido" : "excluido";
                // Reason precedence is manual value, then manual keep, then accepted, then the
                // mapped analyzer code. -1 stands in for a missing point so both set lookups miss.
                string reason = selection.ManualValueIndices.Contains(point?.Index ?? -1) ? "valor manual conservado"
                    : selection.ManualKeepIndices.Contains(point?.Index ?? -1) ? "reinclusión manual"
                    : observation.ReasonCode == "accepted" ? "cima con señal suficiente" : ReferenceReason(observation.ReasonCode);
                // When SignalToNoise is null the ratio column reads "no disponible" instead of a
                // number.
                return $"Exp. {observation.SpectrumName} · {decision} · S/R {(observation.SignalToNoise is double ratio ? F(ratio, "G4") : "no disponible")} · {reason}";
            }));
        }
    }

    public string InternalReferenceAutomationSummary
    {
        get
        {
            InternalReferenceAutoSelection? selection = ActiveReferenceAutoSelection;
            if (selection is null)
                return "La ventana y los puntos débiles se revisan automáticamente al elegir la referencia de esta rampa.";
            if (selection.SuppressedByUser)
                return "Preparación automática restaurada por el usuario en esta rampa. Se conservan la evidencia y las decisiones manuales; pulsa Preparar automáticamente para aplicarla de nuevo.";
            InternalReferenceAutoResult result = selection.Result;
            string excluded = $"Ventana automática {F(result.WindowMinimumPpm, "F5")}–{F(result.WindowMaximumPpm, "F5")} ppm · {selection.ExcludedIndices.Count} puntos débiles excluidos · criterio de señal/ruido {F(result.MinimumSignalToNoise, "G6")}.";
            // Only observations recommended for exclusion are counted, grouped by code in order of
            // first appearance. For example, two weak-signal and one no-local-apex give "señal
            // bajo el umbral de ruido: 2 · sin cima local: 1".
            string reasons = string.Join(" · ", result.Observations.Where(o => o.RecommendedExcluded)
                .GroupBy(o => o.ReasonCode).Select(group => $"{ReferenceReason(group.Key)}: {group.Count()}"));
            // The manual note appears when either manual set has at least one entry.
            string manual = selection.ManualKeepIndices.Count + selection.ManualValueIndices.Count > 0
                ? " Se respetan las reinclusiones y valores editados manualmente." : "";
            return excluded + "\n" + result.Reason +
                (reasons.Length > 0 ? "\n" + reasons : "") + manual;
        }
    }

    /// <summary>
    /// Unknown codes fall through and are shown unchanged.
    /// </summary>
    private static string ReferenceReason(string code) => code switch
    {
        "no-local-apex" => "sin cima local",
        "nonpositive" => "señal no positiva",
        "weak-signal" => "señal bajo el umbral de ruido",
        "noise-unavailable" => "ruido no estimable",
        "ambiguous-peaks" => "varias cimas fuertes en la ventana",
        "no-strong-anchor" => "sin cima fuerte para fijar la ventana",
        _ => code
    };

    private void InitializeReferenceAutomation()
    {
        // Refine runs inside a scientific edit scope with force: true, so it re-applies even a
        // suppressed or disabled selection. It is enabled only once a selection exists for the
        // displayed scope.
        RefineInternalReferenceCommand = new RelayCommand(() => Guard(() =>
        {
            using var edit = BeginScientificEdit("Preparar referencia automáticamente");
            TraceState trace = ActiveInternalReference ?? throw new ArgumentException("Elige la señal de referencia de esta rampa.");
            PrepareInternalReference(trace, force: true);
            Invalidate(); RefreshAssistance(); Status = InternalReferenceAutomationSummary;
        }), () => ActiveReferenceAutoSelection is not null && !Busy);
        // Restore is enabled only while the displayed scope's selection is not already suppressed.
        RestoreInternalReferenceCommand = new RelayCommand(() => Guard(RestoreInternalReference),
            () => !Busy && ActiveReferenceAutoSelection is { SuppressedByUser: false });
    }

    private void PrepareSelectedInternalReference()
    {
        // Runs a non-forced pass only when the selected resonance is the internal standard, so
        // selections the user disabled are left alone.
        TraceState? trace = SelectedResonance?.Model;
        if (trace is not null && trace.Id == Settings.InternalStandardTraceId)
            PrepareInternalReference(trace);
    }

    private void RefreshReferenceAutomation()
    {
        Notify(nameof(InternalReferenceAutomationSummary));
        Notify(nameof(InternalReferenceAutomationCaption));
        Notify(nameof(InternalReferenceAutomationDetails));
        // Every point row is refreshed because a pass or an override can change inclusion and
        // tracking on any of them.
        foreach (PointRow point in Points)
        {
            point.RefreshInclusion();
            point.RefreshTracking();
        }
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Looks across all scopes: an index counts as excluded if any active, unsuppressed selection
    /// excludes it and the user has not kept it.
    /// </summary>
    private static bool ReferenceAutomaticallyExcluded(TraceState trace, int index) =>
        trace.InternalReferenceAutoSelections.Values.Any(selection =>
            selection.AutoEnabled && !selection.SuppressedByUser
            && selection.ExcludedIndices.Contains(index) && !selection.ManualKeepIndices.Contains(index));

    /// <summary>
    /// Reports the analyzer's recommendation rather than the current exclusion set, so a point the
    /// user kept back still counts. The global index is first mapped to its position in
    /// OriginalPoints; FindIndex gives -1 when absent.
    /// </summary>
    private bool IsRejectedAutomaticReferenceMonitor(TraceState trace, int index)
    {
        (string Source, string Type)? scope = ScopeForTrace(trace);
        if (scope is null || !trace.InternalReferenceAutoSelections.TryGetValue(scope.Value.Source,
                out InternalReferenceAutoSelection? selection) || !selection.AutoEnabled || selection.SuppressedByUser)
            return false;
        int local = selection.OriginalPoints.FindIndex(point => point.Index == index);
        return selection.Result.Observations.Any(observation => observation.InputIndex == local && observation.RecommendedExcluded);
    }

    private bool HasActiveAutomaticReference(TraceState trace)
    {
        // True only when the trace's own scope has a selection that is auto-enabled and not
        // suppressed.
        if (ScopeForTrace(trace) is { } scope && trace.InternalReferenceAutoSelections.TryGetValue(scope.Source, out InternalReferenceAutoSelection? selection) && selection.AutoEnabled)
            return !selection.SuppressedByUser;
        return false;
    }

    private void TrackReferenceOverride(TraceState trace, DataPoint point, bool inclusionChanged)
    {
        // Applies to every selection whose baseline contains this point. Including a point removes
        // it from exclusions and records a manual keep. Excluding it only drops the keep;
        // ExcludedIndices is rebuilt on the next pass.
        foreach (InternalReferenceAutoSelection selection in trace.InternalReferenceAutoSelections.Values
                     .Where(s => s.OriginalPoints.Any(p => p.Index == point.Index)))
        {
            if (inclusionChanged)
            {
                if (point.Included)
                {
                    selection.ExcludedIndices.Remove(point.Index);
                    selection.ManualKeepIndices.Add(point.Index);
                }
                else
                {
                    selection.ManualKeepIndices.Remove(point.Index);
                }
            }
            else if (point.Tracking is not null && point.Intensity != point.Tracking.Intensity)
            {
                // An intensity that differs from the tracked value marks the point as manually
                // valued, so later passes leave its intensity and tracking alone.
                selection.ManualValueIndices.Add(point.Index);
            }
        }
        RefreshReferenceAutomation();
    }

    public InternalReferenceAutoResult? PrepareInternalReference(TraceState trace, bool force = false, bool saveProject = true)
    {
        (string Source, string Type)? scope = ScopeForTrace(trace);
        // Preparation requires a known scope, a target ppm on the trace, and exactly one point per
        // spectrum; otherwise it returns null without changes.
        if (scope is null || trace.Ppm is not double targetPpm || trace.Points.Count != Spectra.Count)
            return null;
        trace.InternalReferenceAutoSelections.TryGetValue(scope.Value.Source, out InternalReferenceAutoSelection? existing);
        // A non-forced call on a disabled or suppressed selection returns the stored result and
        // touches no points.
        if (!force && existing is not null && (!existing.AutoEnabled || existing.SuppressedByUser))
            return existing.Result;
        DataPoint[] scoped = ScopePoints(trace, scope.Value.Source).OrderBy(point => point.Index).ToArray();
        // At least three points are needed, and every index must address a spectrum, since
        // Spectra[point.Index] is read next.
        if (scoped.Length < 3 || scoped.Any(point => point.Index < 0 || point.Index >= Spectra.Count))
            return null;
        // The analyzer receives the spectrum models in point-index order, so observation
        // InputIndex values are positions in scoped. A suppressed selection counts as changed, so
        // re-enabling it drops stale calculations and marks the project dirty.
        var result = InternalReferenceAutoAnalyzer.Analyze(
            scoped.Select(point => Spectra[point.Index].Model).ToArray(), targetPpm, 0.03);
        // Persist candidate evidence in every successful pass, but do not save
        // or recalculate unless computational decisions actually changed.
        bool resultChanged = existing is null || existing.SuppressedByUser ||
            JsonSerializer.Serialize(existing.Result, JsonFileStore.SerializerOptions) !=
            JsonSerializer.Serialize(result, JsonFileStore.SerializerOptions);
        // A new selection clones the scoped points as its baseline before they are modified below.
        // An existing selection keeps its old baseline unless this is a forced retry after a
        // restore.
        InternalReferenceAutoSelection selection = existing ?? new() { ScopeKey = scope.Value.Source, OriginalPoints = Clone(scoped.ToList()) };
        if (force && existing is { AutoEnabled: false })
            selection.OriginalPoints = Clone(scoped.ToList()); // Explicit user retry re-captures the precomputation baseline.
        selection.Result = result;
        selection.SuppressedByUser = false;
        selection.AutoEnabled = true;
        if (resultChanged) selection.ReviewedAtUtc = DateTimeOffset.UtcNow;
        // Automatic exclusions are rebuilt from scratch on every pass; manual keeps and manual
        // values carry over.
        selection.ExcludedIndices.Clear();
        foreach (InternalReferenceAutoObservation observation in result.Observations)
        {
            if (observation.InputIndex < 0 || observation.InputIndex >= scoped.Length)
                throw new ArgumentException("La revisión de referencia devolvió una observación fuera de esta rampa.");
            DataPoint point = scoped[observation.InputIndex];
            // A point whose intensity differs from its tracked intensity is treated as
            // user-edited. For example, tracked 120 against current 95 adds it to
            // ManualValueIndices, and its value and exclusion stay untouched.
            if (point.Tracking is not null && point.Intensity != point.Tracking.Intensity)
                selection.ManualValueIndices.Add(point.Index);
            if (!selection.ManualValueIndices.Contains(point.Index))
            {
                point.Intensity = observation.Intensity;
                point.Tracking = Clone(observation.Tracking);
                if (observation.RecommendedExcluded && !selection.ManualKeepIndices.Contains(point.Index))
                    selection.ExcludedIndices.Add(point.Index);
            }
            // Inclusion is recomputed for each observed point from four conditions. The spectrum
            // must be included and the user must not have excluded the point. No reference
            // exclusion may apply, nor any active noise-tail exclusion without a manual keep.
            point.Included = Spectra[point.Index].Included
                && !(trace.UserExcludedIndices?.Contains(point.Index) ?? false)
                && !selection.ExcludedIndices.Contains(point.Index)
                && !trace.NoiseTailSelections.Values.Any(tail =>
                    !tail.SuppressedByUser && tail.ExcludedIndices.Contains(point.Index)
                    && !tail.ManualKeepIndices.Contains(point.Index));
        }
        trace.InternalReferenceAutoSelections[scope.Value.Source] = selection;
        // Only a changed result removes the cached calculation for this scope, and it marks the
        // project dirty only when saveProject is true.
        if (resultChanged) { trace.Calculations.Remove(scope.Value.Source); if (saveProject) MarkDirty(); }
        RefreshReferenceAutomation();
        RefreshMonitoring(false);
        RefreshAnnotations();
        UpdateFitPlot();
        return result;
    }

    private void RestoreInternalReference()
    {
        // Throws when no reference or scope is chosen; returns quietly when the selection is
        // missing or already suppressed.
        TraceState trace = ActiveInternalReference ?? throw new ArgumentException("Elige una referencia.");
        string scope = DisplayedScopeKey() ?? throw new ArgumentException("Elige una rampa.");
        if (!trace.InternalReferenceAutoSelections.TryGetValue(scope, out InternalReferenceAutoSelection? selection) || selection.SuppressedByUser)
            return;
        using var edit = BeginScientificEdit("Restaurar preparación de referencia");
        foreach (DataPoint original in selection.OriginalPoints)
        {
            DataPoint? point = trace.Points.FirstOrDefault(p => p.Index == original.Index);
            if (point is null) continue;
            // Baseline intensity and tracking are put back except on manually valued points.
            // Inclusion is then recomputed without reference exclusions, though noise-tail
            // exclusions still apply.
            if (!selection.ManualValueIndices.Contains(point.Index))
            {
                point.Intensity = original.Intensity;
                point.Tracking = original.Tracking is null ? null : Clone(original.Tracking);
            }
            point.Included = point.Index < Spectra.Count && Spectra[point.Index].Included
                && !(trace.UserExcludedIndices?.Contains(point.Index) ?? false)
                && !trace.NoiseTailSelections.Values.Any(tail =>
                    !tail.SuppressedByUser && tail.ExcludedIndices.Contains(point.Index)
                    && !tail.ManualKeepIndices.Contains(point.Index));
        }
        // Disabling and suppressing makes non-forced passes return early; only the Refine command,
        // which forces, re-enables the selection and recaptures the baseline.
        selection.AutoEnabled = false;
        selection.SuppressedByUser = true;
        trace.Calculations.Remove(scope);
        Invalidate(); RefreshAssistance(); MarkDirty(); Status = InternalReferenceAutomationSummary;
    }

    private void ValidatePreparedInternalReference(TraceState trace)
    {
        var scope = ScopeForTrace(trace)?.Source;
        // Validation applies only to an active, unsuppressed selection for the trace's scope.
        if (scope is null || !trace.InternalReferenceAutoSelections.TryGetValue(scope, out var selection)
            || !selection.AutoEnabled || selection.SuppressedByUser)
            return;
        // The analyzer must have reported status "ready".
        if (selection.Result.Status != "ready")
            throw new ArgumentException("La preparación automática del patrón requiere revisión: " + selection.Result.Reason);
        DataPoint[] scoped = ScopePoints(trace, scope).OrderBy(point => point.Index).ToArray();
        // Throws if any point the analyzer recommended excluding is currently included, for
        // example through a manual keep. The user's decision itself is left in place.
        if (selection.Result.Observations.Any(observation => observation.RecommendedExcluded
                && observation.InputIndex >= 0 && observation.InputIndex < scoped.Length
                && scoped[observation.InputIndex].Included))
            throw new ArgumentException("Se ha reincluido manualmente un punto de referencia débil o sin cima. La decisión se conserva; revisa su evidencia antes de aplicar una corrección cuantitativa.");
    }

    /// <summary>
    /// Index sets are sorted into arrays so the signature does not depend on set ordering; null
    /// when the scope has no selection.
    /// </summary>
    private static object? ReferenceAutomationSignature(TraceState trace, string key) =>
        trace.InternalReferenceAutoSelections.TryGetValue(key, out InternalReferenceAutoSelection? selection)
            ? new { selection.AutoEnabled, selection.SuppressedByUser, selection.Result,
                Excluded = selection.ExcludedIndices.Order().ToArray(),
                Kept = selection.ManualKeepIndices.Order().ToArray(),
                ManualValues = selection.ManualValueIndices.Order().ToArray() }
            : null;
    private static void ValidateReferenceAutoSelections(TraceState trace, int spectrumCount)
    {
        foreach (var pair in trace.InternalReferenceAutoSelections)
        {
            InternalReferenceAutoSelection selection = pair.Value;
            // Loaded selections must have a non-blank key that matches ScopeKey and all
            // collections and the result present.
            if (string.IsNullOrWhiteSpace(pair.Key) || selection is null
                || pair.Key != selection.ScopeKey || selection.Result is null
                || selection.OriginalPoints is null || selection.ExcludedIndices is null
                || selection.ManualKeepIndices is null || selection.ManualValueIndices is null)
                throw new InvalidDataException("La preparación guardada de una referencia no tiene una rampa y evidencia válidas.");
            var indices = new HashSet<int>();
            // Original indices must lie in [0, spectrumCount), be unique and have finite
            // intensities.
            foreach (DataPoint original in selection.OriginalPoints)
                if (original is null || original.Index < 0 || original.Index >= spectrumCount
                    || !indices.Add(original.Index) || !double.IsFinite(original.Intensity))
                    throw new InvalidDataException("La preparación guardada de referencia contiene puntos originales inválidos.");
            // Every decision index must belong to the baseline. For example, originals {2,3,4}
            // with a manual keep of 7 throws.
            if (selection.ExcludedIndices.Concat(selection.ManualKeepIndices).Concat(selection.ManualValueIndices).Any(index => !indices.Contains(index)))
                throw new InvalidDataException("La preparación de referencia contiene decisiones de otra rampa.");
        }
    }

    public string ReportLanguage
    {
        get => reportLanguage;
        set
        {
            // Only "es" or "en" are accepted; any other value throws before Set, leaving the
            // current language unchanged.
            if (value is not ("es" or "en"))
                throw new ArgumentException("Elige Español o English para el informe.");
            Set(ref reportLanguage, value);
        }
    }
}
