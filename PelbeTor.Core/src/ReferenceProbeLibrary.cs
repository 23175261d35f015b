/*
 * Provides built-in probe calibration recipes and a validated log of edits to the local probe
 * library. The catalogue builds four profiles that share reference diffusion, temperature, timings
 * and experimental factors, and differ in small delta, slope and reference factors; TBO is marked
 * comparison-only. ProbeLibraryRevision records one applied edit together with the previous
 * calibration, and ValidateAll checks a whole set of these records.
 */
using DiffusionInversion;

namespace PelbeTor.Core;

/// <summary>Known probe recipes supplied by the user. Standard references only.</summary>
public static class ProbeCalibrationCatalogue
{
    /// <summary>
    /// Builds a new array on every call.
    /// </summary>
    public static IReadOnlyList<CalibrationProfile> Create() => new[]
    {
        Recipe("TBI", 1.75, 1.8875, 0.4052847345693511d, 0.25, 0),
        Recipe("TBO", 1.2, 1.58627, 0.81d, 0.32525, .5),
        Recipe("TBI_LF", 3.5, 7.786, 0.4052847345693511d, 0.3125, .5),
        Recipe("BBFO", 2, 2.5758, 0.4052847345693511d, 0.25, 0)
    };

    /// <summary>
    /// The Id is the lower-cased probe name after a fixed prefix. TBI_LF uses TBI as its header
    /// token. Every recipe has Reviewed set to false.
    /// </summary>
    private static CalibrationProfile Recipe(string probe, double delta, double slope,
        double a, double c, double h) => new()
    {
        Id = "resinatonce.recipe." + probe.ToLowerInvariant(),
        Name = probe == "TBO" ? "TBO · Dref 1.902 · comparison" : probe + " · supplied standard",
        ProbeName = probe, ProbeHeaderToken = probe == "TBI_LF" ? "TBI" : probe,
        PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100",
        ReferenceDiffusion = 1.902, ReferenceSlope = slope, ReferenceTemperatureK = 298.15,
        ReferenceBigDeltaMs = 50, ReferenceSmallDeltaMs = delta, ReferenceRecoveryMs = 1,
        ReferenceShapeSquared = a, ReferenceDeltaFactor = c, ReferenceRecoveryFactor = h,
        ExperimentalShapeSquared = 0.81, ExperimentalDeltaFactor = .32525, ExperimentalRecoveryFactor = .5,
        ExperimentalRecoveryFromAcquisition = false, ExperimentalRecoveryMs = 1, PulseMultiplier = 2,
        ComparisonOnly = probe == "TBO",
        Source = "User-supplied calibration, 2026-09-14. Standard waveform: " +
            (probe == "TBO" ? "SMSQ" : "sine") +
            "; experiment: bipolar STE / SMSQ. Verify PULPROG/GPNAM6 before applying. Dref=1.902 at 298.15 K; fixed recovery=1 ms." +
            (probe == "TBO" ? " LITERAL COMPARISON ONLY. Does not replace the shared temperature-adjusted TBO reference." : ""),
        Reviewed = false
    };
}

/// <summary>Durable application log for the audited local probe library. Original values remain in previous/Calibration.</summary>
public sealed record ProbeLibraryRevision
{
    public Guid RevisionId { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string State { get; init; } = "edited-not-recalculated";
    public string AcquisitionFingerprint { get; init; } = "";
    public string PreviousBuiltInProbe { get; init; } = "";
    public CalibrationProfile? PreviousCalibration { get; init; }
    public CalibrationProfile Calibration { get; init; } = new();
    public string Evidence { get; init; } = "";

    /// <summary>
    /// Null means there is nothing to check. Otherwise it throws InvalidDataException on a
    /// duplicate id or on any record with an empty id, a default time, a different state, a
    /// fingerprint that is not 64 hex digits, trimmed evidence under 20 characters, or a
    /// calibration without a probe library.
    /// </summary>
    public static void ValidateAll(IEnumerable<ProbeLibraryRevision>? revisions)
    {
        if (revisions is null) return;
        // Materialised once so the sequence is read a single time for both passes.
        var items = revisions.ToArray();
        if (items.Select(static x => x.RevisionId).Distinct().Count() != items.Length)
            throw new InvalidDataException("Duplicate probe-library revision.");
        foreach (var item in items)
        {
            if (item.RevisionId == Guid.Empty || item.CreatedUtc == default ||
                item.State != "edited-not-recalculated" || item.AcquisitionFingerprint is null ||
                !System.Text.RegularExpressions.Regex.IsMatch(item.AcquisitionFingerprint, "^[a-fA-F0-9]{64}$") ||
                item.Evidence is null || item.Evidence.Trim().Length < 20 || item.Calibration?.ProbeLibrary is null)
                throw new InvalidDataException("Invalid probe-library application revision.");
            item.Calibration.Validate();
            // A previous calibration is validated only when it has a probe library; a null one is
            // accepted.
            if (item.PreviousCalibration?.ProbeLibrary is not null) item.PreviousCalibration.Validate();
        }
    }
}
