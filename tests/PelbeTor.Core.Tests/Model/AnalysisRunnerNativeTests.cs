/*
 * Builds a ten-experiment Bruker DOSY folder on disk and checks that a known diffusion coefficient
 * comes back by two routes. WriteRamp writes JCAMP acqus and procs files and a processed spectrum
 * for each gradient level. In each spectrum one line at 4 ppm decays as exp(−rate·(g/100)²). The
 * test first derives rate from the built-in BBFO recipe so that rate equals D·b at 100 % gradient.
 * It then loads the folder with BrukerSpectrumService and fits the 4 ppm trace, and finally runs
 * the same folder through AnalysisRunner with default settings. Dispose removes the temporary
 * root.
 */
using System.Buffers.Binary;
using System.Text;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core.Tests.Model;

/// <summary>
/// A made-up 1D Bruker DOSY ramp (stebpgp1s1d, SMSQ10.100, BBFO header) with one Gaussian line
/// decaying with a known D: fitted by ScientificEngine and run end to end by AnalysisRunner on the
/// native engine.
/// </summary>
public sealed class AnalysisRunnerNativeTests : IDisposable
{
    /// <summary>
    /// Both routes compare against this value after multiplying their D in m²/s by 1e9.
    /// </summary>
    const double D1e9 = 0.9; // ×10⁻⁹ m²/s
    /// <summary>
    /// One gradient percentage per experiment folder: folder e+1 gets Gradients[e] as its GPZ6
    /// entry.
    /// </summary>
    static readonly double[] Gradients = [5, 15, 25, 35, 45, 55, 65, 75, 85, 95];
    readonly string root = Path.Combine(Path.GetTempPath(), "core-model-ramp-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// Writes a JCAMP array with its declared index range; for example, Array(4, 1, 7) gives
    /// "(0..3)\n0 7 0 0". The invariant culture keeps a decimal point whatever the machine locale.
    /// </summary>
    static string Array(int count, int index, double value, double fill = 0)
        => $"(0..{count - 1})\n" + string.Join(" ", Enumerable.Range(0, count).Select(i => (i == index ? value : fill).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    void WriteRamp(double rate)
    {
        const int points = 1024;
        for (var e = 0; e < Gradients.Length; e++)
        {
            var folder = Path.Combine(root, (e + 1).ToString());
            Directory.CreateDirectory(Path.Combine(folder, "pdata", "1"));
            void Text(string path, string text) => File.WriteAllBytes(Path.Combine(folder, path), Encoding.Latin1.GetBytes(text));
            // The D array sets entry 20 to 0.1 s (the 100 ms Δ), entry 16 to 0.0002 and entry 1 to
            // 2; every other entry is zero.
            var d = "(0..31)\n" + string.Join(" ", Enumerable.Range(0, 32).Select(i => i == 20 ? "0.1" : i == 16 ? "0.0002" : i == 1 ? "2" : "0"));
            // GPZ6 carries the gradient percent and GPNAM6 the SMSQ10.100 shape. P30 is 1000 (the
            // 1 ms lobe) and every other pulse entry is 10.
            Text("acqus", "##TITLE= acqus\n##$PULPROG= <stebpgp1s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TE= 298.15\n##$RG= 16\n##$NS= 16\n" +
                "##$PROBHD= <5 mm PABBO BB/19F-1H/D Z-GRD Z114607/0001>\n##$INSTRUM= <spect>\n##$BF1= 500.13\n##$GPNAM6= <SMSQ10.100>\n" +
                $"##$GPZ= {Array(32, 6, Gradients[e])}\n##$D= {d}\n##$P= {Array(64, 30, 1000, 10)}\n##END=\n");
            // OFFSET 10 with SW_p 5001.3 Hz at SF 500.13 MHz spans exactly 10 ppm. The 1024 points
            // therefore run from 10 ppm down to 0 ppm, the same axis used for the intensities
            // below.
            Text("pdata/1/procs", $"##TITLE= procs\n##$SI= {points}\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 5001.3\n##$SF= 500.13\n##END=\n");
            Text("pdata/1/title", "Made-up ramp");
            var bytes = new byte[points * 4];
            for (var i = 0; i < points; i++)
            {
                var ppm = 10 - 10.0 * i / (points - 1);
                // A Gaussian at 4 ppm, 0.02 ppm wide, carries the decay; at 95 % it is scaled by
                // exp(−0.9025·rate). The 1e3 sine ripple shifts with the experiment number, so the
                // baseline differs between experiments.
                var value = 5e6 * Math.Exp(-rate * Math.Pow(Gradients[e] / 100, 2)) * Math.Exp(-Math.Pow((ppm - 4) / .02, 2)) + 1e3 * Math.Sin(i * 1.7 + e);
                // Values are rounded and stored as little-endian int32, the layout that DTYPP 0
                // and BYTORDP 0 declare in procs.
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), (int)Math.Round(value));
            }
            File.WriteAllBytes(Path.Combine(folder, "pdata", "1", "1r"), bytes);
        }
    }

    [Fact]
    public async Task RampFromKnownDiffusionIsFittedBackByScientificEngineAndByTheNativeAnalysisRun()
    {
        // Sample encoding under the built-in BBFO recipe: STE-BPP with SMSQ10.100 lobes of 1 ms
        // (P30), Δ = 100 ms (D20) and the literal 1 ms recovery; b at 100 % = K·G100².
        var settings = new AnalysisSettings { DeltaMilliseconds = 1, BigDeltaMilliseconds = 100 };
        // Apply must run before TimingFactor so that the timing model, gradient strength and
        // timings read below come from the BBFO profile.
        ProbeProfiles.Apply(settings, ProbeProfiles.BuiltIns.Single(p => p.Id == "builtin-bbfo"));
        var bMaximum = ScientificEngine.TimingFactor(settings.Gamma, settings.DeltaMilliseconds, settings.BigDeltaMilliseconds,
            settings.BppGapMilliseconds, settings.Sequence, settings.Shape, settings.SmsqTimingModel) * Math.Pow(settings.GradientTeslaPerMeter, 2);
        // rate = D·K·G100², so the synthetic attenuation at g % is exp(−D·b) with b =
        // K·G100²·(g/100)².
        WriteRamp(D1e9 * 1e-9 * bMaximum);

        // Classic route: the resonance traced through the processed spectra and fitted.
        var service = new BrukerSpectrumService();
        var experiments = service.Discover(root);
        var spectra = experiments.Select(e =>
        {
            var data = service.Load(root, e.Number);
            // Intensities are multiplied by ProcessedIntensityScale before the trace is taken.
            // GradientPercent must be known for each experiment, because .Value throws on null.
            return new Spectrum { Name = e.Number.ToString(), SourcePath = e.Directory, Ppm = data.Ppm, Intensity = data.Intensity.Select(v => v * data.ProcessedIntensityScale).ToArray(), GradientPercent = e.GradientPercent!.Value };
        }).ToList();
        var fit = ScientificEngine.Fit(ScientificEngine.ExtractTrace(spectra, new Resonance { Ppm = 4 }));
        // The classic route must land within 0.2 % of the target D.
        Assert.Equal(D1e9, ProbeProfiles.Calculate(fit, settings).Diffusion * 1e9, D1e9 * 2e-3);

        // Native route: the same folder through AnalysisRunner, probe resolved from PROBHD.
        var project = new AnalysisProject
        {
            Name = "ramp", SampleName = "synthetic",
            Settings = new AnalysisSettings(),
            Sample = new SampleConfiguration
            {
                DataRoot = root, ExperimentExpression = $"1:{Gradients.Length}", ProcessNumber = 1, PreviewExperiment = 1,
                Peaks = [new PeakSelection { Label = "A", SpectrumIndex = 615, Ppm = spectra[0].Ppm[614] }]
            }
        };
        var run = new RunRecord { RunId = Guid.NewGuid(), OutputDirectory = Path.Combine(root, "out"), StartedUtc = DateTimeOffset.UtcNow };
        // The peak is given at spectra[0].Ppm[614] = 10 − 10·614/1023 ≈ 3.998 ppm, the grid point
        // nearest the 4 ppm line.
        var bundle = await new AnalysisRunner().RunBatchMemberAsync(project, run, new Progress<string>(_ => { }), CancellationToken.None);

        Assert.Equal("Completado", run.Status);
        var row = Assert.Single(bundle.Summary.Rows);
        // The native route is allowed a wider 0.5 % tolerance.
        Assert.Equal(D1e9, NativeAnalysisService.Read(row, "MeasuredDiffusion_1e9m2s"), D1e9 * 5e-3);
    }
}
