/*
 * Builds a per-folder audit of saved analysis results from files already on disk. Inspect
 * collapses input folders that map to the same directory, ignoring case, and resolves each one.
 * For each folder it loads the result bundle and the optional job.json, then reduces them to one
 * QualityScope. That scope records the references that were saved and applied, whether a caller's
 * current selection still matches the saved job, and the temperature and reference correction
 * figures. VerifyEvidence separately checks files against expected SHA-256 hashes.
 */
namespace PelbeTor.Core;

using sd=System.Collections.Generic.IReadOnlyDictionary<string,string>;

/// <summary>
/// ReferenceApplied is null without a job.json, and SelectionMatches is null when no current
/// selection matches the job.
/// </summary>
public sealed record QualityScope(string Folder,string Sample,string Experiments,string Engine,string SavedReference,bool? ReferenceApplied,string CurrentReference,bool? SelectionMatches,double TemperatureK,double ReferenceTemperatureK,bool TemperatureCorrected,double ReferenceFactor,double TemperatureFactor);
/// <summary>Pure saved-data audit reader. It loads files exactly from evidence snapshots and never opens, reruns, or mutates source folders.</summary>
public static class SavedQualityAudit
{
    private static readonly string[] EvidenceNames=["resumen_picos.csv","resumen_muestra.csv","calibracion_difusion.csv","patrones_internos.csv","atenuaciones.csv","temperaturas.csv","componentes_gaussianos.csv","seleccion_componentes.csv","diagnostico_componentes.csv","inversion_diagnostics.csv","job.json","native_results.json","resultados.mat"];
    private static double Num(sd row,string key)=>NativeAnalysisService.Read(row,key);
    /// <summary>
    /// Only "1" or "true" in any case counts as set; null or anything else is false.
    /// </summary>
    private static bool Yes(string value)=>value=="1" || string.Equals(value,"true",StringComparison.OrdinalIgnoreCase);
    private static double? Finite(double value)=>double.IsFinite(value)?value:null;
    private static string[] Folders(IEnumerable<string> folders)=>folders.Select(ComponentRevisionService.OriginalDirectory).Distinct(StringComparer.OrdinalIgnoreCase).Select(ComponentRevisionService.Resolve).ToArray();
    /// <summary>
    /// A null job here drives every job-is-null fallback in Scope.
    /// </summary>
    private static AnalysisJob? Job(string folder)=>File.Exists(Path.Combine(folder,"job.json"))?System.Text.Json.JsonSerializer.Deserialize<AnalysisJob>(File.ReadAllText(Path.Combine(folder,"job.json")),JsonDefaults.Options):null;
    /// <summary>
    /// For example, label "A", primary, 1.23456 ppm gives "A ★ (1.2346 ppm)", always with a dot as
    /// the decimal separator.
    /// </summary>
    private static string ReferenceLabel(IEnumerable<AnalysisJobReference> refs)=>string.Join("; ",refs.Select(r=>$"{r.Label}{(r.IsPrimary?" ★":"")} ({r.Ppm.ToString("0.0000",System.Globalization.CultureInfo.InvariantCulture)} ppm)"));
    public static QualityScope[] Inspect(IEnumerable<string> folders,IReadOnlyList<QualitySelection>? current=null)
        => Folders(folders).Select(f=>Scope(f,ResultLoader.LoadExact(f),Job(f),current)).ToArray();
    private static QualityScope Scope(string f,ResultBundle data,AnalysisJob? job,IReadOnlyList<QualitySelection>? current)
    {
        // Exactly one calibration row is expected; more than one makes SingleOrDefault throw.
        var c=data.Calibration.Rows.SingleOrDefault() ?? throw new InvalidDataException("Missing calibration: "+f);
        if(!data.Summary.HasRows) throw new InvalidDataException("Missing saved signal results: "+f);
        var primary=job?.References.FirstOrDefault(r=>r.IsPrimary); string savedReference=job is null?string.Join("; ",data.References.Rows.Select(r=>r.GetValueOrDefault("StandardLabel"))):ReferenceLabel(job.References);
        // In consensus mode every job reference must match a saved row and there must be at least
        // one; otherwise only the primary must match, and no primary gives false.
        bool? applied=job is null?null:job.Settings.ReferenceCombinationMode=="consensus"?job.References.Length>0&&job.References.All(p=>data.References.Rows.Any(r=>Matches(r,p))):primary is not null&&data.References.Rows.Any(r=>Matches(r,primary));
        // A selection matches on full data path ignoring case, process number and the same
        // experiment numbers in the same order; two matches make SingleOrDefault throw.
        var selected=job is null?null:current?.SingleOrDefault(s=>string.Equals(Path.GetFullPath(s.DataRoot),Path.GetFullPath(job.RawDataRoot),StringComparison.OrdinalIgnoreCase)&&s.ProcessNumber==job.ProcessNumber&&s.Experiments.SequenceEqual(job.ExperimentNumbers));
        // The "R" format keeps doubles round-trippable, so signatures compare values exactly.
        string Signature(AnalysisJobReference r)=>$"{r.Label}|{r.Index}|{r.Ppm:R}|{r.RadiusAngstrom:R}|{r.IsPrimary}";
        // Sorting makes reference order irrelevant, but duplicates still count. selected is only
        // non-null when job exists.
        bool? saved=selected is null?null:selected.CombinationMode==job!.Settings.ReferenceCombinationMode&&selected.References.Select(Signature).Order().SequenceEqual(job.References.Select(Signature).Order());
        // The engine falls back from the calibration row to the job setting, then to "matlab".
        return new(f,job?.SampleName??Path.GetFileName(f),job is null?"":string.Join(",",job.ExperimentNumbers),c.GetValueOrDefault("InversionEngine",job?.Settings.InversionEngine??"matlab"),savedReference,applied,selected is null?"":ReferenceLabel(selected.References),saved,Num(c,"AcquisitionTemperatureK"),Num(c,"ReferenceTemperatureK"),Yes(c.GetValueOrDefault("TemperatureCorrectionEnabled")),Num(c,"InternalStandardFactor"),Num(c,"TemperatureFactor"));
    }
    /// <summary>
    /// The tolerances are 0.002 ppm on chemical shift and 1e-8 Å on radius; labels compare ignoring
    /// case.
    /// </summary>
    private static bool Matches(sd row,AnalysisJobReference reference)
        =>string.Equals(row.GetValueOrDefault("StandardLabel"),reference.Label,StringComparison.OrdinalIgnoreCase)&&Math.Abs(Num(row,"ChemicalShiftPpm")-reference.Ppm)<.002&&Math.Abs(Num(row,"KnownRadiusAngstrom")-reference.RadiusAngstrom)<1e-8;
    /// <summary>
    /// Keys are file paths. The first missing or mismatching file throws, and an empty dictionary
    /// passes.
    /// </summary>
    public static void VerifyEvidence(IReadOnlyDictionary<string,string> hashes)
    {foreach(var pair in hashes) if(!File.Exists(pair.Key)||!string.Equals(TraceabilityService.ComputeFileSha256(pair.Key),pair.Value,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Audit evidence missing or changed: "+pair.Key);}
    /// <summary>
    /// The tolerance is 1e-7 times the larger of 1 and |b|; for b=1000 that is 1e-4. NaN or
    /// infinity is never near.
    /// </summary>
    internal static bool Near(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)<=1e-7*Math.Max(1,Math.Abs(b));
}
