/*
 * Registers the local HTTP endpoints for a Bruker batch workflow: ZIP import, spectrum preview,
 * signal windows, reference decisions, batch calculation, project reopening and frozen report
 * rendering. Every endpoint shares one LocalBatchSession captured by the MapContinuumBatch
 * closure, so the state set by an import or open is what later requests see. Mutating and
 * computing endpoints run through IsolatedCalculation, which takes a slot from the shared capacity
 * semaphore without waiting, answers 429 when none is free and turns the three mapped exception
 * types into 422 JSON errors. Rendered report previews go into a small expiring in-memory cache
 * and are fetched back by ticket id under a restrictive Content-Security-Policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Bruker;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Maps;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

internal static class ContinuumBatchEndpoints {
    /// <summary>
    /// Carries the hash of the import the client believes is attached, plus the ramp id; Ppm, Half
    /// and Snr pass unchanged to SignedRegionDiagnostic, and Language is used only by its
    /// presentation step.
    /// </summary>
    internal sealed record BatchRegion(string ImportHash, string MemberId, string Language, double Ppm, double Half, double Snr);
    internal sealed record ReportPreviewTicket(string Id, string RevisionId, string Language);
    /// <summary>
    /// Sequence is the insertion counter used to evict the oldest preview; ExpiresUtc is fixed at
    /// store time, and reads never extend it.
    /// </summary>
    internal sealed record ReportPreview(string Html, string RevisionId, string Language, DateTimeOffset ExpiresUtc, long Sequence);
    /// <summary>
    /// Holds at most MaximumReports rendered HTML strings keyed by random ids. All access is
    /// serialized on gate, and expired entries are purged on each Store and TryGet. The injected
    /// TimeProvider is the only time source for expiry.
    /// </summary>
    internal sealed class ReportPreviewCache(TimeProvider clock) {
        // Preview responses are no-store and expire quickly. The preview
        // document is locked down by its CSP: no script and no foreign resources.
        internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(5);
        /// <summary>
        /// MaximumHtmlBytes is measured in UTF-8 bytes rather than characters, so mostly non-ASCII
        /// text fits fewer characters in the budget.
        /// </summary>
        internal const int MaximumReports = 4, MaximumHtmlBytes = 2 * 1024 * 1024;
        // Generated reports contain inline styles and inline SVG only. Keep
        // executable script, foreign resources, form submission, and object/
        // frame embedding impossible. The sole allowed ancestor is the exact
        // Continuum UI origin, so the constraint is origin-specific and not 'self'.
        internal const string ChildContentSecurityPolicy =
            "default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; frame-ancestors http://127.0.0.1:5274";
        private readonly object gate = new();
        private readonly Dictionary<string, ReportPreview> entries = new(StringComparer.Ordinal);
        private long sequence;
        internal ReportPreviewTicket Store(string html, string revisionId, string language) {
            // Null HTML and HTML over 2 MiB once UTF-8 encoded are both rejected with the same
            // message before the lock is taken.
            if (html is null || System.Text.Encoding.UTF8.GetByteCount(html) > MaximumHtmlBytes)
                throw new InvalidDataException("Preview HTML exceeds its 2 MiB budget.");
            // Only es and en are accepted, and the revision id must be non-blank and at most 240
            // characters; this InvalidDataException becomes a 422 when the call comes through
            // IsolatedCalculation.
            if (string.IsNullOrWhiteSpace(revisionId) || revisionId.Length > 240 || (language is not ("es" or "en")))
                throw new InvalidDataException("Preview must identify its validated revision and language.");
            lock (gate) {
                var now = clock.GetUtcNow();
                // Purging first keeps expired entries from counting against the limit. The loop
                // then evicts the entry with the smallest Sequence until a slot is free, so with
                // four live previews a fifth Store drops the earliest stored one.
                Purge(now);
                while (entries.Count >= MaximumReports) entries.Remove(entries.MinBy(e => e.Value.Sequence).Key);
                // The N format yields 32 hex digits without hyphens, the same shape TryGet checks
                // before looking up.
                var id = Guid.NewGuid().ToString("N");
                // Pre-increment makes the first preview's sequence 1 and keeps every later one
                // strictly larger, which the MinBy eviction relies on.
                entries.Add(id, new(html, revisionId, language, now + TimeToLive, ++sequence));
                return new(id, revisionId, language); }
        }
        internal bool TryGet(string id, out ReportPreview report) {
            // Ids that are not an N-format GUID are rejected without taking the lock. The
            // dictionary lookup itself is ordinal, so an id must match the issued text exactly.
            report = default!; if (!Guid.TryParseExact(id, "N", out _)) return false;
            lock (gate) { Purge(clock.GetUtcNow()); return entries.TryGetValue(id, out report!); }
        }
        /// <summary>
        /// An entry counts as expired at the instant now reaches ExpiresUtc; its key is collected
        /// into an array before any removal.
        /// </summary>
        private void Purge(DateTimeOffset now) { foreach (var key in entries.Where(e => e.Value.ExpiresUtc <= now).Select(e => e.Key).ToArray()) entries.Remove(key); }
    }
    /// <summary>
    /// Mutable state shared by every endpoint closure. HasProject separates a real opened or
    /// imported project from the empty default workspace, and Import holds the raw spectra of the
    /// attached copy.
    /// </summary>
    private sealed class LocalBatchSession {
        public BatchWorkspaceService Workspace = new();
        public bool HasProject;
        public BrukerImportDocument? Import;
        public BatchProgress? Progress;
    }
    internal sealed record WindowsRequest(string MemberId, SignalWindow[] Windows, bool Reviewed);
    internal sealed record TtmsRequest(string MemberId, double CenterPpm, double HalfWidthPpm, int[]? SelectedExperiments = null);
    internal sealed record ConfirmTtmsRequest(string MemberId, bool IdentityConfirmed, string IdentityEvidence, string Actor, double RadiusAngstrom, double ViscosityPaS);
    internal sealed record TransferRequest(string[] TargetMemberIds, string SourceReferenceId, string Reason, string Actor, bool Acknowledged);
    internal sealed record ReferenceChoiceRequest(string[] MemberIds, string Mode, double Factor, string Reason, string Actor, bool Confirmed);
    internal sealed record CalculateBatchRequest(AnalysisPlan Plan, string[] MemberIds);
    internal sealed record SelectBatchRequest(string RevisionId);
    internal sealed record BatchReportRequest(BatchProjectDocument Project, string Language);
    /// <summary>
    /// Each call builds its own session and preview cache. The returned function gives the
    /// workspace only after an import or open has set HasProject, and null before that.
    /// </summary>
    public static Func<BatchWorkspaceService?> MapContinuumBatch(this WebApplication app, SemaphoreSlim capacity) {
        LocalBatchSession session = new();
        ReportPreviewCache reportPreviews = new(TimeProvider.System);
        app.MapGet("/api/batch/state", () => ((IResult)BatchState()));
        // Typed as Delegate so the endpoint writes the returned IResult; as a bare (HttpContext) => Task
        // lambda it would bind as a RequestDelegate and the result would be thrown away.
        app.MapPost("/api/bruker/import", (Delegate)((HttpContext context) => IsolatedCalculation(() => BrukerImport(context), context)));
        // Analysis is refused unless the client's ImportHash equals the attached import's
        // SourceHash, so a region is never measured on a copy other than the one the client names.
        // A missing import and an unknown member give the same reattach message.
        app.MapPost("/api/batch/region-snr", (BatchRegion request, HttpContext context) => IsolatedCalculation(() => {
            if (session.Import?.SourceHash != request.ImportHash)
                throw new InvalidDataException("Vuelva a adjuntar la misma copia / Reattach the same Bruker copy.");
            // SingleOrDefault throws InvalidOperationException if two ramps share the id, which
            // IsolatedCalculation reports as 422.
            var ramp = session.Import?.Ramps.SingleOrDefault(r => r.Id == request.MemberId);
            if (ramp is null) throw new InvalidDataException("Vuelva a adjuntar la misma copia / Reattach the same Bruker copy.");
            return Task.FromResult<IResult>(Results.Ok(SignedRegionDiagnostic.Present(SignedRegionDiagnostic.Analyze(
                ramp, request.Ppm, request.Half, request.Snr), request.Language, request.Ppm, request.Half)));
        }, context));
        // Provenance inspection is intentionally per-ramp and never allocates
        // the complete B×N calculation matrix. The returned arrays are bounded
        // by the visual envelope and may be redrawn for every ramp by the UI.
        app.MapGet("/api/bruker/preview", (string memberId, string? scale, double? low, double? high) => {
            // Runs outside IsolatedCalculation, so it takes no capacity slot; it only reads the
            // attached import.
            var ramp = session.Import?.Ramps.SingleOrDefault(r => r.Id == memberId);
            if (ramp is null || ramp.Rows.Length == 0)
                return Results.Json(new { error = "Raw spectra are not attached; reimport the same source to inspect a spectrum." }, statusCode: 422);
            // Shows the row with the smallest BValue; OrderBy is stable, so on ties the first such
            // row in Rows order wins.
            var row = ramp.Rows.OrderBy(r => r.BValue).First();
            // At most 2048 indices are sent, chosen by VisualPositions so each group's extremes
            // survive.
            int[] visual = VisualPositions(row.Intensity, 2048);
            // Compute the configured display limits on the original points, not on the
            // deterministic Y-preserving envelope.
            SignedRegionDiagnostic.YView view;
            try { view = SignedRegionDiagnostic.PreviewScale(row.Ppm, row.Intensity, new MapViewOptions { SpectrumScale = scale ?? "auto", SpectrumLow = low, SpectrumHigh = high }); }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { return Results.Json(new { error = "Invalid spectrum Y limits." }, statusCode: 422); }
            return Results.Ok(new {
                memberId = ramp.Id, experimentNumber = row.ExperimentNumber, label = row.RowLabel,
                bValue = row.BValue, temperatureK = row.TemperatureK,
                yView = view,
                ppm = visual.Select(i => row.Ppm[i]), intensity = visual.Select(i => row.Intensity[i]),
                // Expose the true cardinality for axes/provenance; the envelope
                // preserves every group's local min/max.
                pointCount = row.Intensity.Length, originalPoints = true,
                note = "Extrema-preserving preview only. Scientific window extraction uses every original point."
            });
        });
        // Any InvalidDataException, InvalidOperationException or ArgumentException from the
        // workspace comes back as a 422 carrying its message; otherwise the full state is
        // returned.
        app.MapPost("/api/batch/windows", (WindowsRequest request, HttpContext context) => IsolatedCalculation(() => {
            session.Workspace.SetSignalWindows(request.MemberId, request.Windows, request.Reviewed);
            return Task.FromResult<IResult>(BatchState());
        }, context));
        // Responds with the proposal and the whole current project in one body.
        app.MapPost("/api/batch/ttms/propose", (TtmsRequest request, HttpContext context) => IsolatedCalculation(() => Task.FromResult<IResult>(
            Results.Ok(new { proposal = session.Workspace.ProposeTtms(
                request.MemberId, request.CenterPpm, request.HalfWidthPpm, request.SelectedExperiments), project = session.Workspace.Project })), context));
        app.MapPost("/api/batch/ttms/confirm", (ConfirmTtmsRequest request, HttpContext context) => IsolatedCalculation(() => Task.FromResult<IResult>(
            Results.Ok(new { accepted = session.Workspace.ConfirmLocalTtms(
                request.MemberId, request.IdentityConfirmed, request.IdentityEvidence, request.Actor,
                request.RadiusAngstrom, request.ViscosityPaS), project = session.Workspace.Project })), context));
        app.MapPost("/api/batch/ttms/transfer", (TransferRequest request, HttpContext context) => IsolatedCalculation(() => {
            session.Workspace.SetTransferredReference(request.TargetMemberIds, request.SourceReferenceId, request.Reason, request.Actor, request.Acknowledged);
            return Task.FromResult<IResult>(BatchState()); }, context));
        app.MapPost("/api/batch/reference/decision", (ReferenceChoiceRequest request, HttpContext context) => IsolatedCalculation(() => {
            // Empty arrays deliberately fail: a bulk state change must identify the
            // whole attached selection and may not fall back to screen focus.
            if (request.MemberIds is not { Length: > 0 } || request.MemberIds.Distinct().Count() != request.MemberIds.Length)
                throw new InvalidDataException("Choose distinct target members explicitly.");
            // Known ids are taken from the current project. All three checks run before the loop,
            // so a request that fails any of them changes no member.
            HashSet<string> known = session.Workspace.Project.Members.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            if (request.MemberIds.Any(id => !known.Contains(id)))
                throw new InvalidDataException("Unknown selected member.");
            if (request.Mode is not ("manual" or "none")) throw new InvalidDataException("Choose manual or none explicitly.");
            // Factor is used only in manual mode; none mode records the reason, actor and
            // confirmation without a factor.
            foreach (var id in request.MemberIds) if (request.Mode == "manual")
                session.Workspace.SetManualReference(id, request.Factor, request.Reason, request.Actor, request.Confirmed);
            else session.Workspace.SetWithoutReference(id, request.Reason, request.Actor, request.Confirmed);
            return Task.FromResult<IResult>(BatchState()); }, context));
        // The async operation holds its capacity slot for the whole calculation, so other gated
        // requests get 429 until it finishes.
        app.MapPost("/api/batch/calculate", (CalculateBatchRequest request, HttpContext context) => IsolatedCalculation(async () => {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            // The linked source cancels on client disconnect or after three minutes, whichever
            // comes first. The resulting cancellation is not one of the mapped exception types, so
            // it is not turned into a 422.
            budget.CancelAfter(TimeSpan.FromMinutes(3));
            // Each progress report overwrites session.Progress, which the ungated state endpoint
            // can read while the run still holds its slot.
            var progress = new Progress<BatchProgress>(p => session.Progress = p);
            return Results.Ok(new { run = await session.Workspace.CalculateAsync(request.Plan, request.MemberIds, progress, budget.Token), project = session.Workspace.Project });
        }, context));
        app.MapPost("/api/batch/select", (SelectBatchRequest request, HttpContext context) => IsolatedCalculation(() => {
            session.Workspace.SelectRevision(request.RevisionId); return Task.FromResult<IResult>(BatchState()); }, context));
        app.MapPost("/api/batch/open", (BatchProjectDocument project, HttpContext context) => IsolatedCalculation(() => {
            // Opening an immutable package replaces the attached workspace deliberately and
            // discards any uncalculated Bruker selection. It never calculates or saves.
            BatchWorkspaceService reopened = new(); reopened.LoadProjectJson(BatchProjectCodec.Serialize(project));
            // Import and Progress are cleared because they belonged to the replaced workspace.
            session.Workspace = reopened; session.HasProject = true; session.Import = null; session.Progress = null;
            return Task.FromResult<IResult>(BatchState()); }, context));
        // These are pure render endpoints: no standalone server-side package directory
        // is created. The browser persists the returned strings as named files.
        app.MapPost("/api/batch/report", (BatchReportRequest request) =>
            Results.Text(BatchFrozenReport.Render(request.Project, request.Language), "text/html; charset=utf-8"));
        // Unlike the download endpoint, preview rendering holds a capacity slot, and its output is
        // size-checked before caching.
        app.MapPost("/api/batch/report/preview", (BatchReportRequest request, HttpContext context) => IsolatedCalculation(() => {
            var html = BatchFrozenReport.Render(request.Project, request.Language);
            // Oversized output gets a distinct 413 here instead of the 422 that Store's own check
            // would produce.
            if (System.Text.Encoding.UTF8.GetByteCount(html) > ReportPreviewCache.MaximumHtmlBytes)
                return Task.FromResult<IResult>(Results.Json(new { error = "Frozen report preview exceeds 2 MiB. Download the report instead." }, statusCode: StatusCodes.Status413PayloadTooLarge));
            // The ticket records ActiveRevisionId and the language. Store rejects a blank or
            // over-long revision id, or any language besides es and en, and that rejection
            // surfaces as 422.
            var ticket = reportPreviews.Store(html, request.Project.ActiveRevisionId, request.Language);
            return Task.FromResult<IResult>(Results.Ok(new {
                previewUri = "/api/batch/report/preview/" + ticket.Id, revisionId = ticket.RevisionId, language = ticket.Language }));
        }, context));
        app.MapGet("/api/batch/report/preview/{id}", (string id, HttpContext context) => {
            // The policy and cache headers are set before the lookup, so the 404 response carries
            // them too.
            context.Response.Headers.ContentSecurityPolicy = ReportPreviewCache.ChildContentSecurityPolicy;
            context.Response.Headers.CacheControl = "no-store";
            if (!reportPreviews.TryGet(id, out ReportPreview report)) return Results.Json(
                new { error = "Unknown or expired report preview. Generate a fresh preview." }, statusCode: StatusCodes.Status404NotFound);
            // Content-Language echoes the language that was validated when the preview was stored.
            context.Response.Headers.ContentLanguage = report.Language;
            return Results.Text(report.Html, "text/html; charset=utf-8"); });
        return () => session.HasProject ? session.Workspace : null;

        // WaitAsync with a zero timeout never queues: it either takes a slot immediately or
        // returns false, and only a slot actually taken is released in finally. Exceptions outside
        // the three mapped types propagate to the host unchanged.
        async Task<IResult> IsolatedCalculation(Func<Task<IResult>> operation, HttpContext context) {
            if (!await capacity.WaitAsync(0, context.RequestAborted)) return Results.Json(new { error = "A calculation/import is already running." }, statusCode: StatusCodes.Status429TooManyRequests);
            try { return await operation(); } catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException) { return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity); } finally { capacity.Release(); }
        }
        // busy reflects the semaphore at the moment of the call, including any slot held by the
        // request that is building this response.
        IResult BatchState() => Results.Ok(new { project = session.HasProject ? session.Workspace.Project : null,
            importSummary = session.Import is null ? null : ImportSummary(session.Import), progress = session.Progress,
            busy = capacity.CurrentCount == 0, imported = session.Import is not null });
        // Validates the query first, then buffers the ZIP in memory and inspects it on a worker
        // thread under a two-minute budget. Finally it attaches to or replaces the workspace and
        // commits all session fields together.
        async Task<IResult> BrukerImport(HttpContext context) {
            // The Content-Type must equal application/zip exactly, so a value carrying parameters
            // is refused with 415.
            if(context.Request.ContentType != "application/zip") return Results.Json(new { error = "Upload a ZIP package, not an arbitrary server path." }, statusCode: StatusCodes.Status415UnsupportedMediaType);
            var newProject = context.Request.Query["newProject"].ToString();
            // An absent or empty newProject is allowed and behaves as false.
            if(newProject.Length>0 && newProject is not ("true" or "false")) return Results.Json(new { error = "newProject must be an explicit true or false." }, statusCode: StatusCodes.Status422UnprocessableEntity);
            // Null for either option means the request did not choose it, and that null is passed
            // into BrukerImportOptions.
            int? pdataProcess = null; int? ppr = null;
            var process = context.Request.Query["processNumber"].ToString();
            if(process.Length>0) {
                if(!int.TryParse(process, out var value) || value is < 1 or > 999999) return Results.Json(new { error = "Invalid explicit pdata process number." }, statusCode: StatusCodes.Status422UnprocessableEntity);
                pdataProcess=value;
            }
            var observations = context.Request.Query["observationsPerRamp"].ToString();
            if(observations.Length>0) {
                if(!int.TryParse(observations, out var observationValue) || observationValue is < 4 or > 512) return Results.Json(new { error = "Explicit observations-per-ramp must be 4–512." }, statusCode: StatusCodes.Status422UnprocessableEntity);
                ppr=observationValue;
            }
            await using MemoryStream package = new(); var buffer=new byte[81920];
            // Reads 80 KiB chunks and checks the running total before writing, so the buffer never
            // grows past 128 MiB. A body of exactly 128 MiB is accepted, and one more byte is
            // refused.
            while(await context.Request.Body.ReadAsync(buffer, context.RequestAborted) is int bytesRead && bytesRead>0) {
                if(package.Length+bytesRead>128L * 1024 * 1024) return Results.Json(new { error = "ZIP exceeds 128 MiB." }, statusCode: StatusCodes.Status413PayloadTooLarge);
                await package.WriteAsync(buffer.AsMemory(0, bytesRead), context.RequestAborted);
            }
            package.Position = 0;
            using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            // InspectZip reads the rewound buffer on the thread pool. The same token bounds the
            // parse and also cancels the Task.Run if it fires before the work starts.
            budget.CancelAfter(TimeSpan.FromMinutes(2)); BrukerImportDocument document = await Task.Run(() => BrukerImportService.InspectZip(package, new BrukerImportOptions{ProcessNumber=pdataProcess, ObservationsPerRamp=ppr}, budget.Token), budget.Token);
            // The request field is authoritative: true always creates a new project,
            // false is idempotent for the same hash, and omission means false.
            budget.Token.ThrowIfCancellationRequested(); var workspace = session.Workspace;
            // Reuse needs newProject not set to true and an existing project whose ImportHash
            // equals the new SourceHash; that workspace then gets the raw import attached.
            // Otherwise a fresh workspace is built from the document.
            if(newProject != "true" && session.HasProject && workspace.Project.ImportHash == document.SourceHash)
                workspace.AttachImport(document);
            else { workspace=new BatchWorkspaceService(); workspace.CreateFromImport(document, "Continuum · Bruker batch"); }
            // The token is checked again just before the session fields are assigned, so a
            // cancelled or timed-out import leaves the previous session intact.
            budget.Token.ThrowIfCancellationRequested(); session.Import = document; session.Workspace = workspace; session.HasProject = true; session.Progress = null;
            return BatchState();
        }
    }
    /// <summary>
    /// Returns metadata for the document and each ramp but no spectral rows. points is the
    /// intensity length of a ramp's first row, or 0 when it has none.
    /// </summary>
    private static object ImportSummary(BrukerImportDocument document) => new { schema=document.Schema, documentId=document.ImportId, source=document.SourceLabel, hash=document.SourceHash,
        readerVersion=document.ReaderVersion, sources=document.Sources.Length, calibrationSha256=document.CalibrationSha256,
        diagnostics=document.Diagnostics, ramps=document.Ramps.Select(r=>new { r.Id,r.DatasetId,r.SampleName,r.ProcessNumber,r.DataKind,r.Title,r.ExperimentNumbers,r.BValues,r.TemperaturesK,r.GradientPercent,
            r.PulseProgram,r.Solvent,r.Probe,r.GradientShape,r.BigDeltaSeconds,r.PulseDurationSeconds,r.RecoverySeconds,r.EncodingProtocol,r.CalibrationId,r.State,r.CanAnalyze,r.Diagnostics,
            points=r.Rows.FirstOrDefault()?.Intensity.Length ?? 0 }) };
    /// <summary>
    /// Picks preview indices that keep the shape of a long series: the first and last points plus
    /// the minimum and maximum of each of (maximum − 2) / 2 nearly equal groups.
    /// </summary>
    private static int[] VisualPositions(double[] values, int maximum) {
        // Arrays no longer than maximum are returned whole, index for index.
        if (values.Length <= maximum) return [.. Enumerable.Range(0, values.Length)];
        // SortedSet drops duplicate indices, such as lo equal to hi on flat data, and keeps them
        // ascending so ppm and intensity stay in original order.
        var selected = new SortedSet<int> { 0, values.Length - 1 };
        int groups = (maximum - 2) / 2;
        for (int g = 0; g < groups; g++) {
            // Bounds use long arithmetic so that g times Length cannot overflow int. With 10000
            // values and 1023 groups, group 0 covers indices 0–8 and group 1 covers 9–18, and
            // every group is non-empty because Length exceeds the group count.
            int from = (int)((long)g * values.Length / groups), to = (int)((long)(g + 1) * values.Length / groups);
            // lo and hi start at the group's first index, and the strict comparisons keep the
            // earliest index among equal values.
            int lo = from, hi = from; for (int i = from + 1; i < to; i++) { if (values[i] < values[lo]) lo = i; if (values[i] > values[hi]) hi = i; }
            selected.Add(lo); selected.Add(hi);
        }
        // At most 2 + 2 × groups indices result, which is 2048 when maximum is 2048.
        return [.. selected];
    }
}
