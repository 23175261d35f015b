/*
 * Replays the sealed solver recipe of a validated exchange package and publishes the result as a
 * new derived package revision that keeps its parent. RunAsync snapshots the package and may
 * revise its calibration. It reads the signal, checks the engine and numerical environment, then
 * either reuses cached evidence or recomputes the reliability review. RunFromOriginalsAsync wraps
 * RunAsync: it first re-extracts processed-frequency originals, then binds that extraction
 * evidence to the replay result. ValidateEvidence checks every evidence object built or loaded
 * here, so stale or inconsistent results are rejected before they are cached or returned.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public static class ScientificExchangeReplay {
    /// <summary>Rerun solver recipes only on exactly retained processed-frequency originals.</summary>
    public static async Task<ScientificExchangeReplayResult> RunFromOriginalsAsync(ScientificExchangePackage package,
        ScientificExchangeReplayOptions? options = null, CancellationToken ct = default, IProgress<string>? progress = null) {
        ct.ThrowIfCancellationRequested();
        package.Validate(ct);
        // Only version-2 packages with a sealed processed extraction recipe qualify; a package
        // lacking either fails here instead of being treated as an attenuation-only replay.
        ScientificExchange.Require(package.Manifest.Schema=="pelbetor.scientific-exchange.v2"
            && package.Manifest.ProcessedExtraction is not null,
            "Original replay requires a version-2 package with a reviewed, sealed processed extraction recipe. "
            + "Attenuation-only packages are not silently upgraded.");
        // Calibration revision is rejected in this path, so the extracted originals and the
        // replayed signal refer to the same unrevised source context.
        ScientificExchange.Require(options?.ReplacementSignal is null && options?.ReplacementCalibration is null,
            "Revise calibration explicitly before original replay; this operation does not change source or correction context.");
        progress?.Report("Re-reading exact retained processed-frequency bytes and fixed signed region");
        // Extraction runs on the thread pool with the same token, so a cancellation before it
        // starts skips the work.
        ScientificProcessedExtractionResult extraction=await Task.Run(()=>ScientificExchange.ExtractProcessedOriginals(package,ct),ct);
        ct.ThrowIfCancellationRequested();
        // RunAsync validates, snapshots and replays independently. Any cache it writes holds its
        // own evidence, which carries no OriginalExtraction.
        ScientificExchangeReplayResult result=await RunAsync(package,options,ct,progress);
        ScientificExchangeReplayEvidence evidence=result.Evidence with { OriginalExtraction=extraction.Evidence };
        // Validation now also checks the extraction: its signal hash must equal the replayed
        // InputHash, and its observation response must equal the review input intensities exactly.
        ValidateEvidence(evidence);
        ScientificReviewRecord review=ScientificReviewRecord.CreateForAcquisition("exchange-replay",evidence.InputHash,
            evidence,package.Manifest.Synthetic);
        // The review record RunAsync appended is swapped for one built from the extraction-bound
        // evidence, matched by Id, and the parent relationship is relabelled.
        ScientificExchangePackage derived=result.DerivedPackage with { Manifest=result.DerivedPackage.Manifest with {
            Parent=result.DerivedPackage.Manifest.Parent with { Relationship="processed-original-replay" },
            RetainedReviews=result.DerivedPackage.Manifest.RetainedReviews.Where(r=>r.Id!=result.Review.Id).Append(review).ToArray() }};
        derived.Validate(ct);
        ct.ThrowIfCancellationRequested();
        return new ScientificExchangeReplayResult(derived,review,evidence);
    }

    /// <summary>
    /// Builds a content-addressed key from hashes of everything that can change the result. That
    /// covers manifest fingerprint, inputs, recipe, calibration, originals, metadata, the archived
    /// engine and environment, and this machine's current numerical environment. The executed
    /// engine fingerprint is not part of the key; RunAsync checks it against the cached evidence
    /// instead.
    /// </summary>
    public static string CacheKey(ScientificExchangePackage package,CancellationToken ct=default) {
        package.Validate(ct);
        ScientificExchangeManifest m=package.Manifest;
        return ScientificCheckpoint.Key(new {
            Schema="pelbetor.scientific-exchange.v1",
            Context="pelbetor.scientific-exchange-replay.v1",
            m.Fingerprint,m.InputHash,
            RecipeHash=ScientificReliability.Hash(m.Recipe),
            CalibrationHash=ScientificReliability.Hash(m.Calibration),
            OriginalEngineHash=m.Engine.Fingerprint,
            OriginalEnvironment=m.Engine.NumericalEnvironment,
            CurrentNumericalEnvironment=ScientificExchange.CurrentNumericalEnvironment(),
            OriginalsHash=ScientificReliability.Hash(m.Originals),
            MetadataHash=ScientificReliability.Hash(m.Metadata)});
    }

    /// <summary>
    /// Validates, snapshots and optionally revises the package, then gates on engine changes and
    /// collects diagnostics. It then obtains the review from the cache or by computing it, checks
    /// the environment, seals the evidence, and builds the derived revision. The environment is
    /// checked three times (after computing, after saving, before returning), so a mid-run provider
    /// change publishes nothing.
    /// </summary>
    public static async Task<ScientificExchangeReplayResult> RunAsync(ScientificExchangePackage package,
        ScientificExchangeReplayOptions? options = null, CancellationToken ct = default, IProgress<string>? progress = null) {
        ct.ThrowIfCancellationRequested();
        package.Validate(ct);
        // One coherent in-memory snapshot is replayed and linked. Any later file edit/removal cannot alter
        // the backend input or the local bytes retained in this completed revision.
        ScientificExchangePackage source=package.Snapshot();
        // A null options value behaves like default options: no cache, no replacement, no engine
        // change allowed.
        options??= new ScientificExchangeReplayOptions();
        // Both replacement values must be null or both set; supplying only one throws.
        ScientificExchange.Require((options.ReplacementSignal is null)==(options.ReplacementCalibration is null),
            "Replacement calibration and signal context must be supplied together.");
        if(options.ReplacementSignal is not null)
            source=ScientificExchange.Revise(source,source.Manifest.Recipe,null,options.ReplacementCalibration,options.ReplacementSignal);
        WorkbenchSignal signal=source.ReadSignal(ct);
        ScientificExchangeRecipe recipe=source.Manifest.Recipe;
        ScientificExchangeEngine engine=ScientificExchange.CurrentEngine();
        ScientificExchangeNumericalEnvironment numericalEnvironment=engine.NumericalEnvironment;
        // Any difference in fingerprint, protocol or numerical environment between the archived
        // engine and the current one counts as a change, and the call throws unless
        // AllowEngineChange is set.
        bool changedEngine=source.Manifest.Engine!=engine;
        if(changedEngine&&!options.AllowEngineChange)
            throw new InvalidOperationException("Retained calculation engine/protocol/numerical environment differs or its historical environment is unknown. "
                +"Preserve the original; explicitly authorize a NEW replay revision. Cached historical results are not reused as current results.");
        // The key comes from the possibly revised source, so a recalibrated replay never matches a
        // cache entry from the unrevised package.
        string key=CacheKey(source,ct);
        string recipeHash=ScientificReliability.Hash(recipe),calibrationHash=ScientificReliability.Hash(source.Manifest.Calibration);
        // Diagnostics start from the archived ones; each gap found below adds a warning instead of
        // failing the replay.
        var diagnostics=source.Manifest.Diagnostics.ToList();
        if(!source.Manifest.Originals.Any(o=>o.Role=="retained-original"))
            diagnostics.Add(new("original-vendor-files-not-retained","warning","No original vendor files were retained. Replay is limited to the exact conserved attenuation and optional measured operator/noise, not spectral or FID processing."));
        if(signal.ObservationModel is null)
            diagnostics.Add(new("operator-inferred-simple-b","warning","No explicit acquisition operator retained: only the existing exponential kernel in the measured b coordinates is replayed. Grouping or acquisition-sequence validity is not reconstructed."));
        if(signal.NoiseModel is null&&signal.ObservationModel?.Noise is null)
            diagnostics.Add(new("noise-unknown","warning","No adequate declared noise model. Statistical noise compatibility remains unknown; residual/error diagnostics do not establish it."));
        if(changedEngine)
            diagnostics.Add(new("engine-changed","warning","Explicitly authorized new computational engine revision. "
                +"The archived engine/result remains historical; parity or experimental validation is not implied."));
        // A missing archived environment is reported as unknown and never counts as a mismatch;
        // only a recorded, differing environment produces the changed-environment warning.
        if(source.Manifest.Engine.NumericalEnvironment is null)
            diagnostics.Add(new("historical-environment-unknown","warning","The archived numerical backend, framework, architecture and parallelism were not recorded. "
                +"They remain unknown, not retrospectively replaced with this machine."));
        else if(source.Manifest.Engine.NumericalEnvironment!=numericalEnvironment)
            diagnostics.Add(new("numerical-environment-changed","warning",
                "Numerical provider, parallelism, runtime, architecture or processor environment changed. "
                +"This is an explicitly authorized new revision and a separate cache context."));
        diagnostics.Add(new("validation-boundaries","information","Execution, numerical convergence, noise compatibility, identifiability and experimental validation are distinct. Replay repeats computation, not experimental validation."));
        ScientificExchangeReplayEvidence? cached=null;
        // Caching is opt-in: with no CacheDirectory, every run recomputes and nothing is saved.
        ScientificCheckpoint? checkpoint=options.CacheDirectory is null?null:new(options.CacheDirectory);
        if(checkpoint is not null) {
            progress?.Report("Checking content-addressed scientific replay cache");
            cached=await checkpoint.LoadAsync<ScientificExchangeReplayEvidence>(key,ct);
            // A loaded entry must pass the full structural validation before its bindings are
            // compared.
            if(cached is not null) ValidateEvidence(cached);
            // A cache hit whose provenance fields disagree with the current source, recipe,
            // calibration, engines or environments throws instead of falling back to
            // recomputation, so a corrupt or colliding entry halts the replay.
            if(cached is not null) ScientificExchange.Require(
                cached.ParentId==source.Manifest.Id&&cached.ParentManifestHash==source.Manifest.Fingerprint
                &&cached.InputHash==source.Manifest.InputHash&&cached.RecipeHash==recipeHash&&cached.CalibrationHash==calibrationHash
                &&cached.OriginalEngineHash==source.Manifest.Engine.Fingerprint
                &&cached.ExecutedEngineHash==engine.Fingerprint&&cached.CacheKey==key
                &&cached.SourceSynthetic==source.Manifest.Synthetic
                &&cached.OriginalEnvironment==source.Manifest.Engine.NumericalEnvironment
                &&cached.ExecutedEnvironment==numericalEnvironment,
                "Replay cache belongs to different inputs, recipe, calibration, engine, numerical environment or provenance; corrupt/stale cache is not reused.");
        }
        ct.ThrowIfCancellationRequested();
        ReliabilityReview review;
        // Cached reviews are copied so the derived revision does not share objects with the loaded
        // cache evidence.
        if(cached is not null) review=ScientificExchange.Copy(cached.Review);
        else review=await Task.Run(()=>ScientificReliability.Compare(signal,recipe.Methods,recipe.IncludeStability,progress,ct),ct);
        ct.ThrowIfCancellationRequested();
        // Compare may run for a long time; if the numerical environment changed meanwhile, the
        // computed review is discarded and neither cache nor revision is written.
        ScientificExchange.Require(ScientificExchange.CurrentNumericalEnvironment()==numericalEnvironment,
            "Numerical provider/runtime/parallelism changed during replay; no completed cache or derived review is published. "
            +"Retry under a fixed numerical environment.");
        // The boolean after the key records whether the review came from the cache; the timestamp
        // marks this execution even on a cache hit.
        var evidence=new ScientificExchangeReplayEvidence("pelbetor.scientific-exchange-replay.v1",source.Manifest.Id,source.Manifest.Fingerprint,
            source.Manifest.InputHash,recipeHash,calibrationHash,source.Manifest.Engine.Fingerprint,engine.Fingerprint,key,cached is not null,DateTimeOffset.UtcNow,review,diagnostics.ToArray()) {
            SourceSynthetic=source.Manifest.Synthetic,OriginalEnvironment=source.Manifest.Engine.NumericalEnvironment,ExecutedEnvironment=numericalEnvironment
        };
        ValidateEvidence(evidence);
        // Only freshly computed evidence is saved, so a cache hit never rewrites its entry.
        if(checkpoint is not null&&cached is null) await checkpoint.SaveAsync(key,evidence,ct);
        ct.ThrowIfCancellationRequested();
        ScientificExchange.Require(ScientificExchange.CurrentNumericalEnvironment()==numericalEnvironment,
            "Numerical environment changed before publishing the replay revision; historical inputs remain unchanged.");
        ScientificReviewRecord reviewRecord=ScientificReviewRecord.CreateForAcquisition("exchange-replay",evidence.InputHash,evidence,source.Manifest.Synthetic);
        // The derived package starts as a second snapshot of the source with the parent retained.
        // It then gets a new 32-hex Id, a creation time, the current engine, the appended review
        // record and the replay's diagnostic list.
        ScientificExchangePackage derived=ScientificExchange.RetainParent(source.Snapshot(),source);
        derived=derived with { Manifest=derived.Manifest with {
            Id=Guid.NewGuid().ToString("N"),CreatedUtc=DateTimeOffset.UtcNow,
            Parent=new(source.Manifest.Id,source.Manifest.Fingerprint,changedEngine?"engine-replay":"attenuation-replay"),
            Engine=engine,RetainedReviews=[..derived.Manifest.RetainedReviews,reviewRecord],Diagnostics=[..diagnostics] }};
        derived.Validate(ct);
        ct.ThrowIfCancellationRequested();
        ScientificExchange.Require(ScientificExchange.CurrentNumericalEnvironment()==numericalEnvironment,
            "Numerical environment changed before returning the completed replay revision.");
        return new(derived,reviewRecord,evidence);
    }

    /// <summary>
    /// Checks structural limits and bindings on replay evidence from any origin, fresh or cached.
    /// Every failed check throws through Require with a message naming the broken rule.
    /// </summary>
    public static void ValidateEvidence(ScientificExchangeReplayEvidence evidence) {
        ArgumentNullException.ThrowIfNull(evidence);
        // ParentId must be a GUID in the 32-digit "N" form that RunAsync uses for new Ids, and
        // each of the seven hashes must pass IsHash.
        ScientificExchange.Require(evidence.Schema=="pelbetor.scientific-exchange-replay.v1"
            && Guid.TryParseExact(evidence.ParentId,"N",out _)
            && new[]{evidence.ParentManifestHash,evidence.InputHash,evidence.RecipeHash,evidence.CalibrationHash,evidence.OriginalEngineHash,evidence.ExecutedEngineHash,evidence.CacheKey}.All(ScientificExchange.IsHash)
            && evidence.ExecutedUtc!=default && evidence.Review is not null && evidence.Diagnostics is not null && evidence.Diagnostics.Length<=256,
            "Invalid scientific replay evidence version, identifiers, hashes or result.");
        ReliabilityReview review=evidence.Review!;
        review.Input.Validate();
        ScientificProcessedExtractionEvidence? extraction=evidence.OriginalExtraction;
        // Evidence without extraction passes this check. When extraction is present, each of 6 to
        // 256 bins must select 2 to 10000 points, with one finite source response per bin. The
        // relative difference must lie in [0, 1e-10]: a difference of 2e-10 fails. Observations
        // must match the review input exactly, value by value.
        ScientificExchange.Require(extraction is null || (extraction.Schema=="pelbetor.processed-extraction-evidence.v1"
            && ScientificExchange.IsHash(extraction.RecipeHash) && ScientificExchange.IsHash(extraction.SourceBytesHash)
            && extraction.ExtractedSignalHash==evidence.InputHash && extraction.ReaderProtocol=="shared-processed-frequency-readers-v1"
            && extraction.Scope=="processed-frequency-signed-region-only" && extraction.OriginalAttenuationMatched
            && !extraction.ExperimentalValidation && !extraction.FidReconstructed && extraction.CorrectionApplicationsInExtraction==0
            && extraction.SelectedBinCounts is {Length:>=6 and <=256} && extraction.SelectedBinCounts.All(n=>n is>=2 and<=10000)
            && extraction.SourceResponse is not null && extraction.SourceResponse.Length==extraction.SelectedBinCounts.Length
            && extraction.SourceResponse.All(double.IsFinite) && extraction.ObservationResponse is not null
            && extraction.ObservationResponse.SequenceEqual(review.Input.Intensity)
            && double.IsFinite(extraction.MaximumRelativeDifference) && extraction.MaximumRelativeDifference>=0
            && extraction.MaximumRelativeDifference<=1e-10
            && extraction.Diagnostics is {Length:<=128} && extraction.Diagnostics.All(d=>d is not null)),
            "Invalid original processed extraction evidence or changed signed observations.");
        evidence.OriginalEnvironment?.Validate();evidence.ExecutedEnvironment?.Validate();
        // Binds the review to the attenuation replayed: its input fingerprint must equal the
        // evidence InputHash, with 1 to 8 method results and at most 8 stability entries.
        ScientificExchange.Require(review.Input.Fingerprint==evidence.InputHash && ScientificExchange.IsHash(review.InputHash)
            && review.Methods is {Length:>=1 and <=8} && review.Methods.All(m=>m is not null&&m.Settings is not null)
            && review.MethodStabilities is {Length:<=8} && review.MethodStabilities.All(s=>s is not null)
            && evidence.Diagnostics.All(d=>d is not null),"Replay result is not bound to the retained exact attenuation.");
        ScientificExchange.Text(review.Protocol,256,false);ScientificExchange.Text(review.Notice,20000,false);
        // Rebuilds the recipe from the stored method settings plus whether a stability result
        // exists, then compares its hash with the sealed RecipeHash. Any result from a different
        // solver setup therefore fails, even if all other fields look valid.
        ScientificExchangeRecipe recomputedRecipe=new(review.Methods.Select(m=>m.Settings).ToArray(),review.Stability is not null);
        ScientificExchange.ValidateRecipe(recomputedRecipe);
        ScientificExchange.Require(ScientificReliability.Hash(recomputedRecipe)==evidence.RecipeHash,
            "Replay result solver recipes do not match the sealed procedure.");
        foreach(MethodReview m in review.Methods) {
            // Axis and weights must pair one to one, with at most 512 points. Prediction may be
            // empty, meaning unavailable, but otherwise must cover every b value of the input.
            ScientificExchange.Require(m is not null&&ScientificExchange.IsHash(m.SettingsHash)&&m.Method==m.Settings.InversionMethod
                && m.Axis is not null&&m.Weights is not null&&m.Prediction is not null
                && m.Warnings is {Length:<=256}&&m.Axis.Length==m.Weights.Length
                && (m.Axis.Length<=512 && (m.Prediction.Length==0||m.Prediction.Length==review.Input.BSi.Length)),
                "Missing, oversized or incompatible replay method result.");
            ScientificExchange.Text(m.Status,20000,false);
            // Axis values must be positive and finite, weights finite and nonnegative. Optional
            // summaries may be null but never NaN or infinite.
            ScientificExchange.Require(m.Axis.All(v=>double.IsFinite(v)&&v>0)&&m.Weights.All(v=>double.IsFinite(v)&&v>=0)
                &&m.Prediction.All(double.IsFinite)&&new double?[]{m.MeanD,m.PeakD,m.MeanRhAngstrom,m.RelativeResidual,m.HeldOutError,m.EdgeFraction,m.ResidualCorrelation}.All(v=>!v.HasValue||double.IsFinite(v.Value)),
                "Nonfinite replay output must remain unavailable, not a saved numerical claim.");
            // Unconverged results are exempt. A converged one needs at least 64 axis points, a
            // full prediction and a finite positive weight sum, so all-zero weights fail.
            ScientificExchange.Require(!m.Converged||(m.Axis.Length>=64 && m.Prediction.Length==review.Input.BSi.Length
                && double.IsFinite(m.Weights.Sum()) && m.Weights.Sum()>0),"Converged replay method needs its full prediction and positive integrated distribution.");
            // Either direction is accepted as long as it is strict: [1,2,3] and [3,2,1] pass,
            // while [1,1,2] fails because of the repeated value.
            if(m.Axis.Length>1) ScientificExchange.Require(m.Axis.Zip(m.Axis.Skip(1)).All(p=>p.First<p.Second)
                ||m.Axis.Zip(m.Axis.Skip(1)).All(p=>p.First>p.Second),"Replay diffusion axis must be strictly oriented.");
            foreach(string warning in m.Warnings) ScientificExchange.Text(warning,20000,false);
            m.DistributionContract?.Validate();m.ForwardModel?.Validate();
            // A stored contract must describe D in 1e-9 m2/s, with centers equal to the axis and
            // integrated weights equal to the stored weights by exact double comparison, so any
            // rounding difference rejects the evidence.
            if(m.DistributionContract is not null) ScientificExchange.Require(
                m.DistributionContract.Quantity=="D"&&m.DistributionContract.AxisUnit=="1e-9 m2/s"
                &&m.DistributionContract.Centers.SequenceEqual(m.Axis.Select(d=>(double?)d))
                &&m.DistributionContract.GetIntegratedWeights().SequenceEqual(m.Weights),
                "Replay distribution contract differs from the stored axis/integrated amplitudes.");
        }
        // Each diagnostic code and message passes the Text check, and severity must be exactly
        // information, warning or error.
        foreach(ScientificExchangeDiagnostic diagnostic in evidence.Diagnostics) {
            ScientificExchange.Text(diagnostic.Code,256,false);ScientificExchange.Text(diagnostic.Message,20000,false);
            ScientificExchange.Require(diagnostic.Severity is "information" or "warning" or "error",
                "Invalid replay diagnostic severity.");
        }
    }
}
