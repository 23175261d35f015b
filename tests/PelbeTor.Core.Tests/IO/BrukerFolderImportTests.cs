/*
 * Builds a pseudo-2D Bruker DOSY folder in its own temp directory and checks two import paths over
 * it. One is the 2rr preflight with a reviewed encoding; the other is the legacy importer followed
 * by a signed b review. The constructor writes parameter files, a pulse program, a gradient list
 * and a little-endian int32 matrix whose rows decay as exp(−b·D). B computes the expected b with
 * the same formula so assertions compare like with like. Some tests damage the folder, which does
 * not reach other tests because xUnit creates a new instance per test and Dispose deletes the
 * directory.
 */
using System.Buffers.Binary;
using System.Text;
using PelbeTor.Core;
using PelbeTor.Core.IO;

namespace PelbeTor.Core.Tests.IO;

/// <summary>
/// A made-up pseudo-2D Bruker DOSY experiment folder (ledbpgp2s, F2-processed 2rr, difflist in
/// G/cm) read by the 2rr preflight with a reviewed effective-area encoding.
/// </summary>
public sealed class BrukerFolderImportTests : IDisposable
{
    /// <summary>
    /// Gamma is the 1H gyromagnetic ratio in rad/(s·T). Delta and SmallDelta are the diffusion time
    /// and gradient pulse length in seconds, and D is the diffusion coefficient in m²/s.
    /// </summary>
    const double Gamma = 2.6752218744e8, Delta = 0.1, SmallDelta = 0.002, D = 1e-9;
    static readonly double[] GaussPerCm = [2, 8, 14, 20, 26, 32];
    readonly string root = Path.Combine(Path.GetTempPath(), "core-io-bruker-" + Guid.NewGuid().ToString("N"));

    public BrukerFolderImportTests()
    {
        // The matrix is 32 columns by 6 rows; the row count is written into TD of acqu2s and SI of
        // proc2s so all files agree on it.
        const int columns = 32;
        int rows = GaussPerCm.Length;
        Directory.CreateDirectory(Path.Combine(root, "pdata", "1"));
        void Text(string path, string text) => File.WriteAllBytes(Path.Combine(root, path), Encoding.Latin1.GetBytes(text));
        // GPZ entry 6 is 100 %, matching gp6 in the pulse program; the preflight test expects
        // exactly that active index and percentage.
        Text("acqus", "##TITLE= acqus\n##$PULPROG= <ledbpgp2s>\n##$NUC1= <1H>\n##$SOLVENT= <D2O>\n##$TE= 298.15\n##$PARMODE= 1\n##$AQSEQ= 0\n##$GPNAM6= <SMSQ10.100>\n##$GPZ= (0..7)\n0 0 0 0 0 0 100 0\n##END=\n");
        Text("acqu2s", $"##TITLE= acqu2s\n##$TD= {rows}\n##$FnMODE= 1\n##END=\n");
        Text("pulseprogram", "1 ze\n2 d1\n  p1 ph1\n  p30:gp6*diff\n  d20\n  p30:gp6*-1*diff\n  go=2 ph31\nexit\n");
        Text("difflist", string.Join("\n", GaussPerCm) + "\n");
        // DTYPP 0 and BYTORDP 0 declare little-endian int32 data, and NC_proc 0 applies no
        // power-of-two scaling, so the stored integers are the intensities.
        Text("pdata/1/procs", $"##TITLE= procs\n##$SI= {columns}\n##$XDIM= {columns}\n##$DTYPP= 0\n##$BYTORDP= 0\n##$NC_proc= 0\n##$OFFSET= 10\n##$SW_p= 6000\n##$SF= 600\n##$FT_mod= 6\n##END=\n");
        Text("pdata/1/proc2s", $"##TITLE= proc2s\n##$SI= {rows}\n##$XDIM= {rows}\n##$FT_mod= 0\n##$MC2= 0\n##END=\n");
        Text("pdata/1/dosy", "##TITLE= dosy\n##$EXPVAR= <Gradient>\n##END=\n");
        Text("pdata/1/title", "Made-up DOSY ramp");
        var matrix = new byte[rows * columns * 4];
        // Each cell is a Gaussian line centred on column 16, scaled by exp(−b·D) for its row:
        // about 0.989 of 1,000,000 at 2 G/cm and about 0.053 at 32 G/cm.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                BinaryPrimitives.WriteInt32LittleEndian(matrix.AsSpan((r * columns + c) * 4),
                    (int)Math.Round(1_000_000 * Math.Exp(-Math.Pow(c - 16, 2) / 2) * Math.Exp(-B(GaussPerCm[r]) * D)));
        File.WriteAllBytes(Path.Combine(root, "pdata", "1", "2rr"), matrix);
    }

    /// <summary>
    /// Computes b = (γ·g·δ)²·Δ with g converted from G/cm to T/m by dividing by 100, and no δ/3
    /// correction. For 2 G/cm: (2.675e8·0.02·0.002)²·0.1 ≈ 1.145e7 s/m². The preflight must produce
    /// the same values under the effective-area convention.
    /// </summary>
    static double B(double gaussPerCm) => Math.Pow(Gamma * gaussPerCm / 100 * SmallDelta, 2) * Delta;

    /// <summary>
    /// Confirms each item the preflight asks about before it can calculate (row meaning, gradient
    /// unit and convention, γ and timing), each with its evidence text.
    /// </summary>
    static Bruker2DReview Review() => new()
    {
        ConfirmedAttenuationRows = true, Evidence = "made-up test ramp",
        GradientUnit = BrukerGradientUnit.GaussPerCentimeter, GradientConvention = BrukerGradientConvention.BrukerEffectiveArea,
        GradientEvidence = "difflist in G/cm, effective area", GammaRadiansPerSecondTesla = Gamma, GammaEvidence = "1H",
        EffectiveGradientDurationSeconds = SmallDelta, EffectiveEncodingTimeSeconds = Delta, TimingEvidence = "reviewed timing"
    };

    [Fact]
    public void Dosy_folder_reads_as_attenuation_rows_with_the_reviewed_b_values()
    {
        var report = new Bruker2DPreflightService().Inspect(root, 1, Review());

        Assert.Equal(Bruker2DDataKind.AttenuationSeriesCandidate, report.DataKind);
        Assert.True(report.CanCalculate, string.Join("\n", report.Issues.Select(i => i.Code + ": " + i.MessageEn)));
        // A relative tolerance of 1e-9 per value is used because b spans roughly 1e7 to 3e9 s/m².
        Assert.Equal(GaussPerCm.Select(B), report.BValuesSi, (a, b) => Math.Abs(a - b) <= 1e-9 * b);
        Assert.Equal(6, report.Metadata.EncodingCoherence.ActiveGradientIndex);
        Assert.Equal(100, report.Metadata.EncodingCoherence.GradientZPercent);
        Assert.Equal(64, report.Metadata.SourceFingerprint.Length);
    }

    [Fact]
    public void Folder_without_its_2rr_is_refused_with_the_readers_message()
    {
        // Only the matrix is removed and every parameter file stays, so the refusal can come only
        // from the missing data file.
        File.Delete(Path.Combine(root, "pdata", "1", "2rr"));

        var report = new Bruker2DPreflightService().Inspect(root, 1, Review());

        Assert.False(report.CanRead);
        var missing = Assert.Single(report.Issues, i => i.Code == "MISSING_REQUIRED_FILE");
        Assert.Equal("The exact required file is missing.", missing.MessageEn);
    }

    [Fact]
    public void Encoding_resolution_made_for_another_source_is_not_applied()
    {
        // The resolution names a fingerprint other than this folder's. It must be reported as
        // stale and left unresolved, which blocks calculation even though the rest of the review
        // is complete.
        var stale = Review() with
        {
            EncodingResolution = new Bruker2DEncodingResolution
            {
                SourceFingerprint = new string('0', 64), Reviewer = "r", Model = "m", Evidence = "e",
                ResolvedIssueCodes = ["UNKNOWN_INDIRECT_AXIS"]
            }
        };

        var report = new Bruker2DPreflightService().Inspect(root, 1, stale);

        Assert.Contains(report.Issues, i => i.Code == "STALE_OR_INCOMPLETE_ENCODING_RESOLUTION" && !i.Resolved);
        Assert.False(report.CanCalculate);
    }

    /// <summary>
    /// RowParameterUsage reads the pulse program text. A vd reference makes the list active and a
    /// program without one makes it inactive; an include directive or empty text leaves the usage
    /// unresolved.
    /// </summary>
    [Theory]
    [InlineData("1 ze\n  d1 vd\nexit\n", "active")]
    [InlineData("1 ze\n  d1\nexit\n", "inactive")]
    [InlineData("#include <Avance.incl>\n1 ze\nexit\n", "unresolved")]
    [InlineData("", "unresolved")]
    public void Row_list_usage_follows_the_pulse_program(string program, string expected) =>
        Assert.Equal(expected, Bruker2DEncodingFirewall.RowParameterUsage(program, "VDLIST", "vdlist"));

    [Fact]
    public void Pseudo_2d_rows_import_and_take_a_signed_b_review_bound_to_their_source()
    {
        // GradientTeslaPerMeter 0.5 is the full-scale gradient. Since 2 G/cm is 0.02 T/m, or 4 %
        // of 0.5, each percentage is twice the G/cm value.
        var result = BrukerImporter.Import(root, new BrukerImportOptions
        {
            ImportPseudo2D = true, GradientListUnit = GradientListUnit.GaussPerCentimeter, GradientTeslaPerMeter = 0.5
        });

        Assert.Equal(GaussPerCm.Length, result.Spectra.Count);
        Assert.Equal(GaussPerCm.Select(g => g * 2), result.Spectra.Select(s => Math.Round(s.GradientPercent, 9)));
        Assert.All(result.Spectra, s => Assert.Equal("diffusion-series-candidate", s.Acquisition!.Classification));
        double[] b = GaussPerCm.Select(B).ToArray();
        var review = LegacyBrukerPhysicalReview.Create(result.Spectra, b, "effective-area SMSQ", "tester", "made-up ramp",
            new string('A', 64), rowsConfirmed: true, encodingConfirmed: true, []);
        LegacyBrukerPhysicalReview.Validate(result.Spectra, review);
        var points = result.Spectra.Select((s, i) => new DataPoint { Index = i, Intensity = s.Intensity.Max() }).ToList();
        // AttachImportedPoints gives each point the reviewed b of the spectrum at the same
        // position.
        LegacyBrukerPhysicalReview.AttachImportedPoints(points, [.. result.Spectra], result.Spectra, review);
        Assert.Equal(b, points.Select(p => p.BValueSi!.Value));

        // Appending to the title file alone invalidates the review, so the source check covers
        // processed files beyond the 2rr matrix.
        File.AppendAllText(Path.Combine(root, "pdata", "1", "title"), " (edited)");
        var error = Assert.Throws<InvalidDataException>(() => LegacyBrukerPhysicalReview.Validate(result.Spectra, review));
        Assert.Equal("The 2rr source changed after the b review; review it again.", error.Message);
    }

    public void Dispose()
    {
        // An IOException during cleanup, such as a file still open, is ignored so that it cannot
        // fail the test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
