/*
 * Maps HTTP routes under /api/molecules that expose a small-molecule diffusion catalog, call a
 * Python geometry engine for 2D depictions, 3D conformers and structure-based diffusion
 * predictions, and read spectral evidence from a SQLite library. The catalog and the spectrum
 * library are loaded lazily on first use and shared by every handler. Each engine-backed POST
 * route validates its SMILES, takes a slot from its own semaphore, and runs the engine under a
 * linked cancellation budget so that a server-side timeout can be told apart from a client abort.
 * The GET prediction and evidence routes address molecules by their position in the catalog's
 * molecule list.
 */
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

/// <summary>Same native small-molecule catalog/prediction/evidence contract as the desktop app.</summary>
internal static class MoleculeEndpoints
{
    /// <summary>
    /// Mode is passed unchanged to the catalog's Predict, and a null ViscosityMpaS leaves the
    /// viscosity choice to Predict.
    /// </summary>
    internal sealed record StructureRequest(string Smiles, string Solvent, double TemperatureK, double? ViscosityMpaS, string Mode);
    internal sealed record DepictionRequest(string Smiles);

    internal static void MapMoleculeLibrary(this WebApplication app)
    {
        string directory = Path.Combine(AppContext.BaseDirectory, "MoleculeData");
        // Lazy uses its default thread-safe mode, so concurrent first requests load the catalog
        // once; an exception thrown by the factory is cached and rethrown on every later access.
        Lazy<SmallMoleculeDiffusionCatalog> model = new(() => SmallMoleculeDiffusionCatalog.LoadApplicationCatalog(Path.Combine(directory, "catalog.json")));
        Lazy<CompoundSpectrumLibrary> db = new(() => new CompoundSpectrumLibrary(Path.Combine(directory, "compound_spectra.public.sqlite3")));
        var group = app.MapGroup("/api/molecules");
        // The id is the item's index in Molecules, which is the same index that /predict/{id} and
        // /evidence/{id} read back.
        group.MapGet("/catalog", () => Results.Ok(new
        {
            sha256 = model.Value.CatalogSha256,
            molecules = model.Value.Molecules.Select((v, id) => new { id, v.Name, v.Smiles, v.Aliases }),
            solvents = model.Value.Solvents.Select(v => new { v.Id, v.ReferenceTemperatureK, v.ParameterKind })
        }));
        group.MapGet("/sources", () => Results.File(Path.Combine(directory, "reference-index.json"), "application/json"));
        group.MapGet("/notices", () => Results.File(Path.Combine(directory, "NOTICES.txt"), "text/plain; charset=utf-8"));
        // Allows at most two depictions at once; a third caller waits up to 3 seconds for a slot
        // and then gets 429.
        var drawingSlots = new SemaphoreSlim(2, 2);
        group.MapPost("/depict", async Task<IResult> (DepictionRequest request, CancellationToken ct) =>
        {
            string? smiles = request.Smiles?.Trim();
            // SMILES is rejected if it is empty after trimming, longer than 4096 characters, or
            // contains inner whitespace; this check runs before any slot is taken.
            if (string.IsNullOrEmpty(smiles) || smiles.Length > 4096 || smiles.Any(char.IsWhiteSpace))
                return Results.UnprocessableEntity(new { code = "invalid_smiles" });
            using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second budget also covers the time spent waiting for a slot.
            budget.CancelAfter(TimeSpan.FromSeconds(20));
            // Tracks whether a slot was acquired, so the finally block releases only a slot it
            // holds; an extra Release on a full semaphore throws SemaphoreFullException.
            bool entered = false;
            // The filter turns only budget expiry into 504; if the client's own token was
            // cancelled, the exception propagates unhandled.
            try
            {
                entered = await drawingSlots.WaitAsync(TimeSpan.FromSeconds(3), budget.Token);
                if (!entered) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                JsonElement result = await StructureDiffusionPython.PredictAsync(new { mode = "depict", smiles }, budget.Token);
                string? canonical = result.GetProperty("smiles").GetString();
                string? encoded = result.GetProperty("pngBase64").GetString();
                // Caps the base64 text at 1,400,000 characters, about 1,050,000 decoded bytes, and
                // requires a fixed leading prefix before the image is returned.
                if (string.IsNullOrWhiteSpace(canonical) || string.IsNullOrEmpty(encoded) || encoded.Length > 1_400_000
                    || !encoded.StartsWith("iVBORw0KGgo", StringComparison.Ordinal))
                    return Results.Problem("Invalid depiction from the geometry engine.", statusCode: StatusCodes.Status502BadGateway);
                return Results.Ok(new { smiles = canonical, pngBase64 = encoded });
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
            catch (StructurePredictionException x) { return Results.UnprocessableEntity(new { code = x.Code ?? "depiction_unavailable" }); }
            finally { if (entered) drawingSlots.Release(); }
        }).WithMetadata(new RequestSizeLimitAttribute(32 * 1024));
        // A separate pair of slots keeps slow conformer jobs from starving depictions.
        var conformerSlots = new SemaphoreSlim(2, 2);
        group.MapPost("/view3d", async Task<IResult> (DepictionRequest request, CancellationToken ct) =>
        {
            string? smiles = request.Smiles?.Trim();
            if (string.IsNullOrEmpty(smiles) || smiles.Length > 4096 || smiles.Any(char.IsWhiteSpace))
                return Results.UnprocessableEntity(new { code = "invalid_smiles" });
            using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Conformer generation gets 90 seconds, compared with 20 for depiction.
            budget.CancelAfter(TimeSpan.FromSeconds(90));
            bool entered = false;
            try
            {
                entered = await conformerSlots.WaitAsync(TimeSpan.FromSeconds(3), budget.Token);
                if (!entered) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                // The engine's JSON is returned as it arrives, with no field checks.
                return Results.Json(await StructureDiffusionPython.PredictAsync(new { mode = "view3d", smiles }, budget.Token));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Results.StatusCode(StatusCodes.Status504GatewayTimeout); }
            catch (StructurePredictionException x) { return Results.UnprocessableEntity(new { code = x.Code ?? "conformer_unavailable" }); }
            finally { if (entered) conformerSlots.Release(); }
        }).WithMetadata(new RequestSizeLimitAttribute(32768));
        var geometrySlot = new SemaphoreSlim(1, 1); // RDKit/ASE are CPU heavy; reject when saturated.
        group.MapPost("/predict-structure", async Task<IResult> (StructureRequest request, CancellationToken ct) =>
        {
            string smiles = request.Smiles?.Trim() ?? string.Empty;
            var solvent = model.Value.Solvents.SingleOrDefault(x => x.Id == request.Solvent);
            if (solvent is null || smiles.Length is 0 or > 4096 || smiles.Any(char.IsWhiteSpace)
                || !double.IsFinite(request.TemperatureK) || request.TemperatureK <= 0)
                return Results.UnprocessableEntity(new { code = "invalid_input" });
            // A zero timeout means a request arriving while another prediction runs is refused
            // with 429 at once instead of queuing; the slot is taken before the try, so the
            // finally block releases only a slot that was actually acquired.
            if (!await geometrySlot.WaitAsync(TimeSpan.Zero, ct)) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            try
            {
                using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 90-second budget starts only after the slot is held.
                budget.CancelAfter(TimeSpan.FromSeconds(90));
                var catalog = model.Value;
                // The raw SMILES is tried first; only if it has no unique catalog entry is the
                // engine called.
                var match = catalog.FindUniqueStructure(smiles);
                byte[] cartesianAngstrom = Array.Empty<byte>();
                string[] warnings = Array.Empty<string>();
                string? geometryProtocol = null;
                bool exactLibraryMatch = match is not null;
                if (match is null)
                {
                    JsonElement r = await StructureDiffusionPython.PredictAsync(new { mode = "predict", smiles }, budget.Token);
                    string canonical = r.GetProperty("smiles").GetString()!;
                    // If the input is written differently from a catalog entry but canonicalizes
                    // to it, this second lookup succeeds, exactLibraryMatch becomes true, and
                    // geometryProtocol stays null.
                    match = catalog.FindUniqueStructure(canonical);
                    exactLibraryMatch = match is not null;
                    if (match is null)
                    {
                        // A geometry protocol is reported only when the descriptors come from a
                        // fresh computation.
                        geometryProtocol = r.GetProperty("geometryProtocol").GetString();
                    }
                    if (r.TryGetProperty("warnings", out var warningElement))
                        warnings = JsonSerializer.Deserialize<string[]>(warningElement) ?? Array.Empty<string>();
                    // The ambiguity warning is appended after the engine's warnings.
                    if (catalog.HasAmbiguousStructure(canonical))
                        warnings = [.. warnings, "Ambiguous archived identity; using freshly computed descriptors, not a library assignment."];
                    // The compound is built from engine descriptors only when both lookups failed.
                    match ??= new DiffusionCompound { Name = canonical, Smiles = canonical, Source = r.GetProperty("source").GetString()!,
                        HullVolumeA3 = r.GetProperty("hullVolumeA3").GetDouble(), PerrinFactor = r.GetProperty("perrinFactor").GetDouble(), DonorCount = r.GetProperty("donorCount").GetInt32() };
                }
                var result = catalog.Predict(match, solvent, request.TemperatureK, request.ViscosityMpaS, request.Mode);
                return Results.Ok(new { result.DM2S, result.Mode, result.ViscosityMpaS, result.ViscositySource, result.ViscosityEvidence, result.HullVolumeA3, result.PerrinFactor, result.DonorCount, catalog.CatalogSha256,
                    canonicalSmiles = match.Smiles, match.Source, geometryProtocol, exactLibraryMatch, warnings });
            }
            catch (StructurePredictionException x) { return Results.UnprocessableEntity(new { code = x.Code ?? "geometry_unavailable" }); }
            catch (StructureDiffusionException x) { return Results.UnprocessableEntity(new { code = x.Code }); }
            finally { geometrySlot.Release(); }
        });
        // solvent and t are non-nullable parameters, so a request missing either is rejected
        // during binding; a null mode becomes "auto".
        group.MapGet("/predict/{id:int}", (int id, string solvent, double t, double? viscosity, string? mode) =>
        {
            // The uint cast also rejects negative ids, for example -1 becomes 4294967295, which is
            // never below Count.
            if ((uint)id >= (uint)model.Value.Molecules.Count) return Results.NotFound();
            // An unknown solvent gives 404 here, while the POST route answers 422; SingleOrDefault
            // throws if two solvents share an Id.
            var selected = model.Value.Solvents.SingleOrDefault(x => x.Id == solvent); if (selected is null) return Results.NotFound();
            try { var result = model.Value.Predict(model.Value.Molecules[id], selected, t, viscosity, mode ?? "auto");
                return Results.Ok(new { result.DM2S, result.ViscosityMpaS, result.Mode, result.ViscositySource, result.ViscosityEvidence, sha256 = model.Value.CatalogSha256 }); }
            catch (StructureDiffusionException x) { return Results.UnprocessableEntity(new { code = x.Code }); }
        });
        group.MapGet("/evidence/{id:int}", (int id) =>
        {
            if ((uint)id >= (uint)model.Value.Molecules.Count) return Results.NotFound();
            string smiles = model.Value.Molecules[id].Smiles;
            // All three evidence sets are keyed by the catalog entry's SMILES string.
            return Results.Ok(new { spectra = db.Value.List(smiles), diffusion = db.Value.DiffusionReferences(smiles), sources = db.Value.SourceLinks(smiles) });
        });
        group.MapGet("/evidence/{id:int}/{recordId:long}", (int id, long recordId) =>
        {
            if ((uint)id >= (uint)model.Value.Molecules.Count) return Results.NotFound();
            // The record must appear in this molecule's own list, so a recordId that belongs to
            // another molecule gives 404.
            var record = db.Value.List(model.Value.Molecules[id].Smiles).SingleOrDefault(x => x.Id == recordId); if (record is null) return Results.NotFound();
            // Records of kind "trace" return trace data, and every other kind returns its signals.
            return record.Kind == "trace" ? Results.Ok(db.Value.Trace(record)) : Results.Ok(new { signals = db.Value.Signals(record) });
        });
    }
}
