/*
 * Converts a validated DOSY map's diffusion axis into an apparent molecular-mass axis with a
 * family calibration profile, stores the result as a sealed revision, and writes or reads such
 * revisions. Apply snapshots the source map, profile and context, runs the shared prerequisite
 * checks, converts both the whole projection and every ppm column, adds coefficient sensitivities,
 * then stamps an input hash and an integrity hash. Validate reruns the same checks and conversion
 * on the stored source and compares hashes, so a stored revision is accepted only if it reproduces
 * exactly. The export class stages JSON, a report and a per-cell CSV before committing with a
 * receipt, and import bounds the file before validating it.
 */
namespace PelbeTor.Core;

using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class FamilyMapCalibration
{
    public const string Version = "complete-family-map.v1";
    /// <summary>
    /// Accepts exactly 64 hex digits in either case; \A and \z anchor the whole string, so a
    /// trailing newline fails, which it would not with $.
    /// </summary>
    static bool Hash(string? s) => s is not null && Regex.IsMatch(s,"\\A[0-9A-Fa-f]{64}\\z");
    /// <summary>
    /// Deep copy through a JSON round trip with the shared options, so the result shares no arrays
    /// or nested objects with the argument.
    /// </summary>
    static T Copy<T>(T item)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item,JsonDefaults.Options),JsonDefaults.Options)!;
    /// <summary>
    /// SupportPreflight and AutomaticSupportReview are copied by SnapshotSource but are not part of
    /// this tuple, so they do not affect the fingerprint.
    /// </summary>
    public static string SourceFingerprint(DosyMapResult map) => ScientificReliability.Hash((map.Schema,map.Options,map.SourceSpectralBinPoints,map.Ppm,map.WidthPpm,map.Excluded,map.MeasuredD,map.Weights,map.Spectra,map.BValuesSi,map.ReferenceFactor,map.TemperatureFactor,map.OutputTemperatureK,map.Calibration,map.ReferenceDiagnostics,map.SolverStatus,map.RelativeResidual,map.InputManifestSha256,map.SelectedRank,map.SelectedLambdaS,map.SolverDetails,map.SignedV22Fit,map.Attenuation,map.ForwardModel));
    public static FamilyMapCalibrationRevision Apply(DosyMapResult map,FamilyCalibrationProfile profile,MolecularFamilyContext context,bool globalApplicabilityReviewed,string globalApplicabilityEvidence,string responseBasis="unknown",string responseEvidence="",double momentRelativeThreshold=0,bool sourceSynthetic=false,string? parentRevision=null,CancellationToken ct=default,IProgress<FamilyMapCalibrationProgress>? progress=null)
    {
        ct.ThrowIfCancellationRequested(); ArgumentNullException.ThrowIfNull(map); map.Validate();
        // Everything after this line works on the snapshots, so the caller's map, profile and
        // context cannot change the result midway; `with{}` gives a shallow record copy of the
        // context.
        var source=SnapshotSource(map,ct); var p=profile.Snapshot(); var ctx=context with{};
        CheckPrerequisites(source,p,ctx,globalApplicabilityReviewed,globalApplicabilityEvidence,responseBasis,responseEvidence,momentRelativeThreshold,sourceSynthetic,ct);
        var (diffusion,molecular,columns)=Convert(source,p,responseBasis,momentRelativeThreshold,ct,progress);
        // The null-forgiving manifest hash is safe here because CheckPrerequisites has already
        // required a 64-digit hex value; the full-support moments pass a zero threshold argument,
        // unlike ProjectionMoments.
        var r=new FamilyMapCalibrationRevision{ParentRevision=parentRevision,SourceMapHash=SourceFingerprint(source),AcquisitionFingerprint=source.InputManifestSha256!,EngineFingerprint=ScientificCheckpoint.EngineFingerprint,
            SourceMap=source,SourceSynthetic=sourceSynthetic,Profile=p,Context=ctx,GlobalApplicabilityReviewed=globalApplicabilityReviewed,GlobalApplicabilityEvidence=globalApplicabilityEvidence,ResponseBasis=responseBasis,ResponseEvidence=responseEvidence,MomentRelativeThreshold=momentRelativeThreshold,
            DiffusionProjection=diffusion,MolecularProjection=molecular,ProjectionMoments=molecular.Moments(),FullSupportProjectionMoments=molecular.Moments(0),Columns=columns,
            CoefficientContribution=Coefficients(p,molecular,ct)};
        // InputHash must be set before IntegrityHash, because ContentHash covers InputHash; in the
        // reverse order the integrity hash would seal a stale input hash and Validate would reject
        // the revision.
        r=r with{InputHash=InputHash(r)}; r=r with{IntegrityHash=r.ContentHash()}; r.Validate(ct); ct.ThrowIfCancellationRequested(); return r;
    }
    /// <summary>
    /// Fields not named in the initializer keep their defaults in the copy, so only the listed map
    /// state travels into a revision.
    /// </summary>
    public static DosyMapResult SnapshotSource(DosyMapResult map,CancellationToken ct=default){
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(map); map.Validate();
        // Caps on D bins and on total weight cells (ppm columns × D bins) are checked before any
        // copying.
        if(map.MeasuredD.Length>4096||map.Weights.Length>2_000_000)throw new InvalidDataException("At most 4096 D bins / 2 million cells may enter a family map revision.");
        var copy=Copy(new DosyMapResult{Schema=map.Schema,Options=map.Options,SourceSpectralBinPoints=map.SourceSpectralBinPoints,Ppm=map.Ppm,WidthPpm=map.WidthPpm,Excluded=map.Excluded,MeasuredD=map.MeasuredD,Weights=map.Weights,Spectra=map.Spectra,BValuesSi=map.BValuesSi,ReferenceFactor=map.ReferenceFactor,TemperatureFactor=map.TemperatureFactor,OutputTemperatureK=map.OutputTemperatureK,Calibration=map.Calibration,ReferenceDiagnostics=map.ReferenceDiagnostics,SolverStatus=map.SolverStatus,RelativeResidual=map.RelativeResidual,InputManifestSha256=map.InputManifestSha256,SelectedRank=map.SelectedRank,SelectedLambdaS=map.SelectedLambdaS,SolverDetails=map.SolverDetails,SignedV22Fit=map.SignedV22Fit,Attenuation=map.Attenuation,ForwardModel=map.ForwardModel,SupportPreflight=map.SupportPreflight,AutomaticSupportReview=map.AutomaticSupportReview});
        ct.ThrowIfCancellationRequested(); return copy;
    }
    /// <summary>
    /// Covers the choices that define a revision (format version, source, profile, context, review
    /// flags, response basis, threshold, synthetic flag, parent) but not computed outputs, the
    /// revision id or its creation time.
    /// </summary>
    static string InputHash(FamilyMapCalibrationRevision r)=>ScientificReliability.Hash((Version,r.SourceMapHash,r.Profile.IntegrityHash,r.Context,r.GlobalApplicabilityReviewed,r.GlobalApplicabilityEvidence,r.ResponseBasis,r.ResponseEvidence,r.MomentRelativeThreshold,r.SourceSynthetic,r.ParentRevision));
    static FamilyMapCoefficientContribution Coefficients(FamilyCalibrationProfile profile,DistributionMeasure m,CancellationToken ct)
    {
        var b=FamilyCalibrationProfiles.CoefficientUncertaintyBudget(profile) with{Revision=profile.Revision};
        // With log10 M = (log10 D − intercept)/slope, the first entry is dM/dslope = −ln10·M·log10
        // M/slope and the second dM/dintercept = −ln10·M/slope; for slope −0.5 and M = 1000 Da
        // they give about 13815.5 and 4605.2.
        double slope=profile.Slope.Value; var rows=m.Centers.Select(v=>{ct.ThrowIfCancellationRequested(); double q=v!.Value; return new[]{-Math.Log(10)*q*Math.Log10(q)/slope,-Math.Log(10)*q/slope};}).ToArray();
        // Covariance rows are copied with ToArray so the contribution does not share row arrays
        // with the profile.
        return new FamilyMapCoefficientContribution{EngineFingerprint=ScientificCheckpoint.EngineFingerprint,ProfileHash=profile.IntegrityHash,Budget=b,ParameterCovariance=profile.ParameterCovariance.Select(row=>row.ToArray()).ToArray(),MassBinSensitivities=rows};
    }
    /// <summary>
    /// Shared by Apply and Validate, so a stored revision is rejected whenever its inputs would no
    /// longer be accepted for a new conversion.
    /// </summary>
    static void CheckPrerequisites(DosyMapResult source,FamilyCalibrationProfile p,MolecularFamilyContext c,bool reviewed,string evidence,string basis,string responseEvidence,double threshold,bool synthetic,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); source.Validate(); p.Validate();
        if(!Hash(source.InputManifestSha256)||source.MeasuredD.Length>4096||source.Weights.Length>2_000_000)throw new InvalidDataException("An identified intact map with at most 4096 D bins / 2 million cells is required.");
        // Each stored exclusion flag must equal the flag DosyGaussianField recomputes for that
        // column.
        if(source.Excluded.Where((v,j)=>v!=DosyGaussianField.Excluded(source,j)).Any())throw new InvalidDataException("The original numerical exclusion mask disagrees with its display/protocol exclusions; review/rebuild the source map before family conversion.");
        // Both evidence texts need at least 20 characters after trimming; null counts as length
        // zero.
        if(!reviewed||(evidence?.Trim().Length??0)<20||(c.Evidence?.Trim().Length??0)<20)throw new InvalidDataException("Review and document family applicability across ALL included ppm columns; a local signal match does not establish global applicability.");
        // Basis must be one of four words, any basis other than unknown needs at least 15 trimmed
        // characters of evidence, and the threshold must lie in [0, 1), so 0 passes and 1 fails.
        if((basis is not "unknown" and not "number" and not "mass" and not "mass_assumed")||(basis!="unknown"&&(responseEvidence?.Trim().Length??0)<15)||!double.IsFinite(threshold)||threshold<0||threshold>=1)throw new InvalidDataException("Declare response weighting/evidence and a valid moment threshold; unknown response is not a mass fraction.");
        // A profile whose origin is synthetic is refused unless the map itself is declared
        // synthetic.
        if(!synthetic&&p.Input.Metadata.Origin=="synthetic")throw new InvalidDataException("A synthetic calibration profile cannot be applied to an experimental map.");
        // Relative tolerance of 1e-9·max(1, T): at 298.15 K the two temperatures may differ by
        // only about 3e-7 K.
        if(Math.Abs(source.OutputTemperatureK-c.TemperatureK)>1e-9*Math.Max(1,c.TemperatureK))throw new InvalidDataException("Family temperature must match the corrected map output temperature, not an assumed 293 K.");
        // Compared only when the map's calibration dictionary documents the key, ignoring case; an
        // absent key passes.
        foreach(var (key,value) in new[]{("Solvent",c.Solvent),("Instrument",c.Instrument)})if(source.Calibration.TryGetValue(key,out var documented)&&!string.Equals(documented,value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Family context differs from documented map "+key+".");
        // Uses the same grid rule as Convert: linear only for an independent train with linear
        // spacing, log10 otherwise.
        var preview=DistributionMeasure.FromIntegrated(source.Axis("DOSY",false),source.Projection(),"D","1e-9 m2/s","input response × ppm",basis,threshold,source.Options.IsIndependentTrain&&source.Options.TrainGridSpacing=="linear"?"linear":"log10");
        // Every center and edge must be non-null; the full D range, edges included, is what
        // ValidateApplication checks against the profile.
        var diff=preview.Centers.Concat(preview.LowerEdges).Concat(preview.UpperEdges).Select(v=>v??throw new InvalidDataException("Incomplete D support.")).ToArray();
        FamilyCalibrationProfiles.ValidateApplication(p,c,diff);
        // SequenceEqual compares doubles exactly, so each forward-model D must equal
        // MeasuredD·1e-9 bit for bit.
        if(source.ForwardModel is {} forward&&!forward.MeasuredDSi.SequenceEqual(source.MeasuredD.Select(v=>v*1e-9)))
            throw new InvalidDataException("Family mapping requires the measured-coordinate operator; no calibrated-D kernel or second correction.");
    }
    static (DistributionMeasure,DistributionMeasure,FamilyMapColumnMoments[]) Convert(DosyMapResult source,FamilyCalibrationProfile p,string basis,double threshold,CancellationToken ct,IProgress<FamilyMapCalibrationProgress>? progress=null)
    {
        double[] d=source.Axis("DOSY",false); int n=d.Length; var grid=source.Options.IsIndependentTrain&&source.Options.TrainGridSpacing=="linear"?"linear":"log10";
        var diffusion=DistributionMeasure.FromIntegrated(d,source.Projection(),"D","1e-9 m2/s","input response × ppm",basis,threshold,grid);
        // Inverts log10 D = intercept + slope·log10 M: with intercept 0.5, slope −0.5 and D = 0.1,
        // (−1 − 0.5)/(−0.5) = 3, so M = 1000 Da.
        double txn(double value)=>Math.Pow(10,(Math.Log10(value)-p.Intercept.Value)/p.Slope.Value);
        var molecular=diffusion.Transform(txn,"M","Da",ct);
        var columns=new FamilyMapColumnMoments[source.Ppm.Length];
        for(int j=0;j<columns.Length;j++){
            ct.ThrowIfCancellationRequested();
            // Weights are stored column by column: ppm column j holds cells j·n through j·n + n −
            // 1, one per D bin.
            var column=source.Weights.Skip(j*n).Take(n).ToArray();
            var integrated=DistributionMeasure.FromIntegrated(d,column,"D","1e-9 m2/s","input response",basis,threshold,grid);
            var mapped=integrated.Transform(txn,"M","Da",ct);
            double? mean=integrated.Moments().Mean;
            // The central mass comes from the mean D of the unmapped column and is null when that
            // mean is missing or not positive.
            columns[j]=new(j,source.Ppm[j],DosyGaussianField.Excluded(source,j),mapped.Moments(),mapped.Moments(0),mean is>0?txn(mean.Value):null,"M(mean D) · apparent central-D mass / Da; NOT Mn or Mw");
            // Reports the first column, every 128th, and the last; for 300 columns that is 1, 128,
            // 256 and 300.
            if(j==0||(j+1)%128==0||j+1==columns.Length)progress?.Report(new FamilyMapCalibrationProgress("converting",j+1,columns.Length));
        ct.ThrowIfCancellationRequested();
        }
        return (diffusion,molecular,columns);
    }
    public static void Validate(FamilyMapCalibrationRevision r,CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(r);
        // Revision ids must be 32-digit "N" GUIDs, a parent may not equal its own revision, and
        // the review, validation and interpretation states are fixed values a revision may never
        // leave.
        if(r.Schema!="pelbetor.family-map-revision.v1"||!Guid.TryParseExact(r.Revision,"N",out _)||r.CreatedUtc==default||(r.ParentRevision!=null&&(!Guid.TryParseExact(r.ParentRevision,"N",out _)||r.ParentRevision==r.Revision))||!Hash(r.EngineFingerprint)||!Hash(r.SourceMapHash)||!Hash(r.IntegrityHash)||r.IntegrityHash!=r.ContentHash()||r.AcquisitionFingerprint!=r.SourceMap.InputManifestSha256||r.SourceMapHash!=SourceFingerprint(r.SourceMap)||r.InputHash!=InputHash(r)||!r.RequiresReview||r.ExperimentalValidation!="not-established"||r.Interpretation!="apparent-family-equivalent-mass")throw new InvalidDataException("Family global map identity, lineage or scientific states changed.");
        CheckPrerequisites(r.SourceMap,r.Profile,r.Context,r.GlobalApplicabilityReviewed,r.GlobalApplicabilityEvidence,r.ResponseBasis,r.ResponseEvidence,r.MomentRelativeThreshold,r.SourceSynthetic,ct);
        // Recomputes the whole conversion from the stored source, profile and settings, to be
        // compared field by field below.
        var (diff,mol,cols)=Convert(r.SourceMap,r.Profile,r.ResponseBasis,r.MomentRelativeThreshold,ct);
        r.DiffusionProjection.Validate(); r.MolecularProjection.Validate();
        // Built from the stored molecular projection, so the sensitivities are checked against the
        // centers the revision actually carries.
        var coefficientExpected=Coefficients(r.Profile,r.MolecularProjection,ct);
        r.CoefficientContribution.Budget.Validate();
        // Picks the numeric and unit content of a measure, leaving out revision identifiers, which
        // are checked separately through SourceRevision.
        object Numeric(DistributionMeasure x)=>(x.Quantity,x.AxisUnit,x.AmplitudeUnit,x.Representation,x.ResponseBasis,x.Centers,x.LowerEdges,x.UpperEdges,x.Values,x.Orientation,x.BinGeometryProtocol,x.MomentRelativeThreshold);
        // The expected contribution takes the stored engine fingerprint before hashing, so only
        // content is compared; that fingerprint must still match the revision's own.
        if(ScientificReliability.Hash(coefficientExpected with{EngineFingerprint=r.CoefficientContribution.EngineFingerprint})!=ScientificReliability.Hash(r.CoefficientContribution)||!Hash(r.CoefficientContribution.EngineFingerprint)||r.CoefficientContribution.EngineFingerprint!=r.EngineFingerprint)throw new InvalidDataException("Shared conditional coefficient budget or full-axis sensitivities changed.");
        if(r.MolecularProjection.SourceRevision!=r.DiffusionProjection.Revision||ScientificReliability.Hash(Numeric(diff))!=ScientificReliability.Hash(Numeric(r.DiffusionProjection))||ScientificReliability.Hash(Numeric(mol))!=ScientificReliability.Hash(Numeric(r.MolecularProjection))||ScientificReliability.Hash(cols)!=ScientificReliability.Hash(r.Columns)||ScientificReliability.Hash(r.MolecularProjection.Moments())!=ScientificReliability.Hash(r.ProjectionMoments)||ScientificReliability.Hash(r.MolecularProjection.Moments(0))!=ScientificReliability.Hash(r.FullSupportProjectionMoments))throw new InvalidDataException("Family map amplitudes, complete bin support or moments no longer reproduce the profile mapping.");
        ct.ThrowIfCancellationRequested();
    }
    // Each revision's parent must be an earlier revision in the retained set.
    public static void ValidateCollection(IEnumerable<FamilyMapCalibrationRevision> revisions,CancellationToken ct=default)
    {
        // A null sequence is treated as empty; more than 16 items, any null item, or a repeated
        // revision id rejects the whole set.
        var items=revisions?.ToArray()??[]; if(items.Length>16||items.Any(r=>r is null)||items.Select(r=>r.Revision).Distinct().Count()!=items.Length)throw new InvalidDataException("At most 16 distinct complete family map revisions may be retained in one project; export older revisions explicitly.");
        var seen=new HashSet<string>();
        // Items whose parent is null act as roots; because ids are added only after their own
        // check, a revision cannot name a later item as its parent.
        foreach(var r in items){r.Validate(ct); if(r.ParentRevision!=null&&!seen.Contains(r.ParentRevision))throw new InvalidDataException("Family map history must retain its earlier parent revision."); seen.Add(r.Revision);}
    }
    /// <summary>
    /// Validates before describing; only the exact code "es" selects Spanish and every other value
    /// gives English; factors print with nine significant digits.
    /// </summary>
    public static string Describe(FamilyMapCalibrationRevision r,string language,CancellationToken ct=default){r.Validate(ct);bool es=language=="es";return $"{(es?"MAPA GLOBAL FAMILIAR · revisión aparente ":"GLOBAL FAMILY MAP · apparent revision ")}{r.Revision}\n{r.Profile.Equation}\n{r.Profile.CanonicalEquation}\nfRef={r.ReferenceFactor:G9}; fT={r.TemperatureFactor:G9}; total={r.TotalFactor:G9}; T={r.Context.TemperatureK:G9} K\n{r.MolecularProjection.Describe(language)}\n{r.CoefficientContribution.Scope}\n{(es?"Conversión completa ppm–M: centros y límites transformados; pesos integrados originales conservados. Factores aplicados una sola vez antes de convertir. No es reinversión ni identificación de especies. M(D media) no es Mn/Mw. Incertidumbre total desconocida; covarianza de coeficientes conservada, errores compartidos entre TODOS los bins y señales. No valida masas absolutas de estrellas/cepillos ni adquisición experimental. Mapa original y revisiones anteriores intactos.\n":"Complete ppm–M conversion: centers and bounds transformed; original integrated weights conserved. Factors applied once before conversion. Not reinversion or chemical identification. M(mean D) is not Mn/Mw. Total uncertainty unknown; coefficient covariance retained, shared errors across ALL bins and signals. Does not validate absolute star/brush masses or experimental acquisition. Original map and prior revisions remain intact.\n")}{r.GlobalApplicabilityEvidence}\n{r.Context.Evidence}\nSHA-256: {r.IntegrityHash}";}
}

public static class FamilyMapCalibrationExport
{
    public static async Task ExportAsync(FamilyMapCalibrationRevision revision,string newFolder,string language,CancellationToken ct=default,IProgress<string>? progress=null)
    {
        // Files are written into the transaction's stage folder, and nothing is committed until
        // the receipt is written at the end.
        ct.ThrowIfCancellationRequested(); var r=revision.Snapshot(ct); using var transaction=new ScientificExportTransaction(newFolder);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(transaction.StageFolder,"family_map_revision.json"),r,ct);
        await File.WriteAllTextAsync(Path.Combine(transaction.StageFolder,"family_map_report.txt"),FamilyMapCalibration.Describe(r,language),ct);
        // Bin index i addresses both the D axis and the molecular centers and edges, which relies
        // on the two axes having the same bin count.
        var m=r.MolecularProjection;var s=r.SourceMap;int n=s.MeasuredD.Length;
        var centers=m.Centers;var lo=m.LowerEdges;var hi=m.UpperEdges;
        await using(var writer=new StreamWriter(Path.Combine(transaction.StageFolder,"family_map.csv"))){
        await writer.WriteLineAsync("column,ppm,D_measured_1e-9_m2_s,D_corrected_1e-9_m2_s,M_apparent_Da,M_lower_Da,M_upper_Da,integrated_bin_response,linear_M_density,log10_M_density,excluded,u_M_coefficient_only_Da,dM_da,dM_db,total_uncertainty");
        // Rows run ppm column outermost and D bin innermost, matching the j·n + i weight layout.
        for(int j=0;j<s.Ppm.Length;j++)for(int i=0;i<n;i++){
            ct.ThrowIfCancellationRequested();
            double e=s.Weights[j*n+i];
            // Corrected D is measured D times TotalFactor; densities divide the bin response by
            // the bin width and by its log10 width, so e = 2 over 900–1100 Da gives 0.01 and about
            // 22.95; total uncertainty is always written as unknown.
            await writer.WriteLineAsync(string.Join(',',j,G(s.Ppm[j]),G(s.MeasuredD[i]),G(s.MeasuredD[i]*r.TotalFactor),G(centers[i]!.Value),G(lo[i]!.Value),G(hi[i]!.Value),G(e),G(e/(hi[i]!.Value-lo[i]!.Value)),G(e/Math.Log10(hi[i]!.Value/lo[i]!.Value)),s.Excluded[j]?1:0,r.CoefficientContribution.StandardUncertaintyAt(i) is {} u?G(u):"unknown",G(r.CoefficientContribution.MassBinSensitivities[i][0]),G(r.CoefficientContribution.MassBinSensitivities[i][1]),"unknown"));}
        }
        progress?.Report("family-map-staged");
        // The receipt is written before Commit, which is told its file name.
        ct.ThrowIfCancellationRequested(); await transaction.WriteReceiptAsync("COMPLETED.json","pelbetor.family-map-export.v1",ct); transaction.Commit("COMPLETED.json",ct,progress);
    }
    public static async Task<FamilyMapCalibrationRevision> ImportAsync(string path,CancellationToken ct=default)
    {
        // Rejects files above 128 MiB and reparse points before reading anything.
        ct.ThrowIfCancellationRequested(); var b=new FileInfo(path); if(b.Length>128*1024*1024||(b.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Oversized or linked family map revision rejected.");
        var r=JsonSerializer.Deserialize<FamilyMapCalibrationRevision>(await File.ReadAllTextAsync(path,ct),JsonDefaults.Options)??throw new InvalidDataException("Missing family map revision.");
        // Validates the deserialized revision and returns a snapshot, so the caller gets a copy
        // that passed the full reproduction check.
        r.Validate(ct); return r.Snapshot(ct);
    }
    /// <summary>
    /// "R" with the invariant culture writes a dot as decimal separator and a value that parses
    /// back to the same double.
    /// </summary>
    internal static string G(double x)=>x.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
}
