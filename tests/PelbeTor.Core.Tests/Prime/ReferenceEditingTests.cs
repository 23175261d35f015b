/*
 * Checks that the solvent detected in the demo study, chloroform, supplies the viscosity for the
 * calibration. A catalogue reference then gets its expected D from Calibration.ExpectedDiffusion
 * and scales the calibration by expected over measured D. Editing a reviewed reference clears its
 * review, and an unknown catalogue id throws KeyNotFoundException.
 */
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core.Tests.Prime;

public class ReferenceEditingTests
{
    [Fact]
    public void CatalogueReferenceGetsStokesEinsteinDAndScalesTheCalibration()
    {
        var study = PrimeImport.Demo();
        var detected = SolventViscosity.Detect(study);
        Assert.Equal("Chloroform", detected.CurveId);
        // Accepting the estimate at 298.15 K sets the acquisition viscosity to the chloroform
        // curve's value at that temperature.
        var settings = SolventViscosity.AcceptReferenceEstimate(study, new CalibrationSettings { UseInternalReferences = true }, 298.15, true);
        Assert.Equal(SolventViscosity.Get("Chloroform").At(298.15), settings.ViscosityAtAcquisitionPas, 1e-15);

        var draft = ReferenceEditing.FromCatalogue(study, "ttms-lab", 0.08, 0.02);
        draft.Reviewed = true;
        var reviewed = ReferenceEditing.Review(study, draft, settings);
        Assert.True(reviewed.Reviewed);
        // The expected D is ExpectedDiffusion with 3.65, the study temperature and the accepted
        // viscosity.
        Assert.Equal(Calibration.ExpectedDiffusion(3.65, study.TemperatureK, settings.ViscosityAtAcquisitionPas), reviewed.ExpectedDAtAcquisition, 1e-12);

        settings.References.Add(reviewed);
        var result = Calibration.Apply(study, settings);
        var measured = Signals.Fit(study, 0.08, 0.02, new CalibrationSettings()).MeasuredD;
        // The reference factor is the reviewed expected D divided by the D the uncalibrated fit
        // measures at 0.08 ppm.
        Assert.Equal(reviewed.ExpectedDAtAcquisition / measured, result.ReferenceFactor, 1e-9);

        // An edit after confirmation clears it; an unknown catalogue id is refused.
        reviewed.Name = "renamed";
        Assert.False(ReferenceEditing.Review(study, reviewed, settings).Reviewed);
        Assert.Throws<KeyNotFoundException>(() => ReferenceEditing.FromCatalogue(study, "no-such-standard", 0.08, 0.02));
    }
}
