using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Windows.Input;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;
using PelbeTor.Core.Storage;
using PelbeTor.DesktopUi;

namespace PelbeTor.Desktop;

public sealed class NoiseTailSelection
{
    /// <summary>
    /// Records that the user dismissed the tail detection, kept separately from Detection so the
    /// detection result itself is not lost.
    /// </summary>
    public bool SuppressedByUser { get; set; }
    public AttenuationTailResult? Detection { get; set; }
    /// <summary>
    /// Indices refer to positions in the trace's point list. They are stored as sets, so a
    /// duplicate exclusion or keep is absorbed.
    /// </summary>
    public HashSet<int> ExcludedIndices { get; set; } = new();
    public HashSet<int> ManualKeepIndices { get; set; } = new();
    public string NoiseEvidence { get; set; } = "";
    public DateTimeOffset ReviewedAtUtc { get; set; }
}
public sealed class InternalStandardChoice
{
    /// <summary>
    /// The correction is active by default as soon as a standard is chosen.
    /// </summary>
    public bool ActivateCorrection { get; set; } = true;
    public string AcquisitionId { get; set; } = "";
    public string DefinitionId { get; set; } = "";
    public string TraceId { get; set; } = "";
    public double? Ppm { get; set; }
    public double? TrackingMaximumDistancePpm { get; set; }
    public double? RadiusAngstrom { get; set; }
    public double? ExpectedDiffusion { get; set; }
    /// <summary>
    /// IdentityConfirmed and ConfirmedIdentityText record the scientist's confirmation separately
    /// from the catalog-derived Ppm and diffusion values.
    /// </summary>
    public bool IdentityConfirmed { get; set; }
    public string ConfirmedIdentityText { get; set; } = "";
    public string CalibrationSource { get; set; } = "";
}
public sealed class AttenuationComponentRow
{
    public string Component { get; init; } = "";
    public string Slope { get; init; } = "";
    public string Fraction { get; init; } = "";
    public string FractionError { get; init; } = "";
    public string Diffusion { get; init; } = "";
    public string RateError { get; init; } = "";
}
public sealed class AttenuationResonanceRow
{
    public string TraceId { get; init; } = "";
    public string Resonance { get; init; } = "";
    public string Proposal { get; init; } = "";
    public string State { get; init; } = "";
    public string Fractions { get; init; } = "";
    public string Curvature { get; init; } = "";
    public string Selection { get; init; } = "";
}
public sealed class AttenuationInspectionSnapshot
{
    public string TraceId { get; init; } = "";
    public string ScopeKey { get; init; } = "";
    /// <summary>
    /// Together with ScopeKey, this ties the snapshot to the exact inputs it was built from, so a
    /// snapshot with a different signature describes other data.
    /// </summary>
    public string InputSignature { get; init; } = "";
    public double NormalizationIntensity { get; init; }
    /// <summary>
    /// A default of 1 means plotted and analysed intensities coincide when no scale is supplied. A
    /// zero here would collapse any conversion that multiplies by it.
    /// </summary>
    public double PlotToAnalysisScale { get; init; } = 1;
    public string AxisEvidence { get; init; } = "";
    public IReadOnlyList<OverlapObservation> Observations { get; init; } = Array.Empty<OverlapObservation>();
    public OverlapAnalysisResult Result { get; init; } = new();
}
public sealed class TraceState
{
    /// <summary>
    /// A fresh 32-character hex id with no hyphens is created for every new trace. Dictionary keys
    /// and review rows refer to traces by this id rather than by list position.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<DataPoint> Points { get; set; } = new();
    public double? Ppm { get; set; }
    public double? NormalizationIntensity { get; set; }
    public HashSet<int>? UserExcludedIndices { get; set; }
    public Dictionary<string, ResonanceCalculation> Calculations { get; set; } = new();
    public Dictionary<string, NoiseTailSelection> NoiseTailSelections { get; set; } = new();
    public Dictionary<string, InternalReferenceAutoSelection> InternalReferenceAutoSelections { get; set; } = new();
    /// <summary>
    /// This default matches PeakTrackingRevision.HalfWindowSamples, so a revision created with
    /// defaults records the same window as a new trace.
    /// </summary>
    public int TrackingHalfWindowSamples { get; set; } = 26;
    public double? TrackingMaximumDistancePpm { get; set; }
    /// <summary>
    /// Each revision stores the points, decisions, calculations and assignments that a tracking run
    /// replaced. A new field added here therefore needs a matching field in PeakTrackingRevision to
    /// be kept in history.
    /// </summary>
    public List<PeakTrackingRevision> TrackingHistory { get; set; } = new();
    public PeakAssignment? PeakAssignment { get; set; }
    public ShapeRecommendation? ShapeRecommendation { get; set; }
    public MolecularFamilyAssignment? MolecularAssignment { get; set; }
    public MolecularMassResult? MolecularMass { get; set; }
    public MolecularMassSettings MolecularMassSettings { get; set; } = new();
    public Dictionary<string, string> MolecularMassInputText { get; set; } = new();
    public string MolecularMassSourceScopeKey { get; set; } = "";
    public string MolecularMassSourceInputSignature { get; set; } = "";
    public string MolecularMassSettingsSignature { get; set; } = "";
    public ScientificReviewEvidence ReviewEvidence { get; set; } = new();
}

public sealed class WorkspaceState
{
    public string CreatedEngineVersion { get; set; } = "";
    /// <summary>
    /// This string distinguishes a saved workspace from a recovery document, which uses
    /// "WorkspaceRecovery".
    /// </summary>
    public string DocumentKind { get; set; } = "Workspace";
    public List<PelbeTor.Core.Analysis.ProbeProfile> CustomProbeProfiles { get; set; } = new();
    public List<PelbeTor.Core.Analysis.AppliedProbeProfile> ProbeProfileHistory { get; set; } = new();
    public string ProjectName { get; set; } = "Nuevo experimento";
    public string Notes { get; set; } = "";
    public string DataKind { get; set; } = "Sin datos";
    public string Diagnostics { get; set; } = "";
    public List<Spectrum> Spectra { get; set; } = new();
    public HashSet<string> ManuallyExcludedSpectra { get; set; } = new();
    public List<TraceState> Traces { get; set; } = new();
    /// <summary>
    /// This is an index into Traces, and -1 means no trace is selected. It must be kept within
    /// range whenever Traces shrinks.
    /// </summary>
    public int SelectedTrace { get; set; } = -1;
    public string SelectedGeometryModel { get; set; } = "Esfera";
    public string SelectedMicrofriction { get; set; } = "Sin corrección";
    public bool ShowMolecularZones { get; set; } = true;
    public AnalysisSettings Settings { get; set; } = new();
    public Dictionary<string, string> InputText { get; set; } = new();
    public List<PelbeTor.Core.IO.SourceFile> Provenance { get; set; } = new();
    public Dictionary<string, string> AcquisitionMetadata { get; set; } = new();
    public Dictionary<string, CatalogEntry> AppliedCatalog { get; set; } = new();
    // JsonElement keeps arrays/objects intact while DateTimeOffset roundtrips as ISO text.
    public JsonElement? ExchangeArchive { get; set; }
    public Dictionary<string, RampConfiguration> RampConfigurations { get; set; } = new();
    public Dictionary<string, PeakReferenceContext> PeakReferenceContexts { get; set; } = new();
    // Nonzero after full per-spectrum source evidence replaces the combined T1 artifact.
    public int AcquisitionAssociationVersion { get; set; }
    // True only when the scientist explicitly expands the full catalog of a
    // homogeneous series. Mixed results and panelized phase groups keep their
    // premultiplication variants hidden by default to reduce card clutter.
    public bool ShowAllResultCards { get; set; }
    // Ordinary spectra do not have a ppm shown by the resonance monitor. Keep the
    // spectrum tab's 1D index distinct from Y.
    public int? MonitoringSpectrumIndex { get; set; }
}
public sealed class SpectrumRow(Core.Spectrum model, Action<Core.Spectrum, bool> changed) : Infrastructure.ObservableObject
{
    private readonly Action<Core.Spectrum, bool> changed = changed;
    public Core.Spectrum Model { get; } = model;
    /// <summary>
    /// Re-raises change notifications for the two editable properties. Call it after Model is
    /// altered directly rather than through the setters, or the bound row keeps showing stale
    /// values.
    /// </summary>
    public void Refresh() { Notify(nameof(GradientPercent)); Notify(nameof(Included)); }
    public string Name => Model.Name;
    // The checkbox controls only future extraction. Catalog/session
    // selections are deliberately independent so one can be removed
    // without erasing the other or recreating an unrelated series.
    public bool Included { get => Model.Included; set { if (Model.Included == value) return; Model.Included = value; Notify(nameof(Included)); changed(Model, true); } }
    /// <summary>
    /// Unlike Included, this setter has no equality check. Setting the same percentage still
    /// notifies and calls changed with false.
    /// </summary>
    public double GradientPercent { get => Model.GradientPercent; set { Model.GradientPercent = value; Notify(nameof(GradientPercent)); changed(Model, false); } }
}

public sealed class ResonanceRow(TraceState model) : Infrastructure.ObservableObject
{
    public TraceState Model { get; } = model;
    /// <summary>
    /// A confirmed PeakAssignment takes precedence over a molecular family, which is marked as a
    /// candidate. With no ppm only the name shows. For example, a trace named "H1" at 3.4567 ppm
    /// with no assignments displays "H1 · 3.457 ppm".
    /// </summary>
    public string Display => (Model.Ppm is { } p ? $"{Model.Name} · {p:F3} ppm" : Model.Name)
        + (Model.PeakAssignment is null
            ? (Model.MolecularAssignment is null ? "" : " · " + Model.MolecularAssignment.FamilyLabel + " (candidata)")
            : " · " + Model.PeakAssignment.MoleculeTitle);
    /// <summary>
    /// Display is computed from Model and raises no notification by itself, so callers must invoke
    /// this after changing the name, ppm or either assignment.
    /// </summary>
    public void RefreshLabel() => Notify(nameof(Display));
}
public sealed class CatalogRow(CatalogEntry model) : Infrastructure.ObservableObject
{
    public CatalogEntry Model { get; } = model;
    public string Name { get => Model.Name; set { Model.Name = value; Notify(nameof(Name)); } }
    public double Value
    {
        // Converts the stored SI value into the unit shown by Unit, so the grid edits friendly
        // magnitudes. For example, a reference diffusion of 2.3e-9 m²/s shows as 2.3, a solvent
        // viscosity of 0.00089 Pa·s shows as 0.89 mPa·s, and a small delta of 0.002 s shows as 2
        // ms.
        get => Model.Kind switch
        {
            CatalogKind.Nucleus => Model.Gamma,
            CatalogKind.Standard => Model.Diffusion * 1e9,
            CatalogKind.Viscosity => Model.ViscosityPas * 1000,
            _ => Model.SmallDelta * 1000
        };
        // This must stay the exact inverse of the getter for every kind. Otherwise an edit written
        // back and read again would drift by a factor of 1e9 or 1000.
        set
        {
            switch (Model.Kind)
            {
                case CatalogKind.Nucleus: Model.Gamma = value; break;
                case CatalogKind.Standard: Model.Diffusion = value * 1e-9; break;
                case CatalogKind.Viscosity: Model.ViscosityPas = value * 0.001; break;
                // Every kind not matched above is treated as a small delta in milliseconds, both
                // here and in the getter and Unit.
                default: Model.SmallDelta = value * 0.001; break;
            }
            Notify(nameof(Value));
        }
    }
    /// <summary>
    /// The order of these cases must match the Value getter and setter, so the label always names
    /// the unit the number is in.
    /// </summary>
    public string Unit => Model.Kind switch
    {
        CatalogKind.Nucleus => "rad/s/T",
        CatalogKind.Standard => "10⁻⁹ m²/s",
        CatalogKind.Viscosity => "mPa·s",
        _ => "δ · ms"
    };
    public string Notes { get => Model.Notes; set { Model.Notes = value; Notify(nameof(Notes)); } }
}
public sealed class PeakTrackingRevision
{
    public DateTimeOffset RecordedAtUtc { get; set; }
    public double AnchorPpm { get; set; }
    public double? MaximumDistancePpm { get; set; }
    public double? NormalizationIntensity { get; set; }
    public List<DataPoint> Points { get; set; } = new();
    public Dictionary<string, NoiseTailSelection> NoiseDecisions { get; set; } = new();
    public Dictionary<string, InternalReferenceAutoSelection> ReferenceDecisions { get; set; } = new();
    public Dictionary<string, ResonanceCalculation> Calculations { get; set; } = new();
    public int HalfWindowSamples { get; set; } = 26;
    public PeakAssignment? PeakAssignment { get; set; }
    public MolecularFamilyAssignment? MolecularAssignment { get; set; }
    public MolecularMassResult? MolecularMass { get; set; }
}

// Provenance of an observation: which compendium annotation supports it and
// which companion absorptions were consistent. A laboratory-local hypothesis
// sets LaboratoryHypothesis and omits the Source* fields.
public sealed class PeakAssignment
{
    public string RegionId { get; set; } = "";
    public string MoleculeTitle { get; set; } = "";
    public string RegionTitle { get; set; } = "";
    public double ObservedPpm { get; set; }
    // Ppm at which the absorption actually sits for the monitored T1 or
    // saturation delay. Stored at assignment so a later re-display never
    // recomputes it from the (possibly different) shown taus.
    public double? MonitoredPpmAtAssignment { get; set; }
    public double PublishedMinPpm { get; set; }
    public double PublishedMaxPpm { get; set; }
    public double SearchTolerancePpm { get; set; }
    public string Nucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
    // The typed acquisition conditions that admitted the region (e.g. a
    // solute concentration range) and whence that context came: "T1" when
    // read from the monitored spectrum's parameters, "manual" when entered
    // by the scientist for a homogeneous series. Empty when the region
    // carries no own context.
    public string ContextOrigin { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceTitle { get; set; } = "";
    public string SourceDoi { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string SourceLocator { get; set; } = "";
    public string PublishedMultiplicity { get; set; } = "";
    public string PublishedSite { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string SourceConditions { get; set; } = "";
    public string Checks { get; set; } = "";
    public int MatchedCompanionCount { get; set; }
    public int ExpectedCompanionCount { get; set; }
    /// <summary>
    /// The companion shifts actually observed, next to the matched and expected counts.
    /// MatchedCompanionCount can be compared with ExpectedCompanionCount to judge how complete the
    /// pattern is.
    /// </summary>
    public double[] ObservedCompanionPpm { get; set; } = Array.Empty<double>();
    /// <summary>
    /// New assignments start as a labelled candidate until their status is changed.
    /// </summary>
    public string Status { get; set; } = "Candidata etiquetada";
    public bool LaboratoryHypothesis { get; set; }
    public DateTimeOffset AssignedAtUtc { get; set; }
    // Digests of the exact decoded catalog resources at assignment time.
    public Dictionary<string, string> CatalogSha256 { get; set; } = new();
}


public sealed class PeakReferenceContext
{
    public string Nucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
}
public sealed class PeakSuggestion(PeakMatch match, Action apply, Func<bool> canApply)
{
    public PeakMatch Match { get; } = match;
    public ICommand LabelCommand { get; } = new Infrastructure.RelayCommand(apply, canApply);
    /// <summary>
    /// Any language other than "en" falls back to the Spanish title.
    /// </summary>
    public string Title => UiText.Language == "en" ? Match.Region.TitleEn : Match.Region.TitleEs;
    /// <summary>
    /// A region whose minimum equals its maximum is a single shift and prints without a range. A
    /// missing published multiplicity prints as a dash.
    /// </summary>
    public string Signal => $"δ {Match.Region.MinPpm:G5}" + (Match.Region.MinPpm == Match.Region.MaxPpm ? "" : $"–{Match.Region.MaxPpm:G5}") + $" ppm · {Match.Region.PublishedMultiplicity ?? "—"} · {Match.Region.Nucleus} / {Match.Region.Solvent}";
    public string CompanionSummary => UiText.F($"Ventanas compatibles: {Match.MatchedCompanionCount} / {Match.ExpectedCompanionCount}");
    public string Source => $"{Match.Source.Title} ({Match.Source.Year})";
    public string Citation => $"{Match.Source.Year} · DOI: {Match.Source.Doi}";
    /// <summary>
    /// The region's own locator is preferred, and the source-level locator is used only when the
    /// region has none.
    /// </summary>
    public string SourceDetail => $"{Match.Source.Title}\n{Match.Region.SourceLocator ?? Match.Source.Locator}\nDOI: {Match.Source.Doi}\n{Match.Source.Conditions}";
    /// <summary>
    /// One line per companion region, formatted like Signal. It is empty when the match has no
    /// companions.
    /// </summary>
    public string CompanionDetail => string.Join("\n", Match.CompanionRegions.Select(r => $"{(UiText.Language == "en" ? r.TitleEn : r.TitleEs)} · δ {r.MinPpm:G5}" + (r.MinPpm == r.MaxPpm ? "" : $"–{r.MaxPpm:G5}") + " ppm"));
}
public sealed class WorkspaceRecovery
{
    public string DocumentKind { get; set; } = "WorkspaceRecovery";
    /// <summary>
    /// Defaults to the moment the recovery object is constructed, in UTC.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ProjectPath { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    /// <summary>
    /// Holds a complete workspace, so recovery restores through the same shape as a normal save.
    /// </summary>
    public WorkspaceState State { get; set; } = new();
}

// Persisted record of an automatic internal-reference review. Results use
// invariant shortest-round-trip numbers and UTC ISO instants, so they survive
// restart and restore to an identical workspace hash. ScopeKey reuses the
// saved-ramp overlap-scope identity, so the exact same ramp series carries
// the evidence across sessions, while any different pulse settings, included
// or excluded spectrum set, or reprocessed input starts a new identity.
public sealed class InternalReferenceAutoSelection
{
    public string ScopeKey { get; set; } = "";
    public InternalReferenceAutoResult Result { get; set; } = new();
    public List<DataPoint> OriginalPoints { get; set; } = new();
    public HashSet<int> ExcludedIndices { get; set; } = new();
    public HashSet<int> ManualKeepIndices { get; set; } = new();
    /// <summary>
    /// These are indices whose values were set by hand, tracked apart from kept and excluded
    /// indices. OriginalPoints retains the unedited values for comparison.
    /// </summary>
    public HashSet<int> ManualValueIndices { get; set; } = new();
    /// <summary>
    /// Automatic selection starts enabled for a new review.
    /// </summary>
    public bool AutoEnabled { get; set; } = true;
    public DateTimeOffset ReviewedAtUtc { get; set; }
    public bool SuppressedByUser { get; set; }
}

// Scope-bound evidence for the Scientific Review dock. Nothing here creates or
// changes a result; a result-input signature always decides what may display it.
public sealed class ScientificReviewEvidence
{
    public Dictionary<string, OutputUncertaintyBudget> Budgets { get; set; } = new();
    public Dictionary<string, ObservedMultiplicityEvidence> MultiplicityByScope { get; set; } = new();
}

// Explicit description of the observable implied by a T1/saturation-delay
// axis. It is advisory metadata; if the axis identity cannot distinguish the
// two pulse types, the UI keeps the calculation in review rather than guessing.
public sealed class ObservedMultiplicityEvidence
{
    public string Multiplicity { get; set; } = "";
    public string Method { get; set; } = "";
    public string Evidence { get; set; } = "";
}

public sealed class SavedRampReviewRow
{
    public ResonanceCalculation? Calculation { get; init; }
    public string Resonance { get; init; } = "";
    public string Scope { get; init; } = "";
    public string Ppm { get; init; } = "";
    public string D { get; init; } = "";
    public string Rh { get; init; } = "";
    public string Mass { get; init; } = "";
    public string Conditions { get; init; } = "";
    public string Fit { get; init; } = "";
    public string Status { get; init; } = "";
    public string Context { get; init; } = "";
    public string Error { get; init; } = "";
    public string TraceId { get; init; } = "";
}

public sealed class ScientificReviewSnapshot
{
    public string TraceId { get; init; } = "";
    public string ScopeKey { get; init; } = "";
    public string Heading { get; init; } = "";
    public string Status { get; init; } = "";
    public string ResultInputSignature { get; init; } = "";
    public IReadOnlyList<SavedRampReviewRow> ComparisonRows { get; init; } = Array.Empty<SavedRampReviewRow>();
    public IReadOnlyList<MultiPeakCandidateEvidence> Candidates { get; init; } = Array.Empty<MultiPeakCandidateEvidence>();
    public OutputUncertaintyBudget Budget { get; init; } = new();
    public ObservedMultiplicityEvidence Multiplicity { get; init; } = new();
    public string CandidateContext { get; init; } = "";
    public ResonanceCalculation? SelectedCalculation { get; init; }
    public FitDiagnostics? Diagnostics { get; init; }
    public bool CanEditEvidence { get; init; }
}

/// <summary>
/// The temperature is optional, so a prediction can proceed with a solvent alone.
/// </summary>
internal sealed record StructurePredictionContext(string Solvent, double? TemperatureK);
// Review-only mapping from one typed observation to catalog evidence without
// assigning its compounds or inferring a mixture from ppm proximity alone.
public sealed class MolecularFamilyAssignment
{
    public string FamilyId { get; set; } = "";
    public string FamilyLabel { get; set; } = "";
    public double ObservedPpm { get; set; }
    public string Nucleus { get; set; } = "";
    public string Solvent { get; set; } = "";
    public string Interpretation { get; set; } = "";
    public string ShapeGuidance { get; set; } = "";
    /// <summary>
    /// Zone and source ids are stored as identifiers, so the labels can be looked up again rather
    /// than copied.
    /// </summary>
    public string[] ZoneIds { get; set; } = Array.Empty<string>();
    public string[] SourceIds { get; set; } = Array.Empty<string>();
    public string SourceEvidence { get; set; } = "";
    public string CatalogSha256 { get; set; } = "";
    public string Status { get; set; } = "Familia candidata etiquetada";
    public DateTimeOffset AssignedAtUtc { get; set; }
}
