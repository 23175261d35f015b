/*
 * Holds the results of one Bruker 2D diffusion analysis as immutable records: per-column solver
 * diagnostics, and a revision that bundles the input receipt, metadata, rows, options, measured
 * diffusion values, b-values and columns. The unit text, the flags and the description strings are
 * computed get-only properties, so they cannot be set through init, yet System.Text.Json still
 * writes them.
 */
using System.Text.Json.Serialization;
namespace PelbeTor.Core;
public sealed record PortableColumnDiagnostics(double NoiseFloorModelGrid,double DiscrepancyTarget,double SolverRestoredResidualNorm,double RawFinalResidualNorm,int Iterations,double SignedInternalMaxAbsScale,double[] ResidualHistory,NnlsResult NnlsDiagnostics,bool SolverConverged,string SolverExitReason){
 public string NoiseCompatibility=>"unknown";public string NoiseMeaning=>"model-grid-residual-not-measured-experimental-noise";
 /// <summary>
 /// Copies each array into new storage, including the three NNLS arrays, so changing the copy's
 /// arrays leaves this instance unchanged.
 /// </summary>
 public PortableColumnDiagnostics Snapshot()=>this with{ResidualHistory=(double[])ResidualHistory.Clone(),NnlsDiagnostics=NnlsDiagnostics with{X=(double[])NnlsDiagnostics.X.Clone(),Residual=(double[])NnlsDiagnostics.Residual.Clone(),Lambda=(double[])NnlsDiagnostics.Lambda.Clone()}};
}
public sealed record Bruker2DAnalysisRevision{
 public string Protocol{get;init;}="bruker-2rr-measured-D-analysis-v1";
 /// <summary>
 /// When this is null it is left out of the written JSON.
 /// </summary>
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public PortableNumericalContract? NumericalContract{get;init;}
 /// <summary>
 /// Each new revision gets a fresh id and the current UTC time unless init supplies other values.
 /// </summary>
 public Guid RevisionId{get;init;}=Guid.NewGuid();public DateTimeOffset CreatedUtc{get;init;}=DateTimeOffset.UtcNow;
 public Bruker2DInputReceipt Source{get;init;}=null!;public Bruker2DMetadata Metadata{get;init;}=null!;public Bruker2DRowIdentity[] Rows{get;init;}=Array.Empty<Bruker2DRowIdentity>();public Bruker2DAnalysisOptions Options{get;init;}=null!;
 /// <summary>
 /// MeasuredDSi builds a new array on every read by scaling each value by 1e-9, so 2.5 becomes
 /// 2.5e-9 m2/s.
 /// </summary>
 public double[] MeasuredD{get;init;}=Array.Empty<double>();public string MeasuredDUnit=>"1e-9 m2/s";public double[] MeasuredDSi=>MeasuredD.Select(v=>v*1e-9).ToArray();public double[] BValuesSi{get;init;}=Array.Empty<double>();
 public Bruker2DAnalysisColumn[] Columns{get;init;}=Array.Empty<Bruker2DAnalysisColumn>();public double InputNormalizationScale{get;init;}
 public string Engine{get;init;}=""; public string Method{get;init;}=""; public string ExtractedInputSha256{get;init;}="";
 /// <summary>
 /// Options must be set before this is read; the text chosen depends on whether a numerical backend
 /// is configured.
 /// </summary>
 public string Conditioning=>Options.NumericalBackend==null?"One shared signed max-absolute scale before the selected adapter; native TRAIn also performs its existing per-curve conditioning internally and restores it. API penalty/noise settings refer to this explicitly normalized response. No absolute-value observations, row sorting or interpolation.":"BETA portable-v5: shared signed maxabs then per-curve signed maxabs; both restored. NNLS floor is model/grid residual, not measured experimental noise. No absolute-value observations, sorting, interpolation or corrections.";
 public bool OriginalFilesModified=>false;public bool ReferenceFactorApplied=>false;public bool TemperatureCorrectionApplied=>false;
 public string Limit=>"Measured diffusion only. No TTMS, temperature normalization, Rh or apparent-mass conversion is applied. Numerical convergence is not noise compatibility or experimental validation. Original signed matrix cells are retained through explicit bin means; no gradient-row sorting or interpolation.";
}
