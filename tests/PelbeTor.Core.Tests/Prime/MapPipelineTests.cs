using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class MapPipelineTests
{
    [Fact]
    public void TrainPerBinMapRecoversTheSignalDAndRefusesWhatItCannotInvert()
    {
        var study = PrimeImport.Demo();
        var options = new PrimeMapOptions();
        options.Solver.Algorithm = "train-per-bin"; options.Solver.Engine = "native";
        options.Solver.MinimumPpm = 6.0; options.Solver.MaximumPpm = 8.0; options.Solver.SpectralBinPoints = 4; options.Solver.Bins = 64; options.Solver.MinimumD = 0.05; options.Solver.MaximumD = 5;

        var map = PrimeMap.Compute(study, options);
        map.Validate(study);
        var raw = map.Raw!;
        var projection = raw.Projection();
        double peakD = raw.MeasuredD[Array.IndexOf(projection, projection.Max())];
        Assert.InRange(peakD, 0.55 / 1.25, 0.55 * 1.25);
        Assert.Contains(raw.Attenuation!.Columns, c => c.Route == "continuous");

        var view = PrimeJson.Clone(map);
        view.RebuildView(study, new MassSettings { Model = "none" }, false, null, CancellationToken.None);
        view.Validate(study);
        Assert.NotNull(view.Projection);
        Assert.Equal(PrimeJson.Hash(map.Raw), PrimeJson.Hash(view.Raw));

        var session = new PrimeSession { Study = study, Options = options, Map = map };
        Assert.Equal(PrimeJson.Hash(session), PrimeJson.Hash(PrimeJson.Clone(session)));

        options.Solver.MinimumPpm = 8.5; options.Solver.MaximumPpm = 9.0;
        var empty = Assert.Throws<MapScreeningException>(() => MapPipeline.Calculate(study, options));
        Assert.Equal(study.Fingerprint, empty.Diagnostic!.StudyFingerprint);
        Assert.NotEmpty(empty.Diagnostic.Reasons);
    }

    /// <summary>Lines at 6 and 2 ppm with D = 5e-10 and 1e-9 m²/s over 16 b values, with a little
    /// noise; not synthetic, so it can stand as the open ramp of a ramp average.</summary>
    private static PrimeStudy TwoComponentStudy(int seed)
    {
        var random = new Random(seed);
        var ppm = Enumerable.Range(0, 200).Select(i => 8.0 - 8.0 * i / 199).ToArray();
        var b = Enumerable.Range(0, 16).Select(i => 0.1e9 + i * 0.2e9).ToArray();
        return new PrimeStudy
        {
            Name = "made by test " + seed, Root = "/made-up", Ppm = ppm, BSi = b, TemperatureK = 298.15, EncodingEvidence = "test",
            Spectra = b.Select(bi => ppm.Select(x => 50 * Math.Exp(-bi * 0.5e-9) / (1 + Math.Pow((x - 6.0) / 0.05, 2)) + 30 * Math.Exp(-bi * 1e-9) / (1 + Math.Pow((x - 2.0) / 0.05, 2)) + 0.01 * (random.NextDouble() - 0.5)).ToArray()).ToArray(),
            Rows = b.Select((_, i) => new AcquisitionRow { Experiment = 20 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "CDCl3", GradientPercent = 5 + 6 * i }).ToArray()
        }.Seal();
    }

    [Theory]
    [InlineData("train-per-bin")]
    [InlineData("mf-nnls256")]
    public void TwoComponentMapGivesEachLineItsDOnTheNativeEngine(string algorithm)
    {
        var study = TwoComponentStudy(7);
        var options = new PrimeMapOptions();
        options.Solver.Algorithm = algorithm; options.Solver.MaxIterations = 200; options.Field.MaximumComponents = 4; options.Projection.MaximumComponents = 2;

        var map = MapPipeline.Calculate(study, options);
        map.Raw!.Validate();
        map.RebuildView(study, new MassSettings(), false);
        var raw = map.Raw;
        foreach (var (line, d) in new[] { (6.0, 0.5), (2.0, 1.0) })
        {
            int column = Array.IndexOf(raw.Ppm, raw.Ppm.MinBy(p => Math.Abs(p - line)));
            var weights = raw.Weights.Skip(column * raw.MeasuredD.Length).Take(raw.MeasuredD.Length).ToArray();
            Assert.InRange(raw.MeasuredD[Array.IndexOf(weights, weights.Max())], d / 1.25, d * 1.25);
        }
    }

    [Fact]
    public async Task TwoRampsOnTheDosyAxisAverage()
    {
        var options = new PrimeMapOptions();
        options.Solver.Algorithm = "train-per-bin"; options.Solver.Bins = 64;
        var ramps = new List<RampMapSource>();
        foreach (var seed in new[] { 1, 2 })
            ramps.Add(await PrimeRampMapBatch.CalculateAsync(TwoComponentStudy(seed), options, "20:35", false, null, CancellationToken.None));
        var average = RampMapAverage.Create(ramps);
        Assert.Equal(2, average.Sources.Length);
    }
}
