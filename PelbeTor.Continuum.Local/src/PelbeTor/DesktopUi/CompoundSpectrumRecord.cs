/*
 * Holds the descriptive fields of one stored spectrum and reads a sample SMILES string out of its
 * optional JSON metadata when asked.
 */
using System.Text.Json;

namespace PelbeTor.DesktopUi;

public sealed record CompoundSpectrumRecord(
    long Id,
    string Kind,
    string NuclearSpecies,
    string Solvent,
    double? TemperatureK,
    double? FrequencyMHz,
    string Reference,
    string Experiment,
    string Source,
    string SourceId,
    string SourceUrl,
    string License,
    string SourceHash,
    int PointCount,
    string? MetadataJson) {
    public string? SampleSmiles {
        get {
            if (MetadataJson is null) return null;
            using var metadata = JsonDocument.Parse(MetadataJson);
            if (metadata.RootElement.ValueKind != JsonValueKind.Object) return null;
            // The metadata is parsed again on every read. "sampleSmiles" wins over "sourceSmiles".
            // A non-object root, a missing key or a non-string value gives null, and malformed
            // JSON makes Parse throw.
            foreach (var key in new[] { "sampleSmiles", "sourceSmiles" }) {
                if (metadata.RootElement.TryGetProperty(key, out var value) &&
                    value.ValueKind == JsonValueKind.String) {
                    return value.GetString();
                }
            }
            return null;
        }
    }
}
