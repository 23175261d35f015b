/*
 * Holds quality diagnostics for one neural DOSY output: endpoint and positivity facts for each
 * output column, a linear comparison against measured D, and an overall assessment whose counts
 * are derived from its columns. Validate rebuilds the expected assessment from the request and
 * response and rejects this one unless both hash equally, so any changed field fails.
 */
using System.Security.Cryptography;

namespace PelbeTor.Core;

/// <summary>Operational guards for one quantitative neural output. A retained negative tail is allowed;
/// every endpoint remains unknown and no ordinate is changed.</summary>
public sealed record NeuralDosyOutputColumn(
    int Index,
    double Ppm,
    double? PositiveMaximum,
    int[] PositiveMaximumIndices,
    bool AtZeroEndpoint,
    bool AtUpperEndpoint,
    int NegativeOrdinates,
    bool FlatOutput);

public sealed record NeuralDosyQualityColumn(
    NeuralDosyOutputColumn Output,
    string LinearState,
    string LinearComparison,
    bool AdmissibleCentralEstimate,
    double? EstimatedMeasuredDSi,
    double? EstimateInNativeGridSteps,
    string[] Flags);

public sealed record NeuralDosyQualityAssessment
{
    public string Schema { get; init; } = "pelbetor.neural-dosy.quality.v1";
    public string Protocol { get; init; } = "native-support-and-endpoints-v1";
    public string Status { get; init; } = "requires-review";
    /// <summary>
    /// Fixed to false for every instance; no input can mark an assessment as accepted.
    /// </summary>
    public bool ScientificallyAccepted => false;
    public string InputFingerprint { get; init; } = "";
    public string OutputSha256 { get; init; } = "";
    public double FirstPositiveMeasuredDSi { get; init; }
    public double MaximumMeasuredDSi { get; init; }
    public SampleDiffusionLinearReview InputAssessment { get; init; } = null!;
    public NeuralDosyQualityColumn[] Columns { get; init; } = [];

    public int ZeroEndpointColumns => Columns.Count(c => c.Output.AtZeroEndpoint);
    public int UpperEndpointColumns => Columns.Count(c => c.Output.AtUpperEndpoint);
    public int WithoutPositiveMaximum => Columns.Count(c => !c.Output.PositiveMaximum.HasValue);
    public int UnassessedCentralEstimates => Columns.Count(c => !c.AdmissibleCentralEstimate);
    /// <summary>
    /// Counts only columns with an admissible central estimate, compared by exact string equality,
    /// so a differently spelled comparison state is not counted.
    /// </summary>
    public int BelowFirstPositiveNode => Columns.Count(c =>
        c.AdmissibleCentralEstimate && c.LinearComparison == "below-minimum-measured-D");
    public int AboveNativeMaximum => Columns.Count(c =>
        c.AdmissibleCentralEstimate && c.LinearComparison == "above-maximum-measured-D");
    public string Notice => "Operational software diagnostics only. An endpoint maximum can represent " +
        "slow or fast out-of-domain behaviour; never infer its direction, expand the axis, move an " +
        "ordinate, or accept a component automatically. Central fits do not close mixture tails. " +
        "Noise compatibility and experimental validity remain unknown.";

    public void Validate(NeuralDosyRequest input, NeuralDosyResponse output)
    {
        // The defaults do not prevent nulls, because an initializer or deserializer can still set
        // these properties to null.
        if (InputAssessment == null || Columns == null)
            throw new InvalidDataException("Missing neural quality evidence.");

        // The input assessment is checked against the request before it is used to rebuild the
        // expected evidence.
        NeuralDosyDiagnostics.ValidateInputAssessment(input, InputAssessment);
        var expected = NeuralDosyDiagnostics.Build(input, output, InputAssessment);
        // Hashes the whole record against the rebuilt one, so schema, status, fingerprints and
        // every column must match.
        if (ScientificReliability.Hash(this) != ScientificReliability.Hash(expected))
            throw new InvalidDataException(
                "Neural quality evidence no longer matches its signed input, native output, " +
                "unchanged policy or endpoint facts.");
    }
}
