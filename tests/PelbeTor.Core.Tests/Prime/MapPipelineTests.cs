using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

/// <summary>Prime's "Calcular mapa" through <see cref="MapPipeline"/> with the options the window builds for a
/// freshly opened study, and its ramp average over the ramps of a Bruker folder.</summary>
public class MapPipelineTests
{
    /// <summary>16 b values; lines at 7.20 ppm (D 0.5, too little decay for the continuous route, so a discrete
    /// candidate), 3.60 ppm (1.0), 5.00 ppm (3.0) and a 60:40 mix of the first two at 1.30 ppm, with a little noise.</summary>
    private static PrimeStudy Study()
    {
        var random = new Random(3);
        var ppm = Enumerable.Range(0, 150).Select(i => 9.0 - 9.0 * i / 149).ToArray();
        var b = Enumerable.Range(0, 16).Select(i => 0.1e9 + i * 1.9e9 / 15).ToArray();
        double Line(double x, double at) => 40 / (1 + Math.Pow((x - at) / 0.03, 2));
        return new PrimeStudy
        {
            Name = "made up", Root = "/made-up", Ppm = ppm, BSi = b, TemperatureK = 298.15, EncodingEvidence = "test",
            Spectra = b.Select(bi => ppm.Select(x => Math.Exp(-bi * 0.5e-9) * Line(x, 7.2) + Math.Exp(-bi * 1e-9) * Line(x, 3.6) + Math.Exp(-bi * 3e-9) * Line(x, 5.0)
                + (0.6 * Math.Exp(-bi * 0.5e-9) + 0.4 * Math.Exp(-bi * 1e-9)) * Line(x, 1.3) + 0.01 * (random.NextDouble() - 0.5)).ToArray()).ToArray(),
            Rows = b.Select((_, i) => new AcquisitionRow { Experiment = 10 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "CDCl3", GradientPercent = 5 + 6 * i }).ToArray()
        }.Seal();
    }

    /// <summary>The options of Prime's window for a freshly opened study (SetStudy: TRAIn with automatic support and the
    /// support preflight on) read back with <paramref name="method"/> chosen as ReadOptions and ApplyGridSelection
    /// do: every method runs in process (native), a grid method carries its grid settings.</summary>
    private static PrimeMapOptions WindowOptions(PrimeStudy study, string method, bool automaticSupport)
    {
        // TRAIn's standard recipe (700 iterations), which the window keeps when another method is chosen.
        var options = new PrimeMapOptions { Solver = { Algorithm = "train-per-bin", MaxIterations = 700, AutomaticSupport = new AdaptiveDiffusionSupportOptions() } };
        options.Mass = ConcentrationPreparation.Propose(study, options.Mass); options.Solver.SupportPolicy = new InversionSupportPolicy();
        var solver = options.Solver; var descriptor = DiffusionAlgorithmCatalogue.Get(method);
        solver.Engine = "native"; solver.Algorithm = descriptor.MapAlgorithm;
        if (descriptor.IsApiGrid) solver.ApiGridSettings = new AnalysisSettings { GridSize = 256, InversionAxisMode = "diffusion", InversionEngine = "api", InversionMethod = descriptor.GridMethod! };
        if (method == "grid:train") solver.TrainProtocol = "shared-signed-maxabs-v1";
        if (method.StartsWith("train-mf-signed-", StringComparison.Ordinal)) solver.MfProtocol = method[9..];
        if (!automaticSupport) solver.AutomaticSupport = null;
        options.Solver = DiffusionAlgorithmCatalogue.WithGridGeometry(solver);
        options.Validate();
        return options;
    }

    [Theory]
    [InlineData("grid:train", true)]
    [InlineData("grid:tikhonov", false)]
    [InlineData("train-mf-signed-v2", false)]
    public void AFreshStudysMapGivesEachLineItsDAndItsView(string method, bool automaticSupport)
    {
        var study = Study();
        var map = MapPipeline.Calculate(study, WindowOptions(study, method, automaticSupport));
        map.Raw!.Validate();
        Assert.NotNull(map.Field); Assert.NotNull(map.Projection);
        // The field's components carry the fitted amplitudes, so they reproduce the map.
        Assert.InRange(map.Field.RelativeError, 0, 0.2);
        var raw = map.Raw; int n = raw.MeasuredD.Length;
        foreach (var (line, d, route) in new[] { (7.2, 0.5, "discrete"), (3.6, 1.0, "continuous"), (5.0, 3.0, "continuous") })
        {
            int column = Array.IndexOf(raw.Ppm, raw.Ppm.MinBy(p => Math.Abs(p - line)));
            var screened = raw.Attenuation!.Columns[column];
            Assert.Equal(route, screened.Route);
            var weights = raw.Weights.Skip(column * n).Take(n).ToArray();
            double found = route == "discrete" ? screened.DiscreteD[Array.IndexOf(screened.DiscreteAmplitudes, screened.DiscreteAmplitudes.Max())] : map.Axis[Array.IndexOf(weights, weights.Max())];
            Assert.InRange(found, d * 0.9, d * 1.1);
        }
        var view = PrimeJson.Clone(map);
        view.RebuildView(study, view.Options.Mass, true);
        view.Validate(study); view.Raw!.Validate();
    }

    [Fact]
    public void SignedV22IsRefusedBeforeInversionWhileTheSupportReviewIsTickedAndComputesWithoutIt()
    {
        var study = Study();
        var options = WindowOptions(study, "train-mf-signed-v2.2", false);
        var refused = Assert.Throws<InvalidOperationException>(() => MapPipeline.Calculate(study, options));
        Assert.Contains("inversion has not started", refused.Message);
        options.Solver.SupportPolicy = null;
        var map = MapPipeline.Calculate(study, options); var raw = map.Raw!; int n = raw.MeasuredD.Length;
        int column = Array.IndexOf(raw.Ppm, raw.Ppm.MinBy(p => Math.Abs(p - 3.6)));
        var weights = raw.Weights.Skip(column * n).Take(n).ToArray();
        Assert.InRange(map.Axis[Array.IndexOf(weights, weights.Max())], 0.9, 1.1);
    }

    [Fact]
    public void APresetLeavesTheStudysSupportReviewOutAndKeepsTheTargetsOnLoad()
    {
        var study = Study();
        var reviewed = WindowOptions(study, "grid:tikhonov", false);
        var unreviewed = PrimeJson.Clone(reviewed); unreviewed.Solver.SupportPolicy = null;
        Assert.Equal(PrimeJson.Hash(AlgorithmPreset.Capture("p", reviewed)), PrimeJson.Hash(AlgorithmPreset.Capture("p", unreviewed)));
        var preset = PrimeJson.Clone(AlgorithmPreset.Capture("p", reviewed));
        var target = WindowOptions(study, "grid:train", false);
        var loaded = preset.Apply(target);
        Assert.Equal("tikhonov", loaded.Solver.ApiGridSettings!.InversionMethod); Assert.NotNull(loaded.Solver.SupportPolicy);
        target.Solver.SupportPolicy = null;
        Assert.Null(preset.Apply(target).Solver.SupportPolicy);
    }

    [Fact]
    public async Task TheRampsOfAFolderAreFoundAndAverageOnTheDosyAxisAndThePsScale()
    {
        var root = Directory.CreateTempSubdirectory("prime-ramps-").FullName;
        try
        {
            // Two complete ramps of one acquisition, experiments 10–25 and 26–41.
            var percent = Enumerable.Range(0, 16).Select(i => 5.0 + 6 * i).ToArray();
            BrukerSeriesFolder.Write(root, [.. percent, .. percent], 256, 3e-4, 300);
            var items = PrimeBatch.Discover(root, 1);
            Assert.Equal(["10:25", "26:41"], items.Select(i => i.Experiments));
            var study = PrimeImport.Bruker(root, "10:25", 1, 1, null, CancellationToken.None);
            new EncodingManifest { StudyFingerprint = study.Fingerprint, Experiments = study.Rows.Select(r => r.Experiment).ToArray(), B = percent.Select(g => g * g * 3e5).ToArray(), Evidence = "test encoding", Reviewed = true }.Apply(study);
            foreach (var scale in new[] { "DOSY", "ps" })
            {
                var options = WindowOptions(study, "grid:train", true);
                options.Solver.MinimumPpm = 3; options.Solver.MaximumPpm = 7; options.Mass.Model = scale;
                // The molecular curves are read at the 293 K output protocol.
                options.Calibration.CorrectTemperature = true; options.Calibration.TemperatureLaw = "empirical-T-ratio"; options.Calibration.TargetTemperatureK = 293;
                var ramps = new List<RampMapSource>();
                foreach (var item in items) ramps.Add(await PrimeRampMapBatch.CalculateAsync(study, options, item.Experiments, true, null, CancellationToken.None));
                Assert.Equal(2, RampMapAverage.Create(ramps).Sources.Length);
            }
        }
        finally { Directory.Delete(root, true); }
    }
}
