/*
 * Holds a signed-axis gradient waveform as segments plus timed RF events, with self-validation, a
 * JSON-based snapshot copy and a hash fingerprint; a separate piece record carries one time span's
 * gradient endpoints, coherence sign and starting q.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>RF event at an explicit time; the recall coherence sign applies from that time on.</summary>
public sealed record GradientRfEvent(double TimeSeconds, string Kind, int RecallCoherenceSign = 1);

/// <summary>Physical signed-axis gradient waveform with its RF events.</summary>
public sealed record GradientWaveform
{
    public string Id { get; init; } = "";
    public string Axis { get; init; } = "collinear-1d";
    public double GammaRadiansPerSecondTesla { get; init; } = 267522187.44;
    public double EchoTimeSeconds { get; init; }
    public int InitialCoherenceSign { get; init; } = 1;
    public GradientSegment[] Segments { get; init; } = [];
    public GradientRfEvent[] RfEvents { get; init; } = [];
    public string CoherencePathEvidence { get; init; } = "";
    public string Provenance { get; init; } = "";
    public string[] References { get; init; } = [];
    public bool Synthetic { get; init; } = true;
    /// <summary>
    /// Recomputed on every read and skipped by JSON, so snapshots and stored forms never carry a
    /// stale hash.
    /// </summary>
    [JsonIgnore] public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => GradientDesign.ValidateWaveform(this);
    public GradientWaveform Snapshot()
    {
        Validate();
        // The serialize-deserialize round trip gives a copy with its own arrays, made only after
        // Validate returns.
        return System.Text.Json.JsonSerializer.Deserialize<GradientWaveform>(System.Text.Json.JsonSerializer.Serialize(this))!;
    }
}

public sealed record GradientEffectivePiece(
    double StartSeconds,
    double EndSeconds,
    double StartTeslaPerMeter,
    double EndTeslaPerMeter,
    int CoherenceSign,
    double QStartRadiansPerMeter);
