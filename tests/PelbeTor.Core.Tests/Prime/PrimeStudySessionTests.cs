/*
 * Tests for the study and session model. They check that a sealed study and its session survive a
 * save and reopen through PrimeJson, and that a study edited after sealing is refused. They fit
 * peaks, apply an internal-reference calibration and export a batch report that merges two ramps
 * of one sample. They invert a region distribution, and they check that signal rules refuse what
 * they cannot measure. SmallStudy builds the synthetic series used here, and PrimeImport.Demo
 * supplies the other data. Whenever rows or spectra are edited, Seal is called again so the stored
 * fingerprint matches the content before the study is used.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

public class PrimeStudySessionTests
{
    /// <summary>A small conventional series made here: two Lorentzian lines of known D over eight b values.</summary>
    private static PrimeStudy SmallStudy()
    {
        // The ppm axis runs downward from 8.0 to 0.0 in 400 points, a step of 8/399 ≈ 0.02005 ppm:
        // i = 0 gives 8.0 and i = 399 gives 0.0.
        var ppm = Enumerable.Range(0, 400).Select(i => 8.0 - 8.0 * i / 399).ToArray();
        // There are eight b values 0.2e9, 0.7e9, …, 3.7e9 (i = 7 gives 0.2e9 + 3.5e9).
        var b = Enumerable.Range(0, 8).Select(i => 0.2e9 + i * 0.5e9).ToArray();
        // The line at 6.0 ppm decays as 50·exp(−b·0.8e-9) and the line at 2.0 ppm as
        // 30·exp(−b·2.1e-9), each 0.01 ppm wide. At b = 0.2e9 the 6.0 ppm amplitude is 50·e^−0.16
        // ≈ 42.6. The NaN alignment shift at row 2 is checked after the round trip. Seal runs
        // last, over the finished content.
        return new PrimeStudy
        {
            Name = "made by test", Root = "/data/sample", SourceProcessNumber = 2, Synthetic = true, Ppm = ppm, BSi = b, TemperatureK = 300.5,
            LittleDelta = 1.8, EncodingEvidence = "test", AlignmentShiftsPpm = [0, 0.001, double.NaN, 0, 0, 0, 0, 0],
            Spectra = b.Select(bi => ppm.Select(x => 50 * Math.Exp(-bi * 0.8e-9) / (1 + Math.Pow((x - 6.0) / 0.01, 2)) + 30 * Math.Exp(-bi * 2.1e-9) / (1 + Math.Pow((x - 2.0) / 0.01, 2))).ToArray()).ToArray(),
            Rows = b.Select((_, i) => new AcquisitionRow { Experiment = 20 + i, TemperatureK = 300.5, Nucleus = "1H", Solvent = "D2O", Title = "t", Sequence = "stebpgp1s", GradientPercent = 10 + 10 * i }).ToArray()
        }.Seal();
    }

    [Fact]
    public async Task StudyAndSessionRoundTripThroughPrimeJsonUnchanged()
    {
        var study = SmallStudy();
        var session = new PrimeSession { Study = study, Instrument = new InstrumentSettings { Probe = "BBO", ProbeNotes = "n" } };
        // A disabled reference and a captured report keyed by SampleKey make the round trip cover
        // those session fields as well.
        session.Options.Calibration.References.Add(new ReferenceRegion { Name = "ref", Ppm = 2.0, HalfWidthPpm = 0.03, ExpectedDAtAcquisition = 2.1, Enabled = false });
        session.CapturedAverageReports[PrimeRampMeanReport.SampleKey(study)] = "/reports/a";
        var folder = Directory.CreateTempSubdirectory("prime-json-");
        try
        {
            var path = Path.Combine(folder.FullName, "session.prime.json");
            await PrimeJson.SaveAsync(path, session, CancellationToken.None);
            var reopened = await PrimeJson.OpenAsync(path, CancellationToken.None);
            // Comparing hashes compares the whole saved content rather than object identity.
            Assert.Equal(PrimeJson.Hash(session), PrimeJson.Hash(reopened));
            Assert.Equal(PrimeJson.Hash(study), PrimeJson.Hash(reopened.Study));
            Assert.Equal(study.Spectra[3], reopened.Study!.Spectra[3]);
            // The NaN shift must come back as NaN, not as null or zero.
            Assert.True(double.IsNaN(reopened.Study.AlignmentShiftsPpm![2]));
            Assert.Equal(study.Fingerprint, reopened.Study.ComputeFingerprint());
            // The save leaves exactly one file in the folder and nothing beside it.
            Assert.Single(Directory.GetFiles(folder.FullName));

            // A study whose content changed after sealing is refused when the session is opened.
            var text = await File.ReadAllTextAsync(path);
            // The JSON tree is edited directly, so the stored fingerprint stays the one computed
            // for 300.5 K while the content now says 310 K.
            var node = System.Text.Json.Nodes.JsonNode.Parse(text)!;
            node["study"]!["temperatureK"] = 310.0;
            await File.WriteAllTextAsync(path, node.ToJsonString());
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => PrimeJson.OpenAsync(path, CancellationToken.None));
            Assert.Contains("fingerprint", error.Message);
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public async Task SessionFitsThroughCoreEngineAndWritesMeanRampReport()
    {
        // The second study is a clone whose experiment numbers are shifted by 100 and then
        // resealed. The report below shows its ramp id changing from "10:25" to "110:125" while
        // both studies keep one sample key.
        var first = PrimeImport.Demo();
        var second = PrimeJson.Clone(first);
        second.Rows = second.Rows.Select(r => r with { Experiment = r.Experiment + 100 }).ToArray();
        second.Seal();
        var sessions = new List<PrimeSession>();
        foreach (var study in new[] { first, second })
        {
            var session = new PrimeSession { Study = study };
            // LocalMaximum searches ±0.05 ppm around 7.15 for the top. The fit then uses a ±0.02
            // ppm window around the point it finds.
            var maximum = Signals.LocalMaximum(study, 7.15, 0.05);
            session.Peak = Signals.Fit(study, maximum.Ppm, 0.02, session.Options.Calibration);
            session.Peaks.Add(session.Peak);
            session.Peaks.Add(Signals.Fit(study, 1.30, 0.02, session.Options.Calibration));
            sessions.Add(session);
        }
        // D is expected within ±0.02 of 0.55.
        Assert.Equal(0.55, sessions[0].Peak!.FinalD, 0.02);
        Assert.True(sessions[0].Peak!.R2 > 0.999);

        // The internal reference (0.08 ppm, expected D 10 % above what it measures) scales every D by 1.1.
        var calibration = new CalibrationSettings { UseInternalReferences = true };
        // The reference's expected D is set to 1.1 times the D the uncalibrated fit measures at
        // 0.08 ppm. The reference factor, expected over measured, is therefore 1.1.
        calibration.References.Add(new ReferenceRegion { Name = "TMS", Ppm = 0.08, HalfWidthPpm = 0.02, ExpectedDAtAcquisition = 1.1 * Signals.Fit(first, 0.08, 0.02, new CalibrationSettings()).MeasuredD });
        var scaled = Signals.Fit(first, 7.15, 0.02, calibration);
        Assert.Equal(1.1, scaled.Calibration.ReferenceFactor, 1e-9);
        // FinalD is the uncalibrated measured D times the 1.1 reference factor.
        Assert.Equal(1.1 * Signals.Fit(first, 7.15, 0.02, new CalibrationSettings()).MeasuredD, scaled.FinalD, 1e-9);

        var folder = Directory.CreateTempSubdirectory("prime-report-");
        try
        {
            // The export writes prime_report.json, prime_report.md and one session file per
            // session; the second session is written as session_02.
            await PrimeReports.ExportBatchAsync(sessions, folder.FullName, CancellationToken.None, new ReportMapOptions(), null, null);
            using var report = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder.FullName, "prime_report.json")));
            // Both sessions share a sample key, so they merge into a single sample with two ramps.
            var sample = Assert.Single(report.RootElement.GetProperty("samples").EnumerateArray());
            Assert.Equal(PrimeRampMeanReport.SampleKey(first), sample.GetProperty("sampleKey").GetString());
            Assert.Equal(new[] { "10:25", "110:125" }, sample.GetProperty("ramps").EnumerateArray().Select(r => r.GetProperty("rampId").GetString()!).ToArray());
            var mean = sample.GetProperty("mean").EnumerateArray().ToArray();
            Assert.Equal(2, mean.Length);
            Assert.All(mean, m => Assert.Equal(2, m.GetProperty("ramps").GetInt32()));
            // The first mean entry, near 0.40, is the 1.30 ppm peak even though that peak was
            // added second. The 7.15 ppm peak follows near 0.55.
            Assert.Equal(0.40, mean[0].GetProperty("meanD").GetDouble(), 0.02);
            Assert.Equal(0.55, mean[1].GetProperty("meanD").GetDouble(), 0.02);
            Assert.Contains("| 7.1", await File.ReadAllTextAsync(Path.Combine(folder.FullName, "prime_report.md")));
            Assert.True(File.Exists(Path.Combine(folder.FullName, "session_02.prime.json")));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void RegionDistributionInvertsThroughTraceEngineAndSeparatesComponents()
    {
        var study = PrimeImport.Demo();
        var settings = DistributionAnalysis.Defaults();
        settings.InversionMethod = "tikhonov";
        // Tikhonov inversion runs over the ±0.02 ppm region around 7.15.
        var distribution = DistributionAnalysis.Calculate(study, 7.15, 0.02, settings, new CalibrationSettings(), new MassSettings());
        distribution.Validate(study);
        // The distribution's peak D must lie within 15 % of 0.55, that is ±0.0825.
        Assert.Equal(0.55, distribution.DiffusionMoments.Peak, 0.55 * 0.15);
        Assert.True(distribution.RelativeResidual < 0.02);
        distribution.Components = RegionComponents.Calculate(distribution, 4, CancellationToken.None, NativeComponents.CurrentProtocol);
        Assert.NotEmpty(distribution.Components.Summaries(distribution));
        settings.InversionMethod = "mf-nnls256";
        // The same call with the "mf-nnls256" method is refused.
        Assert.Throws<InvalidOperationException>(() => DistributionAnalysis.Calculate(study, 7.15, 0.02, settings, new CalibrationSettings(), new MassSettings()));
    }

    [Fact]
    public void SignalRulesRefuseWhatTheyCannotMeasure()
    {
        var study = SmallStudy();
        // 9.5 ppm lies outside the 0–8 ppm axis, so Extract refuses it.
        Assert.Throws<InvalidOperationException>(() => Signals.Extract(study, 9.5, 0.01));
        var ramp = PrimeJson.Clone(study); ramp.Kind = AcquisitionKind.DiffusionRamp;
        // Fit refuses a study marked as a diffusion ramp.
        Assert.Throws<InvalidOperationException>(() => Signals.Fit(ramp, 6.0, 0.02, new CalibrationSettings()));
        var peaks = Signals.Detect(study);
        // Detect finds the two made lines and returns them in ascending ppm, 2.0 then 6.0.
        Assert.Equal([2.0, 6.0], peaks.Select(p => Math.Round(p.Ppm, 1)).ToArray());
        // No peak lies at 4.0 ppm, so PeakAt returns null.
        Assert.Null(Signals.PeakAt(peaks, 4.0));
        // Parsing "9,3:5" and formatting it again gives "3:5,9": the experiments come back sorted,
        // with the contiguous run kept as a range.
        Assert.Equal("3:5,9", PrimeBatchDocuments.FormatExperiments(PrimeBatchDocuments.ParseExperiments("9,3:5")));
    }
}
