/*
 * Defines the JSON shapes for probe profiles. One record holds a profile as applied, with its
 * hash, mode, gradient value, time applied and optional sample settings. Another holds the result
 * of matching profiles, and a versioned document holds the list of profiles. The records use
 * init-only properties, so values are fixed once built, while the document uses settable ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

public sealed record AppliedProbeProfile
{
    [JsonPropertyName("profile")]
    public ProbeProfile Profile { get; init; } = new();

    [JsonPropertyName("profileSha256")]
    public string ProfileSha256 { get; init; } = "";

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "reference";

    [JsonPropertyName("appliedGmaxTeslaPerMeter")]
    public double AppliedGmaxTeslaPerMeter { get; init; }

    [JsonPropertyName("gradientSource")]
    public string GradientSource { get; init; } = "derived-reference";

    [JsonPropertyName("gradientEvidence")]
    public string GradientEvidence { get; init; } = "";

    /// <summary>
    /// Defaults to DateTimeOffset's minimum value unless set.
    /// </summary>
    [JsonPropertyName("appliedAtUtc")]
    public DateTimeOffset AppliedAtUtc { get; init; }

    [JsonPropertyName("sampleSettings")]
    public AppliedProbeSampleSettings? SampleSettings { get; init; }
}

public sealed record AppliedProbeSampleSettings
{
    [JsonPropertyName("gamma")]
    public double Gamma { get; init; }

    [JsonPropertyName("sequence")]
    [JsonConverter(typeof(JsonStringEnumConverter<PulseSequence>))]
    public PulseSequence Sequence { get; init; }

    [JsonPropertyName("shape")]
    [JsonConverter(typeof(JsonStringEnumConverter<GradientShape>))]
    public GradientShape Shape { get; init; }

    [JsonPropertyName("smsqTimingModel")]
    public string SmsqTimingModel { get; init; } = "";

    [JsonPropertyName("bppGapMilliseconds")]
    public double BppGapMilliseconds { get; init; }
}

/// <summary>
/// Unlike the other types, this has no JSON name attributes, so default options serialize its
/// properties under their C# names.
/// </summary>
public sealed record ProbeProfileMatch
{
    public string Status { get; init; } = "unmatched";
    public ProbeProfile? Selected { get; init; }
    public IReadOnlyList<ProbeProfile> Candidates { get; init; } = [];
    public IReadOnlyList<string> Evidence { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public bool CanApplyAutomatically { get; init; }
}

public sealed class ProbeProfileRegistryDocument
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("profiles")]
    public List<ProbeProfile> Profiles { get; set; } = new();
}
