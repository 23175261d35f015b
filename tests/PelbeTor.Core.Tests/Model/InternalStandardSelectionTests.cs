using PelbeTor.Core.Analysis;

namespace PelbeTor.Core.Tests.Model;

/// <summary>
/// The job of PelbeTor Legacy's «Patrón interno» button. WorkspaceViewModel.OpenInternalStandardSelector
/// is WPF code, so this runs the Core calls it makes: the catalogue's candidates for the ramp's peaks,
/// a chooser that takes the first, the standard's trace and fit, and the internal-standard correction.
/// </summary>
public class InternalStandardSelectionTests
{
    private static double Peak(double ppm, double centre, double d, double g)
        => 1000 * Math.Exp(-Math.Pow((ppm - centre) / .02, 2) - d * Math.Pow(g / 100, 2));

    [Fact]
    public void TheFirstSuggestedStandardCorrectsTheSampleDiffusion()
    {
        // The catalogue Legacy ships (Core's Resources/internal-standards.json, copied to Data/InternalStandards).
        var catalog = InternalStandardCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Data", "InternalStandards"));
        // A made-up ramp: the sample at 3.5 ppm and the standard's peak at 0 ppm, which decays 2.5
        // times as fast. The catalogue gives shifts only, so the chooser supplies the standard's
        // expected 2.0e-9 m²/s, as the dialog's calibrated D does.
        var ppm = Enumerable.Range(0, 451).Select(i => -.5 + i * .01).ToArray();
        var spectra = Enumerable.Range(1, 8).Select(step => new Spectrum
        {
            GradientPercent = step * 10,
            Ppm = ppm,
            Intensity = ppm.Select(p => Peak(p, 3.5, 1, step * 10) + Peak(p, 0, 2.5, step * 10)).ToArray()
        }).ToList();
        var settings = new AnalysisSettings();
        DiffusionResult Measure(double at) => ScientificEngine.CalculateDiffusion(
            ScientificEngine.Fit(ScientificEngine.ExtractTrace(spectra, new Resonance { Ppm = at })), settings);
        var sample = Measure(3.5);

        var chosen = InternalStandardSuggestion.Find(catalog, "1H", "CDCl3",
            [new(0, 3.5, "muestra", sample.Diffusion, AcquisitionId: "ramp"), new(-1, 0, "Detectado en espectro · revisar", AcquisitionId: "ramp")])[0];
        var correction = DiffusionCorrection.Calculate(new()
        {
            MeasuredDiffusion = sample.Diffusion,
            MeasurementTemperatureKelvin = 298.15,
            UseInternalStandard = true,
            MeasuredStandardDiffusion = Measure(chosen.Peak.Ppm).Diffusion,
            StandardExpectedDiffusion = 2.0e-9,
            StandardExpectedTemperatureKelvin = 298.15,
            StandardDefinitionId = chosen.Definition.Id,
            StandardIdentityConfirmed = true,
            MeasurementAcquisitionId = "ramp",
            StandardAcquisitionId = chosen.Peak.AcquisitionId,
            MeasurementNucleus = "1H",
            StandardNucleus = chosen.Definition.Nucleus,
            MeasurementSolvent = "CDCl3",
            StandardSolvent = "CDCl3"
        });

        Assert.Equal("tms", correction.StandardDefinitionId);
        Assert.Equal(.8e-9, correction.CorrectedDiffusion, 1e-15);
    }
}
