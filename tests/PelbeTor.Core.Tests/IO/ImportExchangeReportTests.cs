/*
 * Exercises several import, exchange and report paths, each test class owning a temp folder or
 * file per instance. LegacyAccessImporter reads a JSON table export, and ScientificExchangeArchive
 * handles round trips and manifest tampering. DocxReportService and ScientificReportDocument work
 * on Word XML. Retained processed Bruker originals are re-extracted and replayed, and CsvImporter
 * round-trips decay series. Exchange captures rely on NativeEngineEnvironment having fixed the
 * numerical environment at module load.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using PelbeTor.Core;
using PelbeTor.Core.IO;

namespace PelbeTor.Core.Tests.IO;

public sealed class ImportExchangeReportTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "core-io-" + Guid.NewGuid().ToString("N"));

    public ImportExchangeReportTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Wraps the rows in an anonymous object so that the serializer writes Name and Rows properties
    /// for each table.
    /// </summary>
    static object Table(string name, params object[] rows) => new { Name = name, Rows = rows };

    /// <summary>
    /// Writes one project (id 7) with one trace "CH3", three data rows, diffusion parameters
    /// pointing at standard 3 and a 1H nucleus row. The flag sets ScientificDataIncluded, and false
    /// must be refused.
    /// </summary>
    string LegacyExport(bool scientificData)
    {
        var path = Path.Combine(folder, "legacy.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Format = "PelbeTor.LegacyAccessExport",
            SchemaVersion = 1,
            ScientificDataIncluded = scientificData,
            Tables = new[]
            {
                Table("Proyectos", new { Id_proyecto = 7, Nombredelexperimento = "Resina A" }),
                Table("Puntos", new { Id_puntos = 1, id_proyecto = 7, Nombrerecta = "CH3", m = "-1.5", n = "0", r = "0.999" }),
                Table("Datos",
                    new { Id_datos = 1, id_puntos = 1, G2 = "0.01", I = "100", IIo = "1", X = "-1.2" },
                    new { Id_datos = 2, id_puntos = 1, G2 = "0.25", I = "60", IIo = "0.6", X = "-1.2" },
                    new { Id_datos = 3, id_puntos = 1, G2 = "0,64", I = "25", IIo = "0.25", X = "-1.2" }),
                Table("Difusion_parametros", new { id_proyecto = 7, Temperatura = "298.15", Viscosidad_dinamica = "0.00089", Secuencia = "PGSE", Forma_gradiente = "rectangular", id_patron = 3 }),
                Table("Difusion_rectas", new { id_proyecto = 7, Nucleo = "1H", Delta_m = "2", Delta_May = "100", Delta_BPP = "0" }),
                Table("Nucleos", new { Nombre = "1H", Gamma = "267522187.44" }),
                Table("Patrones", new { Id_patron = 3, Nombre = "HDO", D = "1.9e-9", m = "-2.5", Temperatura = "298.15", Delta_m = "0.002", Delta_May = "0.1", Secuencia = "PGSE", Forma_gradiente = "rect" })
            }
        }));
        return path;
    }

    [Fact]
    public void Legacy_access_export_rebuilds_the_stored_traces_and_parameters()
    {
        var project = Assert.Single(LegacyAccessImporter.ImportStoredProjects(LegacyExport(true)));

        Assert.Equal(7, project.LegacyId);
        var trace = Assert.Single(project.Traces);
        // G² is a squared fraction of full gradient: 0.25 → 50 %, "0,64" (decimal comma) → 80 %.
        Assert.Equal([10d, 50d, 80d], trace.Points.Select(p => Math.Round(p.GradientPercent, 9)));
        // All three rows give I / IIo = 100, the expected normalization intensity.
        Assert.Equal(100, trace.NormalizationIntensity);
        // X is −1.2 in every row, and the trace ppm is expected as 1.2.
        Assert.Equal(1.2, trace.Ppm);
        Assert.True(project.SettingsComplete, project.Diagnostic);
        // Viscosidad_dinamica 0.00089 Pa·s must come back as 0.89 mPa·s.
        Assert.Equal(0.89, project.Settings.ViscosityMilliPascalSeconds, 9);
        Assert.Equal(267522187.44, project.Settings.Gamma);
        // id_patron 3 points at the HDO row in Patrones, so the reference is in use.
        Assert.True(project.Settings.UseReference);
        Assert.Equal(2, project.Settings.ReferenceDeltaMilliseconds, 9);
        Assert.Equal(64, Assert.Single(project.Provenance).Sha256.Length);
    }

    [Fact]
    public void Schema_only_legacy_export_is_refused()
    {
        var error = Assert.Throws<InvalidDataException>(() => LegacyAccessImporter.ImportStoredProjects(LegacyExport(false)));
        Assert.Equal("La exportación solo contiene esquema; vuelva a exportar con -ExportScientificData.", error.Message);
    }

    static WorkbenchSignal Signal(double d)
    {
        // Twelve b values from 0 to 2.75e9 s/m² in steps of 2.5e8. With d = 1e-9 the last
        // attenuation is exp(−2.75) ≈ 0.064.
        double[] b = Enumerable.Range(0, 12).Select(i => i * 2.5e8).ToArray();
        return new WorkbenchSignal(b, b.Select(v => Math.Exp(-v * d)).ToArray(), TemperatureK: 298.15, Provenance: "synthetic single exponential");
    }

    [Fact]
    public async Task Exchange_package_exports_imports_and_replays_as_a_linked_revision()
    {
        var recipe = new ScientificExchangeRecipe([ScientificReliability.Defaults("train")]);
        var package = ScientificExchange.Capture(Signal(1e-9), recipe, sourceSynthetic: true);
        var path = Path.Combine(folder, "signal.diffexchange");

        var archiveHash = await ScientificExchangeArchive.ExportAsync(package, path);
        // The hash returned by ExportAsync is handed to ImportAsync together with the path.
        var imported = await ScientificExchangeArchive.ImportAsync(path, default, archiveHash);
        // Replay derives a new package whose parent is the imported package and whose retained
        // reviews include the replay's own review.
        var replay = await ScientificExchangeReplay.RunAsync(imported);

        Assert.Equal(package.Manifest.Fingerprint, imported.Manifest.Fingerprint);
        Assert.Equal(package.Manifest.InputHash, imported.ReadSignal().Fingerprint);
        Assert.Equal(imported.Manifest.Id, replay.DerivedPackage.Manifest.Parent!.Id);
        Assert.Equal("attenuation-replay", replay.DerivedPackage.Manifest.Parent.Relationship);
        Assert.Equal(imported.Manifest.InputHash, replay.Evidence.InputHash);
        Assert.Contains(replay.DerivedPackage.Manifest.RetainedReviews, r => r.Id == replay.Review.Id);
        var method = Assert.Single(replay.Evidence.Review.Methods);
        Assert.Equal("train", method.Method);
    }

    [Fact]
    public async Task Exchange_archive_with_an_edited_manifest_is_refused()
    {
        var package = ScientificExchange.Capture(Signal(1e-9), new ScientificExchangeRecipe([ScientificReliability.Defaults("train")]));
        var path = Path.Combine(folder, "edited.diffexchange");
        await ScientificExchangeArchive.ExportAsync(package, path);
        // Replaces manifest.json with one flag flipped and leaves its stored integrity digest
        // untouched, so import has to notice the mismatch.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("manifest.json")!;
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            // The old entry is deleted before a new one is created under the same name, so the
            // archive keeps a single manifest.json.
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            writer.Write(text.Replace("\"synthetic\": false", "\"synthetic\": true"));
        }

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ScientificExchangeArchive.ImportAsync(path));
        Assert.Equal("Retained manifest bytes do not match their integrity digest.", error.Message);
    }

    [Fact]
    public void Report_is_written_as_a_docx_package_with_its_document_part()
    {
        var project = new AnalysisProject { Name = "Proyecto de prueba", SampleName = "Muestra A" };
        var run = new RunRecord { RunId = Guid.NewGuid(), SampleName = "Muestra A", ProjectName = project.Name, Status = "Completado", StartedUtc = DateTimeOffset.UtcNow };
        IReadOnlyDictionary<string, string> row = new Dictionary<string, string> { ["PeakLabel"] = "CH3", ["MeanDiffusion_1e9m2s"] = "0.812" };
        var bundle = new ResultBundle { Summary = new CsvTable(["PeakLabel", "MeanDiffusion_1e9m2s"], [row]) };
        var path = Path.Combine(folder, "Informe.docx");

        new DocxReportService("es").Generate(project, run, bundle, path);

        using var zip = ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.NotNull(zip.GetEntry("word/styles.xml"));
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        using var stream = zip.GetEntry("word/document.xml")!.Open();
        var body = XDocument.Load(stream).Root!.Element(w + "body")!;
        // Text is joined per paragraph from its w:t runs, so a value split across several runs
        // still matches.
        var text = string.Join("\n", body.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
        Assert.Contains("Proyecto de prueba · Muestra A", text);
        Assert.Contains("0.812", text);
        Assert.Contains("Tabla 1. Resultados", text);
        Assert.Single(body.Elements(w + "tbl"));
    }

    [Fact]
    public void Report_image_inside_a_table_cell_gets_no_figure_caption_or_page_scaling()
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        // The extent element is kept in a variable so its cx can be checked after Apply; 100000
        // EMU must be left unscaled.
        var extent = new XElement(wp + "extent", new XAttribute("cx", 100000), new XAttribute("cy", 100000));
        var document = new XDocument(new XElement(w + "document", new XElement(w + "body",
            new XElement(w + "tbl", new XElement(w + "tr", new XElement(w + "tc",
                new XElement(w + "p", new XElement(w + "r", new XElement(w + "drawing", new XElement(wp + "inline", extent))))))))));

        ScientificReportDocument.Apply(document, "en");

        var cell = document.Descendants(w + "tc").Single();
        // A single paragraph in the cell means Apply added no caption paragraph there.
        Assert.Single(cell.Elements(w + "p"));
        Assert.Equal("100000", (string?)extent.Attribute("cx"));
    }

    [Fact]
    public void Report_language_must_be_spanish_or_english() =>
        Assert.Throws<ArgumentException>(() => new DocxReportService("fr"));
}

public sealed class ProcessedOriginalReplayTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "core-io-originals-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Six b values from 0 to 2e9 s/m² in steps of 4e8, one for each of experiments 10 to 15.
    /// </summary>
    readonly double[] b = Enumerable.Range(0, 6).Select(i => i * 4e8).ToArray();
    readonly double[] intensity = new double[6];

    public ProcessedOriginalReplayTests()
    {
        for (int e = 0; e < 6; e++)
        {
            var pdata = Path.Combine(root, (10 + e).ToString(), "pdata", "1");
            Directory.CreateDirectory(pdata);
            File.WriteAllText(Path.Combine(root, (10 + e).ToString(), "acqus"), "##TITLE= acqus\n##$PULPROG= <ledbpgp2s1d>\n##$NUC1= <1H>\n##$SOLVENT= <CDCl3>\n##$TE= 298.2\n##END=\n");
            File.WriteAllText(Path.Combine(pdata, "procs"), "##TITLE= procs\n##$SI= 64\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##END=\n");
            var bytes = new byte[64 * 4];
            // Each spectrum is a Gaussian at column 32 scaled by exp(−b·1e-9). The cast to int
            // truncates, so the expected intensity below is averaged from these stored integers
            // and not from the formula.
            var values = Enumerable.Range(0, 64).Select(c => (int)(1e6 * Math.Exp(-Math.Pow(c - 32, 2) / 4) * Math.Exp(-b[e] * 1e-9))).ToArray();
            for (int c = 0; c < 64; c++) System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(c * 4), values[c]);
            File.WriteAllBytes(Path.Combine(pdata, "1r"), bytes);
            // The processed reader spans OFFSET..OFFSET-SW with SI-1 steps: ppm(c) = 10 - c * 10 / 63,
            // so the region 4.8..5.2 ppm holds columns 31 and 32.
            intensity[e] = Enumerable.Range(0, 64).Where(c => 10 - c * 10.0 / 63 is >= 4.8 and <= 5.2).Average(c => (double)values[c]);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Captures the attenuation as a package, then attaches the Bruker originals of experiments
    /// 10–15, process number 1, together with their metadata.
    /// </summary>
    ScientificExchangePackage Bound()
    {
        var package = ScientificExchange.Capture(new WorkbenchSignal(b, intensity), new ScientificExchangeRecipe([ScientificReliability.Defaults("train")]));
        var capture = ScientificExchange.CaptureBrukerOriginals(root, [10, 11, 12, 13, 14, 15], 1, default);
        return ScientificExchange.WithOriginals(package, capture.OriginalFiles, capture.Metadata, "bruker");
    }

    [Fact]
    public async Task Retained_processed_originals_are_sealed_and_replayed()
    {
        var bound = Bound();
        var recipe = ScientificExchange.ProcessedExtractionTemplate(bound) with
        {
            MinimumPpm = 4.8, MaximumPpm = 5.2, AcquisitionOrderReviewed = true,
            OrderEvidence = "experiments 10-15 in acquisition order", ExtractionEvidence = "signed mean 4.8-5.2 ppm",
            EncodingEvidence = "made-up b list", ScaleEvidence = "input response"
        };
        Assert.Equal(6, recipe.Sources.Length);
        Assert.Equal("1H", bound.Manifest.Metadata.Nucleus.Value);

        // Binding re-extracts the chosen region from the originals and must reproduce the
        // preserved attenuation before the package is sealed; the refusal test relies on this.
        var sealedPackage = ScientificExchange.BindProcessedOriginals(bound, recipe, default);
        var replay = await ScientificExchangeReplay.RunFromOriginalsAsync(sealedPackage);

        Assert.Equal("processed-original-replay", replay.DerivedPackage.Manifest.Parent!.Relationship);
        // Columns 31 and 32 fall inside 4.8–5.2 ppm in every experiment.
        Assert.Equal([2, 2, 2, 2, 2, 2], replay.Evidence.OriginalExtraction!.SelectedBinCounts);
        Assert.True(replay.Evidence.OriginalExtraction.MaximumRelativeDifference <= 1e-10);
    }

    [Fact]
    public void Recipe_over_a_region_that_does_not_reproduce_the_attenuation_is_refused()
    {
        var bound = Bound();
        // The region 4.0–5.2 ppm covers columns 31 to 37, so its mean differs from the preserved
        // intensities, which were averaged over columns 31 and 32 only.
        var recipe = ScientificExchange.ProcessedExtractionTemplate(bound) with
        {
            MinimumPpm = 4.0, MaximumPpm = 5.2, AcquisitionOrderReviewed = true,
            OrderEvidence = "o", ExtractionEvidence = "e", EncodingEvidence = "c", ScaleEvidence = "s"
        };

        var error = Assert.Throws<InvalidDataException>(() => ScientificExchange.BindProcessedOriginals(bound, recipe, default));
        Assert.Equal("The retained originals do not reproduce the preserved attenuation; the original is kept and nothing is replayed.", error.Message);
    }
}

public sealed class CsvImportTests : IDisposable
{
    readonly string path = Path.Combine(Path.GetTempPath(), "core-io-decay-" + Guid.NewGuid().ToString("N") + ".csv");

    public void Dispose() => File.Delete(path);

    [Fact]
    public void Decay_series_exported_as_csv_imports_back_unchanged()
    {
        // The series name contains a comma, and the CSV round trip has to keep it as one name.
        var series = new Dictionary<string, List<DataPoint>>
        {
            ["CH3, 1.2 ppm"] = [new() { Index = 0, GradientPercent = 5, Intensity = 1 }, new() { Index = 1, GradientPercent = 50, Intensity = 0.4123456789, Included = false }]
        };

        CsvImporter.ExportDecaySeries(path, series);
        var imported = CsvImporter.ImportDecaySeries(path);

        var points = Assert.Single(imported.Series, s => s.Key == "CH3, 1.2 ppm").Value;
        Assert.Equal([5d, 50d], points.Select(p => p.GradientPercent));
        // All ten significant digits must survive the text round trip exactly.
        Assert.Equal(0.4123456789, points[1].Intensity);
        Assert.False(points[1].Included);
        Assert.Equal(Path.GetFullPath(path), Assert.Single(imported.Provenance).Path);
    }

    [Fact]
    public void Csv_row_with_a_bad_number_is_refused_with_its_line()
    {
        File.WriteAllText(path, "series,index,gradient_percent,intensity,included\nA,0,5,1,true\nA,1,fifty,0.5,true\n");

        var error = Assert.Throws<InvalidDataException>(() => CsvImporter.ImportDecaySeries(path));
        Assert.Equal(path + ":3: 'fifty' is not a finite number.", error.Message);
    }
}

/// <summary>
/// The native DOSY engine sets Math.NET's thread cap once, on its first use, and an exchange package records that cap
/// in its numerical environment. Setting it as the test assembly loads keeps a map test that runs alongside from
/// changing the environment between an exchange test's capture and its replay.
/// </summary>
static class NativeEngineEnvironment
{
    /// <summary>
    /// Reading Runtime is enough to set the cap; the discard keeps only that side effect.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetOnce() => _ = DosyNativeRunner.Runtime;
}
