namespace PelbeTor.Core;

/// <summary>The probe-library profile applied to a study, with the review that applied it.</summary>
public sealed record PrimeProbeLibraryCalibration(CalibrationProfile Profile, string Evidence, DateTimeOffset AppliedUtc);

/// <summary>
/// Derived revision of a study whose b values come from a reviewed probe-library calibration
/// profile: for each original experiment b = (G%/100)² / coefficient · 10⁹ s/m², with the
/// profile's coefficient for that acquisition (as Core's native analysis encodes it). The study
/// itself and its originals are not changed.
/// </summary>
public static class ProbeLibraryCalibration
{
    public static PrimeStudy Apply(PrimeStudy study, CalibrationProfile profile, string evidence, CancellationToken ct)
    {
        if (profile.ProbeLibrary is null) throw new InvalidOperationException("El perfil no procede de la biblioteca de sondas revisada.");
        if (evidence is null || evidence.Trim().Length < 20) throw new InvalidOperationException("Registre la revisión del perfil (al menos 20 caracteres).");
        if (study.Synthetic || string.IsNullOrWhiteSpace(study.Root)) throw new InvalidOperationException("La calibración de biblioteca se aplica sobre los originales Bruker.");
        profile.Validate();
        var info = new BrukerSpectrumService().Discover(study.Root, study.SourceProcessNumber, [profile]).ToDictionary(e => e.Number);
        var b = study.Rows.Select(row =>
        {
            ct.ThrowIfCancellationRequested();
            var acquisition = info.TryGetValue(row.Experiment, out var found) ? found : throw new InvalidDataException($"El experimento {row.Experiment} no está en los originales.");
            double g = (acquisition.GradientPercent ?? row.GradientPercent) / 100;
            return g * g / profile.Coefficient(acquisition) * 1e9;
        }).ToArray();
        var derived = PrimeJson.Clone(study)!;
        derived.Id = Guid.NewGuid();
        derived.BSi = b;
        derived.EncodingEvidence = $"Biblioteca de sondas · {profile.ProbeName} ({profile.Id}): {evidence.Trim()}";
        derived.ProbeLibraryCalibration = new PrimeProbeLibraryCalibration(AnalysisRunner.Clone(profile), evidence.Trim(), DateTimeOffset.UtcNow);
        return derived.Seal();
    }
}
