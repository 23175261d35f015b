/*
 * Turns each selected sample's experiments into diagnostic ramps of signal area against diffusion
 * weighting, for every signal enabled in the first sample. Read validates the input, then for each
 * sample loads every experiment's metadata, noise-bearing FID spectrum, processed spectrum and
 * D[20] delay, hashing each file it touches into one shared manifest. It then matches each anchor
 * signal to the same signal in every ramp, integrates it three ways, normalizes the series and
 * attaches b and U from Encoding. Warnings gather in one list and are deduplicated in the returned
 * study.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace PelbeTor.Core;

public static partial class ConvectionDataService
{
    /// <summary>
    /// Extracts the measured diagnostic ramps of every selected signal: one ramp per sample (one
    /// diffusion time), one point per experiment. Each point is the complex window area of the
    /// FID spectrum above a local baseline, with its propagated receiver noise; the narrow window
    /// and the processed 1r give the two comparison series. b comes from the reviewed encoding
    /// when one is declared, else from the native gradient calibration, whose first moment is
    /// then only a gradient-proportional proxy and is marked unverified.
    /// </summary>
    public static FlowStudy Read(FlowInput input, IProgress<string>? progress, CancellationToken ct)
    {
        // Validation comes before any file is opened, so a bad protocol or encoding stops the run
        // without I/O.
        ValidateExtractionProtocol(input);
        if (input.Encoding is not null) ValidateEncoding(input);
        if (input.Samples.Length == 0) throw new InvalidDataException("No ramps selected.");
        // The negated form also rejects NaN, which would pass a plain "<= 0" test.
        if (!double.IsFinite(input.HalfWidthPpm) || input.HalfWidthPpm <= 0) throw new InvalidDataException("The extraction half-width must be positive.");
        var warnings = new List<string>();
        if (input.Encoding is null) warnings.Add("first_moment_unverified_gradient_proxy: U is proportional to the gradient amplitude, not a reviewed first moment.");
        // Keyed by full path, case-insensitively, so TryAdd hashes a file only the first time it
        // is reached; the values become the sorted file manifest of the study.
        var files = new Dictionary<string, FlowFile>(StringComparer.OrdinalIgnoreCase);
        var service = new BrukerSpectrumService();
        // Acquisition facts per sample, read once: experiment numbers, metadata and spectra.
        var ramps = new List<(SampleConfiguration Sample, (int Number, NumericExperimentInfo Info, FlowSpectrum Fid, SpectrumData Processed, double DeltaSeconds)[] Points)>();
        foreach (var sample in input.Samples)
        {
            ct.ThrowIfCancellationRequested();
            var numbers = ExperimentExpression.Parse(sample.ExperimentExpression).ToArray();
            // Keyed by experiment number; ToDictionary throws if the discovered list repeats a
            // number.
            var infos = service.Discover(sample.DataRoot, sample.ProcessNumber).ToDictionary(i => i.Number);
            var points = new List<(int, NumericExperimentInfo, FlowSpectrum, SpectrumData, double)>();
            foreach (var number in numbers)
            {
                ct.ThrowIfCancellationRequested();
                var directory = Path.Combine(sample.DataRoot, number.ToString(CultureInfo.InvariantCulture));
                progress?.Report("Reading " + directory);
                if (!infos.TryGetValue(number, out var info)) throw new FileNotFoundException("Selected experiment is not a readable Bruker acquisition.", directory);
                // Absent files are skipped here rather than failing; only acqus and the spectra
                // loaded below are strictly required.
                foreach (var relative in (string[])["acqus", "fid", "pulseprogram", $"pdata/{sample.ProcessNumber}/procs", $"pdata/{sample.ProcessNumber}/1r"])
                {
                    var path = Path.GetFullPath(Path.Combine(directory, relative));
                    if (File.Exists(path)) files.TryAdd(path, new FlowFile(path, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))));
                }
                // D[20] is the 21st entry of the D array, so the array needs more than 20 values;
                // a 20-entry array fails.
                var d = BrukerJcampReader.Read(Path.Combine(directory, "acqus")).GetDoubleArray("D");
                if (d.Length <= 20 || !double.IsFinite(d[20]) || d[20] <= 0) throw new InvalidDataException("Missing explicit diffusion time D[20] in " + directory);
                points.Add((number, info, ReadFidWithNoise(directory, sample.ProcessNumber), service.Load(sample.DataRoot, number, sample.ProcessNumber), d[20]));
            }
            // Rounding to 9 decimals lets 0.1 and 0.1000000001 count as one diffusion time, while
            // 0.1 and 0.2 reject the ramp.
            if (points.Select(p => Math.Round(p.Item5, 9)).Distinct().Count() != 1) throw new InvalidDataException("A ramp mixes diffusion times: " + sample.ExperimentExpression);
            ramps.Add((sample, points.ToArray()));
        }
        // Anchors come only from the first sample; a signal enabled only in later samples is never
        // reported.
        var anchors = Selected(input.Samples[0]);
        var signals = new List<FlowSignal>();
        foreach (var anchor in anchors)
        {
            var signalRamps = new List<FlowRamp>();
            for (int r = 0; r < ramps.Count; r++)
            {
                ct.ThrowIfCancellationRequested();
                var (sample, points) = ramps[r];
                // A match needs the same kind, a shift within 0.03 ppm (anchor 3.50 matches 3.52,
                // not 3.54) and, for references, the same label; zero or two matches skip this
                // ramp with a warning, so a signal can have fewer ramps than there are samples.
                var matches = Selected(sample).Where(p => p.IsReference == anchor.IsReference && Math.Abs(p.Ppm - anchor.Ppm) < 0.03 && (!anchor.IsReference || p.Label == anchor.Label)).ToArray();
                if (matches.Length != 1) { warnings.Add($"missing_selected_signal: {anchor.Label} in ramp {r + 1}"); continue; }
                double center = matches[0].Ppm, half = input.HalfWidthPpm;
                // Full-width complex areas carry noise and baseline from the FID; the half-width
                // series and the processed 1r series, built from real intensities times
                // ProcessedIntensityScale, keep only their real part.
                var areas = points.Select(p => Integrate(p.Fid.X, p.Fid.Y, center, half, p.Fid)).ToArray();
                var narrow = points.Select(p => Integrate(p.Fid.X, p.Fid.Y, center, half / 2).Area.Real).ToArray();
                var processed = points.Select(p => Integrate(p.Processed.Ppm, p.Processed.Intensity.Select(v => new Complex(v * p.Processed.ProcessedIntensityScale, 0)).ToArray(), center, half).Area.Real).ToArray();
                // The largest complex magnitude becomes the divisor, so the strongest FID point of
                // the ramp has magnitude 1 and noise and baseline share that scale.
                double scale = areas.Max(a => a.Area.Magnitude);
                if (!(scale > 0) || !double.IsFinite(scale)) throw new InvalidDataException("No finite signal for " + anchor.Label);
                // A point whose noise is not finite falls back to its baseline scale before
                // averaging.
                var noise = areas.Select(a => double.IsFinite(a.Noise) ? a.Noise : a.BaselineScale).Average() / scale;
                Normalize(processed); Normalize(narrow);
                // b and U depend only on this ramp's experiments, not on the signal.
                var (b, u, verified) = Encoding(input, points.Select(p => (p.Number, p.Info)).ToArray());
                var temperatures = points.Select(p => p.Info.TemperatureK).Where(t => t is not null).Select(t => t!.Value).ToArray();
                // Ids are 1-based in sample order ("ramp-1" for the first sample); declared
                // controls are found by this id and the anchor label.
                string id = "ramp-" + (r + 1).ToString(CultureInfo.InvariantCulture);
                var control = input.Controls.FirstOrDefault(c => c.Signal == anchor.Label && c.Ramp == id);
                // Taking Δ from the first point is sound because the check above made every point
                // share it; a ramp with no reported temperature gets NaN and a range of 0.
                signalRamps.Add(new FlowRamp(id, points[0].DeltaSeconds, b, u, areas.Select(a => a.Area.Real / scale).ToArray(),
                    areas.Select(a => a.Area.Imaginary / scale).ToArray(), processed, narrow, noise,
                    temperatures.Length == 0 ? double.NaN : temperatures.Average(), verified,
                    verified ? input.Encoding!.Source : "gradient-proportional proxy from the native calibration; first moment not verified")
                {
                    BaselineScale = areas.Average(a => a.BaselineScale) / scale,
                    TemperatureRangeK = temperatures.Length == 0 ? 0 : temperatures.Max() - temperatures.Min(),
                    NoiseVerified = points.All(p => p.Fid.NoiseVerified),
                    NoiseMethod = "receiver sigma from the FID tail, propagated through the window and baseline",
                    NoiseReview = string.Join("; ", points.Select(p => p.Fid.NoiseReview).Distinct()),
                    // Covariance, scale and timing come only from a declared control for this signal and
                    // ramp; without one they stay absent (isotropic noise, no absolute scale), never invented.
                    Covariance = control?.Covariance!,
                    ScaleControl = control?.Scale!,
                    AcquisitionSeconds = control?.AcquisitionSeconds!
                });
            }
            signals.Add(new FlowSignal(anchor.Label, anchor.Ppm, anchor.IsReference, signalRamps.ToArray()));
        }
        // Nucleus and solvent of the study come from the first experiment of the first ramp.
        var first = ramps[0].Points[0].Info;
        return new FlowStudy(input, signals.ToArray(), [.. files.Values.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)],
            warnings.Distinct().ToArray(), Key(input), first.ObservedNucleus, first.Solvent);
    }

    /// <summary>
    /// Enabled peaks come first, then enabled references, each tagged with whether it is a
    /// reference.
    /// </summary>
    static (string Label, double Ppm, bool IsReference)[] Selected(SampleConfiguration sample) =>
        [.. sample.Peaks.Where(p => p.Enabled).Select(p => (p.Label, p.Ppm, false)), .. sample.References.Where(p => p.Enabled).Select(p => (p.Label, p.Ppm, true))];

    /// <summary>b in 1e-9 s/m² units (so D comes out in 1e-9 m²/s) and the first-moment axis U.</summary>
    static (double[] B, double[] U, bool Verified) Encoding(FlowInput input, (int Number, NumericExperimentInfo Info)[] points)
    {
        // A reviewed encoding supplies b in s/m², scaled by 1e-9 (2.5e9 s/m² becomes 2.5), and U
        // exactly as declared.
        if (input.Encoding is { } review)
        {
            var byExperiment = review.Points.ToDictionary(p => p.Experiment);
            return ([.. points.Select(p => byExperiment[p.Number].BSecondsPerM2 * 1e-9)], [.. points.Select(p => byExperiment[p.Number].FirstMomentSecondsPerM)], true);
        }
        var b = points.Select(p =>
        {
            // A missing or non-finite gradient percentage fails the whole read rather than
            // dropping the point.
            if (p.Info.GradientPercent is not double g || !double.IsFinite(g)) throw new InvalidDataException("Missing gradient amplitude for experiment " + p.Number);
            var (_, coefficient) = NativeCalibration.Resolve(input.Settings, p.Info);
            // b = (g/100)² / coefficient: 50 % with a coefficient of 0.5 gives 0.25 / 0.5 = 0.5; U
            // = √b is then proportional to g, which is why it is only a proxy.
            return Math.Pow(g / 100, 2) / coefficient;
        }).ToArray();
        return (b, [.. b.Select(Math.Sqrt)], false);
    }
}
