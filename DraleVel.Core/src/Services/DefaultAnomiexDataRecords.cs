using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// The built-in Anomiex data records, loaded from an embedded INI catalog.
/// </summary>
public static class DefaultAnomiexDataRecords
{
    private const string CatalogAsset = "asmdatarecords_anomiex.ini";

    /// <summary>
    /// Reads and parses the embedded catalog anew on every call.
    /// </summary>
    public static List<AnomiexDataRecord> CreateDefaults()
        => AnomiexDataRecordCatalog.Parse(EmbeddedAssets.ReadAllText(CatalogAsset));
}
