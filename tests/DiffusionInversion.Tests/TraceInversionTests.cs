using PelbeTor.Trace.Inversion;

namespace DiffusionInversion.Tests;

public class TraceInversionTests
{
    const double TrueD = 1e-9;

    static (double[] B, double[] Y) Decay()
    {
        // 16 b values up to b·D = 4, amplitude 1000, no noise.
        var b = Enumerable.Range(0, 16).Select(i => i * 4.0 / 15 / TrueD).ToArray();
        return (b, b.Select(v => 1000 * Math.Exp(-v * TrueD)).ToArray());
    }

    [Theory]
    [InlineData("TRAIn")]
    [InlineData("ITAMeD")]
    [InlineData("dART")]
    [InlineData("PALMA")]
    [InlineData("MaxEnt")]
    [InlineData("Tikhonov")]
    public void Solve_recovers_a_single_exponential_decay(string method)
    {
        var (b, y) = Decay();
        // The D range from 1e-11 to 1e-7 puts TrueD two decades from each end, on a 64-point grid.
        var result = TraceInversion.Solve(method, b, y, 1e-11, 1e-7, 64);

        Assert.Equal(1.0, result.Mass.Sum(), 6);
        // Mass-weighted mean of log10 D sits at the true D.
        var meanLog = result.Diffusion.Zip(result.Mass).Sum(p => p.Second * Math.Log10(p.First));
        // ±0.1 in log10 lets the mean D be off by up to about 26%.
        Assert.InRange(meanLog, Math.Log10(TrueD) - 0.1, Math.Log10(TrueD) + 0.1);
        Assert.True(result.RelativeResidual < 0.02, $"{method}: residual {result.RelativeResidual}");
        // The tolerance is 20, which is 2% of the amplitude 1000.
        for (var i = 0; i < y.Length; i++) Assert.Equal(y[i], result.Fitted[i], 1000 * 0.02);
    }

    [Fact]
    public void Contin_without_its_module_is_refused()
    {
        var (b, y) = Decay();
        // Passes only where the CONTIN module is not embedded in the test build.
        var error = Assert.Throws<InvalidDataException>(() => TraceInversion.Solve("CONTIN", b, y, 1e-11, 1e-7, 64));
        Assert.Equal("El módulo CONTIN no está incluido en la instalación.", error.Message);
    }

    [Fact]
    public void Solve_refuses_bad_input_with_its_own_messages()
    {
        var (b, y) = Decay();
        Assert.Equal("method", Assert.Throws<ArgumentException>(() => TraceInversion.Solve("SVD", b, y, 1e-11, 1e-7)).ParamName);
        // The first four points alone are too few for a solve.
        var few = Assert.Throws<ArgumentException>(() => TraceInversion.Solve("Tikhonov", b[..4], y[..4], 1e-11, 1e-7));
        Assert.StartsWith("Se requieren intensidades finitas", few.Message);
        var negative = Assert.Throws<ArgumentException>(() => TraceInversion.Solve("Tikhonov", b, y.Select(v => -v).ToArray(), 1e-11, 1e-7));
        Assert.StartsWith("La resonancia debe presentar señal positiva", negative.Message);
    }
}
