/*
 * Declares immutable records for a processed-frequency extraction: a recipe naming sources, a ppm
 * window, a response multiplier and evidence notes; an evidence record of hashes, bin counts and
 * source-versus-observation responses; and a result pairing a WorkbenchSignal with that evidence.
 * The recipe offers a hash fingerprint and a snapshot copy through helper classes.
 */
using System;
using System.Text.Json.Serialization;

namespace PelbeTor.Core
{
    public sealed record ScientificProcessedExtractionRecipe
    {
        public const string CurrentSchema = "pelbetor.processed-extraction.v1";
        public const string CurrentProtocol = "shared-processed-frequency-readers-v1";
        public string Schema { get; init; } = CurrentSchema;
        /// <summary>
        /// Each new recipe gets a fresh GUID in "N" format, 32 hex digits without hyphens; a
        /// with-expression copy keeps the source's value unless it is set again.
        /// </summary>
        public string Revision { get; init; } = Guid.NewGuid().ToString("N");
        public string ReaderProtocol { get; init; } = CurrentProtocol;
        public ScientificProcessedSource[] Sources { get; init; } = [];
        public string Extraction { get; init; } = "signed-bin-mean";
        public string AxisUnit { get; init; } = "ppm";
        public string ResponseUnit { get; init; } = "input-response";
        public double MinimumPpm { get; init; }
        public double MaximumPpm { get; init; }
        public double FixedResponseMultiplier { get; init; } = 1;
        public bool AcquisitionOrderReviewed { get; init; }
        public string OrderEvidence { get; init; } = "";
        public string ExtractionEvidence { get; init; } = "";
        public string EncodingEvidence { get; init; } = "";
        public string ScaleEvidence { get; init; } = "";

        /// <summary>
        /// Kept out of JSON output, and recomputed by hashing the record on every read, so it
        /// tracks the current property values.
        /// </summary>
        [JsonIgnore]
        public string Fingerprint => ScientificReliability.Hash(this);
        public ScientificProcessedExtractionRecipe Snapshot()
        {
            return ScientificExchange.Copy(this);
        }
    }
    public sealed record ScientificProcessedExtractionEvidence(string Schema,
        string RecipeHash, string SourceBytesHash, string ReaderProtocol,
        string ExtractedSignalHash, int[] SelectedBinCounts,
        double[] SourceResponse, double[] ObservationResponse,
        double MaximumRelativeDifference, string[] Diagnostics)
    {
        public const string CurrentSchema = "pelbetor.processed-extraction-evidence.v1";
        /// <summary>
        /// Scope defaults to a fixed label, while the flags below default to false and the count to
        /// zero unless set at initialization.
        /// </summary>
        public string Scope { get; init; } =
            "processed-frequency-signed-region-only";
        public bool OriginalAttenuationMatched { get; init; }
        public bool ExperimentalValidation { get; init; }
        public bool FidReconstructed { get; init; }
        public int CorrectionApplicationsInExtraction { get; init; }
    }
    public sealed record ScientificProcessedExtractionResult(
        WorkbenchSignal Signal,
        ScientificProcessedExtractionEvidence Evidence);
}
