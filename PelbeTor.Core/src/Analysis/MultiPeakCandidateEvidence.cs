using PelbeTor.Core.Storage;

namespace PelbeTor.Core.Analysis;

/// <summary>Análisis actual de una ventana original publicada.</summary>
public sealed class PeakObservation
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// The null-forgiving defaults mean an instance built without these four members holds null
    /// despite the non-nullable types.
    /// </summary>
    public PeakTrackingResult Tracking { get; init; } = null!;
    public AnalysisSettings Settings { get; init; } = null!;
    public DiffusionResult Diffusion { get; init; } = null!;
    public FitResult Fit { get; init; } = null!;
    /// <summary>
    /// When false, the stored diffusion and fit may not reflect the current settings and tracking.
    /// </summary>
    public bool CalculationCurrent { get; init; }
    /// <summary>
    /// Text key for the observation's scope; an empty string is the default when none is given.
    /// </summary>
    public string ScopeKey { get; init; } = "";
    public string ObservedMultiplicity { get; init; } = "";
    public string MultiplicityEvidence { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public string Solvent { get; init; } = "";
}

/// <summary>Comparación de un máximo con una región original publicada.</summary>
public sealed record CompanionEvidence(
    double PublishedMinPpm,
    double PublishedMaxPpm,
    double SearchPaddingPpm,
    string PublishedMultiplicity,
    IReadOnlyList<PeakObservation> Observations);

/// <summary>Comparación D→D y su declaración de contexto.</summary>
public sealed record PeakDiffusionEvidence(
    string PrimaryId,
    string CompanionId,
    double PrimaryDiffusion,
    double CompanionDiffusion,
    double RelativeDifference,
    ContextComparison Context);

/// <summary>
/// Indicios conservadores entre ventanas documentadas y máximos originales.
/// </summary>
public sealed class MultiPeakCandidateEvidence
{
    /// <summary>Siempre false: estos indicios no confirman la identidad.</summary>
    public bool IsIdentityConfirmed => false;

    /// <summary>
    /// Null unless set at initialisation, although the type is non-nullable.
    /// </summary>
    public PeakMatch Match { get; init; } = null!;
    /// <summary>
    /// Empty rather than null when no companions or diffusion pairs are supplied.
    /// </summary>
    public IReadOnlyList<CompanionEvidence> Companions { get; init; } = Array.Empty<CompanionEvidence>();
    public IReadOnlyList<PeakDiffusionEvidence> DiffusionPairs { get; init; } = Array.Empty<PeakDiffusionEvidence>();
    public string MultiplicityComparison { get; init; } = "";
    /// <summary>
    /// Count of observed windows, stored on its own and not computed from Companions.
    /// </summary>
    public int ObservedWindowCount { get; init; }
    public string Meaning =>
        "Ventanas y máximos originales, multiplicidad documentada y D guardado aportan indicios. No asignan identidad, probabilidad ni conectividad.";
}
