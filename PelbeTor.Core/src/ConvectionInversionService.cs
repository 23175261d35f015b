/*
 * Runs a flow-corrected diffusion inversion for one audited signal, writes it as a revision folder
 * with a hash manifest, and checks that manifest again later. ExportAsync re-validates the audit,
 * the encoding rows and the chosen flow model. It then derives a reference factor from each
 * enabled standard and solves a kernel built by Kernel and RowFactors. The result must pass the
 * CheckFit, CdfDistance and Mean stability gates before anything is written. VerifyRevision reads
 * the COMPLETED.json that ExportAsync writes last, and ModelPassesChecks holds the residual and
 * stability thresholds shared by sample and reference models.
 */
using System.Diagnostics; 
using System.Globalization; 
using System.IO; 
using System.Text; 
using System.Text.Json; 
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;
/// <summary>
/// Stateless; every call gets what it needs through its parameters and the files on disk.
/// </summary>
public static class ConvectionInversionService
{
 /// <summary>
 /// There is one row per (ramp, gradient point), flattened in ramp order, and one column per axis
 /// value. Each entry is the row factor times exp(-b·D). The b values come from BScaled while
 /// RowFactors walks U, so rows line up only when both arrays have the same length in every ramp,
 /// which ExportAsync checks.
 /// </summary>
 public static Matrix<double>Kernel(FlowSignal signal,FlowModelFit model,double[]axis){
  var b=signal.Ramps.SelectMany(r=>r.BScaled).ToArray();var factors=RowFactors(signal,model);return Matrix<double>.Build.Dense(b.Length,axis.Length,(i,j)=>factors[i]*Math.Exp(-b[i]*axis[j]));}
 /// <summary>
 /// The factor for ramp i is its fitted amplitude Amplitudes[i] times the flow model evaluated at
 /// each U. Amplitudes are indexed by ramp position, so the model must have been fitted on exactly
 /// these ramps in this order.
 /// </summary>
 static double[]RowFactors(FlowSignal s,FlowModelFit m)=>s.Ramps.SelectMany((r,i)=>r.U.Select(u=>m.Amplitudes[i]*ConvectionDiagnostics.Flow(m.Model,m.Parameters,u))).ToArray();
 /// <summary>
 /// The gates run in order: the inputs, the audit schema and encoding, the sample flow model, each
 /// reference, the main fit, then model, grid, termFac and ramp-removal stability. Files are
 /// written only after every gate has passed, so any throw leaves no revision folder.
 /// </summary>
 public static async Task<FlowInversionResult>ExportAsync(FlowAudit audit,FlowInversionRequest request,string root,string language,CancellationToken ct){
  // The note is trimmed first, so whitespace padding does not count toward the 30 characters.
  if(request.ReviewNote.Trim().Length<30)throw new InvalidOperationException("Document physical encoding, extraction and stationary-flow review (at least 30 characters).");
  // Bins must be within 64–512 inclusive. Both bounds must be finite and positive, with the
  // maximum strictly above the minimum, because Grid takes their logarithms.
  if(!double.IsFinite(request.MinimumMeasuredD)||!double.IsFinite(request.MaximumMeasuredD)||request.MinimumMeasuredD<=0||request.MaximumMeasuredD<=request.MinimumMeasuredD||request.Bins<64||request.Bins>512)throw new InvalidDataException("Use 64–512 bins and positive measured-D bounds (10^-9 m²/s). These are explicit research inversion settings.");
  // The raw files are verified here and again just before writing. The schema must equal the
  // version-6 string exactly, so any other audit is rejected instead of migrated.
  ConvectionDataService.VerifyFiles(audit.Study.Files);if(audit.Schema!="resinatonce.flow.v6")throw new InvalidOperationException("Repeat this historical review: noise and model-comparison policy have changed.");
  // Re-check the version-6 preflight gates, not just the historical schema,
  // so obsolete ambiguous combinations cannot drift through this final path.
  ReferenceCombination.ValidateAcrossRamps(audit.Study.Request.Samples,audit.Study.Solvent,audit.Study.Request.Settings.ReferenceCombinationMode,true);foreach(var sm in audit.Study.Request.Samples)foreach(var rf in sm.References.Where(r=>r.Enabled))rf.Review.Validate(sm,rf,true);if(audit.Study.Nucleus!="1H"||InternalReferenceCatalogue.NormalizeSolvent(audit.Study.Solvent)!="CDCl3")throw new InvalidOperationException("Molecular masses require the reviewed 1H / CDCl3 viscosity-calibration model. Other matrices remain diagnostic only.");
  // The rebuilt configuration key must equal the audited one. Request.Signal must name exactly one
  // non-reference signal. Every signal needs one ramp per sample, and each ramp must be
  // moment-verified with BScaled and U sized to its parsed experiment list. c is the largest
  // absolute first moment and serves as the normalizer for U.
  if(audit.Study.Request.Encoding is null)throw new InvalidOperationException("Verified first moments are required; a g*d20 proxy cannot authorize corrected distributions.");ConvectionDataService.ValidateEncoding(audit.Study.Request);if(ConvectionDataService.Key(audit.Study.Request)!=audit.Study.ConfigurationKey)throw new InvalidDataException("Diagnostic configuration changed; repeat diagnosis.");var source=audit.Study.Signals.Single(s=>!s.IsReference&&s.Label==request.Signal);var b=audit.Study.Request.Encoding.Points;var c=b.Max(p=>Math.Abs(p.FirstMomentSecondsPerM));foreach(var sg in audit.Study.Signals){if(sg.Ramps.Length!=audit.Study.Request.Samples.Length)throw new InvalidDataException("Incomplete ramp coverage: "+sg.Label);for(int i=0;i<sg.Ramps.Length;i++){var r=sg.Ramps[i];var ids=ExperimentExpression.Parse(audit.Study.Request.Samples[i].ExperimentExpression);if(!r.MomentVerified||r.BScaled.Length!=ids.Length||r.U.Length!=ids.Length)throw new InvalidDataException("Unverified or mismatched encoding: "+sg.Label);for(int j=0;j<ids.Length;j++){
   // Each experiment must appear once among the encoding points. BScaled must equal B·1e-9 within
   // a relative 1e-4. U must equal 0.1·moment/c within 1e-10, so |U| never exceeds 0.1; a point
   // holding the largest moment maps to U = ±0.1.
   var p=b.Single(x=>x.Experiment==ids[j]);if(Math.Abs(p.BSecondsPerM2*1e-9-r.BScaled[j])>1e-4*Math.Max(1e-9,Math.Abs(r.BScaled[j]))||Math.Abs(0.1*p.FirstMomentSecondsPerM/c-r.U[j])>1e-10)throw new InvalidDataException("Encoding does not match the audited attenuation rows.");}}}
  // The second argument is true in every Analyze call in this method, for the sample and each
  // reference alike.
  var d=ConvectionDiagnostics.Analyze(source,true,ct);if(!d.CanReviewInversion)throw new InvalidOperationException("Correction not identifiable / requires review: "+string.Join("; ",d.Reasons));
  // Single throws if the requested model was not among the diagnosed models.
  var model=d.Models.Single(m=>m.Model==request.Model);var preferred=d.Models.Single(m=>m.Model==d.PreferredModel);
  // The preflight non-competitiveness guard does not validate a user-selected
  // historical model when its RMSE happens to be slightly lower. The same
  // extraction-stability gates that authorize the preferred model must pass here.
  if(!ConvectionDiagnostics.Comparable(d.Models,source).Contains(model)||model.LeaveOutSpread>.2||model.ExtractionSensitivity>.2||model.PhaseSensitivity>.15)
   throw new InvalidOperationException("Selected model did not pass the model-specific stability checks.");CheckModel(model,source);
  // The conditional inversion is always native TRAIn. Never let imported
  // settings choose the inversion engine.
  var settings=AnalysisRunner.Clone(audit.Study.Request.Settings);InversionSettings.Validate(settings);if(settings.InversionEngine!="native"||!InversionSettings.UsesTrain(settings)||settings.AlphaMode!="manual")throw new InvalidOperationException("Conditional flow inversion currently supports native TRAIn with the explicitly selected manual termFac only. API/MATLAB kernels are not silently replaced. Select native TRAIn + manual before diagnosing.");if(source.Ramps.Length!=audit.Study.Request.Samples.Length)throw new InvalidOperationException("Missing signal selections in one or more ramps.");
  // Only the first sample's references are used, for the primary check and the loop below. h is
  // the mean acquisition temperature over the source ramps and feeds the expected reference D and
  // the temperature plan.
  var primary=audit.Study.Request.Samples[0].References.Where(r=>r.Enabled&&r.IsPrimary).ToArray();if(settings.ReferenceCombinationMode=="primary"&&primary.Length>1)throw new InvalidOperationException("Several primary standards.");double finalFactor=1;var references=new List<Dictionary<string,string>>();var h=source.Ramps.Average(r=>r.TemperatureK);
  // Each enabled reference must map to exactly one reference signal with the same label.
  foreach(var reference in audit.Study.Request.Samples[0].References.Where(r=>r.Enabled)){var refSource=audit.Study.Signals.Single(s=>s.IsReference&&s.Label==reference.Label);var refDiagnosis=ConvectionDiagnostics.Analyze(refSource,true,ct);
   // Diagnose the reference independently. Its own D and model are exported.
   if(refDiagnosis.DState!="conditionally_estimable"||refDiagnosis.Input.Ramps.Length!=source.Ramps.Length)throw new InvalidOperationException("Reference inconsistent: "+reference.Label+"; "+string.Join("; ",refDiagnosis.Reasons));
   // The reference limits are tighter than the sample's. Leave-out spread and extraction
   // sensitivity must stay at or below 0.15 rather than 0.2, on top of the shared
   // ModelPassesChecks gate.
   var refModel=refDiagnosis.Models.Single(m=>m.Model==request.Model);if(!ConvectionDiagnostics.Comparable(refDiagnosis.Models,refSource).Contains(refModel))throw new InvalidOperationException("Selected flow model is not competitive for reference "+reference.Label);CheckModel(refModel,refSource);if(!refModel.Converged||refModel.LeaveOutSpread>.15||refModel.ExtractionSensitivity>.15)throw new InvalidOperationException("Reference is model/extraction dependent.");
   // The two velocity models are compared at the sample's own U values. The RMS of their
   // difference must stay at or below 0.05, otherwise a factor taken from the reference would
   // carry a different flow shape.
   var refDisagreement=ConvectionDiagnostics.Rms(source.Ramps.SelectMany(r=>r.U.Select(u=>ConvectionDiagnostics.Flow(model.Model,model.Parameters,u)-ConvectionDiagnostics.Flow(refModel.Model,refModel.Parameters,u))));if(refDisagreement>.05)throw new InvalidOperationException("Reference/sample velocity models disagree; do not transfer the factor.");
   // The factor is the expected D from the known radius at h divided by the reference's
   // flow-corrected D. For example, expected 1.2 and measured 1.0 give 1.2. Values outside [0.5,
   // 2] stop the export; a factor set here for a primary reference is later replaced by the
   // combined factor.
   double expected=NativeScience.DRadius(reference.KnownRadiusAngstrom,h),ownFactor=expected/refModel.D;if(ownFactor<.5||ownFactor>2)throw new InvalidOperationException("Flow-corrected standard factor outside [0.5,2]. Requires independent review, not the legacy override.");if(reference.IsPrimary)finalFactor=ownFactor;
   // Numbers go into the row through NativeScience.Row; they are read back with
   // NativeAnalysisService.Read when the references are combined.
   references.Add(NativeScience.Row(("StandardLabel",reference.Label),("ChemicalShiftPpm",reference.Ppm),("KnownRadiusAngstrom",reference.KnownRadiusAngstrom),("MeasuredDiffusion_1e9m2s",refModel.D),("ExpectedDiffusion_1e9m2s",expected),("DiffusionCorrectionFactor",ownFactor),("Model",refModel.Model),("VelocityShapeDisagreement",refDisagreement),("CorrectionMethod","joint-flow-conditional")));}
  // The combined factor replaces any per-primary value set in the loop. Each row is stamped with
  // the mode, the contributors and the applied factor, the factor written as round-trippable
  // invariant G17 text.
  var combination=ReferenceCombination.Combine(references.Select(r=>new ReferenceEstimate(r["StandardLabel"],primary.Any(p=>p.Label==r["StandardLabel"]),NativeAnalysisService.Read(r,"DiffusionCorrectionFactor"),double.NaN,true)),settings.ReferenceCombinationMode,"");finalFactor=combination.Factor;foreach(var r in references){r["CombinationMode"]=combination.Mode;r["Contributors"]=combination.Contributors;r["AppliedReferenceFactor"]=finalFactor.ToString("G17",CultureInfo.InvariantCulture);}
  // With temperature correction on, the plan factor is ReferenceTemperatureK / h, otherwise 1. For
  // example, a reference factor of 1.1 and 298 K over h = 300 K gives total ≈ 1.1 × 0.9933 ≈
  // 1.093. The kernel stays on the measured-D axis, while y is the flattened Real attenuations in
  // the same row order.
  var plan=new TemperaturePlan(h,source.Ramps.Min(r=>r.TemperatureK),source.Ramps.Max(r=>r.TemperatureK),settings.CorrectTemperature?settings.ReferenceTemperatureK/h:1,settings.CorrectTemperature?settings.ReferenceTemperatureK:h);double total=finalFactor*plan.Factor;var axis=Grid(request.MinimumMeasuredD,request.MaximumMeasuredD,request.Bins);var y=source.Ramps.SelectMany(r=>r.Real).ToArray();var kernel=Kernel(source,model,axis);
  // Pin the validated TRAIn engine: no normalized LS/PG/all or SVD regularization path.
  settings.InversionEngine="native";settings.InversionMethod="train";settings.ComponentsEnabled=true;settings.GridSize=request.Bins;settings.InversionAxisMode="diffusion";settings.MinimumDiffusion=request.MinimumMeasuredD*total;settings.MaximumDiffusion=request.MaximumMeasuredD*total;
  // The solve uses the measured-D kernel, while the settings' diffusion bounds above describe the
  // corrected range, scaled by total.
  var fit=NativeTrain.SolveKernel(kernel,y,settings,settings.TrainTerminationFactor,ct);
  // The result must be converged, finite, non-negative and not empty. Its per-point RMS residual
  // must be within max(1.5 %, 3 × mean noise), and it must keep no more than 1 % of its mass in
  // the three bins at each edge.
  CheckFit(fit,source);
  // Every other comparable model is re-inverted on the same axis. The largest CDF distance is
  // kept, and the export stops if any model moves the CDF by more than 0.05 or the mean by more
  // than 15 %. modelDistance stays 0 when no other model is comparable.
  double modelDistance=0;foreach(var m in ConvectionDiagnostics.Comparable(d.Models,source).Where(m=>m.Model!=model.Model)){var f=NativeTrain.SolveKernel(Kernel(source,m,axis),y,settings,settings.TrainTerminationFactor,ct);CheckFit(f,source);modelDistance=Math.Max(modelDistance,CdfDistance(axis,fit.Distribution,axis,f.Distribution));if(modelDistance>.05||ConvectionDiagnostics.RelativeSpread([Mean(axis,fit.Distribution),Mean(axis,f.Distribution)])>.15)throw new InvalidOperationException("Conditional D agrees, but the distribution depends on the flow model; requires review.");}
  // The coarse grid has half the bins but at least 64, so 100 bins gives 64 and 512 gives 256. The
  // two termFac reruns reuse the fine kernel, so only regularization changes between them and the
  // main fit.
  var coarseAxis=Grid(request.MinimumMeasuredD,request.MaximumMeasuredD,Math.Max(64,request.Bins/2));var coarse=NativeTrain.SolveKernel(Kernel(source,model,coarseAxis),y,settings,settings.TrainTerminationFactor,ct);CheckFit(coarse,source);var termLow=NativeTrain.SolveKernel(kernel,y,settings,1.02,ct);var termHigh=NativeTrain.SolveKernel(kernel,y,settings,1.05,ct);CheckFit(termLow,source);CheckFit(termHigh,source);
  // Conditional and regularization stability are hard anti-fabrication gates.
  // A future D/model may pass, but the distribution still must be stable.
  double gridDistance=CdfDistance(axis,fit.Distribution,coarseAxis,coarse.Distribution),alphaDistance=Math.Max(CdfDistance(axis,fit.Distribution,axis,termLow.Distribution),CdfDistance(axis,fit.Distribution,axis,termHigh.Distribution));
  // The relative spread is taken over four means: the main fit, the coarse grid and both termFac
  // reruns. Only the main fit's mean, meanD, is exported.
  double meanD=Mean(axis,fit.Distribution),meanSpread=ConvectionDiagnostics.RelativeSpread(new[]{meanD,Mean(coarseAxis,coarse.Distribution),Mean(axis,termLow.Distribution),Mean(axis,termHigh.Distribution)});if(gridDistance>.05||alphaDistance>.05||meanSpread>.15)throw new InvalidOperationException($"D may be conditional, but distribution is unstable: log-D CDF area grid={gridDistance:G3}, termFac={alphaDistance:G3}, mean spread={meanSpread:G3}. No molecular report was activated.");
  // Each ramp is dropped in turn, one full ramp at a time, rather than single points.
  foreach(int held in Enumerable.Range(0,source.Ramps.Length)){var reduced=source with{Ramps=source.Ramps.Where((_,i)=>i!=held).ToArray()};
   // The flow model is refitted on the reduced ramps because RowFactors indexes amplitudes by ramp
   // position. Reusing the full model would pair each remaining ramp with the wrong amplitude.
   var ownReducedModel=ConvectionDiagnostics.Fit(reduced.Ramps,request.Model,ct);
   // Only the CDF distance from the main fit is gated here, at 0.05; the reduced fit's mean is not
   // compared.
   var reduced_fit=NativeTrain.SolveKernel(Kernel(reduced,ownReducedModel,axis),reduced.Ramps.SelectMany(r=>r.Real).ToArray(),settings,settings.TrainTerminationFactor,ct);CheckFit(reduced_fit,reduced);var distanceFromPreferredModel=CdfDistance(axis,fit.Distribution,axis,reduced_fit.Distribution);if(distanceFromPreferredModel>.05)throw new InvalidOperationException("Distribution changes on complete-ramp removal; no corrected distribution was exported.");}

  // Each measured-D grid value is multiplied by the total correction, so the exported axis is in
  // corrected D.
  var logAxis=axis.Select(v=>v*total).ToArray();
  var sample=audit.Study.Request.Samples[0];
  // The concentration argument is the solute/solvent mass ratio when concentration correction is
  // enabled, and 0 otherwise.
  var conversion=NativeScience.Map(logAxis,settings,settings.ApplyConcentrationCorrection?sample.SoluteMassMg/sample.SolventMassMg:0d);
  // The folder name joins a UTC timestamp with the run GUID written as 32 hex digits, so two
  // exports in the same second still get separate folders. numbers lists every sample's
  // experiments in sample order.
  var id=Guid.NewGuid();var folder=Path.Combine(root,"ConvectionRevisions",DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+id.ToString("N"));var numbers=audit.Study.Request.Samples.SelectMany(s=>ExperimentExpression.Parse(s.ExperimentExpression)).ToArray();
  // The job carries a single peak, the inverted signal. Its role fields come from the first
  // sample's peak with the same label, and Single throws if that label is missing or repeated.
  var job=new AnalysisJob{RunId=id,ProjectName="Conditional diffusion–flow review",SampleName=Path.GetFileName(audit.Study.Request.DataRoot)+" [FLOW CONDITIONAL]",RawDataRoot=sample.DataRoot,ExperimentNumbers=numbers,OutputDirectory=folder,Settings=settings,Peaks=[new AnalysisJobPeak{Label=source.Label,Ppm=source.Ppm,ResponseBasis=sample.Peaks.Single(p=>p.Label==source.Label).ResponseBasis,ResinRole=sample.Peaks.Single(p=>p.Label==source.Label).ResinRole,IncludedInResinSummary=sample.Peaks.Single(p=>p.Label==source.Label).IncludedInResinSummary}],References=[.. sample.References.Where(r=>r.Enabled).Select(r=>new AnalysisJobReference{Label=r.Label,Ppm=r.Ppm,Index=r.SpectrumIndex,RadiusAngstrom=r.KnownRadiusAngstrom,IsPrimary=r.IsPrimary,Review=r.Review})],Mass=new AnalysisJobMass{SoluteMg=sample.SoluteMassMg,SolventMg=sample.SolventMassMg}};
  // BaseDiffusionCoefficient is 1 and FinalDiffusionCoefficient equals total, because the
  // correction is applied along the whole axis rather than to one D. Values added through the
  // indexer are stored as invariant G17 text.
  var scalars=NativeScience.Row(("ProbeType",settings.ProbeType),("PulseProgram","reviewed first-moment encoding"),("BaseDiffusionCoefficient",1d),("InternalStandardFactor",finalFactor),("TemperatureFactor",plan.Factor),("TotalCorrectionFactor",total),("FinalDiffusionCoefficient",total),("InversionEngine","native"),("InversionMethod","TRAIn physical diffusion-flow kernel"),("OutputTemperatureK",plan.OutputK),("AcquisitionTemperatureK",plan.SampleK),("TrainTerminationFactor",settings.TrainTerminationFactor),("ConvectionState","conditional research revision; not absolute molecular validation"),("FlowModel",request.Model),("FlowReviewNote",request.ReviewNote),("FirstMomentSource",audit.Study.Request.Encoding.Source),("GridCdfDistance",gridDistance),("AlphaCdfDistance",alphaDistance),("DMeanSensitivity",meanSpread)
   ,("ReferenceFactorSource","re-estimated on original attenuations, never reused"));scalars["ModelCdfDistance"]=modelDistance.ToString("G17",CultureInfo.InvariantCulture);scalars["ReferenceCombinationMode"]=combination.Mode;scalars["ReferenceContributors"]=combination.Contributors;
  // The flag is written as "1" or "0" rather than a boolean.
  scalars["ReferenceTemperatureK"]=settings.ReferenceTemperatureK.ToString("G17",CultureInfo.InvariantCulture);scalars["TemperatureCorrectionEnabled"]=settings.CorrectTemperature?"1":"0";
  // These are the flattened BScaled values, in the same row order as y and the kernel.
  var publicSignals=source.Ramps.SelectMany(r=>r.BScaled).ToArray();
  // The mono-exponential slot holds the distribution mean, with NaN for the fields this path does
  // not estimate. The flow row factors are stored so the exported kernel can be rebuilt.
  var peak=new NativePeakState(job.Peaks[0],"Pico1",y,new MonoFit(meanD,double.NaN,double.NaN,fit.Prediction),fit){FlowRowFactors=RowFactors(source,model)};
  // Each point's temperature repeats its ramp's temperature Real.Length times, so the array
  // matches y. The last array multiplies BScaled by 1e9, undoing the 1e-9 scaling checked against
  // the encoding points.
  var st=new NativeRunState(job,plan,1,finalFactor,double.NaN,axis,logAxis,conversion.Item2,conversion.Item1,publicSignals,Enumerable.Repeat(double.NaN,publicSignals.Length).ToArray(),source.Ramps.SelectMany(r=>Enumerable.Repeat(r.TemperatureK,r.Real.Length)).ToArray(),[peak],scalars,references.ToArray(),[Array.Empty<AlphaCandidate>()],publicSignals.Select(v=>v*1e9).ToArray());
  // Check the raw files again immediately before writing the revision.
  ConvectionDataService.VerifyFiles(audit.Study.Files);
  // The state is exported before the snapshots are written. The project clone rewrites the
  // experiment expression as a comma list and keeps only enabled peaks with the source label.
  Directory.CreateDirectory(folder);await NativeAnalysisService.ExportAsync(st,folder,null,null,null,ct);var project=new AnalysisProject{Name=job.ProjectName,SampleName=job.SampleName,Settings=settings,Sample=AnalysisRunner.Clone(sample)};project.Sample.ExperimentExpression=string.Join(",",numbers);project.Sample.Peaks=sample.Peaks.Where(p=>p.Enabled&&p.Label==source.Label).Select(AnalysisRunner.Clone).ToList();var run=new RunRecord{RunId=id,StartedUtc=DateTimeOffset.UtcNow,Status="Completado",OutputDirectory=folder,SampleName=job.SampleName,ProjectName=job.ProjectName};
  await File.WriteAllTextAsync(Path.Combine(folder,"project_snapshot.resinatonce.json"),JsonSerializer.Serialize(project,JsonDefaults.Options),ct);await File.WriteAllTextAsync(Path.Combine(folder,"job.json"),JsonSerializer.Serialize(job,JsonDefaults.Options),ct);
  // The full audit and request are stored next to the stability distances. HasRetainedProjection
  // looks for this file to recognize a flow revision.
  await File.WriteAllTextAsync(Path.Combine(folder,"flow_review.json"),JsonSerializer.Serialize(new{Audit=audit,Request=request,GridCdfDistance=gridDistance,AlphaCdfDistance=alphaDistance,ModelCdfDistance=modelDistance,DMeanSensitivity=meanSpread},NativeAnalysisService.StateOptions),ct);
  // The report is built from results loaded back out of the folder, so it has to run after every
  // export and snapshot write above.
  var report=Path.Combine(folder,"Conditional_flow_"+language+".docx");new DocxReportService(language).Generate(project,run,ResultLoader.Load(folder),report,null,null,null,null,false);
  // Only top-level .json, .csv and .docx files are hashed. This runs before COMPLETED.json exists,
  // so the manifest never lists itself.
  var hashes=Directory.GetFiles(folder).Where(f=>Path.GetExtension(f)is".json"or".csv"or".docx").ToDictionary(f=>Path.GetFileName(f),f=>TraceabilityService.ComputeFileSha256(f));
  // Written last, this file marks a finished revision, and VerifyRevision later checks its hash
  // table.
  await File.WriteAllTextAsync(Path.Combine(folder,"COMPLETED.json"),JsonSerializer.Serialize(new{RunId=id,LegacyReportPath=report,ReportReadableInPlace=true,ReportNotRasterized=true,Files=hashes},JsonDefaults.Options),ct);
  // The labels name the gates this call ran before writing.
  return new FlowInversionResult(folder,report,["D/model gates","complex residuals","reference consistency","grid / termFac CDF stability","complete-ramp removal","original SHA256","full-axis temperature/reference and molecular recalculation"]);
 }
 /// <summary>
 /// Points are evenly spaced in ln D from lo to hi inclusive. For example, lo = 0.1, hi = 10, n = 3
 /// gives 0.1, 1, 10. n must be at least 2, which the bin limits ensure.
 /// </summary>
 static double[]Grid(double lo,double hi,int n)=>Enumerable.Range(0,n).Select(i=>Math.Exp(Math.Log(lo)+(Math.Log(hi)-Math.Log(lo))*i/(n-1))).ToArray();
 /// <summary>
 /// This is the axis mean weighted by f; CheckFit has already required a positive sum.
 /// </summary>
 static double Mean(double[]axis,double[]f)=>f.Zip(axis,(a,b)=>a*b).Sum()/f.Sum();
 /// <summary>
 /// Each manifest entry must be a bare file name, so a hash can only point at a file inside this
 /// folder. A missing file or a changed hash throws. Files not listed in the manifest are not
 /// checked, and an empty or absent "files" object is rejected.
 /// </summary>
 /// <summary>True when these results come from a flow inversion revision, whose retained review and manifest must then still verify.</summary>
 public static bool HasRetainedProjection(ResultBundle? results)=>results is not null&&results.OutputDirectory.Length>0&&File.Exists(Path.Combine(ComponentRevisionService.OriginalDirectory(results.OutputDirectory),"flow_review.json"));
 /// <summary>
 /// The "files" property must exist and be non-empty. Each entry must be a bare file name whose
 /// file exists in this folder and whose SHA-256 equals the stored string. Listed files are checked
 /// in manifest order, and the first missing or changed one throws.
 /// </summary>
 public static void VerifyRevision(string folder){using var root=JsonDocument.Parse(File.ReadAllText(Path.Combine(folder,"COMPLETED.json")));if(!root.RootElement.TryGetProperty("files",out var files)||!files.EnumerateObject().Any())throw new InvalidDataException("This older conditional revision has no activation integrity manifest. Re-export it before using it as the final result.");foreach(var p in files.EnumerateObject()){if(Path.GetFileName(p.Name)!=p.Name)throw new InvalidDataException("Invalid revision file name.");var file=Path.Combine(folder,p.Name);if(File.Exists(file)&&TraceabilityService.ComputeFileSha256(file)==p.Value.GetString())continue;throw new InvalidDataException("Conditional result changed: "+p.Name);}} 
 /// <summary>
 /// Wraps ModelPassesChecks, naming the signal and the model in the exception.
 /// </summary>
 static void CheckModel(FlowModelFit m,FlowSignal source){if(!ModelPassesChecks(m,source))throw new InvalidOperationException("Model-specific residual or stability gate failed: "+source.Label+" / "+m.Model);}
 /// <summary>
 /// noise is the mean ramp noise. Complex RMSE must be at most max(2 %, 4·noise) and RMSE at most
 /// max(1.5 %, 3·noise); with noise 0.004 both floors apply, at 0.02 and 0.015. Strong residual
 /// correlation above 0.65 fails only when RMSE exceeds noise. The model also needs at least three
 /// leave-out entries, each held-out RMSE within max(0.02, 3·noise).
 /// </summary>
 public static bool ModelPassesChecks(FlowModelFit m,FlowSignal source){var noise=source.Ramps.Average(r=>r.Noise);return m.Converged&&!m.AtBoundary&&double.IsFinite(m.ComplexRmse)&&double.IsFinite(m.Rmse)&&double.IsFinite(m.ResidualCorrelation)&&m.ComplexRmse<=Math.Max(2d/100,4*noise)&&m.Rmse<=Math.Max(1.5/100,3*noise)&&!(Math.Abs(m.ResidualCorrelation)>.65&&m.Rmse>noise)&&m.LeaveOut.Length>=3&&m.LeaveOutSpread<=.2&&m.LeaveOut.All(l=>double.IsFinite(l.HeldRmse)&&l.HeldRmse<=Math.Max(.02,3*noise))&&m.ExtractionSensitivity<=.2&&m.PhaseSensitivity<=.15&&m.CalibrationSensitivity<=.2;}
 /// <summary>
 /// The edge test sums the first and last three bins. For example, 0.6 + 0.6 out of a total of 100
 /// is 1.2 %, which fails.
 /// </summary>
 static void CheckFit(InversionFit f,FlowSignal s){if(!f.Converged||f.Distribution.Any(v=>!double.IsFinite(v)||v<0)||f.Distribution.Sum()<=0)throw new InvalidOperationException("Physical-kernel inversion did not converge.");if(f.ResidualNorm/Math.Sqrt(f.Prediction.Length)>Math.Max(1.5/100,3*s.Ramps.Average(r=>r.Noise)))throw new InvalidOperationException("Large residual after physical inversion.");if((f.Distribution.Take(3).Sum()+f.Distribution.TakeLast(3).Sum())/f.Distribution.Sum()>.01)throw new InvalidOperationException("Distribution reaches the D grid boundary; widen and re-review, do not trim it.");} 
 /// <summary>Area between the two normalized cumulative distributions on a log-D axis.</summary>
 public static double CdfDistance(double[]a,double[]fa,double[]b,double[]fb){if(a.Length!=fa.Length||b.Length!=fb.Length||a.Concat(b).Any(x=>x<=0)||fa.Sum()<=0||fb.Sum()<=0)throw new ArgumentException("Invalid distributions");double ca=fa.Sum(),cb=fb.Sum(),d=0,e=0,area=0,last=Math.Min(a[0],b[0]);int i=0,j=0;foreach(double x in a.Concat(b).Distinct().Order()){area+=Math.Abs(d-e)*Math.Log(x/last);while(i<a.Length&&a[i]<=x)d+=fa[i++]/ca;while(j<b.Length&&b[j]<=x)e+=fb[j++]/cb;last=x;}return area;}
}
