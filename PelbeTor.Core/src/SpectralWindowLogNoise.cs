/*
 * Measures per-spectrum noise and signal-to-noise at one peak region, then uses those measurements
 * to decide which points enter a log-attenuation fit. Measure picks off-peak windows the width of
 * the peak region and takes the median and scaled MAD of their means as each spectrum's baseline
 * and noise. Select passes that evidence to LogAttenuation.Fit twice, first to learn which points
 * fail the S/N gate and then to refit without them. ValidSupport and GateReason hold the
 * acceptance rules shared by both steps.
 */
using System.Text.Json;
using MathNet.Numerics.Statistics;

namespace PelbeTor.Core;
public static class SpectralWindowLogNoise {
    public const string Version="prime-peak-log-snr-v1";
    public const string Protocol="offpeak-equal-window-median-mad-v1";
    public const double DefaultThreshold=5d;
    public const int MinimumLevels=5;
    public const int MinimumWindows=16;
    /// <summary>
    /// Expects an already sorted array; an even count averages the two middle values, and an empty
    /// array throws.
    /// </summary>
    static double Median(double[] sorted) { var n=sorted.Length; return n%2==0 ? sorted[n/2-1]*0.5+sorted[n/2]*0.5 : sorted[n/2]; }
    public static LogNoiseSelection Measure(double[] axis,double[][] spectra,double ppm,double half,double[] signed,double threshold) {
        if(!double.IsFinite(threshold)||threshold<DefaultThreshold||threshold>100) throw new ArgumentOutOfRangeException(nameof(threshold),"S/N: 5–100.");
        if(!double.IsFinite(ppm)||!double.IsFinite(half)||half<=0||spectra.Any(r=>r is null||r.Length!=axis.Length)) throw new InvalidDataException("Invalid signed spectral matrix.");
        // Peak region: every axis index within half of ppm, inclusive.
        int[] ids=Enumerable.Range(0,axis.Length).Where(j=>Math.Abs(axis[j]-ppm)<=half).ToArray();
        if(ids.Length<2||spectra.Length!=signed.Length) throw new InvalidDataException("Incompatible spectral region.");
        // Windows tile the axis from index 0 in steps of w and must keep a gap of more than w
        // points from the peak. For example, with 100 points and peak indices 40..49, w is 10 and
        // only starts 0, 10, 20 and 60..90 survive, which is 7 windows.
        int w=ids.Length;int[] starts=Enumerable.Range(0,axis.Length/w).Select(i=>i*w).Where(i=>i+w-1<ids[0]-w||i>ids[^1]+w).ToArray();
        var obs=new LogNoiseObservation[signed.Length];
        // Non-finite window means are dropped, so the window count can differ between spectra.
        for(int k=0;k<obs.Length;k++){var row=spectra[k];var v=new List<double>(starts.Length);foreach(int s in starts){double sum=0;for(int j=s;j<s+w;j++)sum+=row[j];double m=sum/w;if(double.IsFinite(m))v.Add(m);}
            var arr=v.ToArray();Array.Sort(arr);double? baseline=null,noise=null,snr=null;
            // 1.4826 scales the MAD to match a normal standard deviation. Fewer than 16 finite
            // windows, or a zero MAD, leaves noise and S/N null.
            if(arr.Length>=MinimumWindows){baseline=Median(arr);for(int j=0;j<arr.Length;j++)arr[j]=Math.Abs(arr[j]-baseline.Value);Array.Sort(arr);double mad=1.482602218505602*Median(arr);if(mad>0&&double.IsFinite(mad)){noise=mad;double s=(signed[k]-baseline.Value)/mad;if(double.IsFinite(s))snr=s;}}
            obs[k]=new(baseline,noise,snr,arr.Length);}
        return new(Protocol,threshold,5,obs);
    }
    /// <summary>
    /// An empty string means the point passes; a point without a log ratio keeps its own reason.
    /// </summary>
    public static string GateReason(LogFitPoint p,LogNoiseObservation n,double threshold)=>p.LogRatio is null?p.Reason:n.Snr is null?"noise-unavailable":n.Snr<threshold?"below-snr":"";
    public static bool ValidSupport(LogFitResult r) {
        // The anchor point at B0Si with intensity I0 must itself pass the S/N threshold before
        // level counting matters.
        if(r.I0 is null||!r.Points.Any(p=>p.BSi==r.B0Si&&p.Intensity==r.I0&&r.NoiseSelection.Observations[p.Index].Snr>=r.NoiseSelection.MinimumSnr))return false;
        return r.Points.Where(p=>p.Included).Select(p=>p.BSi).Distinct().Count()>=MinimumLevels;
    }
    public static LogFitResult Select(double[] b,double[] signed,int[] exp,LogNoiseSelection evidence,IReadOnlySet<int>? extra=null) {
        if(evidence.Protocol!=Protocol||evidence.MinimumDistinctLevels!=MinimumLevels||evidence.Observations.Length!=b.Length||!double.IsFinite(evidence.MinimumSnr)||evidence.MinimumSnr<DefaultThreshold||evidence.MinimumSnr>100)throw new InvalidDataException("Invalid S/N policy.");
        // The first fit only finds the gated indices; manual exclusions from extra are added to
        // them.
        var gates=LogAttenuation.Fit(b,signed,exp).Points.Where(p=>GateReason(p,evidence.Observations[p.Index],evidence.MinimumSnr)!="").Select(p=>p.Index).ToHashSet();if(extra is not null)gates.UnionWith(extra);
        var r=LogAttenuation.Fit(b,signed,exp,gates);r.Version=Version;r.NoiseSelection=evidence;r.Mode=extra is null?"snr":"snr-manual";
        // Points excluded only by the fit get "manual".
        r.Points=r.Points.Select(p=>{string g=GateReason(p,evidence.Observations[p.Index],evidence.MinimumSnr);return p with{Reason=g!=""?g:p.Included?"":"manual"};}).ToArray();
        // A result without a negative slope or without valid support loses its selection.
        bool valid=ValidSupport(r);if(!(valid&&r.Selected?.Slope<0))r.Selected=null;r.Search=r.Selected is null?(valid?"snr-no-decreasing-fit":"snr-insufficient-anchor-or-levels"):"snr-independent-no-r2-search";return r;
    }
}
