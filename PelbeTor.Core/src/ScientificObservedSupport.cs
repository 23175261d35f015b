/*
 * Builds, checks and runs a revision of a saved Gaussian dictionary fit in which measured
 * original-cell support fixes the geometry of added components. CanRefine decides which saved
 * averages qualify. CreateRecipe proposes observed-support rows from the display grid, sets the
 * component budget to the current count plus the eligible rows, and binds hashes of the parent
 * average, field and projection. ValidateRecipe recomputes the proposal and hashes and undoes the
 * permitted edits to prove that nothing else changed. Refine needs a valid recipe: it continues
 * the field on a clone, refits the projection against the model, and checks that saved data and
 * lineage are unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>Saved-fit observed-boundary revision: measured original-cell support freezes geometry; residuals may add atoms only.</summary>
public static class ScientificObservedSupport
{
    public const string Protocol = "gaussian-observed-support-revision-v1";
    /// <summary>
    /// Returns true only for a dictionary field with no observed-support audit yet, one of the
    /// three listed algorithms and 1 to 128 components, at least three axis points and one ppm, and
    /// a model-sourced mixture-lobe projection with mixture options; a null source gives false
    /// because the null-conditional leaves field null and the pattern fails.
    /// </summary>
    public static bool CanRefine(Average2D source)
    {
        var field = source?.Field; var proj = source?.Projection;
        if (!(field is { IsDictionary:true, ObservedSupportAudit:null }&&
            (field.Algorithm is "nonnegative-multiscale-dictionary-ppm-logQ-v4-refined" or "nonnegative-fixed-v4-shape-peak-constrained-QP-v5" or "nonnegative-residual-recycled-peak-constrained-QP-v6")&&
            field.Components.Length>0&&field.Components.Length<=128&&source!.Axis.Length>=3&&source.Ppm.Length>=1&&proj is {IsMixtureLobes:true,IsObservedSupport:false,SourceRepresentation:"model"}&&
            proj.Options.MixtureOptions is not null)) return false;
        return true;
    }
    public static ScientificObservedSupportRecipe CreateRecipe(Average2D source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if(!CanRefine(source)) throw new InvalidOperationException("An unchanged saved V4/V5/V6 field and model-envelope mixture projection are required.");
        // Each proposed row carries an Eligible flag, and only eligible rows count toward the
        // added-slot budget.
        var proposed=GaussianFieldDictionary.ProposeObservedSupport(source.DisplayGrid(),source.Axis,source.Field);
        int accepted=proposed.Count(r=>r.Eligible);
        // Budget example: 100 existing components plus 20 eligible rows gives 120 and is allowed;
        // 200 plus 60 gives 260, which exceeds 256 and is rejected.
        if(accepted==0||source.Field.Components.Length+accepted>256)throw new InvalidOperationException("No eligible measured observed-support geometry, or the explicit256slot ceiling is exceeded; no fit is created.");
        var field=AnalysisRunner.Clone(source.Field.Options);
        // Clears the earlier refinement stages and sets MaximumComponents to the exact sum, which
        // ValidateRecipe re-derives and compares.
        field.Protocol="dictionary-v7-observed-boundary-support";field.Refinement=null;field.PeakRefinement=null;field.ResidualRefinement=null;field.ObservedSupport=new();field.MaximumComponents=source.Field.Components.Length+accepted;
        var proj=AnalysisRunner.Clone(source.Projection.Options);
        proj.DecompositionProtocol="gaussian-mixture-lobes-observed-support-v2";proj.ObservedSupportOptions=new();
        // The record with-expression copies the mixture options, replacing only the iteration and
        // start counts that ValidateRecipe permits.
        proj.MixtureOptions=proj.MixtureOptions! with { MaximumIterations=2000,StartsPerCandidate=12 };
        // The parent hashes tie the recipe to this exact saved state, so any later change to the
        // source makes ValidateRecipe throw.
        var recipe=new ScientificObservedSupportRecipe { ParentAverageRevisionId=source.RevisionId,ParentAverageSha256=ScientificReliability.Hash(source),ParentFieldSha256=ScientificReliability.Hash(source.Field),ParentProjectionSha256=ScientificReliability.Hash(source.Projection),Field=field,Projection=proj,ObservedRows=proposed};
        // A new recipe passes the same checks as one loaded from storage before it is returned.
        ValidateRecipe(source,recipe); return recipe;
    }
    public static void ValidateRecipe(Average2D source,ScientificObservedSupportRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(recipe);
        // CanRefine is checked again, so a source that already carries an observed-support audit
        // is refused here too.
        if(!CanRefine(source)||recipe.Protocol!=Protocol||recipe.ParentAverageRevisionId!=source.RevisionId||recipe.ParentAverageSha256!=ScientificReliability.Hash(source)||recipe.ParentFieldSha256!=ScientificReliability.Hash(source.Field)||recipe.ParentProjectionSha256!=ScientificReliability.Hash(source.Projection))
            throw new InvalidDataException("Observed-support recipe must bind this exact saved parent, field and projection.");
        recipe.Field.Validate();recipe.Projection.Validate();
        // The peak residual target is also re-derived from the source as max(2 ×
        // MinimumPeakFraction, 0.2 × TargetRelativeError); for example, a fraction of .003 and a
        // target of .06 give max(.006, .012) = .012.
        if(recipe.SourceRepresentation!="model"||recipe.GlobalErrorTarget!=.06||recipe.PositivePeakResidualTarget!=.012||recipe.LateralErrorTarget!=.03||recipe.Field.Protocol!="dictionary-v7-observed-boundary-support"||recipe.Field.TargetRelativeError!=.06||recipe.Field.MinimumPeakFraction!=.003||source.Field.Options.TargetRelativeError!=.06||Math.Max(2*source.Field.Options.MinimumPeakFraction,.2*source.Field.Options.TargetRelativeError)!=.012||recipe.Projection.DecompositionProtocol!="gaussian-mixture-lobes-observed-support-v2"||recipe.Projection.TargetError!=.03||source.Projection.Options.TargetError!=.03)
            throw new InvalidDataException("Observed-support revision retains strict6%/1.2%/3% criteria and model-envelope representation.");
        var proposed=GaussianFieldDictionary.ProposeObservedSupport(source.DisplayGrid(),source.Axis,source.Field);int accepted=proposed.Count(r=>r.Eligible);
        // Serializes projection options to JSON and drops the three properties the recipe may
        // change, so the deep comparison below covers every other option.
        JsonObject Comparable(DosyProjectionOptions v){var n=JsonSerializer.SerializeToNode(v,JsonDefaults.Options)!.AsObject();n.Remove("decompositionProtocol");n.Remove("observedSupportOptions");n.Remove("mixtureOptions");return n;}
        // The proposal is recomputed from the source and hash-compared with the stored rows, so
        // edited or reordered rows are rejected.
        if(accepted==0||
           recipe.Field.MaximumComponents!=source.Field.Components.Length+accepted||recipe.Field.MaximumComponents>256||
           ScientificReliability.Hash(proposed)!=ScientificReliability.Hash(recipe.ObservedRows)) throw new InvalidDataException("Every new fixed geometry and the derived budget must be frozen from measured original-cell support.");
        // Reverses the recipe's permitted edits on a clone by restoring the protocol, budget,
        // refinement stages and a null observed support from the source; a matching hash then
        // proves no other field option differs.
        var expectedField=AnalysisRunner.Clone(recipe.Field);expectedField.Protocol=source.Field.Options.Protocol;expectedField.MaximumComponents=source.Field.Options.MaximumComponents;expectedField.ObservedSupport=null;expectedField.Refinement=AnalysisRunner.Clone(source.Field.Options.Refinement);expectedField.PeakRefinement=AnalysisRunner.Clone(source.Field.Options.PeakRefinement);expectedField.ResidualRefinement=AnalysisRunner.Clone(source.Field.Options.ResidualRefinement);
        if(ScientificReliability.Hash(expectedField)!=ScientificReliability.Hash(source.Field.Options))throw new InvalidDataException("Field targets, regularization, global bounds and historical resources must remain unchanged except the exact added-slot budget.");
        var current=source.Projection.Options.MixtureOptions!;var frozen=recipe.Projection.MixtureOptions!;
        // Current effort above 2000 iterations or 12 starts is refused, so the fixed values never
        // lower the parent's effort, and the frozen options must equal the current ones with only
        // those two values replaced.
        if(!JsonNode.DeepEquals(Comparable(source.Projection.Options),Comparable(recipe.Projection))||current.MaximumIterations>2000||current.StartsPerCandidate>12||ScientificReliability.Hash(frozen)!=ScientificReliability.Hash(current with { MaximumIterations=2000,StartsPerCandidate=12 }))throw new InvalidDataException("Only the explicit observed-support policy and bounded2000/12 numerical effort may change in the lateral recipe; all closed anchors and criteria remain fixed.");
    }
    public static ScientificObservedSupportResult Refine(Average2D source,ScientificObservedSupportRecipe recipe,IProgress<string>? progress=null,CancellationToken ct=default)
    {
        // The source hashes are taken before any work so the final check can detect mutation, and
        // the source and recipe are cloned so the fitters write only to copies.
        ct.ThrowIfCancellationRequested();source.Validate(ct);ValidateRecipe(source,recipe);string before=ScientificReliability.Hash(source),scienceBefore=ScientificGaussianRefinement.ImmutableScienceSha256(source);var beforeReview=GaussianModelReview.Analyze(source,ct);var work=AnalysisRunner.Clone(source);var work_recipe=AnalysisRunner.Clone(recipe);
        var grid=work.DisplayGrid();DosyGaussianField field=DosyFieldFitter.ContinueObservedSupport(grid,work.Axis,work.AxisMode,source.Field,work_recipe.Field,progress,ct);
        // The audit keeps a copy of the parent projection so the lineage check can hash it against
        // the recipe.
        var audit=field.ObservedSupportAudit!;audit.ParentProjection=AnalysisRunner.Clone(source.Projection);audit.ParentProjectionSha256=work_recipe.ParentProjectionSha256;
        var proj=DosyProjectionFitter.Fit(grid,work.Axis,work.AxisMode,work_recipe.Projection,progress,ct,field,"model");
        // The result becomes a new revision linked to the source, with a fresh id and timestamp,
        // and is validated before the lineage checks.
        ct.ThrowIfCancellationRequested();work.Field=field;work.Projection=proj;work.ParentRevisionId=source.RevisionId;work.RevisionId=Guid.NewGuid().ToString("N");work.CreatedUtc=DateTimeOffset.UtcNow;work.Validate(ct);
        // Any change to the source, to the immutable science hash, to the input hash or to the
        // parent field and projection copies in the audit discards the result.
        if(ScientificReliability.Hash(source)!=before||ScientificGaussianRefinement.ImmutableScienceSha256(work)!=scienceBefore||work.ParentRevisionId!=source.RevisionId||work.RevisionId==source.RevisionId||work.InputSha256!=source.InputSha256||ScientificReliability.Hash(audit.ParentField)!=work_recipe.ParentFieldSha256||ScientificReliability.Hash(audit.ParentProjection)!=work_recipe.ParentProjectionSha256)throw new InvalidDataException("Observed support changed saved data, axes, factors, source models or detached lineage.");
        // Reviews from before and after are returned together so callers can compare model quality
        // across the revision.
        var afterReview=GaussianModelReview.Analyze(work,ct);ct.ThrowIfCancellationRequested();return new ScientificObservedSupportResult(work,work_recipe,audit,beforeReview,afterReview);
    }
}
