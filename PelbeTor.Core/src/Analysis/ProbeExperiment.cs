using System.Text.Json.Serialization;

namespace PelbeTor.Core.Analysis;

/// <summary>
/// Self-contained profile calibration used by the SMSQ-BPP transform:
/// the model family, the delta convention and the BPP gap offset.
/// </summary>
public sealed record ProbeExperiment
{
    /// <summary>
    /// Default matches the ProbeReference model name, so a fresh profile starts on the same model
    /// family as the literature basis.
    /// </summary>
    [JsonPropertyName("model")]
    public string Model { get; init; } = "smsq-bpp-literal";

    [JsonPropertyName("deltaConvention")]
    public string DeltaConvention { get; init; } = "per-lobe-p30";

    /// <summary>
    /// Defaults to 1.0 ms, the same as ProbeReference.BppGapMs.
    /// </summary>
    [JsonPropertyName("bppGapMs")]
    public double BppGapMs { get; init; } = 1.0;
}
