using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Dosy;

/// <summary>
/// The native DOSY engines recover the D of a one- and a two-component 2D data set that the test
/// makes, through DosyService (ReprocessAsync → InvertScreenedAsync → DosyNativeRunner) as the
/// program runs them, and through the classic signed TRAIn inversion (NativeInversion).
/// </summary>
public class NativeDosyEngineTests
{
    // Diffusion coefficients in 1e-9 m²/s.
    private const double FastD = 1.0, SlowD = 0.3, LimitedD = 2.0;
    private static readonly double[] B = Enumerable.Range(0, 16).Select(i => i * 4e9 / 15).ToArray();

    /// <summary>
    /// 40 spectral columns (4.0 → 0.1 ppm); columns 6–10 decay with FastD, columns 26–30 with SlowD,
    /// and with twoComponents columns 16–20 hold both (60/40). The rest is baseline at 1e-4.
    /// </summary>
    private static DosyMapResult Map(DosyOptions options, bool twoComponents, double[]? b = null, bool limited = false)
    {
        b ??= B; int p = 40;
        double Signal(int j, double bSi)
        {
            double Decay(double d) => Math.Exp(-bSi * d * 1e-9);
            if (j is >= 6 and <= 10) return Decay(FastD);
            if (j is >= 26 and <= 30) return Decay(SlowD);
            if (twoComponents && j is >= 16 and <= 20) return .6 * Decay(FastD) + .4 * Decay(SlowD);
            // A fast decay sampled by only seven useful levels: limited coverage, discrete route.
            if (limited && j is >= 34 and <= 36) return Decay(LimitedD);
            return 1e-4;
        }
        var axis = options.DiffusionAxis();
        return new DosyMapResult
        {
            Options = options,
            Ppm = Enumerable.Range(0, p).Select(j => 4.0 - j * .1).ToArray(),
            WidthPpm = Enumerable.Repeat(.1, p).ToArray(),
            Excluded = new bool[p],
            MeasuredD = axis,
            Weights = new double[axis.Length * p],
            BValuesSi = b.ToArray(),
            Spectra = b.Select(bSi => Enumerable.Range(0, p).Select(j => Signal(j, bSi)).ToArray()).ToArray()
        };
    }

    private static DosyOptions Options(string algorithm, string protocol = "legacy-v1") => new()
    {
        Engine = "native", Algorithm = algorithm, MfProtocol = protocol, MinimumPpm = 0, MaximumPpm = 4.5,
        MinimumD = .05, MaximumD = 20, Bins = 256, MaxIterations = algorithm == "train-per-bin" ? 700 : 500,
        TermFac = 1.02, TrainProtocol = "shared-signed-maxabs-v1", Rank = 2, Starts = 1, LambdaS = 0, LambdaA = 0,
        Attenuation = new DosyAttenuationOptions { NoiseMode = "manual", RelativeNoise = .002 },
        // signed-v2.2 screens only by its predeclared mask (no independent sigma here): declare the signal columns.
        MfV22SignalMask = protocol == "signed-v2.2" ? Enumerable.Range(0, 40).Select(j => j is >= 6 and <= 10 or >= 16 and <= 20 or >= 26 and <= 30).ToArray() : null
    };

    /// <summary>The signal-weighted mean of log D of one column of the map.</summary>
    private static double MeanD(DosyMapResult map, int column)
    {
        int n = map.MeasuredD.Length; double mass = 0, log = 0;
        for (int i = 0; i < n; i++) { double w = map.Weights[column * n + i]; mass += w; log += w * Math.Log(map.MeasuredD[i]); }
        Assert.True(mass > 0, $"column {column} has no weight");
        return Math.Exp(log / mass);
    }

    private static async Task<DosyMapResult> RunAsync(DosyOptions options, bool twoComponents, bool limited = false)
    {
        string root = Path.Combine(Path.GetTempPath(), "pelbetor-dosy-" + Guid.NewGuid().ToString("N"));
        string core = Path.Combine(root, "core");
        // The engine folder is copied into each revision; TRAIn per bin also freezes the shared
        // MATLAB source beside it, which the native path never runs.
        Directory.CreateDirectory(Path.Combine(core, "+daltail"));
        File.WriteAllText(Path.Combine(core, "+daltail", "trainInvert.m"), "% shared TRAIn source (not run by the native engine)\n");
        // The saved source map is an ordinary TRAIn map; the revision applies the engine under test.
        try { return await new DosyService().ReprocessAsync(Map(Options("train-per-bin"), twoComponents, limited: limited), options, core, Path.Combine(root, "out")); }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }

    [Theory]
    [InlineData("train-per-bin", "legacy-v1")]
    [InlineData("silt-dosy", "legacy-v1")]
    [InlineData("mf-nnls256", "signed-v2")]
    [InlineData("train-mf-historical", "signed-v2.2")]
    public async Task Native_engine_recovers_one_and_two_component_D(string algorithm, string protocol)
    {
        var map = await RunAsync(Options(algorithm, protocol), twoComponents: true);
        map.Validate();
        // Single-component columns: the weighted mean D is the true one within 15 %.
        Assert.InRange(MeanD(map, 8), FastD * .85, FastD * 1.15);
        Assert.InRange(MeanD(map, 28), SlowD * .85, SlowD * 1.15);
        // The mixture column lies between the two and its weight spreads over both.
        double mixed = MeanD(map, 18);
        Assert.InRange(mixed, SlowD * 1.1, FastD * .95);
        int n = map.MeasuredD.Length; double split = Math.Sqrt(FastD * SlowD);
        double fastMass = Enumerable.Range(0, n).Where(i => map.MeasuredD[i] >= split).Sum(i => map.Weights[18 * n + i]);
        double slowMass = Enumerable.Range(0, n).Where(i => map.MeasuredD[i] < split).Sum(i => map.Weights[18 * n + i]);
        Assert.InRange(fastMass / (fastMass + slowMass), .45, .75);
        // Baseline columns are screened out, so they stay excluded with zero weight.
        Assert.True(map.Excluded[0]);
        Assert.All(Enumerable.Range(0, n), i => Assert.Equal(0, map.Weights[i]));
        Assert.True(map.RelativeResidual < .05, $"relative residual {map.RelativeResidual}");
    }

    [Theory]
    [InlineData("dictionary-v2")]
    [InlineData("dictionary-v3-separable")]
    [InlineData("dictionary-v4-refined")]
    public async Task Gaussian_field_dictionary_describes_the_native_map(string protocol)
    {
        var map = await RunAsync(Options("train-per-bin"), twoComponents: false);
        var field = DosyFieldFitter.Fit(map, map.MeasuredD, "DOSY", new DosyFieldOptions { Protocol = protocol, Refinement = protocol == "dictionary-v4-refined" ? new DosyFieldRefinementOptions { MaximumIterations = 300 } : null });
        field.Validate();
        Assert.True(field.Matches(map, map.MeasuredD, "DOSY"));
        Assert.NotEmpty(field.Components);
        // The strongest Gaussian of each signal group sits near its D.
        double Strongest(double lo, double hi) => field.Components.Where(c => c.Ppm <= hi && c.Ppm >= lo).MaxBy(c => c.Amplitude)!.Log10Q;
        Assert.InRange(Math.Pow(10, Strongest(3.0, 3.5)), FastD * .8, FastD * 1.25);
        Assert.InRange(Math.Pow(10, Strongest(1.0, 1.5)), SlowD * .8, SlowD * 1.25);
    }

    [Theory]
    [InlineData("dictionary-v1")]
    [InlineData("dictionary-v2")]
    public async Task Dictionary_without_atoms_reports_unresolved_support(string protocol)
    {
        // Both signals diffuse slower than the axis starts, so their weight piles up at the lowest
        // D and no interior peak above half the maximum seeds an atom.
        var options = Options("train-per-bin"); options.MinimumD = .01; options.MaximumD = .15;
        var map = await RunAsync(options, twoComponents: false);
        var field = DosyFieldFitter.Fit(map, map.MeasuredD, "DOSY", new DosyFieldOptions { Protocol = protocol, MinimumPeakFraction = .5 });
        Assert.Empty(field.Components);
        Assert.Equal("unresolved_support_retained", field.Status);
    }

    [Fact]
    public async Task Peak_and_residual_continuations_of_a_refined_field_validate()
    {
        var map = await RunAsync(Options("train-per-bin"), twoComponents: false);
        var parent = DosyFieldFitter.Fit(map, map.MeasuredD, "DOSY", new DosyFieldOptions { Protocol = "dictionary-v4-refined", Refinement = new DosyFieldRefinementOptions { MaximumIterations = 300 } });
        DosyFieldOptions Continuation(string protocol)
        {
            var o = AnalysisRunner.Clone(parent.Options); o.Protocol = protocol; o.Refinement = null;
            if (protocol.StartsWith("dictionary-v5", StringComparison.Ordinal)) o.PeakRefinement = new(); else o.ResidualRefinement = new();
            return o;
        }
        var peak = DosyFieldFitter.ContinueExisting(map, map.MeasuredD, "DOSY", parent, Continuation("dictionary-v5-peak-constrained"));
        peak.Validate();
        Assert.Equal(GaussianFieldDictionary.PeakConstrainedAlgorithm, peak.Algorithm);
        Assert.Equal(parent.Components.Length, peak.Components.Length);
        var residual = DosyFieldFitter.ContinueResidualExisting(map, map.MeasuredD, "DOSY", parent, Continuation("dictionary-v6-residual-recycled-peak-constrained"));
        residual.Validate();
        Assert.Equal(GaussianFieldDictionary.ResidualRecycledAlgorithm, residual.Algorithm);
    }

    [Fact]
    public async Task Automatic_support_regrids_the_map_and_binds_its_review()
    {
        var options = Options("train-per-bin");
        options.AutomaticSupport = new AdaptiveDiffusionSupportOptions();
        var map = await RunAsync(options, twoComponents: true);
        map.Validate(); // includes the review's binding to these observations and this grid
        Assert.NotNull(map.AutomaticSupportReview!.EvidenceSha256);
        Assert.Equal(map.Options.Bins, map.MeasuredD.Length);
        Assert.InRange(MeanD(map, 28), SlowD * .85, SlowD * 1.15);
    }

    [Fact]
    public async Task Limited_coverage_columns_take_the_discrete_route()
    {
        var map = await RunAsync(Options("train-per-bin"), twoComponents: false, limited: true);
        map.Validate();
        var column = map.Attenuation!.Columns[35];
        Assert.Equal("discrete", column.Route);
        Assert.False(map.Excluded[35]);
        Assert.InRange(column.DiscreteD.Zip(column.DiscreteAmplitudes).MaxBy(p => p.Second).First, LimitedD * .85, LimitedD * 1.15);
        Assert.Equal("continuous", map.Attenuation.Columns[28].Route);
    }

    [Fact]
    public async Task Data_set_with_too_few_gradient_levels_is_refused()
    {
        var options = Options("train-per-bin");
        var source = Map(options, false, [0, 2e9]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new DosyService().ReprocessAsync(source, options, Path.GetTempPath(), Path.GetTempPath()));
        Assert.Equal("Invalid spectral or encoding coordinates.", error.Message);
    }

    [Fact]
    public void Classic_signed_TRAIn_recovers_one_and_two_component_D()
    {
        var settings = new AnalysisSettings
        {
            InversionEngine = "native", InversionMethod = "train", InversionAxisMode = "diffusion", GridSpacing = "log",
            GridSize = 128, MinimumDiffusion = .05, MaximumDiffusion = 20, MaxIterations = 700, TrainTerminationFactor = 1.02, AlphaMode = "manual"
        };
        var axis = Enumerable.Range(0, 128).Select(i => .05 * Math.Pow(20 / .05, i / 127.0)).ToArray();
        double[] Decay(Func<double, double> f) => B.Select(f).ToArray();
        var single = Decay(b => 1000 * Math.Exp(-b * FastD * 1e-9));
        var pair = Decay(b => 600 * Math.Exp(-b * FastD * 1e-9) + 400 * Math.Exp(-b * SlowD * 1e-9));
        var batch = NativeInversion.Solve(axis, B.Select(b => b * 1e-9).ToArray(), [single, pair], 1, settings, CancellationToken.None, B);
        double Mean(double[] w) => Math.Exp(w.Select((v, i) => v * Math.Log(axis[i])).Sum() / w.Sum());
        Assert.InRange(Mean(batch.Fits[0].Distribution), FastD * .9, FastD * 1.1);
        var two = batch.Fits[1].Distribution; double split = Math.Sqrt(FastD * SlowD);
        double fast = two.Where((_, i) => axis[i] >= split).Sum(), slow = two.Where((_, i) => axis[i] < split).Sum();
        Assert.InRange(fast / (fast + slow), .5, .7);
        // The returned distribution is in signal units again (the max-abs scale is undone).
        Assert.Equal(1000, batch.Fits[0].InputNormalizationScale, 6);
        Assert.InRange(two.Sum(), 900, 1100);
    }
}
