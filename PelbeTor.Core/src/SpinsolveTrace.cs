/*
 * Holds a retained Spinsolve trace and turns frequency-domain ppm data into peak-normalised
 * SpectrumData.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace PelbeTor.Core {
/// <summary>
/// Divides by the largest absolute real value, so {-4, 2} becomes {-1, 0.5} with scale 4. An empty
/// or all-zero trace uses scale 1.
/// </summary>
public sealed record SpinsolveTrace(string Format,string Domain,string AxisUnit,double[]Axis,double[]Real,double[]Imaginary,string SourceHash,Dictionary<string,string>Parameters,Dictionary<string,byte[]>OriginalFiles,string[]Diagnostics){public SpectrumData ToSpectrumData(int experimentNumber=1){if(Domain!="frequency"||AxisUnit!="ppm")throw new InvalidOperationException("A time-domain Spinsolve FID requires an explicit reviewed processing recipe; it is not a ppm spectrum.");double scale=Real.Select(Math.Abs).DefaultIfEmpty(1).Max();if(scale==0)scale=1;return new SpectrumData{ExperimentNumber=experimentNumber,Ppm=Axis.ToArray(),Intensity=Real.Select(v=>v/scale).ToArray(),ProcessedIntensityScale=scale,SourcePath="retained-spinsolve:"+SourceHash};}}

}
