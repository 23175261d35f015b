// SampleKinetics.cs -- sample-place-time reconstruction for a blinded lean-body
// isotope study. This runtime is a measurement evidence layer only: both
// sample-meaningful and explicit protocol control rows enter a retained
// zero-order input/response fit; no control congruence, route closure, or
// calibrated enantiomer-specific parameter is implied.

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// One sample-meaningful observation at a sample-site/time place. BSi-like values
/// are used as the response; intervals are represented by their midpoint while the
/// retained original row metadata is passed through from the source ledger. The
/// signal is the measurement sign only: left-minus-right, coherent-minus-laggard,
/// or an inverified row-local value. It is not deposited-column sign.
/// </summary>
public sealed record SampleKineticObservation
{
    public string Id { get; init; } = "";
    public double StartSeconds { get; init; }
    public double MidpointSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public int ChronologicalOrder { get; init; }
    public double BSi { get; init; }
    public double Signal { get; init; }
    public string ControlGroupId { get; init; } = "";
    public string EncodingEvidence { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, never null, so callers can enumerate it without a check.
    /// </summary>
    public SampleKineticEncodingTerm[] EncodingTerms { get; init; } =
        Array.Empty<SampleKineticEncodingTerm>();
}

/// <summary>
/// Sample-site non-resolvability is deliberately dominated by the first two
/// significant terms; the third is kept for a typed long-term candidate but does
/// not establish that fit. Control-group rows remain in the response fit, and the
/// retained input/response, order, transform, and fractionation indices are runtime
/// evidence. A non-zero slope is tested against its inferred uncertainty; it is not
/// resolvability, route identity, or a calibrated parameter.
/// </summary>
public sealed record SampleKineticsInput
{
    public string Schema { get; init; } = "pelbetor.sample-kinetics.input.v2";
    /// <summary>
    /// Each new instance gets a fresh random revision unless one is supplied or deserialized.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string ParentRevision { get; init; } = "";
    /// <summary>
    /// Defaults to construction time; a deserialized input keeps its recorded value.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public SampleStudyContext Context { get; init; } = new();
    public SampleStudyConditions Conditions { get; init; } = new();
    public string SourceHash { get; init; } = "";
    public string TimestampEvidence { get; init; } = "";
    public string ControlSelectionEvidence { get; init; } = "";
    public string ResponseUnit { get; init; } = "input-response";
    public string ResponseTimeConvention { get; init; } = "interval-average";
    public string ResponseTimeEvidence { get; init; } = "";
    public bool QuantitativeProtocolReviewed { get; init; }
    public string QuantitativeProtocolEvidence { get; init; } = "";
    public string EvolutionModel { get; init; } = "signed-control-linear";
    public string ModelEvidence { get; init; } = "";
    public double OperationalFractionThreshold { get; init; } = 0.02;
    /// <summary>
    /// Significance level for testing the slope against its inferred uncertainty; 0.05 by default.
    /// </summary>
    public double InferenceAlpha { get; init; } = 0.05;
    /// <summary>
    /// Minimum positive signal-to-noise ratio for a log transform; the default requires 5.
    /// </summary>
    public double MinimumPositiveSnrForLog { get; init; } = 5.0;
    public SampleKineticObservation[] Observations { get; init; } =
        Array.Empty<SampleKineticObservation>();
    /// <summary>
    /// The noise model starts as unknown, with its unit matching the default ResponseUnit.
    /// </summary>
    public ForwardNoiseModel Noise { get; init; } =
        ForwardNoiseModel.Unknown("", "input-response");

    /// <summary>
    /// Excluded from JSON so the hash is not serialized into the payload it describes, and a round
    /// trip stays stable.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => SampleKinetics.ValidateInput(this);

    /// <summary>Validated deep copy made through a JSON round trip.</summary>
    public SampleKineticsInput Snapshot()
    {
        // Validation runs before the copy, so an invalid input throws here and no snapshot is
        // produced.
        Validate();
        // Serializing then deserializing gives a copy that shares no arrays or nested objects with
        // this instance. Revision and CreatedUtc are carried over from the JSON rather than
        // regenerated.
        return JsonSerializer.Deserialize<SampleKineticsInput>(
            JsonSerializer.Serialize(this))!;
    }
}
