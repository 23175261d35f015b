/*
 * Refits only the mixture-lobe lateral projection of a saved dictionary-field average, with more
 * iterations and starts, while every other input stays fixed. CanContinue decides whether an
 * average is eligible, and CreateRecipe builds a recipe that binds the parent by revision id and
 * hashes. ValidateRecipe and ValidateOptions require that only MaximumIterations and
 * StartsPerCandidate differ. Refine runs DosyProjectionFitter on a clone, keeps the candidate only
 * if its relative error is strictly lower, attaches an audit and issues a new revision.
 * ValidateAudit later rechecks a saved audit so its adoption decision can be rederived from the
 * evidence it stores.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>
/// Preserved inputs and adjustable limits for lateral-only continuation.
/// The dictionary and any unaffected bin amplitudes are byte-for-byte identified by hashes.
/// </summary>
public sealed record ScientificLateralRefinementRecipe
{
    /// <summary>
    /// ValidateOptions rejects any recipe whose protocol differs from the class constant.
    /// </summary>
    public string Protocol { get; init; } = ScientificLateralRefinement.Protocol;
    /// <summary>
    /// CreateRecipe fills this and the three hashes below from the source, and ValidateRecipe
    /// requires each one to equal a freshly computed value.
    /// </summary>
    public string ParentAverageRevisionId { get; init; } = "";
    public string ParentAverageSha256 { get; init; } = "";
    public string ParentProjectionSha256 { get; init; } = "";
    public string PreservedFieldSha256 { get; init; } = "";
    /// <summary>
    /// ValidateOptions requires this and the parent projection's representation to be "model".
    /// </summary>
    public string SourceRepresentation { get; init; } = "model";

    /// <summary>Every adjustable value is here; thresholds and criteria are not silent method knobs.</summary>
    public DosyProjectionOptions Projection { get; init; } = new();

    /// <summary>The field's 6% relative-error target.</summary>
    public double GlobalErrorTarget { get; init; } = 0.06;

    /// <summary>The 1.2% positive-peak residual target derived from the field's peak floor and error target.</summary>
    public double PositivePeakResidualTarget { get; init; } = 0.012;

    /// <summary>The archived 3% lateral projection target.</summary>
    public double LateralErrorTarget { get; init; } = 0.03;
}

/// <summary>Human-readable evidence for a possible refined lateral decomposition.</summary>
public sealed record ScientificLateralRefinementAudit
{
    /// <summary>
    /// ValidateAudit compares this schema string literally.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.lateral-continuation-audit.v1";
    public ScientificLateralRefinementRecipe Recipe { get; init; } = new();
    /// <summary>
    /// ValidateAudit rehashes this copy against Recipe.ParentProjectionSha256 and compares its
    /// RelativeError with the candidate's to rederive the decision.
    /// </summary>
    public DosyProjectionModel ParentProjection { get; init; } = new();
    public DosyProjectionModel CandidateProjection { get; init; } = new();
    /// <summary>
    /// Set only when the candidate's RelativeError is strictly below the parent's, so a tie keeps
    /// the parent.
    /// </summary>
    public bool CandidateAdopted { get; init; }
    /// <summary>
    /// Must be the one of two fixed strings that matches CandidateAdopted, because ValidateAudit
    /// rejects any other pairing.
    /// </summary>
    public string Decision { get; init; } = "";
    public string Notice { get; init; } =
        "Same observed bins, active representation, field, local anchors, maximum four bases per lobe and acceptance criteria. "
        + "Only the bounded numerical effort changes. Both successful and rejected candidates are retained; censored tails and unknown noise support are not promoted.";
}

/// <summary>
/// Average is a new revision cloned from the source, and Before and After are reviews of the source
/// and of that new revision.
/// </summary>
public sealed record ScientificLateralRefinementResult(
    Average2D Average,
    ScientificLateralRefinementRecipe Recipe,
    ScientificLateralRefinementAudit Audit,
    GaussianModelReviewResult Before,
    GaussianModelReviewResult After);

/// <summary>
/// Transparent, bounded continuation which refits only the mixture-lobe decompositions of local features.
/// The dictionary, Rates Log axis, local ownership, factors and per-bin amplitudes remain preserved by contract.
/// </summary>
public static class ScientificLateralRefinement
{
    /// <summary>
    /// Stored in every recipe and required exactly by ValidateOptions.
    /// </summary>
    public const string Protocol = "gaussian-lateral-budget-continuation-v1";

    /// <summary>True for a saved dictionary mean with a distinct lobe recipe and unspent numerical effort.</summary>
    public static bool CanContinue(Average2D? source) =>
        source?.Field?.IsDictionary == true
        && source.Projection is { IsMixtureLobes: true, SourceRepresentation: "model", LateralRefinementAudit: null } projection
        && projection.Options.MixtureOptions is { } lobe
        && (lobe.MaximumIterations < 2000
            || lobe.StartsPerCandidate < 12);

    /// <summary>Create the refinement candidate: 2000 iterations and 12 starts per candidate.</summary>
    public static ScientificLateralRefinementRecipe CreateRecipe(Average2D source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Uses the same gate as CanContinue, so a mean that already has an audit or already uses
        // 2000 iterations and 12 starts is refused.
        if (!CanContinue(source))
            throw new InvalidOperationException("A saved mixture-lobe mean with additional bounded numerical effort available is required.");
        // Cloned so that assigning MixtureOptions below does not change the source's options.
        var projection = AnalysisRunner.Clone(source.Projection.Options);
        // Only the two effort fields are overwritten. For example, 500 iterations with 4 starts
        // becomes 2000 with 12, while an original value above 2000 would later fail
        // ValidateOptions.
        projection.MixtureOptions = projection.MixtureOptions! with
        {
            MaximumIterations = 2000,
            StartsPerCandidate = 12
        };
        var recipe = new ScientificLateralRefinementRecipe
        {
            ParentAverageRevisionId = source.RevisionId,
            ParentAverageSha256 = ScientificReliability.Hash(source),
            ParentProjectionSha256 = ScientificReliability.Hash(source.Projection),
            PreservedFieldSha256 = ScientificReliability.Hash(source.Field!),
            Projection = projection
        };
        // Validated at once, so a returned recipe has already passed the checks that Refine
        // repeats.
        ValidateRecipe(source, recipe);
        return recipe;
    }

    /// <summary>Validate exact preserved identity and that only the effort setting was raised.</summary>
    public static void ValidateRecipe(Average2D source, ScientificLateralRefinementRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(recipe);
        // Requiring a null LateralRefinementAudit on the parent prevents stacking one continuation
        // on another, and each stored hash must match the current source.
        if (source.Field is not { IsDictionary: true } field
            || source.Projection is not { IsMixtureLobes: true, LateralRefinementAudit: null } parent
            || recipe.ParentAverageRevisionId != source.RevisionId
            || recipe.ParentAverageSha256 != ScientificReliability.Hash(source)
            || recipe.ParentProjectionSha256 != ScientificReliability.Hash(parent)
            || recipe.PreservedFieldSha256 != ScientificReliability.Hash(field))
            throw new InvalidDataException("Lateral continuation must bind this exact saved mean, projection and unchanged field.");
        ValidateOptions(parent, field, recipe);
    }

    /// <summary>
    /// Shared by ValidateRecipe and ValidateAudit, so a fresh recipe and a saved one must meet
    /// identical criteria.
    /// </summary>
    private static void ValidateOptions(
        DosyProjectionModel parent,
        DosyGaussianField field,
        ScientificLateralRefinementRecipe recipe)
    {
        // Drops "mixtureOptions" from the serialized options, so the deep comparison covers every
        // other projection setting.
        static JsonObject Options(DosyProjectionOptions options)
        {
            var json = JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!.AsObject();
            json.Remove("mixtureOptions");
            return json;
        }

        recipe.Projection.Validate();
        // Targets are compared with exact equality, and the larger of twice MinimumPeakFraction
        // and a fifth of TargetRelativeError must equal 0.012, which ties the field to the
        // recipe's residual target.
        if (recipe.Protocol != Protocol
            || recipe.SourceRepresentation != "model"
            || parent.SourceRepresentation != "model"
            || parent.Options.DecompositionProtocol != "gaussian-mixture-lobes-v1"
            || recipe.GlobalErrorTarget != 0.06
            || recipe.PositivePeakResidualTarget != 0.012
            || recipe.LateralErrorTarget != 0.03
            || field.Options.TargetRelativeError != 0.06
            || Math.Max(2 * field.Options.MinimumPeakFraction,
                0.2 * field.Options.TargetRelativeError)
                != 0.012
            || parent.Options.TargetError != 0.03
            || recipe.Projection.TargetError != 0.03)
            throw new InvalidDataException("Lateral continuation retains the active envelope and strict 6% / 1.2% / 3% scientific criteria.");

        var original = parent.Options.MixtureOptions ?? throw new InvalidDataException("Missing saved lobe recipe.");
        var refined = recipe.Projection.MixtureOptions ?? throw new InvalidDataException("Missing continuation lobe recipe.");
        // The refined values must be exactly 2000 and 12, neither may fall, and at least one must
        // rise. Then the original with those two values substituted must serialize identically to
        // the refined options. For example, an original of 2000 with 8 starts passes, but 2000
        // with 12 fails.
        if (!JsonNode.DeepEquals(Options(parent.Options), Options(recipe.Projection))
            || refined.MaximumIterations != 2000
            || refined.StartsPerCandidate != 12
            || original.MaximumIterations > refined.MaximumIterations
            || original.StartsPerCandidate > refined.StartsPerCandidate
            || (original.MaximumIterations == refined.MaximumIterations
                && original.StartsPerCandidate == refined.StartsPerCandidate)
            || !JsonNode.DeepEquals(
                JsonSerializer.SerializeToNode(
                    original with
                    {
                        MaximumIterations = 2000,
                        StartsPerCandidate = 12
                    },
                    JsonDefaults.Options),
                JsonSerializer.SerializeToNode(refined, JsonDefaults.Options)))
            throw new InvalidDataException("Only additional iterations and starts may change; anchors, basis capacity, seed, tolerances and all scientific options remain fixed.");
    }

    /// <summary>Run the recipe over the already-computed axis, retained map and factors, then update only lateral ownership.</summary>
    public static ScientificLateralRefinementResult Refine(
        Average2D source,
        ScientificLateralRefinementRecipe recipe,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The source must be valid and the recipe must be bound to this exact source before any
        // fitting.
        source.Validate(ct);
        ValidateRecipe(source, recipe);
        // These hashes are taken before any work so the later checks can prove the source was not
        // mutated and the immutable science is unchanged.
        var beforeAverage = ScientificReliability.Hash(source);
        var beforeScience = ScientificGaussianRefinement.ImmutableScienceSha256(source);
        var before = GaussianModelReview.Analyze(source, ct);
        // Fitting and all lineage changes happen on clones, leaving the caller's source and recipe
        // untouched.
        var parent = AnalysisRunner.Clone(source);
        var request = AnalysisRunner.Clone(recipe);

        // Reuses the parent's display grid, axis, mode and field with the "model" representation,
        // so only the lobe effort settings differ from the original fit.
        var candidate = DosyProjectionFitter.Fit(
            parent.DisplayGrid(),
            parent.Axis,
            parent.AxisMode,
            request.Projection,
            progress,
            ct,
            parent.Field,
            "model");
        ct.ThrowIfCancellationRequested();
        // Strict comparison, so a parent error of 0.031 and a candidate error of 0.031 keep the
        // parent.
        var adopted = candidate.RelativeError < source.Projection.RelativeError;
        var audit = new ScientificLateralRefinementAudit
        {
            Recipe = request,
            ParentProjection = AnalysisRunner.Clone(source.Projection),
            CandidateProjection = AnalysisRunner.Clone(candidate),
            CandidateAdopted = adopted,
            Decision = adopted ? "strict_lateral_error_improvement_only" : "no_strict_improvement_parent_projection_retained"
        };
        // The retained projection is a separate clone from the copies held by the audit, and the
        // audit hangs off the retained projection.
        parent.Projection = AnalysisRunner.Clone(adopted ? candidate : source.Projection);
        parent.Projection.LateralRefinementAudit = audit;
        // Records the lineage and gives the new revision a fresh 32-character GUID in "N" format.
        parent.ParentRevisionId = source.RevisionId;
        parent.RevisionId = Guid.NewGuid().ToString("N");
        parent.CreatedUtc = DateTimeOffset.UtcNow;
        parent.Validate(ct);
        // Fails if the source changed, if the science or field hashes moved, or if the lineage is
        // not a new child of the source.
        if (ScientificReliability.Hash(source) != beforeAverage
            || ScientificGaussianRefinement.ImmutableScienceSha256(parent) != beforeScience
            || ScientificReliability.Hash(parent.Field!) != request.PreservedFieldSha256
            || parent.ParentRevisionId != source.RevisionId
            || parent.RevisionId == source.RevisionId)
            throw new InvalidDataException("Lateral-only continuation changed source data, field, factors or lineage.");

        var after = GaussianModelReview.Analyze(parent, ct);
        ct.ThrowIfCancellationRequested();
        return new ScientificLateralRefinementResult(parent, request, audit, before, after);
    }

    /// <summary>
    /// A projection without an audit passes untouched. Otherwise the candidate must carry no nested
    /// audit, the identity fields must be well formed, and the hashes must match.
    /// </summary>
    internal static void ValidateAudit(
        DosyProjectionModel retained,
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyGaussianField? field,
        string representation)
    {
        if (retained.LateralRefinementAudit is not { } audit) return;
        if (field is null
            || audit.Schema != "pelbetor.lateral-continuation-audit.v1"
            || audit.CandidateProjection.LateralRefinementAudit is not null
            || audit.Recipe.ParentAverageRevisionId.Length != 32
            || !IsHash(audit.Recipe.ParentAverageSha256)
            || audit.Recipe.ParentProjectionSha256 != ScientificReliability.Hash(audit.ParentProjection)
            || audit.Recipe.PreservedFieldSha256 != ScientificReliability.Hash(field))
            throw new InvalidDataException("Invalid saved lateral-continuation identity or recursive candidate.");

        // Both stored projections are validated against the same map, axis, mode, field and
        // representation as the retained model.
        audit.ParentProjection.Validate(map, axis, mode, field, representation);
        audit.CandidateProjection.Validate(map, axis, mode, field, representation);
        ValidateOptions(audit.ParentProjection, field, audit.Recipe);
        // The candidate must have been fitted with the recipe's exact options, and both the
        // adoption flag and the decision string are rederived from the stored errors.
        if (ScientificReliability.Hash(audit.CandidateProjection.Options)
                != ScientificReliability.Hash(audit.Recipe.Projection)
            || audit.CandidateAdopted != audit.CandidateProjection.RelativeError < audit.ParentProjection.RelativeError
            || audit.Decision != (audit.CandidateAdopted
                ? "strict_lateral_error_improvement_only"
                : "no_strict_improvement_parent_projection_retained"))
            throw new InvalidDataException("Saved lateral-continuation decision or attempted recipe differs from its evidence.");

        // Both sides have their audits stripped, so the retained model is compared only with the
        // projection that the decision selects.
        var expected = WithoutAudit(audit.CandidateAdopted ? audit.CandidateProjection : audit.ParentProjection);
        if (ScientificReliability.Hash(WithoutAudit(retained)) != ScientificReliability.Hash(expected))
            throw new InvalidDataException("Retained lateral model does not match the explicit adoption decision.");
    }

    private static DosyProjectionModel WithoutAudit(DosyProjectionModel model)
    {
        // Cloned so that clearing the audit does not alter the caller's model.
        var copy = AnalysisRunner.Clone(model);
        copy.LateralRefinementAudit = null;
        return copy;
    }

    /// <summary>
    /// Accepts only 64 characters of 0-9 or uppercase A-F, so lowercase hex is rejected.
    /// </summary>
    private static bool IsHash(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
