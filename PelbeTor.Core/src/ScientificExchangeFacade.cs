/*
 * A package pairs a manifest with payload bytes keyed by original id. Capture creates one from a
 * validated signal. Revise, WithOriginals and BindProcessedOriginals each work on a snapshot, give
 * the copy a fresh Id and UTC date, record the source package as Parent, and validate the result
 * before returning it, so the source package is never changed. Validate ties the manifest to its
 * bytes: each original's length and SHA-256 must match its payload, and the decoded signal's
 * fingerprint must equal InputHash. ExtractProcessedOriginals re-reads retained vendor files and
 * must reproduce the stored attenuation. ReadRetainedOriginal and the Capture*Originals methods
 * read those files from disk.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Builds, revises, copies and checks scientific exchange packages. The archive and replay layers
/// only ever read a package through these rules.
/// </summary>
public static class ScientificExchange
{
    /// <summary>
    /// In packages built by Capture, this id is both the payload key and the original id of the
    /// signal. Later code reads the signal through Manifest.SignalPayloadId, not through this
    /// constant.
    /// </summary>
    const string SignalId = "signal";
    const string SignalFormat = "pelbetor-workbench-signal-json";
    const string EngineName = "shared-signed-maxabs-v4-descent-checked";
    const string EngineSource = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";

    /// <summary>
    /// Every structural check in this class throws InvalidDataException, so callers can treat any
    /// malformed package through one exception type.
    /// </summary>
    public static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>Upper-case SHA-256, the form ScientificReliability.Hash and TraceabilityService write.</summary>
    public static string BytesHash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// A hash must be exactly 64 hex digits in either case. BytesHash writes upper case, and the
    /// payload check in Validate compares hashes without regard to case.
    /// </summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static bool IsSupportedSchema(string? schema) =>
        schema is ScientificExchangeManifest.CurrentSchema or ScientificExchangeManifest.ProcessedSchema;

    /// <summary>
    /// Checks one text field: present, at most <paramref name="maximum"/> characters and, unless
    /// <paramref name="allowControl"/>, free of control characters other than line breaks and tabs.
    /// </summary>
    public static string Text(string? value, int maximum, bool allowControl)
    {
        Require(value is not null && value.Length <= maximum
            && (allowControl || value.All(c => !char.IsControl(c) || c is '\n' or '\r' or '\t')),
            "Exchange text is missing, too long or holds control characters.");
        // The value is returned unchanged, so callers can validate and assign in one expression.
        return value!;
    }

    /// <summary>Deep copy through the exchange JSON form, so later edits to either side stay apart.</summary>
    public static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.Options), JsonDefaults.Options)
        ?? throw new InvalidDataException("Exchange value cannot be copied.");

    /// <summary>
    /// The record describes the running process: the MathNet linear-algebra provider and
    /// parallelism setting, the .NET runtime, the architectures, the OS and the processor count.
    /// Nothing is validated here; ValidateNumericalEnvironment checks recorded copies.
    /// </summary>
    public static ScientificExchangeNumericalEnvironment CurrentNumericalEnvironment() => new(
        MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.Provider.ToString() ?? "unknown",
        MathNet.Numerics.Control.MaxDegreeOfParallelism,
        RuntimeInformation.FrameworkDescription,
        RuntimeInformation.ProcessArchitecture.ToString(),
        RuntimeInformation.OSArchitecture.ToString(),
        RuntimeInformation.OSDescription,
        Environment.ProcessorCount);

    public static void ValidateNumericalEnvironment(ScientificExchangeNumericalEnvironment environment)
    {
        // A null environment fails through the first test. Each of the five descriptive strings
        // must be non-blank and at most 1024 characters, and both counts must be at least 1.
        Require(environment is not null
            && new[] { environment.NumericalProvider, environment.FrameworkDescription, environment.ProcessArchitecture,
                environment.OSArchitecture, environment.OSDescription }.All(s => !string.IsNullOrWhiteSpace(s) && s.Length <= 1024)
            && environment.MaxDegreeOfParallelism >= 1 && environment.ProcessorCount >= 1,
            "Invalid numerical environment record.");
    }

    /// <summary>The running build: its fingerprint is the one review records are bound to.</summary>
    public static ScientificExchangeEngine CurrentEngine() =>
        new(ScientificCheckpoint.EngineFingerprint, ScientificReliability.Version, EngineName, EngineSource)
        { NumericalEnvironment = CurrentNumericalEnvironment() };

    public static void ValidateRecipe(ScientificExchangeRecipe recipe)
    {
        // A null recipe or a null Methods array fails through the null-conditional access. Zero
        // methods or nine or more are rejected, as is any null method or one with a blank
        // InversionMethod.
        Require(recipe?.Methods is { Length: >= 1 and <= 8 } && recipe.Methods.All(m => m is not null && !string.IsNullOrWhiteSpace(m.InversionMethod)),
            "The exchange recipe needs one to eight solver configurations.");
    }

    /// <summary>Preserves a validated signal, with its recipe and the correction factors it was measured under.</summary>
    public static ScientificExchangePackage Capture(WorkbenchSignal signal, ScientificExchangeRecipe recipe, bool sourceSynthetic = false)
    {
        ArgumentNullException.ThrowIfNull(signal);
        // The signal is validated before it is snapshotted and serialized, so an invalid signal
        // never reaches a package.
        signal.Validate();
        ValidateRecipe(recipe);
        // The manifest and the payload come from one snapshot, so InputHash, the calibration and
        // the stored bytes all describe the same signal even if the caller edits theirs
        // afterwards.
        var exact = signal.Snapshot();
        // These exact bytes are both stored and hashed, so the manifest's length and SHA-256 match
        // the payload by construction.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(exact, JsonDefaults.Options);
        // The recipe is deep-copied and the metadata starts empty. The calibration is derived from
        // the snapshot, and the retained reviews and diagnostics start as empty arrays.
        var manifest = new ScientificExchangeManifest(ScientificExchangeManifest.CurrentSchema, Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow, sourceSynthetic, "attenuation-preserved-v1", SignalId, exact.Fingerprint, Copy(recipe),
            new ScientificExchangeMetadata(), ScientificExchangeCalibration.FromSignal(exact), CurrentEngine(),
            [new ScientificExchangeOriginal(SignalId, "signal.json", SignalFormat, "exact-attenuation", bytes.LongLength, BytesHash(bytes), true)],
            [], []);
        // The ordinal comparer makes payload ids case-sensitive, matching the ordinal id
        // comparisons in Validate.
        var package = new ScientificExchangePackage(manifest, new(StringComparer.Ordinal) { [SignalId] = bytes });
        package.Validate();
        return package.Snapshot();
    }

    public static ScientificExchangePackage Snapshot(ScientificExchangePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Every payload array is copied and the manifest is round-tripped through JSON, so the new
        // package shares no mutable state with the source.
        var payloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (id, bytes) in package.Payloads) payloads[id] = bytes.ToArray();
        return new ScientificExchangePackage(Copy(package.Manifest), payloads);
    }

    public static WorkbenchSignal ReadSignal(ScientificExchangePackage package, CancellationToken ct)
    {
        // Presence of the signal payload is checked before the indexer is used, so a missing entry
        // surfaces as InvalidDataException rather than KeyNotFoundException.
        ct.ThrowIfCancellationRequested();
        Require(package?.Manifest is not null && package.Payloads is not null
            && package.Payloads.TryGetValue(package.Manifest.SignalPayloadId, out _), "The exchange package holds no signal payload.");
        WorkbenchSignal? signal;
        // A JsonException is wrapped so that malformed JSON also reaches the caller as
        // InvalidDataException, with the parse error kept as the inner exception.
        try { signal = JsonSerializer.Deserialize<WorkbenchSignal>(package.Payloads[package.Manifest.SignalPayloadId], JsonDefaults.Options); }
        catch (JsonException e) { throw new InvalidDataException("The retained signal payload is corrupt.", e); }
        // A payload holding the JSON literal null deserializes without error to null, so it needs
        // this separate check.
        Require(signal is not null, "The retained signal payload is empty.");
        // The decoded signal goes through the same validation as a signal passed to Capture.
        signal!.Validate();
        return signal;
    }

    public static void Validate(ScientificExchangePackage package, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Require(package?.Manifest is not null && package.Payloads is not null, "Missing exchange manifest or payloads.");
        var m = package.Manifest;
        // ProcessedExtraction may only be present under the processed schema, which stops a
        // version-2 recipe from riding on a version-1 manifest.
        Require(IsSupportedSchema(m.Schema) && Guid.TryParseExact(m.Id, "N", out _) && m.CreatedUtc != default
            && m.ReplayLevel is "attenuation-preserved-v1" or "processed-original-extraction-v2"
            && (m.ProcessedExtraction is null || m.Schema == ScientificExchangeManifest.ProcessedSchema),
            "Unsupported exchange schema, identifier, date or replay level.");
        // With unique original ids, a payload present for each of them, and equal counts, the
        // payload keys and the original ids must be exactly the same set. The loop below relies on
        // this.
        Require(m.Originals is { Length: >= 1 and <= 256 } && m.Originals.All(o => o is not null)
            && m.Originals.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() == m.Originals.Length
            && package.Payloads.Count == m.Originals.Length, "Original inventory and payloads differ.");
        foreach (var original in m.Originals)
        {
            ct.ThrowIfCancellationRequested();
            // Both length and hash must match. Because the comparison ignores case, a manifest
            // written with lower-case hashes is still accepted.
            Require(package.Payloads.TryGetValue(original.Id, out var bytes) && bytes.LongLength == original.Length
                && string.Equals(BytesHash(bytes), original.Sha256, StringComparison.OrdinalIgnoreCase),
                "Original payload length or SHA-256 differs from the manifest.");
            Text(original.LogicalPath, 4096, false); Text(original.Format, 256, false); Text(original.Role, 256, false);
        }
        // The signal payload must be declared among the originals, not merely present in the
        // payload map.
        Require(m.Originals.Any(o => o.Id == m.SignalPayloadId), "The signal payload is not declared.");
        var signal = ReadSignal(package, ct);
        // The retained signal is decoded and its fingerprint compared with InputHash, which binds
        // the manifest to the attenuation actually stored.
        Require(IsHash(m.InputHash) && signal.Fingerprint == m.InputHash, "Retained signal differs from the manifest input hash.");
        ValidateRecipe(m.Recipe);
        // All three calibration factors must be finite and strictly positive, so zero, negative,
        // NaN and infinite values are all rejected.
        Require(m.Metadata is not null && m.Calibration is not null && IsHash(m.Calibration.ContentHash)
            && new[] { m.Calibration.ReferenceFactor, m.Calibration.TemperatureFactor, m.Calibration.TotalFactor }.All(v => double.IsFinite(v) && v > 0),
            "Invalid exchange metadata or calibration.");
        Require(m.Engine is not null && IsHash(m.Engine.Fingerprint), "Invalid exchange engine record.");
        // A missing numerical environment is allowed; one that is present must pass the full
        // record check.
        if (m.Engine!.NumericalEnvironment is not null) ValidateNumericalEnvironment(m.Engine.NumericalEnvironment);
        // At most 256 retained reviews and 512 diagnostics are allowed, none of them null. Each
        // diagnostic's code and message are then checked as text below.
        Require(m.RetainedReviews is { Length: <= 256 } && m.RetainedReviews.All(r => r is not null)
            && m.Diagnostics is { Length: <= 512 } && m.Diagnostics.All(d => d is not null), "Invalid retained reviews or diagnostics.");
        foreach (var d in m.Diagnostics) { Text(d.Code, 256, false); Text(d.Message, 20000, false); }
        // A parent is optional. When present, its id must be a valid GUID that differs from this
        // package's own id, its manifest hash must be a 64-digit hash, and its relationship must
        // be non-blank.
        Require(m.Parent is null || Guid.TryParseExact(m.Parent.Id, "N", out _) && m.Parent.Id != m.Id && IsHash(m.Parent.ManifestHash)
            && !string.IsNullOrWhiteSpace(m.Parent.Relationship), "Invalid exchange parent.");
    }

    /// <summary>Links a new revision to the package it was derived from.</summary>
    public static ScientificExchangePackage RetainParent(ScientificExchangePackage revision, ScientificExchangePackage parent) =>
        revision with { Manifest = revision.Manifest with { Parent = new(parent.Manifest.Id, parent.Manifest.Fingerprint, "revision") } };

    /// <summary>
    /// A new revision with another recipe, metadata, calibration or signal. The source package is
    /// left as it was; the signal and calibration are replaced together or not at all.
    /// </summary>
    public static ScientificExchangePackage Revise(ScientificExchangePackage package, ScientificExchangeRecipe recipe,
        ScientificExchangeMetadata? metadata = null, ScientificExchangeCalibration? calibration = null, WorkbenchSignal? signal = null)
    {
        package.Validate();
        ValidateRecipe(recipe);
        // All edits below apply to this snapshot's payload map and originals array, so the package
        // passed in keeps its bytes and manifest.
        var source = package.Snapshot();
        var payloads = source.Payloads;
        var originals = source.Manifest.Originals;
        var inputHash = source.Manifest.InputHash;
        if (signal is not null)
        {
            signal.Validate();
            var exact = signal.Snapshot();
            var bytes = JsonSerializer.SerializeToUtf8Bytes(exact, JsonDefaults.Options);
            // The new signal overwrites the payload under the existing signal id, so the inventory
            // keeps the same number of originals.
            payloads[source.Manifest.SignalPayloadId] = bytes;
            // Only the signal's original gets a new length and hash, so the per-original checks in
            // Validate still hold after the bytes change.
            originals = originals.Select(o => o.Id == source.Manifest.SignalPayloadId ? o with { Length = bytes.LongLength, Sha256 = BytesHash(bytes) } : o).ToArray();
            // InputHash follows the new snapshot, which is what lets the fingerprint check in
            // Validate pass for the replaced signal.
            inputHash = exact.Fingerprint;
        }
        // The parent record names the package as passed in, with its id, fingerprint and the
        // relationship "revision". A null metadata or calibration keeps the source's value, while
        // any supplied metadata is deep-copied.
        var revised = RetainParent(source, package) with
        {
            Payloads = payloads,
            Manifest = RetainParent(source, package).Manifest with
            {
                Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, Recipe = Copy(recipe),
                Metadata = metadata is null ? source.Manifest.Metadata : Copy(metadata),
                Calibration = calibration ?? source.Manifest.Calibration, Originals = originals, InputHash = inputHash
            }
        };
        // Validation runs on the finished revision, so a supplied calibration with non-positive
        // factors, for example, throws here and no package is returned.
        revised.Validate();
        return revised;
    }

    /// <summary>Binds retained vendor files to a package as a new revision; the signal itself is unchanged.</summary>
    public static ScientificExchangePackage WithOriginals(ScientificExchangePackage package, Dictionary<string, byte[]> files,
        ScientificExchangeMetadata metadata, string format)
    {
        package.Validate();
        // The 256 limit matches the original cap in Validate. With 250 originals, binding 7 more
        // files is rejected up front.
        Require(files is { Count: >= 1 } && package.Manifest.Originals.Length + files.Count <= 256, "No original files, or too many, to retain.");
        var source = package.Snapshot();
        var payloads = source.Payloads;
        var originals = source.Manifest.Originals.ToList();
        // Files are taken in ordinal order of their names, so the originals list is appended in a
        // fixed order. The ids themselves are fresh GUIDs.
        foreach (var (name, bytes) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var id = Guid.NewGuid().ToString("N");
            // The bytes are copied so the package does not share arrays with the caller's
            // dictionary.
            payloads[id] = bytes.ToArray();
            // The dictionary key becomes the original's LogicalPath, and "retained-original" is
            // the role that ProcessedExtractionTemplate looks for.
            originals.Add(new ScientificExchangeOriginal(id, name, format, "retained-original", bytes.LongLength, BytesHash(bytes)));
        }
        // The signal payload, InputHash, recipe and calibration carry over from the snapshot; only
        // the metadata, the originals and the identity change.
        var revised = source with
        {
            Payloads = payloads,
            Manifest = source.Manifest with
            {
                Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, Metadata = Copy(metadata),
                Originals = originals.ToArray(), Parent = new(package.Manifest.Id, package.Manifest.Fingerprint, "originals-bound")
            }
        };
        revised.Validate();
        return revised;
    }

    /// <summary>
    /// Reads one original file below <paramref name="root"/>, refusing paths that leave it, links,
    /// oversized files and files that change while they are read.
    /// </summary>
    public static byte[] ReadRetainedOriginal(string root, string relativePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The base directory is given a trailing separator so the prefix test cannot match a
        // sibling folder. With root "/a/data", "../data2/x" resolves to "/a/data2/x", which does
        // not start with "/a/data/".
        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
        // GetFullPath has already collapsed any ".." segments, so this ordinal prefix test is what
        // confines the read to the folder.
        Require(path.StartsWith(baseDirectory, StringComparison.Ordinal), "Original file lies outside its acquisition folder.");
        var info = new FileInfo(path);
        Require(info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0, "Original file is missing or is a link: " + relativePath);
        // The cap is 67,108,864 bytes, that is 64 MiB.
        Require(info.Length <= 67_108_864L, "Original file exceeds the exchange limit: " + relativePath);
        // FileShare.Read lets other readers open the file but not writers while this stream is
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream length is compared with the length seen a moment earlier, to catch a file
        // rewritten between the two looks.
        Require(stream.Length == info.Length, "Original file changed during capture: " + relativePath);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // After reading exactly the expected number of bytes, any further byte means the file grew
        // during the read.
        Require(stream.ReadByte() == -1, "Original file changed during capture: " + relativePath);
        ct.ThrowIfCancellationRequested();
        return bytes;
    }

    /// <summary>
    /// Re-reads the retained processed-frequency originals with the shared readers and extracts the
    /// sealed signed-bin mean of every source. The extraction must reproduce the retained
    /// attenuation within 1e-10 (relative); nothing is corrected, rescaled or refit here.
    /// </summary>
    public static ScientificProcessedExtractionResult ExtractProcessedOriginals(ScientificExchangePackage package, CancellationToken ct)
    {
        package.Validate(ct);
        var recipe = package.Manifest.ProcessedExtraction;
        // The recipe must be the current schema and reader protocol, use signed-bin-mean in ppm,
        // have its acquisition order reviewed, and cover a finite, non-empty ppm range. The
        // multiplier must be finite and positive, and there must be 6 to 256 sources.
        Require(recipe is not null && recipe.Schema == ScientificProcessedExtractionRecipe.CurrentSchema
            && recipe.ReaderProtocol == ScientificProcessedExtractionRecipe.CurrentProtocol && recipe.Extraction == "signed-bin-mean"
            && recipe.AxisUnit == "ppm" && recipe.ResponseUnit == "input-response" && recipe.AcquisitionOrderReviewed
            && double.IsFinite(recipe.MinimumPpm) && double.IsFinite(recipe.MaximumPpm) && recipe.MinimumPpm < recipe.MaximumPpm
            && double.IsFinite(recipe.FixedResponseMultiplier) && recipe.FixedResponseMultiplier > 0
            && recipe.Sources is { Length: >= 6 and <= 256 }, "The package holds no reviewed, sealed processed extraction recipe.");
        var signal = ReadSignal(package, ct);
        // Source i is compared with attenuation point i, so the recipe must list exactly one
        // source per retained intensity value, in acquisition order.
        Require(signal.Intensity.Length == recipe!.Sources.Length, "The recipe names a different number of sources than the retained attenuation.");
        var counts = new int[recipe.Sources.Length];
        var responses = new double[recipe.Sources.Length];
        var sourceHashes = new List<string>();
        double worst = 0;
        for (int i = 0; i < recipe.Sources.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var source = recipe.Sources[i];
            Require(package.Payloads.TryGetValue(source.SpectrumPayloadId, out var spectrum), "A processed source payload is not retained.");
            // First cannot fail here: Validate has already shown that every payload id is also an
            // original id.
            var original = package.Manifest.Originals.First(o => o.Id == source.SpectrumPayloadId);
            // Hashes are collected in source order, with a Bruker source adding its spectrum hash
            // and then its procs hash, so the combined hash also encodes order and pairing.
            sourceHashes.Add(original.Sha256);
            double[] ppm, values;
            switch (source.Format)
            {
                case "bruker-1r":
                    Require(source.ProcessingPayloadId is { } procsId && package.Payloads.ContainsKey(procsId), "A Bruker 1r source needs its retained procs.");
                    sourceHashes.Add(package.Manifest.Originals.First(o => o.Id == source.ProcessingPayloadId).Sha256);
                    var bruker = BrukerSpectrumService.DecodeProcessed(package.Payloads[source.ProcessingPayloadId!], spectrum!, source.ExperimentNumber, "retained-bruker-processed", ct);
                    // The raw 1r values are multiplied by the scale the reader reports, so they
                    // are compared on the processed intensity scale.
                    ppm = bruker.Ppm; values = bruker.Intensity.Select(v => v * bruker.ProcessedIntensityScale).ToArray();
                    break;
                case "spinsolve-1d" or "spinsolve-csv":
                    // Only the file name of the logical path is passed to the Spinsolve reader;
                    // the folder part is ignored.
                    var name = Path.GetFileName(original.LogicalPath);
                    var trace = source.Format == "spinsolve-1d" ? SpinsolveSpectrumService.ReadBinary(spectrum!, name) : SpinsolveSpectrumService.ReadCsv(spectrum!, name);
                    ppm = trace.Axis; values = trace.Real;
                    break;
                default:
                    throw new InvalidDataException("Unsupported processed source format: " + source.Format);
            }
            // The bins are the indices where ppm lies inside the inclusive range, looked for only
            // up to the shorter of the axis and value arrays.
            var bins = Enumerable.Range(0, Math.Min(ppm.Length, values.Length)).Where(j => ppm[j] >= recipe.MinimumPpm && ppm[j] <= recipe.MaximumPpm).ToArray();
            Require(bins.Length is >= 2 and <= 10000 && bins.All(j => double.IsFinite(values[j])), "The sealed ppm region holds too few, too many or non-finite processed points.");
            counts[i] = bins.Length;
            // The response is the plain mean of the selected values times the fixed multiplier;
            // nothing is fitted.
            responses[i] = bins.Average(j => values[j]) * recipe.FixedResponseMultiplier;
            // The error is relative to the retained value. For a retained 0.5 and an extracted
            // 0.5000000001 it is 2e-10, above the limit. The double.Epsilon floor avoids dividing
            // by zero, so a retained 0 with any nonzero response gives a huge error and fails.
            worst = Math.Max(worst, Math.Abs(responses[i] - signal.Intensity[i]) / Math.Max(Math.Abs(signal.Intensity[i]), double.Epsilon));
        }
        // Math.Max propagates NaN, so a single NaN comparison leaves worst non-finite, and the
        // IsFinite test rejects it.
        Require(double.IsFinite(worst) && worst <= 1e-10, "The retained originals do not reproduce the preserved attenuation; the original is kept and nothing is replayed.");
        // The evidence records the recipe fingerprint, one hash over all source hashes, the
        // per-source bin counts and responses, a copy of the retained intensities and the worst
        // relative error.
        var evidence = new ScientificProcessedExtractionEvidence(ScientificProcessedExtractionEvidence.CurrentSchema, recipe.Fingerprint,
            ScientificReliability.Hash(sourceHashes), recipe.ReaderProtocol, signal.Fingerprint, counts, responses, signal.Intensity.ToArray(), worst, [])
        { OriginalAttenuationMatched = true };
        return new ScientificProcessedExtractionResult(signal, evidence);
    }

    /// <summary>
    /// A draft extraction recipe over the retained processed originals (Bruker 1r with its procs,
    /// or Spinsolve processed spectra), in retained order. Order, region and evidence stay to be
    /// reviewed: AcquisitionOrderReviewed is false and the evidence fields are empty.
    /// </summary>
    public static ScientificProcessedExtractionRecipe ProcessedExtractionTemplate(ScientificExchangePackage package)
    {
        package.Validate();
        // Only bound vendor files are considered, which leaves out the signal payload with its
        // "exact-attenuation" role.
        var retained = package.Manifest.Originals.Where(o => o.Role == "retained-original").ToArray();
        var sources = new List<ScientificProcessedSource>();
        foreach (var spectrum in retained)
        {
            var name = Path.GetFileName(spectrum.LogicalPath);
            // Backslashes are turned into slashes before and after GetDirectoryName, because on
            // Windows that call returns backslashes. For "12/pdata/1/1r" the folder is
            // "12/pdata/1" and the name "1r".
            var folder = Path.GetDirectoryName(spectrum.LogicalPath.Replace('\\', '/'))?.Replace('\\', '/') ?? "";
            if (name == "1r")
            {
                // A 1r file needs a procs file in the same folder, here "12/pdata/1/procs"; a 1r
                // file without one is left out of the template.
                var procs = retained.FirstOrDefault(o => o.LogicalPath.Replace('\\', '/') == folder + "/procs");
                var parts = folder.Split('/');
                // With parts "12", "pdata", "1", the third part from the end is "12", which
                // becomes both the experiment number and the label. If it does not parse, the
                // experiment number defaults to 1.
                int experiment = parts.Length >= 3 && int.TryParse(parts[^3], out var e) ? e : 1;
                if (procs is not null) sources.Add(new(parts.Length >= 3 ? parts[^3] : folder, "bruker-1r", spectrum.Id, procs.Id, experiment));
            }
            else if (name.StartsWith("spectrum", StringComparison.Ordinal) && (name.EndsWith(".1d", StringComparison.Ordinal) || name.EndsWith(".csv", StringComparison.Ordinal)))
                sources.Add(new(folder.Length == 0 ? name : folder, name.EndsWith(".1d", StringComparison.Ordinal) ? "spinsolve-1d" : "spinsolve-csv", spectrum.Id));
        }
        // The template's ppm range spans the signal's spectral region. With no region it is 0 to
        // 0, which extraction rejects until a range is entered.
        var region = package.ReadSignal().SpectralRegion;
        return new ScientificProcessedExtractionRecipe
        {
            Sources = sources.ToArray(),
            MinimumPpm = region is { Ppm.Length: > 0 } ? region.Ppm.Min() : 0,
            MaximumPpm = region is { Ppm.Length: > 0 } ? region.Ppm.Max() : 0
        };
    }

    /// <summary>
    /// Seals a reviewed extraction recipe into a new version-2 revision, but only after the
    /// retained originals have been shown to reproduce the preserved attenuation.
    /// </summary>
    public static ScientificExchangePackage BindProcessedOriginals(ScientificExchangePackage package, ScientificProcessedExtractionRecipe recipe, CancellationToken ct)
    {
        package.Validate(ct);
        // All four evidence texts and the order flag are checked here. The remaining recipe rules
        // are checked by the extraction run below.
        Require(recipe is not null && recipe.AcquisitionOrderReviewed && !string.IsNullOrWhiteSpace(recipe.OrderEvidence)
            && !string.IsNullOrWhiteSpace(recipe.ExtractionEvidence) && !string.IsNullOrWhiteSpace(recipe.EncodingEvidence)
            && !string.IsNullOrWhiteSpace(recipe.ScaleEvidence), "Review acquisition order and document order, extraction, encoding and scale evidence before sealing.");
        var source = package.Snapshot();
        // Only the manifest changes: the schema, the replay level, a new identity, a parent with
        // the relationship "processed-extraction-bound", and a snapshot of the recipe. The
        // payloads carry over unchanged.
        var bound = source with
        {
            Manifest = source.Manifest with
            {
                Schema = ScientificExchangeManifest.ProcessedSchema, ReplayLevel = "processed-original-extraction-v2",
                Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow,
                Parent = new(package.Manifest.Id, package.Manifest.Fingerprint, "processed-extraction-bound"),
                ProcessedExtraction = recipe!.Snapshot()
            }
        };
        // The extraction validates the bound package and must reproduce the attenuation. Its
        // result is discarded; if it fails it throws, and no package is returned.
        ExtractProcessedOriginals(bound, ct);
        return bound;
    }

    /// <summary>Reads the processed Bruker originals (acqus, pulse program, procs and 1r) of the given experiments.</summary>
    public static ScientificExchangeOriginalCapture CaptureBrukerOriginals(string folder, int[] experiments, int process, CancellationToken ct)
    {
        // At least one experiment and a positive processing number are required before any file is
        // read.
        Require(experiments is { Length: >= 1 } && process > 0, "Document Bruker experiments and a positive processing number.");
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var diagnostics = new List<ScientificExchangeDiagnostic>();
        string nucleus = "", solvent = "", sequence = ""; var temperatures = new List<double>();
        foreach (var experiment in experiments)
        {
            ct.ThrowIfCancellationRequested();
            // Invariant formatting keeps the folder numbers free of locale-specific digits or
            // grouping.
            var e = experiment.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var pdata = e + "/pdata/" + process.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Keys such as "12/pdata/1/1r" and "12/pdata/1/procs" are the relative paths that
            // ProcessedExtractionTemplate parses when they become logical paths. Any of these
            // three files that is missing makes the whole capture throw.
            foreach (var relative in new[] { e + "/acqus", pdata + "/procs", pdata + "/1r" }) files[relative] = ReadRetainedOriginal(folder, relative, ct);
            // The pulse program is optional: a missing file becomes a warning diagnostic instead
            // of an error.
            if (File.Exists(Path.Combine(folder, e, "pulseprogram"))) files[e + "/pulseprogram"] = ReadRetainedOriginal(folder, e + "/pulseprogram", ct);
            else diagnostics.Add(new("pulse-program-not-retained", "warning", "Experiment " + e + " has no pulseprogram file; the acquisition sequence is only named in acqus."));
            // The acqus file is decoded as Latin-1, so every byte maps to a character and the
            // decoding itself cannot fail.
            var acqus = BrukerJcampReader.Parse(System.Text.Encoding.Latin1.GetString(files[e + "/acqus"]));
            // Each read passes the previous value as its default, so a later experiment overwrites
            // a value and one that lacks a key keeps the earlier one. The surrounding angle
            // brackets are trimmed.
            nucleus = acqus.GetString("NUC1", nucleus).Trim('<', '>'); solvent = acqus.GetString("SOLVENT", solvent).Trim('<', '>'); sequence = acqus.GetString("PULPROG", sequence).Trim('<', '>');
            // Only finite TE values are averaged; an experiment without one adds nothing to the
            // mean.
            if (acqus.GetDouble("TE") is double t && double.IsFinite(t)) temperatures.Add(t);
        }
        // An empty value becomes a null field marked "unknown", rather than an empty string
        // attributed to acqus.
        ExchangeTextField Known(string value) => value.Length > 0 ? new(value, "acquisition-file", "acqus") : new(null, "unknown");
        var metadata = new ScientificExchangeMetadata
        {
            Nucleus = Known(nucleus), Solvent = Known(solvent), Sequence = Known(sequence), Format = new("bruker-processed-1r", "reader", "procs/1r"),
            Temperature = temperatures.Count > 0 ? new(temperatures.Average(), "K", "acquisition-file", "acqus TE, mean of the experiments") : new(null, "K")
        };
        return new(files, metadata, diagnostics.ToArray(), ScientificProcessedExtractionRecipe.CurrentProtocol);
    }

    /// <summary>Reads the processed Spinsolve spectrum and its parameter files through the shared Spinsolve reader.</summary>
    public static ScientificExchangeOriginalCapture CaptureSpinsolveOriginals(string folder, CancellationToken ct)
    {
        // The shared reader finds and loads the processed files. The original files and
        // diagnostics it returns are what is kept.
        var trace = new SpinsolveSpectrumService().LoadProcessed(folder, null, ct);
        var metadata = new ScientificExchangeMetadata { Format = new(trace.Format, "reader", SpinsolveSpectrumService.ReaderProtocol) };
        // The reader's files are copied into an ordinal dictionary, and each of its diagnostic
        // strings becomes a warning with the code "spinsolve-reader".
        return new(new Dictionary<string, byte[]>(trace.OriginalFiles, StringComparer.Ordinal), metadata,
            trace.Diagnostics.Select(d => new ScientificExchangeDiagnostic("spinsolve-reader", "warning", d)).ToArray(), ScientificProcessedExtractionRecipe.CurrentProtocol);
    }
}
