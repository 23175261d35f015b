/*
 * Turns a folder or ZIP copy of instrument diffusion data into a hash-bound BrukerImportDocument.
 * InspectFolder and InspectZip enforce path, size and count budgets and list every file. They read
 * into a path-to-bytes map only files with retained names, plus gradient inputs that a 2rr's pulse
 * body or acqus points to, then pass the map to Inspect. Inspect turns each processed 2rr matrix
 * into one ramp through Read2D. It reads each 1r spectrum through Read1D and groups consecutive
 * experiments into ramps with BuildRamp; any error diagnostic leaves a ramp Blocked and not
 * analyzable. SHA-256 digests of sources, rows and ramps let VerifyDocument and ExtractMeanWindow
 * detect later edits. b values for 1r series come from a lazily loaded embedded calibration whose
 * digest must equal CalibrationSha256.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Bruker;

public static class BrukerImportService
{
    /// <summary>
    /// Lowercase hex digest that the embedded calibration resource must match when loaded. It is
    /// also written into each document and into row metadata, and VerifyDocument requires it
    /// unchanged.
    /// </summary>
    public const string CalibrationSha256 = "33cd7523715204b3d1bd6aaf5bc8aea69586950a14e92847178e67cc704bea18";
    /// <summary>
    /// Protocol tag stored as EncodingProtocol on every 1r-series ramp. It is part of the RampHash
    /// input, so changing it invalidates saved ramp hashes.
    /// </summary>
    public const string TboEncoding = "tbo-hdo-bipolar-calibrated-timing-v1";
    /// <summary>
    /// Cap on spectrum points plus matrix cells decoded in one Inspect call. The running total is
    /// shared by every Read1D and Read2D call, so the limit covers the whole import, not one file.
    /// </summary>
    private const long MaximumDecodedValues = 24_000_000;
    /// <summary>
    /// Strict options for the review document (case-sensitive names, no duplicate or unknown
    /// members, depth 24). They also shape the JSON that Fingerprint, RampHash and RowHash hash, so
    /// changing any option changes every stored digest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        AllowDuplicateProperties = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24,
    };
    /// <summary>
    /// Recognises processed outputs. Example: "run/12/pdata/1/1r" gives dataset "run/", experiment
    /// 12, process 1, kind 1r. The dataset group is lazy and may be empty, and it keeps its
    /// trailing slash until Inspect trims it.
    /// </summary>
    private static readonly Regex Processed = new(@"^(?<dataset>.*?)(?<experiment>\d+)/pdata/(?<process>\d+)/(?<kind>1r|2rr|procs)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the last path segment is compared, without regard to case. Files with other names are
    /// listed as available but never read unless a 2rr dependency asks for them.
    /// </summary>
    private static readonly HashSet<string> RetainedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "acqus", "acqu2s", "procs", "proc2s", "1r", "2rr", "pulseprogram", "gradient_calib", "title", "difflist", "Difframp", "EA", "auditp.txt", "audita.txt", "continuum-encoding.json"
    };

    /// <summary>
    /// Keeps a file if its last segment is a retained name or gpnam followed by digits, whatever
    /// directory it lies in.
    /// </summary>
    private static bool Retain(string path)
    {
        var name = path.Split('/')[^1];
        return RetainedNames.Contains(name) || Regex.IsMatch(name, @"^gpnam\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Lowercase hex SHA-256. Every digest compared in this class uses this form, and hashes read
    /// from review documents are lowercased before comparison.
    /// </summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static string Digest(string value) => Digest(Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Sorts pins by ordinal path before serializing, so the fingerprint does not depend on
    /// dictionary or enumeration order.
    /// </summary>
    private static string Fingerprint(IEnumerable<BrukerSourceFile> pins) => Digest(JsonSerializer.Serialize(pins.OrderBy(p => p.Path, StringComparer.Ordinal).ToArray(), Json));

    /// <summary>
    /// Decodes as Latin1 and yields "" for a missing file. Callers that need the file check
    /// ContainsKey themselves, as Read2D does for pulseprogram.
    /// </summary>
    private static string Text(Dictionary<string, byte[]> files, string path) => files.TryGetValue(path, out var bytes) ? Encoding.Latin1.GetString(bytes) : "";

    /// <summary>
    /// Each diagnostic carries a Spanish and an English message. Severity "error" is the value that
    /// sets a ramp to Blocked and that VerifyDocument checks before allowing CanAnalyze.
    /// </summary>
    private static Diagnostic Error(string code, string es, string en) => new(code, "error", es, en);
    private static Diagnostic Warning(string code, string es, string en) => new(code, "warning", es, en);

    /// <summary>
    /// Walks the folder depth-first with an explicit stack. Every file goes into available under
    /// its slash-separated relative path, but only retained names are read. The 2rr dependency pass
    /// runs after the full walk, because referenced files may appear anywhere in it. The folder
    /// name becomes the document's source label.
    /// </summary>
    public static BrukerImportDocument InspectFolder(string root, BrukerImportOptions? options = null, CancellationToken ct = default)
    {
        options ??= new();
        ValidateOptions(options);
        var sourceRoot = Path.GetFullPath(root);
        // A filesystem root such as "C:\" trims to "C:", whose parent is null, so whole drives are
        // refused along with missing folders.
        if (!Directory.Exists(sourceRoot) || Path.GetDirectoryName(sourceRoot.TrimEnd(Path.DirectorySeparatorChar)) is null)
            throw new InvalidDataException("Select an explicit dataset/copy folder, not a filesystem root.");
        // Checks the chosen root and every ancestor, so a root reached through a link or junction
        // is refused before any listing.
        RequireRegularAncestors(sourceRoot);
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var available = new Dictionary<string, (string Relative, string Full)>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<(string Directory, int Depth)>();
        pending.Push((sourceRoot, 0));
        long total = 0;
        int discovered = 0;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (directory, depth) = pending.Pop();
            // Depth is tested when a directory is popped, so a directory at depth 17 is pushed but
            // fails as soon as it is visited.
            if (depth > 16) throw new InvalidDataException("Folder nesting exceeds the import budget.");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                ct.ThrowIfCancellationRequested();
                // Counts directories as well as files, against three times MaximumFiles. For
                // example, with MaximumFiles 1000 the 3001st entry seen throws, however few of
                // them are retained.
                if (++discovered > options.MaximumFiles * 3) throw new InvalidDataException("Directory traversal exceeds the import budget.");
                var info = new FileInfo(entry);
                // The link test runs before the directory test, so a linked directory is never
                // pushed and never followed.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Symlink/junction input is not followed.");
                if ((info.Attributes & FileAttributes.Directory) != 0) { pending.Push((entry, depth + 1)); continue; }
                var relative = SafePath(Path.GetRelativePath(sourceRoot, entry).Replace('\\', '/'));
                // The map ignores case, so "acqus" and "ACQUS" in one folder collide even on a
                // case-sensitive filesystem, instead of one silently shadowing the other.
                if (!available.TryAdd(relative, (relative, entry))) throw new InvalidDataException("Duplicate or case-colliding input path.");
                // Non-retained files stay in available so that RetainActive2DDependencies can
                // still load them by referenced path.
                if (!Retain(relative)) continue;
                RetainFile(relative);
            }
        }
        RetainActive2DDependencies(files, RetainFile);
        return Inspect(files, Path.GetFileName(sourceRoot), options, ct);

        // Does nothing when the path is already loaded or was never listed; a missing dependency
        // is reported later by Read2D. Otherwise it rechecks the file's ancestors and attributes,
        // then applies the per-file, running-total and count budgets before reading.
        void RetainFile(string relative)
        {
            if (files.ContainsKey(relative) || !available.TryGetValue(relative, out var candidate)) return;
            var candidateInfo = new FileInfo(candidate.Full);
            RequireRegularAncestors(Path.GetDirectoryName(candidate.Full)!);
            if ((candidateInfo.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException("A dependency must remain a regular input file.");
            // The total grows only when the per-file check passes, and the file count is tested
            // before the new file is added, so MaximumFiles is the most that can be held.
            if (candidateInfo.Length > options.MaximumFileBytes || (total += candidateInfo.Length) > options.MaximumTotalBytes || files.Count >= options.MaximumFiles) throw new InvalidDataException("Bruker file/total resource budget exceeded.");
            using var source = File.OpenRead(candidate.Full);
            // The length seen when the file was checked is the exact size ReadBounded expects, so
            // a file that grows or shrinks before it is read throws.
            files.Add(candidate.Relative, ReadBounded(source, candidateInfo.Length, options.MaximumFileBytes, ct));
        }
    }

    /// <summary>
    /// Counterpart of InspectFolder for an archive stream. The stream stays open for the caller.
    /// Byte budgets use each entry's declared uncompressed Length, and ReadBounded later enforces
    /// that length against the real content.
    /// </summary>
    public static BrukerImportDocument InspectZip(Stream input, BrukerImportOptions? options = null, CancellationToken ct = default)
    {
        options ??= new();
        ValidateOptions(options);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count > options.MaximumFiles * 3) throw new InvalidDataException("ZIP entry-count budget exceeded.");
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var available = new Dictionary<string, (string Relative, ZipArchiveEntry Entry)>(StringComparer.OrdinalIgnoreCase);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // A trailing slash is trimmed before the path is registered, so a directory entry
            // "a/b/" and a file entry "a/b" collide as duplicates.
            var relative = SafePath(entry.FullName.Replace('\\', '/').TrimEnd('/'));
            if (!paths.Add(relative)) throw new InvalidDataException("Duplicate or case-colliding ZIP paths.");
            if (entry.FullName.EndsWith('/')) continue;
            // For archives made on Unix, the upper 16 bits of the external attributes hold the
            // file mode, and type bits 0xA000 mark a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("ZIP symbolic links are not admitted.");
            // Unlike the folder walk, the total here counts every file entry, retained or not.
            if (entry.Length > options.MaximumFileBytes || (total += entry.Length) > options.MaximumTotalBytes) throw new InvalidDataException("ZIP uncompressed resource budget exceeded.");
            // Only entries larger than 1 MiB are ratio-checked. For example, 20 MiB stored in 1
            // KiB is a ratio of 20480 and is refused.
            if (entry.Length > 1_048_576 && entry.CompressedLength > 0 && entry.Length / (double)entry.CompressedLength > 10_000) throw new InvalidDataException("ZIP expansion ratio exceeds the import budget.");
            available.Add(relative, (relative, entry));
            if (!Retain(relative)) continue;
            RetainZipEntry(relative);
        }
        RetainActive2DDependencies(files, RetainZipEntry);
        return Inspect(files, "Bruker ZIP copy", options, ct);

        // Reads a listed entry once. The count check runs before adding, so at most MaximumFiles
        // entries are held.
        void RetainZipEntry(string relative)
        {
            if (files.ContainsKey(relative) || !available.TryGetValue(relative, out var candidate)) return;
            if (files.Count >= options.MaximumFiles) throw new InvalidDataException("ZIP retained-file count budget exceeded.");
            using var source = candidate.Entry.Open();
            files.Add(candidate.Relative, ReadBounded(source, candidate.Entry.Length, options.MaximumFileBytes, ct));
        }
    }

    /// <summary>
    /// Copies in 64 KiB chunks and throws as soon as the data would pass either the declared size
    /// or the maximum. It also throws if the stream ends short of the declared size. A declared
    /// size of 0 with an empty stream returns an empty array.
    /// </summary>
    private static byte[] ReadBounded(Stream source, long expected, long maximum, CancellationToken ct)
    {
        using var destination = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            if (destination.Length + read > expected || destination.Length + read > maximum) throw new InvalidDataException("Actual input size exceeds its declaration/resource budget.");
            destination.Write(buffer, 0, read);
        }
        if (destination.Length != expected) throw new InvalidDataException("Truncated or changed input file.");
        return destination.ToArray();
    }

    /// <summary>
    /// For each retained 2rr, adds the gradient lists used by active modules and the GPNAM waveform
    /// files named in acqus, resolved against the experiment directory. Keys are copied with
    /// ToArray because retain adds to the same dictionary. If acqus is missing or a path or number
    /// is invalid, this 2rr gets no extra files, and Read2D then blocks it for what is missing.
    /// </summary>
    private static void RetainActive2DDependencies(Dictionary<string, byte[]> files, Action<string> retain)
    {
        foreach (var processed2Rr in files.Keys.Where(path => Processed.IsMatch(path) && path.EndsWith("/2rr", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            // Keeps everything up to and including the slash before "pdata/"; for example
            // "s/5/pdata/1/2rr" gives "s/5/".
            var acquisition = processed2Rr[..(processed2Rr.LastIndexOf("/pdata/", StringComparison.OrdinalIgnoreCase) + 1)];
            string[] references;
            try
            {
                var pulse = CleanPulse(Text(files, acquisition + "pulseprogram"));
                var activeLists = ActiveGradientLists(pulse).Select(list => acquisition + list.Path).ToList();
                if (!files.TryGetValue(acquisition + "acqus", out var acquisitionBytes)) continue;
                var acquisitionJcamp = BrukerJcamp.Parse(Encoding.Latin1.GetString(acquisitionBytes));
                foreach (var index in ActiveGradientIndices(pulse))
                {
                    var role = "gpnam" + index;
                    var referenced = acquisitionJcamp.Text("GPNAM" + index, "");
                    // A local gpnamN file takes precedence. Otherwise the acqus value is treated
                    // as a path under the experiment directory, and SafePath throws on an absolute
                    // or traversing value, which ends up in the catch below.
                    if (referenced.Length > 0 && !files.ContainsKey(acquisition + role))
                        activeLists.Add(acquisition + SafePath(referenced.Replace('\\', '/')));
                }
                references = activeLists.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception ex) when (ex is InvalidDataException or OverflowException) { continue; }
            foreach (var reference in references)
                retain(reference);
        }
    }

    /// <summary>
    /// Returns one signed mean per row over every original point within centerPpm ± halfWidthPpm.
    /// The row hash is recomputed first, so an edited spectrum stops extraction. For example,
    /// center 1.0 with half-width 0.05 averages the points whose ppm lies in [0.95, 1.05].
    /// </summary>
    public static double[] ExtractMeanWindow(BrukerRamp ramp, double centerPpm, double halfWidthPpm)
    {
        if (!ramp.CanAnalyze) throw new InvalidDataException("The ramp is blocked by its import firewall.");
        if (!double.IsFinite(centerPpm) || !double.IsFinite(halfWidthPpm) || halfWidthPpm <= 0 || halfWidthPpm > .5)
            throw new InvalidDataException("Require a finite explicit ppm window with 0 < half-width ≤ 0.5 ppm.");
        var values = new double[ramp.Rows.Length];
        for (int r = 0; r < ramp.Rows.Length; r++)
        {
            var row = ramp.Rows[r];
            VerifyRow(row);
            // Ppm[0] is treated as the highest and Ppm[^1] as the lowest shift. The whole window
            // must fall inside that range, because values are never extrapolated.
            if (centerPpm - halfWidthPpm < row.Ppm[^1] || centerPpm + halfWidthPpm > row.Ppm[0]) throw new InvalidDataException("Declared ppm window exceeds the saved spectrum; no extrapolation.");
            double sum = 0, error = 0; int count = 0;
            for (int i = 0; i < row.Ppm.Length; i++)
                if (Math.Abs(row.Ppm[i] - centerPpm) <= halfWidthPpm)
                {
                    // Compensated (Kahan) summation: error holds the low-order part lost in the
                    // previous addition and is removed from the next term, which keeps long sums
                    // of mixed-sign values accurate.
                    double y = row.Intensity[i] - error, next = sum + y;
                    error = next - sum - y; sum = next; count++;
                }
            if (count < 1) throw new InvalidDataException("The declared window contains no original Bruker points.");
            values[r] = sum / count;
            // Very large finite intensities can still overflow the sum to infinity; that case
            // throws rather than returning a clipped value.
            if (!double.IsFinite(values[r])) throw new InvalidDataException("Signed window mean overflows; no clipping or absolute value is applied.");
        }
        return values;
    }

    /// <summary>
    /// Rechecks a stored document without the original files. It compares the protocol constants
    /// and recomputes the source fingerprint from the listed pins. For each ramp it checks array
    /// shapes and the promotion rules, recomputes every row hash and recomputes the ramp hash, so
    /// edits to values, state or diagnostics are found.
    /// </summary>
    public static void VerifyDocument(BrukerImportDocument document)
    {
        if (document.Schema != "pelbetor.continuum.bruker-import.v1" || document.ReaderVersion != "continuum-bruker-signed-fv-v1" || document.CalibrationSha256 != CalibrationSha256)
            throw new InvalidDataException("Unsupported Bruker import or calibration protocol.");
        // The fingerprint is rebuilt from the Sources array in the document, so this binds
        // SourceHash to the listed pins, not to bytes on disk.
        if (document.SourceHash != Fingerprint(document.Sources)) throw new InvalidDataException("Import source-pin hash mismatch.");
        foreach (var ramp in document.Ramps)
        {
            if (ramp.Rows.Length != ramp.BValues.Length || ramp.Rows.Length != ramp.TemperaturesK.Length)
                throw new InvalidDataException("Ramp row coordinate shapes disagree.");
            // Only analyzable ramps need one experiment number per row, because a blocked 2rr with
            // no rows still lists one experiment number.
            if (ramp.CanAnalyze)
            {
                // Reject fabricated promotion of a metadata-only/diagnostic ramp.
                if (ramp.Rows.Length != ramp.ExperimentNumbers.Length || ramp.Rows.Length < 4 ||
                    ramp.BValues.Distinct().Count() < 4 || ramp.Diagnostics.Any(d => d.Severity == "error") ||
                    ramp.State == "Blocked")
                    throw new InvalidDataException("An incomplete or blocked ramp cannot be promoted by editing its status.");
            }
            foreach (var row in ramp.Rows) VerifyRow(row);
            // RampHash covers State, CanAnalyze and Diagnostics, so flipping a status field
            // without recomputing the hash fails here.
            if (ramp.SourceHash != RampHash(ramp, document.Sources)) throw new InvalidDataException("Ramp provenance/data hash mismatch.");
        }
    }

    /// <summary>
    /// Selects processed candidates and reads them, adding 2rr ramps directly and grouping 1r reads
    /// per dataset and process into ramps. It returns the document with sorted source pins and
    /// document-level diagnostics.
    /// </summary>
    private static BrukerImportDocument Inspect(Dictionary<string, byte[]> files, string label, BrukerImportOptions options, CancellationToken ct)
    {
        var sources = files.Select(p => new BrukerSourceFile(p.Key, Digest(p.Value), p.Value.LongLength)).OrderBy(p => p.Path, StringComparer.Ordinal).ToArray();
        var issues = new List<Diagnostic>();
        var reads = new List<BrukerRamp>();
        // A procs match is mapped to the 2rr in its pdata directory if one exists, otherwise to
        // its 1r. A pdata folder holding only procs therefore becomes a 1r candidate that Read1D
        // blocks for its missing binary. Experiments sort numerically, so 10 follows 9.
        var candidates = files.Keys
            .Select(path => (path, match: Processed.Match(path))).Where(x => x.match.Success)
            .Select(x =>
            {
                var kind = x.match.Groups["kind"].Value.ToLowerInvariant();
                // This is the pdata directory of the match, including its trailing slash, not the
                // dataset root.
                var datasetDirectory = x.path[..(x.path.LastIndexOf('/') + 1)];
                if (kind == "procs") kind = files.ContainsKey(datasetDirectory + "2rr") ? "2rr" : "1r";
                return new Candidate(x.match.Groups["dataset"].Value.TrimEnd('/'),
                    int.Parse(x.match.Groups["experiment"].Value, CultureInfo.InvariantCulture),
                    int.Parse(x.match.Groups["process"].Value, CultureInfo.InvariantCulture),
                    kind, datasetDirectory + kind);
            })
            .Where(x => options.ProcessNumber is null || x.Process == options.ProcessNumber)
            // Same dataset/experiment/process contains mutually exclusive data
            // layouts; selecting both would duplicate the signed 1r integral.
            .GroupBy(x => (x.Dataset, x.Experiment, x.Process)).Select(g => g.OrderByDescending(x => x.Kind == "2rr").First())
            .OrderBy(x => x.Dataset, StringComparer.Ordinal).ThenBy(x => x.Process).ThenBy(x => x.Experiment).ToArray();
        // With no candidate the document has no ramps, and this error is its only account of why.
        if (candidates.Length == 0) issues.Add(Error("bruker.no-processed-data", "No hay 1r/2rr en el procesado seleccionado.", "No 1r/2rr exists in the selected processing."));
        long decoded = 0;
        // Ppm axes keyed by the SI, OFFSET, SW_p and SF text. Later 1r rows with the same four
        // values reuse the first row's array instance instead of keeping their own copy.
        var spectralMetadata = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var dataset in candidates.GroupBy(x => (x.Dataset, x.Process)))
        {
            ct.ThrowIfCancellationRequested();
            // Without an explicit processing choice, a dataset with several
            // pdata processings is ambiguous and its ramps stay blocked.
            var ambiguous1rGroup = options.ProcessNumber is null
                && candidates.Where(x => x.Dataset == dataset.Key.Dataset).Select(x => x.Process).Distinct().Count() > 1;
            var reservoir = new List<ReadCandidate>();
            foreach (var candidate in dataset)
            {
                ct.ThrowIfCancellationRequested();
                // A 2rr matrix is always one ramp by itself; only 1r reads go into the reservoir
                // for grouping.
                if (candidate.Kind == "2rr") reads.Add(Read2D(candidate, files, sources, ambiguous1rGroup, ref decoded, ct));
                else
                {
                    var read = Read1D(candidate, files, ref decoded, ct);
                    if (read.Row is not null)
                    {
                        // Row is non-null only after a full Read1D, and Metadata always fills
                        // these four keys there, so the indexer finds them.
                        var pointerKey = string.Join('|', new[] { "SI", "OFFSET", "SW_p", "SF" }.Select(key => read.Row.Metadata[key]));
                        if (spectralMetadata.TryGetValue(pointerKey, out var identical))
                            read = read with { Row = read.Row with { Ppm = identical } };
                        else spectralMetadata.Add(pointerKey, read.Row.Ppm);
                    }
                    // An empty Pulse with Acqus set comes only from Read1D's early return for a
                    // sequence other than stebpgp1s1d. Such reads are reported and left out. A
                    // read that failed keeps pulse "invalid" and stays in the reservoir, so its
                    // group is blocked.
                    if (read.Pulse.Length == 0 && read.Acqus is not null) issues.Add(Warning("acquisition.not-diffusion", $"{candidate.Dataset}/{candidate.Experiment}: adquisición no admitida como difusión; no se mezcla con las rampas.", $"{candidate.Dataset}/{candidate.Experiment}: acquisition is not admitted as diffusion and is not mixed into ramps."));
                    else reservoir.Add(read);
                }
            }
            var pending = new List<ReadCandidate>();
            // Reads arrive in ascending experiment order. Example: with ObservationsPerRamp 4,
            // experiments 10–17 give groups 10–13 and 14–17. Without it, experiments 10, 11 and 13
            // give [10, 11] and [13], and both are blocked for having fewer than four
            // observations.
            foreach (var read in reservoir)
            {
                var wrongObservationCount = options.ObservationsPerRamp is { } requiredObservations && pending.Count == requiredObservations;
                // With an explicit observations-per-ramp value the group is closed by count;
                // without it, a change of timing or sequence starts a new group.
                var parameterChange = options.ObservationsPerRamp is null && pending.Count > 0 && (read.Big != pending[^1].Big || read.Small != pending[^1].Small || read.Recovery != pending[^1].Recovery || read.Pulse != pending[^1].Pulse);
                // A gap in experiment numbers always closes the group, whichever grouping mode
                // applies.
                if (pending.Count > 0 && (read.File.Experiment != pending[^1].File.Experiment + 1 || wrongObservationCount || parameterChange)) { reads.Add(BuildRamp(pending, files, sources, ambiguous1rGroup)); pending.Clear(); }
                pending.Add(read);
            }
            if (pending.Count > 0) reads.Add(BuildRamp(pending, files, sources, ambiguous1rGroup));
        }
        // ImportId is random per call, so two imports of the same input differ only in ImportId.
        // Ramps are ordered by dataset digest, process and first experiment, with 0 used when a
        // ramp has none.
        return new BrukerImportDocument
        {
            ImportId = Guid.NewGuid().ToString("N"), SourceLabel = label, SourceHash = Fingerprint(sources),
            CalibrationSha256 = CalibrationSha256, Sources = sources,
            Ramps = reads.OrderBy(r => r.DatasetId, StringComparer.Ordinal).ThenBy(r => r.ProcessNumber).ThenBy(r => r.ExperimentNumbers.FirstOrDefault()).ToArray(),
            Diagnostics = issues.ToArray()
        };
    }

    /// <summary>
    /// Never throws for data problems. Each failure becomes an acquisition.blocked diagnostic with
    /// a null Row, and the timing values read up to that point are kept. The checks run in order:
    /// acqus and PULPROG, PARMODE, no matrix processing, the pinned sequence and waveform, procs
    /// and chronology, FT_MOD, decoding with the shared budget, temperature, then b.
    /// </summary>
    private static ReadCandidate Read1D(Candidate candidate, Dictionary<string, byte[]> files, ref long decoded, CancellationToken ct)
    {
        string acquisition = Acquisition(candidate), pdata = Pdata(candidate);
        List<Diagnostic> issues = [];
        BrukerJcamp? acquisitionJcamp = null;
        BrukerSpectrumRow? row = null;
        // The "invalid" default separates a failure before PULPROG is read from the early return,
        // which stores "".
        string pulse = "invalid", solvent = "", probe = "", encoding = "";
        string title = Text(files, pdata + "title").Trim();
        double big = 0, small = 0, recovery = 0, gradient = 0;
        try
        {
            acquisitionJcamp = RequiredJcamp(files, acquisition + "acqus");
            pulse = acquisitionJcamp.Text("PULPROG", "");
            if (pulse != "stebpgp1s1d")
                // Any diffusion sequence must have its own explicitly reviewed
                // timing/encoding model. A synthetic b sequence or mixed-gradient
                // assay is a valid dataset, but is not a diffusion ramp.
                return new ReadCandidate(candidate, acquisitionJcamp, null, "", acquisitionJcamp.Text("SOLVENT",""), acquisitionJcamp.Text("PROBHD",""), "", 0, 0, 0, 0, title, []);
            solvent = acquisitionJcamp.Text("SOLVENT", "");
            probe = acquisitionJcamp.Text("PROBHD", ""); encoding = acquisitionJcamp.Text("GPNAM6", ""); 
            // D20 and D16 are used as seconds. P30 is read as microseconds and doubled; for
            // example P30 = 1000 gives small = 0.002 s. GPZ6 is the gradient percent.
            big = acquisitionJcamp.Indexed("D", 20); small = 2 * acquisitionJcamp.Indexed("P", 30) * 1e-6; recovery = acquisitionJcamp.Indexed("D", 16); gradient = acquisitionJcamp.Indexed("GPZ", 6);
            // A missing PARMODE is null and also fails this test.
            if (acquisitionJcamp.OptionalScalar("PARMODE") is not 0) throw new InvalidDataException("1r series requires PARMODE=0; a 2D acquisition cannot masquerade as 1r observations.");
            // A proc2s with SI above 1 means a matrix processing exists for this pdata. Without
            // proc2s the value is 0 and the check passes.
            var proc2Integer = files.ContainsKey(pdata + "proc2s") ? RequiredJcamp(files, pdata + "proc2s").Integer("SI") : 0;
            if (proc2Integer > 1) throw new InvalidDataException("A matrix processing is present; use the guarded 2rr reader, never its 1r projection.");
            RequireTboEncoding(acquisitionJcamp, files, acquisition, big, small, recovery, gradient);
            var proc = RequiredJcamp(files, pdata + "procs");
            RequireChronology(acquisitionJcamp, proc);
            if (!proc.Contains("FT_MOD") || proc.Integer("FT_MOD") == 0) throw new InvalidDataException("F2 Fourier processing is missing or unverified.");
            if (!files.ContainsKey(candidate.Path)) throw new InvalidDataException($"Missing required processed binary: {candidate.Path}");
            var spectrum = ProcessedDecoder.Decode1R(files[pdata + "procs"], files[candidate.Path], ct);
            decoded += spectrum.Intensity.Length;
            if (decoded > MaximumDecodedValues) throw new InvalidDataException("Decoded spectrum budget exceeded.");
            var temperature = acquisitionJcamp.Scalar("TE");
            RequireTemperature(temperature);
            var b = TboB(big, small, recovery, gradient);
            // RowIndex 0 is a placeholder; BuildRamp renumbers rows and recomputes DataHash,
            // because the index is part of the hash.
            row = new() { ExperimentNumber = candidate.Experiment, RowIndex = 0, RowLabel = $"exp. {candidate.Experiment}", SourcePath = candidate.Path, Ppm = spectrum.Ppm, Intensity = spectrum.Intensity, TemperatureK = temperature, BValue = b, Metadata = Metadata(acquisitionJcamp, proc, files, acquisition) };
            row = row with { DataHash = RowHash(row) };
            issues.Add(Warning("calibration.conditional-tbo", "b usa la calibración experimental TBO/HDO fijada y el modelo bipolar declarado; la incertidumbre térmica/de referencia no está cuantificada.", "b uses the pinned experimental TBO/HDO calibration and declared bipolar timing model; thermal/reference uncertainty is not quantified."));
            if (acquisitionJcamp.Contains("DIFLIST") && acquisitionJcamp.Text("DIFLIST", "").Length > 0) issues.Add(Warning("list.inactive-legacy", "DIFLIST aparece en acqus, pero el cuerpo completo fijado usa GPZ6 por adquisición, no una lista de difusión; no se aplica una lista heredada.", "DIFLIST appears in acqus, but the pinned complete pulse body uses per-acquisition GPZ6, not a diffusion list; a legacy list is not applied."));
        }
        catch (Exception ex) when (ex is InvalidDataException or KeyNotFoundException or JsonException or OverflowException)
        {
            issues.Add(Error("acquisition.blocked", $"{acquisition}: {ex.Message}", $"{acquisition}: {ex.Message}"));
        }
        return new ReadCandidate(candidate, acquisitionJcamp, row, pulse, solvent, probe, encoding, big, small, recovery, gradient, title, issues.ToArray());
    }

    /// <summary>
    /// Merges diagnostics from the group, deduplicated by code and English text, and renumbers the
    /// rows that were read. It adds an error for each coherence rule the group breaks: size,
    /// distinct b, solvent and probe, timing, gain and scans, spectral axis, waveform and the KK2
    /// profile. The ramp is analyzable only if no error remains.
    /// </summary>
    private static BrukerRamp BuildRamp(List<ReadCandidate> group, Dictionary<string, byte[]> files, BrukerSourceFile[] sources, bool ambiguous)
    {
        var first = group[0];
        var issues = group.SelectMany(x => x.Issues).DistinctBy(x => (x.Code, x.MessageEn)).ToList();
        // The index counts successful rows only, so a failed member leaves no gap and instead
        // triggers the insufficient-support error below.
        var rows = group.Where(x => x.Row is not null).Select((x, i) => { var r = x.Row! with { RowIndex = i }; return r with { DataHash = RowHash(r) }; }).ToArray();
        if (ambiguous) issues.Add(Error("processing.selection-required", "Hay varios pdata: seleccione explícitamente el número de procesado antes de analizar.", "Multiple pdata processings exist: explicitly select a processing number before analysis."));
        if (group.Count < 4 || rows.Length != group.Count || rows.Select(r => r.BValue).Distinct().Count() < 4) issues.Add(Error("ramp.insufficient-support", "Faltan filas válidas o cuatro niveles b distintos; no se calculan fragmentos silenciosamente.", "Valid rows or four distinct b levels are missing; fragments are not silently calculated."));
        if (group.Select(x => x.Solvent).Distinct(StringComparer.Ordinal).Count() != 1 || group.Select(x => x.Probe).Distinct(StringComparer.Ordinal).Count() != 1) issues.Add(Error("ramp.metadata-conflict", "Disolvente o sonda cambian dentro de la rampa.", "Solvent or probe changes within the ramp."));
        // Every physical/measurement-affecting acquisition parameter decides
        // whether a "ramp" is coherent. Row-dependent gradient percent and
        // temperature are excluded, but fixed sequence timing cannot disagree.
        if (group.Select(x => (x.Big, x.Small, x.Recovery, x.Pulse)).Distinct().Count() > 1)
            issues.Add(Error("ramp.timing-sequence-conflict", "Los tiempos o la secuencia cambian dentro del grupo de adquisiciones declarado; no se calculan con los parámetros de otra fila.", "Timing or sequence changes within the declared acquisition group; another row's parameters are not substituted."));
        // With no rows, both distinct counts are 0, so a fully failed group also gets this error.
        if (rows.Select(r => r.Metadata.GetValueOrDefault("RG", "")).Distinct().Count() != 1 || rows.Select(r => r.Metadata.GetValueOrDefault("NS", "")).Distinct().Count() != 1) issues.Add(Error("ramp.gain-scan-change", "RG/NS cambian entre observaciones; no se normalizan ni mezclan automáticamente.", "RG/NS change across observations; no automatic normalization or pooling occurs."));
        foreach (var key in new[]{"SFO1","SF","SW_p","OFFSET","SI"})
            if (rows.Select(r => r.Metadata.GetValueOrDefault(key, "")).Distinct(StringComparer.Ordinal).Count() > 1)
                issues.Add(Error("ramp.spectral-metadata-change", $"{key} cambia dentro de la rampa; la coherencia espectral requiere una revisión explícita y no se alinea ni interpola automáticamente.", $"{key} changes within the ramp; spectral coherence requires explicit review and no automatic alignment/interpolation is performed."));
        if (group.Select(x => x.Shape).Distinct(StringComparer.Ordinal).Count() > 1) issues.Add(Error("ramp.waveform-change", "La forma de gradiente cambia dentro de la rampa.", "The gradient waveform changes within the ramp."));
        // Datasets whose name contains KK2 must have exactly 23 gradients which, once sorted,
        // equal 8, 12, … 96 (8 + 4·i for i = 0…22) within 1e-9.
        if (first.File.Dataset.Contains("KK2", StringComparison.OrdinalIgnoreCase))
        {
            var gradients = group.Select(x => x.Gradient).Order().ToArray();
            if (gradients.Length != 23 || gradients.Where((v, i) => Math.Abs(v - (8 + 4 * i)) > 1e-9).Any()) issues.Add(Error("kk2.incomplete-ramp", "El perfil KK2 exige sus 23 adquisiciones 8–96 %; faltan niveles, hay duplicados o el grupo está fragmentado.", "The KK2 profile requires its 23 acquisitions at 8–96%; levels are missing, duplicated, or the group is fragmented."));
        }
        // Only adjacent decreases are flagged. The order is only warned about and never changed.
        if (group.Zip(group.Skip(1)).Any(pair => pair.Second.Gradient < pair.First.Gradient)) issues.Add(Warning("gradient.acquisition-order", "El orden G/b no es monótono y se conserva exactamente, junto a sus espectros y temperatura.", "The G/b acquisition order is nonmonotone and is preserved exactly with its spectra and temperature."));
        issues.Add(Warning("phase.not-assessed", "Se leen valores procesados con su signo. Esta importación no valida fase, baseline, pureza ni convección.", "Processed values retain their sign. Import does not validate phase, baseline, purity, or convection."));
        // Id is the first 24 hex characters of the digest of dataset, process and experiment list.
        // DatasetId hashes the dataset path alone.
        var ramp = new BrukerRamp
        {
            Id = Digest(first.File.Dataset + "|" + first.File.Process + "|" + string.Join(',', group.Select(x => x.File.Experiment))).Substring(0,24),
            DatasetId = Digest(first.File.Dataset).Substring(0,24), SampleName = SampleName(first.File.Dataset),
            ProcessingIdentity = $"{first.File.Dataset}/pdata/{first.File.Process}", ProcessNumber = first.File.Process, DataKind = "1r-series",
            ExperimentNumbers = group.Select(x => x.File.Experiment).ToArray(), Rows = rows,
            BValues = rows.Select(r => r.BValue).ToArray(), TemperaturesK = rows.Select(r => r.TemperatureK).ToArray(),
            GradientPercent = group.Select(x => x.Gradient).ToArray(), Title = first.Title,
            PulseProgram = first.Pulse, Solvent = first.Solvent, Probe = first.Probe, GradientShape = first.Shape,
            BigDeltaSeconds = first.Big, PulseDurationSeconds = first.Small, RecoverySeconds = first.Recovery,
            EncodingProtocol = TboEncoding, CalibrationId = "TBO_HDO_20260904_temperature_adjusted_v1",
            State = issues.Any(x => x.Severity == "error") ? "Blocked" : "ReadyWithReview",
            CanAnalyze = !issues.Any(x => x.Severity == "error"), Diagnostics = issues.ToArray()
        };
        // SourceHash is set last because RampHash reads the finished ramp's other fields;
        // SourceHash itself is not part of the hash input.
        return ramp with { SourceHash = RampHash(ramp, sources) };
    }

    /// <summary>
    /// Builds one ramp from one F2-processed matrix. The external review document must match the
    /// exact bytes of the matrix, parameters, pulse body and every gradient input. It supplies one
    /// b, temperature and label per real row. Any failure leaves rows empty and the ramp Blocked.
    /// </summary>
    private static BrukerRamp Read2D(Candidate candidate, Dictionary<string, byte[]> files, BrukerSourceFile[] sources, bool ambiguous, ref long decoded, CancellationToken ct)
    {
        string acquisition = Acquisition(candidate), pdata = Pdata(candidate);
        var issues = new List<Diagnostic>();
        BrukerSpectrumRow[] rows = [];
        string pulse = "", solvent = "", probe = "", shape = "";
        string title = Text(files, pdata + "title").Trim();
        try
        {
            var acqus = RequiredJcamp(files, acquisition + "acqus"); var acqu2s = RequiredJcamp(files, acquisition + "acqu2s");
            var procs = RequiredJcamp(files, pdata + "procs"); var proc2s = RequiredJcamp(files, pdata + "proc2s");
            RequireChronology(acqus, procs); pulse = acqus.Text("PULPROG",""); solvent = acqus.Text("SOLVENT",""); probe = acqus.Text("PROBHD",""); shape = acqus.Text("GPNAM6","");
            if (acqus.Integer("PARMODE") != 1) throw new InvalidDataException("2rr acquisition requires PARMODE=1.");
            // F2 must be transformed (FT_MOD nonzero in procs) and F1 must be untransformed
            // (FT_MOD zero in proc2s).
            if (!procs.Contains("FT_MOD") || procs.Integer("FT_MOD") == 0 || !proc2s.Contains("FT_MOD") || proc2s.Integer("FT_MOD") != 0) throw new InvalidDataException("Only F2-processed pseudo-2D is supported; an F1-transformed/DOSY-inverted matrix cannot be inverted again.");
            // A second axis already expressing diffusion (m²/s) or mass is
            // processed diffusion, not acquired b/gradient rows.
            var axis = $"{proc2s.Text("AXUNIT", "")} {proc2s.Text("AXNAME", "")}".ToUpperInvariant();
            // Unit and name are joined, uppercased and tested by substring.
            if (axis.Contains("DIFF") || axis.Contains("M2/S") || axis.Contains("M²/S") || axis.Contains("MASS") || axis.Contains("DA")) throw new InvalidDataException("The second processed axis already represents diffusion/mass, not acquired attenuation rows.");
            if (!files.ContainsKey(acquisition + "pulseprogram")) throw new InvalidDataException("Missing saved pulseprogram; row encoding cannot be reviewed.");
            var pulseText = Text(files, acquisition + "pulseprogram");
            // A saved Bruker body with an unresolved include/define or a plain
            // command/directive line is not a reviewed body. Do not let regex
            // fragments inherit list/timing provenance from an unknown module.
            if (pulseText.Split('\n').Any(line => line.TrimStart().StartsWith('#') && !Regex.IsMatch(line, @"^\s*#\s*(?:line\s+)?\d+\s+""[^""]+""(?:\s+\d+)*\s*$")) ||
                    !Regex.IsMatch(CleanPulse(pulseText), @"(?m)^\s*(?:\d+\s+)?ze\b", RegexOptions.IgnoreCase) ||
                    !Regex.IsMatch(CleanPulse(pulseText), @"\bgo\s*=", RegexOptions.IgnoreCase) ||
                    !Regex.IsMatch(CleanPulse(pulseText), @"(?m)^\s*exit\s*$", RegexOptions.IgnoreCase))
                throw new InvalidDataException("Saved pulse body is incomplete or contains unexpanded includes/conditionals; it cannot establish active versus inherited lists.");
            var matrix = ProcessedDecoder.Decode2RR(files[pdata + "procs"], files[pdata + "proc2s"], files[candidate.Path], ct);
            // The product is computed in long so that a large row count times points cannot
            // overflow int.
            long values = (long)matrix.Rows.Length * matrix.Ppm.Length;
            decoded += values;
            if (decoded > MaximumDecodedValues) throw new InvalidDataException("Decoded matrix budget exceeded.");
            // A review in the pdata folder is preferred to one in the experiment folder.
            string encodingPath = files.ContainsKey(pdata + "continuum-encoding.json") ? pdata + "continuum-encoding.json" : acquisition + "continuum-encoding.json";
            if (!files.TryGetValue(encodingPath, out var encodingBytes)) throw new InvalidDataException("Missing hash-bound reviewed row encoding (continuum-encoding.json). difflist alone is not a physical b calibration or row/acquisition proof.");
            var encoding = JsonSerializer.Deserialize<Bruker2DExplicitEncoding>(encodingBytes, Json) ?? throw new InvalidDataException("Missing row encoding document.");
            if (encoding.Schema != "pelbetor.continuum.bruker-2rr-encoding.v1" || !encoding.Reviewed || !encoding.IsF2Processed || string.IsNullOrWhiteSpace(encoding.Reviewer) || string.IsNullOrWhiteSpace(encoding.Method) || encoding.BUnit != "s/m2")
                throw new InvalidDataException("Explicit encoding requires reviewed F2 provenance, method, reviewer and SI b units.");
            // True only for a 64-digit hex hash that equals the digest of a file present at path;
            // a missing file or malformed hash is false.
            bool Hash(string path, string? expected) => expected is not null && Regex.IsMatch(expected, @"\A[0-9a-fA-F]{64}\z") && files.TryGetValue(path, out var bytes) && Digest(bytes) == expected.ToLowerInvariant();
            // Metadata and the hash of the explicit review must bind exactly the
            // matrix/processing/acquisition/pulse that were actually read; a
            // copied-over independent review cannot be assigned to this export.
            if (!Hash(candidate.Path, encoding.MatrixSha256) || !Hash(acquisition + "acqus", encoding.AcqusSha256) ||
                !Hash(acquisition + "acqu2s", encoding.Acqu2sSha256) ||
                !Hash(pdata + "procs", encoding.ProcsSha256) || !Hash(pdata + "proc2s", encoding.Proc2sSha256) ||
                !Hash(acquisition + "pulseprogram", encoding.PulseProgramSha256))
                throw new InvalidDataException("Explicit row encoding hashes do not match the actual matrix/acquisition/processing bytes.");
            var reviewedInputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (encoding.GradientInputsSha256 is null) throw new InvalidDataException("Explicit review must declare its gradient/list input hashes.");
            foreach (var kv in encoding.GradientInputsSha256)
            {
                // Review keys are relative to the experiment directory. Two keys differing only in
                // case or separator collapse to one path and throw.
                var key = SafePath(kv.Key.Replace('\\', '/'));
                if (!reviewedInputs.TryAdd(key, kv.Value!) || kv.Value is null || !Regex.IsMatch(kv.Value, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Gradient review paths/hashes are invalid or case-colliding.");
            }
            // Requires the input to be listed in the review with a hash that equals the retained
            // bytes.
            void RequireReviewedInput(string relative)
            {
                relative = SafePath(relative.Replace('\\', '/'));
                if (!reviewedInputs.TryGetValue(relative, out var expected) || !Hash(acquisition + relative, expected))
                    throw new InvalidDataException("Gradient/list input is not hash-bound by the explicit review: " + relative);
            }
            // Capture every sibling that had to be retained for this export,
            // even if the active pulse program references only a subset. This
            // covers extra/ambiguous z-list and shaped Gp8/Gp20 role files.
            foreach (var relative in files.Keys.Where(path => path.StartsWith(acquisition, StringComparison.OrdinalIgnoreCase) && !path[acquisition.Length..].Contains('/') && IsGradientInputName(path[(path.LastIndexOf('/') + 1)..])))
                RequireReviewedInput(relative[acquisition.Length..]);
            // Every gradient waveform referenced by an active module must be
            // present and hash-bound by the explicit review.
            foreach (var index in ActiveGradientIndices(CleanPulse(pulseText)))
            {
                var source = acqus.Text("GPNAM" + index, "");
                if (source.Length == 0) continue;
                // A local gpnamN file is preferred; otherwise the acqus value is used as a
                // relative path.
                var reference = files.ContainsKey(acquisition + "gpnam" + index) ? "gpnam" + index : SafePath(source.Replace('\\', '/'));
                if (!files.ContainsKey(acquisition + reference)) throw new InvalidDataException($"Active gradient waveform file missing: gpnam{index} / {source}");
                RequireReviewedInput(reference);
            }
            if (encoding.BValues is null || encoding.TemperaturesK is null || encoding.RowLabels is null || encoding.BValues.Length != matrix.Rows.Length || encoding.TemperaturesK.Length != matrix.Rows.Length || encoding.RowLabels.Length != matrix.Rows.Length || encoding.RowLabels.Any(string.IsNullOrWhiteSpace) || encoding.RowLabels.Distinct(StringComparer.Ordinal).Count() != matrix.Rows.Length)
                throw new InvalidDataException("One unique declared row label, b and temperature per real matrix row is required; experiment numbers are never invented.");
            if (encoding.BValues.Any(b => !double.IsFinite(b) || b < 0) || encoding.BValues.Distinct().Count() < 4) throw new InvalidDataException("Explicit b must be finite/nonnegative and contain four distinct levels.");
            foreach (var temperature in encoding.TemperaturesK) RequireTemperature(temperature);
            // TD in acqu2s must equal the decoded row count exactly, so padded or truncated
            // matrices are refused.
            if (acqu2s.Integer("TD") != matrix.Rows.Length) throw new InvalidDataException("acqu2s TD disagrees with the F2-processed row count; padded, missing or fictitious rows are not admitted.");
            Check2DLists(files, acquisition, matrix.Rows.Length, issues, RequireReviewedInput);
            // All rows share the matrix Ppm array and one experiment number. RowOrdinal is 1-based
            // while RowIndex is 0-based.
            rows = Enumerable.Range(0, matrix.Rows.Length).Select(i => { var row = new BrukerSpectrumRow { ExperimentNumber = candidate.Experiment, RowIndex = i, RowLabel = encoding.RowLabels[i], SourcePath = candidate.Path, Ppm = matrix.Ppm, Intensity = matrix.Rows[i], BValue = encoding.BValues[i], TemperatureK = encoding.TemperaturesK[i], Metadata = new() { ["EncodingMethod"] = encoding.Method, ["Reviewer"] = encoding.Reviewer, ["AcquisitionExperiment"] = candidate.Experiment.ToString(CultureInfo.InvariantCulture), ["RowOrdinal"] = (i + 1).ToString(CultureInfo.InvariantCulture), ["PpmAxisProtocol"] = "offset-minus-sw-over-sf-times-i-over-SI" } }; return row with { DataHash = RowHash(row) }; }).ToArray();
            issues.Add(Warning("encoding.explicit-reviewed", "Los b son coordenadas explícitas revisadas y vinculadas por hash, no inferidas sólo de difflist. La revisión física no equivale a validación experimental.", "b coordinates are explicitly reviewed and hash-bound, not inferred from difflist alone. Physical review is not experimental validation."));
        }
        catch (Exception ex) when (ex is InvalidDataException or KeyNotFoundException or JsonException or OverflowException)
        {
            issues.Add(Error("matrix.blocked", $"{acquisition}: {ex.Message}", $"{acquisition}: {ex.Message}"));
        }
        // Added outside the try, so a selection error blocks even a matrix that read without
        // problems.
        if (ambiguous) issues.Add(Error("processing.selection-required", "Seleccione un pdata explícito antes de calcular.", "Select an explicit pdata before calculation."));
        var ramp = new BrukerRamp
        {
            Id = Digest(candidate.Path).Substring(0,24), DatasetId = Digest(candidate.Dataset).Substring(0,24), SampleName = SampleName(candidate.Dataset),
            ProcessingIdentity = $"{candidate.Dataset}/pdata/{candidate.Process}", ProcessNumber = candidate.Process, DataKind = "2rr-f2",
            ExperimentNumbers = Enumerable.Repeat(candidate.Experiment, Math.Max(1, rows.Length)).ToArray(),
            Rows = rows, BValues = rows.Select(r => r.BValue).ToArray(), TemperaturesK = rows.Select(r => r.TemperatureK).ToArray(),
            Title = title, PulseProgram = pulse, Solvent = solvent, Probe = probe, GradientShape = shape,
            EncodingProtocol = "pelbetor.continuum.bruker-2rr-encoding.v1", CalibrationId = "explicit-reviewed-row-b",
            State = issues.Any(x => x.Severity == "error") ? "Blocked" : "ReadyWithReview", CanAnalyze = !issues.Any(x => x.Severity == "error"), Diagnostics = issues.ToArray()
        };
        return ramp with { SourceHash = RampHash(ramp, sources) };
    }

    /// <summary>
    /// Names that count as gradient inputs: gpnam followed by digits, or one of the fixed list
    /// names, ignoring case.
    /// </summary>
    private static bool IsGradientInputName(string name) =>
        Regex.IsMatch(name, @"^gpnam\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
        new[] { "difflist", "Difframp", "EA", "gradient_calib" }.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds indices written as ":gp6" or ": gp20" in the cleaned body. An index too large for int
    /// makes int.Parse throw OverflowException.
    /// </summary>
    private static IEnumerable<int> ActiveGradientIndices(string body) =>
        Regex.Matches(body, @":\s*gp(?<index>\d+)\b", RegexOptions.IgnoreCase)
            .Select(m => int.Parse(m.Groups["index"].Value, CultureInfo.InvariantCulture)).Distinct();

    /// <summary>
    /// Yields each gradient list definition whose name is used after a ":gpN" on the same line.
    /// Example: "define list&lt;gradient&gt; diff=&lt;Difframp&gt;" together with "p30:gp6*diff"
    /// yields ("diff", "Difframp").
    /// </summary>
    private static IEnumerable<(string Name, string Path)> ActiveGradientLists(string body)
    {
        // Only the z-list consumed by an active/shaped gradient module (Gp6/8/20)
        // is a diffusion gradient input. The pinned 2D body also defines an
        // unused 3-D xyz list; requiring a hash for it would create a false
        // Bruker export rejection rather than improving protection.
        var matches = Regex.Matches(body, @"\bdefine\s+list\s*<\s*gradient\s*>\s*(?<name>\w+)\s*=\s*<(?<path>[^>]+)>", RegexOptions.IgnoreCase);
        // Definitions are removed first so that a definition line is not counted as its own use.
        var executable = Regex.Replace(body, @"\bdefine\s+list\s*<[^>]+>\s*\w+\s*=\s*<[^>]+>", "");
        foreach (Match match in matches)
        {
            var name = match.Groups["name"].Value;
            var source = match.Groups["path"].Value;
            if (Regex.IsMatch(executable, @":\s*gp\d+\b[^\r\n]*\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                yield return (name, SafePath(source.Replace('\\', '/')));
        }
    }

    /// <summary>
    /// Each active list must exist, be hash-bound by the review and contain exactly n
    /// whitespace-separated finite invariant-culture numbers. Its values are only checked, never
    /// used for b.
    /// </summary>
    private static void Check2DLists(Dictionary<string,byte[]> files, string acquisition, int n, List<Diagnostic> issues, Action<string> requireReviewedInput)
    {
        foreach (var active in ActiveGradientLists(CleanPulse(Text(files, acquisition + "pulseprogram"))))
        {
            var relative = active.Path;
            var source = acquisition + relative;
            if (!files.ContainsKey(source)) throw new InvalidDataException("Active gradient list missing: " + relative);
            requireReviewedInput(relative);
            // A null separator splits on any whitespace, and empty entries are dropped, so line
            // breaks and runs of spaces both separate values.
            var items = Text(files, source).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length != n || items.Any(t => !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v)))
                throw new InvalidDataException("Active gradient list count/values disagree with matrix rows: " + relative);
            issues.Add(Warning("gradient-list.active", $"Lista activa conservada: {relative}; {n} niveles. Los valores b provienen de la revisión explícita, no de asumir que esta lista ya está en s/m².", $"Active list retained: {relative}; {n} levels. b comes from the explicit review, not from assuming this list is already in s/m²."));
        }
    }

    /// <summary>
    /// Admits only the pinned profile: its named sequence, waveform, nucleus and a probe name
    /// containing TBO. Timing must be valid, the gradient z-only, and the saved pulseprogram and
    /// gpnam6 byte-identical to the calibration's digests. Names alone are never enough, because
    /// the bytes are compared.
    /// </summary>
    private static void RequireTboEncoding(BrukerJcamp acqus, Dictionary<string, byte[]> files, string acquisition, double big, double small, double recovery, double gradient)
    {
        if (acqus.Text("PULPROG") != "stebpgp1s1d" || acqus.Text("GPNAM6") != "SMSQ10.100" || acqus.Text("NUC1") != "1H" || !acqus.Text("PROBHD").Contains("TBO", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This calibrated 1r profile requires stebpgp1s1d / SMSQ10.100 / 1H / TBO; other encodings remain blocked.");
        // The sum is nonfinite whenever any term is NaN or infinite, so one test covers all four
        // values.
        if (!double.IsFinite(big + small + recovery + gradient) || big <= 0 || small <= 0 || recovery < 0 || gradient < 0 || gradient > 100) throw new InvalidDataException("Invalid own D20/P30/D16/GPZ6; timings are never copied from another ramp.");
        if (acqus.Indexed("GPX", 6) != 0 || acqus.Indexed("GPY", 6) != 0) throw new InvalidDataException("The protected profile is z-gradient only, not anisotropic encoding.");
        var calibration = Calibration();
        string pulsePath = $"{acquisition}pulseprogram", gpnamPath = $"{acquisition}gpnam6";
        if (!files.TryGetValue(pulsePath, out var pulse) || Digest(pulse) != calibration.PulseHash) throw new InvalidDataException("Saved expanded pulseprogram differs from the pinned TBO calibration sequence; no name-only physical inference.");
        if (!files.TryGetValue(gpnamPath, out var shape) || Digest(shape) != calibration.ShapeHash) throw new InvalidDataException("Saved gradient waveform differs from the pinned SMSQ10.100 calibration shape.");
    }

    /// <summary>
    /// Lazy&lt;T&gt; caches a factory exception, so a missing or changed resource makes every later
    /// call throw the same error.
    /// </summary>
    private static TboCalibration Calibration() => CalibrationValue.Value;
    /// <summary>
    /// b = slope / Dref × ratio × (G/100)². The ratio compares the timing term of this acquisition,
    /// in ms, with the calibration's. For example, timing equal to the calibration at 50 % gradient
    /// gives slope / Dref × 0.25. A short big delta can make the timing term negative, and that
    /// case throws.
    /// </summary>
    public static double TboB(double bigSeconds, double smallSeconds, double recoverySeconds, double gradientPercent)
    {
        double Timing(double big, double small, double recovery) => .81 * small * small * (big - .32525 * small - .5 * recovery);
        if (!double.IsFinite(bigSeconds) || !double.IsFinite(smallSeconds) || !double.IsFinite(recoverySeconds)
            || !double.IsFinite(gradientPercent) || bigSeconds <= 0 || smallSeconds <= 0 || recoverySeconds < 0 || gradientPercent is < 0 or > 100)
            throw new InvalidDataException("Finite positive own timing and gradient percentage in [0,100] are required.");
        var calibration = Calibration();
        var g = gradientPercent / 100d;
        var ratio = Timing(bigSeconds * 1000, smallSeconds * 1000, recoverySeconds * 1000) / Timing(calibration.BigMs, calibration.SmallMs, calibration.RecoveryMs);
        var b = calibration.ReferenceSlope / calibration.ReferenceD * ratio * Math.Pow(g, 2);
        if (!double.IsFinite(b) || b < 0 || !double.IsFinite(ratio) || ratio <= 0) throw new InvalidDataException("Calibrated b timing is nonfinite/nonpositive; no nominal gradient substitution.");
        return b;
    }

    /// <summary>
    /// Numeric acqus values use round-trip "R" formatting with invariant culture, and procs values
    /// keep their stored text. These strings feed RowHash, the ppm-sharing key in Inspect and
    /// BuildRamp's equality checks.
    /// </summary>
    private static Dictionary<string, string> Metadata(BrukerJcamp acqus, BrukerJcamp procs, Dictionary<string,byte[]> files, string acquisition) => new()
    {
        ["RG"] = acqus.Scalar("RG").ToString("R", CultureInfo.InvariantCulture), ["NS"] = acqus.Scalar("NS").ToString("R", CultureInfo.InvariantCulture), ["SFO1"] = acqus.Scalar("SFO1").ToString("R", CultureInfo.InvariantCulture),
        ["DTYPP"] = procs.Text("DTYPP"), ["BYTORDP"] = procs.Text("BYTORDP"), ["NC_proc"] = procs.Text("NC_PROC"), ["SI"] = procs.Text("SI"), ["SF"] = procs.Text("SF"), ["SW_p"] = procs.Text("SW_P"), ["OFFSET"] = procs.Text("OFFSET"),
        ["PpmAxisProtocol"] = "offset-minus-sw-over-sf-times-i-over-SI", ["ScaleProtocol"] = "stored-times-2-power-NC_proc-signed-no-normalization",
        ["CalibrationId"] = "TBO_HDO_20260904_temperature_adjusted_v1", ["CalibrationSha256"] = CalibrationSha256, ["NominalGradientUsed"] = "false",
        ["GradientCalibrationFile"] = Text(files, acquisition + "gradient_calib").Trim(), ["Solvent"] = acqus.Text("SOLVENT"), ["Nucleus"] = acqus.Text("NUC1")
    };

    /// <summary>
    /// Hashes the ramp's descriptive fields, diagnostics and row hashes, plus a fingerprint of only
    /// the pins under its own experiment directories. For example, identity "s/pdata/1" with
    /// experiment 10 owns pins starting "s/10/". An empty dataset gives identity "/pdata/1" and
    /// prefix "10/".
    /// </summary>
    private static string RampHash(BrukerRamp ramp, BrukerSourceFile[] sources)
    {
        // Bind physical provenance, not unrelated files. Independent sibling
        // datasets in the same explicit folder must be able to combine without
        // changing a specific ramp's scientific identity.
        var datasetIndex = ramp.ProcessingIdentity.LastIndexOf("/pdata/", StringComparison.Ordinal);
        var dataset = datasetIndex >= 0 ? ramp.ProcessingIdentity[..datasetIndex] : "";
        var prefixes = ramp.ExperimentNumbers.Distinct().Select(n => (dataset.Length == 0 ? "" : dataset + "/") + n.ToString() + "/").ToArray();
        var ownedSources = sources.Where(s => prefixes.Any(p => s.Path.StartsWith(p, StringComparison.Ordinal))).ToArray();
        return Digest(JsonSerializer.Serialize(new { ramp.Id, ramp.DatasetId, ramp.SampleName, ramp.ProcessingIdentity, ramp.ProcessNumber, ramp.DataKind, ramp.ExperimentNumbers, ramp.BValues, ramp.TemperaturesK, ramp.GradientPercent, ramp.EncodingProtocol, ramp.CalibrationId, ramp.Title, ramp.PulseProgram, ramp.Solvent, ramp.Probe, ramp.GradientShape, ramp.BigDeltaSeconds, ramp.PulseDurationSeconds, ramp.RecoverySeconds, ramp.State, ramp.CanAnalyze, ramp.Diagnostics, SourceFingerprint = Fingerprint(ownedSources), RowHashes = ramp.Rows.Select(r => r.DataHash).ToArray() }, Json));
    }
    /// <summary>
    /// Hashes the JSON of the row's scalar fields and metadata, then the raw little-endian bit
    /// patterns of Ppm followed by Intensity, 512 doubles per chunk. Bit patterns are hashed, so
    /// 0.0 and -0.0 give different digests.
    /// </summary>
    private static string RowHash(BrukerSpectrumRow row)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { row.ExperimentNumber, row.RowIndex, row.RowLabel, row.SourcePath, row.TemperatureK, row.BValue, row.Metadata }, Json)));
        Span<byte> buffer = stackalloc byte[4096];
        foreach (var vector in new[] { row.Ppm, row.Intensity })
            for (int offset = 0; offset < vector.Length;)
            {
                int count = Math.Min(buffer.Length / 8, vector.Length - offset);
                for (int i = 0; i < count; i++) System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(i * 8, 8), BitConverter.DoubleToInt64Bits(vector[offset + i]));
                hash.AppendData(buffer[..(count * 8)]); offset += count;
            }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
    private static void VerifyRow(BrukerSpectrumRow row)
    {
        // Arrays must be non-empty, of equal length and finite before the hash is recomputed.
        if (row.Ppm is null || row.Intensity is null || row.Ppm.Length != row.Intensity.Length || row.Ppm.Length == 0 || row.Ppm.Any(x => !double.IsFinite(x)) || row.Intensity.Any(x => !double.IsFinite(x))) throw new InvalidDataException("Invalid retained spectrum arrays.");
        if (row.DataHash != RowHash(row)) throw new InvalidDataException("Retained decoded spectrum hash changed; extraction is blocked.");
    }

    /// <summary>
    /// Example: dataset "s", experiment 10 gives "s/10/"; an empty dataset gives "10/". Pdata adds
    /// "pdata/1/" for process 1.
    /// </summary>
    private static string Acquisition(Candidate c) => (c.Dataset.Length == 0 ? "" : c.Dataset + "/") + c.Experiment + "/";
    private static string Pdata(Candidate c) => Acquisition(c) + "pdata/" + c.Process + "/";
    /// <summary>
    /// Uses the last dataset segment; names like "kk2_7" become "KK2-7", and an empty name becomes
    /// "Imported sample".
    /// </summary>
    private static string SampleName(string dataset) { var name = dataset.Split('/')[^1]; var match = Regex.Match(name, @"KK2[-_ ]?(?<id>\d+)", RegexOptions.IgnoreCase); return match.Success ? $"KK2-{match.Groups["id"].Value}" : name.Length > 0 ? name : "Imported sample"; }
    private static BrukerJcamp RequiredJcamp(Dictionary<string,byte[]> files, string path) => files.TryGetValue(path, out var bytes) ? BrukerJcamp.Parse(Encoding.Latin1.GetString(bytes)) : throw new InvalidDataException("Missing required file: " + path);
    /// <summary>
    /// Blanks lines starting with '#' (line count stays the same) and cuts the rest at the first
    /// ';'.
    /// </summary>
    private static string CleanPulse(string text) => string.Join('\n', text.Split('\n').Select(line => line.TrimStart().StartsWith('#') ? "" : line.Split(';')[0]));
    private static string SafePath(string path)
    {
        // Empty segments are refused as well, so "a//b" and trailing slashes fail. Callers convert
        // backslashes before calling.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1_024 || path.StartsWith('/') || path.Contains(':') || path.Contains('\0') || path.Split('/').Any(static s => s is ".." or "." or "")) throw new InvalidDataException("Absolute, ambiguous or traversing Bruker/ZIP path rejected.");
        return path;
    }
    private static void RequireRegularAncestors(string path)
    {
        // Walks from the path up to the filesystem root, testing each level for a reparse point.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse-point input ancestor refused.");
    }
    private static void RequireTemperature(double temperature)
    {
        // Temperatures are in kelvin; values outside 200–400 K are refused rather than taken from
        // another row.
        if (!double.IsFinite(temperature) || temperature < 200 || temperature > 400) throw new InvalidDataException("Finite acquisition TE in [200,400] K is required; another ramp's temperature is not copied.");
    }
    private static void RequireChronology(BrukerJcamp acquisition, BrukerJcamp processing)
    {
        // The check applies only when both stamps are present and positive. An acquisition stamp
        // up to 300 units later than the processing stamp is tolerated.
        var acquired = acquisition.OptionalScalar("DATE");
        var processed = processing.OptionalScalar("DATE_P");
        if (acquired is > 0 && processed is > 0 && acquired.Value > processed.Value + 300)
            throw new InvalidDataException("Acquisition DATE is later than processed DATE_p; matrix/acquisition lineage is contradictory.");
    }

    private static void ValidateOptions(BrukerImportOptions options)
    {
        // Null ProcessNumber and null ObservationsPerRamp pass. When set, the process must be
        // positive and observations 4–512. Byte caps stop at 256 MiB per file and 512 MiB in
        // total, and the file cap at 8000.
        if (options.ProcessNumber is <= 0 || options.ObservationsPerRamp is < 4 or > 512
            || options.MaximumFileBytes is < 1 or > 268_435_456 || options.MaximumTotalBytes is < 1 or > 536_870_912
            || options.MaximumFiles is < 1 or > 8_000) throw new InvalidDataException("Invalid processing choice or raised import budget.");
    }

    /// <summary>
    /// Loads the embedded calibration once and verifies its digest before parsing. It reads the
    /// reference slope, Dref (scaled by 1e-9), the three timings in ms, and the digests of the
    /// first source entries whose paths end in pulseprogram and gpnam6. A missing property or
    /// source entry throws.
    /// </summary>
    private static readonly Lazy<TboCalibration> CalibrationValue = new(() =>
    {
        using Stream stream = typeof(BrukerImportService).Assembly.GetManifestResourceStream("Continuum.TboCalibration.json") ?? throw new InvalidDataException("Missing embedded canonical TBO calibration.");
        using var copy = new MemoryStream(); stream.CopyTo(copy); var bytes = copy.ToArray();
        if (Digest(bytes) != CalibrationSha256) throw new InvalidDataException("Canonical TBO calibration hash changed; a new reviewed protocol is required.");
        using var document = JsonDocument.Parse(bytes); var root = document.RootElement;
        var sources = root.GetProperty("sources").EnumerateArray().ToArray();
        static string Hash(string suffix, ref JsonElement[] sources) => sources.First(s => s.GetProperty("path").GetString()!.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)).GetProperty("sha256").GetString()!;
        return new(root.GetProperty("slope_abs").GetDouble(), root.GetProperty("Dref_1e9").GetDouble() * 1e-9, root.GetProperty("Delta_ms").GetDouble(), root.GetProperty("delta_ms").GetDouble(), root.GetProperty("recovery_ms").GetDouble(), Hash("\\pulseprogram", ref sources), Hash("\\gpnam6", ref sources));
    });
    /// <summary>
    /// Timings are in ms and match the units TboB converts to; PulseHash and ShapeHash are
    /// lowercase-compared digests.
    /// </summary>
    private sealed record TboCalibration(double ReferenceSlope, double ReferenceD, double BigMs, double SmallMs, double RecoveryMs, string PulseHash, string ShapeHash);
    /// <summary>
    /// Path is the processed binary (1r or 2rr) chosen for this dataset, experiment and process.
    /// </summary>
    private sealed record Candidate(string Dataset, int Experiment, int Process, string Kind, string Path);
    /// <summary>
    /// Big, Small and Recovery are in seconds, Gradient is a percent and Shape is the GPNAM6 text.
    /// Row is null whenever the read failed or was not a diffusion sequence.
    /// </summary>
    private sealed record ReadCandidate(Candidate File, BrukerJcamp? Acqus, BrukerSpectrumRow? Row, string Pulse, string Solvent, string Probe, string Shape, double Big, double Small, double Recovery, double Gradient, string Title, Diagnostic[] Issues);
}
