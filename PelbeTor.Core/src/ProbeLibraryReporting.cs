using System.Collections.Generic;

namespace PelbeTor.Core;

/// <summary>
/// Stamps the exact probe provenance used by a report into its key/value
/// outputs, so a physical run always names the exact agreed truth that
/// produced it.
/// </summary>
public static class ProbeLibraryReporting
{
    /// <summary>
    /// Adds probe-library provenance to <paramref name="values"/> when the
    /// profile is library-derived, and returns the same dictionary.
    /// When no probe library is attached the values are returned unchanged.
    /// </summary>
    public static Dictionary<string, string> Stamp(
        Dictionary<string, string> values, CalibrationProfile? calibration)
    {
        if (calibration?.ProbeLibrary is not { } source)
        {
            return values;
        }
        // Validation runs only once a library is attached, so unattached profiles are never
        // checked here; any exception it throws leaves the dictionary unmodified.
        calibration.Validate();
        values["ProbeLibraryProfileSha256"] = source.ProfileSha256;
        values["ProbeLibrarySourceProfileId"] = source.SourceProfileId;
        values["ProbeLibraryOrigin"] = source.Origin;
        values["ProbeLibraryCloudRevision"] = source.CloudRevision?.ToString() ?? "";
        // The display name wins over the id; "local" appears only when both are null.
        values["ProbeLibraryOwner"] = source.OwnerName ?? source.OwnerId ?? "local";
        values["ProbeLibraryAccess"] = source.Access ?? "local";
        // Round-trip "O" format keeps full precision and the offset, so stamped times compare
        // exactly.
        values["ProbeLibrarySynchronizedUtc"] = source.SynchronizedUtc?.ToString("O") ?? "";
        // This key is omitted rather than blanked, so an entry stamped earlier in the same
        // dictionary survives.
        if (source.ReferenceMeasurementSha256 is not null)
        {
            values["ProbeLibraryReferenceMeasurementSha256"] = source.ReferenceMeasurementSha256;
        }
        values["ProbeLibraryProvenance"] = source.Describe();
        return values;
    }
}
