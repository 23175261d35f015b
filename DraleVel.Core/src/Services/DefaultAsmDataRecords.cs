using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// The built-in DISCH data records, loaded from an embedded INI catalog.
/// Mirrors DefaultAnomiexDataRecords.
/// </summary>
public static class DefaultAsmDataRecords
{
    private const string CatalogAsset = "asmdatarecords_disch.ini";

    /// <summary>
    /// Reads and parses the embedded catalog anew on every call.
    /// </summary>
    public static List<AsmDataRecord> CreateDefaults()
        => DischDataRecordCatalog.Parse(EmbeddedAssets.ReadAllText(CatalogAsset));
}
