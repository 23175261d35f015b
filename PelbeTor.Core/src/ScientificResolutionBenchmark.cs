/*
 * Runs a seeded, simulation-only benchmark of how often declared inversion methods recover two
 * known diffusion populations. For each combination of diffusion ratio, amplitude ratio, SNR and
 * repetition it builds a noisy two-exponential decay. Each method reviews that decay, and the
 * resulting distribution is split into components and compared with the truth within the declared
 * tolerances. Trials are then grouped by method, settings hash and case, and each group gets a
 * recovery frequency with a Wilson interval. Input is checked and copied before any simulation,
 * and the result is hashed from that copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelbeTor.Core;

/// <summary>Declared-input recovery frequency for deterministic two-population synthetic cases.</summary>
public sealed record ResolutionBenchmarkResult(string Protocol,string InputHash,ResolutionBenchmarkInput Input,ResolutionTrial[] Trials,ResolutionCaseSummary[] Summaries,bool Synthetic,string Notice);

/// <summary>A declared simulation-only recovery protocol; it is not a validated physical resolution law.</summary>
public static class ScientificResolutionBenchmark {
    /// <summary>
    /// Cancellation is checked before every repetition and every method trial, and progress is
    /// reported once per trial. A single Random seeded from the input drives all noise in a fixed
    /// loop order, so the same input reproduces the same trials.
    /// </summary>
    public static ResolutionBenchmarkResult Run(ResolutionBenchmarkInput input,IProgress<string>? progress=null,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(input.BSi); ArgumentNullException.ThrowIfNull(input.Methods); ArgumentNullException.ThrowIfNull(input.DiffusionRatios);
        ArgumentNullException.ThrowIfNull(input.FastToSlowAmplitudeRatios); ArgumentNullException.ThrowIfNull(input.SignalToNoise);
        // The cast to long keeps the size product from overflowing. For example, 2 methods × 5 D
        // ratios × 5 amplitude ratios × 2 SNRs × 5 repetitions is exactly 500 and passes, while 6
        // repetitions gives 600 and is rejected.
        if (input.BSi.Length is<9 or>512 || input.BSi.Any(b=>!double.IsFinite(b) || b<0) || input.BSi.Distinct().Count()<9 ||
            input.Methods.Length is<1 or>8 || input.Methods.Any(m=>m==null || m.GridSize>512 || m.MaximumGaussianComponents<2) ||
            !double.IsFinite(input.SlowD) || input.SlowD<=0 || input.Repetitions is<2 or>100 ||
            input.DiffusionRatios.Length is<1 or>10 || input.DiffusionRatios.Any(v=>!double.IsFinite(v) || v<=1) ||
            input.FastToSlowAmplitudeRatios.Length is<1 or>10 || input.FastToSlowAmplitudeRatios.Any(v=>!double.IsFinite(v) || v<.001 || v>1000) ||
            input.SignalToNoise.Length is<1 or>10 || input.SignalToNoise.Any(v=>!double.IsFinite(v) || v<2 || v>1e8) ||
            !double.IsFinite(input.RelativeDMatchingTolerance) || input.RelativeDMatchingTolerance<=0 || input.RelativeDMatchingTolerance>=.5 ||
            !double.IsFinite(input.AreaFractionTolerance) || input.AreaFractionTolerance<=0 || input.AreaFractionTolerance>=.5 ||
            (long)input.Methods.Length*input.DiffusionRatios.Length*input.FastToSlowAmplitudeRatios.Length*input.SignalToNoise.Length*input.Repetitions>500)
            throw new ArgumentException("Resolution benchmark: ≥9 distinct b values, 1–8 methods, positive ratios/SNR, ≥2 repetitions and at most 500 method trials.");
        // The arrays are copied with ToArray and the methods passed through AnalysisRunner.Clone,
        // so the simulation, the grid check and the final hash all use this one copy.
        ResolutionBenchmarkInput snapshot=input with {BSi=input.BSi.ToArray(),Methods=input.Methods.Select(AnalysisRunner.Clone).ToArray(),
            DiffusionRatios=input.DiffusionRatios.ToArray(),FastToSlowAmplitudeRatios=input.FastToSlowAmplitudeRatios.ToArray(),SignalToNoise=input.SignalToNoise.ToArray()};
        // Validate both truths against every declared method's measured-D range before simulating any signal.
        foreach(AnalysisSettings settings in snapshot.Methods){InversionSettings.Validate(settings); if(settings.InversionAxisMode!="diffusion" || snapshot.SlowD<=settings.MinimumDiffusion || snapshot.SlowD*snapshot.DiffusionRatios.Max()>=settings.MaximumDiffusion)
            throw new ArgumentException("Both synthetic truth components must be strictly inside every common measured-D grid.");}
        // Noise is drawn once per repetition rather than per method, so adding a method leaves
        // every measurement unchanged. Changing the number of b values shifts every later draw.
        Random random=new Random(snapshot.Seed); List<ResolutionTrial> trials=new();
        foreach(double diffusionRatio in snapshot.DiffusionRatios)foreach(double amplitudeRatio in snapshot.FastToSlowAmplitudeRatios)foreach(double snr in snapshot.SignalToNoise)
        {
            // The two area fractions always sum to 1, so the b=0 amplitude is 1 and the noise SD
            // is 1/snr. An amplitude ratio of 3 gives [0.25, 0.75].
            double[] truthD=[snapshot.SlowD,snapshot.SlowD*diffusionRatio]; double[] truthArea=[1/(1+amplitudeRatio),amplitudeRatio/(1+amplitudeRatio)];
            for(int rep=0;rep<snapshot.Repetitions;rep++)
            {
                ct.ThrowIfCancellationRequested();
                // Each b value consumes two uniform draws through Gaussian. The product b·D is
                // scaled by 1e-9, so with D=1 a b of 1e9 decays a component by exp(-1).
                double[] measurement=snapshot.BSi.Select(b=>truthArea[0]*Math.Exp(-b*truthD[0]*1e-9)+truthArea[1]*Math.Exp(-b*truthD[1]*1e-9)+Gaussian(random)/snr).ToArray();
                // All methods in this repetition review the same signal object, so their outcomes
                // differ only by settings.
                WorkbenchSignal signal=new(snapshot.BSi,measurement,1,1,null,null,"SYNTHETIC · two delta-D populations · Gaussian independent noise");
                foreach(AnalysisSettings settings in snapshot.Methods)
                {
                    ct.ThrowIfCancellationRequested(); progress?.Report($"Synthetic recovery {trials.Count+1}: {settings.InversionMethod} · D ratio={diffusionRatio:G4} · amplitude ratio={amplitudeRatio:G4} · SNR={snr:G4}");
                    MethodReview review=ScientificReliability.Review(signal,settings,false,ct);
                    // These defaults hold when the review did not converge: no components, and
                    // unresolved taken from the review or 0 when it reports none.
                    double[] estimatedD=Array.Empty<double>(),estimatedAreas=Array.Empty<double>(); int components=0,unresolved=review.Unresolved ?? 0;
                    if(review.Converged && review.Weights.Length>0)
                    {
                        NativeSeparation separation=NativeComponents.Separate(review.Weights,review.Axis,settings.MaximumGaussianComponents,ct);
                        // Boundary components are dropped, but the areas are still divided by the
                        // total weight, so boundary mass lowers the accepted fractions. Sorting by
                        // D aligns them with truthD, which is slow first because every ratio
                        // exceeds 1.
                        var accepted=separation.Components.Where(c=>!c.Boundary).Select(c=>new{D=SignalDistributionMoments.Calculate(review.Axis,c.Assigned).Mean,Area=c.Assigned.Sum()/review.Weights.Sum()}).OrderBy(c=>c.D).ToArray();
                        estimatedD=accepted.Select(c=>c.D).ToArray(); estimatedAreas=accepted.Select(c=>c.Area).ToArray(); components=accepted.Length; unresolved=separation.Unresolved;
                    }
                    // The components==2 test short-circuits before estimatedD is indexed. A null
                    // EdgeFraction fails the pattern. With a tolerance of 0.1, a truth of 2 and an
                    // estimate of 2.15 passes at 0.075.
                    bool recovered=review.Converged && components==2 && unresolved==0 && review.EdgeFraction is<.02 &&
                        Enumerable.Range(0,2).All(i=>Math.Abs(estimatedD[i]/truthD[i]-1)<=snapshot.RelativeDMatchingTolerance && Math.Abs(estimatedAreas[i]-truthArea[i])<=snapshot.AreaFractionTolerance);
                    trials.Add(new(settings.InversionMethod,diffusionRatio,amplitudeRatio,snr,rep,review.Converged,recovered,components,unresolved,estimatedD,estimatedAreas,review.RelativeResidual,review.Status){SettingsHash=review.SettingsHash});
                }
            }
        }
        // SettingsHash is part of the key, so two methods with the same name but different
        // settings are summarised separately.
        ResolutionCaseSummary[] summaries=trials.GroupBy(t=>(t.Method,t.SettingsHash,t.DiffusionRatio,t.AmplitudeRatio,t.Snr)).Select(g=>{
            // Here z is 1.96² (95%). Worked through the Wilson formula, n=10 and k=10 give
            // observed 1, denominator 1.384, center 0.861 and half-width 0.139, so the interval is
            // about 0.722 to 1.
            int n=g.Count(),k=g.Count(t=>t.Recovered); double observed=(double)k/n,z=3.8414588206941254,denominator=1+z/n;
            double center=(observed+z/(2*n))/denominator,half=Math.Sqrt(z*(observed*(1-observed)/n+z/(4*n*n)))/denominator;
            return new ResolutionCaseSummary(g.Key.Method,g.Key.DiffusionRatio,g.Key.AmplitudeRatio,g.Key.Snr,n,g.Count(t=>t.Converged),k,observed,Math.Max(0,center-half),Math.Min(1,center+half)){SettingsHash=g.Key.SettingsHash};
        }).ToArray();
        // The hash covers the validated snapshot together with the engine fingerprint, so the same
        // input run on a different engine yields a different InputHash.
        return new ResolutionBenchmarkResult("synthetic-two-population-recovery-v2",ScientificReliability.Hash(new{snapshot,engine=ScientificCheckpoint.EngineFingerprint}),snapshot,trials.ToArray(),summaries,true,"SYNTHETIC · two discrete diffusion populations with independent Gaussian noise; SNR is total b=0 amplitude/noise SD. Recovered means two interior original-distribution basins, no unresolved modes, <2% boundary amplitude, declared D and area-fraction tolerances. Both component-amplitude hierarchies are tested; fractions are signal fractions, not concentrations. Recovery frequency/Wilson binomial interval applies only to these simulations and this protocol, not probability of identity or a validated physical-resolution limit. Does not include baseline, correlated noise, exchange, broad distributions, calibration bias or new experimental mixtures. Use independent measured mixtures before adopting acceptance limits.");
    }
    /// <summary>
    /// Box–Muller transform giving a standard normal value. Math.Max keeps Log from receiving 0
    /// when NextDouble returns exactly 0.
    /// </summary>
    private static double Gaussian(Random random)=>Math.Sqrt(-2*Math.Log(Math.Max(double.Epsilon,random.NextDouble())))*Math.Cos(2*Math.PI*random.NextDouble());
}
