namespace PelbeTor.Core
{
    /// <summary>One solvent viscosity curve of the catalogue, valid between MinimumK and MaximumK.</summary>
    public sealed record ViscosityCurve(string Id, string Name, double MinimumK, double MaximumK, string Source)
    {
        /// <summary>Viscosity of the pure solvent in Pa·s at <paramref name="temperatureK"/>; refused outside the curve.</summary>
        public double At(double temperatureK)
        {
            var estimate = PelbeTor.Core.Analysis.SolventViscosity.Estimate(Id, temperatureK);
            return estimate.MilliPascalSeconds is double mPas ? mPas / 1000
                : throw new InvalidOperationException($"La curva {Name} no da viscosidad a {temperatureK:G6} K: {estimate.Evidence}");
        }

        public override string ToString() => Name;
    }

    /// <summary>The solvent read from a study and the catalogue curve it maps to (null when none is verified).</summary>
    public sealed record SolventViscosityDetection(string Solvent, string? CurveId, bool Deuterated, string Evidence);
}

namespace PelbeTor.Core.Analysis
{
    using PelbeTor.Core;

    /// <summary>Prime's use of the solvent viscosity catalogue: curves by id, the curve of a study's
    /// solvent, and the viscosities a calibration's temperature correction reads.</summary>
    public static partial class SolventViscosity
    {
        public static IReadOnlyList<ViscosityCurve> Curves => Catalog.Value.RootElement.GetProperty("curves").EnumerateArray()
            .Select(c => new ViscosityCurve(c.GetProperty("id").GetString()!, c.GetProperty("id").GetString()!, c.GetProperty("minimumKelvin").GetDouble(),
                c.GetProperty("maximumKelvin").GetDouble(), c.GetProperty("record").ToString())).ToArray();

        public static ViscosityCurve Get(string id) => Curves.SingleOrDefault(c => c.Id == id)
            ?? throw new KeyNotFoundException($"No hay curva de viscosidad '{id}' en el catálogo.");

        public static SolventViscosityDetection Detect(PrimeStudy study)
        {
            var solvent = study.Rows.Select(r => r.Solvent).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
            var estimate = Estimate(solvent, study.TemperatureK);
            // D2O has its own model rather than a catalogue curve.
            var id = estimate.ModelId is { } model && Curves.Any(c => c.Id == model) ? model : null;
            return new SolventViscosityDetection(solvent, id, estimate.DeuteratedAnalogue, estimate.Evidence);
        }

        /// <summary>The calibration with its viscosities read from the chosen curve (at the fixed
        /// reference temperature when one is set); settings without a curve are returned unchanged.</summary>
        public static CalibrationSettings Resolve(PrimeStudy study, CalibrationSettings settings)
        {
            var resolved = PrimeJson.Clone(settings);
            if (resolved.ViscosityModel is not { } id) return resolved;
            if (resolved.ViscosityReviewFingerprint is { } reviewed && reviewed != study.Fingerprint)
                throw new InvalidOperationException("La revisión de viscosidad pertenece a otro estudio; revísela de nuevo.");
            var curve = Get(id);
            double acquisitionK = resolved.ViscosityReferenceTemperatureK ?? study.TemperatureK;
            double targetK = resolved.ViscosityReferenceTemperatureK ?? resolved.TargetTemperatureK;
            resolved.ViscosityAtAcquisitionPas = curve.At(acquisitionK);
            resolved.ViscosityAtTargetPas = curve.At(targetK);
            resolved.ViscosityEvidence = $"{curve.Name}: η({acquisitionK:G6} K) = {resolved.ViscosityAtAcquisitionPas * 1000:G5} mPa·s, η({targetK:G6} K) = {resolved.ViscosityAtTargetPas * 1000:G5} mPa·s" +
                (resolved.ViscosityReferenceTemperatureK is null ? "" : " (fija a Tref, aproximación)") + ". " + Estimate(id, acquisitionK).Evidence +
                (string.IsNullOrWhiteSpace(resolved.ViscosityReviewNote) ? "" : " Nota: " + resolved.ViscosityReviewNote);
            return resolved;
        }

        /// <summary>Accepts the detected curve of the study at a fixed reference temperature as the reviewed viscosity.</summary>
        public static CalibrationSettings AcceptReferenceEstimate(PrimeStudy study, CalibrationSettings settings, double referenceK, bool reviewed)
        {
            var detected = Detect(study);
            if (detected.CurveId is null) throw new InvalidOperationException("No hay curva verificada para el disolvente de este estudio.");
            var accepted = PrimeJson.Clone(settings);
            accepted.ViscosityModel = detected.CurveId; accepted.ViscosityReferenceTemperatureK = referenceK;
            accepted.ViscosityReviewed = reviewed; accepted.ViscosityReviewFingerprint = study.Fingerprint;
            return Resolve(study, accepted);
        }
    }
}
