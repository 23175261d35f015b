/*
 * Holds one saved neural DOSY run: the request and response, SHA-256 hashes of the request and
 * runner, the interpreter and source directory used, and optional assessment and refinement
 * results that are set through init.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record NeuralDosyRevision(
    string Schema,
    DateTimeOffset CreatedUtc,
    string Product,
    NeuralDosyRequest Input,
    NeuralDosyResponse Output,
    string RequestSha256,
    string RunnerSha256,
    string PythonExecutable,
    string SourceDirectory)
{
    /// <summary>
    /// Each optional result is left out of the serialized JSON when null, so revisions without it
    /// carry no such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NeuralDosyQualityAssessment? QualityAssessment { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NeuralDosyPhysicalRefinement? PhysicalRefinement { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NeuralDosyPredictiveRefinement? PredictiveRefinement { get; init; }

    /// <summary>
    /// Fixed text computed on each read; as a public getter it is written out when serializing, and
    /// deserializing does not set it.
    /// </summary>
    public string Notice => "EXPERIMENTAL neural ordinate/variance, not integrated bin amplitudes, Mn/Mw/PDI or calibrated confidence. Historical maps and results unchanged. Corrections affect the displayed D axis once only.";
}
