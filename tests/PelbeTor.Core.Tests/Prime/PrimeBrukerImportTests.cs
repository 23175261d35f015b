/*
 * Writes a made-up series of six numbered experiment folders, 10 to 15, one per gradient percent,
 * into a temporary root and imports it as a Prime study. The tests check several rules. An
 * imported study has no b values until a reviewed encoding manifest is applied. The hashed
 * originals catch a changed file. A ramp average reuses that encoding only for a replicate ramp
 * whose acquisition parameters match. A reference-free decision returns new options bound to the
 * ramp's experiment numbers. xUnit creates a new instance for each test, so each test gets its own
 * root, and Dispose deletes it.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

/// <summary>A made-up 1D Bruker DOSY series (one experiment per gradient level) imported as a Prime study.</summary>
public sealed class PrimeBrukerImportTests : IDisposable
{
    /// <summary>
    /// Gradient percent for experiments 10 to 15 in order; the b values below are built from these
    /// as g²·1e5.
    /// </summary>
    static readonly double[] Percent = [5, 20, 35, 50, 65, 80];
    readonly string root = Path.Combine(Path.GetTempPath(), "prime-bruker-" + Guid.NewGuid().ToString("N"));

    public PrimeBrukerImportTests()
    {
        BrukerSeriesFolder.Write(root, Percent);
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so that a locked temp file cannot fail a test
        // that passed.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void OriginalsImportWithoutBUntilAReviewedEncodingIsApplied()
    {
        // "10:15" selects experiments 10 through 15, which gives the six spectra asserted below.
        var study = PrimeImport.Bruker(root, "10:15", 1, 1, null, CancellationToken.None);
        study.Validate(true);
        study.VerifyOriginals();
        Assert.Equal(6, study.Spectra.Length);
        Assert.Equal(Percent, study.Rows.Select(r => r.GradientPercent));
        Assert.Empty(study.BSi);
        var peak = Signals.LocalMaximum(study, study.Ppm[32], 0.05);
        // Without b values a fit cannot run; the message must contain the Spanish phrase asking
        // for reviewed b values.
        var pending = Assert.Throws<InvalidOperationException>(() => Signals.Fit(study, peak.Ppm, 0.01, new CalibrationSettings()));
        Assert.Contains("valores b revisados", pending.Message);

        // b chosen so that b·D = (g/100)²·…: the lines decay as exp(−g²·1e-4), i.e. D = 1e-9 m²/s for b = g²·1e5 s/m².
        var manifest = new EncodingManifest { StudyFingerprint = study.Fingerprint, Experiments = study.Rows.Select(r => r.Experiment).ToArray(), B = Percent.Select(g => g * g * 1e5).ToArray(), Evidence = "test encoding", Reviewed = false };
        // The same manifest is refused while Reviewed is false and accepted once it is true.
        Assert.Throws<InvalidOperationException>(() => manifest.Apply(study));
        manifest.Reviewed = true;
        manifest.Apply(study);
        // Worked check at g = 50: b = 2.5e8 and exp(−2.5e8·1e-9) = exp(−0.25) = exp(−50²·1e-4), so
        // the fit returns D = 1.0 within 0.02.
        Assert.Equal(1.0, Signals.Fit(study, peak.Ppm, 0.01, new CalibrationSettings()).FinalD, 0.02);

        // Appending one byte to experiment 12's processed spectrum changes its hash, so
        // VerifyOriginals must throw.
        File.AppendAllText(Path.Combine(root, "12", "pdata", "1", "1r"), "x");
        Assert.Throws<InvalidDataException>(study.VerifyOriginals);
    }

    [Fact]
    public async Task OnlyAReplicateRampTakesTheReviewedEncodingForTheRampAverage()
    {
        // A replicate ramp (same acquisition parameters) as experiments 20–25 and one with another Δ as 30–35.
        foreach (var (first, delta) in new[] { (20, "0.1"), (30, "0.2") })
            for (int e = 0; e < Percent.Length; e++)
            {
                // Copies each experiment 10 to 15 into 20 to 25 unchanged. It also copies it into
                // 30 to 35 with " 0.1 " replaced by " 0.2 " in acqus, which is the other Δ. Latin1
                // is used so acqus is read and written with the same encoding.
                var from = Path.Combine(root, (10 + e).ToString(CultureInfo.InvariantCulture));
                var to = Path.Combine(root, (first + e).ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(Path.Combine(to, "pdata", "1"));
                var acqus = File.ReadAllText(Path.Combine(from, "acqus"), Encoding.Latin1);
                File.WriteAllText(Path.Combine(to, "acqus"), delta == "0.1" ? acqus : acqus.Replace(" 0.1 ", " 0.2 "), Encoding.Latin1);
                foreach (var file in Directory.GetFiles(Path.Combine(from, "pdata", "1"))) File.Copy(file, Path.Combine(to, "pdata", "1", Path.GetFileName(file)));
            }
        var study = PrimeImport.Bruker(root, "10:15", 1, 1, null, CancellationToken.None);
        new EncodingManifest { StudyFingerprint = study.Fingerprint, Experiments = study.Rows.Select(r => r.Experiment).ToArray(), B = Percent.Select(g => g * g * 1e5).ToArray(), Evidence = "test encoding", Reviewed = true }.Apply(study);
        var options = new PrimeMapOptions();
        options.Solver.Algorithm = "train-per-bin"; options.Solver.Engine = "native"; options.Solver.MinimumPpm = 4; options.Solver.MaximumPpm = 6;
        options.Solver.Bins = 64; options.Solver.MinimumD = 0.05; options.Solver.MaximumD = 5;
        // The replicate reaches the map with the six carried b levels (this tiny made-up ramp is then
        // refused by the map's own screening, not for lack of an encoding).
        var screened = await Assert.ThrowsAsync<MapScreeningException>(() => PrimeRampMapBatch.CalculateAsync(study, options, "20:25", true, null, CancellationToken.None));
        // DistinctB of 6 shows that the replicate carried all six reviewed b levels into the map.
        Assert.Equal(6, screened.Diagnostic!.DistinctB);
        // The ramp with a different Δ is refused, and the message refers to the ramp needing its
        // own encoding.
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => PrimeRampMapBatch.CalculateAsync(study, options, "30:35", false, null, CancellationToken.None));
        Assert.Contains("propia codificación", other.Message);
        // With the study's b cleared even the replicate is refused, which shows that its b comes
        // only from the reviewed encoding on the imported study.
        study.BSi = [];
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrimeRampMapBatch.CalculateAsync(study, options, "20:25", false, null, CancellationToken.None));
    }

    [Fact]
    public void ImportRecordsEachOriginalAndAReferenceFreeDecisionBindsTheRamp()
    {
        var study = PrimeImport.Bruker(root, "10:15", 1, 1, null, CancellationToken.None);
        // Inputs store full paths of the originals, and each stored hash must equal a fresh
        // SHA-256 of that file.
        Assert.Contains(study.Inputs, i => i.Path == Path.GetFullPath(Path.Combine(root, "12", "pdata", "1", "1r")));
        Assert.All(study.Inputs, i => Assert.Equal(TraceabilityService.ComputeFileSha256(i.Path), i.Sha256));

        var options = new PrimeMapOptions();
        options.Calibration.UseInternalReferences = true;
        options.Calibration.References.Add(new ReferenceRegion { Name = "TTMS", Ppm = 0.06, ExpectedDAtAcquisition = 1.2 });
        // A justification as short as "short" is refused; the full sentence below is accepted.
        Assert.Throws<InvalidOperationException>(() => PrimeReferenceResolutionBatch.WithoutReference(options, study, "short", "tester", true));
        var next = PrimeReferenceResolutionBatch.WithoutReference(options, study, "No internal standard was added to this sample.", "tester", true);
        Assert.False(next.Calibration.UseInternalReferences);
        Assert.All(next.Calibration.References, r => Assert.False(r.Enabled));
        var decision = next.Calibration.ReferenceFreeDecision!;
        // The decision is bound to the imported ramp's experiment numbers 10 to 15.
        Assert.Equal([10, 11, 12, 13, 14, 15], decision.ExperimentNumbers);
        // WithoutReference returns new options and leaves the caller's options with internal
        // references still on.
        Assert.True(options.Calibration.UseInternalReferences);
    }
}
