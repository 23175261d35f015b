/*
 * Screens one sample's feature vector against independent control preparations, one feature at a
 * time. Compare first checks every fingerprint for completeness and comparability with the current
 * one. It then rejects repeated preparations and rejects the current preparation appearing among
 * the controls. Next it computes each feature's control mean and sample standard deviation. It
 * returns per-feature z-scores with review flags and a hash of the inputs.
 */
namespace PelbeTor.Core;
public sealed record SampleFingerprint(string SampleId,string PreparationId,string Family,string Nucleus,string Solvent,string ProtocolHash,double TemperatureK,double Concentration,string[] FeatureNames,double[] Values);
public sealed record FeatureComparison(string Feature,double Observed,double ReferenceMean,double? ReferenceSd,double? ZScore,bool RequiresReview);
public sealed record LotReview(string InputHash,FeatureComparison[] Features,int IndependentPreparations,string Notice);
public static class ResinLotAnalysis{public static LotReview Compare(SampleFingerprint current,SampleFingerprint[] controls,double zLimit=3){
 // Controls must number 3 to 10000. The z limit must lie between 1 and 10.
 if(controls.Length<3||controls.Length>10000||!double.IsFinite(zLimit)||zLimit<1||zLimit>10)throw new ArgumentException("Se requieren ≥3 lotes/preparaciones independientes y un umbral z entre 1 y 10.");
 foreach(var s in controls.Append(current)){
  if(new[]{s.SampleId,s.PreparationId,s.Family,s.Nucleus,s.Solvent,s.ProtocolHash}.Any(string.IsNullOrWhiteSpace)||s.FeatureNames.Length==0||s.Values.Length!=s.FeatureNames.Length||s.FeatureNames.Any(string.IsNullOrWhiteSpace)||s.FeatureNames.Distinct().Count()!=s.FeatureNames.Length||s.Values.Any(v=>!double.IsFinite(v))||!double.IsFinite(s.TemperatureK)||s.TemperatureK<=0||!double.IsFinite(s.Concentration)||s.Concentration<0)throw new ArgumentException("Huella incompleta: identidades, protocolo, condiciones y características finitas obligatorias.");
  // Concentration tolerance is max(1e-9, 2% of current). For example, 50 allows a difference up to
  // 1.0, while 0 demands near-exact zero.
  if(s.Family!=current.Family||s.Nucleus!=current.Nucleus||s.Solvent!=current.Solvent||s.ProtocolHash!=current.ProtocolHash||Math.Abs(s.TemperatureK-current.TemperatureK)>.5||Math.Abs(s.Concentration-current.Concentration)>Math.Max(1e-9,current.Concentration*.02)||!s.FeatureNames.SequenceEqual(current.FeatureNames))throw new InvalidOperationException("Lotes no comparables: misma familia, protocolo, núcleo, disolvente y características; tolerancias operativas T ±0,5 K y concentración ±2 %. No se reescala a un lote previo.");
 }
 // Sample ids are checked for duplicates only among the controls, not against the current sample.
 if(controls.Select(s=>s.PreparationId).Distinct().Count()!=controls.Length||controls.Any(s=>s.PreparationId==current.PreparationId)||controls.Select(s=>s.SampleId).Distinct().Count()!=controls.Length)throw new ArgumentException("No usar rampas de una misma preparación como lotes independientes, ni incluir la muestra evaluada en los controles.");
 // Index i is valid because feature order matched earlier. The SD divides by n−1. For controls 10,
 // 12 and 14, the mean is 12 and the SD is 2, so a current value of 19 gives z=3.5, which exceeds
 // 3 and is flagged. A near-zero SD yields null z, and any deviation beyond that same tolerance is
 // flagged.
 var cmp=current.FeatureNames.Select((name,i)=>{var vals=controls.Select(s=>s.Values[i]).ToArray();double mean=vals.Average();double sd=Math.Sqrt(vals.Sum(v=>Math.Pow(v-mean,2))/(vals.Length-1));double? z=sd>Math.Max(1e-14,Math.Abs(mean)*1e-12)?(current.Values[i]-mean)/sd:null;return new FeatureComparison(name,current.Values[i],mean,sd,z,z is null?Math.Abs(current.Values[i]-mean)>Math.Max(1e-14,Math.Abs(mean)*1e-12):Math.Abs(z.Value)>zLimit);}).ToArray();
 // IndependentPreparations reports the control count. The hash covers the current sample, the
 // controls and the limit.
 return new LotReview(ScientificReliability.Hash(new{current,controls,zLimit}),cmp,controls.Length,"Cribado descriptivo por característica; no test multivariante, probabilidad de defecto ni certificación de lote. Sin SD resoluble no se inventa z. Los límites requieren validación con lotes de aceptación/rechazo independientes; las áreas no son concentraciones salvo protocolo qNMR.");
}}
