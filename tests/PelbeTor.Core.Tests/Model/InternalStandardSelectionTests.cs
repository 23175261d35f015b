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
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "internal-standards.json"), """
            {"schemaVersion": 1, "version": "test", "sources": [{"id": "lab"}],
             "definitions": [{"id": "tms", "name": "TMS", "identity": "tetrametilsilano", "solvents": ["CDCl3"], "shiftsPpm": [0],
               "searchRadiusPpm": 0.05, "referenceDiffusion": 2.0e-9, "referenceTemperatureKelvin": 298.15, "sourceIds": ["lab"]}]}
            """);
        var catalog = InternalStandardCatalog.Load(folder);
        // A made-up ramp: the sample at 3.5 ppm and the standard's peak at 0 ppm, which decays 2.5
        // times as fast; the catalogue expects the standard at 2.0e-9 m²/s.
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
            StandardExpectedDiffusion = chosen.Definition.ReferenceDiffusion,
            StandardExpectedTemperatureKelvin = chosen.Definition.ReferenceTemperatureKelvin,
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
