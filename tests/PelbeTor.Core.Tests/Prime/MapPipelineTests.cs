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

        options.Solver.Algorithm = "mf-nnls256"; options.Solver.Bins = 256;
        Assert.Throws<InvalidOperationException>(() => MapPipeline.Calculate(study, options));
    }
}
