/*
 * Builds and checks sealed convection assessments for the signals selected across several ramps of
 * one data root. Analyze first copies and validates the input and hashes every source file. It
 * then checks the ramp count, the encoding count and the per-ramp diffusion time read from acqus.
 * Next it reads the study through ConvectionDataService and runs ConvectionDiagnostics on each
 * signal whose prerequisites hold; every failed check becomes an "inconclusive" row carrying
 * reason codes. Sources are re-verified between stages, and Seal stamps the record with a SHA-256
 * over its payload. Validate re-derives selections, keys, hashes, prerequisites and states, so a
 * stored record that disagrees with its own inputs is rejected.
 */
using System.Diagnostics.CodeAnalysis; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text.Encodings.Web; using System.Text.Json; using System.Text.Json.Serialization;
namespace PelbeTor.Core;
public static class AutomaticConvectionAssessmentService
{
    public const string Schema="pelbetor.automatic-convection.v1";
    /// <summary>
    /// These are the only states a row may carry; both Analyze and Validate map any other detection
    /// state to "inconclusive".
    /// </summary>
    static readonly string[] AllowedStates=["no_detectable_convection","convection_supported","inconclusive"];
    /// <summary>
    /// Named floating-point literals let NaN or infinity inside diagnoses serialize instead of
    /// throwing. Every evidence hash depends on these options, so changing them makes every stored
    /// EvidenceSha256 fail Validate.
    /// </summary>
    internal static JsonSerializerOptions EvidenceOptions { get; } = new(JsonDefaults.Options) { NumberHandling=JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// This mirrors the assessment without EvidenceSha256, so the hash never covers its own value.
    /// </summary>
    internal sealed record Payload(string Schema,Guid Id,DateTimeOffset CreatedUtc,string ConfigurationKey,FlowInput Input,FlowFile[] Sources,AutomaticConvectionSignalAssessment[] Signals,FlowStudy? Study,FlowDiagnosis[] Diagnoses,string[] Warnings);
    internal static Payload Body(AutomaticConvectionAssessment a)=>new(a.Schema,a.Id,a.CreatedUtc,a.ConfigurationKey,a.Input,a.Sources,a.Signals,a.Study,a.Diagnoses,a.Warnings);
    /// <summary>
    /// Convert.ToHexString gives 64 uppercase hex characters for a SHA-256 digest; equality with a
    /// stored hash is ordinal.
    /// </summary>
    internal static string Hash<T>(T value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,EvidenceOptions)));
    /// <summary>
    /// Only the exact code "es" selects Spanish; any other language, including null, gets English.
    /// </summary>
    internal static string L(string lang,string es,string en)=>lang=="es"?es:en;
    /// <summary>
    /// Codes not listed here fall through to FlowLabels.Reason.
    /// </summary>
    internal static string Reason(string code,string lang) => code switch {
        "fewer_than_three_explicit_diffusion_times"=>L(lang,"Se necesitan al menos tres tiempos de difusión explícitamente seleccionados de la misma preparación","At least three explicitly selected diffusion times from the same preparation are required"),
        "fewer_than_six_distinct_encodings"=>L(lang,"Se necesitan al menos seis codificaciones distintas por rampa","At least six distinct encodings per ramp are required"),
        "synthetic_current_selection"=>L(lang,"Demostración sintética: no se evalúa como adquisición experimental","Synthetic demonstration: not assessed as an experimental acquisition"),
        "explicit_joint_flow_context_missing"=>L(lang,"La adquisición seleccionada no aporta un contrato conjunto revisado de señal compleja, primeros momentos y ruido; no se han incluido otras rampas automáticamente","The selected acquisition does not provide a reviewed joint contract for complex signal, first moments and noise; other ramps have not been included automatically"),
        "complex_signal_unavailable"=>L(lang,"No se dispone de señal compleja compatible para esta comprobación","Compatible complex signal is unavailable for this check"),
        "noise_model_unavailable"=>L(lang,"Ruido aleatorio no verificado: no se declara ausencia de convección","Random noise is unverified: absence of convection is not declared"),
        "diagnostic_extraction_unavailable"=>L(lang,"No se ha podido obtener una extracción diagnóstica compatible; revise los detalles","Compatible diagnostic extraction could not be obtained; review the details"),
        "missing_selected_signal"=>L(lang,"La señal no tiene una correspondencia única en todas las rampas elegidas","The signal does not have a unique match in all selected ramps"),
        "diagnostic_models_unresolved"=>L(lang,"Los modelos diagnósticos no permiten decidir","Diagnostic models do not support a decision"),
        _=>FlowLabels.Reason(code,lang=="es")
    };
    public static AutomaticConvectionAssessment CreateInconclusive(FlowInput input,string reason,FlowFile[]? sources=null)
        => CreateInconclusive(input,[reason],sources);
    public static AutomaticConvectionAssessment CreateInconclusive(FlowInput input,IEnumerable<string> reasons,FlowFile[]? sources=null)
    {
        // Reasons are deduplicated ordinally, so ["a","a"] collapses to a single reason.
        var copy=CopyInput(input); var why=reasons.Distinct(StringComparer.Ordinal).ToArray();
        if (why.Length==0 || why.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("An inconclusive assessment requires a reason.");
        // Every selection gets the same reasons, with no study, diagnoses or warnings; Validate
        // requires exactly this shape whenever Study is null.
        return Seal(copy,sources??[],Selections(copy).Select(s=>new AutomaticConvectionSignalAssessment(s.Label,s.Ppm,s.IsReference,"inconclusive",why)).ToArray(),null,[],[]);
    }
    public static AutomaticConvectionAssessment Analyze(FlowInput input,IProgress<string>? progress=null,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        var copy=CopyInput(input);
        // An encoding is checked only when one is declared.
        if(copy.Encoding is not null)ConvectionDataService.ValidateEncoding(copy);
        // Source hashes are taken before any data is read, so each later VerifyFiles call compares
        // against the files as they were at the start.
        var sources=CaptureSources(copy,ct);
        ConvectionDataService.VerifyFiles(sources);
        if(copy.Samples.Length<3)return CreateInconclusive(copy,"fewer_than_three_explicit_diffusion_times",sources);
        if(copy.Samples.Any(s=>ExperimentExpression.Parse(s.ExperimentExpression).Length<6))return CreateInconclusive(copy,"fewer_than_six_distinct_encodings",sources);
        List<double> times=[];
        bool angleMetadataCurrent=true;
        // Each experiment's acqus must yield a positive finite D[20], and all experiments in one
        // sample must agree after rounding to 6 decimals. For example, 0.05 and 0.05000004 agree,
        // while 0.05 and 0.1 do not. A missing file, a parse failure or a disagreement clears
        // angleMetadataCurrent and stops the scan.
        foreach(var sample in copy.Samples)
        {
            var angles=new List<double>();
            foreach(var exp in ExperimentExpression.Parse(sample.ExperimentExpression))
            {
                ct.ThrowIfCancellationRequested();
                string acqus=Path.Combine(sample.DataRoot,exp.ToString(CultureInfo.InvariantCulture),"acqus");
                if(!File.Exists(acqus)){angleMetadataCurrent=false;break;}
                double[] selected;
                try{selected=BrukerJcampReader.Read(acqus).GetDoubleArray("D");}
                catch(FormatException){angleMetadataCurrent=false;break;}
                if(selected.Length<=20||!double.IsFinite(selected[20])||selected[20]<=0){angleMetadataCurrent=false;break;}
                angles.Add(selected[20]);
            }
            // This break leaves the outer loop too. When the flag is false, the count check below
            // is skipped and Prerequisites decides after reading.
            if(!angleMetadataCurrent||angles.Select(v=>Math.Round(v,6)).Distinct().Count()!=1){angleMetadataCurrent=false;break;}
            times.Add(angles[0]);
        }
        ct.ThrowIfCancellationRequested();ConvectionDataService.VerifyFiles(sources);
        // Times of 0.05, 0.05 and 0.1 give only two distinct values, so the result is inconclusive
        // before the study is read.
        if(angleMetadataCurrent&&times.Select(t=>Math.Round(t,6)).Distinct().Count()<3)
            return CreateInconclusive(copy,"fewer_than_three_explicit_diffusion_times",sources);
        FlowStudy study;
        // Only the listed exception types become an inconclusive result; cancellation and every
        // other exception propagate.
        try{study=ConvectionDataService.Read(copy,progress,ct);}
        catch(Exception ex) when(ex is InvalidDataException or InvalidOperationException or FormatException or FileNotFoundException or DirectoryNotFoundException)
        {
            ct.ThrowIfCancellationRequested(); ConvectionDataService.VerifyFiles(sources);
            var blocked=CreateInconclusive(copy,"diagnostic_extraction_unavailable",sources);
            // The study stays null, and the exception type and message become the only warning.
            return Seal(copy,blocked.Sources,blocked.Signals,null,[],[ex.GetType().Name+": "+ex.Message]);
        }
        ct.ThrowIfCancellationRequested(); ConvectionDataService.VerifyFiles(sources); ConvectionDataService.VerifyFiles(study.Files);
        // Membership matches only when the counts are equal and each captured file has a study
        // file with the same full path, compared without case, and the same hash.
        if(sources.Length!=study.Files.Length || sources.Any(f=>!study.Files.Any(s=>SameFile(f,s))))
            throw new IOException("Diagnostic source membership changed while reading selected ramps.");
        var rows=new List<AutomaticConvectionSignalAssessment>(); var diagnoses=new List<FlowDiagnosis>();
        foreach(var selected in Selections(copy))
        {
            ct.ThrowIfCancellationRequested();
            // Label, ppm and reference flag are compared exactly, including exact double equality
            // on ppm.
            var matches=study.Signals.Where(s=>s.Label==selected.Label&&s.Ppm==selected.Ppm&&s.IsReference==selected.IsReference).ToArray();
            if(matches.Length!=1){rows.Add(new(selected.Label,selected.Ppm,selected.IsReference,"inconclusive",["missing_selected_signal"]));continue;}
            var signal=matches[0]; var prereq=Prerequisites(signal,copy.Samples.Length);
            // A selection that Selections added from a later sample fails DeclaredMatches and is
            // marked missing even when its ramps look complete.
            if(!DeclaredMatches(copy,selected)) prereq=prereq.Append("missing_selected_signal").Distinct(StringComparer.Ordinal).ToArray();
            if(prereq.Length>0){rows.Add(new(signal.Label,signal.Ppm,signal.IsReference,"inconclusive",prereq));continue;}
            // The progress text follows UiText.Language, not any language in the input.
            if(progress is not null)progress.Report((UiText.Language=="es"?"Comprobando convección: ":"Assessing convection: ")+signal.Label);
            var diag=ConvectionDiagnostics.Analyze(signal,true,ct); diagnoses.Add(diag);
            // A null Detection or an unlisted state yields "inconclusive"; Validate repeats the
            // same mapping.
            string state=diag.Detection?.State is {} detected && AllowedStates.Contains(detected)?detected:"inconclusive";
            var reasons=diag.Reasons.Concat(diag.Detection?.Limitations??[]).Distinct(StringComparer.Ordinal).ToArray();
            // This guarantees that an inconclusive row never has an empty reason list.
            if(state=="inconclusive"&&reasons.Length==0)reasons=["diagnostic_models_unresolved"];
            rows.Add(new(signal.Label,signal.Ppm,signal.IsReference,state,reasons));
        }
        ct.ThrowIfCancellationRequested(); ConvectionDataService.VerifyFiles(sources); ConvectionDataService.VerifyFiles(study.Files);
        // The study's warnings become the assessment's warnings.
        return Seal(copy,sources,rows.ToArray(),study,diagnoses.ToArray(),study.Warnings);
    }
    /// <summary>
    /// Every check runs, and each failing check adds one deduplicated code. Validate calls this
    /// too, so any change here alters which stored diagnoses are accepted.
    /// </summary>
    internal static string[] Prerequisites(FlowSignal signal,int selectedRamps)
    {
        var reasons=new List<string>();
        if(signal.Ramps.Any(r=>r.EncodingCompatibility=="heterogeneous_encoding_first_moment_unverified"))
            reasons.Add("heterogeneous_encoding_first_moment_unverified");
        if(signal.Ramps.Length!=selectedRamps)reasons.Add("missing_selected_signal");
        // Ramp deltas of 0.05, 0.05 and 0.1 round to two distinct values, so this code is added.
        if(signal.Ramps.Select(r=>Math.Round(r.DeltaSeconds,6)).Distinct().Count()<3)reasons.Add("fewer_than_three_explicit_diffusion_times");
        // A ramp needs at least 6 real points and at least 6 distinct BScaled values.
        if(signal.Ramps.Any(r=>r.Real.Length<6||r.BScaled.Distinct().Count()<6))reasons.Add("fewer_than_six_distinct_encodings");
        if(signal.Ramps.Any(r=>r.Imaginary is null))reasons.Add("complex_signal_unavailable");
        if(signal.Ramps.Any(r=>!r.NoiseVerified||!double.IsFinite(r.Noise)||r.Noise<=0))reasons.Add("noise_model_unavailable");
        return reasons.Distinct(StringComparer.Ordinal).ToArray();
    }
    static FlowInput CopyInput(FlowInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The JSON round trip yields a detached copy, so later changes the caller makes to its
        // input do not reach the sealed record.
        var copy=JsonSerializer.Deserialize<FlowInput>(JsonSerializer.Serialize(input,JsonDefaults.Options),JsonDefaults.Options)??throw new InvalidDataException("Missing convection input.");
        ValidateInput(copy);return copy;
    }
    /// <summary>
    /// Validate also runs this on stored records, so a tighter rule here can reject assessments
    /// that were accepted earlier.
    /// </summary>
    static void ValidateInput(FlowInput input)
    {
        ConvectionDataService.ValidateExtractionProtocol(input);
        if(input.Settings is null||input.Samples is null||input.Samples.Length==0||!double.IsFinite(input.HalfWidthPpm)||input.HalfWidthPpm<=0||input.Controls is null)throw new InvalidDataException("Incomplete automatic convection context.");
        // Every sample must resolve to the input's DataRoot through SameRoot and use a process
        // number of at least 1.
        if(input.Samples.Any(s=>s is null||!SameRoot(s.DataRoot,input.DataRoot)||s.ProcessNumber<1||s.Peaks is null||s.References is null))throw new InvalidDataException("Mixed or missing explicit ramp context.");
        var experiments=input.Samples.SelectMany(s=>ExperimentExpression.Parse(s.ExperimentExpression)).ToArray();
        // An experiment number listed twice, whether in one sample or in two, is rejected.
        if(experiments.Length==0||experiments.Distinct().Count()!=experiments.Length)throw new InvalidDataException("Empty or overlapping explicit ramp selection.");
        if(input.Samples.Any(s=>s.Peaks.Where(p=>p.Enabled).Any(p=>string.IsNullOrWhiteSpace(p.Label)||!double.IsFinite(p.Ppm))||s.References.Where(p=>p.Enabled).Any(p=>string.IsNullOrWhiteSpace(p.Label)||!double.IsFinite(p.Ppm))))throw new InvalidDataException("Invalid selected signal identity.");
        // Enabled labels must be unique per sample, separately among peaks and among references.
        if(input.Samples.Any(s=>s.Peaks.Where(p=>p.Enabled).Select(p=>p.Label).Distinct(StringComparer.Ordinal).Count()!=s.Peaks.Count(p=>p.Enabled)||s.References.Where(p=>p.Enabled).Select(p=>p.Label).Distinct(StringComparer.Ordinal).Count()!=s.References.Count(p=>p.Enabled)))throw new InvalidDataException("Ambiguous selected signal labels.");
        if(Selections(input).Length==0)throw new InvalidDataException("No selected points for automatic convection assessment.");
        // The result is discarded; the call only throws if the validated input cannot be
        // serialized.
        JsonSerializer.Serialize(input,JsonDefaults.Options);
    }

    /// <summary>
    /// Enabled peaks come first, then enabled references, each tagged with its reference flag.
    /// </summary>
    static (string Label,double Ppm,bool IsReference)[] RampSelections(SampleConfiguration sample)=>[.. sample.Peaks.Where(p=>p.Enabled).Select(p=>(p.Label,p.Ppm,false)),.. sample.References.Where(p=>p.Enabled).Select(p=>(p.Label,p.Ppm,true))];
    /// <summary>
    /// Two points match when they share a kind and lie within 0.03 ppm; references must also share
    /// a label. For example, peaks at 1.20 and 1.22 match, but 1.20 and 1.24 do not.
    /// </summary>
    static bool Candidate((string Label,double Ppm,bool IsReference) anchor,(string Label,double Ppm,bool IsReference) point)=>
        anchor.IsReference==point.IsReference&&Math.Abs(anchor.Ppm-point.Ppm)<0.03&&(!anchor.IsReference||anchor.Label==point.Label);
    /// <summary>
    /// The first sample's enabled points are the anchors. A later point folds into an anchor only
    /// when it has exactly one candidate anchor and that anchor has exactly one candidate in the
    /// point's sample. Otherwise the point becomes its own selection unless an identical tuple
    /// already exists. For example, points at 1.21 and 1.22 near an anchor at 1.20 are both added.
    /// The sort puts peaks before references (false before true), then orders by label and ppm.
    /// </summary>
    static (string Label,double Ppm,bool IsReference)[] Selections(FlowInput input)
    {
        var anchors=RampSelections(input.Samples[0]);var result=anchors.ToList();
        foreach(var sample in input.Samples.Skip(1))
        {
            var current=RampSelections(sample);
            foreach(var point in current)
            {
                var matching=anchors.Where(a=>Candidate(a,point)).ToArray();
                if(!(matching.Length==1&&current.Count(p=>Candidate(matching[0],p))==1)&&!result.Contains(point))result.Add(point);
            }
        }
        return [.. result.OrderBy(p=>p.IsReference).ThenBy(p=>p.Label,StringComparer.Ordinal).ThenBy(p=>p.Ppm)];
    }
    /// <summary>
    /// Two null or identical strings match directly; otherwise full paths are compared without case
    /// after trailing separators are trimmed.
    /// </summary>
    static bool SameRoot(string a,string b)=>a==b||(!string.IsNullOrWhiteSpace(a)&&!string.IsNullOrWhiteSpace(b)&&string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The selection must be an anchor tuple itself. In every sample, including the first, exactly
    /// one point must match it, and that point must match exactly one anchor.
    /// </summary>
    static bool DeclaredMatches(FlowInput input,(string Label,double Ppm,bool IsReference)selected)
    {
        var anchors=RampSelections(input.Samples[0]);
        if(!anchors.Contains(selected))return false;
        return input.Samples.All(sample=>
        {
            var matches=RampSelections(sample).Where(point=>Candidate(selected,point)).ToArray();
            return matches.Length==1&&anchors.Count(anchor=>Candidate(anchor,matches[0]))==1;
        });
    }
    static FlowFile[] CaptureSources(FlowInput input,CancellationToken ct)
    {
        var files=new Dictionary<string,FlowFile>(StringComparer.OrdinalIgnoreCase);
        // Five fixed relative paths per experiment are hashed when present; files that do not
        // exist are skipped without error. Keys are full paths compared without case, so repeated
        // paths collapse into one entry.
        foreach(var sample in input.Samples)foreach(var experiment in ExperimentExpression.Parse(sample.ExperimentExpression))foreach(var relative in (string[])["acqus","fid","pulseprogram",$"pdata/{sample.ProcessNumber}/procs",$"pdata/{sample.ProcessNumber}/1r"]){ct.ThrowIfCancellationRequested();string path=Path.GetFullPath(Path.Combine(sample.DataRoot,experiment.ToString(CultureInfo.InvariantCulture),relative));if(File.Exists(path))files[path]=new(path,TraceabilityService.ComputeFileSha256(path));}
        return [.. files.Values.OrderBy(f=>f.Path,StringComparer.OrdinalIgnoreCase)];
    }
    static AutomaticConvectionAssessment Seal(FlowInput input,FlowFile[] sources,AutomaticConvectionSignalAssessment[] signals,FlowStudy? study,FlowDiagnosis[] diagnoses,string[] warnings)
    {
        // The `with{}` copies are shallow record copies, and sorting makes the hash independent of
        // the order in which sources arrive.
        var orderedSources=sources.Select(s=>s with{}).OrderBy(s=>s.Path,StringComparer.OrdinalIgnoreCase).ToArray();
        // The empty hash placeholder is harmless because Body excludes EvidenceSha256.
        var item=new AutomaticConvectionAssessment(Schema,Guid.NewGuid(),DateTimeOffset.UtcNow,ConvectionDataService.Key(input),input,orderedSources,signals,study,diagnoses,warnings,"");
        item=item with{EvidenceSha256=Hash(Body(item))};item.Validate();return item;
    }
    static bool SameFile(FlowFile a,FlowFile b)=>string.Equals(Path.GetFullPath(a.Path),Path.GetFullPath(b.Path),StringComparison.OrdinalIgnoreCase)&&a.Sha256==b.Sha256;
    /// <summary>
    /// A file counts only when it lies strictly inside some experiment directory. The directory
    /// itself ("."), a path on another root (fully qualified) and any ".." escape are rejected. For
    /// example, root/12/acqus gives "acqus", but the same file checked against experiment 13 gives
    /// "../12/acqus".
    /// </summary>
    static bool IsExplicitSource(FlowInput input,FlowFile file)=>input.Samples.Any(sample=>ExperimentExpression.Parse(sample.ExperimentExpression).Any(experiment=>
    {
        string rel=Path.GetRelativePath(Path.GetFullPath(Path.Combine(sample.DataRoot,experiment.ToString(CultureInfo.InvariantCulture))),file.Path);
        return rel!="."&&!Path.IsPathFullyQualified(rel)&&rel!=".."&&!rel.StartsWith(".."+Path.DirectorySeparatorChar,StringComparison.Ordinal)&&!rel.StartsWith(".."+Path.AltDirectorySeparatorChar,StringComparison.Ordinal);
    }));
    /// <summary>
    /// Exactly 64 hex digits in either case are accepted.
    /// </summary>
    static bool HexHash(string? hash)=>hash?.Length==64 && hash.All(Uri.IsHexDigit);
    public static void Validate(AutomaticConvectionAssessment a)
    {
        ArgumentNullException.ThrowIfNull(a);
        if(a.Schema!=Schema||a.Id==Guid.Empty||a.CreatedUtc==default||a.Input is null||a.Sources is null||a.Signals is null||a.Diagnoses is null||a.Warnings is null||!HexHash(a.EvidenceSha256))throw new InvalidDataException("Incomplete automatic convection assessment.");
        ValidateInput(a.Input);
        // The configuration key and evidence hash are recomputed from the stored content.
        if(a.ConfigurationKey!=ConvectionDataService.Key(a.Input)||a.EvidenceSha256!=Hash(Body(a)))throw new InvalidDataException("Automatic convection assessment content or context changed.");
        // Sources need absolute paths, valid hashes, explicit-directory membership and full paths
        // that are distinct without regard to case.
        if(a.Sources.Any(f=>f is null||string.IsNullOrWhiteSpace(f.Path)||!Path.IsPathFullyQualified(f.Path)||!HexHash(f.Sha256)||!IsExplicitSource(a.Input,f))||a.Sources.Select(f=>Path.GetFullPath(f.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=a.Sources.Length)throw new InvalidDataException("Invalid convection source identities.");
        var selected=Selections(a.Input);
        // There must be exactly one row for each current selection, with no duplicate identities
        // and no unlisted states.
        if(a.Signals.Length!=selected.Length|| a.Signals.Any(s=>s is null||!AllowedStates.Contains(s.State)||s.Reasons is null||s.Reasons.Any(string.IsNullOrWhiteSpace)||!selected.Contains((s.Label,s.Ppm,s.IsReference)))|| a.Signals.Select(s=>(s.Label,s.Ppm,s.IsReference)).Distinct().Count()!=a.Signals.Length)throw new InvalidDataException("Automatic convection signal identities changed.");
        if(a.Study is null)
        {
            // Without a study there may be no diagnoses, and every row must be inconclusive with
            // at least one reason.
            if(a.Diagnoses.Length!=0||a.Signals.Any(s=>s.State!="inconclusive"||s.Reasons.Length==0))throw new InvalidDataException("No extracted evidence supports a decisive convection finding.");return;
        }
        // The study must share the configuration key, its request must produce that key, and its
        // files must match the sources one to one.
        if(a.Study.Request is null||a.Study.Signals is null||a.Study.Files is null||a.Study.ConfigurationKey!=a.ConfigurationKey||ConvectionDataService.Key(a.Study.Request)!=a.ConfigurationKey||a.Study.Files.Length!=a.Sources.Length||a.Sources.Any(f=>!a.Study.Files.Any(s=>SameFile(f,s))))throw new InvalidDataException("Convection observations are not bound to these inputs.");
        foreach(var diagnosis in a.Diagnoses)
        {
            // SingleOrDefault throws InvalidOperationException when two study signals share the
            // same identity.
            var signal=a.Study.Signals.SingleOrDefault(s=>s.Label==diagnosis.Input.Label&&s.Ppm==diagnosis.Input.Ppm&&s.IsReference==diagnosis.Input.IsReference)??throw new InvalidDataException("Unknown diagnosed signal.");
            // Comparing serialized hashes checks that the diagnosis input equals the study signal
            // field by field under EvidenceOptions.
            if(Hash(signal)!=Hash(diagnosis.Input)||Prerequisites(signal,a.Input.Samples.Length).Length>0||!DeclaredMatches(a.Input,(signal.Label,signal.Ppm,signal.IsReference)))throw new InvalidDataException("Diagnosed signal lacks the required complex/noise/time evidence.");
            ConvectionDiagnostics.Validate(signal);
            var finding=a.Signals.Single(s=>s.Label==signal.Label&&s.Ppm==signal.Ppm&&s.IsReference==signal.IsReference);
            string expectedState=diagnosis.Detection?.State is {} detected&&AllowedStates.Contains(detected)?detected:"inconclusive";
            if(finding.State!=expectedState)throw new InvalidDataException("Automatic and numerical convection findings disagree.");
            // A decisive finding needs a reliable NoFlow result, one diagnosis ramp per signal
            // ramp, and a set of distinct model names equal to ModelNames.
            if(expectedState!="inconclusive"&&(diagnosis.NoFlow is not {Reliable:true}||diagnosis.Ramps.Length!=signal.Ramps.Length||diagnosis.Models.Select(m=>m.Model).Distinct(StringComparer.Ordinal).Count()!=ConvectionDiagnostics.ModelNames.Length||ConvectionDiagnostics.ModelNames.Any(name=>!diagnosis.Models.Any(m=>m.Model==name))))throw new InvalidDataException("Decisive convection finding lacks the complete numerical comparison.");
        }
        // Diagnosis identities must be unique, and every non-inconclusive row must have a
        // diagnosis with the same identity.
        if(a.Diagnoses.Select(d=>(d.Input.Label,d.Input.Ppm,d.Input.IsReference)).Distinct().Count()!=a.Diagnoses.Length||a.Signals.Any(s=>s.State!="inconclusive"&&!a.Diagnoses.Any(d=>d.Input.Label==s.Label&&d.Input.Ppm==s.Ppm&&d.Input.IsReference==s.IsReference)))throw new InvalidDataException("Decisive convection finding has no numerical evidence.");
    }
}
