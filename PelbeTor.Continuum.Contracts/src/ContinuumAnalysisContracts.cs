/*
 * Declares the JSON contract for a continuum analysis request: an ObservationSet of b-values and
 * named signal series, paired with an AnalysisPlan of solver settings. Every property except Ppm
 * carries JsonRequired, so System.Text.Json deserialization throws when one is absent. The
 * initializer defaults therefore shape only instances built in code.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Continuum.Contracts;

public sealed record SignalSeries
{
    [JsonRequired]
    public string Id { get; init; } = "signal-1";

    /// <summary>
    /// The one optional property: a payload that omits it leaves it null.
    /// </summary>
    public double? Ppm { get; init; }

    [JsonRequired]
    public double[] Values { get; init; } = [];
}

public sealed record ObservationSet
{
    [JsonRequired]
    public string SourceLabel { get; init; } = "";

    [JsonRequired]
    public string SourceKind { get; init; } = "explicit-b";

    [JsonRequired]
    public string EncodingProvenance { get; init; } = "";

    /// <summary>
    /// Because this flag is required, it must appear in the JSON; an absent value is not read as
    /// false.
    /// </summary>
    [JsonRequired]
    public bool EncodingReviewed { get; init; }

    [JsonRequired]
    public string BUnit { get; init; } = "s/m2";

    [JsonRequired]
    public string SignalUnit { get; init; } = "a.u.";

    [JsonRequired]
    public double[] BValues { get; init; } = [];

    [JsonRequired]
    public SignalSeries[] Signals { get; init; } = [];
}

public sealed record AnalysisPlan
{
    [JsonRequired]
    public string Schema { get; init; } = "pelbetor.continuum.analysis.v1";

    [JsonRequired]
    public string Mode { get; init; } = "assisted";

    [JsonRequired]
    public string Method { get; init; } = "tikhonov";

    [JsonRequired]
    public double MinimumD { get; init; } = 1.0e-12;

    [JsonRequired]
    public double MaximumD { get; init; } = 3.0e-9;

    [JsonRequired]
    public int GridSize { get; init; } = 96;

    [JsonRequired]
    public double Lambda { get; init; } = 1.0e-4;

    [JsonRequired]
    public int RegularizationOrder { get; init; } = 2;

    [JsonRequired]
    public int MaximumInnerIterations { get; init; } = 2000;

    [JsonRequired]
    public double KktTolerance { get; init; } = 1.0e-8;

    [JsonRequired]
    public string NoiseModel { get; init; } = "unknown";

    [JsonRequired]
    public string ResponseBasis { get; init; } = "unknown";
}

/// <summary>
/// Wraps both parts; new() on each gives requests built in code a complete default observation set
/// and plan.
/// </summary>
public sealed record AnalysisRequest
{
    [JsonRequired]
    public ObservationSet Data { get; init; } = new();

    [JsonRequired]
    public AnalysisPlan Plan { get; init; } = new();
}
