/*
 * Holds one reference-probe diffusion measurement as an immutable record that is written to and
 * read from JSON. Several properties are stored under JSON keys that differ from their C# names.
 * The fit statistics live in a nested ProbeReferenceFit, and the outer record re-exposes them
 * through read-only shortcuts that are not serialized. Properties marked JsonIgnore are not
 * persisted, so a deserialized record carries their initializer defaults rather than the values it
 * was created with.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

public sealed record ProbeReferenceMeasurement
{
    /// <summary>
    /// Written under the key version, and it stays 1 when a JSON document omits that key.
    /// </summary>
    [JsonPropertyName("version")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("createdAtUtc")]
    public DateTimeOffset AcquiredAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("rampId")]
    public string AcquisitionKey { get; init; } = "";

    [JsonIgnore]
    public string ReferenceTraceId { get; init; } = "";

    [JsonPropertyName("referenceIdentity")]
    public string ReferenceName { get; init; } = "";

    public double? ReferencePpm { get; init; }
    public string Solvent { get; init; } = "";
    public string Nucleus { get; init; } = "";
    public double TemperatureKelvin { get; init; }

    [JsonPropertyName("diffusion1e9")]
    public double ReferenceDiffusion1e9 { get; init; }

    [JsonPropertyName("referenceEvidence")]
    public string ReferenceDiffusionEvidence { get; init; } = "";

    [JsonIgnore]
    public string GradientAxis { get; init; } = "percent-squared";

    [JsonIgnore]
    public string Model { get; init; } = "absolute-timing";

    [JsonIgnore]
    public string PulseProgram { get; init; } = "";

    [JsonIgnore]
    public string WaveformName { get; init; } = "";

    public string Method { get; init; } = "reference-attenuation-fit";
    public string SourceKind { get; init; } = "experimental";
    /// <summary>
    /// SourceMetadata here and Points below start empty rather than null, and this still holds
    /// after reading JSON that omits them.
    /// </summary>
    public Dictionary<string, string> SourceMetadata { get; init; } = [];
    public double NormalizationIntensity { get; init; }
    public string Sequence { get; init; } = "";
    public string Shape { get; init; } = "";
    public string SmsqTimingModel { get; init; } = "";

    [JsonPropertyName("deltaMilliseconds")]
    public double DeltaLobeMs { get; init; }

    [JsonPropertyName("bigDeltaMilliseconds")]
    public double BigDeltaMs { get; init; }

    [JsonPropertyName("bppGapMilliseconds")]
    public double BppGapMs { get; init; }

    public double Gamma { get; init; }
    public ProbeReferenceFit Fit { get; init; } = new();

    /// <summary>
    /// These shortcuts are left out of JSON so the fit values are stored only once, inside Fit.
    /// Without a Fit value, every shortcut reads zero.
    /// </summary>
    [JsonIgnore]
    public double Slope => Fit.Slope;

    [JsonIgnore]
    public double Intercept => Fit.Intercept;

    [JsonIgnore]
    public double RSquared => Fit.RSquared;

    [JsonIgnore]
    public double SlopeStandardError => Fit.StandardError;

    [JsonIgnore]
    public int IncludedCount => Fit.Count;

    public double GradientTeslaPerMeter { get; init; }
    public string InputSha256 { get; init; } = "";
    public ProbeReferencePoint[] Points { get; init; } = [];

    /// <summary>
    /// Left out of the JSON only while null, and written whenever a value is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProbeSeriesEvidence? SeriesEvidence { get; init; }
}

/// <summary>
/// Fit summary stored as the nested Fit object; the outer record's Slope, Intercept, RSquared,
/// SlopeStandardError and IncludedCount all read from it.
/// </summary>
public sealed record ProbeReferenceFit
{
    public double Slope { get; init; }
    public double Intercept { get; init; }
    public double RSquared { get; init; }
    public int Count { get; init; }
    public double StandardError { get; init; }
}
