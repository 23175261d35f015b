/*
 * Exercises types from several areas on data made in each test. Reference point selection is
 * assessed and validated against its archived inputs, and an automatic spectrum scale is resolved.
 * A SQLite compound library is read and exported to CSV. A structure prediction fails when its
 * engine file is absent. UI text is formatted per language, enum aliases are read through the JSON
 * store options, and a MaxEnt fit requires a measured operator.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PelbeTor.Core;
using PelbeTor.Core.Storage;
using PelbeTor.DesktopUi;
using PelbeTor.Prime.App;

namespace PelbeTor.Core.Tests.Structure;

/// <summary>Types moved into Core, run through their own code.</summary>
public class MovedTypesTests
{
    [Fact]
    public void Reference_point_selection_evidence_validates_against_its_archived_inputs()
    {
        // Eight distinct b levels of a clean mono-exponential reference decay, D = 1e-9 m²/s.
        var b = Enumerable.Range(0, 8).Select(i => i * 0.35e9).ToArray();
        // At the last level, b = 2.45e9, the decay gives y = 1000·e^−2.45 ≈ 86.3.
        var y = b.Select(v => 1000 * Math.Exp(-v * 1e-9)).ToArray();
        var sigma = Enumerable.Repeat(1.0, 8).ToArray();
        var experiments = Enumerable.Range(1, 8).ToArray();

        var evidence = ReferencePointSelection.Assess(b, y, sigma, experiments);

        Assert.True(evidence.Accepted, evidence.Status);
        Assert.Equal(1.0, evidence.SelectedFit.MeasuredD!.Value, 6); // D in 1e-9 m²/s
        evidence.ValidateArchive(b, y, sigma, experiments);
        // Raising level 3 by 1 % in a copy is enough for ValidateArchive to reject the evidence
        // with this exact message.
        var changed = y.ToArray(); changed[3] *= 1.01;
        var error = Assert.Throws<InvalidDataException>(() => evidence.ValidateArchive(b, changed, sigma, experiments));
        Assert.Equal("Reference archive inputs or frozen policy changed.", error.Message);

        // An operator's manual choice (the last level left out) is revalidated and reproduces.
        var manual = ReferencePointSelection.Assess(b, y, sigma, experiments, null, default, experiments[..7]);
        Assert.True(manual.ManualSelection);
        Assert.Equal("accepted_manual_selection", manual.Status);
        Assert.Equal("manually-rejected", manual.Reasons[7]);
        manual.Validate(b, y, sigma, experiments);
        evidence.Validate(b, y, sigma, experiments);
        // Keeping only five of the eight levels leaves the selection unaccepted.
        var tooFew = ReferencePointSelection.Assess(b, y, sigma, experiments, null, default, experiments[..5]);
        Assert.False(tooFew.Accepted);
    }

    [Fact]
    public void Acquired_scale_auto_mode_zooms_past_the_near_zero_peak()
    {
        // The ppm axis has 21 points from −1.0 to 1.0 in steps of 0.1.
        var ppm = Enumerable.Range(-10, 21).Select(i => i / 10.0).ToArray();
        // A dominant peak within ±0.1 ppm of zero and small signals elsewhere, one of them 10.
        var row = ppm.Select(p => Math.Abs(p) <= 0.1 ? (p == 0 ? 1000.0 : 900.0) : p == 0.5 ? 10.0 : 1.0).ToArray();
        var visible = Enumerable.Range(0, ppm.Length).ToArray();

        // In Auto mode the bounds are −0.4 to 10.4, which fits the small signals. Only 0.0 ppm is
        // reported as clipped.
        var auto = AcquiredSpectrumScale.Resolve(ppm, [row], visible, AcquiredYMode.Auto, default);
        Assert.True(auto.AutomaticDetail);
        Assert.Equal(-0.4, auto.Bounds.Low, 12);
        Assert.Equal(10.4, auto.Bounds.High, 12);
        Assert.Equal([0.0], auto.ClippedHighPpm);

        // In Full mode the scale spans 0 to the 1000 maximum and clips nothing.
        var full = AcquiredSpectrumScale.Resolve(ppm, [row], visible, AcquiredYMode.Full, default);
        Assert.False(full.AutomaticDetail);
        Assert.Equal(new AcquiredYBounds(0, 1000), full.Bounds);
        Assert.Empty(full.ClippedHighPpm);

        // A manual range with its low bound above its high bound throws, naming the "manual"
        // parameter.
        var bad = Assert.Throws<ArgumentOutOfRangeException>(() => AcquiredSpectrumScale.Resolve(ppm, [row], visible, AcquiredYMode.Manual, new AcquiredYBounds(2, 1)));
        Assert.Equal("manual", bad.ParamName);
    }

    [Fact]
    public void Compound_spectrum_library_reads_and_exports_a_recorded_trace()
    {
        var dir = Directory.CreateTempSubdirectory("pelbetor-library-");
        try
        {
            var path = Path.Combine(dir.FullName, "compound_spectra.public.sqlite3");
            // Pooling is off so that no pooled connection keeps the file open when the folder is
            // deleted.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = """
CREATE TABLE compounds(id INTEGER PRIMARY KEY, smiles TEXT NOT NULL);
CREATE TABLE spectra(id INTEGER PRIMARY KEY, compound_id INTEGER, kind TEXT, nucleus TEXT, solvent TEXT, temperature_k REAL, frequency_mhz REAL,
  "reference" TEXT, experiment TEXT, source_name TEXT, source_id TEXT, source_url TEXT, license TEXT, source_sha256 TEXT, point_count INTEGER, metadata_json TEXT);
CREATE TABLE traces(spectrum_id INTEGER, ppm_f64 BLOB, intensity_f64 BLOB);
INSERT INTO compounds VALUES (1, 'CCO'), (2, 'O');
INSERT INTO spectra VALUES (10, 1, 'trace', '1H', 'CDCl3', 298.15, 400, 'TMS', 'zg30', 'Test source', 'T-1', 'https://example.org/t1', 'CC0', 'abc', 3, '{"sampleSmiles":"OCC"}');
INSERT INTO spectra VALUES (11, 1, 'trace', '1H', 'CDCl3', NULL, NULL, NULL, NULL, 'Test source', 'T-2', 'https://example.org/t2', 'CC0', NULL, 4, NULL);
INSERT INTO traces VALUES (10, $ppm, $intensity), (11, $ppm, $intensity);
""";
                // Each double becomes 8 bytes in the machine's byte order, so three values make a
                // 24-byte blob. Both records share the same three-point trace.
                static byte[] Bytes(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
                command.Parameters.AddWithValue("$ppm", Bytes(1.2, 3.7, 5.1));
                command.Parameters.AddWithValue("$intensity", Bytes(3, 2, 0.5));
                command.ExecuteNonQuery();
            }

            var library = new CompoundSpectrumLibrary(path);
            // CCO has two spectra. O is counted with zero because it has none.
            Assert.Equal(2, library.Counts["CCO"]);
            Assert.Equal(0, library.Counts["O"]);
            var records = library.List("CCO");
            Assert.Equal([10L, 11L], records.Select(r => r.Id));
            // SampleSmiles is read from the first record's metadata_json.
            Assert.Equal("OCC", records[0].SampleSmiles);
            Assert.Equal([1.2, 3.7, 5.1], library.Trace(records[0]).Ppm);

            var csv = Path.Combine(dir.FullName, "ethanol.csv");
            library.ExportCsv(csv, new DiffusionCompound(Name: "Ethanol, absolute", Smiles: "CCO"), records[0]);
            var lines = File.ReadAllLines(csv);
            // The export has one header line and three data lines, one per trace point.
            Assert.Equal(4, lines.Length);
            // A compound name containing a comma is quoted.
            Assert.StartsWith("1.2,3,\"Ethanol, absolute\",CCO,1H,CDCl3,298.15,400,trace,", lines[1]);
            // The metadata JSON is quoted, with its inner quotes doubled.
            Assert.EndsWith(",\"{\"\"sampleSmiles\"\":\"\"OCC\"\"}\"", lines[1]);
            // The third data row ends with an empty last field.
            Assert.EndsWith(",", lines[3]);

            // Record 11 claims four points over a three-point trace.
            var error = Assert.Throws<InvalidDataException>(() => library.Trace(records[1]));
            Assert.Equal("Trace length does not match the spectrum record.", error.Message);
            // Exporting to a .txt path with an empty compound throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => library.ExportCsv(Path.Combine(dir.FullName, "x.txt"), new DiffusionCompound(), records[0]));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task Structure_prediction_without_its_engine_is_refused()
    {
        // predict.py (the RDKit geometry engine) ships beside the local server (019), not in this test's output folder.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => StructureDiffusionPython.PredictAsync(new { mode = "predict", smiles = "CCO" }, CancellationToken.None));
        // The exception names predict.py under ModelDirectory as the missing file.
        Assert.Equal(Path.Combine(StructureDiffusionPython.ModelDirectory, "predict.py"), error.FileName);
    }

    [Fact]
    public void UiText_formats_in_the_culture_of_the_language_and_refuses_others()
    {
        // The embedded table loads (the type initializer reads it); untranslated text passes through.
        Assert.Equal("Sin traducción", UiText.T("Sin traducción", "en"));
        // Spanish formats 1.5 with a decimal comma, English with a point.
        Assert.Equal("D = 1,5", UiText.F($"D = {1.5}", "es"));
        Assert.Equal("D = 1.5", UiText.F($"D = {1.5}", "en"));
        // "fr" is refused both as the current language and as an argument to T.
        Assert.Equal("Unsupported language.", Assert.Throws<ArgumentException>(() => UiText.Language = "fr").Message);
        Assert.Throws<ArgumentException>(() => UiText.T("x", "fr"));
    }

    [Fact]
    public void Enum_names_of_other_versions_read_as_the_same_values_and_write_as_the_canonical_name()
    {
        var options = JsonFileStore.SerializerOptions;
        Assert.Equal("\"Smsq\"", JsonSerializer.Serialize(GradientShape.Smsq, options));
        Assert.Equal("\"SteBpp\"", JsonSerializer.Serialize(PulseSequence.SteBpp, options));
        Assert.Equal("\"Sensitive\"", JsonSerializer.Serialize(ProjectionBandStatus.Sensitive, options));
        // Alias names read as the current values: SineBell becomes Sine, StimulatedEcho becomes
        // SteBpp, AboveNumericalRange becomes OutsideNumericalSupport. Writing always uses the
        // canonical name.
        Assert.Equal(GradientShape.Sine, JsonSerializer.Deserialize<GradientShape>("\"SineBell\"", options));
        Assert.Equal(PulseSequence.SteBpp, JsonSerializer.Deserialize<PulseSequence>("\"StimulatedEcho\"", options));
        Assert.Equal(PelbeTor.Core.Analysis.MolecularMassStatus.OutsideNumericalSupport, JsonSerializer.Deserialize<PelbeTor.Core.Analysis.MolecularMassStatus>("\"AboveNumericalRange\"", options));
    }

    [Fact]
    public void MaxEnt_refuses_display_only_b_labels_without_a_measured_operator()
    {
        // The b labels run from 0 to 3.5 in steps of 0.5, and y = exp(−b) at each one.
        var b = Enumerable.Range(0, 8).Select(i => i * 0.5).ToArray();
        var y = new double[8, 1];
        for (var i = 0; i < 8; i++) y[i, 0] = Math.Exp(-b[i]);
        var problem = DiffusionInversion.DiffusionProblem.FromOperator(b, y);
        // The 16 D values form a log grid from 10^−1 to 10^1.25 (i = 15 gives −1 + 2.25).
        var d = Enumerable.Range(0, 16).Select(i => Math.Pow(10, -1 + i * 0.15)).ToArray();

        // Without a kernel the fit refuses a problem built from labels alone.
        var error = Assert.Throws<ArgumentException>(() => EntropyInversion.Fit(problem, d, 1e-3, 200, 1e-8, CancellationToken.None));
        Assert.StartsWith("Display-only b labels require an explicit measured MaxEnt operator", error.Message);
        // The explicit 8×16 kernel K[i, j] = exp(−b_i·d_j) lets the fit run, and it returns one
        // value per grid D.
        var kernel = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(8, 16, (i, j) => Math.Exp(-b[i] * d[j]));
        Assert.Equal(16, EntropyInversion.Fit(problem, d, 1e-3, 200, 1e-8, CancellationToken.None, kernel).Diffusion.Length);
    }
}
