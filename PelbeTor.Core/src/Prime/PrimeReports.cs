/*
 * Writes Prime result reports and runs batches. RunAsync works through the selected entries of a
 * batch document, building a session per entry (study, map, fits of narrow signals) and recording
 * each entry's state on the document. The completed sessions then go to ExportBatchAsync, which
 * groups them by sample key, builds the mean-ramp table with MeanOverRamps, and writes a JSON
 * report, a Markdown report and a copy of each session. The batch receipt is saved in a finally
 * block, so it is written whether the run succeeds, fails or is cancelled.
 */
using System.Globalization;
using System.Text;

namespace PelbeTor.Core;

/// <summary>Prepares the mean-ramp figure of one sample (all ramps of that sample in a report).</summary>
public interface IPrimeRampMeanReportFigureProvider
{
    /// <summary>
    /// Called once per sample group with that group's ramps, already ordered by ramp id, and a
    /// folder named sample_NN; a null Figure means the folder is not recorded, and
    /// UnavailableReason becomes the group's note.
    /// </summary>
    Task<ReportMapPreparation> PrepareAsync(IReadOnlyList<PrimeSession> sessions, string folder, ReportMapOptions requested, IProgress<string>? progress, CancellationToken ct);
}

/// <summary>
/// Prime's result reports. Sessions are grouped by sample (<see cref="PrimeRampMeanReport.SampleKey"/>);
/// each group lists its ramps and, for each signal found in them, the equal-weight mean D over the
/// ramps with its spread (the mean-ramp table). The report is written as prime_report.json and a
/// readable prime_report.md, next to a copy of every session it was made from.
/// </summary>
public static class PrimeReports
{
    public const string Schema = "pelbetor.prime.report.v1";

    /// <summary>
    /// A single-session export with the map source "none", no figure provider and no progress
    /// reporting.
    /// </summary>
    public static Task ExportAsync(PrimeSession session, string folder, CancellationToken ct) =>
        ExportBatchAsync([session], folder, ct, new ReportMapOptions { Source = "none" }, null, null);

    public static async Task ExportBatchAsync(IReadOnlyList<PrimeSession> sessions, string folder, CancellationToken ct,
        ReportMapOptions options, IPrimeRampMeanReportFigureProvider? figures, IProgress<string>? progress)
    {
        // Every session is checked before the folder is created, so a session without a study or
        // one that fails validation leaves no partial report behind.
        if (sessions.Count == 0) throw new InvalidOperationException("No hay sesiones para el informe.");
        foreach (var session in sessions)
        {
            if (session.Study is null) throw new InvalidOperationException("Una sesión del informe no tiene estudio.");
            session.Validate();
        }
        Directory.CreateDirectory(folder);
        // Any UI language other than "en" yields Spanish text.
        var language = UiText.Language == "en" ? "en" : "es";
        var samples = new List<object>(); var text = new StringBuilder();
        text.AppendLine(language == "es" ? "# Informe Prime" : "# Prime report").AppendLine();
        int sampleIndex = 0;
        // Keys are compared ordinally, and groups appear in the order their first session occurs
        // in the input.
        foreach (var group in sessions.GroupBy(s => PrimeRampMeanReport.SampleKey(s.Study!), StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var ramps = group.OrderBy(s => PrimeRampMeanReport.RampId(s.Study!), StringComparer.Ordinal).ToArray();
            // The group's label is the study name of its first ramp after sorting by ramp id.
            var label = ramps[0].Study!.Name;
            progress?.Report($"{label}: {ramps.Length} rampa(s)");
            var mean = MeanOverRamps(ramps);
            string? figureFolder = null, figureNote = null;
            if (figures is not null)
            {
                // The index grows only when a figure provider is given, so sample folders are
                // numbered 01, 02 and so on in group order.
                var target = Path.Combine(folder, $"sample_{++sampleIndex:00}");
                var prepared = await figures.PrepareAsync(ramps, target, options, progress, ct).ConfigureAwait(false);
                figureFolder = prepared.Figure is null ? null : target; figureNote = prepared.UnavailableReason;
            }
            samples.Add(new
            {
                SampleKey = group.Key, Label = label, FigureFolder = figureFolder, FigureNote = figureNote,
                Ramps = ramps.Select(s => new
                {
                    RampId = PrimeRampMeanReport.RampId(s.Study!), Label = PrimeRampMeanReport.RampDisplayLabel(s.Study!, language),
                    s.Study!.Fingerprint, s.Study.TemperatureK, s.Study.Synthetic,
                    Peaks = Peaks(s).Select(p => new { p.CenterPpm, p.HalfWidthPpm, p.MeasuredD, p.FinalD, p.FinalStandardError, p.R2, p.Calibration.TotalFactor, p.Note }).ToArray()
                }).ToArray(),
                Mean = mean
            });
            text.AppendLine($"## {label}").AppendLine();
            foreach (var s in ramps)
            {
                text.AppendLine($"### {PrimeRampMeanReport.RampDisplayLabel(s.Study!, language)}").AppendLine();
                text.AppendLine("| δ / ppm | D / 10⁻⁹ m²/s | SE | R² |").AppendLine("|---|---|---|---|");
                foreach (var p in Peaks(s))
                    text.AppendLine(FormattableString.Invariant($"| {p.CenterPpm:0.####} | {p.FinalD:G5} | {p.FinalStandardError:G3} | {p.R2:0.0000} |"));
                text.AppendLine();
            }
            text.AppendLine(language == "es" ? $"### Media de {ramps.Length} rampa(s), pesos iguales" : $"### Mean of {ramps.Length} ramp(s), equal weights").AppendLine();
            text.AppendLine("| δ / ppm | D̄ / 10⁻⁹ m²/s | s | n |").AppendLine("|---|---|---|---|");
            foreach (var m in mean)
                text.AppendLine(FormattableString.Invariant($"| {m.Ppm:0.####} | {m.MeanD:G5} | {(m.Ramps > 1 ? m.StandardDeviation.ToString("G3", CultureInfo.InvariantCulture) : "—")} | {m.Ramps} |"));
            text.AppendLine();
            if (figureNote is not null) text.AppendLine(figureNote).AppendLine();
        }
        // Session copies are numbered in input order, not group order, so session_01 is the first
        // input session whatever sample it belongs to.
        for (int i = 0; i < sessions.Count; i++)
            await PrimeJson.SaveAsync(Path.Combine(folder, $"session_{i + 1:00}.prime.json"), sessions[i], ct).ConfigureAwait(false);
        await PrimeJson.SaveAsync(Path.Combine(folder, "prime_report.json"), new { Schema, CreatedUtc = DateTimeOffset.UtcNow, Language = language, Options = options, Samples = samples }, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(folder, "prime_report.md"), text.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);
    }

    /// <summary>One row of the mean-ramp table: a signal seen in one or more ramps of a sample.</summary>
    public sealed record RampMeanRow(double Ppm, double MeanD, double StandardDeviation, int Ramps);

    /// <summary>
    /// The accepted list is used when it is non-empty; the shown Peak is used only when that list
    /// is empty. Either way the results are sorted by centre.
    /// </summary>
    static IEnumerable<PeakResult> Peaks(PrimeSession s) =>
        (s.Peaks.Count != 0 ? s.Peaks : s.Peak is null ? [] : [s.Peak]).OrderBy(p => p.CenterPpm);

    /// <summary>Signals of different ramps are the same when their centres lie within the larger
    /// half-width; each group's D is averaged with equal weight per ramp.</summary>
    public static RampMeanRow[] MeanOverRamps(IReadOnlyList<PrimeSession> ramps)
    {
        // Every peak of every ramp, tagged with its ramp's index and sorted by ppm, so that
        // neighbouring signals sit next to each other.
        var all = ramps.SelectMany((s, ramp) => Peaks(s).Select(p => (Ramp: ramp, Peak: p))).OrderBy(x => x.Peak.CenterPpm).ToArray();
        var rows = new List<RampMeanRow>(); var current = new List<(int Ramp, PeakResult Peak)>();
        void Flush()
        {
            if (current.Count == 0) return;
            // Peaks are first averaged within each ramp, so a ramp with two peaks in one cluster
            // still counts once (equal weight per ramp).
            var perRamp = current.GroupBy(x => x.Ramp).Select(g => g.Average(x => x.Peak.FinalD)).ToArray();
            double mean = perRamp.Average();
            // Sample standard deviation (n − 1) of the per-ramp means.
            double sd = perRamp.Length > 1 ? Math.Sqrt(perRamp.Sum(d => (d - mean) * (d - mean)) / (perRamp.Length - 1)) : 0;
            // The row's ppm is the mean over all peaks in the cluster, not over the per-ramp
            // means.
            rows.Add(new RampMeanRow(current.Average(x => x.Peak.CenterPpm), mean, sd, perRamp.Length));
            current.Clear();
        }
        foreach (var item in all)
        {
            // Each peak is compared with the last peak of the cluster, so clusters can chain.
            // Example: 1.000 (half-width 0.02), 1.015 (0.01), 1.040 (0.03). The gap of 0.015 is at
            // most 0.02, so the second joins; the gap of 0.025 is at most 0.03, so the third
            // joins. The result is one row spanning 0.04 ppm at 1.0183 ppm.
            if (current.Count != 0 && item.Peak.CenterPpm - current[^1].Peak.CenterPpm > Math.Max(item.Peak.HalfWidthPpm, current[^1].Peak.HalfWidthPpm)) Flush();
            current.Add(item);
        }
        // Writes the last open cluster, which no later gap would close.
        Flush();
        return rows.ToArray();
    }
}

/// <summary>Prepares the apparent-mass (ZenteTix) figure of one batch entry for the batch report.</summary>
public interface IPrimeZentetixReportFigureProvider
{
    Task<ReportMapPreparation> PrepareAsync(PrimeSession session, string folder, IProgress<string>? progress, CancellationToken ct);
}

public static partial class PrimeBatch
{
    /// <summary>
    /// Runs a batch: every selected entry gets a session with its study (the retained one, or the
    /// originals read again), its map (<see cref="MapPipeline"/>) and the fits of the narrow signals
    /// detected in the map range. Each session is saved in its own folder, entry states record
    /// success or the reason of failure, the batch receipt (batch.prime.json) is written, and the
    /// completed sessions go into the batch report with the mean-ramp table and figures.
    /// </summary>
    public static async Task RunAsync(PrimeBatchDocument document, string batchFolder, IProgress<string>? progress, CancellationToken ct = default,
        IPrimeZentetixReportFigureProvider? zentetixReportFigureProvider = null, PrimeMapOptions? options = null,
        IPrimeRampMeanReportFigureProvider? rampMeanReportFigureProvider = null)
    {
        Directory.CreateDirectory(batchFolder);
        var completed = new List<PrimeSession>();
        // Set before the try block so that the receipt saved in finally always shows a state past
        // "running" unless an uncaught error ends the run.
        document.State = "running";
        try
        {
            foreach (var entry in document.Entries.Where(e => e.Selected))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"{entry.Sample} · {entry.Experiments}");
                try
                {
                    // A retained session's study is reused; otherwise the originals are read again
                    // off the calling thread.
                    var study = entry.Session?.Study ?? await Task.Run(() => PrimeImport.Bruker(entry.Root, entry.Experiments, entry.ProcessNumber, entry.BinPoints, progress, ct), ct).ConfigureAwait(false);
                    // The stored encoding is applied only when the study carries no b values.
                    if (study.BSi.Length == 0 && entry.Encoding is { } encoding) encoding.Apply(study);
                    // Options are taken from the entry, then the batch, then the defaults; the
                    // session holds a clone rather than the object shared between entries.
                    var entryOptions = PrimeJson.Clone(entry.Options ?? options ?? new PrimeMapOptions());
                    var map = await Task.Run(() => MapPipeline.Calculate(study, entryOptions, progress, ct), ct).ConfigureAwait(false);
                    var session = new PrimeSession { Study = study, Options = entryOptions, Map = map };
                    // Only narrow maxima inside the solver's ppm range are fitted, each with a
                    // window of at least 0.005 ppm.
                    foreach (var peak in Signals.Detect(study).Where(p => !p.Broad && p.Ppm >= entryOptions.Solver.MinimumPpm && p.Ppm <= entryOptions.Solver.MaximumPpm))
                        session.Peaks.Add(Signals.Fit(study, peak.Ppm, Math.Max(peak.FwhmPpm, 0.005), entryOptions.Calibration));
                    // Each entry gets its own folder keyed by entry id.
                    var folder = Path.Combine(batchFolder, "entry_" + entry.Id);
                    entry.OutputFolder = folder;
                    await PrimeJson.SaveAsync(Path.Combine(folder, "session.prime.json"), session, ct).ConfigureAwait(false);
                    if (zentetixReportFigureProvider is not null)
                    {
                        var figure = await zentetixReportFigureProvider.PrepareAsync(session, Path.Combine(folder, "zentetix"), progress, ct).ConfigureAwait(false);
                        // The report state of the entry is changed only when a ZenteTix figure
                        // provider is given.
                        entry.ReportState = figure.Figure is null ? "unavailable" : "completed"; entry.ReportDetail = figure.UnavailableReason ?? "";
                    }
                    entry.Session = session; entry.SourceStudyFingerprint = study.Fingerprint;
                    // Detail counts the map's continuous attenuation columns and the fitted
                    // signals.
                    entry.State = "completed"; entry.Detail = $"{map.Raw!.Attenuation!.Columns.Count(c => c.Route == "continuous")} columnas · {session.Peaks.Count} señal(es)";
                    completed.Add(session);
                }
                catch (OperationCanceledException) { entry.State = "cancelled"; throw; }
                catch (Exception error) when (error is InvalidOperationException or InvalidDataException or IOException or ArgumentException or FormatException)
                {
                    // Only these exception types are recorded on the entry; the loop then moves on
                    // to the next entry.
                    entry.State = "error"; entry.Detail = error.Message;
                }
            }
            // The report is built from the completed sessions only, with default map options, and
            // only when at least one exists.
            if (completed.Count > 0)
            {
                var reportFolder = Path.Combine(batchFolder, "report");
                await PrimeReports.ExportBatchAsync(completed, reportFolder, ct, new ReportMapOptions(), rampMeanReportFigureProvider, progress).ConfigureAwait(false);
                document.ReportFolder = reportFolder; document.ReportState = "completed"; document.ReportDetail = "";
            }
            // A single failed selected entry makes the batch "error", even though the report of
            // the others was written.
            document.State = document.Entries.Where(e => e.Selected).All(e => e.State == "completed") ? "completed" : "error";
        }
        catch (OperationCanceledException) { document.State = "cancelled"; throw; }
        finally
        {
            // CancellationToken.None lets the receipt be written even after the run's token was
            // cancelled.
            await PrimeBatchDocuments.SaveAsync(Path.Combine(batchFolder, "batch.prime.json"), document, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
