/*
 * Creates the calculation jobs for ramp-map batch items and supports a preventive reference
 * review. RampMapJobs returns a factory that creates one RampMapJob for each batch item. Each
 * job's delegates clone the map options and substitute a solver. If the resulting recipe hash
 * differs from the last one reviewed, they ask for scientific confirmation, then calculate that
 * item's experiments. EnsurePreventiveRecipeUnchanged throws when the session, study or editor
 * recipe changed. AnalyzeReferencePreflight combines a regional screening with transfer sources
 * read from an archived batch.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.Prime.App;

public partial class MainWindow
{

    /// <summary>
    /// The reviewedBatchRecipe parameter is captured by the returned lambda, so every job built by
    /// one factory shares it. Once a recipe hash is confirmed, later calculations with the same
    /// hash skip the review.
    /// </summary>
    Func<PrimeBatchItem,RampMapJob> RampMapJobs(PrimeStudy source,PrimeMapOptions options,string? reviewedBatchRecipe)=>item=>{
        async Task<RampMapSource> calculateWithOptions(DosyOptions solver,CancellationToken ct,IProgress<string> progress){
            // Cloning keeps the solver swap from altering the options shared by all jobs.
            var recipe=PrimeJson.Clone(options);
            recipe.Solver=AnalysisRunner.Clone(solver);
            // The diffusion inversion library is turned off for API grid solvers and for any
            // algorithm that differs from the editor's solver.
            if(recipe.Solver.IsApiGrid || !RampMapAlgorithmSelection.Matches(recipe.Solver,options.Solver))recipe.UseDiffusionInversionLibrary=false;
            // The hash is taken after these changes, so the review covers the recipe that will
            // actually run.
            var hash=PrimeJson.Hash(recipe);
            if(reviewedBatchRecipe!=hash){
                // Declining the review is reported as a cancellation, not as an error.
                if(!ReviewScientificConfigurationBeforeCalculation(recipe))throw new OperationCanceledException("Scientific configuration not confirmed.");
                reviewedBatchRecipe=hash;
            }
            return await PrimeRampMapBatch.CalculateAsync(source,recipe,item.Experiments,true,progress,ct);
        }
        async Task<RampMapSource> calculateWithAlgorithm(string algorithm,CancellationToken ct,IProgress<string> progress)=>
            await calculateWithOptions(RampMapAlgorithmSelection.Apply(options.Solver,algorithm),ct,progress);
        // The default calculation uses the "current" algorithm. The label combines experiments, Δ
        // in ms and temperature in K.
        return new RampMapJob(item.Experiments,$"{item.Experiments} · Δ {item.DeltaMs:G5} ms · {item.TemperatureK:G6} K",true,(ct,progress)=>calculateWithAlgorithm("current",ct,progress)){
            CalculateWithAlgorithm=calculateWithAlgorithm,
            CalculateWithOptions=calculateWithOptions,
            AcquisitionIdentity=ProcessingAcquisitionIdentity.Create(source.Root,item.Experiments,source.SourceProcessNumber)};
    };

    void EnsurePreventiveRecipeUnchanged(PrimeSession owner,string studyHash,string editorHash){
        // The session is compared by reference. The editor recipe is compared by hashing freshly
        // read options.
        if(!ReferenceEquals(owner,session) || Study.Fingerprint!=studyHash || PrimeJson.Hash(ReadOptions(true,null))!=editorHash)
            throw new InvalidOperationException("The acquisition/editor recipe changed during preventive review; review it again.");
    }

    static PrimeReferencePreflightReport AnalyzeReferencePreflight(PrimeStudy snapshot,PrimeMapOptions options,(double,double)[] ownRegions,bool hasOriginalPoint,string? archivedPath,CancellationToken ct){
        var item=PrimeReferencePreflight.Analyze(snapshot,options,"current",snapshot.Name,ownRegions,ct);
        if(hasOriginalPoint){
            var scope=BatchL("Las selecciones archivadas incluyen puntos originales normalizados. Este cribado regional no es su observable puntual: no se ofrece una propuesta de espacio D desde esas selecciones ni se amplía su huella. Los resultados guardados se consultan sin reextraerlos.",
                "Archived selections include normalized original points. This regional screening is not their point observable: no D-support proposal is offered from those selections and their footprint is not widened. Saved results are inspected without re-extraction.");
            // When archived selections contain original points, the diffusion proposal is dropped
            // and the diagnostic ppm list is emptied. The scope note is set as the scope and also
            // appended to the issues.
            item=item with{DiffusionProposal=null,DiagnosticPpm=Array.Empty<double>(),DiagnosticScope=scope,Issues=[..item.Issues,scope]};
        }
        var sources=Array.Empty<ReferenceFactorTransferSource>();
        var errors=new List<string>();
        // A blank or missing archive path gives no sources and no error.
        if(!string.IsNullOrWhiteSpace(archivedPath) && File.Exists(archivedPath)){
            // Cancellation is rethrown. The four listed exception types become error messages; any
            // other exception propagates.
            try{sources=PrimeReferenceFactorTransfers.ReadArchivedBatchSources(archivedPath,Environment.UserName,ct);}
            catch(OperationCanceledException){throw;}
            catch(Exception error) when(error is ArgumentException or InvalidDataException or InvalidOperationException or IOException){errors.Add(error.Message);}
        }
        return PrimeReferencePreflight.Assemble([item],sources,errors,ct);
    }
}
