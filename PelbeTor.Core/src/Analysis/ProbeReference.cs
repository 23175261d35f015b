using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// Literature probe calibration constants for the SMSQ-BPP model. Profiles
/// carry the operative <see cref="ProbeExperiment"/>, while this type preserves
/// the literature basis and names the BPP offset explicitly.
/// </summary>
public sealed record ProbeReference
{
    /// <summary>Literature/default diffusion coefficient in units of 1e-9 m^2/s.</summary>
    [JsonPropertyName("diffusion1e9")]
    public double Diffusion1e9 { get; init; }

    /// <summary>Literature/default slope magnitude.</summary>
    [JsonPropertyName("slopeMagnitude")]
    public double SlopeMagnitude { get; init; }

    /// <summary>Literature/default effective delta in milliseconds.</summary>
    [JsonPropertyName("deltaEffectiveMs")]
    public double DeltaEffectiveMs { get; init; }

    /// <summary>Literature/default big delta in milliseconds.</summary>
    [JsonPropertyName("bigDeltaMs")]
    public double BigDeltaMs { get; init; }

    /// <summary>BPP gap offset in milliseconds.</summary>
    [JsonPropertyName("bppGapMs")]
    public double BppGapMs { get; init; } = 1.0;

    /// <summary>Model-family metadata for this literature calibration source.</summary>
    [JsonPropertyName("model")]
    public string Model { get; init; } = "smsq-bpp-literal";
}
