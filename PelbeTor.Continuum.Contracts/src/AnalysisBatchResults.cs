/*
 * Immutable records hold batch map analysis results: a per-member result that may carry a map
 * frame, and a per-sample average that always starts with one. Collection properties default to
 * empty arrays and strings to empty text, so a new record exposes no null collections.
 */
using System;
using System.Text.Json.Serialization;

namespace PelbeTor.Continuum.Contracts;

public sealed record MapFrame
{
    public double[] PpmAxis { get; init; } = Array.Empty<double>();
    public double[] PpmEdges { get; init; } = Array.Empty<double>();
    public double[] DiffusionAxis { get; init; } = Array.Empty<double>();
    public double[] CellEdges { get; init; } = Array.Empty<double>();
    public double[][] IntegratedAmplitudes { get; init; } = Array.Empty<double[]>();
    public double[][] Acquired { get; init; } = Array.Empty<double[]>();
    public double[] BValues { get; init; } = Array.Empty<double>();
    public string[] RowLabels { get; init; } = Array.Empty<string>();
    public double[] TemperaturesK { get; init; } = Array.Empty<double>();
    public double[] ReferencePpm { get; init; } = Array.Empty<double>();
    public double[] ReferenceHalfWidths { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Elements are nullable, so a single reference entry can have no value while the array keeps
    /// its length.
    /// </summary>
    public double?[] ReferenceCorrectedD { get; init; } = Array.Empty<double?>();
    public string[] ReferenceLabels { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When serialized with System.Text.Json, this property is left out of the output entirely
    /// while it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MapInputProcessingReceipt? InputProcessing { get; init; }
}

public sealed record MapMemberResult
{
    public string MemberId { get; init; } = "";
    public string SampleId { get; init; } = "";
    public string SampleName { get; init; } = "";
    /// <summary>
    /// A new record reads "pending" unless another status is supplied at initialization.
    /// </summary>
    public string Status { get; init; } = "pending";
    public string SourceHash { get; init; } = "";
    public BatchMember Member { get; init; } = new();
    public CorrectionReceipt? Correction { get; init; }
    public AnalysisRevision[] MeasuredChunks { get; init; } = Array.Empty<AnalysisRevision>();
    /// <summary>
    /// This is nullable, unlike the sample average's map, so a member result can exist without a
    /// frame.
    /// </summary>
    public MapFrame? Map { get; init; }
    public Diagnostic[] Diagnostics { get; init; } = Array.Empty<Diagnostic>();
}

public sealed record MapSampleAverage
{
    public string Id { get; init; } = "";
    public string SampleId { get; init; } = "";
    public string SampleName { get; init; } = "";
    public string[] MemberIds { get; init; } = Array.Empty<string>();
    public string[] ExcludedMemberIds { get; init; } = Array.Empty<string>();
    public double[] CensoredFractions { get; init; } = Array.Empty<double>();
    /// <summary>
    /// This defaults to an empty frame rather than null.
    /// </summary>
    public MapFrame Map { get; init; } = new();
}
