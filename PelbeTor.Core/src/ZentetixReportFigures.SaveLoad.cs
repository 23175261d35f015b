/*
 * Archives calibrated ZenteTix figures as an English/Spanish PNG pair for a report and later
 * reloads them. Each archive is tied to one calculated ramp revision by a SHA-256 fingerprint of
 * the run, its input manifest, the resin context and every saved CSV result table. SaveAsync
 * checks that the map, view, projection and PNGs agree and then writes everything through a staged
 * export transaction. Loaders only accept folders that contain COMPLETED.json and whose metadata
 * hash, source fingerprint, map snapshot and PNG hashes still match. PngDimensions checks PNG
 * structure and that the decompressed pixel data has exactly the declared size.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Archives and loads exact, revision-bound ZenteTix figures for reports.</summary>
public static class ZentetixReportFigures
{
    /// <summary>
    /// Lookup table for the standard reflected CRC-32 that PNG chunk trailers use, with one entry
    /// for each possible byte value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        // Each entry comes from eight shift steps: after a right shift, the polynomial is XORed in
        // when the shifted-out bit was set.
        uint n = (uint)i; for (int j = 0; j < 8; j++) n = (n & 1U) != 0 ? 0xEDB88320U ^ (n >> 1) : n >> 1; return n;
    }).ToArray();

    /// <summary>Hashes the report-selected ramp, its calculation provenance and the resin context.</summary>
    public static string SourceFingerprint(BatchReportEntry entry)
    {
        // Results must exist and the run's input manifest must verify; otherwise no fingerprint is
        // produced and the caller gets an exception rather than an empty identity.
        if (entry.Results is null || !ScientificReviewProvenance.TryRunContentHash(entry.Run, out string runHash)) throw new InvalidDataException("ZenteTix: the calculated ramp's original-input manifest cannot be verified.");
        // Result tables are sorted by file name with ordinal comparison before hashing, so the
        // fingerprint does not depend on the order in which the directory lists them.
        var tables = System.IO.Directory.GetFiles(entry.Results.OutputDirectory, "*.csv").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToDictionary(Path.GetFileName, TraceabilityService.ComputeFileSha256)!;
        // A ramp with no CSV tables has no result revision to bind to, so it is rejected.
        if (tables.Count == 0) throw new InvalidDataException("ZenteTix: the calculated ramp has no saved result tables.");
        // The fingerprint hashes the JSON form of this anonymous object, so changing the run, any
        // input, the resin context or any table byte gives a different value.
        return Hash(new { entry.Run.RunId, entry.Run.ConfigurationSha256, RunInputManifestSha256 = runHash, ResinContextSha256 = ScientificReviewReporting.ResinContext(entry.Project), ResultTableSha256 = tables });
    }

    /// <summary>Verifies that a selected map is the exact calibrated, statistically valid result of the selected ramp.</summary>
    public static void ValidateBinding(BatchReportEntry entry, DosyMapResult map)
    {
        // The map's own consistency is checked first, then its resin context and input-manifest
        // hash are compared with those of the selected run.
        map.Validate();
        if (DosyAssignmentEvidence.Context(map) != ScientificReviewReporting.ResinContext(entry.Project) || !ScientificReviewProvenance.TryRunContentHash(entry.Run, out string selected) || !ScientificReviewProvenance.TryRunContentHash(new RunRecord { OutputDirectory = map.Folder, InputManifestSha256 = map.InputManifestSha256 }, out string mapHash) || !string.Equals(selected, mapHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ZenteTix: this map is not bound to the calculated ramp and its original inputs. Open the matching results and calculate/open their map.");
        string fingerprint = SourceFingerprint(entry);
        // An automatic calibration snapshot is optional, but when present it must name this run
        // and the current fingerprint.
        if (map.AutomaticReportCalibration is { } automatic && (automatic.RunId != entry.Run.RunId || automatic.SourceFingerprint != fingerprint)) throw new InvalidDataException("ZenteTix: automatic calibration snapshot belongs to a different calculated-ramp revision.");
        // Only the first saved calibration row is used as the reference.
        var rows = entry.Results.Calibration.Rows.FirstOrDefault();
        if (rows is null) throw new InvalidDataException("ZenteTix: saved calibration is missing.");
        // A factor missing from the row yields null, which SameNumber rejects, so absent values
        // fail in the same way as mismatched ones.
        foreach (var (name, actual) in new[] { ("InternalStandardFactor", map.ReferenceFactor), ("TemperatureFactor", map.TemperatureFactor), ("OutputTemperatureK", map.OutputTemperatureK) })
            if (!SameNumber(rows.GetValueOrDefault(name), actual)) throw new InvalidDataException($"ZenteTix: map and calculated ramp have incompatible {name}.");
        // The map stores its base coefficient as text, so it is parsed with the invariant culture
        // before the same tolerance comparison.
        if (!double.TryParse(map.Calibration.GetValueOrDefault("BaseDiffusionCoefficient"), NumberStyles.Float, CultureInfo.InvariantCulture, out double mapBase) || !SameNumber(rows.GetValueOrDefault("BaseDiffusionCoefficient"), mapBase)) throw new InvalidDataException("ZenteTix: map and calculated ramp have incompatible gradient calibration.");
    }

    /// <summary>
    /// Both values must be finite and positive and differ by at most 1e-10 of the larger one; for
    /// example 2.0 and 2.0000000001 differ by 1e-10, which is within 2e-10, so they match.
    /// </summary>
    private static bool SameNumber(string? recorded, double actual)
        => double.IsFinite(actual) && actual > 0 && double.TryParse(recorded, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) && value > 0 && Math.Abs(value - actual) <= 1e-10 * Math.Max(value, actual);

    /// <summary>Transactionally archives one revision-bound exact ES/EN figure.</summary>
    public static async Task<string> SaveAsync(BatchReportEntry entry, DosyMapResult map, ZentetixReportView view, IReadOnlyDictionary<string, string> pngPaths, CancellationToken ct = default, bool selectForReport = false, DosyProjectionModel? projection = null, DosyGaussianField? projectionField = null)
    {
        // Validation runs before any file is read or written, so a rejected request leaves the
        // store untouched.
        ct.ThrowIfCancellationRequested(); ValidateBinding(entry, map); ValidateAnnotations(view, entry.Run.RunId);
        // Plain DOSY mode, uncorrected views, unknown representations and thresholds outside the
        // open interval (0, 1) are all refused.
        if ((view.Mode == "DOSY" || !view.Corrected || view.Representation is not ("original" or "model" or "residual")) || !double.IsFinite(view.Threshold) || view.Threshold <= 0 || view.Threshold >= 1) throw new InvalidDataException("Select a valid calibrated ZenteTix view before adding it to the report.");
        double[] captured = map.Axis(view.Mode, view.Mode == "empirical", view.Corrected, view.MolecularSettings);
        // The view's projection flag and the projection argument must agree, so a snapshot can be
        // neither silently dropped nor silently added.
        if (view.HasProjectionSnapshot != (projection is not null)) throw new InvalidDataException("Inconsistent projection snapshot selection.");
        if (projection is not null)
        {
            // The projection must hash to the value recorded in the view, and a model projection
            // also needs its Gaussian field with a matching hash.
            if (Hash(projection) != view.ProjectionSha256 || view.Representation != projection.SourceRepresentation || (projection.SourceRepresentation == "model" && (projectionField is null || Hash(projectionField) != view.FieldSha256))) throw new InvalidDataException("The submitted projection differs from the selected figure.");
            projection.Validate(map, captured, view.Mode, projectionField, view.Representation);
        }
        // An axis needs at least two finite positive values to span a range.
        if (captured.Count(x => double.IsFinite(x) && x > 0) < 2) throw new InvalidDataException("Invalid ZenteTix axis.");
        // A fresh load confirms that the displayed map matches its saved source.
        string mapPath = Path.Combine(map.Folder, "dosy_map.json");
        // The file bytes and the parsed map come from separate reads; the bytes are archived as
        // the snapshot.
        byte[] mapBytes = await File.ReadAllBytesAsync(mapPath, ct); var savedMap = await DosyService.LoadAsync(mapPath, ct);
        ValidateBinding(entry, savedMap);
        // Comparing object hashes catches an edited on-screen map, and comparing the byte hash
        // with a fresh file hash catches the file changing between reads.
        if (Hash(savedMap) != Hash(map) || HashBytes(mapBytes) != TraceabilityService.ComputeFileSha256(mapPath)) throw new InvalidDataException("The displayed map differs from its saved source. Reopen the saved map.");
        var images = new Dictionary<string, byte[]>();
        foreach (string language in new[] { "es", "en" })
        {
            // Both languages must be supplied, and each PNG is structurally checked before
            // anything is staged.
            if (!pngPaths.TryGetValue(language, out string? path)) throw new InvalidDataException("Both ES and EN figures are required.");
            byte[] png = await File.ReadAllBytesAsync(path, ct); PngDimensions(png); images.Add(language, png);
        }
        string source = SourceFingerprint(entry);
        var metadata = new ZentetixReportFigureMetadata
        {
            RunId = entry.Run.RunId, SourceFingerprint = source, MapPath = mapPath, MapSha256 = HashBytes(mapBytes),
            Method = map.EffectiveMethod, SolverStatus = map.SolverStatus, ReferenceFactor = map.ReferenceFactor, TemperatureFactor = map.TemperatureFactor, OutputTemperatureK = map.OutputTemperatureK,
            View = AnalysisRunner.Clone(view), PngSha256 = images.ToDictionary(p => p.Key, p => HashBytes(p.Value)), SelectionKind = selectForReport ? "explicit-current-ramp" : null
        };
        // The folder name starts with a millisecond UTC timestamp, so an ordinal descending sort
        // puts the newest archive first; the revision GUID keeps names unique within one
        // millisecond.
        string folder = Path.Combine(Store(entry), DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + metadata.Revision.ToString("N"));
        using var transaction = new ScientificExportTransaction(folder);
        foreach (var image in images) await File.WriteAllBytesAsync(Path.Combine(transaction.StageFolder, "zentetix_" + image.Key + ".png"), image.Value, ct);
        await File.WriteAllBytesAsync(Path.Combine(transaction.StageFolder, "map_snapshot.json"), mapBytes, ct);
        if (projection is not null) await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(transaction.StageFolder, "projection_snapshot.json"), projection, ct);
        string hash = await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(transaction.StageFolder, "attachment.json"), metadata, ct);
        await File.WriteAllTextAsync(Path.Combine(transaction.StageFolder, "attachment.sha256"), hash, ct);
        // The fingerprint is computed again after staging, so results that changed during capture
        // abort the transaction instead of being archived under an old identity.
        if (SourceFingerprint(entry) != source) throw new InvalidDataException("Result revision changed during figure capture.");
        // The receipt is written before the commit, and the loaders only consider folders in which
        // COMPLETED.json exists.
        await transaction.WriteReceiptAsync("COMPLETED.json", "resinatonce.report-zentetix.v1", ct); transaction.Commit("COMPLETED.json", ct);
        return folder;
    }

    /// <summary>Loads the newest complete figure whose source identity exactly matches this result revision.</summary>
    public static ZentetixReportFigure? LoadLatest(BatchReportEntry entry, string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported report language."); string root = Store(entry);
        if (!Directory.Exists(root)) return null;
        // Only the newest complete folder is considered; if it belongs to an older revision, Load
        // throws instead of falling back to an earlier archive.
        string? folder = Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "COMPLETED.json"))).OrderByDescending(d => d, StringComparer.Ordinal).FirstOrDefault();
        return folder is null ? null : Load(entry, language, folder);
    }

    /// <summary>
    /// Returns the newest complete figure explicitly selected for the current ramp; unselected
    /// archives are skipped, but a corrupted or unknown-contract archive stops the search with an
    /// exception.
    /// </summary>
    public static ZentetixReportFigure? LoadLatestSelected(BatchReportEntry entry, string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported report language."); string root = Store(entry);
        if (!Directory.Exists(root)) return null;
        foreach (string folder in Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "COMPLETED.json"))).OrderByDescending(d => d, StringComparer.Ordinal))
        {
            // Metadata is capped at 4 MiB and its hash is checked before the JSON is trusted
            // enough to read its selection kind.
            byte[] meta = ReadBounded(Path.Combine(folder, "attachment.json"), 4 * 1024 * 1024);
            if (HashBytes(meta) != File.ReadAllText(Path.Combine(folder, "attachment.sha256")).Trim()) throw new InvalidDataException("ZenteTix attachment metadata hash mismatch; no older figure is substituted.");
            ZentetixReportFigureMetadata value = JsonSerializer.Deserialize<ZentetixReportFigureMetadata>(meta, JsonDefaults.Options) ?? throw new InvalidDataException("Missing ZenteTix metadata.");
            if (value.SelectionKind == "explicit-current-ramp") return Load(entry, language, folder);
            // Null means the figure was not selected and the search continues; any other
            // unrecognised value is treated as an error.
            if (value.SelectionKind is not null) throw new InvalidDataException("Unknown ZenteTix selection contract.");
        }
        return null;
    }

    public static ZentetixReportFigure Load(BatchReportEntry entry, string language, string folder)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported report language.");
        // A folder without its completion receipt may be a partly written export and is refused.
        if (!File.Exists(Path.Combine(folder, "COMPLETED.json"))) throw new InvalidDataException("Incomplete ZenteTix report figure.");
        byte[] meta = ReadBounded(Path.Combine(folder, "attachment.json"), 4 * 1024 * 1024);
        if (HashBytes(meta) != File.ReadAllText(Path.Combine(folder, "attachment.sha256")).Trim()) throw new InvalidDataException("ZenteTix attachment metadata hash mismatch.");
        var value = JsonSerializer.Deserialize<ZentetixReportFigureMetadata>(meta, JsonDefaults.Options) ?? throw new InvalidDataException("Missing ZenteTix metadata.");
        // The schema must equal the contract string SaveAsync writes in its receipt, and the run
        // and fingerprint must match the current revision.
        if (value.Schema != "resinatonce.report-zentetix.v1" || value.RunId != entry.Run.RunId || value.SourceFingerprint != SourceFingerprint(entry)) throw new InvalidDataException("ZenteTix figure belongs to another source or an earlier result revision. Add the matching map again.");
        ValidateAnnotations(value.View, entry.Run.RunId);
        // The map snapshot is read with a 512 MiB cap and must hash to the value recorded at save
        // time.
        if (HashBytes(ReadBounded(Path.Combine(folder, "map_snapshot.json"), 512 * 1024 * 1024)) != value.MapSha256) throw new InvalidDataException("ZenteTix saved map hash mismatch.");
        byte[] bytes = ReadBounded(Path.Combine(folder, "zentetix_" + language + ".png"), 128 * 1024 * 1024);
        // The PNG for the requested language must be recorded in the metadata and hash to that
        // value; then its structure is checked again.
        if (!value.PngSha256.TryGetValue(language, out string? expected) || expected != HashBytes(bytes)) throw new InvalidDataException("ZenteTix PNG hash mismatch.");
        PngDimensions(bytes); return new ZentetixReportFigure(bytes, value, language, folder);
    }

    private static void ValidateAnnotations(ZentetixReportView view, Guid runId)
    {
        // A selected band needs a non-negative index and a captured projection hash, and a cross
        // peak can only be selected within a band.
        if ((view.SelectedProjectionBand is { } band && (band < 0 || view.ProjectionSha256 is null)) || (view.SelectedCrossPeak is not null && view.SelectedProjectionBand is null)) throw new InvalidDataException("Selected report band requires its captured projection.");
        // A viewport, when present, needs finite bounds with each minimum strictly below its
        // maximum.
        if (view.Viewport is { } viewport && (!double.IsFinite(viewport.MinimumPpm) || !double.IsFinite(viewport.MaximumPpm) || !double.IsFinite(viewport.MinimumLogQ) || !double.IsFinite(viewport.MaximumLogQ) || viewport.MinimumPpm >= viewport.MaximumPpm || viewport.MinimumLogQ >= viewport.MaximumLogQ)) throw new InvalidDataException("Invalid captured report viewport.");
        view.SpectrumAnnotations?.Validate([runId.ToString("N")]);
        // Annotations and their hash must both be present or both be absent, and the recomputed
        // hash must equal the recorded one.
        if ((view.SpectrumAnnotations is null) != (view.SpectrumAnnotationsSha256 is null) || view.SpectrumAnnotations?.Sha256() != view.SpectrumAnnotationsSha256) throw new InvalidDataException("ZenteTix report spectral annotations changed or belong to another ramp.");
    }

    /// <summary>Returns the exact projection archived with the figure, never a projection recomputed from current settings.</summary>
    public static DosyProjectionModel? ReadSavedProjection(ZentetixReportFigure figure)
    {
        // Figures saved without a projection return null rather than a recomputed projection.
        if (!figure.Metadata.View.HasProjectionSnapshot) return null;
        byte[] bytes = ReadBounded(Path.Combine(figure.Folder, "projection_snapshot.json"), 64 * 1024 * 1024);
        if (HashBytes(bytes) != figure.Metadata.View.ProjectionSha256) throw new InvalidDataException("The archived projection no longer matches the selected figure.");
        return JsonSerializer.Deserialize<DosyProjectionModel>(bytes, JsonDefaults.Options) ?? throw new InvalidDataException("Empty archived projection.");
    }

    /// <summary>Validates PNG structure, chunk CRCs and exact pixel-data length; returns the image dimensions.</summary>
    public static (int Width, int Height) PngDimensions(byte[] bytes)
    {
        // 33 bytes is the minimum: an 8-byte signature plus a full IHDR chunk of 4 length, 4 type,
        // 13 data and 4 CRC bytes.
        if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)) throw new InvalidDataException("Invalid PNG figure.");
        int width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)), height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
        // Each side is capped at 16000 pixels and the pixel count at 100 million, which bounds the
        // decompression work below.
        if (width <= 0 || height <= 0 || width > 16000 || height > 16000 || (long)width * height > 100_000_000L) throw new InvalidDataException("PNG dimensions exceed report limits.");
        using var idat = new MemoryStream();
        bool seenHeader = false, seenEnd = false, seenPalette = false, seenData = false;
        // Per the PNG header layout, offsets 24 to 28 hold bit depth, colour type, compression,
        // filter and interlace; filledSamples is the number of samples per pixel.
        int depth = bytes[24], colorType = bytes[25], interlace = bytes[28], filledSamples = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        // Greyscale allows depths 1 to 16 and palette images 1 to 8; all other types need 8 or 16,
        // and unknown types are already rejected because filledSamples is 0.
        bool validFormat = colorType switch { 0 => depth is 1 or 2 or 4 or 8 or 16, 3 => depth is 1 or 2 or 4 or 8, _ => depth is 8 or 16 };
        if (filledSamples == 0 || !validFormat || bytes[26] != 0 || bytes[27] != 0 || interlace > 1) throw new InvalidDataException("Unsupported PNG header.");
        for (int offset = 8; offset < bytes.Length;)
        {
            if (bytes.Length - offset < 12) throw new InvalidDataException("Truncated PNG chunk.");
            uint rawLength = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
            // The declared length must fit in the remaining bytes after the 12 bytes of chunk
            // framing.
            if (rawLength > int.MaxValue || rawLength > bytes.Length - offset - 12) throw new InvalidDataException("Truncated PNG data.");
            int length = (int)rawLength; ReadOnlySpan<byte> type = bytes.AsSpan(offset + 4, 4);
            // The CRC covers the type and data bytes and is compared with the big-endian trailer.
            if (Crc(bytes.AsSpan(offset + 4, length + 4)) != BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset + length + 8, 4))) throw new InvalidDataException("PNG chunk CRC mismatch.");
            // The first chunk must be a 13-byte IHDR, which ties the fields read at fixed offsets
            // above to a CRC-checked chunk.
            if (!seenHeader && (!type.SequenceEqual("IHDR"u8) || length != 13)) throw new InvalidDataException("Missing PNG IHDR.");
            if (type.SequenceEqual("IHDR"u8)) { if (seenHeader) throw new InvalidDataException("Duplicate PNG IHDR."); seenHeader = true; }
            else if (type.SequenceEqual("PLTE"u8))
            {
                // A palette appears at most once, before any image data, holding between 1 and 256
                // three-byte entries.
                if (seenPalette || idat.Length > 0 || length == 0 || length % 3 != 0 || length > 768) throw new InvalidDataException("Invalid PNG palette.");
                seenPalette = true;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                // seenData becomes true only when another chunk follows image data, so all IDAT
                // chunks must be consecutive; palette images need PLTE first.
                if (seenData || colorType == 3 && !seenPalette) throw new InvalidDataException("Invalid PNG image data order.");
                idat.Write(bytes, offset + 8, length);
            }
            else
            {
                if (idat.Length > 0) seenData = true;
                // IEND must be empty, come after image data and end the file exactly.
                if (type.SequenceEqual("IEND"u8)) { if (length != 0 || idat.Length == 0 || offset + 12 != bytes.Length) throw new InvalidDataException("Invalid PNG end."); seenEnd = true; }
                else if ((type[0] & 0x20) == 0) throw new InvalidDataException("Unknown critical PNG chunk.");
            }
            offset += length + 12;
        }
        if (!seenHeader || !seenEnd) throw new InvalidDataException("Incomplete PNG figure.");
        // The concatenated IDAT data is read as one zlib stream, and decompressed rows are
        // discarded through a 64 KiB scratch buffer.
        idat.Position = 0; using var z = new ZLibStream(idat, CompressionMode.Decompress); byte[] scratch = new byte[65536];
        (int xStep, int yStep, int xDivisor, int yDivisor)[] passes = interlace == 0 ? [(0, 0, 1, 1)] : [(0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)];
        for (int p = 0; p < passes.Length; p++)
        {
            (int xStart, int yStart, int xStep, int yStep) = passes[p];
            // Pass sizes round up, for example width 10 with x start 4 and step 8 gives (10 - 4 +
            // 7) / 8 = 1 column; empty passes store no rows.
            int passWidth = Math.Max(0, (width - xStart + xStep - 1) / xStep), passHeight = Math.Max(0, (height - yStart + yStep - 1) / yStep);
            if (passWidth == 0 || passHeight == 0) continue;
            // For example, 100 RGBA pixels at depth 8 need (100 * 4 * 8 + 7) / 8 = 400 bytes, and
            // 10 one-bit greyscale pixels need 2.
            int rowBytes = (passWidth * filledSamples * depth + 7) / 8;
            for (int row = 0; row < passHeight; row++)
            {
                // Each row starts with a filter byte from 0 to 4, and end of stream here means
                // truncated data.
                int filter = z.ReadByte(); if (filter is < 0 or > 4) throw new InvalidDataException("Truncated PNG or invalid row filter.");
                for (int left = rowBytes; left > 0;) { int read = z.Read(scratch, 0, Math.Min(scratch.Length, left)); if (read == 0) throw new InvalidDataException("Truncated PNG pixel data."); left -= read; }
            }
        }
        // Any extra decompressed byte means the data does not match the declared dimensions.
        if (z.ReadByte() != -1) throw new InvalidDataException("PNG pixel data exceeds its declared dimensions.");
        return (width, height);
    }

    /// <summary>
    /// The register starts at all ones and is inverted at the end, as the PNG CRC requires.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> bytes) { uint c = uint.MaxValue; foreach (byte x in bytes) c = CrcTable[(int)((c ^ x) & 255)] ^ (c >> 8); return c ^ uint.MaxValue; }
    /// <summary>
    /// Archives are grouped per run ID under the project's output root.
    /// </summary>
    private static string Store(BatchReportEntry entry) => Path.Combine(entry.Project.Settings.OutputRoot, "report_figures", entry.Run.RunId.ToString("N"));
    /// <summary>
    /// Empty files and files over the limit are refused before a buffer of the exact file length is
    /// allocated and filled.
    /// </summary>
    private static byte[] ReadBounded(string path, int limit) { using var stream = File.OpenRead(path); if (stream.Length <= 0 || stream.Length > limit) throw new InvalidDataException("ZenteTix attachment size exceeds limits."); byte[] bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes); return bytes; }
    /// <summary>
    /// The hash depends on the shared JSON options, so two objects compare equal only when they
    /// serialize identically under those options.
    /// </summary>
    public static string Hash<T>(T value) => HashBytes(JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options));
    private static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
