/*
 * Derives a measured diffusion support range from a request's b-values and checks signed
 * observations and neural outputs against it, without changing any supplied value. Input review
 * goes through AnalyzeInput, which calls SampleDiffusionLinearDiagnostic with the default policy.
 * Assess first checks that review against a fresh recomputation, then Build joins it column by
 * column with InspectOutput's per-column endpoint facts. DescribeInput and DescribeOutput turn
 * these counts into English or Spanish text. The last part pins hashes and a frozen qualification
 * record for the DRECT and DREAM methods, and Validate rejects any record whose hash differs from
 * the frozen one.
 */
using System.Globalization; using System.IO; using System.Text; using System.Threading;
namespace PelbeTor.Core;
/// Solely additive diagnosis of already measured signed observations and supplied nodes. Original values are unchanged. Policy identity and limited-support comparison are used.
public static class NeuralDosyDiagnostics {
  /// <summary>
  /// Runs request validation before using BSi. The b-value span alone sets both bounds: m = 11.2 /
  /// (max − min), the upper bound is m and the lower bound is m/139. For example, BSi from 0.1 to
  /// 1.5 gives a span of 1.4, so m = 8 and the lower bound is about 0.05755.
  /// </summary>
  public static (double Cobs, double First139)NativeMeasuredSupport(NeuralDosyRequest input) { input.Validate(true); double m=11.2/(input.BSi.Max()-input.BSi.Min()); return(m/139,m);}
  /// <summary>
  /// Transposes SignedSpectra so that column j collects row[j] from every row, one array per ppm
  /// position. A row shorter than Ppm throws IndexOutOfRangeException.
  /// </summary>
  static double[][] Columns(NeuralDosyRequest input) => Enumerable.Range(0,input.Ppm.Length).Select(j=>input.SignedSpectra.Select(row=>row[j]).ToArray()).ToArray();
  /// <summary>
  /// Multiplies both support bounds by 1e9 before analysis. The review therefore reports D in units
  /// of 10⁻⁹ of the input scale, which DescribeInput prints as ×10⁻⁹ m²/s.
  /// </summary>
  public static SampleDiffusionLinearReview AnalyzeInput(NeuralDosyRequest input,CancellationToken ct=default){ var s=NativeMeasuredSupport(input); return SampleDiffusionLinearDiagnostic.Analyze(input.BSi,Columns(input),s.Cobs*1e9,s.First139*1e9,input.Ppm,new(),ct);}   
  /// <summary>
  /// Recomputes support, columns and input hash exactly as AnalyzeInput does. Exact double equality
  /// can hold because the arithmetic is repeated identically. A mismatch in policy hash, either
  /// bound or input hash throws, so a review from other data or a non-default policy cannot reach
  /// Build through Assess.
  /// </summary>
  internal static void ValidateInputAssessment(NeuralDosyRequest input,SampleDiffusionLinearReview review){ review.Validate(); var s=NativeMeasuredSupport(input); if(ScientificReliability.Hash(review.Policy)!=ScientificReliability.Hash(new SampleDiffusionLinearPolicy())||review.MinimumMeasuredD!=s.Cobs*1e9||review.MaximumMeasuredD!=s.First139*1e9||review.InputSha256!=SampleDiffusionLinearDiagnostic.InputHash(input.BSi,Columns(input),s.Cobs*1e9,s.First139*1e9,input.Ppm,new())) throw new InvalidDataException("Neural input assessment differs from the original signed observations or the unchanged operational policy.");}   
  /// <summary>
  /// Mean is read as one row per ppm column, with one value per MeasuredDSi node. The nodes must be
  /// finite and strictly increasing. Nodes are recorded only when the row maximum is positive, and
  /// ties are all kept. For example, [0.2, 0.5, 0.5] gives m = 0.5, nodes {1, 2} and an upper
  /// endpoint. An all-zero row gives a null maximum, no nodes and FlatOutput true.
  /// </summary>
  public static NeuralDosyOutputColumn[] InspectOutput(NeuralDosyResponse output) { if(output.Ppm is null||output.Ppm.Any(v=>!double.IsFinite(v))||output.Mean is null||output.Mean.Length!=output.Ppm.Length||output.MeasuredDSi is null||output.MeasuredDSi.Length<2||output.MeasuredDSi.Any(v=>!double.IsFinite(v))||output.MeasuredDSi.Zip(output.MeasuredDSi.Skip(1)).Any(p=>p.First>=p.Second)||output.Mean.Any(r=>r is null||r.Length!=output.MeasuredDSi.Length||r.Any(v=>!double.IsFinite(v))))throw new InvalidDataException("Invalid neural output for endpoint inspection."); return output.Mean.Select((row,index)=>{double m=row.Max();int[] nodes=m>0?Enumerable.Range(0,row.Length).Where(i=>row[i]==m).ToArray():Array.Empty<int>();return new NeuralDosyOutputColumn(index,output.Ppm[index],m>0?m:null,nodes,nodes.Contains(0),nodes.Contains(row.Length-1),row.Count(v=>v<0),row.All(v=>v==row[0]));}).ToArray();}   
  /// <summary>
  /// Build is internal and skips the review check, so public callers go through this method to have
  /// the review tied to the same input.
  /// </summary>
  public static NeuralDosyQualityAssessment Assess(NeuralDosyRequest input,NeuralDosyResponse output,SampleDiffusionLinearReview inputAssessment) { ValidateInputAssessment(input,inputAssessment); return Build(input,output,inputAssessment); } 
  /// <summary>
  /// Column counts and ppm values must match exactly across input, output and review. MeasuredD is
  /// scaled back by 1e-9 and becomes null unless positive, and the null carries through the ratio.
  /// Dividing by native.Cobs gives the estimate as a multiple of the review's MinimumMeasuredD, so
  /// twice that minimum yields 2. Comparison reasons are added only for admissible signals, after
  /// the output reasons, and guard reasons come last.
  /// </summary>
  internal static NeuralDosyQualityAssessment Build(NeuralDosyRequest input,NeuralDosyResponse output,SampleDiffusionLinearReview inputAssessment) { var native=NativeMeasuredSupport(input);var outFacts=InspectOutput(output);if(outFacts.Length!=input.Ppm.Length||!output.Ppm.SequenceEqual(input.Ppm)||inputAssessment.Signals.Length!=outFacts.Length)throw new InvalidDataException("Neural assessment column mismatch."); var q=outFacts.Select((fact,i)=>{var s=inputAssessment.Signals[i];double?m=s.MeasuredD>0?s.MeasuredD*1e-9:null;var reasons=new List<string>();if(fact.AtZeroEndpoint)reasons.Add("positive-maximum-at-zero-endpoint");if(fact.AtUpperEndpoint)reasons.Add("positive-maximum-at-upper-endpoint-direction-ambiguous");if(fact.PositiveMaximum is null)reasons.Add("no-positive-neural-maximum");if(fact.FlatOutput)reasons.Add("flat-neural-output");if(!s.IsAdmissible)reasons.Add("central-estimate-unassessed");if(s.IsAdmissible&&s.Comparison=="below-minimum-measured-D")reasons.Add("central-estimate-below-first-positive-node-resolution-limited");if(s.IsAdmissible&&s.Comparison=="above-maximum-measured-D")reasons.Add("central-estimate-above-native-maximum");if(s.IsAdmissible&&s.Comparison.StartsWith("touches-",StringComparison.Ordinal))reasons.Add("central-estimate-touches-native-boundary");reasons.AddRange(s.GuardReasons);return new NeuralDosyQualityColumn(fact,s.State,s.Comparison,s.IsAdmissible,m,m/native.Cobs,reasons.ToArray());}).ToArray(); return new(){InputFingerprint=input.Fingerprint,OutputSha256=ScientificReliability.Hash(output),FirstPositiveMeasuredDSi=native.Cobs,MaximumMeasuredDSi=native.First139,InputAssessment=inputAssessment,Columns=q}; }
  /// <summary>
  /// Spanish is used only for the exact value "es"; anything else gives English with en-GB
  /// formatting. Counts read as accepted/total and then the remainder. For example, 7 admissible of
  /// 10 prints 7/10 and 3 without an admissible estimate. Bounds print with G5 in the chosen
  /// culture.
  /// </summary>
  public static string DescribeInput(SampleDiffusionLinearReview review,string language){bool es=language=="es";int accepted=review.Signals.Count(s=>s.IsAdmissible),below=review.Signals.Count(s=>s.IsAdmissible&&s.Comparison=="below-minimum-measured-D"),above=review.Signals.Count(s=>s.IsAdmissible&&s.Comparison=="above-maximum-measured-D");var c=CultureInfo.GetCultureInfo(es?"es-ES":"en-GB");return (es?"ANTES DE IA · ":"BEFORE AI · ")+review.Signals.Length+(es?" columnas; estimación central utilizable ":" columns; usable central estimate ")+accepted+"/"+review.Signals.Length+(es?"; sin estimación admisible ":"; no admissible estimate ")+(review.Signals.Length-accepted)+(es?"; por debajo del primer nodo D positivo ":"; below first positive D node ")+below+(es?"; por encima de Dmáx ":"; above Dmax ")+above+".\n"+(es?"Soporte D medido positivo de la red: ":"Positive measured-D network support: ")+review.MinimumMeasuredD.ToString("G5",c)+"–"+review.MaximumMeasuredD.ToString("G5",c)+" ×10⁻⁹ m²/s. "+(es?"Se conserva la política multipunto existente, todos los valores firmados y todos los niveles originales; no se selecciona otro intervalo b. Es diagnóstico, no aceptación ni validación.":"The existing multi-point policy, all signed values and all original levels are retained; no different b interval is selected. This is diagnostic, not acceptance or validation.");}
  /// <summary>
  /// Endpoint counts come from a fresh InspectOutput of the stored output. When tied maxima sit at
  /// both ends, one column can count at D=0 and at Dmax. Usable estimates are the column total
  /// minus the assessment's unassessed count. A revision without QualityAssessment gets the legacy
  /// sentence instead of those figures.
  /// </summary>
  public static string DescribeOutput(NeuralDosyRevision revision,string language){bool es=language=="es";var cols=InspectOutput(revision.Output);return(es?"REVISIÓN NECESARIA · no aceptado científicamente. ":"REVIEW REQUIRED · not scientifically accepted. ")+(es?"Máximos positivos en D=0: ":"Positive maxima at D=0: ")+cols.Count(c=>c.AtZeroEndpoint)+"/"+cols.Length+(es?"; en Dmáx: ":"; at Dmax: ")+cols.Count(c=>c.AtUpperEndpoint)+"/"+cols.Length+(es?"; sin máximo positivo: ":"; no positive maximum: ")+cols.Count(c=>c.PositiveMaximum is null)+".\n"+((revision.QualityAssessment is { } q)?(es?"Estimaciones centrales: ":"Central estimates: ")+(cols.Length-q.UnassessedCentralEstimates)+"/"+cols.Length+(es?" utilizables; por debajo del primer nodo: ":" usable; below first node: ")+q.BelowFirstPositiveNode+(es?"; por encima de Dmáx: ":"; above Dmax: ")+q.AboveNativeMaximum+". ":(es?"Archivo anterior: diagnóstico multipunto no guardado; no se ha vuelto a ajustar. ":"Legacy archive: multi-point diagnostic not saved; no refit was performed. "))+(es?"Un máximo en el borde puede corresponder a comportamiento lento o rápido fuera de dominio: no indica qué extremo ampliar. No se mueve señal ni se cambia el eje.":"An endpoint maximum may represent slow or fast out-of-domain behaviour: it does not identify which bound to expand. No signal is moved and no axis is changed.");}
  /// <summary>
  /// Returns n+1 edges. Interior edges are midpoints between neighbours, and the outer edges equal
  /// the first and last coordinates rather than being extrapolated. For example, [1, 2, 4] gives
  /// [1, 1.5, 3, 4].
  /// </summary>
  public static double[] CellEdges(double[] axis){if(axis is null||axis.Length<2||axis.Any(v=>!double.IsFinite(v))||axis.Zip(axis.Skip(1)).Any(p=>p.First>=p.Second))throw new ArgumentException("Strictly increasing finite native coordinates are required.");var e=new double[axis.Length+1];e[0]=axis[0];e[^1]=axis[^1];for(int i=1;i<axis.Length;i++)e[i]=axis[i-1]+(axis[i]-axis[i-1])/2;return e;} 
}

/// Pins the independent direct qualification. DRECT and DREAM keep their failed gates; the frozen record cannot be changed.
public static class NeuralDosyDirectPins { public const string Protocol="direct-b23-physical-profile-v1";public const string RunnerSha256="155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211";public const string ModelSha256="3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A";public const string OriginalRunnerSha256="6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C";public const string QualificationSha256="3FD270802A148A5B07D7A6420F978CB05B192A14CC9679F05E8474F92AB7395C";public static string Manifest(string method)=>method=="DRECT"?"BA070738984693FCB04D62545FD73929B5E8A45E75382B007B9D21723C52CF67":method=="DREAM"?"CDD71966BA56CDBE8D4CEC96DB73400C9713FDE77A0564C2B741E9ECC0F80D8E":throw new ArgumentException("Unknown direct23 method.");public static string Weights(string method)=>method=="DRECT"?"D0AD6D2218ACEFBD67540268E778767EC1B28F7EF4364D803747611E54A6AAAD":method=="DREAM"?"DF51EA48F12BF36AD0D19FC6AC090306D0295810DE6AD403742357CF4C6949D0":throw new ArgumentException("Unknown direct23 method.");internal static System.Text.Json.JsonElement Base(string method){using var s=typeof(NeuralDosyRequest).Assembly.GetManifestResourceStream("NeuralDosySourcePins.json")??throw new InvalidDataException("Native source pins absent.");using var d=System.Text.Json.JsonDocument.Parse(s);return d.RootElement.GetProperty(method).Clone();}internal static bool IsHash(string?v)=>v is not null&&System.Text.RegularExpressions.Regex.IsMatch(v,@"\A[0-9A-Fa-f]{64}\z");internal static void Require(bool c,string r){if(!c)throw new InvalidDataException(r);} }
/// <summary>
/// Defaults carry the closed validation status, the qualification hash and the frozen manifest
/// status. The boolean flags default to false and FailedGates defaults to empty until Frozen fills
/// them.
/// </summary>
public sealed record NeuralDosyDirectQualification { public string Schema{get;init;}="pelbetor.neural-dosy.direct-b23-qualification.v1";public string Method{get;init;}="";public string Status{get;init;}="INDEPENDENT_DIRECT23_VALIDATION_CLOSED_PARTIAL_GAINS_NOT_QUALIFIED";public string ValidationClosureSha256{get;init;}=NeuralDosyDirectPins.QualificationSha256;public string ManifestSha256{get;init;}="";public string FrozenManifestStatus{get;init;}="TRAINED_FROZEN_PENDING_INDEPENDENT_VALIDATION";public string[] FailedGates{get;init;}=Array.Empty<string>();public bool CriteriaRelaxed{get;init;}public bool DefaultPromotionAuthorized{get;init;}public bool ExperimentalValidation{get;init;}
 /// <summary>
 /// Frozen pairs the method with its pinned manifest hash and its fixed failed-gate text. Manifest
 /// throws ArgumentException for any method other than DRECT or DREAM, so Frozen and Validate throw
 /// for those too. Validate compares this record's hash with the frozen record's hash and throws
 /// InvalidDataException when they differ.
 /// </summary>
 public static NeuralDosyDirectQualification Frozen(string method)=>new(){Method=method,ManifestSha256=NeuralDosyDirectPins.Manifest(method),FailedGates=method=="DRECT"?new[]{"false-modes: 3.55 to 6.50 per column"}:new[]{"weak-recall: 2.87 percent to 0","noiseless-dominant-D: +13.63 old-native bins; allowed <=1"}};public void Validate(string method){NeuralDosyDirectPins.Require(ScientificReliability.Hash(this)==ScientificReliability.Hash(Frozen(method)),"Direct23 independent qualification changed; failed gates cannot be promoted or removed.");}}
