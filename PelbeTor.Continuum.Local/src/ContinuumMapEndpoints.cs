/*
 * Registers the local HTTP API for the map workspace: state and progress polling, creating or
 * opening a RAM-only map project, selecting revisions, proposing D support, calculating,
 * cancelling, framing previews and exporting reports. Most POST routes run through Guarded, which
 * takes a slot on the shared capacity semaphore without waiting and answers 429 when none is free.
 * Calculate and support store their linked cancellation source in activeJob under jobGate, so the
 * cancel route can reach it. View renders an SVG, wraps it as HTML and stores it in
 * MapPreviewCache; the preview GET route later serves it by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Bruker;
using PelbeTor.Continuum.Maps;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class ContinuumMapEndpoints
{
    internal sealed record RegionRequest(string RevisionId, string TargetId, string Language, double Ppm, double Half, double Snr);
    internal sealed record MapCreateRequest(bool ReplaceExisting = false);
    internal sealed record MapSelectRequest(string RevisionId);
    internal sealed record MapCalculateRequest(MapPlan Plan, string[] MemberIds);
    internal sealed record MapSupportRequest(MapPlan Plan, string[] MemberIds);
    internal sealed record MapViewRequest(string RevisionId, string TargetId, string Language, MapViewOptions Options);
    internal sealed record MapReportRequest(string RevisionId, string Language, MapViewOptions Options);

    /// <summary>
    /// Keeps short-lived preview pages in memory, keyed by random ids; every access holds gate, and
    /// expired entries are purged on each Store and TryGet rather than by a timer.
    /// </summary>
    internal sealed class MapPreviewCache(TimeProvider clock)
    {
        internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Up to four previews, each at most 2 * 1024 * 1024 = 2,097,152 bytes when measured as
        /// UTF-8.
        /// </summary>
        internal const int MaximumEntries = 4, MaximumHtmlBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Sent with each served preview: no scripts or external loads, only inline styles and
        /// data: images, and only the local origin on port 5274 may frame the page.
        /// </summary>
        internal const string ChildContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; frame-ancestors http://127.0.0.1:5274";
        private readonly object gate = new();
        private readonly Dictionary<string, Preview> entries = new(StringComparer.Ordinal);
        /// <summary>
        /// Insertion counter; a lower Sequence means an older entry, which is what eviction picks.
        /// </summary>
        private long sequence;

        internal sealed record Preview(string Html, string RevisionId, string Language, DateTimeOffset ExpiresUtc, long Sequence);

        internal string Store(string html, string revisionId, string language)
        {
            // Validated before locking; language must be exactly "es" or "en", because it is later
            // echoed into the Content-Language header.
            if (html is null || System.Text.Encoding.UTF8.GetByteCount(html) > MaximumHtmlBytes || string.IsNullOrWhiteSpace(revisionId) || revisionId.Length > 240 || language is not ("es" or "en")) throw new InvalidDataException("Invalid or oversized frozen map preview.");
            lock (gate)
            {
                var now = clock.GetUtcNow();
                Purge(now);
                while (entries.Count >= MaximumEntries) entries.Remove(entries.MinBy(e => e.Value.Sequence).Key);
                var id = Guid.NewGuid().ToString("N");
                entries.Add(id, new(html, revisionId, language, now + TimeToLive, ++sequence));
                return id;
            }
        }
        internal bool TryGet(string id, out Preview? preview)
        {
            preview = null;
            // Anything not in the 32-hex-digit "N" form is rejected before the lock is taken.
            if (!Guid.TryParseExact(id, "N", out _)) return false;
            lock (gate) { Purge(clock.GetUtcNow()); return entries.TryGetValue(id, out preview); }
        }
        /// <summary>
        /// ToArray snapshots the expired keys so that removing them does not change the dictionary
        /// while it is being enumerated.
        /// </summary>
        private void Purge(DateTimeOffset now) { foreach (var id in entries.Where(e => e.Value.ExpiresUtc <= now).Select(e => e.Key).ToArray()) entries.Remove(id); }
    }

    /// <summary>
    /// batch is invoked on every request, so each route sees the batch workspace current at that
    /// moment, which may be null.
    /// </summary>
    public static void MapContinuumMaps(this WebApplication app, SemaphoreSlim capacity,
        Func<BatchWorkspaceService?> batch)
    {
        var workspace = new MapWorkspaceService();
        // Shared by all the closures below; written by the calculate progress callback and reset
        // on create, open and calculate.
        MapProgress? progress = null;
        var jobGate = new object();
        // Cancellation source of the running support or calculate job, or null; read and written
        // only under jobGate.
        CancellationTokenSource? activeJob = null;
        var previews = new MapPreviewCache(TimeProvider.System);
        // Busy is true when the semaphore has no free slot; Batch is null until a batch project is
        // open.
        object State() { var b = batch(); var p = b?.Project; return new { Map = workspace.HasProject ? workspace.Project : null, Batch = p is null ? null : new { p.ProjectId, p.ProjectName, p.ImportHash, p.DocumentHash, p.Members, RawImport = b!.HasRawImport }, Progress = progress, Busy = capacity.CurrentCount == 0 }; }

        void RequireReplacementConfirmed(bool confirmed) { if (workspace.HasProject && !confirmed) throw new InvalidDataException("Save the map project first and explicitly confirm replacement of this RAM-only workspace."); }

        async Task<IResult> Guarded(Func<Task<IResult>> operation, HttpContext context)
        {
            // A zero timeout makes this a non-blocking try, so a concurrent request is refused at
            // once instead of queuing.
            if (!await capacity.WaitAsync(0, context.RequestAborted)) return Results.Json(new { error = "A calculation/import is already running." }, statusCode: StatusCodes.Status429TooManyRequests);
            // Only these three exception types become 422 with their message; others propagate.
            // The slot is released only on this path, since a failed acquire returns before try.
            try { return await operation(); } catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException) { return Results.Json(new { error = exception.Message }, statusCode: StatusCodes.Status422UnprocessableEntity); } finally { capacity.Release(); }
        }
        // SingleOrDefault also throws InvalidOperationException when two revisions share an id,
        // which Guarded turns into 422.
        MapRunRevision Revision(string revisionId) => workspace.Project.Revisions.SingleOrDefault(r => r.Id == revisionId) ?? throw new InvalidDataException("Unknown map revision; no saved result was changed.");

        app.MapGet("/api/maps/state", () => Results.Ok(State()));

        app.MapPost("/api/maps/region-snr", (RegionRequest request, HttpContext context) => Guarded(() => Task.FromResult<IResult>(Results.Ok(SignedRegionDiagnostic.Inspect(batch() ?? throw new InvalidDataException("Adjunte la copia Bruker / Attach the Bruker copy."), Revision(request.RevisionId), request.TargetId, request.Language, request.Ppm, request.Half, request.Snr))), context));
        app.MapGet("/api/maps/progress", () => Results.Ok(new { Progress = progress, Busy = capacity.CurrentCount == 0 }));
        app.MapPost("/api/maps/create", (MapCreateRequest request, HttpContext context) => Guarded(() =>
        {
            RequireReplacementConfirmed(request.ReplaceExisting);
            var source = batch() ?? throw new InvalidDataException("Open a Continuum batch copy first.");
            workspace.CreateFromBatch(source.Project);
            progress = null;
            return Task.FromResult<IResult>(Results.Ok(State()));
        }, context));
        app.MapPost("/api/maps/open", (MapProjectDocument project, HttpContext context, bool replaceExisting = false) => Guarded(() =>
        {
            // Opening replaces the RAM-only project just as create does (?replaceExisting=true);
            // reopening the document the workspace already holds loses nothing.
            RequireReplacementConfirmed(replaceExisting || (workspace.HasProject && workspace.Project.DocumentHash == project.DocumentHash));
            // The document is serialized again and fed through OpenJson, so it is loaded the same
            // way as a saved JSON file.
            workspace.OpenJson(MapProjectCodec.Serialize(project));
            progress = null;
            return Task.FromResult<IResult>(Results.Ok(State()));
        }, context));
        app.MapPost("/api/maps/select", (MapSelectRequest request, HttpContext context) => Guarded(() =>
        {
            workspace.SelectRevision(request.RevisionId);
            return Task.FromResult<IResult>(Results.Ok(State()));
        }, context));
        app.MapPost("/api/maps/support", (MapSupportRequest request, HttpContext context) => Guarded(async () =>
        {
            var source = batch() ?? throw new InvalidDataException("Open and reattach the same Bruker copy before proposing measured D support.");
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            // The job stops after 30 seconds or when the client disconnects, whichever comes
            // first.
            budget.CancelAfter(TimeSpan.FromSeconds(30));
            // Published so that /api/maps/cancel can cancel it; the finally clears it before the
            // budget is disposed.
            lock (jobGate) activeJob = budget;
            try { return Results.Ok(await Task.Run(() => MapDSupportAdvisor.Propose(source, request.Plan, request.MemberIds, budget.Token), budget.Token)); }
            finally { lock (jobGate) activeJob = null; }
        }, context));
        app.MapPost("/api/maps/calculate", (MapCalculateRequest request, HttpContext context) => Guarded(async () =>
        {
            var source = batch() ?? throw new InvalidDataException("Open and reattach the same Bruker copy before a new map calculation.");
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            budget.CancelAfter(TimeSpan.FromMinutes(5));
            lock (jobGate) activeJob = budget;
            try
            {
                progress = null;
                // Each reported MapProgress replaces the shared progress value, which
                // /api/maps/progress returns while this request is still running.
                var live = new Progress<MapProgress>(p => progress = p);
                var id = (await workspace.CalculateAsync(source, request.Plan, request.MemberIds, live, budget.Token)).Id;
                return Results.Ok(new { RevisionId = id, Project = workspace.Project, Progress = progress });
            }
            finally { lock (jobGate) activeJob = null; }
        }, context));
        // Not guarded, so it can run while a job holds the capacity slot; when no job is active it
        // does nothing but still reports success.
        app.MapPost("/api/maps/cancel", () => { lock (jobGate) activeJob?.Cancel(); return Results.Ok(new
        {
            Cancelled = true,
            Scope = "Own current map job only; saved revisions are retained."
        }); });
        app.MapPost("/api/maps/view", (MapViewRequest request, HttpContext context) => Guarded(() =>
        {
            var revision = Revision(request.RevisionId);
            // A copy of the options whose TargetId is taken from the request.
            var options = request.Options with { TargetId = request.TargetId };
            var svg = MapFrozenReport.RenderSvg(revision, request.TargetId, request.Language, options);
            // The language is placed into the page before Store validates it; a value other than
            // "es" or "en" makes Store throw, and Guarded answers 422.
            var html = "<!doctype html><html lang=\"" + request.Language + "\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Continuum frozen map</title><style>html,body{margin:0;background:white}svg{display:block;width:100%;height:auto}body{font-family:Segoe UI,Arial,sans-serif}</style>" + svg + "</html>";
            var id = previews.Store(html, request.RevisionId, request.Language);
            // The response carries both the inline SVG and a preview URL, which remains valid for
            // five minutes or until four newer previews push it out.
            return Task.FromResult<IResult>(Results.Ok(new { PreviewUrl = "/api/maps/preview/" + id, request.RevisionId, request.TargetId, request.Language, Options = options, Svg = svg }));
        }, context));
        app.MapGet("/api/maps/preview/{id}", (string id, HttpContext context) =>
        {
            // The headers are set before the lookup, so the 404 response carries them too.
            context.Response.Headers.ContentSecurityPolicy = MapPreviewCache.ChildContentSecurityPolicy;
            context.Response.Headers.CacheControl = "no-store";
            if (!previews.TryGet(id, out var preview)) return Results.NotFound(new { error = "Map preview expired. Request the frozen view again." });
            // preview is non-null here, because TryGet returned true.
            context.Response.Headers.ContentLanguage = preview!.Language;
            return Results.Text(preview.Html, "text/html; charset=utf-8");
        });
        app.MapPost("/api/maps/report", (MapReportRequest request, HttpContext context) => Guarded(async () =>
        {
            var project = workspace.Project;
            // A report is produced only for the active revision, so a client holding a stale
            // selection is refused.
            if (project.ActiveRevisionId != request.RevisionId) throw new InvalidDataException("Select the intended visible revision before exporting its report.");
            var html = await Task.Run(() => MapFrozenReport.Render(project, request.Language, request.Options, context.RequestAborted), context.RequestAborted);
            // 24 * 1024 * 1024 = 25,165,824 UTF-8 bytes; larger output is answered with 413
            // instead of being sent.
            if (System.Text.Encoding.UTF8.GetByteCount(html) > 24 * 1024 * 1024) return Results.Json(new { error = "Frozen HTML exceeds the 24 MiB export budget; export a selected map instead." }, statusCode: StatusCodes.Status413PayloadTooLarge);
            return Results.Text(html, "text/html; charset=utf-8");
        }, context));
    }
}
