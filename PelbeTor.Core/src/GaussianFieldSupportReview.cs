/*
 * Describes a review that re-issues an average revision without refitting it. The recipe records
 * the parent and review revision identities and hashes, plus hashes of the state, field and
 * projection that stay unchanged, and the result bundles the new average with that recipe and its
 * audit.
 */
namespace PelbeTor.Core;

/// <summary>
/// Recipe of an explicit no-fit review of field support. Only the average's
/// revision identity, parent and creation time may change.
/// </summary>
public sealed record GaussianFieldSupportRecipe
{
    public string Schema { get; init; } = "pelbetor.gaussian-field-support-recipe.v1";
    public string Protocol { get; init; } = "gaussian-field-support-review-v1";
    public string ParentAverageRevisionId { get; init; } = "";
    public string ParentAverageSha256 { get; init; } = "";
    public string ReviewAverageRevisionId { get; init; } = "";
    public string ReviewAverageSha256 { get; init; } = "";
    /// <summary>
    /// These three hashes cover the content that the notice says stays byte-equivalent between the
    /// parent and review averages.
    /// </summary>
    public string PreservedAverageStateSha256 { get; init; } = "";
    public string PreservedFieldSha256 { get; init; } = "";
    public string PreservedProjectionSha256 { get; init; } = "";
    public string AuditSha256 { get; init; } = "";
    /// <summary>
    /// These entries are camelCase JSON property names, the only average properties the review may
    /// change.
    /// </summary>
    public string[] AllowedChangedProperties { get; init; } =
    [
        "revisionId", "parentRevisionId", "createdUtc"
    ];
    public string Notice { get; init; } =
        "Explicit no-fit review; only average revision identity, parent and time may change. Field, projection, acceptance, scientific arrays and source snapshots remain byte-equivalent under the same JSON serialization context. Full snapshot hashes include display metadata and are not claimed culture-invariant.";
}

/// <summary>
/// Pairs the reviewed average with the recipe and audit that record how it was derived from its
/// parent.
/// </summary>
public sealed record GaussianFieldSupportReviewResult(
    Average2D Average, GaussianFieldSupportRecipe Recipe, GaussianFieldSupportAudit Audit);
