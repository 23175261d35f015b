/*
 * Holds the outcome of one sample-kinetics run: provenance hashes, the input, status flags,
 * control reviews, a log model and text notes. A private copy constructor makes `with` expressions
 * clone the arrays and snapshot the nested input and model instead of sharing them. Snapshot and
 * SnapshotEnvelope validate first through static SampleKinetics methods, then copy the record by
 * serializing it to JSON and reading it back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record SampleKineticResult
{
    const string ResultSchemaValue = "pelbetor.sample-kinetics.result.v2";

    public SampleKineticResult()
    {
        Schema = ResultSchemaValue;
    }

    /// <summary>
    /// `with` expressions go through this constructor. Array Clone copies only the array itself, so
    /// the elements of Controls are still shared with the original.
    /// </summary>
    private SampleKineticResult(SampleKineticResult original)
    {
        Schema=original.Schema;
        Revision=original.Revision;
        CreatedUtc=original.CreatedUtc;
        Engine=original.Engine;
        InputHash=original.InputHash;
        EngineHash=original.EngineHash;
        IntegrityHash=original.IntegrityHash;
        Input=original.Input.Snapshot();
        SyntheticQaOnly=original.SyntheticQaOnly;
        ExecutionCompleted=original.ExecutionCompleted;
        NumericalConverged=original.NumericalConverged;
        RequiresReview=original.RequiresReview;
        ExperimentalValidation=original.ExperimentalValidation;
        AutomaticChemicalAttributionPermitted=original.AutomaticChemicalAttributionPermitted;
        StationarityStatus=original.StationarityStatus;
        BTimeConfoundingStatus=original.BTimeConfoundingStatus;
        BTimeCorrelation=original.BTimeCorrelation;
        BTimeDesignConditionNumber=original.BTimeDesignConditionNumber;
        OriginalSignedPointRetained=(bool[])original.OriginalSignedPointRetained.Clone();
        Controls=(SampleKineticControlReview[])original.Controls.Clone();
        LogModel=original.LogModel.Snapshot();
        Warnings=(string[])original.Warnings.Clone();
        Limitations=(string[])original.Limitations.Clone();
        References=(string[])original.References.Clone();
    }

    public string Schema { get; init; } = ResultSchemaValue;
    /// <summary>
    /// Each new instance gets its own 32-hex-digit GUID. The copy constructor and the JSON round
    /// trip both carry over the existing Revision and CreatedUtc values.
    /// </summary>
    public string Revision { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string Engine { get; init; } = "signed-timed-controls-log-gls-v2";
    public string InputHash { get; init; } = "";
    public string EngineHash { get; init; } = "";
    public string IntegrityHash { get; init; } = "";
    public SampleKineticsInput Input { get; init; } = new();
    public bool SyntheticQaOnly { get; init; }
    public bool ExecutionCompleted { get; init; }
    public bool? NumericalConverged { get; init; }
    public bool RequiresReview { get; init; } = true;
    public bool ExperimentalValidation { get; init; }
    public bool AutomaticChemicalAttributionPermitted { get; init; }
    public string StationarityStatus { get; init; } = "unknown-no-adequate-controls";
    public string BTimeConfoundingStatus { get; init; } = "unknown";
    public double? BTimeCorrelation { get; init; }
    public double? BTimeDesignConditionNumber { get; init; }
    public bool[] OriginalSignedPointRetained { get; init; } = Array.Empty<bool>();
    public SampleKineticControlReview[] Controls { get; init; } = Array.Empty<SampleKineticControlReview>();
    public SampleKineticLogModel LogModel { get; init; } = new();
    public string[] Warnings { get; init; } = Array.Empty<string>();
    public string[] Limitations { get; init; } = Array.Empty<string>();
    public string[] References { get; init; } = new[]
    {
        "https://doi.org/10.1016/j.jmr.2015.06.002"
    };
    /// <summary>
    /// Fingerprint is left out of JSON because it only mirrors IntegrityHash, which is serialized,
    /// so a round trip still keeps it.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => IntegrityHash;

    public void Validate() => SampleKinetics.ValidateResult(this, default);
    public void Validate(System.Threading.CancellationToken ct) => SampleKinetics.ValidateResult(this, ct);
    public void ValidateEnvelope(System.Threading.CancellationToken ct = default) => SampleKinetics.ValidateEnvelope(this, ct);
    public SampleKineticResult Snapshot() => Snapshot(default);

    /// <summary>
    /// If validation throws, no copy is made. The serialize-then-deserialize step returns a fully
    /// separate object graph, including Input and LogModel.
    /// </summary>
    public SampleKineticResult Snapshot(System.Threading.CancellationToken ct)
    {
        Validate(ct);
        // The null-forgiving operator is used because this instance always serializes to a JSON
        // object, never to null.
        return JsonSerializer.Deserialize<SampleKineticResult>(JsonSerializer.Serialize(this))!;
    }

    /// <summary>
    /// Works like Snapshot, but it checks only ValidateEnvelope before copying, not ValidateResult.
    /// </summary>
    public SampleKineticResult SnapshotEnvelope(System.Threading.CancellationToken ct = default)
    {
        ValidateEnvelope(ct);
        return JsonSerializer.Deserialize<SampleKineticResult>(JsonSerializer.Serialize(this))!;
    }
}
