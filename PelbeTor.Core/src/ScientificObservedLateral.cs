/*
 * Builds, checks and applies an observed-support lateral refinement to a saved average whose
 * projection is a model-envelope Gaussian mixture fit. CreateRecipe discovers censored observed
 * supports before any fitting and binds them into a recipe, together with hashes of the parent
 * average, projection and field. ValidateRecipe re-derives those supports and hashes and rejects
 * any difference. Refine refits the projection from a cloned average and adopts the candidate only
 * on a strictly lower relative error, recording both projections and the decision in an audit on a
 * new revision. ValidateAudit later replays the same checks against a stored projection.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace PelbeTor.Core;

/// <summary>Observed-support lateral correction attached to an existing mixture model-envelope projection.</summary>
public static class ScientificObservedLateral
{
    /// <summary>
    /// Written into the cloned options by CreateRecipe; ValidateOptions requires both the recipe's
    /// Protocol and its projection's DecompositionProtocol to equal it.
    /// </summary>
    public const string Protocol = "gaussian-mixture-lobes-observed-support-v2";

    /// <summary>
    /// A null source, a non-dictionary field, an already observed-support or audited projection, a
    /// non-model representation, fewer than six axis points or an Observed array whose length
    /// differs from Axis all give false.
    /// </summary>
    public static bool CanRefine(Average2D? source)
        => source?.Field is { IsDictionary:true } && source.Projection is { IsMixtureLobes:true,IsObservedSupport:false } p
           && p.SourceRepresentation == "model" && p.ObservedSupportAudit is null
           && p.Options.DecompositionProtocol == "gaussian-mixture-lobes-v1" && p.Options.MixtureOptions is not null
           && p.Axis.Length >= 6 && p.Observed.Length == p.Axis.Length;

    public static ScientificObservedLateralRecipe CreateRecipe(Average2D source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!CanRefine(source)) throw new InvalidOperationException("A saved model-envelope mixture projection without an earlier observed-support attempt is required.");
        // Only the protocol and ObservedSupportOptions are changed here, and these are the two
        // keys that ValidateOptions strips before comparing with the parent options, so every
        // other setting must carry over unchanged.
        var options=AnalysisRunner.Clone(source.Projection.Options)!; options.DecompositionProtocol=Protocol; options.ObservedSupportOptions=new();
        // Supports come from the parent grid and field before any fit, so the geometry cannot be
        // tuned to a fit result.
        var supports=DosyProjectionObservedSupport.Discover(source.DisplayGrid(),source.Axis,source.AxisMode,options,source.Field,"model");
        if (supports.Length==0) throw new InvalidOperationException("No observed endpoint has supported monotone inward half-height geometry; no candidate or fit is created.");
        var recipe=new ScientificObservedLateralRecipe{ParentAverageRevisionId=source.RevisionId,ParentAverageSha256=ScientificReliability.Hash(source),ParentProjectionSha256=ScientificReliability.Hash(source.Projection),PreservedFieldSha256=ScientificReliability.Hash(source.Field),Projection=options,CensoredSupports=supports};
        // The new recipe is validated at once, so one that breaks the fixed targets or option
        // equality is never returned.
        ValidateRecipe(source,recipe); return recipe;
    }
    public static void ValidateRecipe(Average2D source,ScientificObservedLateralRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(source);ArgumentNullException.ThrowIfNull(recipe);
        // Any edit to the source after the recipe was made changes its revision id or one of the
        // three hashes and fails here.
        if(!CanRefine(source)||recipe.ParentAverageRevisionId!=source.RevisionId||recipe.ParentAverageSha256!=ScientificReliability.Hash(source)||recipe.ParentProjectionSha256!=ScientificReliability.Hash(source.Projection)||recipe.PreservedFieldSha256!=ScientificReliability.Hash(source.Field))throw new InvalidDataException("Observed lateral recipe must bind the exact saved mean, projection and unchanged field.");
        ValidateOptions(source.Projection,source.Field,recipe);
        // Discovery is run again with the recipe's options; an empty result, or one whose hash
        // differs from the frozen supports, is rejected.
        var supports=DosyProjectionObservedSupport.Discover(source.DisplayGrid(),source.Axis,source.AxisMode,recipe.Projection,source.Field,"model");
        if(supports.Length==0||ScientificReliability.Hash(supports)!=ScientificReliability.Hash(recipe.CensoredSupports))throw new InvalidDataException("Observed lateral geometry must be frozen from the original and active saved projections, not chosen after fitting.");
    }
    static void ValidateOptions(DosyProjectionModel parent,DosyGaussianField field,ScientificObservedLateralRecipe recipe)
    {
        recipe.Projection.Validate();
        // Serialises options to JSON and drops the two keys the refinement may change, so
        // DeepEquals compares everything else.
        JsonObject comparable(DosyProjectionOptions o){var n=JsonSerializer.SerializeToNode(o,JsonDefaults.Options)!.AsObject();n.Remove("decompositionProtocol");n.Remove("observedSupportOptions");return n;}
        // The targets are fixed exactly: 6% global, 1.2% peak residual, 3% lateral. The peak
        // figure is the larger of twice MinimumPeakFraction and a fifth of TargetRelativeError, so
        // for example a MinimumPeakFraction of 0.01 gives 0.02 and fails.
        if(recipe.Protocol!=Protocol||recipe.SourceRepresentation!="model"||parent.SourceRepresentation!="model"||parent.IsObservedSupport||parent.ObservedSupportAudit is not null||parent.Options.DecompositionProtocol!="gaussian-mixture-lobes-v1"||recipe.Projection.DecompositionProtocol!=Protocol||recipe.GlobalErrorTarget!=0.06||recipe.PositivePeakResidualTarget!=0.012||recipe.LateralErrorTarget!=0.03||field.Options.TargetRelativeError!=0.06||Math.Max(2*field.Options.MinimumPeakFraction,.2*field.Options.TargetRelativeError)!=0.012||parent.Options.TargetError!=0.03||recipe.Projection.TargetError!=0.03)throw new InvalidDataException("Observed support retains model-envelope representation and strict 6% / 1.2% / 3% criteria.");
        if(!JsonNode.DeepEquals(comparable(parent.Options),comparable(recipe.Projection)))throw new InvalidDataException("Closed anchors, capacities, seed, numerical effort and tolerances must remain unchanged.");
    }
    public static ScientificObservedLateralResult Refine(Average2D source,ScientificObservedLateralRecipe recipe,IProgress<string>? progress=null,CancellationToken ct=default)
    {
        // Snapshots the source hash, the immutable-science hash and a model review before fitting,
        // for the after-the-fact checks and the before/after result.
        ct.ThrowIfCancellationRequested();source.Validate(ct);ValidateRecipe(source,recipe);var parentRevision=ScientificReliability.Hash(source);var science=ScientificGaussianRefinement.ImmutableScienceSha256(source);var before=GaussianModelReview.Analyze(source,ct);
        var candidateAverage=AnalysisRunner.Clone(source)!;var frozenRecipe=AnalysisRunner.Clone(recipe)!;
        // The fit uses the frozen recipe's projection options and the candidate's own field with
        // the "model" representation.
        var candidate=DosyProjectionFitter.Fit(candidateAverage.DisplayGrid(),candidateAverage.Axis,candidateAverage.AxisMode,frozenRecipe.Projection,progress,ct,candidateAverage.Field,"model");ct.ThrowIfCancellationRequested();
        // Strictly lower only: a candidate error of 0.031 against a parent error of 0.031 keeps
        // the parent projection.
        var adopted=candidate.RelativeError<source.Projection.RelativeError;
        var audit=new ScientificObservedLateralAudit{Recipe=frozenRecipe,ParentProjection=AnalysisRunner.Clone(source.Projection)!,CandidateProjection=AnalysisRunner.Clone(candidate)!,CandidateAdopted=adopted,Decision=adopted?"strict_lateral_error_improvement_only":"no_strict_improvement_parent_projection_retained"};
        // The kept projection has both audit slots cleared before the new audit is attached. The
        // revision gets a fresh 32-character "N" GUID and links back to the source revision.
        candidateAverage.Projection=WithoutCurrentAudit(adopted?candidate:source.Projection);candidateAverage.Projection.ObservedSupportAudit=audit;candidateAverage.ParentRevisionId=source.RevisionId;candidateAverage.RevisionId=Guid.NewGuid().ToString("N");candidateAverage.CreatedUtc=DateTimeOffset.UtcNow;
        // The refinement must leave the source hash, the immutable science and the field hash
        // exactly as they were.
        candidateAverage.Validate(ct);if(ScientificReliability.Hash(source)!=parentRevision||ScientificGaussianRefinement.ImmutableScienceSha256(candidateAverage)!=science||ScientificReliability.Hash(candidateAverage.Field)!=frozenRecipe.PreservedFieldSha256)throw new InvalidDataException("Observed lateral refinement changed the saved field, data, axes, factors or source state.");
        var after=GaussianModelReview.Analyze(candidateAverage,ct);ct.ThrowIfCancellationRequested();return new(candidateAverage,frozenRecipe,audit,before,after);
    }
    internal static void ValidateAudit(DosyProjectionModel retained,DosyMapResult map,double[] axis,string mode,DosyGaussianField? field,string representation)
    {
        // A projection without an observed-support audit passes without any check.
        var a=retained.ObservedSupportAudit;if(a is null)return;
        // Rejects audits nested inside audited projections, candidates that are not
        // observed-support, revision ids that are not 32 characters and parent hashes that do not
        // match.
        if(field is null||a.Schema!="pelbetor.observed-lateral-audit.v1"||retained.LateralRefinementAudit is not null||a.ParentProjection.ObservedSupportAudit is not null||a.CandidateProjection.ObservedSupportAudit is not null||a.CandidateProjection.LateralRefinementAudit is not null||!a.CandidateProjection.IsObservedSupport||a.Recipe.ParentAverageRevisionId.Length!=32||!IsHash(a.Recipe.ParentAverageSha256)||a.Recipe.ParentProjectionSha256!=ScientificReliability.Hash(a.ParentProjection)||a.Recipe.PreservedFieldSha256!=ScientificReliability.Hash(field))throw new InvalidDataException("Observed lateral audit has invalid identity, recursive candidate or current-history relabelling.");
        a.ParentProjection.Validate(map,axis,mode,field,representation);a.CandidateProjection.Validate(map,axis,mode,field,representation);ValidateOptions(a.ParentProjection,field,a.Recipe);
        // Recomputes the adoption decision and its label from the two stored errors. The retained
        // model, with its audits cleared, must hash the same as the chosen projection.
        if(ScientificReliability.Hash(a.CandidateProjection.Options)!=ScientificReliability.Hash(a.Recipe.Projection)||ScientificReliability.Hash(a.CandidateProjection.SupportAudit!.CensoredSupports)!=ScientificReliability.Hash(a.Recipe.CensoredSupports)||a.CandidateAdopted!=(a.CandidateProjection.RelativeError<a.ParentProjection.RelativeError)||a.Decision!=(a.CandidateAdopted?"strict_lateral_error_improvement_only":"no_strict_improvement_parent_projection_retained")||ScientificReliability.Hash(WithoutCurrentAudit(retained))!=ScientificReliability.Hash(WithoutCurrentAudit(a.CandidateAdopted?a.CandidateProjection:a.ParentProjection)))throw new InvalidDataException("Observed lateral audit decision, frozen geometry or retained model differs from its exact evidence.");
    }
    /// <summary>
    /// Clears both audit fields on a clone so that projections can be hashed and compared apart
    /// from their audits.
    /// </summary>
    static DosyProjectionModel WithoutCurrentAudit(DosyProjectionModel model){var c=AnalysisRunner.Clone(model)!;c.ObservedSupportAudit=null;c.LateralRefinementAudit=null;return c;}
    /// <summary>
    /// Accepts only 64 characters of digits or uppercase A–F; lowercase hex fails.
    /// </summary>
    static bool IsHash(string s)=>s.Length==64&&s.All(c=>c is (>='0'and<='9')or(>='A'and<='F'));
}

/// <summary>
/// Recipe for a field-level observed-support revision. Its target defaults match the 6% / 1.2% / 3%
/// criteria enforced for the lateral recipe.
/// </summary>
public sealed record ScientificObservedSupportRecipe
{
    public string Protocol{get;init;}="gaussian-observed-support-revision-v1";
    public string ParentAverageRevisionId{get;init;}="";
    public string ParentAverageSha256{get;init;}="";
    public string ParentFieldSha256{get;init;}="";
    public string ParentProjectionSha256{get;init;}="";
    public DosyFieldOptions Field{get;init;}=new();
    public DosyProjectionOptions Projection{get;init;}=new();
    public DosyFieldObservedRow[] ObservedRows{get;init;}=[];
    public string SourceRepresentation{get;init;}="model";
    public double GlobalErrorTarget{get;init;}=0.06;
    public double PositivePeakResidualTarget{get;init;}=0.012;
    public double LateralErrorTarget{get;init;}=0.03;
}
/// <summary>
/// Carries the new average, its recipe and audit, plus the model reviews from before and after the
/// revision.
/// </summary>
public sealed record ScientificObservedSupportResult(Average2D Average,ScientificObservedSupportRecipe Recipe,GaussianFieldObservedSupportAudit Audit,GaussianModelReviewResult Before,GaussianModelReviewResult After);
