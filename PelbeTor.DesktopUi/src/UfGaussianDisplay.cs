/*
 * Builds a display-only copy of a Gaussian field on finer, evenly spaced log10 cells. The original
 * density is bilinearly interpolated in log space onto those cells, and the continuous model is
 * evaluated at each cell centre. Each cell keeps four values: the original, the model, their
 * larger value for display, and original minus model as the residual. Each surface is then
 * integrated onto the D and T2 axes using the new cell widths.
 */
using System.Linq;

namespace PelbeTor.DesktopUi;

/// <summary>Display-only continuous Gaussian projection resampled on a finer log-grid.</summary>
public sealed record UfGaussianDisplay(
    string SourceFingerprint, string FieldFingerprint,
    double[] DSi, double[] EffectiveT2Seconds, double[] LogWidthsD, double[] LogWidthsT2,
    double[][] OriginalDensity, double[][] ModelDensity, double[][] DisplayDensity, double[][] ResidualDensity,
    double[] ModelDProjectionDensity, double[] ModelT2ProjectionDensity, double[] DisplayDProjectionDensity,
    double[] DisplayT2ProjectionDensity, double[] ResidualDProjectionDensity, double[] ResidualT2ProjectionDensity,
    string Notice)
{
    public static UfGaussianDisplay Sample(Core.UfGaussianField field, System.Threading.CancellationToken cancellation = default)
    { field.Validate(); cancellation.ThrowIfCancellationRequested();
      // At least 160 D cells, or the source count if that is larger; returned widths are log10
      // steps.
      var (ds, dw) = Resample(field.DSi, field.LogWidthsD, System.Math.Max(160, field.DSi.Length));
      var (ts, tw) = Resample(field.EffectiveT2Seconds, field.LogWidthsT2, System.Math.Max(128, field.EffectiveT2Seconds.Length));
      var ld = field.DSi.Select(System.Math.Log10).ToArray(); var lt = field.EffectiveT2Seconds.Select(System.Math.Log10).ToArray();
      // Outside the source range Bounds returns an end index with fraction 0, so the interpolated
      // original is held at the edge row or column value.
      double Orig(double d, double t)
      { var (a,b,u) = Bounds(ld,d); var (e,f,v) = Bounds(lt,t); var f0=field.OriginalDensity;
        return (1-u)*((1-v)*f0[a][e]+v*f0[a][f])+u*((1-v)*f0[b][e]+v*f0[b][f]); }
      double[][] original, model, display, residual;
      original=new double[ds.Length][]; model=new double[ds.Length][]; display=new double[ds.Length][]; residual=new double[ds.Length][];
      // Cancellation is checked once per D row, not per cell.
      for(var i=0;i<ds.Length;i++){cancellation.ThrowIfCancellationRequested();original[i]=new double[ts.Length];model[i]=new double[ts.Length];display[i]=new double[ts.Length];residual[i]=new double[ts.Length];
      // The residual is signed and turns negative where the model exceeds the original.
      for(var j=0;j<ts.Length;j++){var o=Orig(System.Math.Log10(ds[i]),System.Math.Log10(ts[j]));var m=field.Value(System.Math.Log10(ds[i]),System.Math.Log10(ts[j]));original[i][j]=o;model[i][j]=m;display[i][j]=System.Math.Max(o,m);residual[i][j]=o-m;}}
      var (mdj,mtj)=Projections(model); var (ddj,dtj)=Projections(display); var (rdj,rtj)=Projections(residual);
      // Each D projection sums a row weighted by the T2 log widths, and each T2 projection sums a
      // column weighted by the D log widths.
      return new(field.SourceFingerprint,field.FieldFingerprint,ds,ts,dw,tw,original,model,display,residual,mdj,mtj,ddj,dtj,rdj,rtj,"Display cache only: continuous Gaussian density + bilinear original density on a finer log-grid; both displayed projections integrate this exact active grid. Quantitative inversion and fit/error/area diagnostics remain those of the unchanged original grid; this resampling is not experimental resolution or quantitative concentrations.");
      (double[] D,double[] T) Projections(double[][] density)=>(density.Select(row=>Enumerable.Sum(Enumerable.Zip(row,tw,(v,width)=>v*width))).ToArray(), Enumerable.Range(0,ts.Length).Select(j=>Enumerable.Sum(Enumerable.Range(0,ds.Length),i=>density[i][j]*dw[i])).ToArray());
    }
    /// <summary>
    /// The grid spans from the lowest centre minus half its width to the highest centre plus half
    /// its width. For example, logs -9 and -8 with widths 0.1 and 160 cells give a step of 1.1/160
    /// and a first centre at 10^(-9.05+step/2).
    /// </summary>
    internal static (double[] Values,double[] Widths) Resample(double[] source,double[] sourceWidths,int count){var logs=source.Select(System.Math.Log10).ToArray();var minIndex=System.Array.IndexOf(logs,logs.Min());var maxIndex=System.Array.IndexOf(logs,logs.Max());var lo=logs[minIndex]-sourceWidths[minIndex]/2;var hi=logs[maxIndex]+sourceWidths[maxIndex]/2;var step=(hi-lo)/count;return(Enumerable.Range(0,count).Select(i=>System.Math.Pow(10,lo+(i+.5)*step)).ToArray(),Enumerable.Repeat(step,count).ToArray());}
    /// <summary>
    /// Works for rising or falling arrays, and binary-searches the bracketing pair (a,b) and the
    /// fraction u between them.
    /// </summary>
    internal static (int,int,double) Bounds(double[] values,double q){bool rising=values[^1]>values[0];if(rising?q<=values[0]:q>=values[0])return(0,0,0);if(rising?q>=values[^1]:q<=values[^1])return(values.Length-1,values.Length-1,0);int a=0,b=values.Length-1;while(b-a>1){int m=(b+a)/2;if(rising?values[m]<=q:values[m]>=q)a=m;else b=m;}return(a,b,(q-values[a])/(values[b]-values[a]));}
}
