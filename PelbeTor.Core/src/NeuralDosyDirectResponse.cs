/*
 * Checks a deserialized direct-b23 model response against the signed request it answers, and
 * accepts it only if every pinned value is reproduced. Validate first checks the request, then
 * recomputes from it the b-value ordering, the ppm ordering and its inverse, the tensor hashes and
 * the 140-point D grid, and compares each to what the response claims. Provenance values are
 * compared to pins from NeuralDosyDirectPins. These are the checkpoint, source files, adaptation
 * manifest, weights and runtime. Each group of checks goes to NeuralDosyDirectPins.Require with
 * its own message, so a failure names the group that broke.
 */
namespace PelbeTor.Core;

/// <summary>
/// Signed physical direct-b23 profile. The remote bounded-native response contains Mean/Variance/
/// OriginalBSi/PairedObservations. The local runner supplements source hashes, ordered original
/// rows, feature/normalization identity, checkpoint pins and provenance. DREAM Variance is
/// never interpreted as calibrated uncertainty.
/// </summary>
public sealed record NeuralDosyDirectResponse
{
    /// <summary>
    /// String members default to empty, so a field missing from the JSON fails the exact
    /// comparisons in Validate instead of matching anything.
    /// </summary>
    public string Schema { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string Method { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string RequestSha256 { get; init; } = "";
    public double[] Ppm { get; init; } = [];
    public double[] MeasuredDSi { get; init; } = [];
    public double[][] Mean { get; init; } = [];
    /// <summary>
    /// Must be null unless Method is DREAM, and for DREAM it must be a full positive matrix shaped
    /// like Mean.
    /// </summary>
    public double[][]? Variance { get; init; }
    public double[] OriginalBSi { get; init; } = [];
    public int[]? OriginalExperimentIds { get; init; }
    public bool OriginalSignedObservationsPreserved { get; init; }
    public int PairedObservations { get; init; }
    public int FeatureDimension { get; init; }
    public string[] FeatureLayout { get; init; } = [];
    public string FeatureFlattening { get; init; } = "";
    public string FeatureFormula { get; init; } = "";
    public int[] TrainingOriginalRows { get; init; } = [];
    public int[] HeldOutOriginalRows { get; init; } = [];
    public int[] SortedAcquisitionIndices { get; init; } = [];
    public int NormalizationOriginalRow { get; init; }
    public double[] NormalizationAmplitudes { get; init; } = [];
    public int InterpolationCount { get; init; }
    public int ExtrapolationCount { get; init; }
    public bool HiddenThirtyPointTensor { get; init; }
    public double[] SortedBSi { get; init; } = [];
    public string PreparationTensorSha256 { get; init; } = "";
    public string InferenceTensorSha256 { get; init; } = "";
    public int[] InferenceColumnIndices { get; init; } = [];
    public int[] OutputRestoreIndices { get; init; } = [];
    public double ReferenceFactor { get; init; }
    public double TemperatureFactor { get; init; }
    public bool FactorsApplied { get; init; }
    public string CheckpointSha256 { get; init; } = "";
    /// <summary>
    /// Maps each source file name to its hash, and must equal the pinned Files object exactly, with
    /// the same count and the same hash for every name.
    /// </summary>
    public Dictionary<string, string> SourceFiles { get; init; } = [];
    public bool OriginalWeightsChanged { get; init; }
    /// <summary>
    /// An absent Adaptation or Runtime stays a default JsonElement, whose kind is not Object, so it
    /// fails its check in Validate.
    /// </summary>
    public System.Text.Json.JsonElement Adaptation { get; init; }
    public System.Text.Json.JsonElement Runtime { get; init; }
    public bool ScientificAccepted { get; init; }
    public bool NativePublishedModel { get; init; }
    public string OutputSemantics { get; init; } = "";
    public string VarianceSemantics { get; init; } = "";
    public string[] Warnings { get; init; } = [];

    /// <summary>
    /// Collects JSON properties that match no member, and Validate never reads them.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; init; }

    public void Validate(NeuralDosyRequest input, string requestHash)
    {
        // The request is checked first because the later steps index input.BSi and
        // input.SignedSpectra by row.
        NeuralDosyDirectPreparation.Validate(input);
        int n = input.Ppm.Length;
        // Each chain of && stops at its first false term, so Variance! is only dereferenced for
        // DREAM, and ValidMatrix returns false on null anyway.
        NeuralDosyDirectPins.Require(
            Schema == "pelbetor.neural-dosy.direct-b23-response.v1"
            && Protocol == "direct-b23-physical-profile-v1" && Method == input.Method
            && SourceHash == input.SourceHash && SourceLabel == input.SourceLabel
            && RequestSha256 == requestHash && Ppm.SequenceEqual(input.Ppm)
            && OriginalBSi.SequenceEqual(input.BSi)
            && OriginalExperimentIds is null
            && ValidMatrix(Mean, false) && (Method != "DREAM" || ValidMatrix(Variance!, true))
            && (Method == "DREAM" || Variance is null),
            "Direct23 response does not match its signed prepared request or output profile semantics.");
        // OrderBy is stable, so rows with equal b keep their original order. For example, BSi
        // starting [300, 100, 200] gives acquisition [1, 2, 0, …], and row 1, with the smallest b,
        // becomes the normalization row.
        int[] acquisition = Enumerable.Range(0, 23)
            .OrderBy(i => input.BSi[i]).ToArray(); int normalizationRow = acquisition[0];
        // OutputRestoreIndices must be the inverse of this sort permutation. For example, Ppm
        // [3.0, 1.0, 2.0] gives columns [1, 2, 0], and ordering i by columns[i] gives [2, 0, 1],
        // which puts the sorted outputs back in the original ppm order.
        int[] columns = Enumerable.Range(0, n)
            .OrderBy(i => input.Ppm[i]).ToArray();
        NeuralDosyDirectPins.Require(
            OriginalSignedObservationsPreserved && PairedObservations == 23
            && FeatureDimension == 92 && InterpolationCount == 0 && ExtrapolationCount == 0
            && !HiddenThirtyPointTensor && TrainingOriginalRows.SequenceEqual(Enumerable.Range(0, 23))
            && HeldOutOriginalRows.Length == 0 && SortedAcquisitionIndices.SequenceEqual(acquisition)
            && SortedBSi.SequenceEqual(acquisition.Select(i => input.BSi[i]))
            && NormalizationOriginalRow == normalizationRow && NormalizationAmplitudes.SequenceEqual(input.SignedSpectra[normalizationRow])
            && InferenceColumnIndices.SequenceEqual(columns)
            && OutputRestoreIndices.SequenceEqual(Enumerable.Range(0, n).OrderBy(i => columns[i])),
            "Direct23 row pairing, normalization, full23 observations or ppm restoration changed.");
        // Four features for each of the 23 acquisitions give the 92 features that FeatureDimension
        // must equal. Both tensor hashes are recomputed locally from the request, so a response
        // cannot claim a tensor the request does not produce.
        NeuralDosyDirectPins.Require(
            FeatureLayout.SequenceEqual(["signed_y_over_acquired_bmin_times_mask",
                "log1p_relative_b_times_1e-9_div6", "log1p_absolute_b_times_1e-9_div6", "observation_mask"])
            && FeatureFlattening == "acquisition-major23x4, C contiguous float32"
            && FeatureFormula == "[masked signedY/I(bmin),log1p((b-bmin)*1e-9)/6,log1p(b*1e-9)/6,mask]"
            && PreparationTensorSha256 == NeuralDosyDirectPreparation.TensorHash(input, false)
            && InferenceTensorSha256 == NeuralDosyDirectPreparation.TensorHash(input, true),
            "Direct23 original paired tensor hashes or 92-feature contract changed.");
        // Point i must equal exp(ln 1e-12 + ln 1e4 · i/139) within a relative 1e-12. Point 0 is
        // 1e-12 and point 139 is 1e-8, so 140 log-spaced values cover four decades, about 34.75
        // steps per decade, and each value must be larger than the one before.
        NeuralDosyDirectPins.Require(MeasuredDSi.Length == 140
            && MeasuredDSi[0] == 1e-12 && MeasuredDSi[^1] == 1e-8
            && MeasuredDSi.Select((d, i) => double.IsFinite(d) && d > 0
                && Math.Abs(d - Math.Exp(Math.Log(1e-12) + Math.Log(1e4) * i / 139)) <= 1e-12 * d).All(v => v)
            && MeasuredDSi.Zip(MeasuredDSi.Skip(1)).All(p => p.First < p.Second), "Direct23 physical measured-D grid changed.");
        // The correction factors must echo the request yet be marked as not applied. The response
        // must carry at least one warning, and must disclaim native, published and scientifically
        // accepted status.
        NeuralDosyDirectPins.Require(!FactorsApplied && ReferenceFactor == input.ReferenceFactor
            && TemperatureFactor == input.TemperatureFactor
            && !OriginalWeightsChanged && !ScientificAccepted && !NativePublishedModel
            && Warnings.Length > 0 && OutputSemantics.Contains("not native", StringComparison.Ordinal)
            && (Method != "DREAM"
                || VarianceSemantics == "Synthetic-trained profile residual variance, not calibrated experimental or epistemic uncertainty."),
            "Direct23 correction provenance, experimental status or uncertainty semantics changed.");

        // The pinned base for this Method supplies the expected checkpoint hash and the
        // name-to-hash map for the source files.
        System.Text.Json.JsonElement v1 = NeuralDosyDirectPins.Base(Method);
        var files = v1.GetProperty("Files").EnumerateObject().ToArray();
        NeuralDosyDirectPins.Require(
            CheckpointSha256 == v1.GetProperty("CheckpointSha256").GetString()
            && SourceFiles.Count == files.Length
            && files.All(p => SourceFiles.TryGetValue(p.Name, out string? h) && h == p.Value.GetString()),
            "Direct23 original warm-start source or base checkpoint differs.");
        // GetProperty and GetString throw rather than return false when a property is missing or
        // has the wrong type, so a malformed object ends the check with an exception instead of
        // the Require message.
        NeuralDosyDirectPins.Require(Adaptation.ValueKind == System.Text.Json.JsonValueKind.Object
            && Adaptation.GetProperty("ManifestSha256").GetString() == NeuralDosyDirectPins.Manifest(Method)
            && Adaptation.GetProperty("WeightArtifactSha256").GetString() == NeuralDosyDirectPins.Weights(Method)
            && Adaptation.GetProperty("TrainedParametersApplied").GetBoolean(),
            "Unreviewed direct23 trained parameters or manifest.");
        // These runtime digests are compared as exact, case-sensitive strings. Threads is accepted
        // only from 1 through 8 inclusive.
        NeuralDosyDirectPins.Require(Runtime.ValueKind == System.Text.Json.JsonValueKind.Object
            && Runtime.GetProperty("RunnerSha256").GetString() == "155DBB0884B5D7BA068CB18956220899E61E5B917BF845F238CF407087C76211"
            && Runtime.GetProperty("ModelSourceSha256").GetString() == "3493050F015504F014198730362DF95C3598CFD35CBCBAE870B75A66D69A618A"
            && Runtime.GetProperty("OriginalRunnerSha256").GetString() == "6057AAA4208D148B1A907D2E1846992CA06F61CDFA8D5168B828D5BB4BBA857C"
            && Runtime.GetProperty("Device").GetString() == "cpu" && Runtime.GetProperty("WeightsOnly").GetBoolean()
            && Runtime.GetProperty("StrictStateDict").GetBoolean()
            && Runtime.GetProperty("Threads").GetInt32() is >= 1 and <= 8,
            "Direct23 runtime is not the frozen safe local CPU implementation.");
    }

    /// <summary>
    /// Needs one row for each ppm point and 140 columns matching the D grid, with every value
    /// finite. Mean rows must be nonnegative and sum to 1 within 2e-6, so each row is a
    /// distribution over D. Variance rows must be strictly positive and have no sum rule.
    /// </summary>
    private bool ValidMatrix(double[][] matrix, bool variance) =>
        matrix is not null && matrix.Length == Ppm.Length && matrix.All(row => row is not null
            && row.Length == 140 && row.All(v => double.IsFinite(v) && (variance ? v > 0 : v >= 0))
            && (variance || Math.Abs(row.Sum() - 1) <= 2e-6));
}
