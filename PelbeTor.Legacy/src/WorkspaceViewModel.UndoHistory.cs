/*
 * Builds per-group inputs for probe calibration from acquisition parameters, and keeps the
 * workspace's scientific undo/redo history along with the import-cancel and recovery commands.
 * Edits are wrapped in BeginScientificEdit scopes. When the outermost scope closes,
 * CheckpointScientificEdit snapshots the whole workspace and hashes it, and pushes the previous
 * snapshot onto the undo list only if the hash changed. Undo and Redo share ReplayHistory, which
 * loads a stored snapshot while a flag suppresses checkpoints, then moves entries between the two
 * lists. PrepareWorkspaceState validates a given WorkspaceState, normalizes a clone of it, and
 * walks the object graph to reject nulls in non-nullable members.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

/// <summary>Estado de presentación y comandos; toda la ciencia se delega al motor.</summary>
public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// For each acquisition group, collects the spectra whose names the group lists and derives
    /// analysis settings from that group's acquisition parameters.
    /// </summary>
    public IReadOnlyList<ProbeStudioInput> ProbeStudioInputs()
    {
        return [.. AcquisitionGroups.Select(group =>
        {
            var parameters = ParametersFor(group);
            // The index is taken before filtering, so SpectrumIndices holds positions in the full
            // Spectra list, not in the group. The order follows Spectra, not SpectrumNames.
            var orderedSpectra = Spectra.Select((row, index) => (Value: row.Model, Index: index))
                .Where(pair => group.SpectrumNames.Contains(pair.Value.Name)).ToArray();
            // A group counts as already encoded in absolute b in two cases: it is the scope
            // currently shown and explicit physical b is on, or its saved ramp uses the
            // "explicit-b-si" encoding. Such groups cannot be fitted for calibration.
            bool explicitBVolume =
                (DisplayedScopeKey(null) == group.Key && UsesExplicitPhysicalB)
                || (RampConfigurations.TryGetValue(group.Key, out var rampConfiguration)
                    && rampConfiguration.Settings.BrukerEncodingMode is "explicit-b-si");
            string nucleus = parameters.Text("NUC1") ?? "";
            string waveform = ProbeCalibration.WaveformName(parameters, 6);
            string pulseProgram = parameters.Text("PULPROG") ?? "";
            // A missing parameter becomes NaN, because the scaling on a null value stays null and
            // falls through to `?? double.NaN`. With values, P index 30 of 1500 gives 1.5 ms and D
            // index 20 of 0.05 gives 50 ms. Gamma is the gyromagnetic ratio in rad s⁻¹ T⁻¹ for
            // four nuclei after spaces are removed, so "1 H" matches "1H"; any other nucleus gets
            // NaN. A pulse program containing "bpp" or "bpgp" selects bipolar pairs. The exact
            // "SMSQ10.100" test runs before the "SIN" substring test, and any other waveform falls
            // back to a trapezoid.
            var settings = new AnalysisSettings
            {
                TemperatureKelvin = parameters.Scalar("TE") ?? double.NaN,
                DeltaMilliseconds = parameters.ArrayValue("P", 30) / 1000 ?? double.NaN,
                BigDeltaMilliseconds = parameters.ArrayValue("D", 20) * 1000 ?? double.NaN,
                BppGapMilliseconds = parameters.ArrayValue("D", 16) * 1000 ?? double.NaN,
                Gamma = nucleus.Replace(" ", "") switch
                {
                    "1H" => 2.67522187440e8,
                    "13C" => 6.728284e7,
                    "19F" => 2.5181481e8,
                    "31P" => 1.0829100e8,
                    _ => double.NaN
                },
                Sequence = pulseProgram.Contains("bpp", StringComparison.OrdinalIgnoreCase) || pulseProgram.Contains("bpgp", StringComparison.OrdinalIgnoreCase)
                    ? PulseSequence.BipolarPulsePair : PulseSequence.Ste,
                Shape = waveform.Equals("SMSQ10.100", StringComparison.OrdinalIgnoreCase) ? GradientShape.ConstantSquare
                    : waveform.Contains("SIN", StringComparison.OrdinalIgnoreCase) ? GradientShape.Sine : GradientShape.ConstantTrapezoid,
                GradientWaveformName = waveform,
                WaveformSupported = ProbeCalibration.SupportedWaveform(waveform)
            };
            string probeHead = parameters.Text("PROBHD") ?? "";
            // For absolute-b groups, CanFit is forced to false and the group's diagnostic is
            // replaced by a fixed bilingual message. ProbeSerial is the first standalone token
            // shaped as letter, digits, underscore, digits (e.g. "A1_2"), or empty if none
            // matches. Metadata keeps only the seven listed parameter keys.
            return new ProbeStudioInput
            {
                RampId = group.Key,
                Label = group.Label,
                RampIndex = group.RampIndex,
                CanFit = explicitBVolume ? false : GroupAllowsAttenuation(group),
                Diagnostic = explicitBVolume
                    ? "b SI ya describe una codificación absoluta revisada. Vuelve a una rampa de porcentajes y tiempos con calibración independiente para calibrar G máximo / Reviewed absolute b cannot be reused to calibrate Gmax."
                    : group.Diagnostic,
                Settings = settings,
                Spectra = [.. orderedSpectra.Select(pair => pair.Value)],
                SpectrumIndices = [.. orderedSpectra.Select(pair => pair.Index)],
                Solvent = parameters.Text("SOLVENT") ?? "",
                Nucleus = nucleus,
                ProbeFamily = ProbeProfiles.DetectFamily(probeHead),
                ProbeSerial = System.Text.RegularExpressions.Regex.Match(probeHead, @"(?<![A-Z0-9])[A-Z]\d+_\d+(?![A-Z0-9])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value,
                Instrument = parameters.Text("INSTRUM") ?? "",
                TemperatureMinimumKelvin = group.TemperatureMinimumKelvin,
                TemperatureMaximumKelvin = group.TemperatureMaximumKelvin,
                Metadata = parameters.Values.Where(pair => new[] { "PROBHD", "INSTRUM", "PULPROG",
                    "NUC1", "SOLVENT", "TE", "TEG" }.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value)
            };
        })];
    }
    /// <summary>
    /// These start as null! and are assigned in InitializeResilience, so that call must come before
    /// any binding reads a command.
    /// </summary>
    public ICommand UndoCommand { get; private set; } = null!;
    public ICommand RedoCommand { get; private set; } = null!;
    public ICommand CancelImportCommand { get; private set; } = null!;
    public ICommand RestoreRecoveryCommand { get; private set; } = null!;
    public ICommand DiscardRecoveryCommand { get; private set; } = null!;
    /// <summary>
    /// Both flags are false while Busy, so undo and redo are blocked during long operations even
    /// when entries exist.
    /// </summary>
    public bool CanUndo => !Busy && undoHistory.Count > 0;
    public bool CanRedo => !Busy && redoHistory.Count > 0;
    public string HistorySummary => $"{undoHistory.Count} cambios para deshacer · {redoHistory.Count} para rehacer · límite {HistoryLimit}";
    public bool IsImporting => activeImportCancellation is not null;
    public double ImportProgressPercent { get; private set; }
    public bool RecoveryAvailable => pendingRecovery is not null;
    /// <summary>
    /// There are three texts. With a pending recovery, it shows the project and local save time,
    /// and says whether the copy came from the main recovery path (unsaved changes) or another path
    /// (an older backup). Otherwise it shows the last autosave time, or a default line when nothing
    /// has been saved yet.
    /// </summary>
    public string RecoverySummary => pendingRecovery is { } recovery
        ? $"{recovery.State.ProjectName} · {recovery.SavedAtUtc.ToLocalTime():g} · {(pendingRecoveryPath == recoveryPath ? "copia recuperable de cambios sin guardar" : "copia de seguridad anterior; la última copia requiere revisión")}"
        : lastRecoverySavedAt is { } saved ? $"Copia recuperable actualizada: {saved.ToLocalTime():T}" : "Autoguardado recuperable cada 60 segundos cuando hay cambios.";

    /// <summary>
    /// The history and recovery commands run through Guard, and their can-execute lambdas read Busy
    /// and the history counts. An empty CreatedEngineVersion is stamped with the running
    /// ApplicationVersion. The history is reset last, so the first baseline snapshot already
    /// includes that stamp.
    /// </summary>
    private void InitializeResilience()
    {
        UndoCommand = new RelayCommand(() => Guard(Undo), () => CanUndo);
        RedoCommand = new RelayCommand(() => Guard(Redo), () => CanRedo);
        CancelImportCommand = new RelayCommand(CancelImport, () => IsImporting);
        RestoreRecoveryCommand = new RelayCommand(() => Guard(RestoreRecovery), () => RecoveryAvailable && !Busy);
        DiscardRecoveryCommand = new RelayCommand(() => Guard(DiscardRecovery), () => RecoveryAvailable && !Busy);
        if (CreatedEngineVersion.Length == 0)
        {
            CreatedEngineVersion = ApplicationVersion;
        }

        ResetScientificHistory();
    }

    /// <summary>
    /// InvalidateRequerySuggested makes WPF re-query CanExecute, which CancelImportCommand needs
    /// because its availability depends on IsImporting.
    /// </summary>
    private void NotifyImportProgress()
    {
        Notify(nameof(IsImporting));
        Notify(nameof(ImportProgressPercent));
        Notify(nameof(ImportProgressText));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Requests cancellation on the active token source, if there is one. The status text changes
    /// only while an import is still marked active.
    /// </summary>
    public void CancelImport()
    {
        activeImportCancellation?.Cancel();
        if (IsImporting)
        {
            ImportProgressText = "Cancelando importación…";
            NotifyImportProgress();
        }
    }

    /// <summary>
    /// Scopes nest through editDepth: only the outermost call sets the label, and a checkpoint runs
    /// only when the last open scope closes. Opening "Mover pico" and then "Ajustar" inside it
    /// records one undo entry labeled "Mover pico". Each scope must be closed once; a scope left
    /// open blocks every later checkpoint.
    /// </summary>
    public IDisposable BeginScientificEdit(string label)
    {
        if (editDepth++ == 0) editLabel = label;
        return new Scope(() =>
        {
            if (--editDepth == 0)
            {
                CheckpointScientificEdit();
            }
        });
    }
    /// <summary>
    /// While the counter is above zero, checkpoints return early. Releasing does not checkpoint, so
    /// changes made meanwhile fold into the next recorded edit, whose undo entry is the baseline
    /// from before the suspension.
    /// </summary>
    private IDisposable SuspendScientificHistory()
    {
        historySuspension++;
        return new Scope(() => historySuspension--);
    }
    private void NotifyHistory()
    {
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        Notify(nameof(HistorySummary));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// The snapshot is a JSON clone. SelectedTrace is set to -1 only while hashing, so a change in
    /// selection alone gives the same signature and is not recorded as an edit, yet the stored
    /// snapshot keeps the selection.
    /// </summary>
    private HistoryEntry CaptureHistory(string label)
    {
        var snapshot = CloneWorkspaceState(SnapshotWithoutRefresh());
        int selected = snapshot.SelectedTrace;
        snapshot.SelectedTrace = -1;
        string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, MetadataCloneOptions))));
        snapshot.SelectedTrace = selected;
        return new HistoryEntry(snapshot, signature, label);
    }
    /// <summary>
    /// Drops both lists and takes the current state as the new baseline, so nothing before this
    /// point can be undone.
    /// </summary>
    private void ResetScientificHistory()
    {
        undoHistory.Clear();
        redoHistory.Clear();
        currentHistory = CaptureHistory("Proyecto cargado");
        NotifyHistory();
    }
    private void CheckpointScientificEdit()
    {
        // Skips when an edit scope is open, history is suspended, a replay is loading state, a
        // checkpoint is already running (a re-entrant call), or no baseline exists yet.
        if (editDepth > 0 || historySuspension > 0 || replayingHistory || recordingHistory || currentHistory is null)
        {
            return;
        }
        recordingHistory = true;
        try
        {
            var next = CaptureHistory(editLabel);
            // Equal signatures mean no scientific change, but the baseline is still replaced so it
            // carries the latest selected trace.
            if (next.Signature == currentHistory.Signature)
            {
                currentHistory = next;
                return;
            }
            // The entry pushed is the state before the edit, relabeled with this edit's name, so
            // undoing it reports what is being undone. Past HistoryLimit the oldest entry at index
            // 0 is dropped, and any new edit clears every redo entry.
            undoHistory.Add(currentHistory with { Label = editLabel });
            if (undoHistory.Count > HistoryLimit)
            {
                undoHistory.RemoveAt(0);
            }

            redoHistory.Clear();
            currentHistory = next;
            NotifyHistory();
        }
        finally
        {
            recordingHistory = false;
            // This also runs on the early return, so the label of an edit that changed nothing
            // never carries over to the next one.
            editLabel = "Edición científica";
        }
    }
    public void Undo() => ReplayHistory(undoHistory, redoHistory, "Deshecho");
    public void Redo() => ReplayHistory(redoHistory, undoHistory, "Rehecho");
    /// <summary>
    /// One routine serves both directions: Undo pops from the undo list and pushes the current
    /// state onto redo, and Redo does the reverse. The project path and section are saved before
    /// LoadState and restored after, so a replay changes data but not the file location or the page
    /// shown. replayingHistory stops checkpoints that LoadState may trigger from recording.
    /// </summary>
    private void ReplayHistory(List<HistoryEntry> from, List<HistoryEntry> to, string verb)
    {
        if (Busy || from.Count == 0 || currentHistory is null)
        {
            return;
        }
        var target = from[^1];
        string path = ProjectPath;
        int section = Section;
        replayingHistory = true;
        try
        {
            LoadState(target.State);
            ProjectPath = path;
            Section = section;
            // The entry moved here keeps the label it was captured with, so the opposite list
            // shows the name of the edit that a later replay of it would redo or undo.
            to.Add(currentHistory);
            if (to.Count > HistoryLimit)
            {
                to.RemoveAt(0);
            }

            from.RemoveAt(from.Count - 1);
            // The baseline is recaptured after loading instead of reusing target, so its signature
            // matches the state as LoadState actually produced it.
            currentHistory = CaptureHistory(target.Label);
            IsDirty = true;
            Notify(nameof(IsDirty));
            NotifyHistory();
            Status = $"{verb}: {target.Label}. Se conservan espectros originales y parámetros de cada rampa.";
        }
        finally
        {
            replayingHistory = false;
        }
    }

    /// <summary>
    /// The converter is inserted at index 0 so System.Text.Json chooses it before any other
    /// registered converter for the same type.
    /// </summary>
    private static JsonSerializerOptions MetadataCloneOptions
    {
        get
        {
            var options = JsonFileStore.SerializerOptions;
            options.Converters.Insert(0, new MetadataSpectrumConverter());
            return options;
        }
    }

    /// <summary>
    /// Deep-copies through a JSON round trip, then reattaches each spectrum's Ppm and Intensity
    /// from the source. The clone therefore shares those array instances, so writing an element
    /// through either object changes both. The loop indexes the clone by the source's count, so it
    /// relies on the round trip keeping the spectrum list the same length.
    /// </summary>
    private static WorkspaceState CloneWorkspaceState(WorkspaceState state)
    {
        var clone = JsonSerializer.Deserialize<WorkspaceState>(JsonSerializer.Serialize(state, MetadataCloneOptions), MetadataCloneOptions)!;
        if (state.Spectra is not null && clone.Spectra is not null)
        {
            for (int i = 0; i < state.Spectra.Count; i++)
            {
                if (state.Spectra[i] is null || clone.Spectra[i] is null)
                {
                    continue;
                }
                clone.Spectra[i].Ppm = state.Spectra[i].Ppm;
                clone.Spectra[i].Intensity = state.Spectra[i].Intensity;
            }
        }
        return clone;
    }

    /// <summary>
    /// Checks run in two passes. The raw source is checked for kind, required collections and
    /// spectral axes before cloning. The clone then gets defaults, a graph-wide null check and
    /// per-trace rules. Any failure throws InvalidDataException.
    /// </summary>
    private static WorkspaceState PrepareWorkspaceState(WorkspaceState source)
    {
        if (source is null || source.DocumentKind != "Workspace")
        {
            throw new InvalidDataException("El archivo no es un proyecto de PelbeTor.");
        }
        if (source.Settings is null || source.Spectra is null || source.Traces is null)
        {
            throw new InvalidDataException("El proyecto está incompleto.");
        }
        foreach (var spectrum in source.Spectra)
        {
            // Axes must be present and of equal length. NaN is rejected in the axes but allowed
            // for GradientPercent, whose check refuses only infinities.
            if (spectrum is null || spectrum.Ppm is null || spectrum.Intensity is null
                || spectrum.Ppm.Length != spectrum.Intensity.Length)
            {
                throw new InvalidDataException("Los ejes del espectro no coinciden o faltan.");
            }
            if (spectrum.Ppm.Any(v => !double.IsFinite(v)) || spectrum.Intensity.Any(v => !double.IsFinite(v)))
            {
                throw new InvalidDataException("El espectro contiene valores no finitos.");
            }
            if (double.IsInfinity(spectrum.GradientPercent))
            {
                throw new InvalidDataException("El gradiente guardado no es válido.");
            }
        }

        var state = CloneWorkspaceState(source);
        if (state.ExchangeArchive is { } archive && archive.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("El archivo de intercambio conservado debe ser un objeto JSON.");
        }
        // Defaults are filled before ValidateObjectGraph so that these members, if saved as null,
        // pass the graph check.
        state.CreatedEngineVersion ??= "";
        state.ProjectName ??= "Nuevo experimento";
        state.Notes ??= "";
        state.DataKind ??= "";
        state.Diagnostics ??= "";
        state.InputText ??= [];
        state.Provenance ??= [];
        state.AcquisitionMetadata ??= [];
        state.AppliedCatalog ??= [];
        state.RampConfigurations ??= [];
        state.CustomProbeProfiles ??= [];
        state.ProbeProfileHistory ??= [];
        state.PeakReferenceContexts ??= [];
        state.ManuallyExcludedSpectra ??= [];

        // Reject every unknown JSON null in scientific user data before any
        // component is cast to a non-nullable type.
        ValidateObjectGraph(state);
        foreach (var profile in state.CustomProbeProfiles)
        {
            ProbeProfiles.Validate(profile);
        }
        // Trace ids must be non-blank and unique under ordinal comparison. A blank or repeated id
        // is replaced with a fresh 32-digit hex GUID rather than rejected.
        var traceIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var trace in state.Traces)
        {
            if (trace.Points is null)
            {
                throw new InvalidDataException("Faltan los puntos de una resonancia.");
            }
            trace.Calculations ??= [];
            trace.NoiseTailSelections ??= [];
            trace.InternalReferenceAutoSelections ??= [];
            trace.TrackingHistory ??= [];
            trace.ReviewEvidence ??= new();
            ValidateReferenceAutoSelections(trace, state.Spectra.Count);
            const int maximumTrackingHalfWindow = 4096;
            // The half-window must lie in 0..4096 samples. A null maximum distance passes, because
            // the lifted `<= 0` comparison with null is false and the finiteness test applies only
            // when a value is present.
            if (trace.TrackingHalfWindowSamples < 0
                || trace.TrackingHalfWindowSamples > maximumTrackingHalfWindow
                || trace.TrackingMaximumDistancePpm <= 0
                || trace.TrackingMaximumDistancePpm is not null
                    && !double.IsFinite(trace.TrackingMaximumDistancePpm.Value))
            {
                throw new InvalidDataException("La ventana de seguimiento guardada no es válida.");
            }
            if (trace.Ppm is { } peakPpm && !double.IsFinite(peakPpm))
            {
                throw new InvalidDataException("La posición ppm guardada no es válida.");
            }
            if (trace.NormalizationIntensity is { } normalization && !double.IsFinite(normalization))
            {
                throw new InvalidDataException("La intensidad de normalización guardada no es válida.");
            }
            var indices = new HashSet<int>();
            foreach (var point in trace.Points)
            {
                // Point indices must be non-negative and unique within the trace. An index past
                // the spectrum count is rejected only when the trace has a ppm position and at
                // least one spectrum exists.
                if (point is null || point.Index < 0 || !indices.Add(point.Index)
                    || !double.IsFinite(point.Intensity) || double.IsInfinity(point.GradientPercent))
                {
                    throw new InvalidDataException("Una resonancia contiene puntos inválidos o índices duplicados.");
                }
                if (trace.Ppm is not null && state.Spectra.Count > 0 && point.Index >= state.Spectra.Count)
                {
                    throw new InvalidDataException("Un punto referencia un espectro ausente.");
                }
            }
            if (string.IsNullOrWhiteSpace(trace.Id) || !traceIds.Add(trace.Id))
            {
                trace.Id = Guid.NewGuid().ToString("N");
                traceIds.Add(trace.Id);
            }
            // If any spectrum is legacy Bruker data, the saved calculation results of every trace
            // are discarded.
            if (state.Spectra.Any(LegacyBruker))
            {
                trace.Calculations.Clear();
            }
            // This rebuild runs only when the saved list is null, from points marked not included
            // that are not automatic exclusions. A point is also left out when the trace has a
            // ppm, there is one point per spectrum, the index is in range, and that point's
            // spectrum is itself excluded. That way a spectrum-level exclusion is not counted as
            // the user's choice.
            trace.UserExcludedIndices ??= [.. trace.Points.Where(p => !p.Included && !IsAutomaticallyExcluded(trace, p.Index)
                && (trace.Ppm is null || state.Spectra.Count != trace.Points.Count
                    || p.Index >= state.Spectra.Count || state.Spectra[p.Index].Included))
                .Select(p => p.Index)];
            foreach (var result in trace.Calculations.Values)
            {
                if (result.Settings is null)
                {
                    throw new InvalidDataException("Faltan los parámetros de un resultado guardado.");
                }
            }
        }
        foreach (var ramp in state.RampConfigurations.Values)
        {
            if (ramp.Settings is null || ramp.InputText is null || ramp.AppliedCatalog is null)
            {
                throw new InvalidDataException("Faltan los parámetros guardados de una rampa.");
            }
        }
        if (state.Spectra.Count > 0)
        {
            AcquisitionGrouping.Group(state.Spectra, state.AcquisitionMetadata);
        }

        return state;
    }

    /// <summary>
    /// Strings, JsonElement and value types end the walk, and going past depth 60 throws, which
    /// also bounds reference cycles. Dictionaries are tested before general sequences because they
    /// also enumerate, and only their values are checked. Other sequences may not hold null
    /// elements; double[] and int[] are skipped since their elements cannot be null. For any other
    /// object, a readable non-indexer public instance property that is null but declared
    /// non-nullable throws.
    /// </summary>
    private static void ValidateObjectGraph(object? value, int depth = 0)
    {
        if (value is null || value is string or JsonElement || value.GetType().IsValueType)
        {
            return;
        }
        if (depth > 60)
        {
            throw new InvalidDataException("La estructura del proyecto excede el límite permitido.");
        }
        if (value is System.Collections.IDictionary dictionary)
        {
            foreach (System.Collections.DictionaryEntry entry in dictionary)
            {
                if (entry.Value is null)
                {
                    throw new InvalidDataException("El proyecto contiene un elemento nulo en una colección.");
                }
                ValidateObjectGraph(entry.Value, depth + 1);
            }
            return;
        }
        if (value is System.Collections.IEnumerable sequence)
        {
            if (value is double[] or int[])
            {
                return;
            }
            foreach (var item in sequence)
            {
                if (item is null)
                {
                    throw new InvalidDataException("El proyecto contiene un elemento nulo en una colección.");
                }
                ValidateObjectGraph(item, depth + 1);
            }
            return;
        }

        // Nullability is read from the nullable-reference annotations on each property, so
        // `string` counts as required and `string?` as optional.
        var nullability = new System.Reflection.NullabilityInfoContext();
        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var nested = property.GetValue(value);
            if (nested is null && nullability.Create(property).ReadState == System.Reflection.NullabilityState.NotNull)
            {
                throw new InvalidDataException($"Falta un campo requerido del proyecto: {property.Name}.");
            }
            ValidateObjectGraph(nested, depth + 1);
        }
    }
}
