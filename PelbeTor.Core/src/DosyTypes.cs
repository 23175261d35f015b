/*
 * Maps a measured diffusion coefficient onto a parallel axis of selected values by log-log
 * interpolation, and holds the DOSY map options. DosyOptions builds the diffusion axis and bounds
 * the map size. Its Validate checks algorithm, engine and protocol combinations and numeric
 * ranges, throwing ArgumentException on the first violation.
 */
namespace PelbeTor.Core;
using System.Text.Json.Serialization;

public static class DosyReferenceCoordinate
{
 /// <summary>
 /// Null-checks both objects, then delegates with the map's measured axis and the reference's
 /// measured D.
 /// </summary>
 public static bool TryGet(DosyMapResult map,DosyReferenceRegion reference,double[] selectedAxis,out double q)
 {ArgumentNullException.ThrowIfNull(map);ArgumentNullException.ThrowIfNull(reference);return TryGet(map.MeasuredD,reference.MeasuredD,selectedAxis,out q);}
 /// <summary>
 /// Returns false and leaves q at 0 whenever the axes or the value cannot give a positive finite
 /// result.
 /// </summary>
 public static bool TryGet(double[] measuredAxis,double? measuredD,double[] selectedAxis,out double q)
 {
  ArgumentNullException.ThrowIfNull(measuredAxis);ArgumentNullException.ThrowIfNull(selectedAxis);
  q=0;
  // The negated comparison !(d>0) also rejects NaN, and the two axes must pair index for index.
  if(measuredD is not {} d || !(d>0) || !double.IsFinite(d) || measuredAxis.Length<2 || measuredAxis.Length!=selectedAxis.Length)return false;
  // The direction comes from the end points, so the axis may ascend or descend but must be
  // strictly monotone throughout.
  int direction=measuredAxis[^1]>measuredAxis[0]?1:-1;
  for(int i=0;i<measuredAxis.Length;i++)if(!double.IsFinite(measuredAxis[i]) || measuredAxis[i]<=0 || (i>0 && direction*(measuredAxis[i]-measuredAxis[i-1])<=0))return false;
  // D outside the span of the end points is never extrapolated.
  double lo=Math.Min(measuredAxis[0],measuredAxis[^1]),hi=Math.Max(measuredAxis[0],measuredAxis[^1]);if(d<lo || d>hi)return false;
  for(int i=0;i<measuredAxis.Length;i++)
  {
   // An exact grid hit returns the paired selected value unchanged, provided it is positive and
   // finite.
   if(d==measuredAxis[i]){var qq=selectedAxis[i];if(!double.IsFinite(qq) || qq<=0)return false;q=qq;return true;}
   // Skips the last index and any segment whose open interval does not strictly contain d.
   if(i+1==measuredAxis.Length || !(d>Math.Min(measuredAxis[i],measuredAxis[i+1]) && d<Math.Max(measuredAxis[i],measuredAxis[i+1])))continue;
   var q0=selectedAxis[i];var q1=selectedAxis[i+1];if(!double.IsFinite(q0) || !double.IsFinite(q1) || q0<=0 || q1<=0)return false;
   // The fraction is the position of d between neighbours on a log scale. For example, measured
   // [1, 4], selected [2, 8] and d = 2 give fraction ln2/ln4 = 0.5, so q = exp(ln2 + 0.5·(ln8 −
   // ln2)) = 4.
   double fraction=Math.Log(d/measuredAxis[i])/Math.Log(measuredAxis[i+1]/measuredAxis[i]);
   var interpolated=Math.Exp(Math.Log(q0)+fraction*(Math.Log(q1)-Math.Log(q0)));if(!double.IsFinite(interpolated) || interpolated<=0)return false;q=interpolated;return true;
  }
  return false;
 }
}

/// <param name="Label">Label neutro compatible con EN/ES.</param>
public sealed record DosyExclusion(double MinimumPpm,double MaximumPpm,string Label="Solvent / disolvente");

/// <summary>
/// Serialized settings for one DOSY map; the nullable sub-option objects are omitted from JSON when
/// null.
/// </summary>
public sealed class DosyOptions
{
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public AdaptiveDiffusionSupportOptions? AutomaticSupport{get;set;}
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public InversionSupportPolicy? SupportPolicy{get;set;}

 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public AnalysisSettings? ApiGridSettings{get;set;}
 [JsonIgnore] public bool IsApiGrid=>Algorithm=="grid-api";
 public double MinimumPpm{get;set;}
 public string Algorithm{get;set;}="mf-nnls256";public string Engine{get;set;}="reference";public double MaximumPpm{get;set;}=10;
 public double MinimumD{get;set;}=.01;public double MaximumD{get;set;}=10;public int Bins{get;set;}=256;
 public int Rank{get;set;}=3;public int Starts{get;set;}=3;public int MaxIterations{get;set;}=100;public int SpectralBinPoints{get;set;}=1;
 public double LambdaS{get;set;}=1e-3;public double LambdaA{get;set;}=1e-6;public double TermFac{get;set;}=1.05;
 public string TrainProtocol{get;set;}="legacy-amplitude";
 public string TrainGridSpacing{get;set;}="log";

 /// <summary>
 /// Only an independent TRAIn or API grid run with linear spacing gets evenly spaced bins; every
 /// other case is geometric, computed by one of two equivalent formulas. For example, MinimumD
 /// 0.01, MaximumD 10 and Bins 4 give 0.01, 0.1, 1, 10. Validate keeps Bins at least 64, so Bins−1
 /// is never zero.
 /// </summary>
 public double[] DiffusionAxis()=>Enumerable.Range(0,Bins).Select(i=>TrainGridSpacing=="linear" && (IsIndependentTrain || IsApiGrid)
  ? MinimumD+(MaximumD-MinimumD)*i/(Bins-1)
  : IsApiGrid || (IsIndependentTrain && TrainProtocol=="shared-signed-maxabs-v1")
  ? Math.Exp(Math.Log(MinimumD)+(Math.Log(MaximumD)-Math.Log(MinimumD))*i/(Bins-1))
  : MinimumD*Math.Pow(MaximumD/MinimumD,i/(double)(Bins-1))).ToArray();
 /// <summary>
 /// The product is taken in long so large column and bin counts cannot overflow int. For example,
 /// 4000 columns × 8192 bins = 32,768,000 cells, which exceeds the limit.
 /// </summary>
 public void CheckMapSize(int columns){if((long)columns*Bins>32_000_000)throw new InvalidOperationException("El mapa supera 32 millones de celdas. Para comparar con TRAIn de alta resolución, limite primero la región ppm; para un mapa completo, reduzca bins D o agrupe puntos ppm. / Map too large: narrow the ppm region or reduce resolution.");}
 public bool MfV22SigmaIndependentReviewed{get;set;}
 public bool[]? MfV22SignalMask{get;set;}
 public bool IsSignedV22Mf=>Algorithm=="train-mf-historical" && MfProtocol=="signed-v2.2";
 /// <summary>
 /// The signed-v2.2 TRAIn-MF label depends on the engine; otherwise the label depends only on
 /// MfProtocol.
 /// </summary>
 public string MfImplementation=>IsSignedV22Mf ? Engine=="native" ? "native-csharp-trainmf-v22-1.0.0" : "upstream-matlab-0.2.1" : MfProtocol=="signed-v2" ? "desktop-signed-v2-frozen" : "desktop-legacy-v1-frozen";
 /// <summary>
 /// The is-pattern binds before &amp;&amp;, so this means either MF algorithm combined with the
 /// signed-v2 protocol.
 /// </summary>
 public bool IsRevisedMf=>Algorithm is "mf-nnls256" or "train-mf-historical" && MfProtocol=="signed-v2";
 public bool FastNnls{get;set;}
 public double SiltLambdaSparse{get;set;}
 public bool SiltAutoLambda{get;set;}
 public bool IsSupport=>Algorithm is "rai-s" or "dome-s";
 public bool IsSilt=>Algorithm is "silt-dosy" or "silt-original";
 public bool IsIndependentTrain=>Algorithm=="train-per-bin";
 public DosyAttenuationOptions? Attenuation{get;set;}
 public bool SeparateReferenceRegions{get;set;}
 public string MfProtocol{get;set;}="legacy-v1";
 public TrainMfV22Options MfV22{get;set;}=new();
 public string MfV22SigmaSource{get;set;}="";
 public string MfV22NoiseModel{get;set;}="unknown";
 public bool MfAutoPenalty{get;set;}=true;public bool MfAutoRank{get;set;}=true;public double MfDiscrepancyFactor{get;set;}=1.05;public int Seed{get;set;}=1729;public string PythonExecutable{get;set;}="";public double NoiseRelative{get;set;}=.002;public double SupportAlpha{get;set;}=.01;public int SupportMaxEvaluations{get;set;}=350;
 public double SiltLambdaLowRank{get;set;}=1e-3;public double SiltMu{get;set;}=1;public double SiltTolerance{get;set;}=1e-5;public int SiltLambdaTrials{get;set;}=10;
 public DosyExclusion[] Exclusions{get;set;}=Array.Empty<DosyExclusion>();
 public void Validate()
 {
  // The automatic support check runs first, before any option below is validated.
  if(AutomaticSupport is not null)AdaptiveDiffusionSupportPlanner.RequireCompatible(this);
  SupportPolicy?.Validate();
  if(TrainProtocol is not ("legacy-amplitude" or "shared-signed-maxabs-v1"))throw new ArgumentException("Unknown TRAIn amplitude protocol.");
  if(TrainGridSpacing is not ("log" or "linear"))throw new ArgumentException("Unknown TRAIn grid spacing.");
  Attenuation?.Validate();
  if(MfProtocol is not ("legacy-v1" or "signed-v2" or "signed-v2.2") || !double.IsFinite(MfDiscrepancyFactor) || MfDiscrepancyFactor is <1 or >2)throw new ArgumentException("Unknown MF protocol. Select legacy-v1, signed-v2 or signed-v2.2 explicitly.");
  // Blocks signed-v2.2 with mf-nnls256, because that protocol applies only to TRAIn-MF.
  if(MfProtocol=="signed-v2.2" && Algorithm=="mf-nnls256")throw new ArgumentException("MF-NNLS256 is a different penalized method; signed-v2.2 applies only to TRAIn-MF.");
  if(IsSignedV22Mf){if(MfV22 is null)throw new ArgumentException("Missing signed-v2.2 options.");MfV22.Validate();if(MfV22NoiseModel is not ("unknown" or "gaussian-iid-homogeneous" or "heterogeneous" or "correlated"))throw new ArgumentException("Unknown noise model.");}
  if(Engine is not("reference" or"native"))throw new ArgumentException("DOSY engine must be native or reference.");
  // Signed-v2 MF is rejected on the reference engine.
  if(IsRevisedMf && Engine!="native")throw new ArgumentException("MF revisado (signed-v2) requiere C# nativo. Para reproducir MATLAB seleccione explícitamente Reproducción histórica / Revised MF requires native C#. Explicitly select legacy replay for MATLAB.");
  if(Algorithm is not("mf-nnls256" or "train-mf-historical" or "train-per-bin" or "silt-original" or "rai-s" or "dome-s" or "silt-dosy" or "grid-api"))throw new ArgumentException("Unknown DOSY algorithm.");
  // A grid-api run needs bound settings whose engine, axis mode, method, size, D range, spacing
  // and iteration count match these options exactly, and the TRAIn method is refused. Any other
  // algorithm must leave ApiGridSettings null.
  if(IsApiGrid){if(Engine!="native"||ApiGridSettings is not{InversionEngine:"api",InversionAxisMode:"diffusion"}s||s.InversionMethod=="train"||!InversionSettings.GridMethods.Contains(s.InversionMethod)||s.GridSize!=Bins||s.MinimumDiffusion!=MinimumD||s.MaximumDiffusion!=MaximumD||s.GridSpacing!=TrainGridSpacing||s.MaxIterations!=MaxIterations)throw new ArgumentException("grid-api requires an explicit bound C# grid recipe; use coherent train-per-bin for native TRAIn. No geometry, engine or method is substituted.");InversionSettings.Validate(ApiGridSettings);}else if(ApiGridSettings is not null)throw new ArgumentException("API grid settings cannot relabel a different saved map algorithm.");
  if(!double.IsFinite(MinimumPpm+MaximumPpm)||MinimumPpm>=MaximumPpm)throw new ArgumentException("ppm min < ppm max.");
  if(!double.IsFinite(MinimumD+MaximumD)||MinimumD<=0||MaximumD<=MinimumD)throw new ArgumentException("0 < D min < D max.");
  // The wide TRAIn limits apply only when per-bin TRAIn runs on the native engine.
  bool independent=IsIndependentTrain&&Engine=="native";
  // Bin ranges are 64–8192 for native per-bin TRAIn, 64–512 for grid-api, 256–2048 for signed-v2.2
  // and 256–512 otherwise. Iterations may reach 100000 only for native per-bin TRAIn or grid-api,
  // and 1000 for everything else.
  if(Bins<(independent||IsApiGrid?64:256)||Bins>(independent?8192:IsSignedV22Mf?2048:512)||Rank is<1 or>8||Starts is<1 or>8||MaxIterations<10||MaxIterations>(independent||IsApiGrid?100000:1000)||SpectralBinPoints is <1 or >128)throw new ArgumentException(IsSignedV22Mf?"TRAIn-MF signed-v2.2: 256–2048 diffusion bins. Rank/starts 1–8 and iterations 10–1000 belong to the retained generic settings; use the separate MfV22 rank/inner/outer options for this solver. Spectral bin 1–128.":"TRAIn C#: 64–8192 bins, 10–100000 iterations; other maps: 256–512 bins, 10–1000 iterations. Rank/starts 1–8; spectral bin 1–128.");
  // Summing the values lets one IsFinite call catch any NaN or infinity among the three.
  if(!double.IsFinite(LambdaS+LambdaA+TermFac)||LambdaS<0||LambdaA<0||TermFac<1.02||TermFac>1.05)throw new ArgumentException("Penalties must be nonnegative; TRAIn termFac 1.02–1.05.");
  if(Seed<0)throw new ArgumentException("Seed must be nonnegative.");
  // RAI-S and DOME-S accept only the fixed D range 0.1–15, compared exactly, plus open-interval
  // noise and alpha values and 20–2000 evaluations.
  if(IsSupport){if(MinimumD!=.1||MaximumD!=15)throw new ArgumentException("RAI-S/DOME-S: frozen physical protocol requires D = 0.1–15 ×10⁻⁹ m²/s.");}if(IsSupport&&(!double.IsFinite(NoiseRelative+SupportAlpha)||NoiseRelative<=0||NoiseRelative>=1||SupportAlpha<=0||SupportAlpha>=1||SupportMaxEvaluations is <20 or >2000))throw new ArgumentException("RAI-S/DOME-S: 0 < relative noise / screening alpha < 1; evaluations 20–2000.");
  // SILT limits are checked only when a SILT algorithm is selected.
  if(IsSilt&&(!double.IsFinite(SiltLambdaLowRank+SiltLambdaSparse+SiltMu+SiltTolerance)||SiltLambdaLowRank<0||SiltLambdaSparse<0||SiltMu<=0||SiltTolerance<=0||SiltTolerance>=.1||SiltLambdaTrials is<3 or>30))throw new ArgumentException("SILT: nonnegative penalties, positive μ/tolerance; L-curve trials 3–30.");
  // Each exclusion needs finite bounds with its minimum strictly below its maximum.
  if(Exclusions.Any(e=>!double.IsFinite(e.MinimumPpm+e.MaximumPpm)||e.MinimumPpm>=e.MaximumPpm))throw new ArgumentException("Invalid solvent exclusion.");
 }
}
