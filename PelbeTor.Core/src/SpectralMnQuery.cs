/*
 * Describes one sample's spectral query: a ppm axis with a signed spectrum, metadata, temperature,
 * concentration, hashes and source evidence. Snapshot makes its copy only after ValidateQuery
 * returns.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record SpectralMnQuery
{
    public string Schema { get; init; } = "pelbetor.spectral-mn.query.v1";
    public string SampleId { get; init; } = "";
    public string PopulationId { get; init; } = "";
    public SpectralMnMetadata Metadata { get; init; } = new();
    public double TemperatureK { get; init; }
    public double Concentration { get; init; }
    public string ConcentrationUnit { get; init; } = "mg/mg";
    public double[] Ppm { get; init; } = [];
    public double[] SignedSpectrum { get; init; } = [];
    public string SpectrumHash { get; init; } = "";
    public string SourceEvidence { get; init; } = "";
    public bool SyntheticQaOnly { get; init; }

    /// <summary>
    /// Leaving the derived hash out of the JSON means the round-trip copy recomputes it from its
    /// own fields.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => SpectralMn.ValidateQuery(this);

    public SpectralMnQuery Snapshot()
    {
        Validate();
        return JsonSerializer.Deserialize<SpectralMnQuery>(JsonSerializer.Serialize(this))!;
    }
}
