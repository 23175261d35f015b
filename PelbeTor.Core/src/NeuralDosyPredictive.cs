/*
 * Builds a training-only predictive refinement on top of a native neural DOSY revision. The
 * parent's b levels are split into three training/held-out folds, and native inference runs once
 * per fold. Each ppm column is then fitted to the full data and to each fold across a descending
 * ratio grid, and each candidate is scored by squared error on the held-out rows. RefineAsync runs
 * the fold inferences and then calls RefineFromFolds, which binds the folds, selects one candidate
 * per column in Column and wraps the result in a hashed revision. Validate replays the same steps
 * from a saved revision and requires each recomputed fit, trial and column to be equivalent to
 * what was stored.
 */
using System.Diagnostics.CodeAnalysis; using System.Globalization; using System.Security.Cryptography; using System.Text; using System.Text.Json; using MathNet.Numerics.LinearAlgebra; using MathNet.Numerics.LinearAlgebra.Double;

namespace PelbeTor.Core;

// scientific: predictive physical refinement, training-only three-fold priors, fixed-lambda held-out prediction, frozen deterministic NNLS; legacy results are not migrated.
public static class NeuralDosyPredictive
{
    // scientific: held-out-prior support/resource gate, fixed ratio grid.
    private const long MaximumCoefficientEntries = 2_000_000L;
    /// <summary>
    /// Stored in each fold request's preparation evidence and required to match in Validate, so
    /// saved evidence is tied to this fold scheme.
    /// </summary>
    private const string Protocol = "training-only-three-fold-neural-prior-v1";
    /// <summary>
    /// Fourteen ratios in descending order: 100, 10, 1, 0.1, down to 1e-10 (i = 0..12), then 0.
    /// Because 0 is always last, the final trial of every column is the lambda-zero NNLS reference,
    /// and Validate relies on that. The descending order also lets each ridge solve warm-start from
    /// the solution for the next-larger lambda.
    /// </summary>
    private static readonly double[] Ratios = Enumerable.Range(0, 13).Select(i => Math.Pow(10d,2-i)).Append(0d).ToArray();
    private static string Hash(object value)=>ScientificReliability.Hash(value);
    /// <summary>
    /// Deep copy by a System.Text.Json round trip, so later work cannot alter the caller's objects;
    /// only what the serializer writes and reads survives the copy.
    /// </summary>
    private static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that the condition holds after the call,
    /// so checks such as revisions is not null carry forward.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)]bool condition,string message){if(!condition)throw new InvalidDataException(message);}
    /// <summary>
    /// Accepts only an original native revision. Its request hash must equal the SHA-256 of the
    /// UTF-8 JSON of Input, its runner hash must match Output.Runtime, it must carry no earlier
    /// refinement, and it must use the ascending-ppm protocol.
    /// </summary>
    private static void CheckNative(NeuralDosyRevision r)
    {
        Require(r.Schema=="pelbetor.neural-dosy.revision.v1"&&!string.IsNullOrWhiteSpace(r.Product),"Invalid native parent metadata.");
        r.Input.Validate(true);r.Output.Validate(r.Input,r.RequestSha256);
        // Convert.ToHexString yields uppercase hex, so the stored RequestSha256 must use the same
        // casing to compare equal.
        Require(r.RequestSha256==Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(r.Input)))&&
            r.Output.Runtime.GetProperty("RunnerSha256").GetString()==r.RunnerSha256,"Native request/runner binding differs; no predictive refinement performed.");
        Require(r.PhysicalRefinement is null&&r.PredictiveRefinement is null,"Seleccione una revisión neuronal original. / Select an original native neural review.");
        Require(r.Output.Protocol=="shift-b-linear30-ppm-ascending-v2","Predictive refinement requires the explicit ascending-ppm native protocol; legacy results are not migrated.");
        r.QualityAssessment?.Validate(r.Input,r.Output);
    }
    /// <summary>
    /// Resource gate applied before any kernel work. Example: 100 ppm columns × 256 bins × 14
    /// ratios × 4 = 1,433,600 entries, which passes; 150 columns gives 2,150,400 and is rejected
    /// instead of trimmed.
    /// </summary>
    private static void CheckResources(NeuralDosyRequest input,NeuralDosyPhysicalOptions options)
    {
        options.Validate();input.Validate(true);
        // With 9 levels the interior positions 1..7 split as 2, 3 and 2 held-out rows, leaving 7,
        // 6 and 7 training rows, so no fold trains on fewer than six.
        Require(input.BSi.Length>=9,"Se requieren al menos 9 niveles b distintos para tres particiones con seis observaciones de entrenamiento. / At least 9 distinct b levels are required for three folds with six training observations.");
        Require((long)input.Ppm.Length*options.Bins*Ratios.Length*4<=MaximumCoefficientEntries,"La evidencia predictiva excedería el límite de recursos. Revise explícitamente el número de columnas o el eje D; no se descartan datos automáticamente. / Predictive evidence would exceed its resource limit. Explicitly review column count or D support; no data are dropped automatically.");
    }
    /// <summary>
    /// Deterministic partition by b order rather than by row order. The smallest and largest b
    /// (sorted positions 0 and n−1) are never held out.
    /// </summary>
    public static NeuralDosyFoldPartition[] BuildFolds(NeuralDosyRequest input)
    {
        input.Validate(true);Require(input.BSi.Length>=9,"Predictive refinement requires at least 9 distinct measured b levels.");
        var sorted=Enumerable.Range(0,input.BSi.Length).OrderBy(i=>input.BSi[i]).ToArray();
        return Enumerable.Range(0,3).Select(fold=>{
            // scientific: fold 0/1/2 = middle sorted b positions, completely sorted.
            int[] held=Enumerable.Range(1,sorted.Length-2).Where(position=>position%3==fold).Select(position=>sorted[position]).Order().ToArray();
            // Training rows are every original row not held out, kept in ascending row-index
            // order. CreateFoldRequest and BindFolds both depend on that order.
            int[] training=Enumerable.Range(0,sorted.Length).Except(held).ToArray();
            return new NeuralDosyFoldPartition(fold,training,held);
        }).ToArray();
    }
    /// <summary>
    /// Produces the exact request a fold's native inference must have used. BindFolds hashes it and
    /// compares it with each fold revision's input, so any change here invalidates saved folds.
    /// </summary>
    public static NeuralDosyRequest CreateFoldRequest(NeuralDosyRevision parent,int foldIndex)
    {
        if(foldIndex<0||foldIndex>2)throw new ArgumentOutOfRangeException(nameof(foldIndex));
        var partition=BuildFolds(parent.Input)[foldIndex];var input=Clone(parent.Input);
        // Only b values and spectra are subset, with each spectrum row copied. Ppm and all
        // spectral columns are kept whole, so fold outputs align column by column with the parent.
        return input with {BSi=partition.TrainingIndices.Select(i=>input.BSi[i]).ToArray(),
            SignedSpectra=partition.TrainingIndices.Select(i=>input.SignedSpectra[i].ToArray()).ToArray(),
            SourceLabel=input.SourceLabel+$" · predictive training fold {foldIndex+1}/3",
            PreparationEvidence=input.PreparationEvidence+$"; "+Protocol+$"; original training row indices=[{string.Join(",",partition.TrainingIndices)}]; original held-out row indices=[{string.Join(",",partition.HeldOutIndices)}]; all spectral columns retained; no held-out amplitudes used for this inference; endpoints always training."};
    }
    public static async Task<NeuralDosyRevision> RefineAsync(NeuralDosyRevision parent,NeuralDosyPhysicalOptions options,
        NeuralDosyRuntimeOptions runtime,CancellationToken ct=default,IProgress<string>? progress=null)
    {
        // Checks run before any inference, so an unusable parent or an oversize problem fails
        // before the three native runs start.
        ct.ThrowIfCancellationRequested();CheckNative(parent);CheckResources(parent.Input,options);
        // The installed runner script must hash to the parent's runner hash. Otherwise the fold
        // priors would come from a different preparation than the parent prior.
        var snapshot=Clone(parent);Require(TraceabilityService.ComputeFileSha256(runtime.RunnerScript)==snapshot.RunnerSha256,
            "El runner del padre difiere del instalado. Cree una revisión neuronal nueva; no se mezclan preparaciones. / Parent runner differs from installed runner. Create a new native neural review; preparations are not mixed.");
        // Folds run one after another from the snapshot, each with its own training-only request.
        // Cancellation is checked between runs.
        var folds=new NeuralDosyRevision[3];for(int fold=0;fold<3;fold++){ct.ThrowIfCancellationRequested();
            progress?.Report($"Predictive AI · training-only native inference {fold+1}/3");
            folds[fold]=await NeuralDosyService.RunAsync(CreateFoldRequest(snapshot,fold),runtime,snapshot.Product,ct,null);}
        // The CPU-bound refinement runs on the thread pool with the same token, so the caller is
        // not blocked during per-column solves.
        return await Task.Run(()=>RefineFromFolds(snapshot,options,folds,ct,progress),ct);
    }
    /// <summary>
    /// Checks that each fold revision is a native result for exactly the expected training rows,
    /// with the parent's product, runner, protocol, checkpoint and source files. Each fold's
    /// squared largest singular value is recorded as its lambda scale.
    /// </summary>
    private static NeuralDosyPredictiveFold[] BindFolds(NeuralDosyRevision parent,NeuralDosyRevision[] revisions,double[] d)
    {
        Require(revisions is not null&&revisions.Length==3,"Exactly three native training-fold revisions are required.");
        var partitions=BuildFolds(parent.Input);var result=new NeuralDosyPredictiveFold[3];
        for(int i=0;i<3;i++){var r=revisions[i];CheckNative(r);
            Require(Hash(r.Input)==Hash(CreateFoldRequest(parent,i)),"Fold request differs from the exact original training rows or spectral context.");
            Require(r.Product==parent.Product&&r.RunnerSha256==parent.RunnerSha256&&r.Output.Protocol==parent.Output.Protocol&&
                r.Output.CheckpointSha256==parent.Output.CheckpointSha256&&Hash(r.Output.SourceFiles)==Hash(parent.Output.SourceFiles),
                "Fold native method, runner or source checkpoint differs from parent.");
            // S[0] is the largest singular value, so its square is the spectral norm squared of
            // the fold kernel. Fold lambdas are ratio × this value, which scales them with each
            // fold's own kernel.
            var k=NeuralDosyPhysical.Kernel(r.Input,d);result[i]=new(i,partitions[i].TrainingIndices,partitions[i].HeldOutIndices,r,Hash(r),Math.Pow(k.Svd(false).S[0],2));}
        return result;
    }
    private static NeuralDosyPhysicalTrial Reference(Matrix<double> k,Vector<double> y,double[] p,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Unregularized NNLS on the observed column; the prior p is passed only to Assess.
        var actual=MatlabCompatibleNnls.Solve(k,y,ct,null,10000);
        // Exit flag 1 is recorded as completed and anything else as iteration-limit. The iteration
        // count is outer plus inner iterations, and the budget is infinite because this fit
        // defines the budget.
        var f=NeuralDosyPhysical.Assess(k,y,p,0,0,actual.X,actual.ExitFlag==1?"completed":"iteration-limit",actual.OuterIterations+actual.InnerIterations,double.PositiveInfinity);
        Require(f.NumericallyConverged,"Uncertified NNLS reference; no predictive result adopted.");return f;
    }
    private static NeuralDosyPhysicalTrial Solve(Matrix<double> k,Matrix<double> gram,Vector<double> y,double[] p,double scale,double ratio,double[]? initial,double budget,CancellationToken ct)
    {
        // Ratio 0 reuses the NNLS reference and marks it within budget, since it is the fit the
        // budget is derived from.
        if(ratio==0)return Reference(k,y,p,ct) with {WithinReferenceBudget=true};
        // Ridge toward the prior with lambda = ratio × spectral scale. The initial weights
        // warm-start the solve from the previous, larger ratio.
        double lambda=ratio*scale;var first=NeuralDosyPhysical.Ridge(gram,k.TransposeThisAndMultiply(y),p,lambda,initial,ct);
        return NeuralDosyPhysical.Assess(k,y,p,lambda,ratio,first.Weights,first.Status,first.Iterations,budget);
    }
    /// <summary>
    /// Scores one candidate. Each fold's weights, fitted without that fold's held-out rows, predict
    /// those rows through the full kernel.
    /// </summary>
    private static NeuralDosyPredictiveTrial Trial(NeuralDosyPhysicalTrial full,NeuralDosyPhysicalTrial[] foldFits,NeuralDosyPredictiveFold[] folds,Matrix<double> k,Vector<double> y,bool supportedPrior)
    {
        var r=new NeuralDosyPredictiveFoldTrial[3];double score=0;
        for(int i=0;i<3;i++){var fit=foldFits[i];var w=DenseVector.OfArray(fit.Weights);
            // k.Row(row) uses original row indices, which is why HeldOutIndices keeps original
            // numbering rather than sorted positions.
            var pred=folds[i].HeldOutIndices.Select(row=>k.Row(row).DotProduct(w)).ToArray();
            double error=pred.Select((value,j)=>Math.Pow(value-y[folds[i].HeldOutIndices[j]],2)).Sum();r[i]=new(i,fit,pred,error);score+=error;}
        // Score = total held-out squared error / yᵀy, floored at 1e-300 for a zero column.
        // Example: fold errors 0.02, 0.01 and 0.03 with yᵀy = 2 give 0.03.
        score/=Math.Max(y.DotProduct(y),1e-300);Require(double.IsFinite(score),"Nonfinite predictive score; no result adopted.");
        // Eligible only if the full fit and every fold fit converged, the full fit stays within
        // the reference budget, and either lambda is 0 or all priors are supported.
        return new NeuralDosyPredictiveTrial(full,r,score,full.NumericallyConverged&&full.WithinReferenceBudget&&foldFits.All(f=>f.NumericallyConverged)&&(full.Lambda==0||supportedPrior));
    }
    private static NeuralDosyPredictiveColumn Column(int index,double ppm,double[] prior,NeuralDosyPriorAudit audit,
        NeuralDosyPredictivePrior[] foldPriors,NeuralDosyPhysicalTrial reference,
        NeuralDosyPredictiveTrial[] trials,Matrix<double> k,Vector<double> y)
    {
        // scientific: held-out score selection; ties go to the smallest lambda ratio.
        Require(trials.All(t=>t.NumericallyConverged),"Un candidato del protocolo predictivo no tiene certificado numérico completo; no se adopta otra λ para ocultarlo. Revise el diagnóstico. / A predictive candidate lacks a complete numerical certificate; no alternative lambda is adopted to hide it. Review the diagnostic.");
        // Eligibility may remove candidates, but the lambda-zero trial is eligible whenever it
        // converges within budget, so an unsupported prior still leaves the NNLS reference.
        var certified=Enumerable.Range(0,trials.Length).Where(i=>trials[i].SelectionEligible).ToArray();
        Require(certified.Length>0,"No certified predictive candidate; no result adopted.");
        double min=certified.Min(i=>trials[i].HeldOutScore);
        // Scores within a relative 1e-12 of the minimum count as ties, and the smallest ratio
        // wins. Example: if ratio 0.1 and ratio 0 both score 0.05, ratio 0 is chosen.
        int selected=certified.Where(i=>trials[i].HeldOutScore<=min+1e-12*Math.Max(min,1e-300)).MinBy(i=>trials[i].FullFit.LambdaRatio);
        var fit=trials[selected];var coefficient=DenseVector.OfArray(fit.FullFit.Weights);
        // Fixed caveats attached to every column. Later additions depend on the selected fit, the
        // prior audit and the coefficients at the grid ends.
        var warnings=new List<string>{"scientific-acceptance-unknown","noise-compatibility-unknown","conditional-on-acquired-bmin-not-I0",
            "unchanged-nnls-residual-budget-not-measured-noise","training-only-neural-priors","bmin-bmax-anchors-never-held-out",
            "cv-selects-lambda-not-unbiased-outer-validation","heldout-score-does-not-establish-D-identifiability"};
        if(!fit.UsesNeuralPrior)warnings.Add("lambda-zero-physical-only-reference-not-neural-output");
        if(audit.MappedAmountBeforeNormalization<=0||foldPriors.Any(p=>p.Audit.MappedAmountBeforeNormalization<=0))warnings.Add("unsupported-full-or-fold-neural-prior-only-lambda-zero-compared");
        if(audit.NegativeCount>0)warnings.Add("negative-native-output-preserved-not-positive-prior");
        if(audit.ZeroPositiveCount>0||audit.OutOfGridPositiveCount>0)warnings.Add("unsupported-native-prior-amount-excluded-not-clamped");
        // A positive coefficient at the first or last D bin is flagged, since amount may lie
        // beyond the grid.
        if(coefficient[0]>0)warnings.Add("positive-amount-at-lower-grid-boundary");if(coefficient[^1]>0)warnings.Add("positive-amount-at-upper-grid-boundary");
        // The stored budget is recomputed from the reference residual, so it matches fullBudget in
        // RefineFromFolds. The full prediction is K × selected coefficients.
        return new(index,ppm,prior,audit,foldPriors,reference,trials,selected,1.05*reference.ResidualL2,1e-10*Math.Max(1,y.L2Norm()),
            (k*coefficient).ToArray(),coefficient[0],coefficient[^1],warnings.ToArray());
    }
    public static NeuralDosyRevision RefineFromFolds(NeuralDosyRevision parent,NeuralDosyPhysicalOptions options,
        NeuralDosyRevision[] nativeFolds,CancellationToken ct=default,IProgress<string>? progress=null)
    {
        ct.ThrowIfCancellationRequested();CheckNative(parent);CheckResources(parent.Input,options);
        // The parent and fold revisions are cloned so the hashes and the returned revision cannot
        // be affected by later caller changes.
        var snapshot=Clone(parent);var folds=Clone(nativeFolds);var d=NeuralDosyPhysical.Grid(options);
        // The D grid must be finite, positive and strictly increasing. Example: 1e-10, 2e-10,
        // 2e-10 is rejected for the repeated value.
        Require(d.All(v=>double.IsFinite(v)&&v>0)&&d.Zip(d.Skip(1)).All(pair=>pair.First<pair.Second),"Invalid reviewed predictive grid.");
        var boundFolds=BindFolds(snapshot,folds,d);
        var kernel=NeuralDosyPhysical.Kernel(snapshot.Input,d);var gram=kernel.TransposeThisAndMultiply(kernel);
        // Full-kernel lambda scale, computed once and shared by every column.
        double spectral=Math.Pow(kernel.Svd(false).S[0],2);
        var foldKernels=boundFolds.Select(f=>NeuralDosyPhysical.Kernel(f.NativeRevision.Input,d)).ToArray();
        var foldGrams=foldKernels.Select(matrix=>matrix.TransposeThisAndMultiply(matrix)).ToArray();
        var columns=new List<NeuralDosyPredictiveColumn>();
        for(int c=0;c<snapshot.Input.Ppm.Length;c++){ct.ThrowIfCancellationRequested();
            if(progress is not null)progress.Report($"AI + predictive physical · {c+1}/{snapshot.Input.Ppm.Length} · all {snapshot.Input.BSi.Length} signed acquisitions");
            // Observed is this column across all signed acquisitions. The prior maps the parent's
            // native mean for the column onto grid d, with an audit of what could not be mapped.
            var observed=NeuralDosyPhysical.Observed(snapshot.Input,c);var (prior,audit)=NeuralDosyPhysical.Prior(snapshot.Output.MeasuredDSi,snapshot.Output.Mean[c],d);
            var foldPriors=boundFolds.Select(f=>NeuralDosyPhysical.Prior(f.NativeRevision.Output.MeasuredDSi,f.NativeRevision.Output.Mean[c],d)).ToArray();
            var foldObserved=boundFolds.Select(f=>NeuralDosyPhysical.Observed(f.NativeRevision.Input,c)).ToArray();
            var reference=Reference(kernel,observed,prior,ct);
            // Example: reference residual 0.2 with ‖y‖ = 50 gives a budget of 0.21 + 5e-9.
            // Regularized full fits above this are ineligible.
            double fullBudget=1.05*reference.ResidualL2+1e-10*Math.Max(1,observed.L2Norm());
            reference=reference with{WithinReferenceBudget=reference.ResidualL2<=fullBudget};
            var foldReferences=Enumerable.Range(0,3).Select(fold=>Reference(foldKernels[fold],foldObserved[fold],foldPriors[fold].Prior,ct)).ToArray();
            // Neural ratios are tried only if the full prior and all three fold priors map a
            // positive amount onto the grid. Otherwise the column uses NNLS alone.
            bool supported=audit.MappedAmountBeforeNormalization>0&&foldPriors.All(p=>p.Audit.MappedAmountBeforeNormalization>0);
            // Warm starts begin at the priors and are replaced by each candidate's weights as the
            // ratios descend.
            var foldTrials=new List<NeuralDosyPredictiveTrial>();double[]? full=prior;var foldFull=foldPriors.Select(p=>p.Prior).ToArray();
            var candidates=supported?Ratios:[0.0];
            foreach(double ratio in candidates){ct.ThrowIfCancellationRequested();
                // For ratio 0 the already-certified reference is reused instead of solving again.
                var fullFit=ratio==0?reference:Solve(kernel,gram,observed,prior,spectral,ratio,full,fullBudget,ct);
                full=fullFit.Weights;
                var folds3=new NeuralDosyPhysicalTrial[3];for(int fold=0;fold<3;fold++){
                    // Each fold has its own budget from its own NNLS reference. Only the full-fit
                    // budget enters eligibility in Trial.
                    double foldBudget=1.05*foldReferences[fold].ResidualL2+1e-10*Math.Max(1,foldObserved[fold].L2Norm());
                    folds3[fold]=ratio!=0
                        ? Solve(foldKernels[fold],foldGrams[fold],foldObserved[fold],foldPriors[fold].Prior,
                            boundFolds[fold].KernelSpectralNormSquared,ratio,foldFull[fold],foldBudget,ct)
                        : foldReferences[fold] with{WithinReferenceBudget=true};
                    foldFull[fold]=folds3[fold].Weights;}
                foldTrials.Add(Trial(fullFit,folds3,boundFolds,kernel,observed,supported));}
            columns.Add(Column(c,snapshot.Input.Ppm[c],prior,audit,foldPriors.Select((value,i)=>new NeuralDosyPredictivePrior(i,value.Prior,value.Audit)).ToArray(),reference,foldTrials.ToArray(),kernel,observed));}
        // Both parent hashes come from the snapshot before CreatedUtc changes. Validate rebuilds
        // that parent by restoring ParentCreatedUtc and clearing the refinement.
        var evidence=new NeuralDosyPredictiveRefinement{ParentCreatedUtc=snapshot.CreatedUtc,ParentRevisionSha256=Hash(snapshot),
            InputFingerprint=snapshot.Input.Fingerprint,NativeOutputSha256=Hash(snapshot.Output),Options=options with{},MeasuredDSi=d,
            Ppm=snapshot.Input.Ppm.ToArray(),KernelSpectralNormSquared=spectral,Folds=boundFolds,Columns=columns.ToArray()};
        // The evidence hash covers all other fields. Validate recomputes it with this field
        // emptied, so it must be set last.
        evidence=evidence with{EvidenceSha256=Hash(evidence)};
        var revision=snapshot with{CreatedUtc=DateTimeOffset.UtcNow,PredictiveRefinement=evidence};ct.ThrowIfCancellationRequested();
        // The new revision is checked as saved before it is returned, so a result that would not
        // replay is never handed out.
        evidence.Validate(revision);return revision;
    }
    /// <summary>
    /// Rejects saved fits whose ratio, lambda, iteration count or status are outside what this code
    /// produces, then reassesses the stored weights from scratch. The stored trial must be
    /// equivalent to that reassessment.
    /// </summary>
    private static NeuralDosyPhysicalTrial VerifyFit(NeuralDosyPhysicalTrial old,Matrix<double> k,Vector<double> y,double[] p,double scale,double ratio,double budget)
    {
        Require(old.LambdaRatio==ratio&&NeuralDosyPhysical.RelativeNear(old.Lambda,scale*ratio)&&old.SolverIterations is>=0 and<=100000&&old.SolverStatus is "completed" or "iteration-limit" or "factorization-failed" or "nonfinite-passive-solution","Predictive trial method/order/resource metadata differs.");
        var certified=NeuralDosyPhysical.Assess(k,y,p,old.Lambda,ratio,old.Weights,old.SolverStatus,old.SolverIterations,budget);
        Require(NeuralDosyPhysical.Equivalent(certified,old),"Predictive coefficient certificate, residual or budget differs.");
        return certified;
    }
    internal static void Validate(NeuralDosyPredictiveRefinement saved,NeuralDosyRevision revision)
    {
        // Restoring the parent timestamp and clearing the refinement rebuilds the snapshot that
        // RefineFromFolds hashed.
        var parent=revision with{CreatedUtc=saved.ParentCreatedUtc,PredictiveRefinement=null};CheckNative(parent);CheckResources(parent.Input,saved.Options);
        Require(saved.Schema=="pelbetor.neural-dosy.predictive.v1"&&saved.Protocol==Protocol&&saved.Status=="requires-review"&&
            saved.ParentRevisionSha256==Hash(parent)&&
            saved.InputFingerprint==parent.Input.Fingerprint&&saved.NativeOutputSha256==Hash(parent.Output)&&
            saved.EvidenceSha256==Hash(saved with{EvidenceSha256=""})&&NeuralDosyPhysical.Equivalent(saved.MeasuredDSi,NeuralDosyPhysical.Grid(saved.Options))&&
            saved.Ppm.SequenceEqual(parent.Input.Ppm)&&saved.Columns.Length==saved.Ppm.Length&&saved.Folds.Length==3,
            "Predictive evidence, native parent, reviewed support or method changed.");
        // Saved fold revisions are bound again against freshly built fold requests, so tampered
        // training rows or changed scales fail here.
        var folds=BindFolds(parent,saved.Folds.Select(f=>f.NativeRevision).ToArray(),saved.MeasuredDSi);
        Require(NeuralDosyPhysical.Equivalent(folds,saved.Folds),"Predictive fold evidence differs from exact training rows, hashes or scales.");
        var kernel=NeuralDosyPhysical.Kernel(parent.Input,saved.MeasuredDSi);double spectral=Math.Pow(kernel.Svd(false).S[0],2);
        Require(NeuralDosyPhysical.Near(spectral,saved.KernelSpectralNormSquared),"Predictive full kernel scale mismatch.");
        var foldKernels=folds.Select(f=>NeuralDosyPhysical.Kernel(f.NativeRevision.Input,saved.MeasuredDSi)).ToArray();
        for(int c=0;c<saved.Columns.Length;c++){var saved_=saved.Columns[c];var observed=NeuralDosyPhysical.Observed(parent.Input,c);
            var (prior,audit)=NeuralDosyPhysical.Prior(parent.Output.MeasuredDSi,parent.Output.Mean[c],saved.MeasuredDSi);
            var foldPriors=folds.Select(f=>NeuralDosyPhysical.Prior(f.NativeRevision.Output.MeasuredDSi,f.NativeRevision.Output.Mean[c],saved.MeasuredDSi)).ToArray();
            var foldObserved=folds.Select(f=>NeuralDosyPhysical.Observed(f.NativeRevision.Input,c)).ToArray();
            // The budget is rebuilt from the saved reference residual, and VerifyFit then confirms
            // that residual by reassessment.
            double fullBudget=1.05*saved_.Reference.ResidualL2+1e-10*Math.Max(1,observed.L2Norm());
            var fullReference=VerifyFit(saved_.Reference,kernel,observed,prior,spectral,0,fullBudget);
            Require(fullReference.NumericallyConverged,"Archived predictive NNLS reference uncertified.");
            bool supported=audit.MappedAmountBeforeNormalization>0&&foldPriors.All(v=>v.Audit.MappedAmountBeforeNormalization>0);
            // The trial count must equal the number of candidates, so a column with an unsupported
            // prior cannot carry neural-ratio trials.
            var candidates=supported?Ratios:[0.0];Require(saved_.Trials.Length==candidates.Length,"Predictive candidate sequence incomplete or unsupported prior claims neural influence.");
            Require(saved_.Trials[^1].Folds.Length==3,"Missing fold NNLS evidence.");
            // The last trial is always ratio 0, so its fold fits are the fold NNLS references the
            // fold budgets come from.
            var foldReferences=saved_.Trials[^1].Folds.Select(f=>f.Fit).ToArray();
            var rebuiltTrials=new List<NeuralDosyPredictiveTrial>();
            for(int t=0;t<candidates.Length;t++){var trial=saved_.Trials[t];Require(trial.Folds.Length==3,"Missing predictive trial folds.");
                var full=VerifyFit(trial.FullFit,kernel,observed,prior,spectral,candidates[t],fullBudget);
                var fits=new NeuralDosyPhysicalTrial[3];for(int fold=0;fold<3;fold++){
                    double foldBudget=1.05*foldReferences[fold].ResidualL2+1e-10*Math.Max(1,foldObserved[fold].L2Norm());
                    fits[fold]=VerifyFit(trial.Folds[fold].Fit,foldKernels[fold],foldObserved[fold],foldPriors[fold].Prior,folds[fold].KernelSpectralNormSquared,candidates[t],foldBudget);
                    if(t==candidates.Length-1)Require(fits[fold].NumericallyConverged,"Uncertified saved fold NNLS reference.");
                }
                rebuiltTrials.Add(Trial(full,fits,folds,kernel,observed,supported));
                Require(NeuralDosyPhysical.Equivalent(rebuiltTrials[^1],trial),"Predictive held-out prediction, score or eligibility changed.");}
            // The ratio-0 trial's full fit must equal the independently verified reference.
            Require(NeuralDosyPhysical.Equivalent(fullReference,rebuiltTrials[^1].FullFit),"Predictive lambda-zero candidate does not match the NNLS reference.");
            // Column selection is rerun on the rebuilt trials, so the saved choice, warnings and
            // prediction must follow from the verified fits.
            Require(NeuralDosyPhysical.Equivalent(Column(c,parent.Input.Ppm[c],prior,audit,foldPriors.Select((value,i)=>new NeuralDosyPredictivePrior(i,value.Prior,value.Audit)).ToArray(),fullReference,rebuiltTrials.ToArray(),kernel,observed),saved_),"Predictive prior, selected candidate, diagnostics or full prediction changed.");}
    }
    /// <summary>
    /// Summary text. "es" gives Spanish with es-ES formatting, and any other language value gives
    /// English with en-GB. The residual shown is the largest relative residual among the selected
    /// full fits.
    /// </summary>
    public static string Describe(NeuralDosyRevision revision,string language)
    {
        bool es=language=="es";var p=revision.PredictiveRefinement;if(p is null)return es?"Sin refinamiento predictivo.":"No predictive refinement.";
        var c=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");
        return (es?"IA + AJUSTE FÍSICO PREDICTIVO · REVISIÓN NECESARIA. ":"AI + PREDICTIVE PHYSICAL REFINEMENT · REVIEW REQUIRED. ")+
            p.Columns.Count(c=>c.UsesNeuralPrior)+"/"+p.Columns.Length+(es?" columnas con prior; ":" columns with prior; ")+
            p.Columns.Count(c=>!c.UsesNeuralPrior)+(es?" sólo NNLS (λ=0). ":" NNLS only (λ=0). ")+(es?"Residuo relativo máximo: ":"Maximum relative residual: ")+p.Columns.Max(c=>c.Selected.FullFit.RelativeResidualL2).ToString("P2",c)+"."+"\n"+
            (es?"Tres particiones: cada prior usa sólo adquisiciones de entrenamiento. b mínimo y máximo siempre entrenan; los puntos interiores seleccionan λ, no son una validación externa. Se mantienen los 23 puntos cuando los hay, sus signos y el límite 1,05 × NNLS. No demuestra soporte D, ruido compatible ni especies; no calcula Mn/Mw/PDI.":"Three folds: each prior uses training acquisitions only. Minimum and maximum b always train; interior points select lambda, not an external validation. All acquired signed points and the 1.05 × NNLS limit remain. This establishes neither D support, noise compatibility nor species; no Mn/Mw/PDI is calculated.");
    }
}
