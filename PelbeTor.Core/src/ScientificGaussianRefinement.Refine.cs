/*
 * Derives a child Average2D from a saved parent by refitting only its Gaussian field and side
 * projection, under recipes that lock the fit's acceptance criteria. There are two paths.
 * CreateRecipe, ValidateRecipe and Refine move a dictionary-v3-separable field to the V4 refined
 * field with a mixture-lobe projection. CreatePeakRecipe, ValidatePeakRecipe and RefinePeak move
 * that V4 and mixture-lobe parent on to a peak-constrained or residual-recycled field. Each refine
 * method validates the source and recipe, hashes the parent, fits on a clone, stamps a new
 * revision and checks that the parent hash and the protected science hash are unchanged before
 * returning reviews of parent and child.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>
/// Explicit child-model creation for Gaussian refinement and peak continuation, with parent/child review.
/// </summary>
public static class ScientificGaussianRefinement
{
    /// <summary>Gaussian mean refinement recipe protocol.</summary>
    public const string Protocol = "gaussian-mean-refinement-v1";

    /// <summary>Explicit continuation from a retained complete Gaussian field.</summary>
    public const string FieldProtocol = "dictionary-v4-refined";

    /// <summary>Explicit mixture-lobe projection decomposition.</summary>
    public const string ProjectionProtocol = "gaussian-mixture-lobes-v1";

    /// <summary>Parent-anchored peak-constrained refinement recipe protocol.</summary>
    public const string PeakProtocol = "gaussian-mean-peak-refinement-v1";

    /// <summary>Peak-constrained field continuation.</summary>
    public const string PeakFieldProtocol = "dictionary-v5-peak-constrained";

    /// <summary>Residual-recycled peak-constrained field continuation.</summary>
    public const string ResidualFieldProtocol =
        "dictionary-v6-residual-recycled-peak-constrained";

    /// <summary>Creates explicit explored or residual peak continuation, binding its exact parent.</summary>
    public static ScientificGaussianRefinementRecipe CreatePeakRecipe(Average2D source)
        => CreatePeakRecipe(source, PeakFieldProtocol);

    /// <summary>
    /// Accepts only the two continuation protocols, and the parent must already carry the V4 field
    /// and mixture-lobe projection that Refine produces. The parent is checked before the protocol
    /// argument, so a wrong parent throws InvalidOperationException even when the protocol is also
    /// invalid.
    /// </summary>
    public static ScientificGaussianRefinementRecipe CreatePeakRecipe(
        Average2D source, string fieldProtocol)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Field?.Options.Protocol != FieldProtocol ||
            source.Projection?.Options.DecompositionProtocol != ProjectionProtocol)
            throw new InvalidOperationException(
                "Peak-constrained continuation requires the explicitly retained V4 field and mixture-lobe projection.");
        var field = AnalysisRunner.Clone(source.Field.Options);
        if (fieldProtocol is not PeakFieldProtocol and not ResidualFieldProtocol)
            throw new ArgumentException(
                "Choose an explicit supported peak-continuation protocol.",
                nameof(fieldProtocol));
        field.Protocol = fieldProtocol;
        // Exactly one refinement slot is filled and the V4 Refinement is cleared, which is the
        // mutual exclusion ValidatePeakRecipe enforces. Default-constructed options must carry an
        // OptimalityTolerance of exactly 1e-10, or the validation call below throws.
        field.Refinement = null;
        field.PeakRefinement = fieldProtocol == PeakFieldProtocol
            ? new DosyFieldPeakRefinementOptions()
            : null;
        field.ResidualRefinement = fieldProtocol == ResidualFieldProtocol
            ? new DosyFieldResidualRefinementOptions()
            : null;
        // Targets and SourceRepresentation keep the recipe type's initial values, which the
        // validator requires to be 0.06, 0.012, 0.03 and "model". The revision id and hash bind
        // the recipe to this exact parent state.
        var recipe = new ScientificGaussianRefinementRecipe
        {
            Protocol = PeakProtocol,
            Field = field,
            Projection = AnalysisRunner.Clone(source.Projection.Options),
            ParentAverageRevisionId = source.RevisionId,
            ParentAverageSha256 = ScientificReliability.Hash(source)
        };
        ValidatePeakRecipe(source, recipe);
        return recipe;
    }

    /// <summary>Independent transaction validator for peak-continuation recipe provenance.</summary>
    public static void ValidatePeakRecipe(
        Average2D source, ScientificGaussianRefinementRecipe recipe)
    {
        // Strips the four properties a continuation may change, so any other difference in the
        // serialized field options between parent and recipe fails validation.
        JsonObject FieldOptions(DosyFieldOptions options)
        {
            var json = JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!.AsObject();
            foreach (var key in new[] { "protocol", "refinement", "peakRefinement", "residualRefinement" })
                json.Remove(key);
            return json;
        }
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(recipe);
        if (source.Field?.Options.Protocol != FieldProtocol ||
            source.Projection?.Options.DecompositionProtocol != ProjectionProtocol ||
            recipe.Field is null || recipe.Projection is null)
            throw new InvalidDataException(
                "The actual retained V4 field and mixture-lobe parent are required.");
        recipe.Field.Validate(); recipe.Projection.Validate();
        bool explored = recipe.Field.Protocol == PeakFieldProtocol;
        bool residual = recipe.Field.Protocol == ResidualFieldProtocol;
        // Targets are compared with exact double equality. For example, a MinimumPeakFraction of
        // 0.006 doubles to the double 0.012 and passes, while 0.01 gives a maximum of 0.02 and
        // throws. The hash comparison makes a recipe stale once the parent changes, even if its
        // RevisionId stays the same.
        if (recipe.Protocol != PeakProtocol || (!explored && !residual) ||
            recipe.Field.Refinement != null ||
            (explored && (recipe.Field.PeakRefinement is null ||
                          recipe.Field.ResidualRefinement != null)) ||
            (residual && (recipe.Field.ResidualRefinement is null ||
                          recipe.Field.PeakRefinement != null)) ||
            (explored && recipe.Field.PeakRefinement!.OptimalityTolerance != 1e-10) ||
            (residual && recipe.Field.ResidualRefinement!.CoefficientQp
                .OptimalityTolerance != 1e-10) ||
            recipe.ParentAverageRevisionId != source.RevisionId ||
            recipe.ParentAverageSha256 != ScientificReliability.Hash(source) ||
            recipe.SourceRepresentation != "model" ||
            source.Projection.SourceRepresentation != "model" ||
            recipe.GlobalErrorTarget != 0.06 ||
            recipe.PositivePeakResidualTarget != 0.012 ||
            recipe.LateralErrorTarget != 0.03 ||
            source.Field.Options.TargetRelativeError != 0.06 ||
            recipe.Field.TargetRelativeError != 0.06 ||
            Math.Max(source.Field.Options.MinimumPeakFraction * 2.0,
                     source.Field.Options.TargetRelativeError * .2) != .012 ||
            Math.Max(recipe.Field.MinimumPeakFraction * 2.0,
                     recipe.Field.TargetRelativeError * .2) != .012 ||
            source.Projection.Options.TargetError != .03 ||
            recipe.Projection.TargetError != .03)
            throw new InvalidDataException(
                "Peak continuation must bind this exact parent and retain the 6% / 1.2% / 3% targets, QP KKT tolerance1e-10 and active-envelope representation.");
        // The projection options are compared whole, with nothing removed, so a peak continuation
        // must reuse the parent's projection options unchanged.
        if (!JsonNode.DeepEquals(FieldOptions(source.Field.Options), FieldOptions(recipe.Field)) ||
            !JsonNode.DeepEquals(
                JsonSerializer.SerializeToNode(source.Projection.Options, JsonDefaults.Options),
                JsonSerializer.SerializeToNode(recipe.Projection, JsonDefaults.Options)))
            throw new InvalidDataException(
                "Peak continuation cannot alter source budgets, widths, regularisation, morphology, lateral recipe or acceptance criteria.");
    }

    /// <summary>Fits one peak continuation from the locked parent, then compares.</summary>
    public static ScientificGaussianRefinementResult RefinePeak(
        Average2D source, ScientificGaussianRefinementRecipe recipe,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The source is validated before the recipe, so a corrupt parent fails before any recipe
        // check runs. Both hashes are taken before fitting so they can be compared after the child
        // is built.
        ct.ThrowIfCancellationRequested(); source.Validate(ct);
        ValidatePeakRecipe(source, recipe);
        var parentHash = ScientificReliability.Hash(source);
        var protected1 = ImmutableScienceSha256(source);
        var sourceReview = GaussianModelReview.Analyze(source, ct);
        var working = AnalysisRunner.Clone(source);
        // The returned recipe is this clone, the exact object the fit used, rather than the
        // caller's instance.
        var originalRecipe = AnalysisRunner.Clone(recipe);
        var grid = working.DisplayGrid();
        // The validator has already limited the protocol to these two, so the default arm only
        // guards against a protocol outside that pair.
        var field = originalRecipe.Field.Protocol switch
        {
            PeakFieldProtocol => DosyFieldFitter.ContinueExisting(
                grid, working.Axis, working.AxisMode, working.Field!, originalRecipe.Field,
                progress, ct),
            ResidualFieldProtocol => DosyFieldFitter.ContinueResidualExisting(
                grid, working.Axis, working.AxisMode, working.Field!, originalRecipe.Field,
                progress, ct),
            _ => throw new InvalidDataException("Unknown explicit peak-continuation protocol.")
        };
        // With zero or negative total amplitude no projection is fitted and the child keeps a null
        // Projection. Otherwise the projection is fitted from the new field, not the parent's.
        var projection = working.TotalAmplitude > 0
            ? DosyProjectionFitter.Fit(grid, working.Axis, working.AxisMode,
                originalRecipe.Projection, progress, ct, field, "model") : null;
        // The fitted products are checked against the same grid and axis before they are attached
        // to the child.
        field.Validate(); projection?.Validate(grid, working.Axis, working.AxisMode, field, "model");
        ct.ThrowIfCancellationRequested();
        working.ParentRevisionId = source.RevisionId;
        // Format "N" gives 32 hex digits without hyphens, so the child's identity differs from the
        // parent's.
        working.RevisionId = Guid.NewGuid().ToString("N");
        working.CreatedUtc = DateTimeOffset.UtcNow;
        working.Field = field; working.Projection = projection;
        working.Validate(ct);
        // The parent hash check catches any change the fit makes to the source. The
        // immutable-science hash excludes only the field, projection and identity properties, so
        // any other difference between child and parent throws.
        if (working.RevisionId == source.RevisionId ||
            working.ParentRevisionId != source.RevisionId ||
            working.InputSha256 != source.InputSha256 ||
            ImmutableScienceSha256(working) != protected1 ||
            ScientificReliability.Hash(source) != parentHash)
            throw new InvalidDataException(
                "Peak continuation changed scientific input or failed to create a detached child revision.");
        // The child is reviewed only after it has passed the identity and hash checks.
        var childReview = GaussianModelReview.Analyze(working, ct);
        ct.ThrowIfCancellationRequested();
        return new ScientificGaussianRefinementResult(
            working, originalRecipe, source.RevisionId, parentHash,
            protected1, sourceReview, childReview);
    }

    /// <summary>Creates a locked recipe bound to the exact saved parent averaging.</summary>
    public static ScientificGaussianRefinementRecipe CreateRecipe(Average2D source)
    {
        // Only a dictionary-v3-separable field qualifies. A V4 parent must go through
        // CreatePeakRecipe instead.
        ArgumentNullException.ThrowIfNull(source);
        if (source.Field is null || source.Projection is null || source.Field.Options.Protocol != "dictionary-v3-separable")
            throw new InvalidOperationException("Refinement requires an explicitly retained Gaussian field and side projection.");
        var field = AnalysisRunner.Clone(source.Field.Options);
        field.Protocol = FieldProtocol;
        // Only the protocols and the new refinement and mixture option objects are changed.
        // ValidateRecipe removes exactly these properties before it compares the options with the
        // parent's.
        field.Refinement = new DosyFieldRefinementOptions();
        var projection = AnalysisRunner.Clone(source.Projection.Options);
        projection.DecompositionProtocol = ProjectionProtocol;
        projection.MixtureOptions = new DosyProjectionMixtureOptions();
        // Unlike the peak recipe, no parent revision id or hash is set. Protocol and targets keep
        // the type's initial values, which ValidateRecipe must find equal to Protocol, "model" and
        // 0.06/0.012/0.03, or creation throws.
        var recipe = new ScientificGaussianRefinementRecipe { Field = field, Projection = projection };
        ValidateRecipe(source, recipe);
        return recipe;
    }

    /// <summary>Rejects weakened criteria or budget/morphology changes inside the explicit recipe surface.</summary>
    public static void ValidateRecipe(
        Average2D source, ScientificGaussianRefinementRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(recipe);
        if (source.Field is null || source.Projection is null || recipe.Field is null || recipe.Projection is null)
            throw new InvalidDataException("A complete parent model and explicit refinement recipe are required.");
        recipe.Field.Validate(); recipe.Projection.Validate();
        // Uses the same exact-equality target rule as the peak validator. The recipe must also
        // carry MixtureOptions and a Refinement, since Refine fits with both.
        if (recipe.Protocol != Protocol ||
            recipe.Field.Protocol != FieldProtocol || recipe.Field.Refinement is null ||
            recipe.Projection.MixtureOptions is null ||
            recipe.Projection.DecompositionProtocol != ProjectionProtocol ||
            recipe.SourceRepresentation != "model" ||
            recipe.GlobalErrorTarget != 0.06 || recipe.PositivePeakResidualTarget != 0.012 ||
            recipe.LateralErrorTarget != 0.03 ||
            source.Field.Options.TargetRelativeError != .06 || recipe.Field.TargetRelativeError != .06 ||
            Math.Max(source.Field.Options.MinimumPeakFraction * 2.0, source.Field.Options.TargetRelativeError * .2) != .012 ||
            Math.Max(recipe.Field.MinimumPeakFraction * 2.0, recipe.Field.TargetRelativeError * .2) != .012 ||
            source.Projection.Options.TargetError != .03 || recipe.Projection.TargetError != .03 ||
            source.Projection.SourceRepresentation != "model")
            throw new InvalidDataException("Refinement must retain the declared model envelope and unchanged 6% / 1.2% / 3% acceptance criteria.");
        // Serializes with the runtime type, so properties of a derived options type also take part
        // in the comparison.
        JsonObject Noncriterion(object value, params string[] excluded)
        {
            var json = JsonSerializer.SerializeToNode(value, value.GetType(), JsonDefaults.Options)!.AsObject();
            foreach (var name in excluded) json.Remove(name);
            return json;
        }
        // The saved field and projection options must match the recipe in everything except the
        // two properties each refinement replaces.
        var fieldEqual = JsonNode.DeepEquals(
            Noncriterion(source.Field.Options, "protocol", "refinement"),
            Noncriterion(recipe.Field, "protocol", "refinement"));
        var projectionEqual = JsonNode.DeepEquals(
            Noncriterion(source.Projection.Options, "decompositionProtocol", "mixtureOptions"),
            Noncriterion(recipe.Projection, "decompositionProtocol", "mixtureOptions"));
        if (!fieldEqual || !projectionEqual)
            throw new InvalidDataException("A Gaussian-only refinement cannot alter saved budgets, widths, prominence, regularisation or acceptance criteria.");
    }

    /// <summary>Compares all averaging science outside the replaceable model products and identity fields.</summary>
    public static string ImmutableScienceSha256(Average2D average)
    {
        // Key names must match the serialized names produced by JsonDefaults.Options, or the
        // property stays in the hash and a legitimate child fails the check.
        var json = JsonSerializer.SerializeToNode(average, JsonDefaults.Options)!.AsObject();
        foreach (var key in new[] { "field", "projection", "revisionId", "parentRevisionId", "createdUtc" }) json.Remove(key);
        return ScientificReliability.Hash(json);
    }

    /// <summary>Fits one refinement child and reviews both parent and child models.</summary>
    public static ScientificGaussianRefinementResult Refine(
        Average2D source, ScientificGaussianRefinementRecipe recipe,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested(); source.Validate(ct);
        ValidateRecipe(source, recipe);
        var parentHash = ScientificReliability.Hash(source);
        var protectedHash = ImmutableScienceSha256(source);
        var sourceReview = GaussianModelReview.Analyze(source, ct);
        var working = AnalysisRunner.Clone(source);
        var fittedRecipe = AnalysisRunner.Clone(recipe);
        var grid = working.DisplayGrid();
        // Unlike RefinePeak there is a single fit path, and the projection uses the recipe's
        // SourceRepresentation, which validation has fixed to "model".
        var field = DosyFieldFitter.RefineExisting(grid, working.Axis, working.AxisMode,
            working.Field!, fittedRecipe.Field, progress, ct);
        var projection = working.TotalAmplitude > 0
            ? DosyProjectionFitter.Fit(grid, working.Axis, working.AxisMode, fittedRecipe.Projection,
                progress, ct, field, fittedRecipe.SourceRepresentation)
            : null;
        field.Validate(); projection?.Validate(grid, working.Axis, working.AxisMode, field, fittedRecipe.SourceRepresentation);
        ct.ThrowIfCancellationRequested();
        working.ParentRevisionId = source.RevisionId; working.RevisionId = Guid.NewGuid().ToString("N");
        working.CreatedUtc = DateTimeOffset.UtcNow; working.Field = field; working.Projection = projection;
        working.Validate(ct);
        // Same post-fit guarantees as RefinePeak: a fresh child id, an unchanged input hash,
        // unchanged protected science and an untouched parent.
        if (working.ParentRevisionId != source.RevisionId || working.RevisionId == source.RevisionId ||
            working.InputSha256 != source.InputSha256 ||
            ImmutableScienceSha256(working) != protectedHash ||
            ScientificReliability.Hash(source) != parentHash)
            throw new InvalidDataException("Refinement changed scientific input or failed to create a detached child revision.");
        var childReview = GaussianModelReview.Analyze(working, ct);
        ct.ThrowIfCancellationRequested();
        return new(working, fittedRecipe, source.RevisionId, parentHash, protectedHash, sourceReview, childReview);
    }
}
