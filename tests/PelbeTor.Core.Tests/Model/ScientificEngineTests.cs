/*
 * Checks ScientificEngine's fitting and conversion steps on synthetic data built with its own
 * TimingFactor. Series produces I0·exp(−D·K·G²·(g/100)²), so the fitted slope against (g/100)² is
 * −D·K·G². The tests recover D directly, through an external reference standard and from reviewed
 * SI b values. They also check the Stokes-Einstein radius and the shape models, and that unusable
 * series are refused.
 */
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Model;

public class ScientificEngineTests
{
    private const double Gamma = 2.6752218744e8;
    private const double KnownD = 1.1e-9;

    private static AnalysisSettings SteBppSine() => new()
    {
        Sequence = PulseSequence.SteBpp,
        Shape = GradientShape.Sine,
        DeltaMilliseconds = 1.5,
        BigDeltaMilliseconds = 100,
        BppGapMilliseconds = .2,
        GradientTeslaPerMeter = .5,
        Gamma = Gamma
    };

    /// <summary>I = I0·exp(−D·K·G²·(g/100)²) at 16 gradient levels, with K from TimingFactor.</summary>
    private static List<DataPoint> Series(AnalysisSettings s, double d, int count = 16)
    {
        var k = ScientificEngine.TimingFactor(s.Gamma, s.DeltaMilliseconds, s.BigDeltaMilliseconds, s.BppGapMilliseconds, s.Sequence, s.Shape, s.SmsqTimingModel);
        return Enumerable.Range(0, count).Select(i =>
        {
            // Gradient levels run 5, 11, … up to 95 % for the default 16 points.
            var g = 5 + i * 6.0;
            return new DataPoint { Index = i, GradientPercent = g, Intensity = 1000 * Math.Exp(-d * k * s.GradientTeslaPerMeter * s.GradientTeslaPerMeter * Math.Pow(g / 100, 2)) };
        }).ToList();
    }

    [Fact]
    public void FitRecoversTheDiffusionCoefficientOfASyntheticDosySeries()
    {
        var settings = SteBppSine();
        // STE-BPP doubles the lobe: δef = 3 ms; sine H = 4/π²; τ = Δ − 5δef/16 − gap/2.
        var expectedK = Gamma * Gamma * .003 * .003 * 4 / (Math.PI * Math.PI) * (.1 - 5 * .003 / 16 - .0002 / 2);
        // Worked: τ = 0.1 − 0.0009375 − 0.0001 = 0.0989625 s, multiplied by γ²·(0.003 s)²·4/π².
        Assert.Equal(expectedK, ScientificEngine.TimingFactor(Gamma, 1.5, 100, .2, PulseSequence.SteBpp, GradientShape.Sine, "analytic-sinnaeve-2012"), expectedK * 1e-12);

        var points = Series(settings, KnownD);
        points[3].Included = false;
        points[3].Intensity = 5; // an excluded outlier must not move the fit
        var fit = ScientificEngine.Fit(points, 1000);
        var diffusion = ScientificEngine.CalculateDiffusion(fit, settings);

        Assert.Equal("gradient-percent-squared", fit.CoordinateMode);
        // Sixteen points minus the excluded one give 15, and the excluded point's residual is NaN
        // rather than a number.
        Assert.Equal(15, fit.Count);
        Assert.Equal(1, fit.RSquared, 12);
        Assert.True(double.IsNaN(fit.Residuals[3]));
        Assert.Equal(KnownD, diffusion.Diffusion, KnownD * 1e-9);
        // The attenuation factor is K·G² with G = 0.5 T/m, hence 0.25·K.
        Assert.Equal(expectedK * .25, diffusion.AttenuationFactor, expectedK * 1e-12);
    }

    [Fact]
    public void ReferenceAndReviewedBRoutesGiveTheSameDiffusionAsTheAbsoluteRoute()
    {
        var settings = SteBppSine();
        var sample = ScientificEngine.Fit(Series(settings, KnownD), 1000);

        // External reference: a rectangular PGSE standard with D = 2.3e-9 measured on the same
        // gradient scale; D = Dref·(m/mref)·(Kref/K).
        var referenceSeries = Series(new AnalysisSettings { DeltaMilliseconds = 2, BigDeltaMilliseconds = 50, GradientTeslaPerMeter = .5 }, 2.3e-9);
        settings.UseReference = true;
        settings.ReferenceDiffusion = 2.3e-9;
        // The reference slope comes from a real fit of the standard's series. Both series share G
        // = 0.5 T/m, so in Dref·(m/mref)·(Kref/K) the G² cancels and the expression reduces to the
        // sample's D.
        settings.ReferenceSlope = ScientificEngine.Fit(referenceSeries).Slope;
        settings.ReferenceSequence = PulseSequence.Pgse;
        settings.ReferenceShape = GradientShape.Rectangular;
        settings.ReferenceDeltaMilliseconds = 2;
        settings.ReferenceBigDeltaMilliseconds = 50;
        Assert.Equal(KnownD, ScientificEngine.CalculateDiffusion(sample, settings).Diffusion, KnownD * 1e-9);

        // Reviewed SI b: x = b/10⁹ and D = −m/10⁹, without K or Gmax.
        var physical = Enumerable.Range(0, 8).Select(i => new DataPoint
        {
            Index = i, BValueSi = i * 2e8, BReviewFingerprint = "review", Intensity = 500 * Math.Exp(-KnownD * i * 2e8)
        }).ToList();
        // b runs from 0 to 1.4e9 s/m² in steps of 2e8. With x = b/1e9 the fitted slope is −1.1,
        // giving D = 1.1e-9 even with default settings.
        var bFit = ScientificEngine.Fit(physical);
        Assert.Equal("b-si", bFit.CoordinateMode);
        Assert.Equal(KnownD, ScientificEngine.CalculateDiffusion(bFit, new AnalysisSettings()).Diffusion, KnownD * 1e-9);
    }

    [Fact]
    public void HydrodynamicRadiusFollowsStokesEinstein()
    {
        var settings = new AnalysisSettings { TemperatureKelvin = 298.15, ViscosityMilliPascalSeconds = .89, SolventRadiusAngstrom = 1.4, AspectP = 3, AspectQ = .5 };
        var h = ScientificEngine.CalculateHydrodynamics(5e-10, settings);

        // Worked: kT ≈ 4.116e-21 J over 6πηD ≈ 8.388e-12 gives 4.91e-10 m, about 4.91 Å after the
        // ×1e10.
        var rh = 1.380649e-23 * 298.15 / (6 * Math.PI * .89e-3 * 5e-10) * 1e10;
        Assert.Equal(rh, h.SphereRadiusAngstrom, 1e-9);
        Assert.Equal(1.380649e-23 * 298.15 / 5e-10, h.Friction, 1e-20);
        // Cylinder and ellipsoid keep the volume of their equivalent sphere.
        Assert.Equal(Math.Pow(h.CylinderRadiusAngstrom, 3), 1.5 * h.CylinderAAngstrom * h.CylinderBAngstrom * h.CylinderBAngstrom, 1e-6);
        Assert.Equal(Math.Pow(h.EllipsoidRadiusAngstrom, 3), h.EllipsoidAAngstrom * h.EllipsoidBAngstrom * h.EllipsoidBAngstrom, 1e-6);
        // Converged microfriction satisfies its fixed point r·c(r) = 6·r0.
        foreach (var (model, r0) in new[] { (h.Wirtz, h.SphereRadiusAngstrom), (h.Chen, h.SphereRadiusAngstrom), (h.CylinderWirtz, h.CylinderRadiusAngstrom), (h.EllipsoidChen, h.EllipsoidRadiusAngstrom) })
        {
            Assert.True(model.Converged, model.Diagnostic);
            Assert.Equal(6 * r0, model.RadiusAngstrom * model.FrictionFactor, 1e-5);
        }
        // A zero viscosity makes CalculateHydrodynamics throw ArgumentException.
        Assert.Throws<ArgumentException>(() => ScientificEngine.CalculateHydrodynamics(5e-10, new AnalysisSettings { ViscosityMilliPascalSeconds = 0 }));
    }

    [Fact]
    public void FitRefusesSeriesWithoutEnoughUsablePoints()
    {
        var points = Series(SteBppSine(), KnownD, 6);
        // Only the first two of six points stay included, one short of the three the message asks
        // for.
        foreach (var point in points.Skip(2)) point.Included = false;
        var tooFew = Assert.Throws<ArgumentException>(() => ScientificEngine.Fit(points));
        Assert.Contains("al menos tres puntos incluidos", tooFew.Message);

        var nonPositive = Series(SteBppSine(), KnownD, 6);
        // A single zero intensity is enough for Fit to refuse the series.
        nonPositive[4].Intensity = 0;
        Assert.Throws<ArgumentException>(() => ScientificEngine.Fit(nonPositive));

        var mixed = Series(SteBppSine(), KnownD, 6);
        // One point carrying an SI b value among gradient-percent points mixes the two coordinate
        // modes, and Fit refuses the series.
        mixed[1].BValueSi = 1e8;
        Assert.Throws<ArgumentException>(() => ScientificEngine.Fit(mixed));

        // A negative D makes the intensity rise with the gradient, and the fit-and-convert call
        // must throw ArgumentException.
        var rising = Series(SteBppSine(), -KnownD, 6);
        Assert.Throws<ArgumentException>(() => ScientificEngine.CalculateDiffusion(ScientificEngine.Fit(rising), SteBppSine()));
    }
}
