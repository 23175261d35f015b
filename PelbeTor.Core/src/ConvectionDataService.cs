/*
 * Reads time-domain spectrometer data, turns it into a ppm-indexed complex spectrum with a noise
 * estimate, integrates baseline-corrected peak regions, and validates the request metadata
 * (extraction protocol and reviewed first-moment encoding) before signals are analysed. Analyze
 * runs one diagnosis per signal, then re-hashes the source files so results are never returned for
 * files that changed mid-run. Save repeats that hash check before writing a fresh timestamped
 * folder holding the JSON audit, bilingual markdown and several CSV tables.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace PelbeTor.Core;

public static partial class ConvectionDataService
{
    public const string MeasuredExtractionProtocol = "measured-diagnostic-per-ramp-v1";
    public const string HeterogeneousEncodingReason = "heterogeneous_encoding_first_moment_unverified";
    /// <summary>
    /// A null protocol is accepted; any other value must equal MeasuredExtractionProtocol exactly,
    /// so older requests are rejected rather than reinterpreted.
    /// </summary>
    public static void ValidateExtractionProtocol(FlowInput input)
    {
        if (input.MeasuredExtractionProtocol is not null
            && input.MeasuredExtractionProtocol != MeasuredExtractionProtocol)
            throw new InvalidDataException(
                "Unknown measured diagnostic extraction protocol; historical requests are not reinterpreted.");
    }
    /// <summary>
    /// Key is the uppercase hex SHA-256 of the input's JSON bytes under JsonDefaults.Options, so
    /// two inputs share a key only when they serialize to identical bytes.
    /// </summary>
    public static string Key(FlowInput input) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input, JsonDefaults.Options)));
    public static void ValidateEncoding(FlowInput input)
    {
        var r = input.Encoding ?? throw new InvalidDataException("Reviewed first-moment encoding is missing.");
        // Experiment numbers from every sample are flattened into one array; a number appearing in
        // two samples fails the distinct check below.
        var numbers = input.Samples.SelectMany(s => ExperimentExpression.Parse(s.ExperimentExpression)).ToArray();
        // The encoding must map one-to-one onto the experiments: e.g. parsed numbers {3,4,5} need
        // exactly three points with Experiment 3, 4 and 5 each once, finite first moments and
        // finite non-negative b.
        if (!r.ExpertReviewed || string.IsNullOrWhiteSpace(r.Source) || r.Source.Trim().Length < 15 || string.IsNullOrWhiteSpace(r.CoherencePathway) || r.CoherencePathway.Trim().Length < 10 || r.Points is null || numbers.Length == 0 || numbers.Distinct().Count() != numbers.Length
            || r.Points.Length != numbers.Length || r.Points.Select(p => p.Experiment).Distinct().Count() != numbers.Length || r.Points.Any(p => !numbers.Contains(p.Experiment) || !double.IsFinite(p.FirstMomentSecondsPerM) || !double.IsFinite(p.BSecondsPerM2) || p.BSecondsPerM2 < 0))
            throw new InvalidDataException("Incomplete reviewed first-moment encoding. Supply every selected experiment once, SI b and first moment including RF coherence.");
        // Reached only with all moments finite, so this rejects the case where every first moment
        // is exactly zero.
        if (r.Points.Max(p => Math.Abs(p.FirstMomentSecondsPerM)) <= 0) throw new InvalidDataException("Zero first moment cannot estimate these flow models.");
    }
    /// <summary>
    /// Scales so the largest magnitude becomes 1, e.g. [2, -4] becomes [0.5, -1]; an all-zero or
    /// non-finite array throws instead of dividing by zero.
    /// </summary>
    private static void Normalize(double[] a) { double m = a.Max(Math.Abs); if (m <= 0 || !double.IsFinite(m)) throw new InvalidDataException("No finite signal"); for (int i = 0; i < a.Length; i++) a[i] /= m; }
    /// <summary>
    /// Public wrapper that drops the noise and window data and returns only the ppm axis and
    /// spectrum.
    /// </summary>
    public static (double[] Ppm, Complex[] Intensity) ReadFid(string directory, int process)
    { var s = ReadFidWithNoise(directory, process); return (s.X, s.Y); }
    private static FlowSpectrum ReadFidWithNoise(string directory, int process)
    {
        var params_ = BrukerJcampReader.Read(Path.Combine(directory, "acqus"));
        var procs = BrukerJcampReader.Read(Path.Combine(directory, "pdata", process.ToString(), "procs"));
        int td = params_.GetInt("TD") ?? 0, si = procs.GetInt("SI") ?? 0;
        double group = params_.GetDouble("GRPDLY") ?? double.NaN;
        double sw = params_.GetDouble("SW_h") ?? 0, sf = procs.GetDouble("SF") ?? 0, off = procs.GetDouble("OFFSET") ?? double.NaN;
        // Every later index relies on these bounds: even TD for whole complex pairs, an integer
        // GRPDLY below TD/2 so the point shift leaves data, and even SI for the centring step.
        if (params_.GetInt("DTYPA") != 0 || td < 16 || td > 8_000_000 || td % 2 != 0 || si < 128 || si > 2_097_152 || si % 2 != 0 || group < 0 || !double.IsFinite(group) || Math.Abs(group - Math.Round(group)) > 1e-9 || group >= td / 2 || sw <= 0 || sf <= 0 || !double.IsFinite(off)) throw new InvalidDataException("Unsupported FID encoding: require int32 complex pairs, integer GRPDLY, finite SW_h/SF/OFFSET and bounded even SI.");
        var bytes = File.ReadAllBytes(Path.Combine(directory, "fid"));
        // Each of the TD values is a 4-byte int32, so the file must hold at least TD*4 bytes.
        if (bytes.Length < td * 4) throw new InvalidDataException("Truncated FID.");
        bool big = params_.GetInt("BYTORDA") == 1;
        int Read(int i) => big ? BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(i * 4, 4)) : BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(i * 4, 4));
        int shift = (int)group;
        // The first GRPDLY complex points are dropped; e.g. TD=16 and GRPDLY=3 keep pairs 3..7,
        // five points built from interleaved real and imaginary ints.
        Complex[] raw = Enumerable.Range(shift, td / 2 - shift).Select(j => new Complex(Read(2 * j), Read(2 * j + 1))).ToArray();
        // Noise is estimated on the raw, unwindowed points and its three values are passed through
        // to FlowSpectrum.
        var noise = FlowNoise.Estimate(raw, 0.75, 1.0);
        var window = new double[si]; var windowed = new Complex[si];
        // Only the first min(SI, raw length) points are filled; the rest stay zero, so short data
        // is zero-padded and long data truncated to SI.
        for (int i = 0; i < Math.Min(si, raw.Length); i++) { window[i] = Math.Exp(-2 * Math.PI * i / sw); windowed[i] = raw[i] * window[i]; }
        Fourier.Forward(windowed, FourierOptions.AsymmetricScaling);
        var centered = new Complex[si]; var x = new double[si];
        // The index map reverses and rotates the FFT output: with SI=128, i=0 takes bin 63, i=63
        // takes bin 0 and i=64 takes bin 127. The axis descends from OFFSET in steps of SW_h/SF/SI
        // ppm.
        for (int i = 0; i < si; i++) { centered[i] = windowed[(si - 1 - i + si / 2) % si]; x[i] = off - i * sw / sf / si; }
        return new FlowSpectrum(x, centered, window, noise.Item1, noise.Item2, noise.Item3);
    }
    private static (Complex Area, double Noise, double BaselineScale) Integrate(double[] x, Complex[] y, double center, double half, FlowSpectrum? spectrum = null)
    {
        // Region points lie within half of center; baseline points sit in two side bands between
        // half+0.015 and half+0.035 from center.
        int[] region = Enumerable.Range(0, x.Length).Where(i => Math.Abs(x[i] - center) <= half).ToArray();
        int[] baseline = Enumerable.Range(0, x.Length).Where(i => Math.Abs(x[i] - center) > half + 0.015 && Math.Abs(x[i] - center) < half + 0.035).ToArray();
        if (region.Length < 3 || baseline.Length < 6) throw new InvalidDataException("Extraction region/sidebands outside spectrum.");
        double xm = baseline.Average(i => x[i]);
        Complex ym = baseline.Aggregate(Complex.Zero, (s, i) => s + y[i]) / baseline.Length;
        // Least-squares straight line through the baseline points, fitted separately in real and
        // imaginary parts via the complex arithmetic.
        Complex slope = baseline.Aggregate(Complex.Zero, (s, i) => s + (x[i]-xm)*(y[i]-ym)) / baseline.Sum(i => (x[i]-xm)*(x[i]-xm));
        Complex Line(int i) => ym + slope * (x[i] - xm);
        // Spacing is taken from the first two points, assuming a uniform axis such as the one
        // ReadFidWithNoise builds.
        double d = Math.Abs(x[1] - x[0]);
        var area = region.Aggregate(Complex.Zero, (s, i) => s + y[i] - Line(i)) * d;
        // Baseline scatter scaled by region width; it is returned as BaselineScale, not as the
        // noise sigma.
        double pointNoise = ConvectionDiagnostics.Rms(baseline.Select(i => (y[i] - Line(i)).Magnitude)) * region.Length * d;
        double regionNoise = double.NaN;
        if (spectrum is not null)
        {
            var mask = new double[x.Length];
            // Each mask entry is the exact weight of that point in the area: region points
            // contribute d, and baseline points contribute through the fitted mean and slope.
            foreach (int i in region) mask[i] = d; double power = region.Sum(i=>x[i]-xm) / baseline.Sum(i=>(x[i]-xm)*(x[i]-xm));
            // Since area = d*Σregion(y − ym − slope(x − xm)), a baseline point's weight is
            // −d*(nRegion/nBaseline + (x − xm)*Σregion(x − xm)/Sxx), which this line reproduces.
            foreach (int i in baseline) mask[i] = -d * (((double)region.Length / baseline.Length) + power * (x[i] - xm));
            regionNoise = FlowNoise.IntegralSigma(mask, spectrum.Window, spectrum.ReceiverSigma);
        }
        // Without a spectrum the Noise slot stays NaN, so callers must supply one to get a
        // propagated sigma.
        return (area, regionNoise, pointNoise);
    }
    public static FlowAudit Analyze(FlowStudy study, bool fit, IProgress<string>? progress, CancellationToken ct)
    {
        var diagnoses = new List<FlowDiagnosis>(); var warnings = new List<string>(study.Warnings);
        // Cancellation is checked before each signal, so a cancelled run stops between signals and
        // returns nothing partial.
        foreach (var s in study.Signals) { ct.ThrowIfCancellationRequested(); progress?.Report(s.Label); diagnoses.Add(ConvectionDiagnostics.Analyze(s, fit, ct)); }
        // A missing preferred model counts as zero sensitivity; only a non-estimable state or a
        // sensitivity above 0.15 on a reference signal adds the warning.
        if (diagnoses.Any(d => d.Input.IsReference && (d.DState != "conditionally_estimable" || (d.Models.FirstOrDefault(m => m.Model == d.PreferredModel)?.ExtractionSensitivity ?? 0) > 0.15)))
            warnings.Add("reference_inconsistent: no corrected reference factor or quantitative mass is approved.");
        // Hashes are checked after analysis so any file changed during the run makes Analyze throw
        // instead of returning an audit.
        VerifyFiles(study.Files);
        return new FlowAudit("resinatonce.flow.v6", DateTimeOffset.UtcNow, study, diagnoses.ToArray(), warnings.ToArray());
    }
    /// <summary>
    /// Re-reads each whole file; the ordinal comparison means stored hashes must be uppercase hex
    /// as Convert.ToHexString produces, or a missing file or mismatch throws.
    /// </summary>
    public static void VerifyFiles(IEnumerable<FlowFile> files) { foreach (var f in files) if (!File.Exists(f.Path) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f.Path))) != f.Sha256) throw new IOException("Source changed during review: " + f.Path); }
    public static async Task<string> Save(FlowAudit audit, string outputRoot, CancellationToken ct)
    {
        VerifyFiles(audit.Study.Files);
        // The GUID suffix keeps two saves within the same second from writing into one folder.
        string folder = Path.Combine(outputRoot, "Convection", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "convection_audit.json"), JsonSerializer.Serialize(audit, NativeAnalysisService.StateOptions), ct);
        await File.WriteAllTextAsync(Path.Combine(folder,"complex_review.md"), "# Ajuste complejo / Complex fitting\n\n"+string.Join("\n\n---\n\n",audit.Diagnoses.Select(d=>d.Input.Label+"\n\n"+FlowResearchText.Summary(d.ComplexReview,"es")+"\n\n"+FlowResearchText.Summary(d.ComplexReview,"en"))),ct);
        // The null-forgiving State access is reached only when ComplexReview exists, since
        // otherwise the model list is empty.
        await NativeAnalysisService.WriteCsv(folder,"complex_models.csv",audit.Diagnoses.SelectMany(d=>(d.ComplexReview?.Models??Array.Empty<ComplexFlowFit>()).Select(m=>NativeScience.Row(("Signal",d.Input.Label),("Model",m.Model),("D_1e9",m.D),("ComplexRMSE",m.Rmse),("GLS_objective",m.Objective),("Converged",m.Converged),("MeanPhaseSlope_per_U",m.MeanPhaseSlope),("State",d.ComplexReview!.State)))).ToArray(),ct);
        // One row per held-out ramp fold; a missing absolute RMSE is written as NaN rather than
        // left blank.
        await NativeAnalysisService.WriteCsv(folder,"complex_validation.csv",audit.Diagnoses.SelectMany(d=>(d.ComplexReview?.Models??Array.Empty<ComplexFlowFit>()).SelectMany(m=>m.Folds.Select(f=>NativeScience.Row(("Signal",d.Input.Label),("Model",m.Model),("HeldRamp",f.Ramp),("D_1e9",f.D),("ShapeRMSE_refitted_scale",f.ShapeRmse),("AbsoluteRMSE_independent_scale",f.AbsoluteRmse??double.NaN),("Converged",f.Converged))))).ToArray(),ct);
        await NativeAnalysisService.WriteCsv(folder, "detection.csv", audit.Diagnoses.Select(d => NativeScience.Row(("Signal", d.Input.Label), ("Reference", d.Input.IsReference), ("Detection", d.Detection?.State ?? d.MotionState), ("NullModel", d.Detection?.NullModel ?? ""), ("NullHeldRMSE", d.Detection?.NullHeldRmse ?? double.NaN), ("FlowHeldRMSE", d.Detection?.FlowHeldRmse ?? double.NaN), ("RelativeGain", d.Detection?.FlowGain ?? double.NaN), ("CorrectionDState", d.DState),( "DistributionState", d.DistributionState),("ConclusionEs",FlowConclusion.From(d).Title("es")),("RecommendationEs",FlowConclusion.From(d).Recommendation("es")),("ConclusionEn",FlowConclusion.From(d).Title("en")),("RecommendationEn",FlowConclusion.From(d).Recommendation("en")),("Sources","https://doi.org/10.1016/j.jmr.2014.12.006 ; https://doi.org/10.3390/molecules27196399 ; https://doi.org/10.1002/nbm.3505 ; https://doi.org/10.1016/S1090-7807(03)00130-7 ; https://doi.org/10.1002/mrc.70006 ; https://www.lsu.edu/science/chemistry/research/nmr/files/diffusion_man.pdf")))
            .ToArray(), ct);
        // One row per ramp per signal, keeping the baseline scale in its own column apart from the
        // random noise sigma.
        var rampRows = audit.Diagnoses.SelectMany(d => d.Ramps.Select(r => NativeScience.Row(("Signal", d.Input.Label), ("Ppm", d.Input.Ppm), ("Reference", d.Input.IsReference), ("Ramp", r.Ramp), ("d20_ms", r.DeltaMs), ("D_real_1e9", r.DReal), ("D_modulus_1e9", r.DMagnitude), ("D_1r_1e9", r.DProcessed), ("R2_real", r.R2Real), ("Negative_echoes", r.NegativeEchoes), ("Phase_range_degrees", r.PhaseRangeDegrees), ("RandomNoiseSigma", r.Noise), ("BaselineScale_not_sigma", r.BaselineScale), ("NoiseChecksPassed", r.NoiseVerified))))
            .ToArray();
        await NativeAnalysisService.WriteCsv(folder, "ramps.csv", rampRows, ct);
        await NativeAnalysisService.WriteCsv(folder, "models.csv", audit.Diagnoses.SelectMany(d => d.Models.Select(m => NativeScience.Row(("Signal", d.Input.Label), ("Model", m.Model), ("D_conditional_1e9", m.D), ("RMSE", m.Rmse), ("ComplexRMSE", m.ComplexRmse), ("ResidualCorrelation", m.ResidualCorrelation), ("Converged", m.Converged), ("LOO_relative_range", m.LeaveOutSpread), ("ExtractionSensitivity", m.ExtractionSensitivity), ("PhaseSensitivity", m.PhaseSensitivity), ("CalibrationSensitivity", m.CalibrationSensitivity), ("DistributionState", d.DistributionState)))).ToArray(), ct);
        await File.WriteAllTextAsync(Path.Combine(folder, "README.md"), "# Diffusion–flow review / Revisión difusión–flujo\n\nOriginal attenuations and hashes are in convection_audit.json. No original result has been replaced. D in 10^-9 m²/s. Scenarios are not confidence intervals; ramp points are not independent replicates.\n\n" + string.Join("\n\n", audit.Diagnoses.Select(d => d.Summary)) + "\n\n" + string.Join("\n\n", audit.Warnings) + "\n\nSources: https://doi.org/10.1016/j.jmr.2014.12.006 ; https://doi.org/10.3390/molecules27196399 ; https://doi.org/10.1002/nbm.3505 ; https://doi.org/10.1016/S1090-7807(03)00130-7 ; https://doi.org/10.1002/mrc.70006 ; https://www.lsu.edu/science/chemistry/research/nmr/files/diffusion_man.pdf", ct);
        return folder;
    }
}
