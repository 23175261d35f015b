/*
 * Writes and reads a folder that freezes one ramped average with its view and source snapshots,
 * plus a Spanish and an English PNG, each with matching metadata, all listed with SHA-256 hashes
 * in a COMPLETED.json receipt. CreateAsync validates copies of the inputs, writes everything into
 * a ScientificExportTransaction stage folder, verifies the staged result and then commits.
 * ExportToAsync copies an existing capture in the same way. LoadAsync, ReadAverageAsync and Verify
 * all lead to VerifyAndReadAverage. It checks the receipt, then one language's image and metadata
 * against disk, the average, view and sources against the metadata hashes, and finally that the
 * other language agrees. Average and source hashes leave out a few map text fields, so changing
 * only those does not break a capture.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>
/// Immutable, image-bound report of an exact ramped average.
/// Each language has a complete PNG+metadata pair.
/// </summary>
public sealed record ReportMapCapturedAverage
{
    /// <summary>
    /// Receipt schema passed to WriteReceiptAsync by both writers; VerifyReceipt rejects any
    /// COMPLETED.json whose schema property differs.
    /// </summary>
    public const string Schema = "pelbetor.captured-average-report.v1";
    /// <summary>
    /// Stored in each metadata file; VerifyAndReadAverage rejects metadata whose
    /// PresentationRevision is not exactly this string, so changing it makes existing captures
    /// unreadable.
    /// </summary>
    public const string PresentationRevision = "frozen-average-view-v1-20261014";

    /// <summary>
    /// Full path of the committed capture folder, also copied into both figures.
    /// </summary>
    public string Folder { get; init; } = "";
    public ReportMapFigure Es { get; init; } = new();
    public ReportMapFigure En { get; init; } = new();

    public static async Task<ReportMapCapturedAverage> CreateAsync(
        Average2D average,
        ReportMapAverageView view,
        string sampleKey,
        string sampleLabel,
        byte[] pngEs,
        byte[] pngEn,
        string newFolder,
        CancellationToken ct = default,
        ReportSpectrumAnnotations? annotations = null,
        IProgress<string>? progress = null)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(average);
        ArgumentNullException.ThrowIfNull(view);
        // Both identity strings are copied into each language's metadata and are checked again as
        // non-blank on every verification.
        if (string.IsNullOrWhiteSpace(sampleKey) ||
            string.IsNullOrWhiteSpace(sampleLabel))
            throw new InvalidDataException(
                "A captured average requires its sample identity.");

        // All later steps use these copies rather than the arguments; the PNG arrays are cloned
        // too, so a caller changing its buffers after the call cannot alter what is hashed and
        // written.
        var frozen = AnalysisRunner.Clone(average);
        var presentation = AnalysisRunner.Clone(view);
        var marks = annotations is null ? null : AnalysisRunner.Clone(annotations);
        byte[] es = (byte[])pngEs.Clone(), en = (byte[])pngEn.Clone();
        // Order matters here: the view and the annotations are checked against the frozen average
        // and its source ids.
        frozen.Validate(ct);
        presentation.Validate(frozen);
        marks?.Validate(frozen.SourceSnapshots.Select(source => source.Id));
        // Called for its checks on the PNG bytes; the dimensions themselves are not used here.
        ZentetixReportFigures.PngDimensions(es);
        ZentetixReportFigures.PngDimensions(en);

        var averageHash = AverageHash(frozen);
        var viewHash = ScientificReliability.Hash(presentation);
        // Both languages share one revision id, and VerifyAndReadAverage refuses variants whose
        // RevisionId values differ.
        string revision = Guid.NewGuid().ToString("N");
        // Builds the metadata for one language; apart from Language, PngSha256 and the modeling
        // diagnostic text, both languages get the same values. Mode is DOSY only when AxisMode is
        // DOSY; any other axis mode gives ZenteTix.
        ReportMapMetadata Metadata(string language, byte[] png) => new()
        {
            RevisionId = revision,
            Language = language,
            SampleKey = sampleKey,
            SampleLabel = sampleLabel,
            Mode = frozen.AxisMode == "DOSY" ? "DOSY" : "ZenteTix",
            AxisMode = frozen.AxisMode,
            SourceIds = [.. frozen.SourceSnapshots.Select(s => s.Id)],
            SourceLabels = [.. frozen.SourceSnapshots.Select(s => s.Label)],
            SourceFingerprints = [.. frozen.SourceSnapshots.Select(s => s.SourceFingerprint)],
            SourceSnapshotHashes = [.. frozen.SourceSnapshots.Select(SourceHash)],
            PngSha256 = HashBytes(png),
            AverageInputSha256 = frozen.InputSha256,
            Representation = presentation.Representation,
            PresentationRevision = PresentationRevision,
            ModelingDiagnostic = ReportMapFigures.DescribeModeling(
                frozen, language),
            SpectrumAnnotations = marks,
            SpectrumAnnotationsSha256 = marks?.Sha256(),
            AverageViewSha256 = viewHash,
            CapturedAverageSha256 = averageHash
        };
        var metadataEs = Metadata("es", es);
        var metadataEn = Metadata("en", en);

        // Files are written to the transaction's stage folder and reach newFolder only on Commit;
        // Dispose in the finally block runs whether or not Commit was reached.
        var tx = new ScientificExportTransaction(newFolder);
        try
        {
            // The average goes into an average subfolder; VerifyReceipt later requires
            // average/ramp_average.json and average/average_completed.json from it.
            await frozen.SaveAsync(
                Path.Combine(tx.StageFolder, "average"),
                ct);
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(tx.StageFolder, "average_view.json"),
                presentation,
                ct);
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(tx.StageFolder, "sources.json"),
                frozen.SourceSnapshots,
                ct);
            // Writes each language's PNG and metadata under file names built from the language
            // code, which LoadAsync and VerifyAndReadAverage rebuild in the same way.
            foreach (var pair in new[]
                     {
                         (Language: "es", Png: es, Metadata: metadataEs),
                         (Language: "en", Png: en, Metadata: metadataEn)
                     })
            {
                ct.ThrowIfCancellationRequested();
                await File.WriteAllBytesAsync(
                    Path.Combine(tx.StageFolder, $"map-{pair.Language}.png"),
                    pair.Png,
                    ct);
                await TraceabilityService.WriteJsonAndHashAsync(
                    Path.Combine(tx.StageFolder,
                        $"report_map-{pair.Language}.json"),
                    pair.Metadata,
                    ct);
            }
            // The receipt must exist before Verify runs, because verification starts with
            // VerifyReceipt on the stage folder.
            await tx.WriteReceiptAsync("COMPLETED.json", Schema, ct);
            // Both variants are verified in the stage folder, so a mismatch throws before anything
            // becomes visible at newFolder.
            Verify(new ReportMapFigure
            {
                Folder = tx.StageFolder,
                Metadata = metadataEs,
                PngBytes = es
            }, ct);
            Verify(new ReportMapFigure
            {
                Folder = tx.StageFolder,
                Metadata = metadataEn,
                PngBytes = en
            }, ct);
            tx.Commit("COMPLETED.json", ct, progress);
            // The returned figures point at the committed folder, not the stage folder, and reuse
            // the in-memory metadata and PNG copies.
            string full = Path.GetFullPath(newFolder);
            return new ReportMapCapturedAverage
            {
                Folder = full,
                Es = new ReportMapFigure
                {
                    Folder = full,
                    Metadata = metadataEs,
                    PngBytes = es
                },
                En = new ReportMapFigure
                {
                    Folder = full,
                    Metadata = metadataEn,
                    PngBytes = en
                }
            };
        }
        finally
        {
            tx.Dispose();
        }
    }

    public static async Task<ReportMapFigure> LoadAsync(
        string folder,
        string language,
        CancellationToken ct = default)
    {
        // Only es and en are accepted; any other value throws before a file is touched.
        if (language is not ("es" or "en"))
            throw new ArgumentException(
                "Choose an explicit report language.", nameof(language));
        ct.ThrowIfCancellationRequested();
        folder = Path.GetFullPath(folder);
        // The receipt is checked first, so the metadata and PNG read below come from files whose
        // hashes were just confirmed.
        VerifyReceipt(folder, ct);
        var metadataTask = File.ReadAllTextAsync(
            Path.Combine(folder, $"report_map-{language}.json"), ct);
        // The metadata is awaited before the PNG read starts; it is then deserialized while the
        // PNG read runs.
        var metadataText = await metadataTask;
        string pngPath = Path.Combine(folder, $"map-{language}.png");
        var pngTask = File.ReadAllBytesAsync(pngPath, ct);
        var metadata = JsonSerializer.Deserialize<ReportMapMetadata>(
            metadataText, JsonDefaults.Options) ??
            throw new InvalidDataException("Missing captured report metadata.");
        var png = await pngTask;
        var figure = new ReportMapFigure
        {
            Folder = folder,
            Metadata = metadata,
            PngBytes = png
        };
        // Full verification; the average it loads is discarded here.
        Verify(figure, ct);
        return figure;
    }

    public static async Task<Average2D> ReadAverageAsync(
        string folder,
        CancellationToken ct = default)
    {
        folder = Path.GetFullPath(folder);
        VerifyReceipt(folder, ct);
        // Loads the Spanish figure only for its verified metadata, whose CapturedAverageSha256 the
        // freshly loaded average must match.
        var figure = await LoadAsync(folder, "es", ct);
        var average = await Average2D.LoadAsync(
            Path.Combine(folder, "average", "ramp_average.json"), ct);
        if (AverageHash(average) != figure.Metadata.CapturedAverageSha256)
            throw new InvalidDataException(
                "Captured average changed after selection.");
        return average;
    }

    public static async Task<ReportMapFigure> ExportToAsync(
        string folder,
        string newFolder,
        string language,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        // Verifies the source capture for the requested language before anything is copied.
        await LoadAsync(folder, language, ct);
        folder = Path.GetFullPath(folder);
        var files = VerifyReceipt(folder, ct);
        // Hashes every receipt file before copying, so the staged copies can be compared against
        // the same content.
        var hashes = files.ToDictionary(
            relative => relative,
            relative => TraceabilityService.ComputeFileSha256(
                Path.Combine(folder, relative)));
        // The using declaration disposes the transaction when the method exits, including when an
        // exception is thrown.
        using var tx = new ScientificExportTransaction(newFolder);
        foreach (string relative in files)
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(tx.StageFolder, relative);
            // Subfolders such as average are recreated in the stage; FileMode.CreateNew makes a
            // second copy to the same target throw instead of overwriting it.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = new FileStream(
                Path.Combine(folder, relative), FileMode.Open, FileAccess.Read,
                FileShare.Read);
            await using var output = new FileStream(
                target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output, ct);
        }
        // Rechecks the source after copying; together with the hash comparison below, this detects
        // files replaced during the copy.
        VerifyReceipt(folder, ct);
        if (hashes.Any(pair => TraceabilityService.ComputeFileSha256(
            Path.Combine(tx.StageFolder, pair.Key)) != pair.Value))
            throw new InvalidDataException(
                "Captured report files changed while being copied.");
        // The staged folder gets its own receipt before it is loaded and committed.
        await tx.WriteReceiptAsync("COMPLETED.json", Schema, ct);
        // Test the metadata requested by the user before making it visible.
        await LoadAsync(tx.StageFolder, language, ct);
        tx.Commit("COMPLETED.json", ct, progress);
        // Returns the figure as loaded and verified from the committed location.
        return await LoadAsync(newFolder, language, ct);
    }

    /// <summary>
    /// Throws InvalidDataException on any mismatch and returns nothing on success.
    /// </summary>
    public static void Verify(
        ReportMapFigure figure,
        CancellationToken ct = default) =>
        VerifyAndReadAverage(figure, ct);

    /// <summary>
    /// Needs the figure's folder to hold a capture with a receipt; each failed check throws
    /// InvalidDataException, and no partial result is returned.
    /// </summary>
    internal static Average2D VerifyAndReadAverage(
        ReportMapFigure figure,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var metadata = figure.Metadata;
        string folder = Path.GetFullPath(figure.Folder);
        VerifyReceipt(folder, ct);
        // Checks the in-memory metadata alone: the fixed schema and presentation revision, an
        // N-format Guid revision, a known language and mode, no single-view hash, hash-shaped view
        // and average hashes, and a PngSha256 that matches the supplied bytes.
        if (metadata.Schema != "pelbetor.report-map.v1" ||
            !Guid.TryParseExact(metadata.RevisionId, "N", out _) ||
            metadata.Language is not ("es" or "en") ||
            metadata.Mode is not ("DOSY" or "ZenteTix") ||
            metadata.PresentationRevision != PresentationRevision ||
            metadata.SingleViewSha256 is not null ||
            !RampMapAverage.IsHash(metadata.AverageViewSha256 ?? "") ||
            !RampMapAverage.IsHash(metadata.CapturedAverageSha256 ?? "") ||
            metadata.PngSha256 != HashBytes(figure.PngBytes) ||
            string.IsNullOrWhiteSpace(metadata.SampleKey) ||
            string.IsNullOrWhiteSpace(metadata.SampleLabel))
            throw new InvalidDataException(
                "Invalid captured average report identity or image binding.");
        ZentetixReportFigures.PngDimensions(figure.PngBytes);
        var declaredMetadata = ReadJson<ReportMapMetadata>(
            folder, $"report_map-{metadata.Language}.json");
        // The in-memory metadata and PNG must equal what is on disk, so a figure built in memory
        // cannot pass with content that differs from its folder.
        if (ScientificReliability.Hash(declaredMetadata) !=
                ScientificReliability.Hash(metadata) ||
            !File.ReadAllBytes(Path.Combine(folder,
                $"map-{metadata.Language}.png")).AsSpan()
                .SequenceEqual(figure.PngBytes))
            throw new InvalidDataException(
                "The captured report image or metadata changed after selection.");
        // The asynchronous load runs on the thread pool and is waited on, which lets this
        // synchronous method reuse Average2D.LoadAsync.
        var average = Task.Run(() => Average2D.LoadAsync(
            Path.Combine(folder, "average", "ramp_average.json"), ct),
            ct).GetAwaiter().GetResult();
        var view = ReadJson<ReportMapAverageView>(folder, "average_view.json");
        view.Validate(average);
        var sources = ReadJson<RampMapSource[]>(folder, "sources.json");
        // Cross-checks the average, view and metadata hashes and fields, and requires every source
        // list to have the same length before the indexed loop below.
        if (AverageHash(average) != metadata.CapturedAverageSha256 ||
            ScientificReliability.Hash(view) != metadata.AverageViewSha256 ||
            average.InputSha256 != metadata.AverageInputSha256 ||
            average.AxisMode != metadata.AxisMode ||
            (average.AxisMode == "DOSY" ? "DOSY" : "ZenteTix") != metadata.Mode ||
            view.Representation != metadata.Representation ||
            sources.Length != average.SourceSnapshots.Length ||
            sources.Length != metadata.SourceIds.Length ||
            metadata.SourceLabels.Length != sources.Length ||
            metadata.SourceFingerprints.Length != sources.Length ||
            metadata.SourceSnapshotHashes.Length != sources.Length)
            throw new InvalidDataException(
                "Captured average sources, model or presentation changed.");
        // Sources are compared position by position, so reordered sources fail even when the same
        // set is present.
        for (int index = 0; index < sources.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            if (SourceHash(sources[index]) !=
                    SourceHash(average.SourceSnapshots[index]) ||
                sources[index].Id != metadata.SourceIds[index] ||
                sources[index].Label != metadata.SourceLabels[index] ||
                sources[index].SourceFingerprint !=
                    metadata.SourceFingerprints[index] ||
                !SnapshotDisplayHashCompatibility.SourceMatches(
                    sources[index],
                    metadata.SourceSnapshotHashes[index]))
                throw new InvalidDataException(
                    "Captured report source identities changed.");
        }
        metadata.SpectrumAnnotations?.Validate(metadata.SourceIds);
        // Annotations and their hash must be both present or both absent, and when present the
        // hash must match.
        if ((metadata.SpectrumAnnotations is null) !=
                (metadata.SpectrumAnnotationsSha256 is null) ||
            metadata.SpectrumAnnotations?.Sha256() !=
                metadata.SpectrumAnnotationsSha256)
            throw new InvalidDataException(
                "Captured report spectral annotation binding changed.");

        // Picks the other language: es gives en, and en gives es.
        string folderedLanguage = metadata.Language == "es" ? "en" : "es";
        var folderedMetadata = ReadJson<ReportMapMetadata>(
            folder, $"report_map-{folderedLanguage}.json");
        // The other variant must be a different language with the same revision, sample, hashes,
        // representation, modes and ordered source ids and snapshot hashes; its labels,
        // fingerprints and PNG are not compared here.
        if (folderedMetadata.Language == metadata.Language ||
            folderedMetadata.RevisionId != metadata.RevisionId ||
            folderedMetadata.SampleKey != metadata.SampleKey ||
            folderedMetadata.SampleLabel != metadata.SampleLabel ||
            folderedMetadata.AverageViewSha256 != metadata.AverageViewSha256 ||
            folderedMetadata.CapturedAverageSha256 !=
                metadata.CapturedAverageSha256 ||
            folderedMetadata.AverageInputSha256 !=
                metadata.AverageInputSha256 ||
            folderedMetadata.Representation != metadata.Representation ||
            folderedMetadata.AxisMode != metadata.AxisMode ||
            folderedMetadata.Mode != metadata.Mode ||
            !folderedMetadata.SourceIds.AsSpan()
                .SequenceEqual(metadata.SourceIds.AsSpan()) ||
            !folderedMetadata.SourceSnapshotHashes.AsSpan()
                .SequenceEqual(metadata.SourceSnapshotHashes.AsSpan()))
            throw new InvalidDataException(
                "Captured language variants do not refer to the same exact view.");
        return average;
    }

    private static string[] VerifyReceipt(
        string folder,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Trimming the trailing separator keeps the prefix test below exact; for example, folder
        // C:\cap accepts C:\cap\map-es.png but rejects C:\cap2\map-es.png.
        folder = Path.TrimEndingDirectorySeparator(folder);
        using var receipt = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(folder, "COMPLETED.json")));
        if (receipt.RootElement.GetProperty("schema").GetString() != Schema)
            throw new InvalidDataException(
                "Unsupported captured average receipt.");
        // Case-insensitive, so two entries that differ only in case count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in receipt.RootElement.GetProperty("files").EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            string relative = record.GetProperty("path").GetString() ?? "";
            string expected = Path.GetFullPath(Path.Combine(folder, relative));
            // Each entry must be non-empty and relative, appear only once, resolve inside the
            // folder, exist, have no reparse point between it and the folder, and match its
            // recorded SHA-256.
            if (relative.Length == 0 || Path.IsPathRooted(relative) ||
                !seen.Add(relative) ||
                !expected.StartsWith(folder + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(expected) ||
                HasReparseAncestor(expected, folder) ||
                TraceabilityService.ComputeFileSha256(expected) !=
                    record.GetProperty("sha256").GetString())
                throw new InvalidDataException(
                    "Captured report receipt or file integrity changed.");
        }
        // These entries use forward slashes, so they match only receipt paths written the same
        // way; extra listed files are allowed and are returned as well.
        string[] required =
        {
            "sources.json", "average_view.json",
            "average/ramp_average.json", "average/average_completed.json",
            "map-es.png", "map-en.png", "report_map-es.json",
            "report_map-en.json"
        };
        foreach (string relative in required)
            if (!seen.Contains(relative))
                throw new InvalidDataException(
                    $"Captured report receipt omits {relative}.");
        // Sorted ordinally, so callers such as ExportToAsync copy files in a stable order.
        return [.. seen.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Walks from path up through its parents to stop, checking stop itself as well, and returns
    /// true if any of them has the ReparsePoint attribute; reaching the root without meeting stop
    /// throws.
    /// </summary>
    private static bool HasReparseAncestor(string path, string stop)
    {
        while (true)
        {
            if ((File.GetAttributes(path) &
                    FileAttributes.ReparsePoint) != 0)
                return true;
            if (string.Equals(path, stop, StringComparison.OrdinalIgnoreCase))
                return false;
            path = Path.GetDirectoryName(path) ??
                throw new InvalidDataException("Invalid capture root.");
        }
    }

    /// <summary>
    /// Throws if the JSON deserializes to null, for example a file that contains only null.
    /// </summary>
    private static T ReadJson<T>(string folder, string filename)
    {
        var text = File.ReadAllText(Path.Combine(folder, filename));
        var value = JsonSerializer.Deserialize<T>(text, JsonDefaults.Options);
        if (value is null)
            throw new InvalidDataException(
                "Missing captured report document: " + filename);
        return value;
    }
    private static string HashBytes(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Hashes a source's JSON after removing the map's notice property, so two sources that differ
    /// only in that notice get the same hash.
    /// </summary>
    private static string SourceHash(RampMapSource source)
    {
        var node = JsonSerializer.SerializeToNode(
            source, JsonDefaults.Options)!.AsObject();
        node["map"]!.AsObject().Remove("notice");
        return ScientificReliability.Hash(node);
    }
    /// <summary>
    /// Like SourceHash, but for the whole average: notice and continuousResidualText are dropped
    /// from every source snapshot map before hashing, so changes to those texts alone do not change
    /// CapturedAverageSha256.
    /// </summary>
    private static string AverageHash(Average2D average)
    {
        var node = JsonSerializer.SerializeToNode(
            average, JsonDefaults.Options)!.AsObject();
        foreach (var source in node["sourceSnapshots"]!.AsArray())
        {
            var map = source!["map"]!.AsObject();
            map.Remove("notice");
            map.Remove("continuousResidualText");
        }
        return ScientificReliability.Hash(node);
    }
}
