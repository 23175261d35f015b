/*
 * Immutable records carry the settings, the adoption audit and the outcome of fitting a censored
 * endpoint supplement to a projection. The recipe holds a protocol name, parent revision and hash
 * strings, projection options, censored supports and three error targets. The audit nests that
 * recipe beside the parent and candidate projections, a boolean adoption flag, a decision string
 * and a fixed notice. The result pairs an average with the recipe, the audit and two Gaussian
 * review results labelled before and after.
 */
namespace PelbeTor.Core;

/// <summary>
/// Fixed numerical protocol for the first endpoint-censored continuous tail.
/// </summary>
public sealed record ScientificObservedLateralRecipe
{
    public string Protocol { get; init; } = "gaussian-mixture-lobes-observed-support-v2";
    public string ParentAverageRevisionId { get; init; } = "";
    public string ParentAverageSha256 { get; init; } = "";
    public string ParentProjectionSha256 { get; init; } = "";
    public string PreservedFieldSha256 { get; init; } = "";
    public string SourceRepresentation { get; init; } = "model";
    public DosyProjectionOptions Projection { get; init; } = new();
    /// <summary>
    /// Defaults to an empty array, so a recipe built without supports carries none rather than
    /// null.
    /// </summary>
    public DosyProjectionCensoredEvidence[] CensoredSupports { get; init; } = [];
    /// <summary>
    /// The three targets default to .06, .012 and .03 unless set at construction.
    /// </summary>
    public double GlobalErrorTarget { get; init; } = .06;
    public double PositivePeakResidualTarget { get; init; } = .012;
    public double LateralErrorTarget { get; init; } = .03;
}

/// <summary>
/// Exact before/after adoption record for a censored endpoint supplement.
/// </summary>
public sealed record ScientificObservedLateralAudit
{
    public string Schema { get; init; } = "pelbetor.observed-lateral-audit.v1";
    public ScientificObservedLateralRecipe Recipe { get; init; } = new();
    public DosyProjectionModel ParentProjection { get; init; } = new();
    public DosyProjectionModel CandidateProjection { get; init; } = new();
    /// <summary>
    /// Defaults to false, so an audit built without setting it records no adoption.
    /// </summary>
    public bool CandidateAdopted { get; init; }
    public string Decision { get; init; } = "";
    public string Notice { get; init; } =
        "New explicit observed-support protocol; prior projection and its full continuation history remain nested unchanged. Closed anchors, Gaussian capacities, source representation, observed bins, field and scientific criteria are unchanged. One fixed inward-half-height censored continuous shape per eligible observed endpoint is separate from closed lobes, discrete deposits and species. Adoption means strictly lower approximation error only; censoring, morphology and unknown-noise review remain.";
}

/// <summary>
/// Positional record, so its members are set only through this constructor and compared by value.
/// </summary>
public sealed record ScientificObservedLateralResult(
    Average2D Average,
    ScientificObservedLateralRecipe Recipe,
    ScientificObservedLateralAudit Audit,
    GaussianModelReviewResult Before,
    GaussianModelReviewResult After);
