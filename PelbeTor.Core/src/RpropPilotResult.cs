/*
 * Holds the outcome of a simulated pilot comparison of designs, with defaults that mark it as
 * simulation-only and unvalidated. Checking is handed to RpropPilot.Validate, and Snapshot
 * validates the result before returning a detached copy made by a JSON round trip.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record RpropPilotResult
{
    public string Schema { get; init; } = "pelbetor.rprop-pilot.v1";
    public string Engine { get; init; } = "own-reflecting-slab-strang-v1";
    public string EngineHash { get; init; } = "";
    public string Revision { get; init; } = "";
    /// <summary>
    /// Defaults to the Unix epoch instead of the current clock, so a default-built record does not
    /// depend on when it was made.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UnixEpoch;
    public string InputHash { get; init; } = "";
    public RpropPilotInput Input { get; init; } = new();
    public bool SimulationOnly { get; init; } = true;
    public bool Synthetic { get; init; } = true;
    public bool AcquisitionSupported { get; init; }
    public string Status { get; init; } = "experimental_requires_review";
    public string NumericalStatus { get; init; } = "unknown";
    public string NoiseCompatibility { get; init; } = "unknown_for_measurements";
    public string Identifiability { get; init; } =
        "fraction_only_conditional_on_known_geometry_diffusion_and_baseline";
    public string ExperimentalValidation { get; init; } = "not_established";
    public RpropDesignComparison[] Designs { get; init; } = [];
    public double MaximumNumericalRefinementDifference { get; init; }
    public double NumericalRefinementToMeanSigmaRatio { get; init; }
    public bool MatchedAcquisitionTime { get; init; }
    public bool MatchedEchoTime { get; init; }
    public bool MatchedActualGradientSquaredLoad { get; init; }
    public string Decision { get; init; } = "";
    public string[] Limitations { get; init; } = [];
    public string[] References { get; init; } = [];
    public string IntegrityHash { get; init; } = "";
    /// <summary>
    /// Fingerprint only aliases IntegrityHash and is left out of JSON, so the hash appears once in
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => IntegrityHash;

    public void Validate() => RpropPilot.Validate(this, default);
    public void Validate(CancellationToken ct) => RpropPilot.Validate(this, ct);

    public RpropPilotResult Snapshot(CancellationToken ct = default)
    {
        // Validation runs first, so an invalid result throws before any copy is made.
        Validate(ct);
        // Deserializing builds new arrays and a new Input object, so the snapshot shares no
        // mutable references with this instance.
        var detached = JsonSerializer.Deserialize<RpropPilotResult>(
            JsonSerializer.Serialize(this, JsonDefaults.Options), JsonDefaults.Options);
        ct.ThrowIfCancellationRequested();
        // Serializing a non-null record yields a JSON object, never the literal null, so the
        // result here is not null.
        return detached!;
    }
}
