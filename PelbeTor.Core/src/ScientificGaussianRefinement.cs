namespace PelbeTor.Core;

/// <summary>Immutable rerunnable recipe for the explicit scientific Gaussian refinement action.</summary>
public sealed record ScientificGaussianRefinementRecipe
{
    public string Protocol { get; init; } = "gaussian-mean-refinement-v1";
    public DosyFieldOptions Field { get; init; } = new();
    public DosyProjectionOptions Projection { get; init; } = new();
    /// <summary>
    /// Representation the refinement reads from; defaults to "model".
    /// </summary>
    public string SourceRepresentation { get; init; } = "model";
    /// <summary>
    /// Default acceptance thresholds; they travel with the recipe so a rerun uses the same targets.
    /// </summary>
    public double GlobalErrorTarget { get; init; } = 0.06;
    public double PositivePeakResidualTarget { get; init; } = 0.012;
    public double LateralErrorTarget { get; init; } = 0.03;
    /// <summary>Parent revision; omitted from JSON when not set.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentAverageRevisionId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentAverageSha256 { get; init; }
}

/// <summary>Result of a fresh, deterministic mean-like refinement from immutable science descriptors.</summary>
public sealed record ScientificGaussianRefinementResult(Average2D Average,
    ScientificGaussianRefinementRecipe Recipe, string? ParentRevisionId, string ParentAverageSha256,
    string ImmutableScienceSha256, GaussianModelReviewResult Before, GaussianModelReviewResult After);
