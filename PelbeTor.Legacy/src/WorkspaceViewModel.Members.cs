using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;

namespace PelbeTor.Desktop;

/// <summary>
/// The ramp (acquisition group) a resonance's included points belong to. Key is the group key
/// (or "all" when the project has no acquisition groups); results, reference automation and
/// calculation inputs are all stored under it, which the pieces name Source and
/// CalculationInputState. Type is "ramp" for an acquisition group and "all" otherwise; Label names it.
/// </summary>
public readonly record struct TraceScope(string Key, string Type, string Label)
{
    public string Source => Key;
    public string CalculationInputState => Key;
    public static implicit operator (string Source, string Type)(TraceScope scope) => (scope.Key, scope.Type);
}

/// <summary>
/// Members of the workspace that the other pieces use and no piece defines: state fields, the
/// displayed ramp and its spectra, per-ramp configuration, stored results, noise-tail exclusions,
/// plot annotations and a few presentation helpers.
/// </summary>
public sealed partial class WorkspaceViewModel
{
    /// <summary>Scope key of projects without acquisition groups (CSV series, demo data, old projects).</summary>
    private const string AllScopeKey = "all";
    private const int HistoryLimit = 100;
    private static readonly Color[] AnnotationColors =
    [
        Color.FromRgb(79, 224, 208), Color.FromRgb(188, 166, 255), Color.FromRgb(238, 189, 115),
        Color.FromRgb(125, 164, 215), Color.FromRgb(240, 122, 112), Color.FromRgb(107, 212, 154)
    ];

    // ------ state fields ------
    private int section;
    private ResonanceRow? selected;
    private AcquisitionGroup? selectedAcquisitionGroup;
    private bool batchingSpectra;
    private bool allowNewAcquisitionProfileDefaults;
    private bool showAllResultCards;
    private bool guidedMode;
    private string? molecularAnalysisKey;
    private string? molecularContextKey;
    private IReadOnlyList<string>? peakNucleusOptions;
    private IReadOnlyList<string>? peakSolventOptions;
    private int? preferredMonitoringSpectrumIndex;
    private bool refreshingMonitoringSpectra;
    private JsonElement? exchangeArchive;
    private CancellationTokenSource? activeImportCancellation;
    private int activeAttenuationReviews;
    private int currentAttenuationReviews;
    private bool attenuationBatchRunning;
    private int attenuationInspectionGeneration;
    private bool pickingInternalStandard;
    private string? internalStandardPickScope;
    private PlotInteractionMode previousInternalStandardInteractionMode = PlotInteractionMode.SelectResonance;
    private ProbeCloudIdentity? probeCloudIdentity;
    private bool probeCloudLoaded;
    // Undo history and recovery.
    private HistoryEntry? currentHistory;
    private int editDepth;
    private int historySuspension;
    private bool recordingHistory;
    private bool replayingHistory;
    private WorkspaceRecovery? pendingRecovery;
    private string? pendingRecoveryPath;
    private DateTimeOffset? lastRecoverySavedAt;
    private DispatcherTimer? recoveryTimer;
    private bool autosaveWriting;

    // ------ presentation properties ------
    public PlotInteractionMode SpectrumInteractionMode
    {
        get => spectrumInteractionMode;
        set => Set(ref spectrumInteractionMode, value);
    }

    /// <summary>Id of the annotation selected on the spectrum; selecting it selects that resonance.</summary>
    public string? ActiveAnnotationId
    {
        get => SelectedResonance?.Model.Id;
        set
        {
            if (value is not null && Resonances.FirstOrDefault(row => row.Model.Id == value) is { } row)
                SelectedResonance = row;
        }
    }

    /// <summary>ppm of the selected resonance; NaN without one.</summary>
    public double SelectedPpm => SelectedResonance?.Model.Ppm ?? double.NaN;

    public string TargetViscosityText
    {
        get => Read(nameof(TargetViscosityText), Settings.TargetViscosityMilliPascalSeconds);
        set
        {
            using (BeginScientificEdit("Viscosidad de destino"))
            {
                Settings.TargetViscosityModelId = "";
                Settings.TargetViscosityEvidence = "Viscosidad de destino introducida/revisada manualmente por el operador.";
                Write(nameof(TargetViscosityText), value);
            }
        }
    }

    /// <summary>Internal-standard correction; turning it on turns the historical reference off.</summary>
    public bool UseInternalStandard
    {
        get => Settings.UseInternalStandard;
        set
        {
            using (BeginScientificEdit("Corrección por patrón interno"))
            {
                Settings.UseInternalStandard = value;
                if (value) Settings.UseReference = false;
                Notify(nameof(UseInternalStandard)); Notify(nameof(UseReference));
                Invalidate();
            }
        }
    }

    public bool ShowAllResultCards
    {
        get => showAllResultCards;
        set { if (Set(ref showAllResultCards, value)) MarkDirty(); }
    }

    public IReadOnlyList<string> GeometryModelOptions { get; } = ["Esfera", "Elipsoide", "Cilindro"];
    public IReadOnlyList<string> MicrofrictionOptions { get; } = ["Sin corrección", "Wirtz", "Chen"];

    public string SelectedGeometryModel
    {
        get => selectedGeometryModel;
        set
        {
            if (!GeometryModelOptions.Contains(value) || value == selectedGeometryModel) return;
            using (BeginScientificEdit("Modelo geométrico"))
            {
                selectedGeometryModel = value;
                Notify(nameof(SelectedGeometryModel));
                Invalidate();
            }
        }
    }

    public string SelectedMicrofriction
    {
        get => selectedMicrofriction;
        set
        {
            if (!MicrofrictionOptions.Contains(value) || value == selectedMicrofriction) return;
            using (BeginScientificEdit("Corrección de microfricción"))
            {
                selectedMicrofriction = value;
                Notify(nameof(SelectedMicrofriction));
                Invalidate();
            }
        }
    }

    /// <summary>Asks the view to pick the internal standard among the suggested candidates.</summary>
    public Func<IReadOnlyList<InternalStandardCandidate>, InternalStandardChoice?>? ChooseInternalStandard { get; set; }

    /// <summary>Asks the view to review an acquisition's gradient list and axis.</summary>
    public Action<AcquisitionGroup>? ShowAcquisitionReview { get; set; }

    public ICommand ReviewAcquisitionCommand { get; private set; } = null!;

    // ------ displayed ramp ------
    /// <summary>
    /// Key of the single acquisition group that holds the included spectra; null when none or
    /// several are included. With <paramref name="toggled"/> the key is taken as it was before
    /// that spectrum's inclusion changed. Projects without groups use one scope, "all".
    /// </summary>
    private string? DisplayedScopeKey(Spectrum? toggled = null)
    {
        var names = Spectra.Where(row => ReferenceEquals(row.Model, toggled) ? !row.Included : row.Included)
            .Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        if (AcquisitionGroups.Count == 0)
            return names.Count > 0 || Spectra.Count == 0 && Resonances.Count > 0 ? AllScopeKey : null;
        var groups = AcquisitionGroups.Where(group => group.SpectrumNames.Any(names.Contains)).ToArray();
        return groups.Length == 1 ? groups[0].Key : null;
    }

    /// <summary>The acquisition group behind <see cref="DisplayedScopeKey"/>, when there is one.</summary>
    private AcquisitionGroup? DisplayedAcquisition =>
        DisplayedScopeKey() is { } key ? AcquisitionGroups.FirstOrDefault(group => group.Key == key) : null;

    /// <summary>The spectra of a group in project order; none for no group.</summary>
    private IReadOnlyList<Spectrum> GroupSpectra(AcquisitionGroup? group) => group is null
        ? Array.Empty<Spectrum>()
        : Spectra.Where(row => group.SpectrumNames.Contains(row.Name)).Select(row => row.Model).ToArray();

    /// <summary>
    /// An attenuation fit needs at least three acquired rows, and a 2rr whose indirect axis is not
    /// known to be the gradient needs the operator's confirmation; maps and 2D spectra never qualify.
    /// </summary>
    private bool GroupAllowsAttenuation(AcquisitionGroup group)
    {
        var spectra = GroupSpectra(group).Where(s => s.Acquisition?.RowRole != "processing-padding").ToArray();
        if (spectra.Length < 3) return false;
        if (spectra.Any(s => s.Acquisition?.Classification is "diffusion-map" or "spectral-2d")) return false;
        return !spectra.Any(s => s.Acquisition?.Classification == "unclassified-2rr" && !s.Acquisition.IndirectAxisConfirmed);
    }

    private string AcquisitionStatus(AcquisitionGroup? group)
    {
        if (group is null)
            return Spectra.Count == 0 ? "Importa un experimento para empezar." : "Serie de atenuación sin adquisición Bruker asociada.";
        var spectra = GroupSpectra(group);
        var text = $"{group.Label} · {spectra.Count} espectros";
        if (spectra.Any(s => s.Acquisition?.Classification is "diffusion-map" or "spectral-2d"))
            text += " · mapa o espectro 2D: no es una rampa de atenuación.";
        else if (spectra.Any(s => s.Acquisition?.Classification == "unclassified-2rr" && !s.Acquisition.IndirectAxisConfirmed))
            text += " · confirma en «Revisar lista y eje» que las filas son incrementos de gradiente.";
        else if (!GroupAllowsAttenuation(group))
            text += " · se necesitan al menos tres espectros adquiridos para ajustar la difusión.";
        else
            text += " · lista para revisar parámetros y calcular.";
        return group.Diagnostic.Length > 0 ? text + " " + group.Diagnostic : text;
    }

    public string DescribeAcquisition(AcquisitionGroup group)
    {
        var spectra = GroupSpectra(group);
        var first = spectra.FirstOrDefault()?.Acquisition;
        var lines = new List<string>
        {
            $"{group.Label} · {spectra.Count} espectros" + (group.IsRamp ? $" · rampa {group.RampIndex} de {group.RampCount}" : ""),
            $"Muestra: {(group.SampleRoot.Length > 0 ? group.SampleRoot : "—")} · origen {(group.SourceKind.Length > 0 ? group.SourceKind : "—")}" +
                (group.ProcessingNumber is { } processing ? $" · procesado {processing}" : ""),
            $"Clasificación: {(group.Classification.Length > 0 ? group.Classification : first?.Classification ?? "sin clasificar")}"
        };
        if (first is not null)
            lines.Add($"Secuencia {(first.PulseProgram.Length > 0 ? first.PulseProgram : "—")} · núcleo {(first.ObservedNucleus.Length > 0 ? first.ObservedNucleus : "—")} · disolvente {(first.Solvent.Length > 0 ? first.Solvent : "—")}" +
                (first.TemperatureK is { } kelvin ? $" · {F(kelvin, "G6")} K" : ""));
        if (first?.GradientList is { } list)
            lines.Add($"Lista de gradientes: {list.RawValues.Length} valores · unidad {(list.Unit?.ToString() ?? "sin declarar")}" +
                (list.GradientTeslaPerMeter is { } gmax ? $" · G máx. {F(gmax, "G6")} T/m" : "") + (list.MappingValid ? "" : " · correspondencia de filas no verificada") +
                (list.SourcePath.Length > 0 ? "\n" + list.SourcePath : ""));
        else
            lines.Add("Sin lista de gradientes declarada.");
        if (group.Diagnostic.Length > 0) lines.Add(group.Diagnostic);
        lines.Add(AcquisitionStatus(group));
        return string.Join("\n", lines);
    }

    public string RampSummary => $"{AcquisitionGroups.Count} adquisiciones · {AcquisitionGroups.Count(group => group.IsRamp)} rampas";

    /// <summary>Without a single displayed group the calculate action first asks for one.</summary>
    public bool CanCalculateAcquisition => DisplayedAcquisition is not { } group || GroupAllowsAttenuation(group);

    /// <summary>Acquisition parameters of a group (acqus of its first spectrum that has them), else the workspace metadata.</summary>
    private JcampParameters ParametersFor(AcquisitionGroup? group)
    {
        var spectra = GroupSpectra(group);
        if (spectra.Select(s => s.Acquisition?.Parameters).FirstOrDefault(p => p is not null) is { } parameters)
            return JcampParameters.FromValues(parameters);
        return JcampParameters.FromValues(group is null ? IncludedAcquisitionMetadata() : AcquisitionGrouping.MetadataFor(spectra, AcquisitionMetadata));
    }

    /// <summary>
    /// A spectrum read from a Bruker processing folder by an earlier version, without acquisition
    /// provenance; its results cannot be tied to an acquisition and are recalculated.
    /// </summary>
    private static bool LegacyBruker(Spectrum spectrum) =>
        spectrum.Acquisition is null && spectrum.SourcePath.Replace('\\', '/').Contains("/pdata/", StringComparison.OrdinalIgnoreCase);

    private bool HasLegacyAcquisitionAssociation => Spectra.Any(row => LegacyBruker(row.Model));

    /// <summary>Identity of a spectrum that survives regrouping: its source path and name.</summary>
    private static string SpectrumIdentity(Spectrum spectrum) => spectrum.SourcePath + "|" + spectrum.Name;

    private void RebuildAcquisitionGroups()
    {
        AcquisitionGroups.Clear();
        foreach (var group in AcquisitionGrouping.Group(Spectra.Select(row => row.Model).ToArray(), AcquisitionMetadata))
            AcquisitionGroups.Add(group);
    }

    /// <summary>
    /// Regroups after spectra were reviewed (gradient edits or list declarations). A new group that
    /// replaces an affected old one inherits its ramp configuration, and stored results of the
    /// affected ramps are dropped.
    /// </summary>
    private void RegroupReviewedSpectra(AcquisitionGroup[] previous, Spectrum[] changed)
    {
        var names = changed.Select(spectrum => spectrum.Name).ToHashSet(StringComparer.Ordinal);
        var affected = previous.Where(group => group.SpectrumNames.Any(names.Contains)).ToArray();
        var selectedKey = SelectedAcquisitionGroup?.Key;
        RebuildAcquisitionGroups();
        foreach (var group in AcquisitionGroups.Where(group => !RampConfigurations.ContainsKey(group.Key)))
            if (affected.FirstOrDefault(old => old.SpectrumNames.Any(group.SpectrumNames.Contains)) is { } source
                && RampConfigurations.TryGetValue(source.Key, out var configuration))
                RampConfigurations[group.Key] = Clone(configuration);
        foreach (var row in Resonances)
            foreach (var old in affected)
                row.Model.Calculations.Remove(old.Key);
        var groups = CurrentAnalysisGroups();
        SelectedAcquisitionGroup = AcquisitionGroups.FirstOrDefault(group => group.Key == selectedKey) ?? (groups.Count == 1 ? groups[0] : null);
        NotifyAcquisitionPresentation();
        RefreshAnnotations();
    }

    private void NotifyAcquisitionPresentation()
    {
        foreach (var name in new[] { nameof(SelectedAcquisitionGroup), nameof(AcquisitionHint), nameof(CalculationActionText),
                     nameof(NeedsAcquisitionSelection), nameof(CanCalculateAcquisition), nameof(RampSummary), nameof(AttenuationInspectionRamp) })
            Notify(name);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Applies what the acquisition declares: δ from P30 (µs), Δ from D20 and the BPP gap from D16
    /// (s), the temperature TE, and the waveform, probe-profile and viscosity suggestions.
    /// </summary>
    private void ApplyAcquisitionParameterSuggestions(AcquisitionGroup group)
    {
        var parameters = ParametersFor(group);
        void Take(string text, double? value, Action<double> apply)
        {
            if (value is not { } number || !double.IsFinite(number) || number <= 0) return;
            apply(number);
            input.Remove(text);
        }
        Take(nameof(DeltaText), parameters.ArrayValue("P", 30) / 1000, value => Settings.DeltaMilliseconds = value);
        Take(nameof(BigDeltaText), parameters.ArrayValue("D", 20) * 1000, value => Settings.BigDeltaMilliseconds = value);
        Take(nameof(GapText), parameters.ArrayValue("D", 16) * 1000, value => Settings.BppGapMilliseconds = value);
        Take(nameof(TemperatureText), parameters.Scalar("TE"), value => Settings.TemperatureKelvin = value);
        ApplyScientificAcquisitionSuggestions(group, Settings, parameters);
        input.Remove(nameof(ViscosityText));
        input.Remove(nameof(TargetViscosityText));
        foreach (var name in new[] { nameof(DeltaText), nameof(BigDeltaText), nameof(GapText), nameof(TemperatureText), nameof(ViscosityText), nameof(TargetViscosityText), nameof(GradientText) })
            Notify(name);
    }

    /// <summary>
    /// Records the operator's declaration for a group's gradient list (unit, calibrated maximum and
    /// its evidence, and for an unclassified 2rr the axis confirmation), converts the list to
    /// percent, and regroups. The original values are kept.
    /// </summary>
    public void ReviewAcquisitionGradients(string groupKey, GradientListUnit? unit, double? gradientTeslaPerMeter, string evidence, bool confirmAxis)
    {
        var group = AcquisitionGroups.FirstOrDefault(g => g.Key == groupKey) ?? throw new ArgumentException("La adquisición ya no existe.");
        if (unit is GradientListUnit.GaussPerCentimeter or GradientListUnit.TeslaPerMeter && gradientTeslaPerMeter is not > 0)
            throw new ArgumentException("Las unidades físicas requieren el gradiente máximo calibrado en T/m.");
        if ((unit is not null || confirmAxis) && string.IsNullOrWhiteSpace(evidence))
            throw new ArgumentException("Indica la fuente de las unidades o de la correspondencia de filas.");
        using var edit = BeginScientificEdit("Revisión de lista y eje");
        var spectra = GroupSpectra(group).ToArray();
        foreach (var spectrum in spectra)
        {
            if (spectrum.Acquisition is not { } source) continue;
            if (source.GradientList is { } list && unit is not null)
            {
                double[]? percent = unit switch
                {
                    GradientListUnit.Percent or GradientListUnit.MaxPercent or GradientListUnit.PercentMilliTeslaPerMeter => list.RawValues,
                    GradientListUnit.Fraction or GradientListUnit.MaxFraction => list.RawValues.Select(v => v * 100).ToArray(),
                    GradientListUnit.GaussPerCentimeter => list.RawValues.Select(v => v / 100 / gradientTeslaPerMeter!.Value * 100).ToArray(),
                    GradientListUnit.TeslaPerMeter => list.RawValues.Select(v => v / gradientTeslaPerMeter!.Value * 100).ToArray(),
                    _ => null
                };
                source.GradientList = list with { Unit = unit, PercentValues = percent, GradientTeslaPerMeter = gradientTeslaPerMeter ?? list.GradientTeslaPerMeter };
                if (percent is not null && source.GradientListIndex is { } index && index >= 0 && index < percent.Length)
                    spectrum.GradientPercent = percent[index];
                source.AdditionalEvidence["GradientListReview"] = evidence.Trim();
            }
            if (confirmAxis && source.Classification == "unclassified-2rr" && source.CanConfirmDiffusionAxis)
            {
                source.IndirectAxisConfirmed = true;
                source.IndirectAxisEvidence = evidence.Trim();
            }
        }
        foreach (var row in Spectra.Where(row => spectra.Contains(row.Model))) row.Refresh();
        RegroupReviewedSpectra(AcquisitionGroups.ToArray(), spectra);
        UpdateSpectra();
        RefreshSelectedCalculation();
        MarkDirty();
        Status = "Revisión de la lista y del eje guardada con su fuente. Recalcula los resultados de esta adquisición.";
    }

    // ------ per-ramp configuration ------
    private void RememberRampConfiguration(string? key)
    {
        if (key is null) return;
        RampConfigurations[key] = new RampConfiguration { Settings = Clone(Settings), InputText = new(input), AppliedCatalog = Clone(AppliedCatalog) };
    }

    /// <summary>Restores a ramp's saved settings, inputs and catalog; false when none were saved.</summary>
    private bool RestoreRampConfiguration(string key)
    {
        if (!RampConfigurations.TryGetValue(key, out var configuration)) return false;
        Settings = Clone(configuration.Settings);
        input.Clear();
        foreach (var value in configuration.InputText) input[value.Key] = value.Value;
        AppliedCatalog = Clone(configuration.AppliedCatalog);
        foreach (var name in new[] { nameof(GammaText), nameof(DeltaText), nameof(BigDeltaText), nameof(GapText), nameof(GradientText), nameof(TemperatureText),
                     nameof(ViscosityText), nameof(TargetViscosityText), nameof(AspectPText), nameof(AspectQText), nameof(SolventRadiusText), nameof(Sequence), nameof(Shape),
                     nameof(UseReference), nameof(UseInternalStandard), nameof(ReferenceDiffusionText), nameof(ReferenceSlopeText), nameof(ReferenceSummary), nameof(AspectP), nameof(AspectQ) })
            Notify(name);
        return true;
    }

    // ------ scopes, points and stored results ------
    /// <summary>
    /// The ramp the trace's included points come from: the displayed scope for a project without
    /// groups, the one group holding them all, or null when they span several ramps or none.
    /// </summary>
    private TraceScope? ScopeForTrace(TraceState trace)
    {
        if (AcquisitionGroups.Count == 0)
            return DisplayedScopeKey() is { } key ? new TraceScope(key, AllScopeKey, "Serie de atenuación") : null;
        var names = trace.Points.Where(point => point.Included && point.Index >= 0 && point.Index < Spectra.Count)
            .Select(point => Spectra[point.Index].Name).ToHashSet(StringComparer.Ordinal);
        if (names.Count == 0)
            return DisplayedScopeKey() is { } displayed ? new TraceScope(displayed, "ramp", AcquisitionGroups.First(group => group.Key == displayed).Label) : null;
        var groups = AcquisitionGroups.Where(group => group.SpectrumNames.Any(names.Contains)).ToArray();
        return groups.Length == 1 && names.All(groups[0].SpectrumNames.Contains) ? new TraceScope(groups[0].Key, "ramp", groups[0].Label) : null;
    }

    /// <summary>The trace's points whose spectrum belongs to the scope (all points for "all" or an unknown scope).</summary>
    private IEnumerable<DataPoint> ScopePoints(TraceState trace, string? scope)
    {
        var group = scope is null ? null : AcquisitionGroups.FirstOrDefault(g => g.Key == scope);
        if (group is null) return trace.Points;
        var names = group.SpectrumNames.ToHashSet(StringComparer.Ordinal);
        return trace.Points.Where(point => point.Index >= 0 && point.Index < Spectra.Count && names.Contains(Spectra[point.Index].Name));
    }

    /// <summary>The stored result for the scope when it has no error and its inputs still match.</summary>
    private ResonanceCalculation? ValidCalculation(TraceState trace, string? scope)
    {
        if (scope is null || !trace.Calculations.TryGetValue(scope, out var calculation)) return null;
        if (calculation.Error.Length > 0 || calculation.Diffusion is null || calculation.Fit is null) return null;
        return calculation.InputSignature == CalculationSignature(trace, scope) ? calculation : null;
    }

    /// <summary>
    /// SHA-256 of what a result depends on: the acquisition, physics and correction settings, the
    /// shape and friction choices, and the points and sources of the scope (display filters such
    /// as the query text do not count).
    /// </summary>
    private string CalculationSignature(TraceState trace, string scope) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            Settings = new
            {
                Settings.Gamma, Settings.DeltaMilliseconds, Settings.BigDeltaMilliseconds, Settings.BppGapMilliseconds, Settings.GradientTeslaPerMeter,
                Settings.Sequence, Settings.Shape, Settings.TemperatureKelvin, Settings.ViscosityMilliPascalSeconds, Settings.AspectP, Settings.AspectQ,
                Settings.SolventRadiusAngstrom, Settings.UseReference, Settings.ReferenceDiffusion, Settings.ReferenceSlope,
                Settings.UseTemperatureCorrection, Settings.CorrectTemperatureViscosity, Settings.TargetTemperatureKelvin, Settings.TargetViscosityMilliPascalSeconds,
                Settings.UseInternalStandard, Settings.InternalStandardTraceId, Probe = Settings.AppliedProbeProfile?.ProfileSha256
            },
            Geometry = trace.ShapeRecommendation?.SelectedGeometryModel ?? selectedGeometryModel,
            Microfriction = selectedMicrofriction,
            trace.NormalizationIntensity,
            Points = ScopePoints(trace, scope).Select(point => new { point.Index, point.GradientPercent, point.BValueSi, point.Intensity, point.Included }).ToArray(),
            Sources = CalculationSourceContext(trace, scope),
            Reference = InternalReferenceSignature(scope)
        }, ScientificHelpEngine.SnapshotOptions)));

    private void StoreCalculation(TraceState trace, FitResult fit, DiffusionResult diffusion, HydrodynamicResult? hydro, AnalysisSettings settings)
    {
        var scope = ScopeForTrace(trace) ?? throw new ArgumentException("Incluye puntos de una sola rampa antes de guardar el resultado.");
        trace.Calculations[scope.Key] = new ResonanceCalculation
        {
            Fit = fit, Diffusion = diffusion, Hydro = hydro, CalculatedAtUtc = DateTimeOffset.UtcNow,
            EngineVersion = ApplicationVersion, ScopeKey = scope.Key,
            ScopeLabel = AcquisitionGroups.FirstOrDefault(group => group.Key == scope.Key)?.Label ?? "Serie de atenuación",
            InputSignature = CalculationSignature(trace, scope.Key), Settings = Clone(settings)
        };
    }

    private void StoreCalculationFailure(TraceState trace, string error)
    {
        if (ScopeForTrace(trace) is not { } scope) return;
        trace.Calculations[scope.Key] = new ResonanceCalculation
        {
            CalculatedAtUtc = DateTimeOffset.UtcNow, EngineVersion = ApplicationVersion, ScopeKey = scope.Key,
            ScopeLabel = AcquisitionGroups.FirstOrDefault(group => group.Key == scope.Key)?.Label ?? "Serie de atenuación",
            InputSignature = CalculationSignature(trace, scope.Key), Settings = Clone(Settings), Error = error
        };
    }

    /// <summary>Adds the resonance and ramp to a calculation error so the message says where to look.</summary>
    private string DescribeCalculationError(TraceState trace, string message)
    {
        var where = ScopeForTrace(trace) is { } scope
            ? AcquisitionGroups.FirstOrDefault(group => group.Key == scope.Key)?.Label ?? "serie de atenuación"
            : "puntos de rampas distintas";
        var included = trace.Points.Count(point => point.Included);
        return $"{trace.Name}{(trace.Ppm is { } ppm ? $" · {F(ppm, "F3")} ppm" : "")} · {where} · {included} puntos incluidos: {message}";
    }

    /// <summary>Loads the displayed scope's stored result of the selected resonance into the result fields.</summary>
    private void RefreshSelectedCalculation()
    {
        var trace = SelectedResonance?.Model;
        var calculation = trace is null ? null : ValidCalculation(trace, ScopeForTrace(trace)?.Key);
        Fit = calculation?.Fit;
        Diffusion = calculation?.Diffusion;
        Hydro = calculation?.Hydro;
        MicroSeries = Hydro is null ? [] : new[] { Hydro.Wirtz, Hydro.Chen }.Select((m, i) => new PlotSeries { Name = m.Model, X = [0.5, 1.5], Y = [m.ViscosityContribution, m.ShapeCorrection], Scatter = true, Color = i == 0 ? Color.FromRgb(79, 224, 208) : Color.FromRgb(238, 189, 115) }).ToArray();
        UpdateFitPlot();
        NotifyResults();
        RefreshAnnotations();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Labels each positioned resonance on the spectrum with its stored result for the displayed
    /// ramp: D, Rh, apparent mass, fit quality, shape and microfriction, probe profile, assigned
    /// peak and molecular zone, and a status when no current result exists.
    /// </summary>
    private void RefreshAnnotations()
    {
        var key = DisplayedScopeKey();
        var displayed = CurrentAnalysisGroups();
        SpectrumAnnotations = Resonances.Where(row => row.Model.Ppm is not null).Select((row, i) =>
        {
            var trace = row.Model;
            var result = key is null ? null : ValidCalculation(trace, key);
            var values = new List<string>();
            var geometryModel = trace.ShapeRecommendation?.SelectedGeometryModel ?? selectedGeometryModel;
            var status = displayed.Count == 1 && !GroupAllowsAttenuation(displayed[0]) ? AcquisitionStatus(displayed[0]) : null;
            if (result?.Diffusion is { } diffusion && result.Hydro is { } hydro && result.Fit is { } fit)
            {
                values.Add($"D = {F(diffusion.Diffusion * 1e9, "F4")} ×10⁻⁹ m²/s");
                values.Add($"Rh = {F(hydro.SphereRadiusAngstrom, "F3")} Å · Stokes–Einstein");
                if (trace.MolecularMass is { IsEstimateAvailable: true } mass && mass.EffectiveDiffusion == diffusion.Diffusion)
                    values.Add($"M aparente = {F(mass.MassDa!.Value, "G5")} Da");
                values.Add($"R² = {F(fit.RSquared, "F5")} · {fit.Count} puntos incluidos");
                if (geometryModel == "Cilindro")
                    values.Add($"Cilindro · P = {F(result.Settings.AspectP, "G6")} · radio equivalente {F(hydro.CylinderRadiusAngstrom, "F3")} Å");
                else if (geometryModel == "Elipsoide")
                    values.Add($"Elipsoide · Q = {F(result.Settings.AspectQ, "G6")} · radio equivalente {F(hydro.EllipsoidRadiusAngstrom, "F3")} Å");
                else values.Add("Forma: esfera");
                if (selectedMicrofriction != "Sin corrección")
                {
                    var correction = selectedMicrofriction == "Wirtz" ? hydro.Wirtz : hydro.Chen;
                    values.Add(correction.Converged
                        ? $"Microfricción · {selectedMicrofriction} · radio corregido {F(correction.RadiusAngstrom, "F3")} Å"
                        : correction.Diagnostic);
                }
            }
            else if (result?.Diffusion is { } partial && result.Fit is { } partialFit)
            {
                values.Add($"D = {F(partial.Diffusion * 1e9, "F4")} ×10⁻⁹ m²/s");
                values.Add($"R² = {F(partialFit.RSquared, "F5")} · {partialFit.Count} puntos incluidos");
                values.Add("Rh, forma y masa pendientes: falta viscosidad documentada. No se adopta la del agua.");
            }
            if (result?.Diffusion is not null && result.Settings.AppliedProbeProfile is { } probe)
                values.Add($"Sonda: {probe.Profile.Name} · r{probe.Profile.Revision}");
            var peak = AnnotationPeakLabel(trace);
            if (peak.Length > 0) values.Insert(Math.Min(2, values.Count), peak);
            var zone = AnnotationZoneLabel(trace);
            if (zone.Length > 0) values.Add(zone);
            var tracking = MonitorPoint(trace)?.Tracking;
            var error = key is not null && trace.Calculations.TryGetValue(key, out var stored) ? stored.Error : "";
            return new PlotAnnotation
            {
                Id = trace.Id,
                X = trace.Ppm!.Value,
                MonitorX = tracking?.Ppm,
                MonitorY = tracking?.Intensity,
                MonitorSpectrumName = tracking?.SpectrumName ?? "",
                Title = $"{trace.Name} · {F(trace.Ppm!.Value, "F3")} ppm",
                Color = AnnotationColors[i % AnnotationColors.Length],
                HasResult = result?.Diffusion is not null,
                Lines = values,
                Status = status ?? (error.Length > 0 ? error
                    : key is null ? "Elige una rampa antes de calcular."
                    : ScopeForTrace(trace) is null ? "Incluye puntos de rampas distintas. Revisa la selección de esta resonancia."
                    : result?.Diffusion is null ? "Pendiente de cálculo para esta selección."
                    : result.Hydro is null ? "D calculado · Rh pendiente de viscosidad."
                    : "Estimaciones según los parámetros indicados.")
            };
        }).ToArray();
        Notify(nameof(SpectrumAnnotations));
    }

    // ------ noise-tail exclusions ------
    /// <summary>A point is excluded automatically by an active noise-tail or reference selection the user did not override.</summary>
    private static bool IsAutomaticallyExcluded(TraceState trace, int index) =>
        trace.NoiseTailSelections.Values.Any(tail => !tail.SuppressedByUser && tail.ExcludedIndices.Contains(index) && !tail.ManualKeepIndices.Contains(index))
        || ReferenceAutomaticallyExcluded(trace, index);

    /// <summary>
    /// Detects a low noisy plateau at the end of the trace's attenuation in its ramp and excludes it
    /// (never the points the user kept). A selection the user dismissed is left as it is.
    /// </summary>
    private void PrepareNoiseSelection(TraceState trace, bool saveProject)
    {
        if (ScopeForTrace(trace) is not { } scope) return;
        trace.NoiseTailSelections.TryGetValue(scope.Key, out var existing);
        if (existing is { SuppressedByUser: true }) return;
        var points = ScopePoints(trace, scope.Key).OrderBy(point => point.Index).ToArray();
        var candidates = points.Where(point => point.Included || (existing?.ExcludedIndices.Contains(point.Index) ?? false))
            .Select(point => new DataPoint { Index = point.Index, GradientPercent = point.GradientPercent, BValueSi = point.BValueSi, BReviewFingerprint = point.BReviewFingerprint, Intensity = point.Intensity, Included = true, Tracking = point.Tracking })
            .ToArray();
        var detection = AttenuationTailDetector.Detect(candidates, trace.NormalizationIntensity);
        var selection = existing ?? new NoiseTailSelection();
        var before = selection.ExcludedIndices.Order().ToArray();
        selection.Detection = detection;
        selection.ExcludedIndices = detection.CandidateRawIndices.Where(index => !selection.ManualKeepIndices.Contains(index)).ToHashSet();
        selection.NoiseEvidence = detection.Reason;
        selection.ReviewedAtUtc = DateTimeOffset.UtcNow;
        trace.NoiseTailSelections[scope.Key] = selection;
        // Spectrum inclusion counts only when the points address the spectra one to one (not for CSV series).
        bool mapped = trace.Points.Count == Spectra.Count;
        foreach (var point in points)
            point.Included = (!mapped || point.Index >= 0 && point.Index < Spectra.Count && Spectra[point.Index].Included)
                && !(trace.UserExcludedIndices?.Contains(point.Index) ?? false) && !IsAutomaticallyExcluded(trace, point.Index);
        foreach (var row in Points) row.RefreshInclusion();
        if (!before.SequenceEqual(selection.ExcludedIndices.Order()))
        {
            trace.Calculations.Remove(scope.Key);
            if (saveProject) MarkDirty();
        }
    }

    /// <summary>A point the user re-includes is kept out of later automatic tail exclusions; excluding it again drops that keep.</summary>
    private static void TrackNoiseOverride(TraceState trace, DataPoint point)
    {
        foreach (var tail in trace.NoiseTailSelections.Values)
        {
            if (point.Included)
            {
                if (tail.ExcludedIndices.Remove(point.Index)) tail.ManualKeepIndices.Add(point.Index);
            }
            else tail.ManualKeepIndices.Remove(point.Index);
        }
    }

    // ------ settings checks ------
    /// <summary>Spectra converted from a gradient list must agree with the maximum gradient used now.</summary>
    private void ValidateGradientConversionScale()
    {
        foreach (var spectrum in AnalysisSpectra())
            if (AcquisitionGrouping.ImportedGradientScale(spectrum) is { } imported
                && Math.Abs(imported - Settings.GradientTeslaPerMeter) > 1e-10 * Math.Max(1, Math.Abs(imported)))
                throw new ArgumentException($"El espectro {spectrum.Name} se convirtió con G máximo = {F(imported, "G12")} T/m y la rampa usa {F(Settings.GradientTeslaPerMeter, "G12")} T/m. Revisa la lista de gradientes antes de calcular.");
    }

    /// <summary>Reads the assistance inputs: the target viscosity (blank means pending, 0).</summary>
    private void ParseAssistanceSettings() =>
        Settings.TargetViscosityMilliPascalSeconds = string.IsNullOrWhiteSpace(TargetViscosityText) ? 0 : Number(TargetViscosityText, "viscosidad de destino");

    // ------ initialisation and assistance ------
    /// <summary>Removing or adding resonances redraws their labels on the spectrum.</summary>
    private void InitializeGraphCommands() =>
        Resonances.CollectionChanged += (_, _) => RefreshAnnotations();

    private void InitializeAcquisitionReview()
    {
        ReviewAcquisitionCommand = new RelayCommand(() => Guard(() =>
        {
            var group = SelectedAcquisitionGroup ?? DisplayedAcquisition ?? throw new ArgumentException("Elige una adquisición para revisar su lista y eje.");
            ShowAcquisitionReview?.Invoke(group);
        }), () => !Busy && (SelectedAcquisitionGroup ?? DisplayedAcquisition) is not null);
        AcquisitionGroups.CollectionChanged += (_, _) => NotifyAcquisitionPresentation();
    }

    private void InitializeAnalysisAssistance()
    {
        InitializeShapeAssistance();
        InitializeInternalStandardSelection();
    }

    /// <summary>Recomputes the suggestions that depend on the displayed ramp and the current results.</summary>
    private void RefreshAssistance()
    {
        RefreshCalibrationPresentation();
        RefreshPeakSuggestions();
        RefreshInternalStandardSelection();
        RefreshReferenceAutomation();
        RefreshAnnotations();
    }

    // ------ helpers ------
    /// <summary>Deep copy through JSON (NaN and infinities allowed); only serialized members survive.</summary>
    private static T Clone<T>(T value) => ScientificHelpEngine.Snapshot(value);

    /// <summary>True when every word of the query occurs in the text (case ignored); a blank query matches everything.</summary>
    private static bool TextMatches(string? text, string? query) =>
        string.IsNullOrWhiteSpace(query)
        || query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(word => (text ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));

    private static string ProtocolLabel(string protocolId) => DiffusionProtocolRegistry.Label(protocolId, PelbeTor.Core.UiText.Language);
}
