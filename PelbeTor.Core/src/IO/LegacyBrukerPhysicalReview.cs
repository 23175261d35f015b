/*
 * Binds reviewer-supplied b values in s/m² to the acquired rows of one Bruker 2rr matrix and later
 * checks that binding. Inspect pins the source files by SHA-256 and gathers reader issues. Create
 * keeps the non-padding rows in gradient-list order, accepts only resolvable warnings that this
 * source really raised, and seals the review with a hash of itself taken while its Fingerprint is
 * blank. Validate checks that seal again, then the row identities and a fresh source fingerprint;
 * AttachImportedPoints runs Validate before copying each row's b and the review fingerprint onto
 * its data point.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeTor.Core.IO;

/// <summary>
/// The reviewed explicit-b route of the legacy workspace: a 2rr matrix's rows get physical SI b
/// values from a signed review that is bound to the exact pinned source. Nothing here derives b
/// from row numbers or nominal gradients.
/// </summary>
public static class LegacyBrukerPhysicalReview
{
    /// <summary>Warnings a documented review may explicitly resolve; errors never are.</summary>
    public static IReadOnlyList<string> ResolvableIssueCodes { get; } = Array.AsReadOnly(new[]
        { "MISSING_SAMPLE_TITLE", "UNKNOWN_TEMPERATURE", "UNRESOLVED_DIFFUSION_GRADIENT", "GAMMA_METADATA_MISMATCH" });

    /// <summary>Pins the source of one imported spectrum and lists what its reader found.</summary>
    public static LegacyPhysicalSourceAssessment Inspect(Spectrum spectrum)
    {
        var source = spectrum.Acquisition ?? throw new InvalidDataException("The spectrum has no Bruker acquisition.");
        if (source.SourceKind == "bruker-2rr")
        {
            // A 2rr is pinned by the preflight service, and a missing processing number falls back
            // to 1.
            var report = new Bruker2DPreflightService().Inspect(source.AcquisitionPath ?? "", source.ProcessingNumber ?? 1);
            // The preflight's own source fingerprint is used when it is non-empty; otherwise the
            // fingerprint is a hash of the pin list.
            return new(report.Metadata.SourceFingerprint is { Length: > 0 } pinned ? pinned : Hash(report.InputPins), report.InputPins, report.Issues, report);
        }
        var pins = new List<Bruker2DInputPin>();
        var issues = new List<Bruker2DIssue>();
        // For other sources, three files are pinned in a fixed order: acqus, procs and the
        // spectrum file itself.
        foreach (var path in new[] { Path.Combine(source.AcquisitionPath ?? "", "acqus"), Path.Combine(source.ProcessingPath ?? "", "procs"), spectrum.SourcePath })
        {
            if (File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                pins.Add(new(Path.GetFullPath(path), true, bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes))));
            }
            else
            {
                // A missing file is still pinned, with length 0 and an empty digest, so the
                // fingerprint changes if the file later appears.
                pins.Add(new(path, false, 0, ""));
                issues.Add(new("MISSING_SOURCE_FILE", Bruker2DIssueSeverity.Error, Bruker2DIssueScope.Source,
                    "Falta el archivo de origen.", "The source file is missing.", path, true));
            }
        }
        return new(Hash(pins), pins, issues);
    }

    /// <summary>
    /// Hashes the JSON serialization of the value, so every serialized field and its order affect
    /// the upper-case hex result.
    /// </summary>
    static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    public static string Describe(IEnumerable<Bruker2DIssue> issues, bool english)
    {
        // Each issue becomes one line, for example "Error · MISSING_SOURCE_FILE: The source file
        // is missing.".
        var lines = issues.Select(i => i.Severity + " · " + i.Code + ": " + i.Message(english)).ToArray();
        return lines.Length == 0 ? (english ? "No reader issues." : "Sin incidencias del lector.") : string.Join("\n", lines);
    }

    /// <summary>One finite number per token (spaces, line breaks, semicolons or tabs separate them); decimal points only.</summary>
    public static double[] ParseBValues(string text) =>
        Regex.Split(text ?? "", @"[\s;]+").Where(t => t.Length > 0).Select(t =>
            double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
                ? v : throw new InvalidDataException("Each b value must be a finite number in s/m² (decimal point): " + t)).ToArray();

    public static BrukerPhysicalBReview Create(IReadOnlyList<Spectrum> spectra, double[] bValuesSi, string model, string reviewer, string evidence,
        string documentSha256, bool rowsConfirmed, bool encodingConfirmed, IEnumerable<string> resolvedIssueCodes)
    {
        var rows = AcquiredRows(spectra);
        // Inspecting the first row is enough, because AcquiredRows has already required one shared
        // PhysicalSourceFingerprint for all rows.
        var inspected = Inspect(rows[0]);
        if (!inspected.CanRead) throw new InvalidDataException("The source cannot be read; no b review is bound to it.");
        // Duplicates are dropped and the codes are sorted ordinally, so the same set given in any
        // order yields the same review hash.
        var resolved = resolvedIssueCodes.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // A code qualifies only if it is listed as resolvable and this source reported it as a
        // Warning; the same code reported as an Error is rejected.
        if (resolved.Any(code => !ResolvableIssueCodes.Contains(code) || !inspected.Issues.Any(i => i.Code == code && i.Severity == Bruker2DIssueSeverity.Warning)))
            throw new InvalidDataException("Only warnings present in this source and listed as resolvable can be resolved by the review.");
        var review = new BrukerPhysicalBReview
        {
            Model = model?.Trim() ?? "", Reviewer = reviewer?.Trim() ?? "", Evidence = evidence?.Trim() ?? "",
            ConfirmedPhysicalEncoding = encodingConfirmed, ConfirmedRows = rowsConfirmed,
            SourceReviewSha256 = documentSha256?.Trim().ToUpperInvariant() ?? "", SourceFingerprint = inspected.Fingerprint,
            RowIdentities = rows.Select(RowIdentity).ToArray(), BValuesSi = bValuesSi.ToArray(), ResolvedIssueCodes = resolved
        };
        // The seal is computed before validation, and the integrity check then recomputes it and
        // compares.
        review.Fingerprint = ReviewHash(review);
        ValidateReviewIntegrity(review);
        if (review.BValuesSi.Length != rows.Length) throw new InvalidDataException($"The review needs one b value for each of the {rows.Length} acquired rows.");
        return review;
    }

    /// <summary>
    /// The identity is the source fingerprint, "#", and the gradient list index, with -1 when the
    /// index is unknown; row 3 gives "&lt;fingerprint&gt;#3".
    /// </summary>
    static string RowIdentity(Spectrum s) => s.Acquisition!.PhysicalSourceFingerprint + "#" + (s.Acquisition.GradientListIndex ?? -1).ToString(CultureInfo.InvariantCulture);

    static string ReviewHash(BrukerPhysicalBReview review)
    {
        // The stored fingerprint is blanked so the hash never covers itself, and finally puts it
        // back even if serialization throws.
        var fingerprint = review.Fingerprint;
        review.Fingerprint = "";
        try { return Hash(review); } finally { review.Fingerprint = fingerprint; }
    }

    /// <summary>Acquired rows of one 2rr source, in row order; padding rows are left out.</summary>
    static Spectrum[] AcquiredRows(IReadOnlyList<Spectrum> spectra)
    {
        // Only rows marked processing-padding are dropped; a spectrum without an acquisition stays
        // and then fails the 2rr check.
        var rows = spectra.Where(s => s.Acquisition?.RowRole != "processing-padding").ToArray();
        if (rows.Length == 0 || rows.Any(s => s.Acquisition?.SourceKind != "bruker-2rr"))
            throw new InvalidDataException("The explicit b route applies only to the rows of one Bruker 2rr matrix.");
        if (rows.Select(s => s.Acquisition!.PhysicalSourceFingerprint).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new InvalidDataException("The selected rows come from more than one 2rr source.");
        // The sort is stable, and rows with no gradient list index come first.
        return rows.OrderBy(s => s.Acquisition!.GradientListIndex).ToArray();
    }

    /// <summary>The review is complete, confirmed, physically plausible and unaltered since it was signed.</summary>
    public static void ValidateReviewIntegrity(BrukerPhysicalBReview review)
    {
        // At least three distinct b values are required, so {0, 0, 1e9, 2e9} passes and {0, 0,
        // 1e9} fails. Uri.IsHexDigit accepts hex digits of either case.
        if (review is null || review.SchemaVersion != 1 || review.Mode != "explicit-b-si" || review.Units != "s/m2"
            || string.IsNullOrWhiteSpace(review.Model) || string.IsNullOrWhiteSpace(review.Reviewer) || string.IsNullOrWhiteSpace(review.Evidence)
            || !review.ConfirmedPhysicalEncoding || !review.ConfirmedRows
            || review.SourceReviewSha256 is not { Length: 64 } || !review.SourceReviewSha256.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(review.SourceFingerprint) || review.RowIdentities.Length != review.BValuesSi.Length
            || review.BValuesSi.Length < 3 || review.BValuesSi.Any(b => !double.IsFinite(b) || b < 0) || review.BValuesSi.Distinct().Count() < 3
            || review.ResolvedIssueCodes.Any(code => !ResolvableIssueCodes.Contains(code)))
            throw new InvalidDataException("The b review is incomplete: model, reviewer, evidence, the SHA-256 of the review document, both confirmations and at least three distinct finite b ≥ 0 (s/m²), one per row, are required.");
        // Any edit to a serialized field after signing, including a single b value, changes the
        // recomputed hash and fails this ordinal comparison.
        if (!string.Equals(review.Fingerprint, ReviewHash(review), StringComparison.Ordinal))
            throw new InvalidDataException("The b review was altered after it was signed.");
    }

    /// <summary>The review belongs to exactly these rows and their source has not changed since.</summary>
    public static void Validate(IReadOnlyList<Spectrum> spectra, BrukerPhysicalBReview review)
    {
        ValidateReviewIntegrity(review);
        var rows = AcquiredRows(spectra);
        // The comparison depends on order, so the workspace rows must match the reviewed rows one
        // for one in gradient-list order.
        if (!rows.Select(RowIdentity).SequenceEqual(review.RowIdentities, StringComparer.Ordinal))
            throw new InvalidDataException("The reviewed rows differ from the rows in the workspace.");
        // The files are read and hashed again now, so changed bytes in any pinned input make the
        // stored fingerprint stale.
        if (Inspect(rows[0]).Fingerprint != review.SourceFingerprint)
            throw new InvalidDataException("The 2rr source changed after the b review; review it again.");
    }

    /// <summary>The gradient route needs a finite gradient on every spectrum and no processing-padding rows.</summary>
    public static void ValidateConventional(IReadOnlyList<Spectrum> spectra)
    {
        if (spectra.Any(s => s.Acquisition?.RowRole == "processing-padding"))
            throw new InvalidDataException("Processing-padding rows of a 2rr are not acquisitions.");
        // The bounds are inclusive: 100 passes, 100.5 fails, and NaN or infinity fail the
        // finiteness test.
        if (spectra.Any(s => !double.IsFinite(s.GradientPercent) || Math.Abs(s.GradientPercent) > 100))
            throw new InvalidDataException("Every spectrum needs a finite gradient between −100 % and 100 % for the gradient route.");
    }

    /// <summary>Gives each point the reviewed b of its spectrum; points of unreviewed spectra get none.</summary>
    public static void AttachImportedPoints(List<DataPoint> points, Spectrum[] all, IReadOnlyList<Spectrum> reviewed, BrukerPhysicalBReview review)
    {
        Validate(reviewed, review);
        var rows = AcquiredRows(reviewed);
        // Points and spectra are paired by position, and the loop stops at the shorter of the two
        // lists.
        for (int i = 0; i < points.Count && i < all.Length; i++)
        {
            // A spectrum that is not among the reviewed acquired rows, such as a padding row or
            // one from another source, gets no b and an empty review fingerprint.
            int row = Array.IndexOf(rows, all[i]);
            points[i].BValueSi = row < 0 ? null : review.BValuesSi[row];
            points[i].BReviewFingerprint = row < 0 ? "" : review.Fingerprint;
        }
    }

    /// <summary>Fingerprints of the distinct sources behind the spectra, in order.</summary>
    public static string ImportedSourceSignature(IReadOnlyList<Spectrum> spectra) =>
        string.Join("|", spectra.Where(s => s.Acquisition is not null)
            .Select(s => s.Acquisition!.SourceKind == "bruker-2rr" ? s.Acquisition.PhysicalSourceFingerprint : Inspect(s).Fingerprint)
            .Distinct(StringComparer.Ordinal));
}
