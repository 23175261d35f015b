using System.Globalization;
using System.Text;

namespace PelbeTor.Core;

/// <summary>One ramp of a Prime batch: the experiments of one sample measured at one Δ and
/// temperature, its options, and the session computed for it.</summary>
public sealed class PrimeBatchEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Sample { get; set; } = "";
    public string Root { get; set; } = "";
    /// <summary>Experiment numbers in Core's expression syntax ("10:25,30"), see <see cref="PrimeBatchDocuments.ParseExperiments"/>.</summary>
    public string Experiments { get; set; } = "";
    public int ProcessNumber { get; set; } = 1;
    public int BinPoints { get; set; } = 1;
    public bool Selected { get; set; } = true;
    public double DeltaMs { get; set; }
    public double TemperatureK { get; set; }
    public string Sequence { get; set; } = "";
    public PrimeMapOptions? Options { get; set; }
    /// <summary>"pending", "running", "completed", "error" or "cancelled".</summary>
    public string State { get; set; } = "pending";
    public string Detail { get; set; } = "";
    public string ReportState { get; set; } = "";
    public string ReportDetail { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public string SourceStudyFingerprint { get; set; } = "";
    public string SessionSha256 { get; set; } = "";
    public PrimeSession? Session { get; set; }
    public ReferenceInputHash? LocalReferenceSourceArchive { get; set; }
    /// <summary>The reviewed b encoding of this ramp, applied to its originals when the batch
    /// reads them again; null until one is reviewed.</summary>
    public EncodingManifest? Encoding { get; set; }
}

/// <summary>A Prime batch: the ramps to compute together, their states and the batch report.</summary>
public sealed class PrimeBatchDocument
{
    public string Schema { get; set; } = "pelbetor.prime.batch.v1";
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string State { get; set; } = "pending";
    public string ReportState { get; set; } = "";
    public string ReportFolder { get; set; } = "";
    public string ReportDetail { get; set; } = "";
    public string? SelectedEntryId { get; set; }
    public List<PrimeBatchEntry> Entries { get; set; } = [];
    public List<ReferenceInputHash> ReferenceSourceArchives { get; set; } = [];
    /// <summary>Set on a batch forked from a saved batch to apply confirmed reference-factor
    /// transfers; names the parent file it was forked from.</summary>
    public PrimeBatchRevision? ReferenceTransferRevision { get; set; }
    /// <summary>Set on a batch forked from a saved batch to record reference-free decisions.</summary>
    public PrimeBatchRevision? ReferenceFreeRevision { get; set; }
}

/// <summary>The saved parent batch (path and SHA-256) a revised batch was forked from; the parent
/// stays unchanged.</summary>
public sealed record PrimeBatchRevision(ReferenceInputHash ParentFile);

/// <summary>Reading, checking and saving Prime batch documents.</summary>
public static class PrimeBatchDocuments
{
    public static async Task<PrimeBatchDocument> OpenAsync(string path, CancellationToken ct)
    {
        var document = await PrimeJson.ReadAsync<PrimeBatchDocument>(path, ct).ConfigureAwait(false);
        Validate(document);
        return document;
    }

    public static Task SaveAsync(string path, PrimeBatchDocument? document, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);
        foreach (var entry in document.Entries)
            entry.SessionSha256 = entry.Session is null ? "" : SessionHash(entry.Session);
        return PrimeJson.SaveAsync(path, document, ct);
    }

    /// <summary>SHA-256 of a session's saved form; batch entries keep it to notice a replaced session.</summary>
    public static string SessionHash(PrimeSession session) => PrimeJson.Hash(session);

    public static void Validate(PrimeBatchDocument document)
    {
        if (document.Schema != "pelbetor.prime.batch.v1") throw new InvalidDataException($"Unsupported Prime batch schema: {document.Schema}.");
        if (document.Entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != document.Entries.Count)
            throw new InvalidDataException("Prime batch entries must have distinct ids.");
        if (document.SelectedEntryId is { } id && document.Entries.All(e => e.Id != id))
            throw new InvalidDataException("The selected batch entry is not in the batch.");
        foreach (var entry in document.Entries)
        {
            _ = ParseExperiments(entry.Experiments).ToArray();
            if (entry.Session?.Study is { } study && entry.SourceStudyFingerprint.Length > 0 && study.Fingerprint != entry.SourceStudyFingerprint)
                throw new InvalidDataException($"The session of batch entry {entry.Sample} belongs to another study.");
        }
    }

    /// <summary>The experiments of a ramp, in Core's experiment-expression syntax ("10:25", "10,12,14", "10:2:30").</summary>
    public static IEnumerable<int> ParseExperiments(string text) => ExperimentExpression.Parse(text);

    /// <summary>The compact form of an experiment list in Core's expression syntax: consecutive runs as "a:b", joined by commas.</summary>
    public static string FormatExperiments(IEnumerable<int> experiments)
    {
        var sorted = experiments.Distinct().Order().ToArray(); var text = new StringBuilder();
        for (int i = 0; i < sorted.Length;)
        {
            int j = i; while (j + 1 < sorted.Length && sorted[j + 1] == sorted[j] + 1) j++;
            if (text.Length > 0) text.Append(',');
            text.Append(sorted[i].ToString(CultureInfo.InvariantCulture));
            if (j > i) text.Append(':').Append(sorted[j].ToString(CultureInfo.InvariantCulture));
            i = j + 1;
        }
        return text.ToString();
    }
}

/// <summary>
/// Names used by the mean-ramp report, which averages the ramps of one sample: the sample key
/// groups the ramps (same data folder and processing), the ramp id names one ramp by its
/// experiments, and the display label is the ramp as the report shows it.
/// </summary>
public static class PrimeRampMeanReport
{
    public static string SampleKey(PrimeStudy study)
    {
        var root = study.Synthetic || string.IsNullOrWhiteSpace(study.Root) ? "synthetic:" + study.Name
            : Path.GetFullPath(study.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
        return root + "|pdata/" + study.SourceProcessNumber.ToString(CultureInfo.InvariantCulture);
    }

    public static string RampId(PrimeStudy study) =>
        study.Rows.Length == 0 ? "1:" + study.Spectra.Length.ToString(CultureInfo.InvariantCulture)
            : PrimeBatchDocuments.FormatExperiments(study.Rows.Select(r => r.Experiment));

    public static string RampDisplayLabel(PrimeStudy study, string language) =>
        (language == "es" ? "rampa " : "ramp ") + RampId(study).Replace(":", "–") +
        (study.Rows.Length == 0 ? "" : " · " + study.TemperatureK.ToString("0.0", CultureInfo.InvariantCulture) + " K");
}
