/*
 * Checks the rules and error paths that the DOSY analysis, mass, review, recovery and traceability
 * code rests on, each test building a small input and asserting on the result or the exception.
 * Most tests are self-contained: they construct records with object initialisers or `with` copies
 * of a shipped example and call one static entry point. The recovery and run-hash tests write to a
 * uniquely named temporary folder and delete it in `finally`, so runs never share files.
 * `ReferenceWindow` builds the noise-free reference data that the manual mask test assesses and
 * then confirms.
 */
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Core.Tests.Dosy;

/// <summary>Rules and error paths the DOSY engines, reviews and records rest on.</summary>
public class DosyRecordsAndRulesTests
{
    [Fact]
    public void TrainMf_validation_rows_follow_the_deterministic_partition()
    {
        // b runs from 15e8 down to 0, so the highest b sits at row 0; the expected held-out set
        // only matches if the partition ranks rows by b rather than by position.
        double[] b = Enumerable.Range(0, 16).Select(i => (15 - i) * 1e8).ToArray(); // descending acquisition order
        // A fixed rank holds nothing out.
        Assert.DoesNotContain(true, TrainMfV22Solver.CreateValidationRows(b, 2, null));
        // Automatic selection holds out every fourth row in ascending b from the third, never the
        // lowest or highest b.
        var reserved = TrainMfV22Solver.CreateValidationRows(b, null, null);
        // The held-out flags are mapped back to their b values and sorted, so the assertion does
        // not depend on which rows carried them.
        var heldB = Enumerable.Range(0, 16).Where(i => reserved[i]).Select(i => b[i]).OrderBy(v => v).ToArray();
        // Ascending b is 0, 1e8, …, 15e8; taking every fourth from position 2 gives positions 2,
        // 6, 10 and 14, which leaves out both 0 and 15e8.
        Assert.Equal(new[] { 2e8, 6e8, 10e8, 14e8 }, heldB);
        // Explicit rows must leave at least three training rows.
        Assert.Throws<ArgumentException>(() => TrainMfV22Solver.CreateValidationRows([0, 1e8, 2e8, 3e8], null, [0, 1]));
        // One explicit row leaves three for training, and the mask flags exactly index 1.
        Assert.Equal(new[] { false, true, false, false }, TrainMfV22Solver.CreateValidationRows([0, 1e8, 2e8, 3e8], null, [1]));
    }

    [Fact]
    public void Unassessed_linear_signal_describes_its_missing_nonlinear_comparison()
    {
        // A default-constructed signal has no nonlinear result, so the description shows an em
        // dash in place of the signed D.
        var text = new SampleDiffusionLinearSignal().Describe("en");
        Assert.Contains("Signed nonlinear D=—", text);
    }

    [Fact]
    public void Constant_sentinel_controls_with_reviewed_noise_are_reported_conditionally_compatible()
    {
        // The b=0 sentinels of the example hold a constant response, so the constant-response test passes.
        var example = SampleKinetics.Example();
        // The `with` copy takes the acquisition order from each observation's chronological order
        // and attaches evidence text, then gives every observation in a control group a signal of
        // 1000.
        var input = example with
        {
            Conditions = example.Conditions with { AcquisitionOrder = [.. example.Observations.Select(o => o.ChronologicalOrder)], AcquisitionOrderEvidence = "Synthetic order fixed before generation." },
            Observations = example.Observations.Select(o => o.ControlGroupId == "" ? o : o with { Signal = 1000 }).ToArray()
        };
        var result = SampleKinetics.Analyze(input);
        // `Assert.Single` also requires that exactly one control group is reported.
        Assert.Equal(true, Assert.Single(result.Controls).ConstantResponseNoiseCompatible);
        // The status says the controls are conditionally compatible, never that stationarity is
        // proven.
        Assert.Equal("constant-matched-controls-conditionally-compatible-not-proof-of-stationarity", result.StationarityStatus);
    }

    [Fact]
    public void Resin_annotation_keeps_a_saved_peak_without_a_role_in_the_summary()
    {
        // Two summary rows whose shifts match the two peaks passed to `Annotate` below.
        var summary = new CsvTable(["PeakNumber", "ChemicalShiftPpm"],
            [new Dictionary<string, string> { ["PeakNumber"] = "1", ["ChemicalShiftPpm"] = "1.25" },
             new Dictionary<string, string> { ["PeakNumber"] = "2", ["ChemicalShiftPpm"] = "3.5" }]);
        // One peak has a null role (the `!` only silences the nullable warning) and the other an
        // empty one; neither may drop its row.
        var annotated = ResinScope.Annotate(summary, [new AnalysisJobPeak { Ppm = 1.25, ResinRole = null! }, new AnalysisJobPeak { Ppm = 3.5, ResinRole = "" }]);
        // Both peaks stay in the resin summary even though neither has a role.
        Assert.All(annotated.Rows, r => Assert.Equal("1", r["IncludedInResinSummary"]));
        // A null role and an empty role both come out as an empty string.
        Assert.All(annotated.Rows, r => Assert.Equal("", r["ResinSignalRole"]));
    }

    [Fact]
    public void Signal_moments_use_the_threshold_and_stay_undefined_without_mass()
    {
        // Weights 1, 1 and 0.001 at values 1, 4 and 9; the peak is the value at the largest
        // weight.
        var m = SignalDistributionMoments.Calculate([1, 4, 9], [1, 1, .001]);
        Assert.Equal(1, m.Peak);
        // With the last bin dropped, the mean is (1 + 4) / 2 = 2.5.
        Assert.Equal(2.5, m.Mean, 12);          // the 0.1 % bin is under the 1 % default threshold
        // Harmonic mean over the kept bins: 2 / (1/1 + 1/4) = 2 / 1.25 = 1.6.
        Assert.Equal(1.6, m.HarmonicMean, 12);
        // A threshold of 0 keeps the 0.001 bin, so the mean becomes (1 + 4 + 0.009) / 2.001 ≈
        // 2.503.
        var full = SignalDistributionMoments.Calculate([1, 4, 9], [1, 1, .001], 0);
        Assert.True(full.Mean > 2.5);
        // All-zero weights give NaN rather than an exception.
        Assert.True(double.IsNaN(SignalDistributionMoments.Calculate([1, 2], [0, 0]).Mean));
    }

    [Fact]
    public void Mass_catalogue_profiles_come_from_the_calibration_lines_and_refuse_a_missing_curve()
    {
        // The built-in catalogue is shared by every caller.
        var catalog = MolecularMassCatalog.BuiltIn;
        var ps = catalog.Profile(MolecularMassMethod.HighDilution, MolecularMassCurve.Polystyrene);
        // The polystyrene profile must carry the same log10 slope and intercept as the calibration
        // line keyed "ps".
        Assert.Equal(MolecularCalibration.Coefficients("ps"), (ps.Log10Slope, ps.Log10Intercept));
        Assert.Single(catalog.SourcesFor(ps));
        // A SHA-256 digest written as hexadecimal is 64 characters long.
        Assert.Equal(64, catalog.CatalogSha256.Length);
        // Asking for a profile with no curve selected is refused rather than defaulted.
        Assert.Throws<ArgumentException>(() => catalog.Profile(MolecularMassMethod.HighDilution, MolecularMassCurve.Unspecified));
    }

    [Fact]
    public void Mass_comparison_keeps_the_high_dilution_results_when_the_concentration_law_is_incomplete()
    {
        // Valid masses but a constant-k law without k: only the concentration variant is refused.
        var settings = new MolecularMassSettings { Method = MolecularMassMethod.HighDilution, Curve = MolecularMassCurve.Polystyrene,
            TemperatureKelvin = 298.15, ViscosityMilliPascalSeconds = .54, SoluteMassMg = 10, SolventMassMg = 600,
            ConcentrationLaw = MolecularMassConcentrationLaw.Constant, ParameterSource = "test" };
        // D = 5e-10 m²/s; the constant-k law has no k, so only the concentration-dependent variant
        // can fail.
        var results = MolecularMassEngine.Comparison(new DiffusionResult { Diffusion = 5e-10 }, settings);
        // Two results remain and both are high-dilution ones, so nothing from the refused law
        // leaks into the list.
        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.Equal(MolecularMassMethod.HighDilution, r.Method));
    }

    [Fact]
    public void Automatic_noise_on_a_narrow_map_marks_every_column_noise_unavailable()
    {
        // Ten columns are too few for the automatic noise estimate, so it is unavailable.
        double[] b = Enumerable.Range(0, 12).Select(i => i * 4e9 / 11).ToArray();
        // Twelve b values from 0 to 4e9 across ten 0.1 ppm columns from 4.0 down to 3.1; each
        // spectrum is exp(−b·1e-9) plus a deterministic ripple of up to 4e-3 from `(j*7 + b/1e8) %
        // 5`.
        var map = new DosyMapResult
        {
            Options = new DosyOptions(), Ppm = Enumerable.Range(0, 10).Select(j => 4.0 - j * .1).ToArray(),
            WidthPpm = Enumerable.Repeat(.1, 10).ToArray(), Excluded = new bool[10], BValuesSi = b,
            Spectra = b.Select(v => Enumerable.Range(0, 10).Select(j => Math.Exp(-v * 1e-9) + 1e-3 * ((j * 7 + (int)(v / 1e8)) % 5)).ToArray()).ToArray()
        };
        // Only the noise mode is set; every other screen option keeps its default.
        var report = DosyAttenuationScreen.Analyze(map, new DosyAttenuationOptions { NoiseMode = "automatic" });
        // With no noise estimate, no column is judged on its attenuation; each one reports the
        // same reason.
        Assert.All(report.Columns, c => Assert.Equal("noise_unavailable", c.Reason));
    }

    /// <summary>
    /// A record compares by value, so recovered states can be checked with `Assert.Equal`.
    /// </summary>
    private sealed record State(string Name, int Value);

    [Fact]
    public async Task Recovery_finds_interrupted_sessions_and_falls_back_past_a_damaged_snapshot()
    {
        // A GUID-named root keeps parallel or repeated runs apart.
        string root = Path.Combine(Path.GetTempPath(), "pelbetor-recovery-" + Guid.NewGuid().ToString("N"));
        var options = new JsonSerializerOptions();
        try
        {
            string folder;
            // Disposing the journal at the end of the `using` block releases its session lock; the
            // lookups after it depend on that.
            using (var journal = new RecoveryJournal<State>(root, "resin", options))
            {
                await journal.CaptureAsync(new State("a", 1), "first");
                // The second capture becomes the current snapshot and the first becomes the
                // previous committed revision.
                await journal.CaptureAsync(new State("b", 2), "second");
                folder = journal.Folder;
                // A live session holds its lock and is not offered.
                Assert.Empty(RecoveryJournal<State>.FindInterrupted(root, "resin", options));
            }
            // Once the lock is released, the unacknowledged session counts as interrupted.
            var found = Assert.Single(RecoveryJournal<State>.FindInterrupted(root, "resin", options));
            Assert.Equal(new State("b", 2), found.State);
            Assert.False(found.UsedFallback);
            // A damaged current snapshot is not trusted: the previous committed revision is offered.
            File.WriteAllText(Path.Combine(folder, found.Entry.Id + ".json"), "{}");
            // The current snapshot was overwritten with "{}", so the first capture is offered
            // instead.
            var fallback = Assert.Single(RecoveryJournal<State>.FindInterrupted(root, "resin", options));
            Assert.Equal(new State("a", 1), fallback.State);
            Assert.True(fallback.UsedFallback);
            // Acknowledged sessions are closed: no longer interrupted, still recent.
            await RecoveryJournal<State>.AcknowledgeAsync(fallback, "resin", options);
            Assert.Empty(RecoveryJournal<State>.FindInterrupted(root, "resin", options));
            // The acknowledged session is still listed among recent sessions.
            Assert.Single(RecoveryJournal<State>.FindRecent(root, "resin", options));
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }

    [Fact]
    public async Task Run_content_hash_requires_the_unchanged_input_manifest()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pelbetor-run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var manifest = new DatasetManifest { RawDataRoot = folder };
            // The returned hash is the one the run record binds to below.
            string hash = await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "input_manifest.json"), manifest);
            var run = new RunRecord { OutputDirectory = folder, InputManifestSha256 = hash };
            Assert.True(ScientificReviewProvenance.TryRunContentHash(run, out var content));
            // The content hash equals the fingerprint of the manifest object.
            Assert.Equal(TraceabilityService.ContentFingerprint(manifest), content);
            // One appended space changes the file bytes, so the stored hash no longer matches and
            // the content hash is refused.
            File.AppendAllText(Path.Combine(folder, "input_manifest.json"), " ");
            Assert.False(ScientificReviewProvenance.TryRunContentHash(run, out _));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A reference window of 12 acquisitions at 10 distinct b (two replicated), D = 0.25e-9 m²/s.</summary>
    private static ReferenceAttenuationReviewData ReferenceWindow()
    {
        // Levels 2 and 5 appear twice, giving 12 acquisitions at 10 distinct b values.
        int[] level = [0, 1, 2, 2, 3, 4, 5, 5, 6, 7, 8, 9];
        // The highest b is 9 × 1.5e9 = 13.5e9.
        double[] b = level.Select(k => k * 1.5e9).ToArray();
        // The signal is noise-free: at 13.5e9 it is 1000 · e^−3.375 ≈ 34.2.
        double[] signal = b.Select(v => 1000 * Math.Exp(-v * .25e-9)).ToArray();
        var spec = new ReferenceExtractionSpec { Protocol = ReferenceExtractionSpec.CurrentProtocol, CenterPpm = 0, HalfWidthPpm = .02 };
        int[] experiments = Enumerable.Range(1, 12).ToArray();
        var data = new ReferenceAttenuationReviewData
        {
            Spec = spec, IndicesZeroBased = [10, 11], Ppm = [.005, -.005], Weights = [.5, .5], Experiments = experiments, BSi = b,
            Signal = signal, NormalizationScale = 1000, NormalizedSignal = signal.Select(v => v / 1000).ToArray(),
            RowSigmaProxy = Enumerable.Repeat(.002, 12).ToArray(), SigmaProxy = .002,
            InputSetSha256 = SharedReferenceAttenuation.InputHash([]),
            FootprintSha256 = SharedReferenceAttenuation.FootprintHash(new ReferenceExtractionEvidence { Spec = spec, IndicesZeroBased = [10, 11], Ppm = [.005, -.005], Weights = [.5, .5], Experiments = experiments })
        };
        // The input hash covers the rest of the record, so it is filled in last through a `with`
        // copy.
        return data with { InputSha256 = ReferenceManualPointSelection.InputHash(data) };
    }

    [Fact]
    public void Manual_reference_mask_is_accepted_whole_and_refused_when_a_replicate_is_split()
    {
        var data = ReferenceWindow();
        var all = ReferenceManualPointSelection.Assess(data, data.Experiments, "all useful levels retained");
        Assert.True(all.Accepted, string.Join(",", all.GuardReasons));
        // The fitted D comes back as 0.25, matching the 0.25e-9 used to build the signal.
        Assert.Equal(.25, all.SelectedFit!.MeasuredD!.Value, 6);
        // The confirmed decision passes the independent archive validation of the same mask.
        var decision = ReferenceManualPointSelection.Confirm(data, all, "all useful levels retained");
        // The test expects this call not to throw.
        decision.ValidateArchiveBinding(data);
        // Dropping one of two replicates at the same b splits the group: diagnostic only.
        var split = ReferenceManualPointSelection.Assess(data, data.Experiments.Where(e => e != 4).ToArray(), "one replicate removed by hand");
        Assert.False(split.Accepted);
        Assert.Contains("partial-replicate-b-group", split.GuardReasons);
        // A mask that was not accepted cannot be confirmed.
        Assert.Throws<InvalidOperationException>(() => ReferenceManualPointSelection.Confirm(data, split, "one replicate removed by hand"));
    }

    [Fact]
    public void Research_rules_pick_the_warning_card_before_the_page_card()
    {
        // Page 3 with suspected convection must give the convection warning card.
        var convection = new ScientificHelpContext { HasSpectrum = true, CurrentPageIndex = 3, ConvectionDetectionStates = ["suspected"] };
        Assert.Equal("K040", ResearchKnowledgeRules.ContextualCard(convection, [], "en")?.Id);
        var quiet = new ScientificHelpContext { HasSpectrum = true, CurrentPageIndex = 3 };
        // Without the warning the page card is chosen, here in Spanish.
        Assert.Equal("K030", ResearchKnowledgeRules.ContextualCard(quiet, [], "es")?.Id);
    }

    [Fact]
    public void Embedded_data_is_read_by_its_readers()
    {
        // Grid methods and catalogue ids must be the same set; sorting makes order irrelevant.
        Assert.Equal(InversionSettings.GridMethods.OrderBy(m => m), InversionSettings.Catalogue.Select(m => m.Id).OrderBy(m => m));
        Assert.All(InversionSettings.GridMethods, m => Assert.Equal(m, InversionGuidance.Get(m).Id));
        // For CDCl3 at 298.15 K the estimate is flagged as coming from a deuterated analogue.
        var viscosity = SolventViscosity.Estimate("CDCl3", 298.15);
        Assert.True(viscosity.DeuteratedAnalogue);
        Assert.InRange(viscosity.MilliPascalSeconds!.Value, .5, .58);
        Assert.Null(SolventViscosity.Estimate("CDCl3", 400).MilliPascalSeconds); // outside the curve: not extrapolated
        // A null load error means the embedded region data was read.
        Assert.Null(StructuralRegions.LoadError);
        Assert.True(ResearchKnowledge.Corpus.Available);
    }
}
