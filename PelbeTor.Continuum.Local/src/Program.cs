/*
 * Runs a development web server on the loopback address at port 5274. It serves static files and
 * JSON endpoints for analysis, project validation, report rendering, the molecule library, batches
 * and maps. One middleware turns away POST requests that lack the header X-Continuum-Local set to
 * exactly "1", and it adds security and caching headers to every response. A single-slot semaphore
 * guards /api/analyze and is also handed to the batch and map mappings, and the map endpoints
 * receive the workspace provider that the batch mapping returns.
 */
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Bruker;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Maps;
using PelbeTor.Continuum.Scientific;
using PelbeTor.Continuum.Application;

// Args is empty and the roots are pinned to the executable's directory, so command-line arguments
// and the working directory do not change hosting.
var builder = WebApplication.CreateBuilder(
    new WebApplicationOptions {
        Args = [],
        EnvironmentName = "ContinuumLocal",
        ContentRootPath = AppContext.BaseDirectory,
        WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
    });
builder.WebHost.ConfigureKestrel(options => {
    // An empty configuration leaves no Kestrel endpoints from settings, so only the explicit
    // loopback listener applies.
    options.Configure(new ConfigurationBuilder().Build(), reloadOnChange: false);
    options.Listen(System.Net.IPAddress.Loopback, 5274);
    // 128 × 1024 × 1024 = 134,217,728 bytes.
    options.Limits.MaxRequestBodySize = 128L * 1024 * 1024;
    options.AddServerHeader = false;
});
builder.Services.ConfigureHttpJsonOptions(options => {
    options.SerializerOptions.PropertyNameCaseInsensitive = false;
    options.SerializerOptions.AllowDuplicateProperties = false;
    options.SerializerOptions.RespectNullableAnnotations = true;
    options.SerializerOptions.RespectRequiredConstructorParameters = true;
    options.SerializerOptions.UnmappedMemberHandling =
        System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
    options.SerializerOptions.MaxDepth = 32;
});

var app = builder.Build();
using var capacity = new SemaphoreSlim(1, 1);
app.Use(async (context, next) => {
    if (context.Request.Method == HttpMethods.Post) {
        // Comparison is ordinal. A header sent twice joins to "1,1" and fails the check.
        if (!context.Request.Headers.Any(static (h) =>
                h.Key.Equals("X-Continuum-Local", StringComparison.Ordinal) &&
                h.Value.ToString().Equals("1", StringComparison.Ordinal))) {
            context.Response.StatusCode = 403;
            return;
        }
    }

    context.Response.Headers.ContentSecurityPolicy =
        "default-src 'self'; connect-src 'self'; img-src 'self' data:; " +
        "object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'";
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers["Cross-Origin-Resource-Policy"] = "same-origin";
    context.Response.Headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";
    // Paths under /api/ get no-store. All other paths, including a null path, get no-cache.
    context.Response.Headers.CacheControl = context.Request.Path.Value?.StartsWith("/api/", StringComparison.Ordinal) == true
        ? "no-store"
        : "no-cache";
    await next();
});
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapMoleculeLibrary();
app.MapGet("/api/capabilities", () =>
    new {
        implemented = "Phase 0–1 · explicit b / synthetic data · development only",
        schemaVersion = "continuum-reference-0.1.0",
        algorithms = ScientificEngine.Algorithms
    });
app.MapGet("/api/example", DevelopmentExamples.CreateRequest);
app.MapPost("/api/analyze", async (AnalysisRequest request, HttpContext context) => {
    var diagnostics = ScientificEngine.Validate(request);
    // Invalid input returns 422 before the semaphore is taken, so a rejected request never holds
    // the slot.
    if (diagnostics.Any(static (d) => d.Severity == "error")) {
        return Results.Json(new {
            message = "Input blocked by the scientific firewall.", diagnostics
        }, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
    // A zero timeout means no waiting: when the slot is busy the request gets 429 at once.
    if (!await capacity.WaitAsync(0, context.RequestAborted)) {
        return Results.Json(new { message = "One development calculation is already running." },
            statusCode: StatusCodes.Status429TooManyRequests);
    }
    // Cancels when the client disconnects or after 30 seconds, whichever comes first.
    using var budget = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
    budget.CancelAfter(TimeSpan.FromSeconds(30));
    try {
        var revision = await Task.Run(
            () => ScientificEngine.Analyze(request, budget.Token), budget.Token);
        // Discards a result that finished after the budget ran out.
        budget.Token.ThrowIfCancellationRequested();
        return Results.Ok(revision);
    } catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested) {
        return Results.Json(new {
            message = "Development time budget reached; no revision was saved."
        }, statusCode: StatusCodes.Status408RequestTimeout);
    } finally {
        // Reached only after the slot was acquired, so it frees the slot on success, timeout or
        // error.
        capacity.Release();
    }
});
// Serializing and then parsing returns the project as the codec reads it back. Codec errors are
// not caught here.
app.MapPost("/api/project/validate", (ProjectDocument project) =>
    Results.Ok(ProjectCodec.Parse(ProjectCodec.Serialize(project))));
app.MapPost("/api/report", (ReportRequest request) =>
    Results.Text(FrozenReport.Render(request.Project, request.Language),
        "text/html; charset=utf-8"));

var batchWorkspaceProvider = ContinuumBatchEndpoints.MapContinuumBatch(app, capacity);
ContinuumMapEndpoints.MapContinuumMaps(app, capacity, batchWorkspaceProvider);

app.Logger.LogInformation(
    "Continuum DEVELOPMENT ONLY. No production authentication. Open {LocalUrl}",
    "http://127.0.0.1:5274");
app.Run();

/// <summary>
/// Request body for /api/report, with the project to render and the report language.
/// </summary>
internal sealed record ReportRequest(ProjectDocument Project, string Language);
