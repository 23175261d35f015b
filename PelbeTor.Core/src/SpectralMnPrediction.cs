/*
 * Holds one spectral Mn prediction: the model and query it came from, their hashes, the predicted
 * Mn with lower and upper bounds and uncertainty, and status and review flags. New instances start
 * as blocked, with unknown uncertainty, experimental, and needing review. Snapshot validates the
 * record, then copies it through a JSON round-trip.
 */
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record SpectralMnPrediction
{
    public string Schema { get; init; } = "pelbetor.spectral-mn.prediction.v1";
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each new instance gets its own
    /// revision unless one is supplied.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public string ModelRevision { get; init; } = "";
    public string ModelHash { get; init; } = "";
    public SpectralMnModel Model { get; init; } = new();
    public string QueryHash { get; init; } = "";
    public string EngineHash { get; init; } = "";
    public SpectralMnQuery Query { get; init; } = new();
    public double? PredictedMnGPerMol { get; init; }
    public double? LowerMnGPerMol { get; init; }
    public double? UpperMnGPerMol { get; init; }
    public double? StandardUncertaintyGPerMol { get; init; }
    public double? NearestTrainingDistance { get; init; }
    public int AlignmentShiftBins { get; init; }
    public string Status { get; init; } = "blocked";
    public string UncertaintyStatus { get; init; } = "unknown";
    public bool SyntheticQaOnly { get; init; }
    public bool Experimental { get; init; } = true;
    public bool RequiresReview { get; init; } = true;
    public string[] Controls { get; init; } = [];
    public string Notice { get; init; } = "";

    /// <summary>
    /// Fingerprint is computed from the record and left out of the JSON, so Snapshot neither writes
    /// nor reads it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => ScientificReliability.Hash(this);

    public void Validate() => SpectralMn.ValidatePrediction(this);

    public SpectralMnPrediction Snapshot()
    {
        Validate();
        // The round-trip builds new arrays and nested records, so the copy does not share the
        // Controls array or Model instance with the source.
        return JsonSerializer.Deserialize<SpectralMnPrediction>(JsonSerializer.Serialize(this))!;
    }
}
