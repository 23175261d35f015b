/*
 * Screens each chemical-shift column of a DOSY map to decide whether its attenuation can support a
 * diffusion fit, and by which route. Analyze validates the arrays and averages repeated b values.
 * It sets a noise sigma manually, with EstimateNoise, or with EstimateNoise on a separate
 * noise-context map. It then runs each column through ordered checks, where the first failure sets
 * a reason code. Columns that pass get a monoexponential fit from Mono, whose precision proxy and
 * the column's coverage choose the route; Explain renders reason codes as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core;

public static class DosyAttenuationScreen
{
    public static string Explain(string code) => code switch
    {
        "user_mask" => "Intervalo excluido por el usuario / user-excluded range",
        "reference_separate" => "Referencia ajustada por su punto original, fuera del ajuste compartido y de masas poliméricas / original-point reference outside shared fit and polymer masses",
        "noise_unavailable" => "Ruido no estimable: revise σ manual / noise unavailable: review manual sigma",
        "low_snr" => "Señal inicial insuficiente frente al ruido / initial signal below SNR limit",
        "few_points" => "Menos de 4 puntos útiles distintos: no recuperar una distribución / fewer than 4 useful distinct points",
        "few_transitions" => "Transición de atenuación insuficientemente muestreada / undersampled attenuation transition",
        "little_decay" => "Cambio demasiado pequeño para separar D de amplitud / insufficient decay",
        "signed_or_nonmonotone" => "Negativos o crecimiento incompatibles: revisar fase, extracción y flujo / negative or increasing decay",
        "late_start" => "Gran parte de la señal ya perdida en el primer gradiente / signal lost before first gradient",
        "low_precision" => "D muy sensible bajo el modelo monoexponencial / ill-conditioned monoexponential D",
        "continuous_candidate" => "Cobertura útil: candidata a distribución, no prueba de que su anchura esté resuelta / useful coverage, width not validated",
        "limited_discrete" => "Cobertura limitada: sólo intentar D discreta / limited coverage: discrete D only",
        "limited_omitted" => "Cobertura limitada y política de omitir / limited attenuation omitted by policy",
        "discrete_rejected" => "Modelo discreto no supera residuos, precisión, validación o dominio / discrete checks failed",
        "discrete_accepted" => "Soporte discreto compatible; sin anchura de distribución ni identidad química / compatible discrete support, no distribution width or identity",
        "discrete_engine_failed" => "No se pudo ejecutar el método discreto: vea el registro / discrete engine unavailable or failed",
        "discrete_b_coverage" => "El ajuste discreto de esta política requiere al menos 12 b distintos / insufficient distinct b for discrete policy",
        "region_limit" => "Límite de regiones discretas: aumente el límite sólo tras revisar / discrete-region safety cap",
        "main_unavailable" => "No hay suficientes bins para el rango del método / too few spectral bins for selected rank",
        _ => code
    };

    public static DosyAttenuationReport Analyze(DosyMapResult map, DosyAttenuationOptions options,
        CancellationToken ct = default, DosyMapResult? noiseContext = null)
    {
        options.Validate();
        int nf = map.Ppm.Length;
        // Rejects fewer than two ppm points, mismatched or ragged spectra, negative or non-finite
        // b, and non-finite intensities.
        if (nf < 2 || map.Spectra.Length != map.BValuesSi.Length || map.Spectra.Any(s => s.Length != nf)
            || map.BValuesSi.Any(b => !double.IsFinite(b) || b < 0) || map.Spectra.SelectMany(s => s).Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("Invalid attenuation arrays.");
        // Spectra sharing an identical b are averaged, giving one row of y per distinct b in
        // ascending order; b is scaled by 1e-9 so D is fitted in multiples of 1e-9 of the
        // reciprocal b unit.
        var groups = Enumerable.Range(0, map.BValuesSi.Length).GroupBy(i => map.BValuesSi[i]).OrderBy(g => g.Key).ToArray();
        double[] b = groups.Select(g => g.Key * 1e-9).ToArray(); double[][] y = groups.Select(g => Enumerable.Range(0, nf).Select(j => g.Average(i => map.Spectra[i][j])).ToArray()).ToArray();
        double peak = map.Spectra.SelectMany(s => s).Select(Math.Abs).DefaultIfEmpty(1).Max();
        double[] peaks = Enumerable.Range(0, nf).Select(j => map.Spectra.Max(s => Math.Abs(s[j]))).ToArray();
        int[] available = Enumerable.Range(0, nf).Where(j => !UserMasked(map, j)).ToArray();
        // Any NoiseMode other than "manual" estimates sigma; in automatic mode a supplied noise
        // context replaces that estimate.
        double sigma = options.NoiseMode == "manual" ? peak * options.RelativeNoise : EstimateNoise(map, peaks, available);
        if (options.NoiseMode == "automatic" && noiseContext is not null)
        {
            ct.ThrowIfCancellationRequested();
            if (!noiseContext.BValuesSi.SequenceEqual(map.BValuesSi) || noiseContext.Spectra.Length != map.Spectra.Length
                || noiseContext.Spectra.Any(s => s.Length != noiseContext.Ppm.Length || s.Any(v => !double.IsFinite(v)))
                || noiseContext.Excluded.Length != noiseContext.Ppm.Length)
                throw new ArgumentException("El contexto de ruido debe usar los mismos experimentos y la misma escala de intensidad.");
            double[] noisePeaks = Enumerable.Range(0, noiseContext.Ppm.Length)
                .Select(j => noiseContext.Spectra.Max(s => Math.Abs(s[j]))).ToArray();
            sigma = EstimateNoise(noiseContext, noisePeaks, Enumerable.Range(0, noiseContext.Ppm.Length)
                .Where(j => !UserMasked(noiseContext, j)).ToArray());
        }
        var report = new DosyAttenuationReport { Policy = AnalysisRunner.Clone(options), NoiseSigma = double.IsFinite(sigma) ? sigma : 0,
            NoiseEvidence = options.NoiseMode == "manual" ? "User-supplied sigma / maximum absolute input; not independently verified."
                : "Robust second differences in the lower half of spectral envelopes; median per-gradient estimate. Proxy assumes locally white noise; inspect correlated/structured baseline. No attenuation minimum subtraction.",
            Columns = new DosyAttenuationColumn[nf] };
        if (options.NoiseMode == "automatic" && noiseContext is not null)
            report.NoiseEvidence += " Noise context: full acquired spectral range, same signed amplitudes and acquisitions; spectral means with no more points per bin than the selected region (conservative for partial bins). Not a noise measurement or validation.";
        for (int j = 0; j < nf; j++)
        {
            ct.ThrowIfCancellationRequested();
            var c = report.Columns[j] = new DosyAttenuationColumn { Index = j, Ppm = map.Ppm[j] };
            if (UserMasked(map, j)) { c.Route = "masked"; c.Reason = "user_mask"; continue; }
            // Written as !(sigma > 0) so a NaN from EstimateNoise also lands here.
            if (!(sigma > 0)) { c.Reason = "noise_unavailable"; continue; }
            double[] v = y.Select(row => row[j]).ToArray(); double first = v.Length > 0 ? v[0] : 0, max = v.DefaultIfEmpty(0).Max();
            c.Snr = first / sigma; if (c.Snr < options.MinimumSnr || max <= 0) { c.Reason = "low_snr"; continue; }
            // Example: first = 1000 and PointSnr·sigma = 20 give cutoff = max(20, 30) = 30;
            // transition points must then lie strictly between 100 and 900.
            double cutoff = Math.Max(options.PointSnr * sigma, 0.03 * first);
            c.UsefulPoints = v.Count(t => t > cutoff); c.TransitionPoints = v.Count(t => t > Math.Max(cutoff, .1 * first) && t < .9 * first);
            c.DecayFraction = 1 - v[^1] / first;
            // The first failing check sets the only reason a column reports.
            if (c.UsefulPoints < options.MinimumUsefulPoints) { c.Reason = "few_points"; continue; }
            if (c.TransitionPoints < 3) { c.Reason = "few_transitions"; continue; }
            if (c.DecayFraction < options.MinimumDecay) { c.Reason = "little_decay"; continue; }
            // A reversal is a rise between consecutive b larger than both 5 sigma and 8% of first,
            // so small noise wiggles pass.
            int reversals = Enumerable.Range(1, v.Length - 1).Count(i => v[i] - v[i - 1] > Math.Max(5 * sigma, .08 * first));
            if (v.Any(t => t < -5 * sigma) || reversals > 0) { c.Reason = "signed_or_nonmonotone"; continue; }
            // FirstSignalFraction is the share of fitted amplitude A left at the first b; b0·D =
            // 0.5 gives about 0.61.
            var mon = Mono(b, v); c.MonoD = mon.D; c.FirstSignalFraction = Math.Exp(-b[0] * mon.D);
            double ss = 0, denom = 0, scc = 0, scd = 0, sdd = 0;
            // e is the model decay and de = ∂(A·e)/∂D; scc, scd and sdd fill the 2×2 normal matrix
            // for A and D.
            for (int i = 0; i < v.Length; i++) { double e = Math.Exp(-b[i] * mon.D), de = -mon.A * b[i] * e, r = v[i] - mon.A * e; ss += r * r; denom += v[i] * v[i]; scc += e * e; scd += e * de; sdd += de * de; }
            c.MonoRelativeResidual = Math.Sqrt(ss / Math.Max(denom, 1e-300));
            // Residual variance uses n − 2 degrees of freedom but is floored at sigma², so a
            // near-perfect fit cannot claim precision beyond the noise.
            double vr = Math.Max(sigma * sigma, ss / Math.Max(1, v.Length - 2));
            // The D variance is vr·scc/det, the (D,D) entry of the inverse normal matrix; it is
            // divided by D and capped at 1e6 when the matrix is near singular.
            c.RelativeDPrecisionProxy = Math.Min(1e6, Math.Sqrt(vr * scc / Math.Max(1e-300, scc * sdd - scd * scd)) / mon.D);
            if (c.FirstSignalFraction < .15) { c.Reason = "late_start"; continue; }
            // Continuous needs all four conditions; a low_precision column leaves Route unset.
            if (c.UsefulPoints >= options.ContinuousUsefulPoints && c.TransitionPoints >= 5
                && c.DecayFraction >= options.EffectiveContinuousMinimumDecay && c.FirstSignalFraction >= .5)
            {
                c.Route = "continuous"; c.Reason = "continuous_candidate";
            }
            else if (c.RelativeDPrecisionProxy > options.MaximumRelativeDUncertainty) c.Reason = "low_precision";
            else { c.Route = options.LimitedMethod == "omit" ? "omitted" : "discrete_candidate"; c.Reason = c.Route == "omitted" ? "limited_omitted" : "limited_discrete"; }
        }
        return report;
    }
    /// <summary>
    /// A column is masked if its ppm lies inside any user exclusion range, ends included, or if an
    /// existing attenuation report routed it as masked, otherwise by the map's Excluded flag.
    /// </summary>
    public static bool UserMasked(DosyMapResult m, int j) => m.Options.Exclusions.Any(e => m.Ppm[j] >= e.MinimumPpm && m.Ppm[j] <= e.MaximumPpm)
        || (m.Attenuation is not null ? m.Attenuation.Columns[j].Route=="masked" : m.Excluded[j]);
    private static double EstimateNoise(DosyMapResult map, double[] peaks, int[] available)
    {
        // Fewer than 32 unmasked columns gives NaN, reported as noise_unavailable.
        if (available.Length < 32) return double.NaN;
        // Only points whose envelope and both neighbours' envelopes are at or below the median,
        // all unmasked, contribute second differences.
        double thr = Median(available.Select(j => peaks[j]).ToArray()); var vals = new List<double>();
        foreach (double[] s in map.Spectra)
        {
            var candidates = new List<double>();
            for (int i=1;i<peaks.Length-1;i++) if (!UserMasked(map,i)&&!UserMasked(map,i-1)&&!UserMasked(map,i+1)&&peaks[i-1]<=thr&&peaks[i]<=thr&&peaks[i+1]<=thr) candidates.Add(s[i-1]-2*s[i]+s[i+1]);
            // White noise of deviation sigma gives second differences of variance 6·sigma², and a
            // normal's median absolute deviation is 0.67449·sd, hence the divisor; the result is
            // the median over spectra with at least 24 candidates.
            if (candidates.Count >= 24) { double c=Median(candidates.ToArray()); vals.Add(Median(candidates.Select(v=>Math.Abs(v-c)).ToArray())/(.67448975*Math.Sqrt(6))); }
        }
        return vals.Count>0?Median(vals.ToArray()):double.NaN;
    }
    /// <summary>
    /// Sorts in place; callers pass fresh arrays.
    /// </summary>
    private static double Median(double[] x){Array.Sort(x); return x.Length%2==1?x[x.Length/2]:(x[x.Length/2-1]+x[x.Length/2])/2;}
    /// <summary>
    /// Golden-section search on log D over [1e-5, 1000]; each trial D takes its closed-form
    /// least-squares amplitude, clamped at zero, and is scored by its residual sum of squares.
    /// </summary>
    private static (double D,double A) Mono(double[] b,double[] y)
    {
        double lo=Math.Log(1e-5),hi=Math.Log(1000),p=hi-(hi-lo)/1.61803398875,q=lo+(hi-lo)/1.61803398875;
        // Sixty iterations shrink the bracket by a factor of about 3.5e12, assuming a single error
        // minimum inside it.
        var fp=Fit(p); var fq=Fit(q); for(int i=0;i<60;i++) if(fp.E<fq.E){hi=q;q=p;fq=fp;p=hi-(hi-lo)/1.61803398875;fp=Fit(p);}else{lo=p;p=q;fp=fq;q=lo+(hi-lo)/1.61803398875;fq=Fit(q);}
        return fp.E<fq.E?(Math.Exp(p),fp.A):(Math.Exp(q),fq.A);
        (double E,double A) Fit(double logD){double D=Math.Exp(logD),s=0,ss=0;for(int i=0;i<b.Length;i++){double e=Math.Exp(-b[i]*D);s+=e*y[i];ss+=e*e;}double A=Math.Max(0,s/Math.Max(ss,1e-300));double err=0;for(int i=0;i<b.Length;i++)err+=Math.Pow(y[i]-A*Math.Exp(-b[i]*D),2);return (err,A);}
    }
}
