/*
 * Holds the outcome of a gradient design simulation: its input, per-design evaluations,
 * comparisons, hashes and review flags. Validation is handed to GradientDesign.ValidateResult, and
 * Snapshot validates before making an independent copy through a JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DiffusionInversion;

namespace PelbeTor.Core;

public sealed record GradientDesignResult
{
    public string Schema { get; init; } = "pelbetor.gradient-design.result.v1";
    /// <summary>
    /// Each new instance gets a 32-hex-digit identifier with no hyphens, and on deserialization
    /// this value is replaced by the one read from JSON.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Engine { get; init; } = "pelbetor-collinear-waveform-design-simulation-v1";
    public string EngineHash { get; init; } = "";
    public string InputHash { get; init; } = "";
    public string IntegrityHash { get; init; } = "";
    public GradientDesignRequest Input { get; init; } = new();
    public GradientDesignEvaluation[] Designs { get; init; } = [];
    public GradientDesignComparison[] Comparisons { get; init; } = [];
    public bool SimulationOnly { get; init; } = true;
    public bool RequiresReview { get; init; } = true;
    public bool InstrumentExecutionPermitted { get; init; } = false;
    public string[] Limitations { get; init; } = [];

    /// <summary>
    /// Mirrors IntegrityHash, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => this.IntegrityHash;

    public void Validate()
    {
        GradientDesign.ValidateResult(this, default);
    }

    public void Validate(CancellationToken ct)
    {
        GradientDesign.ValidateResult(this, ct);
    }

    public GradientDesignResult Snapshot()
    {
        this.Validate();
        // Copying starts only after validation returns. The round trip builds new arrays and
        // nested objects but keeps the Revision and CreatedUtc values.
        return JsonSerializer.Deserialize<GradientDesignResult>(JsonSerializer.Serialize(this));
    }

    public GradientDesignResult Snapshot(CancellationToken ct)
    {
        this.Validate(ct);
        return JsonSerializer.Deserialize<GradientDesignResult>(JsonSerializer.Serialize(this));
    }
}
