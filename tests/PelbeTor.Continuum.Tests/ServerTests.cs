/*
 * Runs the Continuum local server in process and drives its HTTP API end to end from xUnit tests.
 * ContinuumServer hosts Program and hands out clients that carry the local header. All tests in
 * the class share one instance through IClassFixture, so any state the server keeps persists for
 * every test in the class. The Json helper reads each reply, asserts its status with the body in
 * the failure message, and parses it, so each step builds its next request from the previous
 * reply. The tests cover analysis round trips, refusals, batch and map jobs, confirmation of map
 * replacement and the molecule catalogue.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PelbeTor.Continuum.Tests;

/// <summary>
/// The Continuum local server as Program.cs joins it, hosted in process. The host keeps the
/// program's own environment name and content root, so its fixed WebApplicationOptions stand.
/// </summary>
public sealed class ContinuumServer : WebApplicationFactory<Program>
{
    /// <summary>
    /// Sets a process-wide variable before any client builds the host. A non-empty existing value
    /// is left alone, and the fallback path is used only where that file exists. The change lasts
    /// for the whole test process, not just this host.
    /// </summary>
    public ContinuumServer()
    {
        // The geometry engine's interpreter comes from the code's own setting.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELBETOR_CHEM_PYTHON")) && File.Exists("/usr/bin/python3"))
            Environment.SetEnvironmentVariable("PELBETOR_CHEM_PYTHON", "/usr/bin/python3");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // This sets the same environment name the program fixes for itself, so the builder does
        // not conflict with its WebApplicationOptions.
        builder.UseEnvironment("ContinuumLocal");
        // The content root points at the test output directory, so anything the server reads
        // relative to its content root comes from there.
        builder.UseContentRoot(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Clients from here differ from a plain CreateClient client by the X-Continuum-Local header,
    /// which is what lets them past the 403 the anonymous client gets. Redirects are not followed,
    /// so a 3xx reply reaches the test instead of being chased. The caller disposes the client.
    /// </summary>
    internal HttpClient Local()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1"), AllowAutoRedirect = false });
        client.DefaultRequestHeaders.Add("X-Continuum-Local", "1");
        return client;
    }
}

public class ServerTests(ContinuumServer server) : IClassFixture<ContinuumServer>
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the body before checking the status, so a failure shows the numeric code and the
    /// server's text, for example "422: {...}". The expected status defaults to 200, and refusals
    /// pass 422 or another code explicitly.
    /// </summary>
    private static async Task<JsonNode> Json(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {body}");
        return JsonNode.Parse(body)!;
    }

    [Fact]
    public async Task AnalyzesTheExampleAndRoundTripsAndReportsItsProject()
    {
        using var client = server.Local();
        var capabilities = await Json(await client.GetAsync("/api/capabilities"));
        // Order matters: the algorithm ids must be exactly tikhonov, then nnls.
        Assert.Equal(["tikhonov", "nnls"], capabilities["algorithms"]!.AsArray().Select(a => (string)a!["id"]!));

        JsonNode example = await Json(await client.GetAsync("/api/example"));
        // The fetched example document is posted back unchanged as the analysis input.
        JsonNode revision = await Json(await client.PostAsJsonAsync("/api/analyze", example));
        var mono = revision["signals"]!.AsArray().Single(s => (string)s!["id"]! == "synthetic-mono")!;
        // Allows 3% either side: the mean D must lie between 5.335e-10 and 5.665e-10.
        Assert.InRange((double)mono["meanD"]!, 5.5e-10 * 0.97, 5.5e-10 * 1.03);
        Assert.True((bool)mono["converged"]!);

        // The revision is deep-cloned because a JsonNode can have only one parent, and the
        // original revision is still read below.
        var project = new JsonObject { ["schema"] = "pelbetor.continuum.project.v1", ["projectName"] = "server", ["revisions"] = new JsonArray(revision.DeepClone()), ["activeRevisionId"] = (string)revision["revisionId"]! };
        JsonNode validated = await Json(await client.PostAsJsonAsync("/api/project/validate", project));
        // Validation must leave the scientific hash of the revision unchanged.
        Assert.Equal((string)revision["scientificHash"]!, (string)validated["revisions"]![0]!["scientificHash"]!);

        // The report comes back as HTML rather than JSON, so the raw response is checked instead
        // of going through Json.
        var report = await client.PostAsJsonAsync("/api/report", new { project = validated, language = "es" });
        Assert.Equal(HttpStatusCode.OK, report.StatusCode);
        Assert.Equal("text/html", report.Content.Headers.ContentType!.MediaType);
        Assert.Contains((string)revision["revisionId"]!, await report.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HarmlessMistakesGetTheirOwnAnswers()
    {
        using var client = server.Local();
        JsonNode example = await Json(await client.GetAsync("/api/example"));

        // This client lacks the local header, so the same analysis request is refused with 403.
        using var anonymous = server.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsJsonAsync("/api/analyze", example)).StatusCode);

        // Mutates the fetched example in place; the anonymous request has already been sent, so
        // only the next request sees encodingReviewed set to false.
        example["data"]!["encodingReviewed"] = false;
        JsonNode blocked = await Json(await client.PostAsJsonAsync("/api/analyze", example), HttpStatusCode.UnprocessableEntity);
        Assert.Contains(blocked["diagnostics"]!.AsArray(), d => (string)d!["code"]! == "data.encoding-review");

        // A ZIP that is not a Bruker data set gets the import's own refusal, not an empty 200.
        using var notZip = new ByteArrayContent("not a zip"u8.ToArray());
        notZip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        JsonNode refused = await Json(await client.PostAsync("/api/bruker/import?newProject=true", notZip), HttpStatusCode.UnprocessableEntity);
        Assert.False(string.IsNullOrWhiteSpace((string?)refused["error"]));
    }

    [Fact]
    public async Task BrukerBatchAndMapJobsRunThroughTheServer()
    {
        using var client = server.Local();
        using var zip = new ByteArrayContent(BrukerFixture.Zip());
        zip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        JsonNode state = await Json(await client.PostAsync("/api/bruker/import?newProject=true", zip));
        Assert.True((bool)state["imported"]!);
        string member = (string)state["project"]!["members"]![0]!["id"]!;
        string importHash = (string)state["importSummary"]!["hash"]!;
        // The member id from the import drives every later batch and map call for this member.
        JsonNode spectrum = await Json(await client.GetAsync($"/api/bruker/preview?memberId={member}&scale=auto"));
        Assert.Equal(1024, (int)spectrum["pointCount"]!);
        // Only a 200 reply is checked here; the import hash ties the request to the imported data.
        await Json(await client.PostAsJsonAsync("/api/batch/region-snr", new { importHash, memberId = member, language = "en", ppm = 3.5, half = 0.05, snr = 8.0 }));

        // Two windows become two signals on the member; the id "slow" is used later to pick that
        // signal's result.
        state = await Json(await client.PostAsJsonAsync("/api/batch/windows", new { memberId = member, windows = new[] { new { id = "ttms", centerPpm = 0.2, halfWidthPpm = 0.05 }, new { id = "slow", centerPpm = 3.5, halfWidthPpm = 0.05 } }, reviewed = true }));
        Assert.Equal(2, state["project"]!["members"]![0]!["signals"]!.AsArray().Count);

        // Records a manual factor of 1.0 first; the TTMS confirmation below must then switch the
        // mode to local.
        state = await Json(await client.PostAsJsonAsync("/api/batch/reference/decision", new { memberIds = new[] { member }, mode = "manual", factor = 1.0, reason = "fixed factor for the test fixture", actor = "tester", confirmed = true }));
        Assert.Equal("manual", (string)state["project"]!["members"]![0]!["referenceDecision"]!["mode"]!);

        // The fixture's reference line at 0.2 ppm decays with D = 1e-9 m²/s.
        JsonNode proposal = await Json(await client.PostAsJsonAsync("/api/batch/ttms/propose", new { memberId = member, centerPpm = 0.2, halfWidthPpm = 0.05 }));
        // The proposal status is the assertion message, so a rejected proposal shows why.
        Assert.True((bool)proposal["proposal"]!["accepted"]!, (string?)proposal["proposal"]!["status"]);
        // Allows 1% around 1e-9.
        Assert.InRange((double)proposal["proposal"]!["selectedFit"]!["measuredD"]!, 0.99e-9, 1.01e-9);
        // The confirmed reference factor is kept to check the corrected D of the slow signal after
        // calculation.
        JsonNode confirmed = await Json(await client.PostAsJsonAsync("/api/batch/ttms/confirm", new { memberId = member, identityConfirmed = true, identityEvidence = "TTMS line identified in the fixture spectrum", actor = "tester", radiusAngstrom = 3.65, viscosityPaS = 0.000584794653074285 }));
        double factor = (double)confirmed["accepted"]!["referenceFactor"]!;
        Assert.Equal("local", (string)confirmed["project"]!["members"]![0]!["referenceDecision"]!["mode"]!);
        // A ramp cannot take its own local factor as a transfer.
        await Json(await client.PostAsJsonAsync("/api/batch/ttms/transfer", new { targetMemberIds = new[] { member }, sourceReferenceId = (string)confirmed["accepted"]!["id"]!, reason = "same solvent and probe", actor = "tester", acknowledged = true }), HttpStatusCode.UnprocessableEntity);

        // The plan is an anonymous type, so the map step can copy it with a with expression that
        // changes only gridSize.
        var plan = new { schema = "pelbetor.continuum.analysis.v1", mode = "assisted", method = "tikhonov", minimumD = 1e-11, maximumD = 5e-9, gridSize = 48, lambda = 1e-4, regularizationOrder = 2, maximumInnerIterations = 2000, kktTolerance = 1e-8, noiseModel = "unknown", responseBasis = "unknown" };
        JsonNode calculated = await Json(await client.PostAsJsonAsync("/api/batch/calculate", new { plan, memberIds = new[] { member } }));
        var result = calculated["run"]!["results"]![0]!;
        Assert.Equal("completed", (string)result["status"]!);
        var slow = result["signals"]!.AsArray().Single(s => (string)s!["id"]! == "slow")!;
        // Allows 5%: the measured mean D must lie between 3.8e-10 and 4.2e-10.
        Assert.InRange((double)slow["measuredMeanD"]!, 4.0e-10 * 0.95, 4.0e-10 * 1.05);
        // The local factor and 293/T are applied once to the measured D.
        Assert.Equal((double)slow["measuredMeanD"]! * factor * (293 / 298.0), (double)slow["correctedMeanD"]!, 1e-15);

        // The project returned by calculate is kept for the later open and report calls.
        JsonNode batchProject = calculated["project"]!;
        await Json(await client.PostAsJsonAsync("/api/batch/select", new { revisionId = (string)calculated["run"]!["id"]! }));
        // The preview call returns a ticket whose previewUri is then fetched separately.
        JsonNode ticket = await Json(await client.PostAsJsonAsync("/api/batch/report/preview", new { project = batchProject, language = "es" }));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync((string)ticket["previewUri"]!)).StatusCode);
        // Opening the saved batch project must keep its document hash unchanged.
        state = await Json(await client.PostAsJsonAsync("/api/batch/open", batchProject));
        Assert.Equal((string)batchProject["documentHash"]!, (string)state["project"]!["documentHash"]!);
        var batchReport = await client.PostAsJsonAsync("/api/batch/report", new { project = batchProject, language = "en" });
        Assert.Equal(HttpStatusCode.OK, batchReport.StatusCode);
        // The HTML batch report must embed an SVG figure.
        Assert.Contains("<svg", await batchReport.Content.ReadAsStringAsync());

        // Reopening dropped the raw spectra; the map job needs the same Bruker copy attached again.
        using var again = new ByteArrayContent(BrukerFixture.Zip());
        again.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // newProject=false attaches the data to the open project instead of starting a new one.
        await Json(await client.PostAsync("/api/bruker/import?newProject=false", again));

        // replaceExisting=true lets the create call replace a map project already in the workspace
        // without a refusal.
        await Json(await client.PostAsJsonAsync("/api/maps/create", new { replaceExisting = true }));
        var mapPlan = new { analysis = plan with { gridSize = 32 }, minimumPpm = -0.5, maximumPpm = 8.5, columns = 16 };
        JsonNode support = await Json(await client.PostAsJsonAsync("/api/maps/support", new { plan = mapPlan, memberIds = new[] { member } }));
        // Support must report exactly one range for this plan and member.
        Assert.Single(support["ranges"]!.AsArray());
        JsonNode map = await Json(await client.PostAsJsonAsync("/api/maps/calculate", new { plan = mapPlan, memberIds = new[] { member } }));
        string revisionId = (string)map["revisionId"]!;
        // Progress and cancel are checked only for a 200 reply; the later steps still use the
        // revision id from calculate.
        await Json(await client.GetAsync("/api/maps/progress"));
        await Json(await client.PostAsJsonAsync("/api/maps/cancel", new { }));
        JsonNode mapState = await Json(await client.GetAsync("/api/maps/state"));
        // Reopens the map exactly as the state endpoint returned it.
        await Json(await client.PostAsJsonAsync("/api/maps/open", mapState["map"]));
        await Json(await client.PostAsJsonAsync("/api/maps/select", new { revisionId }));
        await Json(await client.PostAsJsonAsync("/api/maps/region-snr", new { revisionId, targetId = member, language = "es", ppm = 3.5, half = 0.05, snr = 8.0 }));
        var options = new { axis = "dosy", thresholdPercent = 0.2, spectrumScale = "auto", projectionExport = "global", targetId = member };
        JsonNode view = await Json(await client.PostAsJsonAsync("/api/maps/view", new { revisionId, targetId = member, language = "en", options }));
        // TrimStart lets the SVG text begin with whitespace.
        Assert.StartsWith("<svg", ((string)view["svg"]!).TrimStart());
        var preview = await client.GetAsync((string)view["previewUrl"]!);
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        // Both the map view and the map report reuse the same options object.
        var mapReport = await client.PostAsJsonAsync("/api/maps/report", new { revisionId, language = "es", options });
        Assert.Equal(HttpStatusCode.OK, mapReport.StatusCode);
        Assert.Contains(revisionId, await mapReport.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OpeningAMapProjectOverAnotherNeedsTheSameConfirmationAsCreate()
    {
        using var client = server.Local();
        using var zip = new ByteArrayContent(BrukerFixture.Zip());
        zip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        await Json(await client.PostAsync("/api/bruker/import?newProject=true", zip));
        // Two creates in a row give two map projects: the first survives only as this JSON copy,
        // and the second becomes the workspace's current map.
        JsonNode saved = (await Json(await client.PostAsJsonAsync("/api/maps/create", new { replaceExisting = true })))["map"]!;
        JsonNode current = (await Json(await client.PostAsJsonAsync("/api/maps/create", new { replaceExisting = true })))["map"]!;

        // The RAM-only project in the workspace stays until the caller confirms its replacement.
        await Json(await client.PostAsJsonAsync("/api/maps/open", saved), HttpStatusCode.UnprocessableEntity);
        // After the refusal, the state must still show the second map.
        Assert.Equal((string)current["projectId"]!, (string)(await Json(await client.GetAsync("/api/maps/state")))["map"]!["projectId"]!);
        // The same request succeeds once the replaceExisting query confirms the replacement.
        JsonNode opened = await Json(await client.PostAsJsonAsync("/api/maps/open?replaceExisting=true", saved));
        Assert.Equal((string)saved["projectId"]!, (string)opened["map"]!["projectId"]!);
    }

    [Fact]
    public async Task MoleculeCatalogueAndGeometryEngineAnswerFromTheShippedData()
    {
        using var client = server.Local();
        JsonNode catalog = await Json(await client.GetAsync("/api/molecules/catalog"));
        var molecules = catalog["molecules"]!.AsArray();
        // Finds TMS by its exact SMILES; Single throws if that entry is missing or appears more
        // than once.
        int tms = molecules.Single(m => (string)m!["smiles"]! == "C[Si](C)(C)C")!["id"]!.GetValue<int>();
        JsonNode predicted = await Json(await client.GetAsync($"/api/molecules/predict/{tms}?solvent=CDCl3&t=298.15"));
        Assert.InRange((double)predicted["dM2S"]!, 1e-10, 1e-8);
        JsonNode evidence = await Json(await client.GetAsync($"/api/molecules/evidence/{tms}"));
        // The first evidence spectrum's id is read as a long and used to fetch that one record.
        long record = (long)evidence["spectra"]![0]!["id"]!;
        await Json(await client.GetAsync($"/api/molecules/evidence/{tms}/{record}"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/molecules/notices")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/molecules/sources")).StatusCode);

        JsonNode depiction = await Json(await client.PostAsJsonAsync("/api/molecules/depict", new { smiles = "OCC" }));
        // The depiction returns its own form of the SMILES, so the input OCC must come back as
        // CCO.
        Assert.Equal("CCO", (string)depiction["smiles"]!);
        // The base64 PNG text must begin with a fixed prefix.
        Assert.StartsWith("iVBORw0KGgo", (string)depiction["pngBase64"]!);

        JsonNode conformer = await Json(await client.PostAsJsonAsync("/api/molecules/view3d", new { smiles = "c1ccccc1" }));
        var atoms = conformer["atoms"]!.AsArray();
        // Benzene must come back with 12 atoms, six carbons and six hydrogens, each with a finite
        // x coordinate.
        Assert.Equal(12, atoms.Count);
        Assert.All(atoms, a => Assert.True(double.IsFinite((double)a!["x"]!)));

        // These local helpers send the same solvent, temperature and mode for each structure, so
        // only the SMILES differs between predictions.
        double D(JsonNode reply) => (double)reply["dM2S"]!;
        async Task<JsonNode> Predict(string smiles) => await Json(await client.PostAsJsonAsync("/api/molecules/predict-structure", new { smiles, solvent = "CDCl3", temperatureK = 298.15, viscosityMpaS = (double?)null, mode = "auto" }));
        JsonNode ethanol = await Predict("CCO"), benzene = await Predict("c1ccccc1"), octane = await Predict("CCCCCCCC");
        // Ethanol is predicted without an exact library match.
        Assert.False((bool)ethanol["exactLibraryMatch"]!);
        // The predicted D values must fall strictly from ethanol to benzene to octane; the message
        // prints all three.
        Assert.True(D(ethanol) > D(benzene) && D(benzene) > D(octane), $"{D(ethanol)} {D(benzene)} {D(octane)}");

        // The ring bond 1 in C1CC is never closed, so depiction is refused with 422 and the code
        // invalid_smiles.
        JsonNode invalid = await Json(await client.PostAsJsonAsync("/api/molecules/depict", new { smiles = "C1CC" }), HttpStatusCode.UnprocessableEntity);
        Assert.Equal("invalid_smiles", (string)invalid["code"]!);
    }
}
