/*
 * Checks two Core features against closed-form physics. xUnit builds a new instance for each test,
 * so the constructor writes a fresh temporary diffusion catalogue as JSON and Dispose deletes it.
 * Each catalogue test loads its own copy through SmallMoleculeDiffusionCatalog.Load. One compares
 * the prediction for ethanol in water at the tabulated 298.15 K with a hand-computed
 * Stokes-Einstein value, and the other checks that leaving that temperature demands a viscosity.
 * The gradient tests check a rectangular lobe pair against the Stejskal–Tanner b value, run the
 * rPROP pilot through the same integrator, and refuse a segment past the echo time.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.IO;

public sealed class MoleculeAndGradientTests : IDisposable
{
    /// <summary>
    /// A GUID in the file name keeps parallel test instances from sharing the same catalogue file.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), "core-io-catalog-" + Guid.NewGuid().ToString("N") + ".json");

    public MoleculeAndGradientTests()
    {
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            kappa = 1.0,
            molecules = new object[]
            {
                new { name = "ethanol", aliases = new[] { "EtOH" }, smiles = "CCO", source = "test", canonicalSmiles = "CCO", hullVolumeA3 = 60.0, perrinFactor = 0.98, donorCount = 1 },
                new { name = "toluene", aliases = Array.Empty<string>(), smiles = "Cc1ccccc1", source = "test", canonicalSmiles = "Cc1ccccc1", hullVolumeA3 = 110.0, perrinFactor = 0.95, donorCount = 0 }
            },
            solvents = new object[]
            {
                new { id = "water", volumeA3 = 30.0, slipLengthA = 0.5, donorVolumeA3 = 10.0, parameterKind = "fitted", referenceTemperatureK = 298.15, viscosityMpaS = 0.89, source = "test" }
            }
        }));
    }

    public void Dispose() => File.Delete(path);

    [Fact]
    public void Catalogue_predicts_a_smaller_D_for_the_larger_molecule()
    {
        var catalog = SmallMoleculeDiffusionCatalog.Load(path);
        var water = Assert.Single(catalog.Solvents);

        // Ethanol is reached through its SMILES with FindUniqueStructure and toluene by position,
        // so both lookups feed Predict.
        var ethanol = catalog.Predict(catalog.FindUniqueStructure("CCO")!, water, 298.15);
        var toluene = catalog.Predict(catalog.Molecules[1], water, 298.15);

        // Stokes-Einstein with microfriction and slip: D = k T f P s / (6 π η r) for the donor-swollen volume.
        double hydro = 60 + 10, radius = Math.Cbrt(3 * hydro / (4 * Math.PI)), ratio = Math.Cbrt(30 / hydro);
        // Ethanol has one donor, so its hydrodynamic volume is 60 + 10 = 70 Å³. That gives r ≈
        // 2.56 Å, a solvent ratio cbrt(30/70) ≈ 0.754, a microfriction term 1.5·0.754 + 1/1.754 ≈
        // 1.70 and χ = 0.5/r ≈ 0.196. Viscosity goes from mPa·s to Pa·s and r from Å to m.
        double chi = 0.5 / radius, expected = 1.380649e-23 * 298.15 * (1.5 * ratio + 1 / (1 + ratio)) * 0.98 * ((1 + 3 * chi) / (1 + 2 * chi))
            / (6 * Math.PI * 0.89e-3 * radius * 1e-10);
        Assert.Equal(expected, ethanol.DM2S, expected * 1e-12);
        Assert.Equal("tabulated", ethanol.ViscositySource);
        // Toluene has no donor but a 110 Å³ hull, so its larger radius must give the smaller D.
        Assert.True(toluene.DM2S < ethanol.DM2S);
        // Only the length of the hash is checked: a SHA-256 digest written in hex has 64
        // characters.
        Assert.Equal(64, catalog.CatalogSha256.Length);
    }

    [Fact]
    public void Prediction_away_from_a_tabulated_temperature_asks_for_the_viscosity()
    {
        var catalog = SmallMoleculeDiffusionCatalog.Load(path);

        // The only water entry is tabulated at 298.15 K, so at 310 K with no viscosity supplied
        // the prediction stops with the code viscosity_required.
        var error = Assert.Throws<StructureDiffusionException>(() => catalog.Predict(catalog.Molecules[0], catalog.Solvents[0], 310));
        Assert.Equal("viscosity_required", error.Code);
    }

    [Fact]
    public void Gradient_waveform_integrates_to_the_stejskal_tanner_b_value()
    {
        const double g = 0.3, delta = 0.002, bigDelta = 0.05, gamma = 267522187.44;
        var waveform = new GradientWaveform
        {
            Id = "pgse-rectangular", EchoTimeSeconds = 0.06, GammaRadiansPerSecondTesla = gamma,
            Segments = [new(0.001, 0.001 + delta, g, g), new(0.001 + bigDelta, 0.001 + bigDelta + delta, g, g)],
            RfEvents = [new(0.03, "refocus")]
        };

        var summary = GradientDesign.Integrate(waveform, default);

        // Worked: γ·g·δ ≈ 1.605e5 and Δ − δ/3 ≈ 0.04933 s, so b ≈ 2.576e10 · 0.04933 ≈ 1.27e9
        // s/m².
        double expected = Math.Pow(gamma * g * delta, 2) * (bigDelta - delta / 3);
        Assert.Equal(expected, summary.BSi, expected * 1e-9);
        // The refocusing event at 30 ms falls between the two lobes, so the second lobe counts
        // with opposite sign. The effective area cancels to zero, while the physical area adds
        // both lobes to 2·g·δ.
        Assert.True(summary.EchoBalanced);
        Assert.True(summary.HasGradientSteps);
        Assert.Equal(0, summary.EffectiveAreaTeslaSecondPerMeter, 1e-15);
        Assert.Equal(2 * g * delta, summary.PhysicalAreaTeslaSecondPerMeter, 1e-15);
    }

    [Fact]
    public void Rprop_pilot_runs_on_integrated_waveforms_and_revalidates()
    {
        var result = RpropPilot.Simulate(RpropPilot.Example());

        RpropPilot.Validate(result);
        // The rPROP waveform built from the example at its own Gmax must also pass the
        // integrator's echo-balance check.
        var rprop = RpropPilot.BuildWaveform(RpropPilot.Example(), "rPROP", RpropPilot.Example().GmaxTeslaPerMeter);
        Assert.True(GradientDesign.Integrate(rprop, default).EchoBalanced);
    }

    /// <summary>
    /// The single segment ends at 20 ms, past the 10 ms echo time, and Integrate answers with
    /// ArgumentException.
    /// </summary>
    [Fact]
    public void Waveform_outside_its_echo_time_is_refused() =>
        Assert.Throws<ArgumentException>(() => GradientDesign.Integrate(new GradientWaveform
        {
            Id = "late", EchoTimeSeconds = 0.01, Segments = [new(0.009, 0.02, 0.1, 0.1)]
        }, default));
}
