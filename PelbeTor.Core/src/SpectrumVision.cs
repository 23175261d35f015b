/*
 * Finds candidate maxima and minima in a spectrum and returns them with a SHA-256 fingerprint of
 * the input. Intensities are normalized to their largest absolute value.
 * InternalReferenceRecognition.FindPeaks then runs on the normalized trace and on its negation, so
 * troughs are detected as peaks. Each candidate's prominence is taken against nearby minima and
 * scaled back to original units. The strongest candidates are kept and returned with warnings, and
 * Describe renders them as Spanish or English text.
 */
using System.Security.Cryptography;
namespace PelbeTor.Core;
public sealed record RalvinoSpectralPeak(int Index,double Ppm,double Intensity,double Prominence){public string Polarity{get;init;}="positive";public double WidthPpm{get;init;}public double EstimatedSnr{get;init;}}
public sealed record RalvinoSpectrumInspection(IReadOnlyList<RalvinoSpectralPeak> Peaks,string Summary,string Sha256,IReadOnlyList<string> Warnings){
/// <summary>
/// Any language other than "es" gets the English header.
/// </summary>
public string Describe(string language="es")=>(language=="es"?"Inspección numérica del espectro; extremos candidatos, no identidades ni número de especies.":"Numerical spectrum inspection; candidate extrema, not identities or species counts.")+"\n"+Summary+"\n"+string.Join("\n",Peaks.Select(p=>$"δ {p.Ppm:G7} ppm · I {p.Intensity:G7} · {p.Polarity} · SNR~{p.EstimatedSnr:G4}"))+"\nSHA256 "+Sha256+"\n"+string.Join("\n",Warnings);}
public static class RalvinoSpectrumVision{
public static RalvinoSpectrumInspection Inspect(SpectrumData spectrum,int maxPeaks=24){
if(spectrum.Ppm.Length<9||spectrum.Ppm.Length!=spectrum.Intensity.Length||spectrum.Ppm.Any(v=>!double.IsFinite(v))||spectrum.Intensity.Any(v=>!double.IsFinite(v)))throw new ArgumentException("A complete finite spectrum with at least nine points is required.");
double[] x=spectrum.Ppm,y=spectrum.Intensity;bool descending=x[1]<x[0];
// The direction is fixed by the first two points. Any equal or reversed step rejects the axis.
if(Enumerable.Range(1,x.Length-1).Any(i=>descending?x[i]>=x[i-1]:x[i]<=x[i-1]))throw new ArgumentException("The ppm axis must be strictly monotonic.");
if(maxPeaks<1||maxPeaks>200)throw new ArgumentOutOfRangeException(nameof(maxPeaks));
// The digest covers all ppm values, then all intensities, as raw double bytes.
using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);foreach(var values in new[]{x,y})foreach(double v in values)hash.AppendData(BitConverter.GetBytes(v));
// For example, y = {2, -4} gives scale 4 and normalized {0.5, -1}. An all-zero spectrum yields
// zeros, which avoids dividing by zero.
double scale=y.Max(Math.Abs);double[] normalized=scale>0?y.Select(v=>v/scale).ToArray():new double[y.Length];
var peaks=new List<RalvinoSpectralPeak>();
foreach(int sign in new[]{1,-1}){double[] displayed=normalized.Select(v=>sign*v).ToArray();var residual=new SpectrumData{Ppm=x,Intensity=displayed,ExperimentNumber=spectrum.ExperimentNumber};
// The search half-window is the larger of 0.15 ppm and the candidate width. Each side keeps the
// lowest displayed value found within that window.
foreach(var candidate in InternalReferenceRecognition.FindPeaks(residual)){int i=candidate.Index;double before=displayed[i],after=displayed[i];for(int k=i-1;k>=0&&Math.Abs(x[k]-x[i])<=Math.Max(.15,candidate.Width);k--)before=Math.Min(before,displayed[k]);for(int k=i+1;k<y.Length&&Math.Abs(x[k]-x[i])<=Math.Max(.15,candidate.Width);k++)after=Math.Min(after,displayed[k]);
// Prominence is the peak height minus the higher side minimum, rescaled. For example, 0.8 with
// side minima 0.1 and 0.3 at scale 4 gives 2.0.
peaks.Add(new RalvinoSpectralPeak(i,x[i],y[i],(displayed[i]-Math.Max(before,after))*scale){Polarity=sign>0?"positive":"negative",WidthPpm=candidate.Width,EstimatedSnr=candidate.Snr});}}
var warnings=new List<string>{"Detection depends on sampling, phase, baseline and noise; no automatic signal selection or assignment was made."};
if(peaks.Any(p=>p.Polarity=="negative"))warnings.Add("Negative extrema retained; review phase/baseline before interpreting them as resonances.");
if(peaks.Count>maxPeaks)warnings.Add($"Showing the {maxPeaks} most prominent extrema of {peaks.Count} detected; the list is truncated.");
if(scale==0)warnings.Add("Zero spectrum: no signal detected.");
// Ties in prominence go to the lower index. The kept peaks are then listed from highest ppm down.
var shown=peaks.OrderByDescending(p=>p.Prominence).ThenBy(p=>p.Index).Take(maxPeaks).OrderByDescending(p=>p.Ppm).ToArray();
return new RalvinoSpectrumInspection(shown,$"{y.Length} points · δ {x.Min():G7}–{x.Max():G7} ppm · {shown.Length}/{peaks.Count} candidate extrema · original signed amplitudes",Convert.ToHexString(hash.GetHashAndReset()),warnings);}
}
