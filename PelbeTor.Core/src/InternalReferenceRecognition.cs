/*
 * Finds internal reference signals in a ramp of Bruker spectra and measures how each one
 * attenuates across the encoding steps. Scan discovers and validates the experiment folders and
 * hashes their input files. It loads each frame, optionally applies an explicit encoding list,
 * re-checks the hashes and passes the frames to Recognize. Recognize picks proton peaks in the
 * lowest-encoding spectrum and keeps those near any catalogue shift. It fits log intensity against
 * encoding for each kept peak and ranks the resulting candidates. Median and noise per spectrum
 * are computed once and shared through a stats dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelbeTor.Core;

public static class InternalReferenceRecognition
{
    public static ReferenceScan Scan(SampleConfiguration sample, IEnumerable<CalibrationProfile>? profiles = null, CalibrationProfile? activeProfile = null)
    {
        var service = new BrukerSpectrumService();
        // Each validated folder contributes three files, acqus and the procs and 1r of the chosen
        // process number, and these are the files hashed and later re-checked.
        var rawFolders = RampDetector.ValidateRange(sample, service.Discover(sample.DataRoot, sample.ProcessNumber, profiles));
        var paths = rawFolders.SelectMany(e => new[] { Path.Combine(e.Directory, "acqus"), Path.Combine(e.Directory, "pdata", sample.ProcessNumber.ToString(), "procs"), Path.Combine(e.Directory, "pdata", sample.ProcessNumber.ToString(), "1r") }).ToArray();
        // Hashes are taken before any spectrum is parsed, so the comparison further down can
        // detect a file rewritten during loading.
        var hashes = paths.Select(p => new ReferenceInputHash(p, TraceabilityService.ComputeFileSha256(p))).ToArray();
        // A procs file without DTYPP counts as 0 and passes; any other value aborts the whole
        // scan.
        foreach (var procs in paths.Where(p => Path.GetFileName(p) == "procs"))
            if ((BrukerJcampReader.Read(procs).GetInt("DTYPP") ?? 0) != 0) throw new InvalidDataException("Reference recognition currently supports DTYPP=0 (int32) spectra only.");
        var raw = rawFolders.Select(e => new ReferenceFrame(e, service.Load(sample.DataRoot, e.Number, sample.ProcessNumber))).ToArray();
        if (activeProfile?.UsesExplicitInputs == true)
        {
            var b = (sample.GradientInput ?? throw new InvalidOperationException("Confirm this ramp's encoding list before inspecting reference attenuation.")).ValidateAndGetB(activeProfile, sample, rawFolders);
            // Index i pairs each loaded frame with the encoding list entry at the same position,
            // so b must follow the order of rawFolders.
            raw = raw.Select((f, i) => f with { BSecondsPerSquareMillimeter = b[i] / 1_000_000d }).ToArray();
        }
        if (hashes.Any(h => TraceabilityService.ComputeFileSha256(h.Path) != h.Sha256))
            throw new IOException("Reference scan input changed while reading; scan again.");
        return Recognize(sample, raw, hashes);
    }
    public static ReferenceScan Recognize(SampleConfiguration sample, ReferenceFrame[] input, ReferenceInputHash[]? hashes = null)
    {
        // After sorting, frames[0] holds the lowest encoding, and its spectrum is the only one
        // searched for peaks.
        var frames = input.OrderBy(f => f.EncodingX).ToArray();
        if (frames.Length == 0) throw new InvalidOperationException("No spectra to inspect.");
        var spectrum = frames[0].Spectrum;
        var solvents = frames.Select(f => f.Acquisition.Solvent.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var normalizedSolvents = frames.Select(f => InternalReferenceCatalogue.NormalizeSolvent(f.Acquisition.Solvent)).Distinct().ToArray();
        // If the frames disagree after normalisation, no single solvent is chosen.
        var solvent = normalizedSolvents.Length == 1 ? normalizedSolvents[0] : "";
        // The caret is stripped before comparing, so "^1H" and "1H" both count as proton. A
        // non-proton ramp yields no peaks and therefore no candidates.
        var proton = frames.All(f => f.Acquisition.ObservedNucleus.Replace("^", "").Trim().Equals("1H", StringComparison.OrdinalIgnoreCase));
        var peaks = proton ? FindPeaks(spectrum) : System.Array.Empty<DetectedPeak>();
        // ToDictionary throws if two frames share the same spectrum key.
        var stats = frames.ToDictionary(f => f.Spectrum, f => (Median: Median(f.Spectrum.Intensity), Noise: Noise(f.Spectrum.Intensity)));
        // Only analyte fits with status "ok" and R² of at least 0.98 feed the median slope that
        // candidates are compared against.
        var analytes = sample.Peaks.Where(p => p.Enabled).Select(p => FitPrepared(frames, p.Ppm, stats)).Where(f => f.Status == "ok" && f.RSquared >= .98).Select(f => f.Slope!.Value).ToArray();
        var analyteMedian = analytes.Length == 0 ? null : (double?)Median(analytes);
        // Each peak is fitted once, even when several catalogue entries claim it. The filter is
        // the union of the per-entry filter below, so every lookup in byIndex succeeds.
        var byIndex = peaks.Where(p => InternalReferenceCatalogue.All.Any(d => d.ShiftsPpm.Any(shift => Math.Abs(spectrum.Ppm[p.Index] - shift) <= d.SearchRadiusPpm))).ToDictionary(p => p.Index, p => FitPrepared(frames, spectrum.Ppm[p.Index], stats));
        var candidates = new List<ReferenceCandidate>();
        foreach (var entry in InternalReferenceCatalogue.All)
        {
            var centres = peaks.Where(p => entry.ShiftsPpm.Any(shift => Math.Abs(spectrum.Ppm[p.Index] - shift) <= entry.SearchRadiusPpm)).ToArray();
            foreach (var p in centres)
            {
                var fit = byIndex[p.Index];
                candidates.Add(new()
                {
                    Definition = entry,
                    SpectrumIndex = p.Index + 1,
                    Ppm = spectrum.Ppm[p.Index],
                    SignalToNoise = p.Snr,
                    WidthPpm = p.Width,
                    SolventMatches = entry.Solvents.Contains(solvent),
                    PatternMatches = entry.ShiftsPpm.Count(shift => peaks.Any(q => Math.Abs(spectrum.Ppm[q.Index] - shift) <= entry.SearchRadiusPpm)),
                    NeighbourCount = centres.Length,
                    OverlapsAnalyte = sample.Peaks.Any(q => q.Enabled && Math.Abs(q.Ppm - spectrum.Ppm[p.Index]) <= Math.Max(.01, p.Width / 2)),
                    Attenuation = fit,
                    SlopeRatioToAnalytes = analyteMedian is > 0 && fit.Status == "ok" ? fit.Slope / analyteMedian : null
                });
            }
        }
        // Ranking puts solvent matches first, then clear decays, then higher signal-to-noise, with
        // the definition id as the final tiebreak.
        return new() { Sample = AnalysisRunner.Clone(sample), Spectrum = spectrum, Frames = frames, Inputs = hashes ?? System.Array.Empty<ReferenceInputHash>(), Solvent = solvent, DeclaredSolvent = string.Join(" / ", solvents), IsProton = proton, HasAnalyteComparison = analyteMedian.HasValue, Candidates = candidates.OrderByDescending(c => c.SolventMatches).ThenByDescending(c => c.ClearDecay).ThenByDescending(c => c.SignalToNoise).ThenBy(c => c.Definition.Id).ToArray() };
    }
    public static DetectedPeak[] FindPeaks(SpectrumData s)
    {
        // Spectra that are too short, mismatched or non-finite yield no peaks rather than an
        // error.
        if (s.Intensity.Length < 9 || s.Intensity.Length != s.Ppm.Length || s.Intensity.Any(v => !double.IsFinite(v)) || s.Ppm.Any(v => !double.IsFinite(v))) return [];
        var y = s.Intensity; var noise = Noise(y); var baseline = Median(y);
        var raw = new List<DetectedPeak>();
        for (int i = 2; i < y.Length - 2; i++)
        {
            var height = y[i] - baseline;
            // The test is strict on the left and not on the right, so a flat top is reported once,
            // at its first point. The height must exceed eight noise units, with an absolute floor
            // of 1e-5.
            if (y[i] <= y[i - 1] || y[i] < y[i + 1] || height < Math.Max(8 * noise, 1e-5)) continue;
            int left = i - 1, right = i + 1;
            while (left > 0 && y[left] > baseline + height / 2 && Math.Abs(s.Ppm[left] - s.Ppm[i]) < .15) left--;
            while (right < y.Length - 1 && y[right] > baseline + height / 2 && Math.Abs(s.Ppm[right] - s.Ppm[i]) < .15) right++;
            // Rejects shoulders: both sides must dip by at least max(4·noise, height/4). With
            // height 100 and noise 1, each side must drop 25.
            if (Math.Min(y[i] - y[left], y[i] - y[right]) < Math.Max(4 * noise, height * .25)) continue;
            raw.Add(new(i, height / noise, Math.Abs(s.Ppm[left] - s.Ppm[right])));
        }
        var selected = new List<DetectedPeak>();
        // Greedy suppression keeps the tallest peak and drops any lower peak within 0.012 ppm of
        // one already kept.
        foreach (var p in raw.OrderByDescending(p => y[p.Index]))
            if (!selected.Any(q => Math.Abs(s.Ppm[p.Index] - s.Ppm[q.Index]) < .012)) selected.Add(p);
        return selected.OrderBy(p => s.Ppm[p.Index]).ToArray();
    }
    public static ReferenceAttenuation Fit(ReferenceFrame[] frames, double ppm) => FitPrepared(frames, ppm, frames.ToDictionary(f => f.Spectrum, f => (Median: Median(f.Spectrum.Intensity), Noise: Noise(f.Spectrum.Intensity))));
    private static ReferenceAttenuation FitPrepared(ReferenceFrame[] frames, double ppm, Dictionary<SpectrumData, (double Median, double Noise)> stats)
    {
        // Four frames are the minimum because the fit below needs four distinct encodings.
        if (frames.Length < 4) return Unavailable("fewer-than-four-spectra");
        var first = frames[0].Acquisition;
        if (frames.Any(f => !RampDetector.SameAcquisition(first, f.Acquisition))) return Unavailable("mixed-acquisition");
        if (first.ReceiverGain is not > 0 || first.ScanCount is not > 0 || frames.Any(f => f.Acquisition.ReceiverGain != first.ReceiverGain || f.Acquisition.ScanCount != first.ScanCount)) return Unavailable("missing-or-changing-NS/RG");
        var points = new List<(double B, double Log)>();
        double? reference = null;
        // The first usable frame becomes the reference, so its log ratio is 0 and later points are
        // relative to it.
        foreach (var r in frames.OrderBy(f => f.EncodingX))
        {
            if (!double.IsFinite(r.EncodingX) || r.EncodingX < 0) return Unavailable("missing-gradient");
            var s = r.Spectrum;
            if (ppm < s.MinimumPpm || ppm > s.MaximumPpm || s.Intensity.Length != s.Ppm.Length) return Unavailable("incompatible-ppm-axis");
            int index = Enumerable.Range(0, s.Ppm.Length).MinBy(i => Math.Abs(s.Ppm[i] - ppm));
            double corrected = s.Intensity[index] - stats[s].Median;
            double intensity = corrected * s.ProcessedIntensityScale;
            // This is a break, not a skip: once a frame falls below eight noise units, all
            // higher-encoding frames are ignored.
            if (!double.IsFinite(intensity) || intensity <= 0 || corrected < 8 * stats[s].Noise) break;
            reference ??= intensity;
            // Points below 2% of the reference intensity also end the series.
            if (intensity < .02 * reference!.Value) break;
            points.Add((r.EncodingX, Math.Log(intensity / reference!.Value)));
        }
        var x = points.Select(p => p.B).ToArray(); var y = points.Select(p => p.Log).ToArray();
        // Four distinct encodings also keep sxx above zero for the division below.
        if (x.Distinct().Count() < 4) return new(null, null, x.Length, x, y, "fewer-than-four-above-floor");
        double mx = x.Average(), my = y.Average();
        double sxx = x.Sum(v => (v - mx) * (v - mx)), syy = y.Sum(v => (v - my) * (v - my));
        double sxy = points.Sum(p => (p.B - mx) * (p.Log - my));
        double slope = sxy / sxx;
        double residual = points.Sum(p => Math.Pow(p.Log - (my + slope * (p.B - mx)), 2));
        // R² is left null when every log value is the same, since syy would be zero.
        double? r2 = syy <= 1e-15 ? null : 1 - residual / syy;
        // A clear decay needs a log drop of at least 0.15 across the encoding range. For example,
        // a slope of -0.05 over a range of 4 gives 0.2 and passes. The slope is reported as a
        // positive rate.
        bool clear = slope < 0 && double.IsFinite(slope) && (-slope * (x.Max() - x.Min())) >= .15;
        return new(clear ? -slope : null, r2, x.Length, x, y, clear ? "ok" : "insufficient-or-increasing-decay");
    }
    private static double Noise(double[] y)
    {
        if (y.Length < 3) return 1;
        var d = y.Zip(y.Skip(1), (a, b) => b - a).ToArray(); var med = Median(d);
        // Uses the median absolute deviation of first differences, which removes slow baseline
        // trends. Dividing by 0.6745·√2 turns it into a Gaussian sigma, because differencing
        // doubles the variance. The result is floored at 1e-10 so later divisions cannot blow up.
        return Math.Max(1e-10, Median(d.Select(v => Math.Abs(v - med))) / (.67448975 * Math.Sqrt(2)));
    }
    /// <summary>
    /// For an even count this averages the two middle values; an empty input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> input) { var v = input.Order().ToArray(); return v.Length == 0 ? 0 : v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2; }
    /// <summary>
    /// Unavailable results carry zero points and empty arrays, with only the reason set.
    /// </summary>
    internal static ReferenceAttenuation Unavailable(string reason) => new(null, null, 0, System.Array.Empty<double>(), System.Array.Empty<double>(), reason);
    public sealed record DetectedPeak(int Index, double Snr, double Width);
}
