/*
 * Holds an accepted snapshot of an automatic report calibration and checks it against a
 * DosyMapResult before the map is trusted. Validate works in stages: the provenance fields and
 * null checks come first, then the diagnostic array shapes, then the applied factors compared with
 * the map and both calibration dictionaries, then the map's marker entries, the optional native
 * refit factor and finally a hash of the reference diagnostics. Each stage throws
 * InvalidDataException on the first mismatch, so a snapshot that passes matches the map on every
 * checked value.
 */
using System.Linq;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record AutomaticZentetixReportCalibrationAudit
{
    /// <summary>
    /// Validate rejects any other value, and the map's protocol marker must equal whatever value
    /// this holds.
    /// </summary>
    public string Schema { get; init; } =
        "resinatonce.automatic-report-calibration.accepted-snapshot.v1";
    public Guid RunId { get; init; }
    public string SourceFingerprint { get; init; } = "";
    public string SourceContext { get; init; } = "";
    public string OriginalContentHash { get; init; } = "";
    public string Policy { get; init; } =
        "Accepted calculated-ramp calibration snapshot applied once to the full display axis; measured kernel and inverse weights unchanged.";
    public bool NativeDiagnosticApplied { get; init; }
    public string NativeDiagnosticStatus { get; init; } = "not-recomputed";
    public Dictionary<string, string> AcceptedCalibration { get; init; } = [];
    public Dictionary<string, string>[] AcceptedReferenceDiagnostics { get; init; } = [];
    public Dictionary<string, string>[] AcceptedTemperatureDiagnostics { get; init; } = [];
    public string RecordedTemperatureBasis { get; init; } = "observed-acquisition";
    public Dictionary<string, string> NativeDiagnosticCalibration { get; init; } = [];
    public Dictionary<string, string>[] NativeDiagnosticReferences { get; init; } = [];
    public double? NativeDiagnosticReferenceFactor { get; init; }
    public double AppliedReferenceFactor { get; init; }
    public double AppliedTemperatureFactor { get; init; }
    public double AppliedOutputTemperatureK { get; init; }

    public void Validate(DosyMapResult map)
    {
        if (Schema != "resinatonce.automatic-report-calibration.accepted-snapshot.v1" ||
            RunId == Guid.Empty || NativeDiagnosticApplied ||
            NativeDiagnosticStatus is not ("not-recomputed" or "comparison-only-not-applied") ||
            RecordedTemperatureBasis is not ("observed-acquisition" or "manual-setpoint") ||
            (NativeDiagnosticStatus == "not-recomputed") !=
                NativeDiagnosticReferenceFactor is null || !IsHexDigest(SourceFingerprint) ||
            !IsHexDigest(SourceContext) || !IsHexDigest(OriginalContentHash) ||
            SourceContext != DosyAssignmentEvidence.Context(map) ||
            map.AssignmentEvidenceBinding?.OriginalContentHash != OriginalContentHash ||
            AcceptedCalibration is null || AcceptedReferenceDiagnostics is null ||
            AcceptedTemperatureDiagnostics is null || NativeDiagnosticCalibration is null ||
            NativeDiagnosticReferences is null)
        {
            throw new InvalidDataException(
                "Invalid automatic ZenteTix calibration provenance.");
        }
        // One temperature diagnostic is needed per b-value, so a map with 16 entries in BValuesSi
        // needs exactly 16 non-null dictionaries.
        if (AcceptedReferenceDiagnostics.Any(r => r is null) ||
            NativeDiagnosticReferences.Any(r => r is null) ||
            AcceptedTemperatureDiagnostics.Length != map.BValuesSi.Length ||
            AcceptedTemperatureDiagnostics.Any(r => r is null))
        {
            throw new InvalidDataException(
                "Incomplete automatic ZenteTix calibration diagnostics.");
        }
        AutomaticZentetixReportCalibration.Same(AppliedReferenceFactor,
            map.ReferenceFactor, "report reference factor");
        AutomaticZentetixReportCalibration.Same(AppliedTemperatureFactor,
            map.TemperatureFactor, "report temperature factor");
        AutomaticZentetixReportCalibration.Same(AppliedOutputTemperatureK,
            map.OutputTemperatureK, "report output temperature");
        // Each derived value is checked twice, against the accepted snapshot and against the map's
        // own Calibration. The total is recomputed here, so 1.02 × 0.98 must give 0.9996 in both
        // dictionaries.
        foreach (var (key, value) in
            new (string Key, double Value)[]
            {
                ("InternalStandardFactor", map.ReferenceFactor),
                ("TemperatureFactor", map.TemperatureFactor),
                ("OutputTemperatureK", map.OutputTemperatureK),
                ("TotalCorrectionFactor", map.ReferenceFactor *
                    map.TemperatureFactor),
            })
        {
            AutomaticZentetixReportCalibration.Same(
                AutomaticZentetixReportCalibration.Positive(AcceptedCalibration, key),
                value, key);
            AutomaticZentetixReportCalibration.Same(
                AutomaticZentetixReportCalibration.Positive(map.Calibration, key),
                value, "map " + key);
        }
        // The map has no property for BaseDiffusionCoefficient, so the two dictionaries are
        // compared directly with each other.
        AutomaticZentetixReportCalibration.Same(
            AutomaticZentetixReportCalibration.Positive(AcceptedCalibration,
                "BaseDiffusionCoefficient"),
            AutomaticZentetixReportCalibration.Positive(map.Calibration,
                "BaseDiffusionCoefficient"),
            "report measured gradient calibration");
        // The native diagnostic calibration must repeat four accepted values.
        // InternalStandardFactor is left out here and is checked only when a native reference
        // factor is present.
        foreach (var key in new[]
        {
            "BaseDiffusionCoefficient", "TemperatureFactor",
            "OutputTemperatureK", "AcquisitionTemperatureK",
        })
        {
            AutomaticZentetixReportCalibration.Same(
                AutomaticZentetixReportCalibration.Positive(AcceptedCalibration, key),
                AutomaticZentetixReportCalibration.Positive(NativeDiagnosticCalibration, key),
                "verified current " + key);
        }
        // GetValueOrDefault yields null for a missing key, and null never equals Schema, so a map
        // without the markers fails this check.
        if (map.Calibration.GetValueOrDefault(
                "AutomaticReportCalibrationProtocol") != Schema ||
            map.Calibration.GetValueOrDefault(
                "AutomaticReportCalibrationSourceFingerprint") != SourceFingerprint)
        {
            throw new InvalidDataException(
                "Automatic ZenteTix calibration markers differ from their snapshot.");
        }
        if (NativeDiagnosticReferenceFactor is double factor)
        {
            AutomaticZentetixReportCalibration.Same(factor,
                AutomaticZentetixReportCalibration.Positive(NativeDiagnosticCalibration,
                    "InternalStandardFactor"), "diagnostic refit factor");
        }
        // The whole reference diagnostic arrays are compared through ZentetixReportFigures.Hash
        // instead of entry by entry.
        if (ZentetixReportFigures.Hash(AcceptedReferenceDiagnostics) !=
            ZentetixReportFigures.Hash(map.ReferenceDiagnostics))
        {
            throw new InvalidDataException(
                "Automatic ZenteTix reference diagnostics differ from their accepted snapshot.");
        }
    }
    /// <summary>
    /// A string passes only if it has exactly 64 characters and every one is a hex digit in either
    /// case. Null fails the length pattern before All runs.
    /// </summary>
    internal static bool IsHexDigest(string? value) =>
        value is { Length:64 } && value.All(Uri.IsHexDigit);
}
