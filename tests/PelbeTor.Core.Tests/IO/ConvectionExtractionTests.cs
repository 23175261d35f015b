/*
 * Builds three gradient ramps with different diffusion times in one temp folder. Each experiment
 * holds acquisition parameters, a noisy raw FID and a processed 1r spectrum, all scaled by the
 * attenuation computed from NativeCalibration. The attenuation dictionary keeps the expected value
 * per ramp and level, so tests compare ratios with what ConvectionDataService and the automatic
 * assessment read back. Input selects each ramp by an experiment range with one peak at 2.0 ppm,
 * and the last test removes the D array from one experiment to check the refusal.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.IO;

/// <summary>
/// Three made-up Bruker ramps in one folder (experiments 10–15, 20–25, 30–35; Δ = 50, 100, 200 ms)
/// whose FIDs hold one
/// line at 2.0 ppm attenuated as exp(−b·D), read by the measured convection extraction.
/// </summary>
public sealed class ConvectionExtractionTests : IDisposable
{
    /// <summary>
    /// D is kept in these units so that b·D with BScaled is dimensionless, as the last check of the
    /// first test relies on.
    /// </summary>
    const double D = 0.8; // 1e-9 m²/s
    static readonly double[] Gradients = [5, 20, 35, 50, 65, 80];
    static readonly double[] Deltas = [0.05, 0.1, 0.2];
    readonly string root = Path.Combine(Path.GetTempPath(), "core-io-flow-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<(int Ramp, int Level), double> attenuation = [];

    static NumericExperimentInfo Info(double delta, double gradient) => new()
    {
        BigDeltaSeconds = delta, PulseMicroseconds = 1000, ProbeHeader = "5 mm BBO", GradientPercent = gradient
    };

    public ConvectionExtractionTests()
    {
        // A fixed seed keeps the noise, and so the checked ratios, the same on every run.
        var random = new Random(7);
        for (int r = 0; r < Deltas.Length; r++)
            for (int level = 0; level < Gradients.Length; level++)
            {
                // The calibration coefficient for each Δ and gradient sets the expected
                // attenuation. At level 0 (5 %), the exponent is 0.0025 / coefficient · D.
                var (_, coefficient) = NativeCalibration.Resolve(new AnalysisSettings(), Info(Deltas[r], Gradients[level]));
                double a = Math.Exp(-Math.Pow(Gradients[level] / 100, 2) / coefficient * D);
                attenuation[(r, level)] = a;
                // Experiment numbers are 10·(ramp+1)+level, so ramp 1 at level 2 is experiment 22,
                // the one the refusal test edits.
                var experiment = Path.Combine(root, (10 * (r + 1) + level).ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(Path.Combine(experiment, "pdata", "1"));
                // Writes a Bruker parameter array with a (0..n-1) header and a single non-zero
                // entry; it sets D[20], P[30] and GPZ[6].
                string Array(int length, int index, double value) => $"({0}..{length - 1})\n" + string.Join(" ", Enumerable.Range(0, length).Select(i => i == index ? value.ToString(CultureInfo.InvariantCulture) : "0"));
                File.WriteAllText(Path.Combine(experiment, "acqus"), "##TITLE= acqus\n##$PULPROG= <ledbpgp2s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$PROBHD= <5 mm BBO>\n##$TE= 298.15\n"
                    + "##$TD= 16384\n##$GRPDLY= 0\n##$DTYPA= 0\n##$BYTORDA= 0\n##$SW_h= 600\n##$NS= 16\n"
                    + "##$D= " + Array(32, 20, Deltas[r]) + "\n##$P= " + Array(64, 30, 1000) + "\n##$GPZ= " + Array(8, 6, Gradients[level]) + "\n##END=\n", Encoding.Latin1);
                File.WriteAllText(Path.Combine(experiment, "pdata", "1", "procs"), "##TITLE= procs\n##$SI= 256\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 2.5\n##$SW_p= 600\n##$SF= 600\n##END=\n", Encoding.Latin1);
                // A zero-frequency line lands at the centre of the 1 ppm window, 2.0 ppm.
                var fid = new byte[16384 * 4];
                // 8192 complex points: the last quarter is pure noise, long enough for the receiver
                // noise checks (lag correlation, stationarity) to verify.
                for (int k = 0; k < 8192; k++)
                {
                    // The real channel decays with a 0.02 s time constant, sampled at 1/600 s,
                    // plus integer noise in −50..50. The imaginary channel holds noise only.
                    BinaryPrimitives.WriteInt32LittleEndian(fid.AsSpan(8 * k), (int)(1e7 * a * Math.Exp(-k / 600.0 / 0.02)) + random.Next(-50, 51));
                    BinaryPrimitives.WriteInt32LittleEndian(fid.AsSpan(8 * k + 4), random.Next(-50, 51));
                }
                File.WriteAllBytes(Path.Combine(experiment, "fid"), fid);
                var processed = new byte[256 * 4];
                for (int c = 0; c < 256; c++)
                    BinaryPrimitives.WriteInt32LittleEndian(processed.AsSpan(4 * c), (int)(1e6 * a / (1 + Math.Pow((c - 128) / 3.0, 2))));
                File.WriteAllBytes(Path.Combine(experiment, "pdata", "1", "1r"), processed);
            }
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    FlowInput Input() => new(root, new AnalysisSettings(), [.. Enumerable.Range(0, Deltas.Length).Select(r => new SampleConfiguration
    {
        DataRoot = root, ExperimentExpression = $"{10 * (r + 1)}:{10 * (r + 1) + 5}", ProcessNumber = 1,
        Peaks = [new PeakSelection { Label = "P", Ppm = 2.0, Enabled = true }]
    })]);

    [Fact]
    public void Ramps_are_extracted_with_the_attenuation_of_each_gradient_level()
    {
        var study = ConvectionDataService.Read(Input(), null, default);

        var signal = Assert.Single(study.Signals);
        Assert.Equal(Deltas, signal.Ramps.Select(r => r.DeltaSeconds));
        for (int r = 0; r < Deltas.Length; r++)
        {
            var ramp = signal.Ramps[r];
            for (int level = 0; level < Gradients.Length; level++)
            {
                // Ratios to level 0 cancel the overall scale, and three decimal places tolerate
                // the added noise.
                Assert.Equal(attenuation[(r, level)] / attenuation[(r, 0)], ramp.Real[level] / ramp.Real[0], 3);
                // U must equal the square root of BScaled at each level.
                Assert.Equal(ramp.U[level], Math.Sqrt(ramp.BScaled[level]), 12);
            }
            Assert.Equal(attenuation[(r, 5)] / attenuation[(r, 0)], ramp.ProcessedReal[5] / ramp.ProcessedReal[0], 3);
            Assert.False(ramp.MomentVerified);
            Assert.True(ramp.Noise > 0);
            // b·D reproduces the made-up decay: BScaled is b in 1e-9 s/m² units.
            Assert.Equal(Math.Exp(-ramp.BScaled[5] * D) / Math.Exp(-ramp.BScaled[0] * D), attenuation[(r, 5)] / attenuation[(r, 0)], 12);
        }
        ConvectionDiagnostics.Validate(signal);
        // This matches the four files written per experiment: acqus, procs, fid and 1r.
        Assert.Equal(Deltas.Length * Gradients.Length * 4, study.Files.Length);
        Assert.Contains(study.Warnings, w => w.StartsWith("first_moment_unverified_gradient_proxy", StringComparison.Ordinal));
    }

    [Fact]
    public void Automatic_assessment_reads_the_selected_ramps_and_diagnoses_the_signal()
    {
        var assessment = AutomaticConvectionAssessmentService.Analyze(Input());

        Assert.NotNull(assessment.Study);
        var row = Assert.Single(assessment.Signals);
        Assert.Equal("P", row.Label);
        Assert.Equal(3, Assert.Single(assessment.Study!.Signals).Ramps.Length);
        // The diagnosis runs; with an unverified first moment its detection stays for review.
        Assert.Equal("P", Assert.Single(assessment.Diagnoses).Input.Label);
        Assert.DoesNotContain("noise_model_unavailable", row.Reasons);
    }

    [Fact]
    public void Ramp_without_an_explicit_diffusion_time_is_refused()
    {
        var acqus = Path.Combine(root, "22", "acqus");
        // Renaming the key hides D in experiment 22 only. The whole read must throw rather than
        // skip that ramp.
        File.WriteAllText(acqus, File.ReadAllText(acqus).Replace("##$D= ", "##$DX= "));

        var error = Assert.Throws<InvalidDataException>(() => ConvectionDataService.Read(Input(), null, default));
        Assert.StartsWith("Missing explicit diffusion time D[20] in ", error.Message);
    }
}
