/*
 * Re-tracks a selected resonance across the loaded spectra and labels its peak with a reference
 * from a ppm-indexed peak catalogue. UpdateTrackedResonanceAsync checks the window and distance
 * inputs and extracts new local maxima on a background task. It then archives the previous trace
 * values in the tracking history and resets calculations and dependent assignments before
 * reselecting the row. Identification needs a nucleus and solvent context: acquisition metadata of
 * the included spectra wins when it yields one value, otherwise a manual context stored per
 * displayed scope key is used, and that context must agree with any known metadata. AssignPeak
 * re-runs the catalogue match for the confirmed region and stores a copy of the region and source
 * fields, and RefreshPeakIdentification raises the notifications that dependent properties and
 * commands read.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Infrastructure;
using UiText = PelbeTor.Core.UiText;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// A null newCenter keeps the current ppm and only refreshes the local maxima, while a value
    /// recenters the trace. The method returns silently while Busy, and every input check below
    /// throws ArgumentException to the caller instead of setting Status.
    /// </summary>
    private async Task UpdateTrackedResonanceAsync(double? newCenter)
    {
        if (Busy)
        {
            return;
        }
        // The edit scope opens before validation, so the using disposes it even when one of the
        // checks below throws.
        using var recalculationEdit = BeginScientificEdit(newCenter.HasValue
            ? "Recentrar resonancia"
            : "Actualizar máximos locales");
        var row = SelectedResonance ?? throw new ArgumentException("Selecciona una resonancia.");
        var trace = row.Model;
        if (trace.Ppm is not { } previousAnchor)
        {
            throw new ArgumentException("La señal no tiene una posición ppm conocida.");
        }
        // Example: with newCenter null and Ppm 3.71 the anchor stays 3.71, so the later anchor !=
        // previousAnchor test is false and the normalization and assignments survive.
        var anchor = newCenter ?? previousAnchor;
        if (!double.IsFinite(anchor))
        {
            throw new ArgumentException("La cima debe tener una posición ppm finita.");
        }
        // Only whole numbers from 0 to 4096 are accepted; text such as "-1", "5000" or "2.5"
        // throws.
        if (!int.TryParse(TrackingWindowText, out var halfWindow) || halfWindow is < 0 or > 4_096)
        {
            throw new ArgumentException("La ventana local debe ser un entero entre 0 y 4096 muestras por lado.");
        }
        // Blank text means no ppm limit (null). A null distance passes the `is <= 0` pattern,
        // while 0 or a negative number throws.
        double? distance = string.IsNullOrWhiteSpace(TrackingDistanceText)
            ? null : Number(TrackingDistanceText, "límite local en ppm");
        if (distance is <= 0)
        {
            throw new ArgumentException("El límite en ppm debe ser positivo o quedar vacío.");
        }
        // The spectrum models are captured on the calling thread before the await. The loop below
        // pairs spectra[i] with extracted[i] by position.
        var spectra = Spectra.Select(static row => row.Model).ToArray();
        // Busy is set only after every check has passed, so a validation error never leaves it
        // set; the finally block clears it on every other path.
        SetBusy(true);
        try
        {
            // Extracción off-thread. NO mutamos `selected` ni SelectedResonance
            // durante trabajo en segundo plano: rompería el binding y dejaría la
            // IU en estado inconsistente. Mutamos sólo después.
            var extracted = await Task.Run(() => ScientificEngine.ExtractTrace(
                spectra,
                new Resonance { Ppm = anchor },
                halfWindow,
                distance));
            // Snapshot antes de machacar nada: este valor se logró con la señal, ventana,
            // límite, espectros y máximo anteriores.
            trace.TrackingHistory.Add(new PeakTrackingRevision
            {
                RecordedAtUtc = DateTimeOffset.UtcNow,
                AnchorPpm = previousAnchor,
                HalfWindowSamples = trace.TrackingHalfWindowSamples,
                MaximumDistancePpm = trace.TrackingMaximumDistancePpm,
                Points = Clone(trace.Points),
                NormalizationIntensity = trace.NormalizationIntensity,
                NoiseDecisions = Clone(trace.NoiseTailSelections),
                ReferenceDecisions = Clone(trace.InternalReferenceAutoSelections),
                Calculations = Clone(trace.Calculations),
                PeakAssignment = trace.PeakAssignment is null ? null : Clone(trace.PeakAssignment),
                MolecularAssignment = trace.MolecularAssignment is null ? null : Clone(trace.MolecularAssignment),
                MolecularMass = trace.MolecularMass is null ? null : Clone(trace.MolecularMass),
            });
            // Each new point takes the GradientPercent of the old point with the same Index, when
            // one exists. It is included only if its spectrum is included and its index is not
            // user-excluded; a null UserExcludedIndices makes `?.Contains` null, so `!= true`
            // holds and nothing is excluded.
            for (var i = 0; i < extracted.Count; i++)
            {
                var old = trace.Points.FirstOrDefault(point => point.Index == extracted[i].Index);
                if (old is not null)
                {
                    extracted[i].GradientPercent = old.GradientPercent;
                }
                extracted[i].Included = spectra[i].Included
                    && trace.UserExcludedIndices?.Contains(extracted[i].Index) != true;
            }
            // The trace state is overwritten only after the snapshot above has captured the old
            // values.
            trace.Points = extracted;
            trace.TrackingHalfWindowSamples = halfWindow;
            trace.TrackingMaximumDistancePpm = distance;
            trace.Ppm = anchor;
            // Los valores anteriores quedaron encapsulados en el historial de seguimiento.
            // No se conservan filas decididas para otra señal ni pesos/sustancias viejos.
            trace.NoiseTailSelections.Clear();
            trace.Calculations.Clear();
            // Automatic reference selections stay in the dictionary but are disabled and flagged
            // as suppressed by the user.
            foreach (var reference in trace.InternalReferenceAutoSelections.Values)
            {
                reference.AutoEnabled = false;
                reference.SuppressedByUser = true;
            }
            // The molecular mass and its three source signatures are reset together, with the
            // signatures set to empty strings.
            trace.MolecularMass = null;
            trace.MolecularMassSourceScopeKey = "";
            trace.MolecularMassSourceInputSignature = "";
            trace.MolecularMassSettingsSignature = "";
            // This is an exact double comparison, so any recenter, however small, clears
            // normalization and assignments. A plain update or a recenter to the same value keeps
            // them.
            if (anchor != previousAnchor)
            {
                // Una nueva posición es otra muestra espectral: la integral relativa
                // anterior no coincide con el pico que el operador está revisando.
                trace.NormalizationIntensity = null;
                // Las asignaciones anteriores no corresponden al nuevo máximo local.
                // Se retiran sin tocar las calibraciones ni las integrales por señal.
                trace.PeakAssignment = null;
                trace.MolecularAssignment = null;
                // The row label is refreshed only in this branch, where the assignments it can
                // show were removed.
                row.RefreshLabel();
            }
            if (newCenter is not null)
            {
                // The preferred monitoring spectrum index is cleared only on a recenter, not on a
                // plain maxima update.
                preferredMonitoringSpectrumIndex = null;
            }
            // Invalidate runs only when the internal standard is enabled and this trace is that
            // standard.
            if (Settings.UseInternalStandard && Settings.InternalStandardTraceId == trace.Id)
            {
                Invalidate();
            }
            // Reselección + refresco del row para forzar OnPropertyChanged en la UI.
            selected = null;                      // forzar re-evaluación del setter
            SelectedResonance = row;              // dispara PropertyChanged → re-render
            RefreshAnnotations();
            MarkDirty();
            // The status text tells apart a plain maxima update from a recenter and reports the
            // new anchor with five decimals.
            Status = newCenter is null
                ? $"Máximos locales actualizados en cada espectro. Selección manual e historial conservados; revisa la cola y recalcula esta resonancia."
                : $"Centro ajustado a la cima: {F(anchor, "F5")} ppm. Valores, etiquetas y cálculos anteriores guardados en el historial; revisa y recalcula.";
        }
        finally
        {
            // This runs even when ExtractTrace throws, and the exception still propagates after
            // Busy is cleared.
            SetBusy(false);
        }
    }

    // ------------------------------------------------------ Identificación por ppm↔ID

    /// <summary>Presenta el panel de identificación y devuelve la referencia explícitamente confirmada, si existe.</summary>
    public Func<TraceState, PeakAssignment?>? ShowPeakIdentification { get; set; }

    /// <summary>
    /// These three commands are assigned in InitializePeakCommands and hold null until it runs, so
    /// it must run before anything binds to them.
    /// </summary>
    public ICommand IdentifyPeakCommand { get; private set; } = null!;
    public ICommand BrowsePeakCatalogCommand { get; private set; } = null!;
    public ICommand ClearPeakIdentificationCommand { get; private set; } = null!;

    /// <summary>Todas las posiciones ppm detectadas, también las desconectadas de cálculo.</summary>
    public IReadOnlyList<double> ObservedPeakPositions =>
        Resonances.Where(static row => row.Model.Ppm is { } ppm && double.IsFinite(ppm))
            .Select(row => MonitorPoint(row.Model, null)?.Tracking?.Ppm ?? row.Model.Ppm!.Value)
            .ToArray();

    /// <summary>
    /// The result is empty when no usable NUC1 value exists or an experiment lacks one, and starts
    /// with "Mixto: " when the included spectra disagree.
    /// </summary>
    public string DeclaredPeakNucleus => UniquePeakContext("NUC1",
        PeakMatching.NormalizeNucleus);
    public string DeclaredPeakSolvent => UniquePeakContext("SOLVENT",
        PeakMatching.NormalizeSolvent);
    /// <summary>
    /// The summary counts catalogue regions and sources as they are loaded in PeakLibrary.
    /// </summary>
    public string PeakCatalogSummary =>
        $"{PeakLibrary.Regions.Count:N0} referencias de picos · {PeakLibrary.Sources.Count} fuentes · ¹H / ¹³C";

    /// <summary>
    /// Checks run in priority order: an existing assignment is reported first, even under a changed
    /// context, then a missing ppm, then a mixed context, then an incomplete context, and finally
    /// the suggestion count.
    /// </summary>
    public string PeakIdentificationSummary
    {
        get
        {
            if (SelectedResonance?.Model.PeakAssignment is { } assignment)
            {
                // Compatibility is exact string equality with the current reference nucleus and
                // solvent.
                return IsAssignmentCompatible(assignment)
                    ? $"{assignment.MoleculeTitle} · {assignment.Status}"
                    : $"Etiqueta guardada para {assignment.Nucleus} / {assignment.Solvent}; revisa el contexto activo.";
            }
            if (SelectedResonance?.Model.Ppm is null)
            {
                return "Selecciona una resonancia para identificar el pico.";
            }
            // The "Mixto: " prefix comes from UniquePeakContext when several distinct values were
            // found.
            if (DeclaredPeakNucleus.StartsWith("Mixto: ", StringComparison.Ordinal)
                || DeclaredPeakSolvent.StartsWith("Mixto: ", StringComparison.Ordinal))
            {
                return "Elige una adquisición: la selección mezcla núcleos o disolventes.";
            }
            if (!HasPeakContext)
            {
                return "Completa el contexto bibliográfico para ver las sugerencias.";
            }
            var count = PeakSuggestions.Count;
            return count > 0
                ? $"{count} referencias compatibles · sugerencias abajo."
                : "Sin coincidencias en el catálogo para este núcleo y disolvente.";
        }
    }

    /// <summary>
    /// Both catalogues load from the Data folder under the application base directory, and a
    /// failure only sets Status. The peak library falls back to PeakCatalog.Empty, so later
    /// Regions.Count checks see zero, while InternalStandards keeps its previous value.
    /// </summary>
    private void InitializePeakCommands()
    {
        try
        {
            PeakLibrary = PeakCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Data", "PeakLibrary"));
        }
        catch (Exception exception)
        {
            PeakLibrary = PeakCatalog.Empty;
            Status = "El catálogo de picos no se pudo cargar: " + exception.Message;
        }
        try
        {
            // Likewise, an empty catalogue leaves the «Patrón interno» selector without candidates.
            InternalStandards = InternalStandardCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Data", "InternalStandards"));
        }
        catch (Exception exception)
        {
            Status = "El catálogo de patrones internos no se pudo cargar: " + exception.Message;
        }

        // The dialog callback returns the confirmed assignment or null, and only a non-null result
        // reaches AssignPeak, which checks it again. CanExecute here needs only a known ppm and,
        // unlike the other two commands, does not test Busy.
        IdentifyPeakCommand = new RelayCommand(() => Guard(() =>
        {
            if (SelectedResonance is not null && ShowPeakIdentification?.Invoke(SelectedResonance.Model) is { } assignment)
            {
                AssignPeak(assignment);
            }
        }), () => SelectedResonance?.Model.Ppm is not null);
        // Browsing invokes the callback with a null trace and ignores its return value, so it
        // never assigns anything.
        BrowsePeakCatalogCommand = new RelayCommand(() => Guard(() => ShowPeakIdentification?.Invoke(null!)), () => !Busy && PeakLibrary.Regions.Count > 0);
        ClearPeakIdentificationCommand = new RelayCommand(() => Guard(() => AssignPeak(null)), () => !Busy && SelectedResonance?.Model.PeakAssignment is not null);
    }

    /// <summary>
    /// Values are collected both from the plain key and from "experiment:KEY" entries. Each value
    /// is normalized, or, when normalizing gives an empty string, trimmed of angle brackets, and
    /// then de-duplicated without regard to case. Example: the values "1H" and "13C" give "Mixto:
    /// 1H / 13C".
    /// </summary>
    private string UniquePeakContext(string key, Func<string, string> normalize)
    {
        var metadata = IncludedAcquisitionMetadata();
        var values = metadata.Where(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                || pair.Key.EndsWith(":" + key, StringComparison.OrdinalIgnoreCase))
            .Select(pair => normalize(pair.Value) is { Length: > 0 } normalized
                ? normalized
                : pair.Value.Trim().Trim('<', '>').Trim())
            .Where(static value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (values.Length > 1) return "Mixto: " + string.Join(" / ", values);
        // Without a non-blank plain key, a single value counts only if every analysis experiment
        // has its own non-blank "experiment:KEY". Example: with two experiments where only the
        // first declares NUC1, values holds one entry, yet the method returns "".
        var legacyCodeUsable = !metadata.Any(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(pair.Value.Trim().Trim('<', '>')));
        if (legacyCodeUsable && AnalysisSpectra().Select(AcquisitionGrouping.SourceExperimentName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Any(exp => !metadata.Any(pair => pair.Key.Equals(exp + ":" + key, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(pair.Value.Trim().Trim('<', '>')))))
            return "";
        // No values gives "", which leaves the field open to manual entry.
        return values.Length == 1 ? values[0] : "";
    }

    /// <summary>
    /// Exact, case-sensitive comparison against the active reference context.
    /// </summary>
    private bool IsAssignmentCompatible(PeakAssignment assignment)
        => assignment.Nucleus == PeakReferenceNucleus && assignment.Solvent == PeakReferenceSolvent;

    /// <summary>
    /// A null assignment clears the label. A non-null one is checked against the current selection,
    /// monitored peak and catalogue before it is stored, and InvalidOperationException is thrown
    /// when there is no selection or ppm.
    /// </summary>
    public void AssignPeak(PeakAssignment? assignment)
    {
        var row = SelectedResonance ?? throw new InvalidOperationException("Selecciona una resonancia para asignarle una etiqueta.");
        if (row.Model.Ppm is not { } observed)
        {
            throw new InvalidOperationException("La señal no tiene una posición ppm conocida.");
        }
        if (assignment is not null)
        {
            // The assignment must carry the same observed ppm as the selected trace, within 1e-9,
            // which rejects a result prepared for another resonance.
            if (!double.IsFinite(assignment.ObservedPpm) || Math.Abs(assignment.ObservedPpm - observed) > 1e-9)
            {
                throw new ArgumentException("La referencia seleccionada corresponde a otra posición ppm.");
            }
            // Monitored falls back to the observed ppm when the assignment has no monitored value.
            // Only when it has one must it match the current MonitoredPpm within 1e-9.
            var monitored = assignment.MonitoredPpmAtAssignment ?? observed;
            if (!double.IsFinite(monitored)
                || assignment.MonitoredPpmAtAssignment.HasValue && Math.Abs(monitored - MonitoredPpm) > 1e-9)
            {
                throw new ArgumentException("La cima seleccionada ha cambiado; revisa las sugerencias actuales.");
            }
            // The match is recomputed with the assignment's own nucleus, solvent, laboratory flag
            // and tolerance. The stored region id must appear among the results, otherwise this
            // throws.
            var match = PeakMatching.Find(
                    PeakLibrary,
                    monitored,
                    assignment.Nucleus,
                    assignment.Solvent,
                    ObservedPeakPositions,
                    assignment.LaboratoryHypothesis,
                    assignment.SearchTolerancePpm)
                .FirstOrDefault(candidate => candidate.Region.Id == assignment.RegionId)
                ?? throw new ArgumentException("La referencia no coincide con este pico, núcleo y disolvente, o sólo es documental.");
            var nucleus = PeakMatching.NormalizeNucleus(match.Region.Nucleus);
            var solvent = PeakMatching.NormalizeSolvent(match.Region.Solvent);
            // Because && binds tighter than ||, each pair is checked as a unit: a non-empty active
            // context must equal the region's normalized nucleus and solvent, and both must agree
            // with every included metadata value.
            if (PeakReferenceNucleus.Length > 0 && PeakReferenceNucleus != nucleus
                || PeakReferenceSolvent.Length > 0 && PeakReferenceSolvent != solvent
                || !SupportsKnownPeakContext(nucleus, nucleus: true)
                || !SupportsKnownPeakContext(solvent, nucleus: false))
            {
                throw new ArgumentException("El núcleo o disolvente de la referencia difiere de la adquisición activa.");
            }
            var region = match.Region;
            var source = match.Source;
            // The stored label copies region and source fields and keeps MonitoredPpmAtAssignment
            // exactly as received, which may be null. ContextOrigin records whether both values
            // came from metadata, and ToDictionary throws if two catalogue source files share a
            // name.
            row.Model.PeakAssignment = new PeakAssignment
            {
                RegionId = region.Id,
                MoleculeTitle = region.TitleEs,
                RegionTitle = region.TitleEs,
                Nucleus = nucleus,
                Solvent = solvent,
                ObservedPpm = observed,
                MonitoredPpmAtAssignment = assignment.MonitoredPpmAtAssignment,
                ContextOrigin = DeclaredPeakNucleus.Length > 0 && DeclaredPeakSolvent.Length > 0
                    ? "acquisition_metadata"
                    : "manual_bibliographic",
                PublishedMinPpm = region.MinPpm,
                PublishedMaxPpm = region.MaxPpm,
                SearchTolerancePpm = assignment.SearchTolerancePpm,
                SourceId = source.Id,
                SourceTitle = source.Title,
                SourceDoi = source.Doi ?? "",
                SourceUrl = source.Url ?? "",
                SourceLocator = region.SourceLocator ?? source.Locator,
                PublishedMultiplicity = region.PublishedMultiplicity ?? "",
                PublishedSite = region.PublishedSite ?? "",
                Evidence = region.EvidenceEs,
                SourceConditions = source.Conditions,
                Checks = region.CheckEs,
                MatchedCompanionCount = match.MatchedCompanionCount,
                ExpectedCompanionCount = match.ExpectedCompanionCount,
                ObservedCompanionPpm = ObservedPeakPositions.ToArray(),
                Status = region.IsLaboratory ? "Hipótesis local etiquetada" : "Candidata etiquetada",
                LaboratoryHypothesis = region.IsLaboratory,
                AssignedAtUtc = DateTimeOffset.UtcNow,
                CatalogSha256 = PeakLibrary.SourceFiles
                    .ToDictionary(static file => file.FileName, static file => file.Sha256),
            };
        }
        else
        {
            row.Model.PeakAssignment = null;
        }
        // Both branches end with the same refreshes, notifications and dirty mark.
        row.RefreshLabel();
        RefreshAnnotations();
        RefreshPeakIdentification();
        Notify(nameof(ResonanceHint));
        MarkDirty();
        Status = assignment is null
            ? "Etiqueta del pico retirada."
            : "Etiqueta bibliográfica añadida al pico. Contrasta señales compañeras, multiplicidad e integrales para comprobar la identidad.";
    }

    /// <summary>
    /// Suggestions are refreshed before the summary notification, whose getter reads
    /// PeakSuggestions.Count. The requery call at the end makes command CanExecute re-evaluate.
    /// </summary>
    private void RefreshPeakIdentification()
    {
        RefreshPeakSuggestions();
        Notify(nameof(PeakIdentificationSummary));
        Notify(nameof(PeakCatalogSummary));
        Notify(nameof(DeclaredPeakNucleus));
        Notify(nameof(DeclaredPeakSolvent));
        Notify(nameof(ObservedPeakPositions));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Traces without an assignment get an empty label. An incompatible one still shows its saved
    /// nucleus and solvent but with a saved-context suffix instead of the status.
    /// </summary>
    private string AnnotationPeakLabel(TraceState trace)
    {
        if (trace.PeakAssignment is not { } assignment) return "";
        return IsAssignmentCompatible(assignment)
            ? $"{assignment.MoleculeTitle} · {assignment.Nucleus} / {assignment.Solvent} · {assignment.Status}"
            : $"{assignment.MoleculeTitle} · {assignment.Nucleus} / {assignment.Solvent} · contexto guardado";
    }

    /// <summary>
    /// The list is built once with an empty first entry, then the distinct sorted catalogue nuclei,
    /// and cached in peakNucleusOptions.
    /// </summary>
    public IReadOnlyList<string> PeakNucleusOptions => peakNucleusOptions ??= new[] { "" }
        .Concat(PeakLibrary.Regions.Select(static r => r.Nucleus).Distinct().Order())
        .ToArray();

    public IReadOnlyList<string> PeakSolventOptions => peakSolventOptions ??= new[] { "" }
        .Concat(PeakLibrary.Regions.Select(static r => r.Solvent).Distinct().Order())
        .ToArray();

    /// <summary>
    /// Manual contexts are stored per displayed scope key, and with no scope key there is no manual
    /// context.
    /// </summary>
    private PeakReferenceContext? ManualPeakContext
    {
        get
        {
            var scopeKey = DisplayedScopeKey();
            return scopeKey is null
                ? null
                : PeakReferenceContexts.GetValueOrDefault(scopeKey);
        }
    }
    /// <summary>
    /// Manual editing is allowed only when a scope is displayed and metadata gave no value. A mixed
    /// "Mixto: ..." result is non-empty, so it also blocks editing.
    /// </summary>
    public bool CanEditPeakNucleus => DisplayedScopeKey() is not null && DeclaredPeakNucleus.Length == 0;
    public bool CanEditPeakSolvent => DisplayedScopeKey() is not null && DeclaredPeakSolvent.Length == 0;
    public bool NeedsPeakContext => !HasPeakContext;
    public bool HasEditablePeakContext => CanEditPeakNucleus || CanEditPeakSolvent;
    /// <summary>
    /// Both values must normalize to non-empty text and agree with the metadata of the included
    /// spectra.
    /// </summary>
    private bool HasPeakContext => PeakMatching.NormalizeNucleus(PeakReferenceNucleus).Length > 0
        && PeakMatching.NormalizeSolvent(PeakReferenceSolvent).Length > 0
        && SupportsKnownPeakContext(PeakReferenceNucleus, nucleus: true)
        && SupportsKnownPeakContext(PeakReferenceSolvent, nucleus: false);
    /// <summary>
    /// A declared metadata value takes precedence, and in that case the setter is ignored because
    /// CanEditPeakNucleus is false.
    /// </summary>
    public string PeakReferenceNucleus
    {
        get => DeclaredPeakNucleus.Length > 0 ? DeclaredPeakNucleus : ManualPeakContext?.Nucleus ?? "";
        set => SetPeakReferenceContext(value, nucleus: true);
    }
    public string PeakReferenceSolvent
    {
        get => DeclaredPeakSolvent.Length > 0 ? DeclaredPeakSolvent : ManualPeakContext?.Solvent ?? "";
        set => SetPeakReferenceContext(value, nucleus: false);
    }
    /// <summary>
    /// The text shows the monitored maximum with five decimals, the context when it is complete,
    /// and whether it came from metadata or from the manual entry.
    /// </summary>
    public string PeakSuggestionContext =>
        SelectedResonance?.Model.Ppm is not null
            ? UiText.F($"Máximo: {MonitoredPpm:F5} ppm") + " · " + (HasPeakContext ? PeakReferenceNucleus + " / " + PeakReferenceSolvent : UiText.T("Contexto incompleto")) + " · " + UiText.T(DeclaredPeakNucleus.Length > 0 && DeclaredPeakSolvent.Length > 0 ? "metadatos de adquisición" : "contexto bibliográfico manual")
            : UiText.T("Selecciona un pico para consultar moléculas candidatas.");
    public string PeakSuggestionPosition =>
        SelectedResonance?.Model.Ppm is not null
            ? $"{MonitoredPpm:F5} ppm · {PeakReferenceNucleus} / {PeakReferenceSolvent}"
            : "";
    /// <summary>
    /// The mixed check uses the "Mixto:" prefix without the trailing space, which also matches the
    /// "Mixto: " values UniquePeakContext produces.
    /// </summary>
    public string PeakSuggestionHint =>
        SelectedResonance?.Model.Ppm is not null
            ? (DeclaredPeakNucleus.StartsWith("Mixto:", StringComparison.Ordinal)
                || DeclaredPeakSolvent.StartsWith("Mixto:", StringComparison.Ordinal))
                ? UiText.T("Elige y aplica una adquisición antes de consultar sus moléculas.")
                : HasPeakContext
                    ? (PeakSuggestions.Count == 0
                        ? UiText.T("Sin coincidencias publicadas para esta cima y contexto. Puedes consultar el catálogo completo.")
                        : UiText.T("Sugerencias bibliográficas, no identidad confirmada. Revisa las señales compañeras antes de etiquetar."))
                    : (CanEditPeakNucleus || CanEditPeakSolvent
                     ? UiText.T("Completa núcleo y disolvente. Se guardan sólo como contexto bibliográfico de esta adquisición.")
                     : UiText.T("El contexto adquirido no está cubierto por este catálogo. Abre las referencias para consultarlas."))
            : UiText.T("Selecciona un pico para consultar moléculas candidatas.");

    /// <summary>
    /// Null input and fields that are not editable are ignored. An empty normalized value is
    /// accepted and clears the field, while a value that contradicts the metadata only sets Status.
    /// </summary>
    private void SetPeakReferenceContext(string? value, bool nucleus)
    {
        if (value is null || (nucleus ? !CanEditPeakNucleus : !CanEditPeakSolvent)) return;
        var normalized = nucleus ? PeakMatching.NormalizeNucleus(value) : PeakMatching.NormalizeSolvent(value);
        if (normalized.Length > 0 && !SupportsKnownPeakContext(normalized, nucleus))
        {
            Status = "La declaración bibliográfica debe respetar los metadatos conocidos de los espectros incluidos.";
            return;
        }
        // DisplayedScopeKey is non-null here because the CanEdit check above requires it.
        var scopeKey = DisplayedScopeKey()!;
        var context = ManualPeakContext ?? new PeakReferenceContext();
        // An unchanged value returns early, so MarkDirty is not called without a real change.
        if ((nucleus ? context.Nucleus : context.Solvent) == normalized) return;
        if (nucleus) context.Nucleus = normalized; else context.Solvent = normalized;
        PeakReferenceContexts[scopeKey] = context;
        RefreshAnnotations();
        MarkDirty();
    }

    /// <summary>
    /// All over an empty sequence is true, so without metadata any value passes. Otherwise every
    /// non-blank metadata value must normalize to exactly the given value.
    /// </summary>
    private bool SupportsKnownPeakContext(string value, bool nucleus)
    {
        var field = nucleus ? "NUC1" : "SOLVENT";
        return IncludedAcquisitionMetadata()
            .Where(pair => pair.Key.Equals(field, StringComparison.OrdinalIgnoreCase)
                || pair.Key.EndsWith(":" + field, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value.Trim().Trim('<', '>').Trim())
            .Where(static v => v.Length > 0)
            .All(v => (nucleus ? PeakMatching.NormalizeNucleus(v) : PeakMatching.NormalizeSolvent(v))
                == value);
    }

    /// <summary>
    /// The result is empty when the context is incomplete or the ppm is not finite. Otherwise the
    /// search runs with the laboratory flag false and no explicit tolerance.
    /// </summary>
    private IReadOnlyList<PeakMatch> MatchesAt(double ppm) =>
        !HasPeakContext || !double.IsFinite(ppm)
            ? Array.Empty<PeakMatch>()
            : PeakMatching.Find(
                PeakLibrary,
                ppm,
                PeakReferenceNucleus,
                PeakReferenceSolvent,
                ObservedPeakPositions,
                false,
                null);
}
