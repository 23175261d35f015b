/*
 * Handles the molecular side of the workspace: saving review evidence for a resonance and scope,
 * applying a reviewed molecular shape, and matching the monitored chemical shift against the
 * loaded zone catalog. Shape and zone work share the selected resonance's TraceState, writing
 * ShapeRecommendation, Calculations and MolecularAssignment on it. RefreshMolecularZones caches
 * its results under two keys, molecularContextKey and molecularAnalysisKey. LabelMolecularFamily
 * calls it first, so the chosen family is checked against the current analysis. The commands are
 * created only by the Initialize methods, so those must run before the view binds to them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.IO;
using PelbeTor.Core.Storage;
using PelbeTor.Desktop.Controls;
using PelbeTor.Desktop.Infrastructure;
using Microsoft.Win32;

namespace PelbeTor.Desktop;

public sealed partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Used to format observed ppm values into the analysis cache key, so the key does not depend
    /// on the current UI culture.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Runs every check before the edit scope opens, so a rejected call changes nothing: the
    /// resonance still exists, the scope is non-empty and still displayed, a stated multiplicity
    /// has a method and evidence, and each contribution is fully documented. Only then does it
    /// store the budget and multiplicity under the scope key, replacing any earlier entry for that
    /// scope.
    /// </summary>
    public void SaveScientificReviewEvidence(
    string traceId, string scope, OutputUncertaintyBudget budget,
    ObservedMultiplicityEvidence multiplicity)
    {
        TraceState? trace = Resonances.FirstOrDefault(row => row.Model.Id == traceId)?.Model
            ?? throw new ArgumentException("La resonancia ya no existe.");
        if (scope.Length == 0)
            throw new ArgumentException("La selección cambió. Abre de nuevo la revisión.");
        // Rejects saving when the selection or the displayed scope has moved since the review was
        // opened, so evidence cannot land on a resonance or ramp other than the one shown.
        if (SelectedResonance?.Model.Id != traceId || DisplayedScopeKey() != scope)
            throw new ArgumentException("La selección cambió. Abre de nuevo la revisión.");
        if (!string.IsNullOrWhiteSpace(multiplicity.Multiplicity) &&
            (string.IsNullOrWhiteSpace(multiplicity.Method) ||
             string.IsNullOrWhiteSpace(multiplicity.Evidence)))
            throw new ArgumentException("La multiplicidad observada requiere método y evidencia de la medición; no se deduce del máximo ni del catálogo.");
        foreach (OutputUncertaintyContribution contribution in budget.Contributions)
            if (contribution.Output is not ("D" or "Rh" or "Mass") ||
                !ResultDiagnostics.AllowedSources.Contains(contribution.Source) ||
                !double.IsFinite(contribution.StandardUncertainty) || contribution.StandardUncertainty < 0 ||
                string.IsNullOrWhiteSpace(contribution.Method) || string.IsNullOrWhiteSpace(contribution.Evidence))
                throw new ArgumentException("Documenta cada u estándar en unidades de salida con fuente, método y evidencia.");
        // Duplicates are keyed on the pair (Output, Source). For example, two ("D", X) rows fail,
        // while ("D", X) and ("Rh", X) pass.
        if (budget.Contributions.GroupBy(c => (c.Output, c.Source)).Any(g => g.Count() > 1))
            throw new ArgumentException("Evita fuentes repetidas para una misma magnitud.");
        using IDisposable edit = BeginScientificEdit("Editar evidencias de revisión científica");
        // Stamps the signature of the calculation currently stored for this scope, which may be
        // absent, onto the caller's budget before it is stored. The saved evidence therefore
        // records which result it reviewed.
        budget.ResultInputSignature = ReviewResultSignature(
            trace.Calculations.GetValueOrDefault(scope));
        trace.ReviewEvidence.Budgets[scope] = Clone(budget);
        trace.ReviewEvidence.MultiplicityByScope[scope] = Clone(multiplicity);
        MarkDirty();
        Status = "Evidencias de revisión guardadas para la resonancia y rampa. Guarda el proyecto para conservarlas en disco.";
    }
    public ICommand SuggestShapeCommand { get; private set; } = null!;

    /// <summary>
    /// Set by the view. A null result, or an unset delegate, leaves the resonance unchanged.
    /// </summary>
    public Func<TraceState, ShapeRecommendation?>? ChooseMolecularShape { get; set; }

    /// <summary>
    /// When the recommendation has no suggested Q, the summary shows Q=1.
    /// </summary>
    public string ShapeEvidenceSummary =>
        SelectedResonance?.Model.ShapeRecommendation is not { } recommendation
            ? "La forma requiere estructura o semiejes estimados; D, Rh y la cola de ruido no determinan por sí solos una forma única."
            : $"Esta resonancia: {recommendation.Classification}; Q={F(recommendation.SuggestedAspectQ ?? 1, "G6")}. " +
              $"Fuente: {recommendation.Evidence.Source}. {recommendation.Diagnostic}";

    /// <summary>
    /// The null-forgiving access below relies on the CanExecute predicate, which requires a
    /// selected resonance.
    /// </summary>
    void InitializeShapeAssistance() => SuggestShapeCommand = new RelayCommand(() => Guard(() =>
    {
        TraceState trace = SelectedResonance!.Model;
        ShapeRecommendation? recommendation = ChooseMolecularShape?.Invoke(trace);
        if (recommendation != null) ApplyMolecularShape(recommendation);
    }), () => !Busy && SelectedResonance != null);
/// <summary>
/// Evaluates the evidence before looking at the selection, so invalid evidence reports the
/// advisor's diagnostic even when nothing is selected.
/// </summary>
public void ApplyMolecularShape(ShapeRecommendation recommendation)
    {
        ArgumentNullException.ThrowIfNull(recommendation);
        // The supplied evidence, not the serialized recommendation flags, is authoritative.
        ShapeRecommendation reviewed = MolecularShapeAdvisor.Evaluate(recommendation.Evidence);
        if (!reviewed.CanApply || reviewed.SuggestedAspectQ is null)
            throw new ArgumentException(reviewed.Diagnostic);
        TraceState trace = SelectedResonance?.Model ?? throw new ArgumentException("Selecciona una molécula o resonancia para asignar la forma.");
        reviewed.ReviewedAtUtc = DateTimeOffset.UtcNow;
        trace.ShapeRecommendation = reviewed;
        // Only this peak's previously computed size becomes stale; other peaks and ramps stay coherent.
        trace.Calculations.Clear();
        ClearActiveCalculation();
        RefreshSelectedCalculation();
        // These properties derive from the trace's recommendation and do not announce themselves.
        Notify(nameof(AspectQ)); Notify(nameof(AspectQText)); Notify(nameof(SelectedGeometryModel)); Notify(nameof(ShapeEvidenceSummary));
        MarkDirty();
        Status = "Modelo aproximado asignado a esta resonancia con evidencia guardada. Recalcula para actualizar sus dimensiones.";
    }
        /// <summary>
        /// Works on a clone, so the global Settings never change. For example, with global Q 1 and
        /// an applicable recommendation of Q 2.5, this trace is computed with 2.5 and all other
        /// traces keep 1.
        /// </summary>
        private PelbeTor.Core.AnalysisSettings ShapeSettings(TraceState trace)
    {
        AnalysisSettings settings = Clone(Settings);
        if (trace.ShapeRecommendation is { CanApply: true, SuggestedAspectQ: { } aspectQ })
            settings.AspectQ = aspectQ;
        return settings;
    }
    /// <summary>
    /// Returns null when nothing has been loaded and (null, null) when no acquisition is displayed.
    /// The solvent is reported only when the group's spectra yield exactly one distinct value,
    /// compared case-insensitively. For example, "CDCl3" and "cdcl3" count as one solvent.
    /// </summary>
    internal StructurePredictionContext? StructurePredictionConditions()
    {
        if (Spectra.Count == 0 && Points.Count == 0) return null;
        AcquisitionGroup? acquisition = DisplayedAcquisition;
        if (acquisition is null)
            return new StructurePredictionContext(null, null);
        string?[] solvents = GroupSpectra(acquisition)
            .Select(spectrum => spectrum.Acquisition is { } source
                ? JcampParameters.FromValues(source.Parameters).Text("SOLVENT")
                : null)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The second context value is the temperature out-value, set only when
        // TryAcquiredViscosityTemperature succeeds.
        double? viscosity = TryAcquiredViscosityTemperature(acquisition, out double temp, out _) ? temp : null;
        return new StructurePredictionContext(solvents.Length == 1 ? solvents[0] : null, viscosity);
    }
        #region Asistente guiado / esquema del informe

    public bool GuidedMode { get => guidedMode; set => Set(ref guidedMode, value); }
        /// <summary>
        /// The first matching condition picks the step. With spectra loaded but no resonances, step
        /// 2 is shown; once resonances exist, step 3 shows until Diffusion is set.
        /// </summary>
        public string WorkflowSummary => Spectra.Count == 0 && Resonances.Count == 0
        ? "1 · Importa tus datos"
          : Resonances.Count == 0 ? "2 · Selecciona los máximos que vas a seguir"
          : Diffusion == null ? "3 · Revisa adquisición, sonda y condiciones antes de calcular"
          : "4 · Revisa residuos, compara rampas y conserva tu proyecto";

    /// <summary>
    /// WorkflowSummary has no backing field, so it is re-announced whenever one of these four
    /// properties changes.
    /// </summary>
    void InitializeWorkflow()
        => PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Status) or nameof(DiffusionText) or nameof(SelectionText) or nameof(SourceSummary)) Notify(nameof(WorkflowSummary)); };

    #endregion

    public MolecularZoneAnalysis? MolecularAnalysis { get; private set; }

    public Func<MolecularZoneAnalysis, string?>? ShowMolecularZonesDialog { get; set; }

    public ICommand IdentifyMolecularZonesCommand { get; private set; } = null!;

    public ICommand ClearMolecularFamilyCommand { get; private set; } = null!;

    /// <summary>
    /// MarkDirty runs only when Set reports an actual change, so assigning the same value does not
    /// dirty the project.
    /// </summary>
    public bool ShowMolecularZones
    {
        get => showMolecularZones;
        set
        {
            if (Set(ref showMolecularZones, value)) MarkDirty();
        }
    }

    /// <summary>
    /// An analysis with zones lists each zone label once. An analysis without zones falls back to
    /// its own summary text.
    /// </summary>
    public string MolecularZoneSummary => MolecularAnalysis is not { } analysis
        ? "Selecciona una señal para consultar su entorno químico."
        : analysis.Zones.Count <= 0
            ? analysis.Summary
            : string.Join(" · ", analysis.Zones.Select(match => match.Zone.Label).Distinct());

    /// <summary>
    /// With no assignment, shows at most the first three candidate families. With an assignment,
    /// flags "revisar contexto guardado" when the stored nucleus differs from the declared one, or
    /// when a non-empty stored solvent differs. For example, a family stored for CDCl3 while DMSO
    /// is declared gets the flag, but a stored empty solvent only compares the nucleus.
    /// </summary>
    public string MolecularFamilySummary
    {
        get
        {
            MolecularFamilyAssignment? assignment = SelectedResonance?.Model.MolecularAssignment;
            return assignment is null
                ? MolecularAnalysis?.Families.Count > 0
                    ? "Tipos candidatos: " + string.Join(" · ", MolecularAnalysis.Families.Take(3).Select(match => match.Family.Label))
                    : "Sin familia candidata en este contexto."
                : assignment.FamilyLabel + " · " + assignment.Status +
                  (assignment.Nucleus == DeclaredPeakNucleus &&
                   (assignment.Solvent.Length == 0 || assignment.Solvent == DeclaredPeakSolvent)
                      ? ""
                      : " · revisar contexto guardado");
        }
    }

    /// <summary>
    /// The saved assignment's guidance takes precedence over the live analysis, and fixed text
    /// covers neither being available.
    /// </summary>
    public string MolecularShapeGuidance =>
        SelectedResonance?.Model.MolecularAssignment?.ShapeGuidance ??
        MolecularAnalysis?.ShapeGuidance ??
        "La forma se propone con semiejes o coordenadas moleculares.";

    public string MolecularCatalogSummary =>
        $"{MolecularZoneLibrary.Zones.Count} zonas · {MolecularZoneLibrary.Families.Count} familias · {MolecularZoneLibrary.Sources.Count} fuentes";

    /// <summary>
    /// Skips resonances without a finite ppm. For the others, the tracked position in the
    /// monitoring spectrum is preferred over the stored ppm.
    /// </summary>
    public IReadOnlyList<double> MolecularObservedPositions => Resonances
        .Where(row => row.Model.Ppm is { } ppm && double.IsFinite(ppm))
        .Select(row => MonitorPoint(row.Model, MonitoringSpectrum)?.Tracking?.Ppm ?? row.Model.Ppm!.Value)
        .ToArray();

    /// <summary>
    /// A catalog load failure is reported through Status only and does not stop command creation.
    /// </summary>
    void InitializeMolecularZones()
    {
        try
        {
            MolecularZoneLibrary = MolecularZoneCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Data", "MolecularZones"));
        }
        catch (Exception ex)
        {
            Status = "No se pudo cargar el catálogo molecular: " + ex.Message;
        }

        // Refreshes before showing the dialog, so the dialog sees the analysis for the current
        // selection. A null family id from the dialog labels nothing.
        IdentifyMolecularZonesCommand = new RelayCommand(() => Guard(() =>
        {
            RefreshMolecularZones();
            MolecularZoneAnalysis? analysis = MolecularAnalysis;
            if (analysis is not null &&
                ShowMolecularZonesDialog?.Invoke(analysis) is { } familyId)
                LabelMolecularFamily(familyId);
        }), () => !Busy && SelectedResonance?.Model.Ppm != null && MolecularZoneLibrary.Zones.Count > 0);
        ClearMolecularFamilyCommand = new RelayCommand(() => Guard(() => LabelMolecularFamily(null)),
            () => !Busy && SelectedResonance?.Model.MolecularAssignment != null);
        // MolecularZones follows the toggle, which LoadState sets too, so it is re-announced whenever
        // ShowMolecularZones changes.
        PropertyChanged += (_, e) => { if (e.PropertyName is nameof(ShowMolecularZones)) Notify(nameof(MolecularZones)); };
    }

    /// <summary>
    /// Keeps two cache levels. Plot bands are rebuilt only when the nucleus|solvent context
    /// changes, and the analysis is recomputed when the selection, monitored ppm, context or any
    /// observed position changes. For example, selecting another peak recomputes the analysis but
    /// keeps the bands.
    /// </summary>
    void RefreshMolecularZones()
    {
        string nucleus = DeclaredPeakNucleus;
        string solvent = DeclaredPeakSolvent;
        string context = nucleus + "|" + solvent;
        if (molecularContextKey != context)
        {
            molecularContextKey = context;
            // Each band is widened by the search padding on both sides. For example, a 7.0–7.5 ppm
            // zone with padding 0.1 is drawn from 6.9 to 7.6.
            MolecularZones = MolecularZoneMatching.Bands(MolecularZoneLibrary, nucleus, solvent)
                .Select(zone =>
                {
                    MolecularZoneSource source = MolecularZoneLibrary.Sources[zone.SourceId];
                    string padding = zone.SearchPaddingPpm > 0
                        ? " · margen operativo ±" + F(zone.SearchPaddingPpm, "G4") + " ppm"
                        : "";
                    return new PlotMolecularZone
                    {
                        Id = zone.Id,
                        MinX = zone.MinPpm - zone.SearchPaddingPpm,
                        MaxX = zone.MaxPpm + zone.SearchPaddingPpm,
                        Label = zone.Label,
                        Color = (Color)ColorConverter.ConvertFromString(zone.Color)!,
                        Info = $"{zone.Label}\n" +
                            $"Intervalo documental: {F(zone.MinPpm, "G5")}–{F(zone.MaxPpm, "G5")} ppm{padding}" +
                            $"\n{zone.Evidence}\nComprobar: {zone.Checks}\n" +
                            $"{source.Title} · {source.Locator}\n{source.Url}\nZonas orientativas; los entornos pueden solaparse."
                    };
                }).ToArray();
            Notify(nameof(MolecularZones));
        }

        IReadOnlyList<double> observed = MolecularObservedPositions;
        // All observed positions go into the key because Find receives them. Moving any tracked
        // peak therefore forces a new analysis, not only moving the selected one.
        string analysisKey = string.Concat(
            $"{SelectedResonance?.Model.Id}|{MonitoredPpm:R}|{context}|",
            string.Join(",", observed.Select(ppm => ppm.ToString("R", Invariant))));
        if (molecularAnalysisKey != analysisKey)
        {
            molecularAnalysisKey = analysisKey;
            // A selection without ppm yields no analysis. The key is still stored, so the null
            // result is cached too.
            MolecularAnalysis = SelectedResonance?.Model.Ppm != null
                ? MolecularZoneMatching.Find(MolecularZoneLibrary, MonitoredPpm, nucleus, solvent,
                    observed, PeakLibrary, false)
                : null;
            Notify(nameof(MolecularAnalysis));
        }
        // These summaries are announced on every call, even when neither key changed, because they
        // also read the selected trace's assignment. LabelMolecularFamily changes that assignment
        // without touching either key.
        foreach (string property in new[]
        {
            nameof(MolecularZoneSummary), nameof(MolecularFamilySummary), nameof(MolecularShapeGuidance),
            nameof(MolecularCatalogSummary)
        })
            Notify(property);
        // Command predicates depend on the selection, the assignment and the library, so
        // CanExecute is re-queried.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Passing null removes the label. Any other id must be among the current analysis's candidate
    /// families, otherwise the call throws without changing the trace.
    /// </summary>
    public void LabelMolecularFamily(string? familyId)
    {
        TraceState trace = SelectedResonance?.Model ?? throw new InvalidOperationException("Selecciona una resonancia.");
        RefreshMolecularZones();
        if (familyId is null)
            trace.MolecularAssignment = null;
        else
        {
            MolecularZoneAnalysis context = MolecularAnalysis ??
                throw new ArgumentException("No hay contexto molecular para esta señal.");
            MolecularFamilyMatch match = context.Families.FirstOrDefault(family => family.Family.Id == familyId) ??
                throw new ArgumentException("La familia no coincide con las zonas o referencias del punto monitorizado.");
            MolecularFamily family = match.Family;
            // The family's own sources come first, followed by those of its supporting zones.
            // Duplicates are dropped by exact comparison, so ["a","b"] plus zone sources ["b","c"]
            // gives ["a","b","c"].
            string[] sourceIds = family.SourceIds.Concat(match.SupportingZones.Select(zone => zone.Source.Id))
                .Distinct(StringComparer.Ordinal).ToArray();
            trace.MolecularAssignment = new MolecularFamilyAssignment
            {
                FamilyId = family.Id,
                FamilyLabel = family.Label,
                Nucleus = context.Nucleus,
                Solvent = context.Solvent,
                ObservedPpm = context.Ppm,
                Interpretation = family.Interpretation,
                ShapeGuidance = family.ShapeGuidance,
                ZoneIds = match.SupportingZones.Select(zone => zone.Zone.Id).ToArray(),
                SourceIds = sourceIds,
                SourceEvidence = string.Join("\n", sourceIds.Select(id => MolecularZoneLibrary.Sources.TryGetValue(id, out MolecularZoneSource? source) ? $"{source.Title}; {source.Locator}; {source.Conditions}; {source.Url}; {source.LocalPath}; {source.Sha256}" : id)) + "\n" + match.Summary + "\n" +
                    string.Join("\n", match.SupportingReferences.Select(match =>
                        $"{match.Region.TitleEs}; {match.Region.Id}; {match.Source.Title}; {match.Source.Doi}; {match.Source.Url}; {match.Region.SourceLocator}")),
                CatalogSha256 = MolecularZoneLibrary.CatalogSha256,
                AssignedAtUtc = DateTimeOffset.UtcNow
            };
        }
        // The row label, plot annotations and hint all show the family, so each is refreshed after
        // the assignment changes.
        SelectedResonance!.RefreshLabel();
        RefreshAnnotations();
        Notify(nameof(ResonanceHint));
        MarkDirty();
        Status = familyId is null
            ? "Etiqueta de familia retirada."
            : "Familia candidata etiquetada con sus fuentes. Consulta las señales compañeras y propone la forma con sus datos geométricos.";
    }

    /// <summary>
    /// An assigned family takes precedence. Otherwise the ppm is the tracked position, then the
    /// stored ppm, and a non-finite value yields an empty label. At most two zones whose padded
    /// range contains the ppm are listed. For example, 7.55 ppm matches a 7.0–7.5 ppm zone with
    /// padding 0.1.
    /// </summary>
    string AnnotationZoneLabel(TraceState trace)
    {
        MolecularFamilyAssignment? assigned = trace.MolecularAssignment;
        if (assigned != null) return assigned.FamilyLabel + " · candidata";
        double ppm = MonitorPoint(trace, null)?.Tracking?.Ppm ?? trace.Ppm ?? double.NaN;
        return double.IsFinite(ppm)
            ? string.Join(" · ", MolecularZoneMatching.Bands(MolecularZoneLibrary, DeclaredPeakNucleus, DeclaredPeakSolvent)
                .Where(zone => ppm >= zone.MinPpm - zone.SearchPaddingPpm && ppm <= zone.MaxPpm + zone.SearchPaddingPpm)
                .Take(2).Select(zone => zone.Label))
            : "";
    }

sealed partial record InspectionRequest(
            string Key, int Generation, string TraceId, string? ScopeKey,
            string Signature, double PlotScale, double Normalization, string? AxisEvidence,
            OverlapAnalysisInput Input);
/// <summary>
/// The defaults give automatic inspection with curves shown, up to three components and empty noise
/// text.
/// </summary>
sealed class AttenuationInspectionOptions
        {
            public bool Automatic { get; set; } = true;
            public bool ShowCurves { get; set; } = true;
            public int MaximumComponents { get; set; } = 3;
            public string NoiseText { get; set; } = "";
        }
}
