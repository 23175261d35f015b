/*
 * Holds a neural DOSY result read from JSON and checks it against the prepared request it answers.
 * Validate works in stages: shape and identity against the request, column-order provenance chosen
 * by Protocol, hashes pinned in an embedded JSON resource, runtime attestations, and finally a
 * recomputed baseline, D axis and interpolation grid. Any mismatch throws InvalidDataException,
 * and a passing response returns without changes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record NeuralDosyResponse
{
    public const string LegacyProtocol = "shift-b-linear30-v1";
    /// <summary>
    /// Responses under this protocol must carry both index arrays below. Legacy responses must
    /// carry neither.
    /// </summary>
    public const string CurrentProtocol = "shift-b-linear30-ppm-ascending-v2";
    public string Schema { get; init; } = "";
    public string Method { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string RequestSha256 { get; init; } = "";
    public string Protocol { get; init; } = "";
    public double[] MeasuredDSi { get; init; } = [];
    public double[] Ppm { get; init; } = [];
    public double[][] Mean { get; init; } = [];
    /// <summary>
    /// Required for the DREAM method as n rows of 140 strictly positive finite values. It must be
    /// null for every other method.
    /// </summary>
    public double[][]? Variance { get; init; }
    public double BaselineBSi { get; init; }
    public double[] NormalizationAmplitudes { get; init; } = [];
    public double[] InterpolationBSi { get; init; } = [];
    public string CheckpointSha256 { get; init; } = "";
    public Dictionary<string, string> SourceFiles { get; init; } = new();
    public string[] Warnings { get; init; } = [];
    public JsonElement Runtime { get; init; }
    public bool? FactorsApplied { get; init; }
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public double[] OriginalBSi { get; init; } = [];
    public int[] SortedAcquisitionIndices { get; init; } = [];
    public int[] AcceptedColumns { get; init; } = [];
    public int[] DroppedColumns { get; init; } = [];

    /// <summary>
    /// Omitted from output when null, so a legacy response serializes without these properties.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int[]? InferenceColumnIndices { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int[]? OutputRestoreIndices { get; init; }

    public void Validate(NeuralDosyRequest input, string requestSha256)
    {
        // The request is validated first, so n and the request arrays used below can be relied on.
        input.Validate(true);
        int n = input.Ppm.Length;
        // True only for a non-null array of exactly n rows, each holding 140 finite values, and
        // each value above zero when positive is set.
        bool RowsValid(double[][]? values, bool positive) =>
            values is not null && values.Length == n &&
            values.All(r => r is not null && r.Length == 140 && r.All(v => double.IsFinite(v) && (!positive || v > 0)));
        // RequestSha256 is compared case-insensitively, so upper- or lower-case hex both pass. An
        // empty Warnings array is rejected.
        if (Schema != "pelbetor.neural-dosy.response.v1" ||
            Method != input.Method || SourceHash != input.SourceHash ||
            SourceLabel != input.SourceLabel ||
            !string.Equals(RequestSha256, requestSha256, StringComparison.OrdinalIgnoreCase) ||
            Protocol is not (LegacyProtocol or CurrentProtocol) ||
            !Ppm.SequenceEqual(input.Ppm) ||
            Mean is null || Mean.Length != n || !Mean.All(r => r is not null && r.Length == 140 && r.All(double.IsFinite)) ||
            (Method == "DREAM" ? !RowsValid(Variance, true) : Variance is not null) ||
            MeasuredDSi.Length != 140 || InterpolationBSi.Length != 30 ||
            NormalizationAmplitudes.Length != n || SourceFiles.Count == 0 ||
            CheckpointSha256.Length != 64 || Warnings.Length == 0)
            throw new InvalidDataException("Neural result does not match the exact prepared request/model contract.");
        if (Protocol == CurrentProtocol)
        {
            // Column indices ordered by ascending ppm. For ppm [3,1,2] this gives [1,2,0], and
            // restore inverts it to [2,0,1], which maps each original column to its position in
            // inference order.
            var expectedOrder = Enumerable.Range(0, n).OrderBy(i => input.Ppm[i]).ToArray();
            var restore = Enumerable.Range(0, n).OrderBy(i => expectedOrder[i]).ToArray();
            if (InferenceColumnIndices is null || OutputRestoreIndices is null ||
                !InferenceColumnIndices.SequenceEqual(expectedOrder) ||
                !OutputRestoreIndices.SequenceEqual(restore) ||
                Runtime.ValueKind != JsonValueKind.Object ||
                !Runtime.TryGetProperty("PreparationTensorSha256", out var prep) ||
                !Runtime.TryGetProperty("InferenceTensorSha256", out var infer) ||
                prep.ValueKind != JsonValueKind.String || infer.ValueKind != JsonValueKind.String ||
                !System.Text.RegularExpressions.Regex.IsMatch(prep.GetString() ?? "", @"\A[0-9A-Fa-f]{64}\z") ||
                !System.Text.RegularExpressions.Regex.IsMatch(infer.GetString() ?? "", @"\A[0-9A-Fa-f]{64}\z"))
                throw new InvalidDataException("Neural ascending-ppm inference or restored-output provenance mismatch.");
        }
        else if (InferenceColumnIndices is not null || OutputRestoreIndices is not null)
            throw new InvalidDataException("Legacy neural review cannot claim an unperformed ascending-ppm correction.");

        // The pin file is looked up by Method, and GetProperty throws if that method has no entry.
        const string ResourceName = "NeuralDosySourcePins.json";
        using var stream = typeof(NeuralDosyResponse).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Neural model pins missing.");
        using var doc = JsonDocument.Parse(stream);
        var pin = doc.RootElement.GetProperty(Method);
        var pinnedFiles = pin.GetProperty("Files").EnumerateObject().ToArray();
        // Source files must match the pins exactly: same count, every pinned name present, equal
        // hashes. FactorsApplied must be explicitly false, so null fails. SortedAcquisitionIndices
        // must equal the ascending BSi order. All columns must be accepted and none dropped.
        if (CheckpointSha256 != pin.GetProperty("CheckpointSha256").GetString() ||
            SourceFiles.Count != pinnedFiles.Length ||
            pinnedFiles.Any(p => !SourceFiles.TryGetValue(p.Name, out var h) || h != p.Value.GetString()) ||
            FactorsApplied != false ||
            ReferenceFactor != input.ReferenceFactor ||
            TemperatureFactor != input.TemperatureFactor ||
            !OriginalBSi.SequenceEqual(input.BSi) ||
            !SortedAcquisitionIndices.SequenceEqual(Enumerable.Range(0, input.BSi.Length).OrderBy(i => input.BSi[i])) ||
            !AcceptedColumns.SequenceEqual(Enumerable.Range(0, input.Ppm.Length)) ||
            DroppedColumns.Length != 0)
            throw new InvalidDataException("Neural weights, source pins, original rows, retained columns or correction provenance mismatch.");
        // GetDouble throws when OutputMultiplierApplied is not a JSON number, instead of returning
        // false.
        if (Runtime.ValueKind != JsonValueKind.Object ||
            !Runtime.TryGetProperty("WeightsOnly", out var weightsOnly) || weightsOnly.ValueKind != JsonValueKind.True ||
            !Runtime.TryGetProperty("StrictStateDict", out var strict) || strict.ValueKind != JsonValueKind.True ||
            !Runtime.TryGetProperty("Device", out var dev) || dev.GetString() != "cpu" ||
            !Runtime.TryGetProperty("OutputMultiplierApplied", out var outputMultiplier) ||
            outputMultiplier.GetDouble() != 1.0 ||
            !Runtime.TryGetProperty("RunnerSha256", out var rh) || rh.GetString()?.Length != 64)
            throw new InvalidDataException("Neural runtime did not attest safe CPU inference and raw output scaling.");

        // The min and range of the request b values drive all three recomputations below.
        double min = input.BSi.Min();
        double range = input.BSi.Max() - min;
        // Normalization must use the signed spectrum row at the first index holding the smallest b
        // value.
        if (BaselineBSi != min ||
            !NormalizationAmplitudes.SequenceEqual(input.SignedSpectra[Array.IndexOf(input.BSi, min)]))
            throw new InvalidDataException("Neural baseline/normalization mismatch.");
        for (int i = 0; i < 140; i++)
        {
            // Linear from 0 to 14 × 0.8 / range over 140 points. With range 2, point 139 is 5.6.
            // The tolerance is relative 1e-12, and the 1e-300 floor makes point 0 effectively
            // exact.
            double expected = i / 139.0 * 14.0 * 0.8 / range;
            if (!double.IsFinite(MeasuredDSi[i]) ||
                Math.Abs(MeasuredDSi[i] - expected) > 1e-12 * Math.Max(Math.Abs(expected), 1e-300))
                throw new InvalidDataException("Neural D axis scaling mismatch.");
        }
        for (int i = 0; i < 30; i++)
        {
            // 30 evenly spaced b values from min to max. With min 0.1 and range 2.9, the step is
            // 0.1. The tolerance is absolute 1e-12 below 1 and relative above 1.
            double expected = min + range * i / 29.0;
            if (!double.IsFinite(InterpolationBSi[i]) ||
                Math.Abs(InterpolationBSi[i] - expected) > 1e-12 * Math.Max(1, expected))
                throw new InvalidDataException("Neural interpolation support mismatch.");
        }
    }
}
