/*
 * Tests several Prime services on data built in memory or in temporary folders: reference
 * preflight and discovery, gradient calibration, flow and component results, example archives,
 * option recipes, noise and kernel diagnostics, and review applications. Most tests use
 * SmallStudy, a sealed synthetic study with no originals. Any path that needs original files must
 * therefore either record an issue or throw. Temporary folders are removed in finally blocks even
 * when an assertion fails.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Prime;

/// <summary>The reference preflight, gradient calibration, conditional flow result, example library
/// and small recipe rules of Prime, on data made here.</summary>
public sealed class PrimePreflightAndCalibrationTests
{
    /// <summary>Two Lorentzian lines of D 0.8 and 2.1 (10⁻⁹ m²/s) over eight b values; synthetic, so no originals.</summary>
    private static PrimeStudy SmallStudy()
    {
        // 400 chemical-shift points run from 8.0 down to 0.0 ppm in steps of 8/399, about 0.02
        // ppm.
        var ppm = Enumerable.Range(0, 400).Select(i => 8.0 - 8.0 * i / 399).ToArray();
        // Eight b values from 0.2e9 to 3.7e9 s/m² in steps of 0.5e9. The D = 0.8 line falls from
        // exp(−0.16) ≈ 0.85 to exp(−2.96) ≈ 0.05 across them.
        var b = Enumerable.Range(0, 8).Select(i => 0.2e9 + i * 0.5e9).ToArray();
        // Lines at 6.0 and 2.0 ppm with half-width 0.01 ppm; the rows are experiments 20 to 27 at
        // gradients 10 % to 80 %.
        return new PrimeStudy
        {
            Name = "made by test", Synthetic = true, Ppm = ppm, BSi = b, TemperatureK = 298.15, EncodingEvidence = "test",
            Spectra = b.Select(bi => ppm.Select(x => 50 * Math.Exp(-bi * 0.8e-9) / (1 + Math.Pow((x - 6.0) / 0.01, 2)) + 30 * Math.Exp(-bi * 2.1e-9) / (1 + Math.Pow((x - 2.0) / 0.01, 2))).ToArray()).ToArray(),
            Rows = b.Select((_, i) => new AcquisitionRow { Experiment = 20 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "D2O", GradientPercent = 10 + 10 * i }).ToArray()
        }.Seal();
    }

    [Fact]
    public void PreflightScreensOwnRegionsAndBlocksLocalReferencesWithoutAnAdmissibleFit()
    {
        var study = SmallStudy();
        var options = new PrimeMapOptions();
        // The pairs are (ppm, half-width) regions of the study's own signals to screen, with no
        // reference in the options.
        var item = PrimeReferencePreflight.Analyze(study, options, "current", study.Name, [(6.0, 0.05), (2.0, 0.05)], CancellationToken.None);
        // Synthetic study: the reference window cannot be read from originals, which is an issue, not a crash.
        Assert.Null(item.TtmsData);
        Assert.NotEmpty(item.Issues);
        Assert.NotNull(item.DiffusionProposal);
        Assert.Equal([6.0, 2.0], item.DiagnosticPpm);
        // Only admissible signals are used. Sorted ascending, they must recover 0.8 within 0.05
        // and 2.1 within 0.1.
        var measured = item.DiffusionProposal!.Review.Signals.Where(s => s.IsAdmissible).Select(s => s.MeasuredD!.Value).Order().ToArray();
        Assert.Equal(2, measured.Length);
        Assert.Equal(0.8, measured[0], 0.05);
        Assert.Equal(2.1, measured[1], 0.1);

        // With nothing blocking, Assemble allows calculation, and the English summary reports 1/1.
        var free = PrimeReferencePreflight.Assemble([item], [], [], CancellationToken.None);
        Assert.True(free.CanCalculate);
        Assert.Contains("1/1", free.Summary("en"));

        // The options are changed only after the first item was analysed. Internal references are
        // turned on and no regions are given, so no reference can yield an admissible fit.
        options.Calibration.UseInternalReferences = true;
        var local = PrimeReferencePreflight.Analyze(study, options, "current", study.Name, [], CancellationToken.None);
        Assert.False(local.Ready);
        Assert.False(PrimeReferencePreflight.Assemble([local], [], [], CancellationToken.None).CanCalculate);
        // An archive that could not be read also blocks calculation.
        Assert.False(PrimeReferencePreflight.Assemble([item], [], ["unreadable archive"], CancellationToken.None).CanCalculate);
    }

    [Fact]
    public void RectangularPgseCalibrationPreviewsAndAppliesToADerivedCopyOnly()
    {
        var study = SmallStudy();
        var request = new GradientCalibrationRequest { Mode = GradientCalibrationMode.RectangularPgse, Gmax = 0.5, SmallDeltaMs = 2, DeltaMs = 50, Reviewed = true, Evidence = "Two rectangular pulses, Gmax measured with a water phantom at 298 K." };
        var preview = InstrumentConfiguration.Preview(study, request);
        // Worked value for the last row (80 %): g = 0.5·0.8, q = γ·g·δ with δ = 2 ms, b = q²·(Δ −
        // δ/3) with Δ = 50 ms. It is checked to a relative 1e-6.
        double g = 0.5 * 0.8, q = PelbeTor.Core.Analysis.ProbeCalibration.ProtonGamma * g * 2e-3;
        Assert.Equal(q * q * (50e-3 - 2e-3 / 3), preview.B[7], 1e-6 * preview.B[7]);
        // Apply returns a derived copy with the previewed b and a new fingerprint; the source
        // study keeps b[0] = 0.2e9.
        var derived = InstrumentConfiguration.Apply(study, preview);
        Assert.Equal(preview.B, derived.BSi);
        Assert.NotEqual(study.Fingerprint, derived.Fingerprint);
        derived.Validate();
        Assert.Equal(0.2e9, study.BSi[0]);
        // A preview made for one acquisition is not applied to another.
        Assert.Throws<InvalidOperationException>(() => InstrumentConfiguration.Apply(derived, preview));
        // The same request with too short an evidence text is refused already at preview.
        request.Evidence = "short";
        Assert.Throws<InvalidOperationException>(() => InstrumentConfiguration.Preview(study, request));

        // Solute mode: a documented D twice the measured one halves b.
        var solute = InstrumentConfiguration.Preview(study, new GradientCalibrationRequest { Mode = GradientCalibrationMode.Solute, Ppm = 6.0, HalfWidthPpm = 0.05, ExpectedD = 1.6, ReferenceTemperatureK = 298.15, Reviewed = true, Evidence = "Documented solute D in the same medium and temperature." });
        // The 6 ppm line measures D ≈ 0.8 against a documented 1.6. The factor is 0.8/1.6 = 0.5,
        // so b[3] = 1.7e9 becomes about 0.85e9, within 5 % of the original.
        Assert.Equal(study.BSi[3] / 2, solute.B[3], 0.05 * study.BSi[3]);

        // The protected experimental TBO encoding keeps its calibration.
        study.EncodingEvidence = "TBO_HDO_20260904_temperature_adjusted_v1";
        Assert.True(InstrumentConfiguration.ProtectedTbo(study));
        // The evidence is restored to the accepted text, so the refusal below can only come from
        // the protected encoding.
        request.Evidence = "Two rectangular pulses, Gmax measured with a water phantom at 298 K.";
        Assert.Throws<InvalidOperationException>(() => InstrumentConfiguration.Preview(study, request));
    }

    [Fact]
    public void ConditionalResultIsTheWeightedMeanOfTheExportedDistribution()
    {
        var folder = Directory.CreateTempSubdirectory("prime-flow-");
        try
        {
            // Columns are axis index, D and weight. The weighted mean is (1·1 + 2·3 + 4·0)/(1 + 3
            // + 0) = 1.75.
            File.WriteAllText(Path.Combine(folder.FullName, "distribuciones.csv"),
                "KernelAxis,ObservedDiffusion_1e9m2s,TotalDistribution\n0,1,1\n1,2,3\n2,4,0\n");
            // The smallest signal, diagnosis and audit needed: the audit holds one diagnosis, for
            // the signal label "δ 6 ppm".
            var signal = new FlowSignal("δ 6 ppm", 6, false, []);
            var diagnosis = new FlowDiagnosis(signal, [], [], "", "", "", [], 0, 0, "");
            var audit = new FlowAudit("resinatonce.flow.v6", DateTimeOffset.UtcNow, null!, [diagnosis], []);
            var study = SmallStudy();
            var result = ConditionalDiffusionResult.FromRevision(study, audit, new FlowInversionRequest("δ 6 ppm", "plug", 0.1, 10, 128, "note"), folder.FullName);
            Assert.Equal((1 * 1 + 2 * 3) / 4.0, result.MeanD, 12);
            Assert.Equal(study.Fingerprint, result.StudyFingerprint);
            // A request for a label the audit does not contain is refused.
            Assert.Throws<InvalidOperationException>(() => ConditionalDiffusionResult.FromRevision(study, audit, new FlowInversionRequest("other", "plug", 0.1, 10, 128, "note"), folder.FullName));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void ExampleArchivesAreReadOnlyWhenTheirPinMatches()
    {
        var folder = Directory.CreateTempSubdirectory("prime-examples-");
        try
        {
            var archive = Path.Combine(folder.FullName, "glucose.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("README.txt").Open())) writer.Write("Published example made by the test.");
                // An empty entry in a numbered folder stands for experiment data, so Files must
                // list it after the readme.
                zip.CreateEntry("10/acqus").Open().Dispose();
            }
            var list = Path.Combine(folder.FullName, "examples.json");
            // The archive is pinned by the SHA-256 of its bytes, written into examples.json with
            // the project's JSON options.
            File.WriteAllText(list, JsonSerializer.Serialize(new[] { new ResearchExample("Glucose", "glucose.zip", TraceabilityService.ComputeFileSha256(archive), "README.txt", false) }, PrimeJson.Options));
            var example = Assert.Single(ResearchLibrary.Load(list));
            var verified = ResearchLibrary.VerifyArchive(folder.FullName, example);
            Assert.Equal(["README.txt", "10/acqus"], ResearchLibrary.Files(verified));
            Assert.Equal("Published example made by the test.", ResearchLibrary.ReadText(verified, example.ReadmeEntry));
            // One appended byte breaks the pin, so verification must throw InvalidDataException.
            File.AppendAllText(archive, "x");
            Assert.Throws<InvalidDataException>(() => ResearchLibrary.VerifyArchive(folder.FullName, example));
            // A list file that does not exist loads as an empty library instead of throwing.
            Assert.Empty(ResearchLibrary.Load(Path.Combine(folder.FullName, "missing.json")));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void RecipeRulesForScreeningAndProjectionAxis()
    {
        var options = new PrimeMapOptions();
        // Solver.Attenuation stays null until a screening decay is set, and then it carries that
        // same value.
        Assert.Null(options.Solver.Attenuation);
        options.Screening.ContinuousMinimumDecay = 0.5;
        Assert.Equal(0.5, options.Solver.Attenuation!.ContinuousMinimumDecay);
        // 0.655 is shown as a percent with one decimal: comma separator for "es", point for "en".
        Assert.Equal("65,5", PrimeContinuousDecayRecipe.Percent(0.655, "es"));
        Assert.Equal("65.5", PrimeContinuousDecayRecipe.Percent(0.655, "en"));

        var projection = new DosyProjectionOptions { DecompositionProtocol = DosyProjectionOptions.AuditedLateralModesProtocol };
        // ProjectionForAxis returns a copy: for "ZenteTix" it sets PreserveMolecularProtocol, the
        // input stays null, and "DOSY" clears it again.
        var molecular = PrimeMapOptions.ProjectionForAxis(projection, "ZenteTix");
        Assert.True(molecular.PreserveMolecularProtocol);
        Assert.Null(projection.PreserveMolecularProtocol);
        Assert.Null(PrimeMapOptions.ProjectionForAxis(molecular, "DOSY").PreserveMolecularProtocol);
    }

    [Fact]
    public void DiscoveryFindsTheCatalogueStandardAndOnlyAConfirmedCandidateBecomesAReference()
    {
        // 800 points from 8.0 to −0.5 ppm (steps of about 0.0106 ppm), so the 0.06 ppm line with
        // half-width 0.004 lies inside the axis. A sine ripple of 1e-3 adds small noise-like
        // structure.
        var ppm = Enumerable.Range(0, 800).Select(i => 8.0 - 8.5 * i / 799).ToArray();
        var b = Enumerable.Range(0, 8).Select(i => 0.2e9 + i * 0.5e9).ToArray();
        var study = new PrimeStudy
        {
            Name = "TTMS in CDCl3", Synthetic = true, Ppm = ppm, BSi = b, TemperatureK = 298.15,
            Spectra = b.Select(bi => ppm.Select(x => 40 * Math.Exp(-bi * 1.2e-9) / (1 + Math.Pow((x - 0.06) / 0.004, 2)) + 60 * Math.Exp(-bi * 0.4e-9) / (1 + Math.Pow((x - 3.5) / 0.01, 2))
                + 1e-3 * Math.Sin(x * 1e3)).ToArray()).ToArray(),
            Rows = b.Select((_, i) => new AcquisitionRow { Experiment = 1 + i, TemperatureK = 298.15, Nucleus = "1H", Solvent = "CDCl3" }).ToArray()
        }.Seal();
        // Viscosity in Pa·s. The expected D for the catalogue entry is
        // Calibration.ExpectedDiffusion at radius 3.65 Å, 298.15 K and this viscosity.
        var calibration = new CalibrationSettings { ViscosityAtAcquisitionPas = 5.4e-4 };
        var found = ReferenceDiscovery.Scan(study, calibration, CancellationToken.None);
        var ttms = Assert.Single(found, c => c.CatalogueId == "ttms-lab");
        Assert.True(ttms.FitAccepted);
        Assert.Equal("ok", ttms.Tone);
        Assert.Equal(1.2, ttms.MeasuredD!.Value, 0.05);
        Assert.Equal(Calibration.ExpectedDiffusion(3.65, 298.15, 5.4e-4), ttms.ExpectedD!.Value, 1e-9);
        // Confirm refuses while the review flag is false. With true it returns a reviewed region
        // that carries the catalogue id and the expected D.
        Assert.Throws<InvalidOperationException>(() => ReferenceDiscovery.Confirm(study, ttms, calibration, false, null));
        var region = ReferenceDiscovery.Confirm(study, ttms, calibration, true, null);
        Assert.True(region.Reviewed);
        Assert.Equal("ttms-lab", region.CatalogueId);
        Assert.Equal(ttms.ExpectedD!.Value, region.ExpectedDAtAcquisition, 12);
    }

    [Fact]
    public void ComponentRevisionReusesTheInversionAndMomentsNeedAMassAxisAndResponse()
    {
        var study = SmallStudy();
        // 96 log-spaced D values from 0.05 to 20. The weights form two peaks in ln D, at 0.3 and
        // at 3.0, the second at 0.6 height.
        var d = Enumerable.Range(0, 96).Select(i => Math.Exp(Math.Log(0.05) + (Math.Log(20) - Math.Log(0.05)) * i / 95)).ToArray();
        var weights = d.Select(x => Math.Exp(-Math.Pow(Math.Log(x / 0.3), 2) / 0.02) + 0.6 * Math.Exp(-Math.Pow(Math.Log(x / 3.0), 2) / 0.02)).ToArray();
        var source = new RegionDistribution
        {
            StudyFingerprint = study.Fingerprint, Ppm = 6, HalfWidth = 0.05, MeasuredD = d, CalibratedD = d, Weights = weights,
            Observed = new double[study.Spectra.Length], Prediction = new double[study.Spectra.Length], Summary = "source"
        };
        // The revision gets its own Id and copies the weights, and the source keeps null
        // Components. Separation must find two eligible components away from the axis boundary.
        var revision = RegionComponentRevision.Create(study, source, 4, CancellationToken.None);
        Assert.NotEqual(source.Id, revision.Id);
        Assert.Null(source.Components);
        Assert.Equal(weights, revision.Weights);
        Assert.Equal(2, revision.Components!.Separation.Components.Count(c => c.Eligible && !c.Boundary));

        // With no mass axis every row reports the code "no-mass-axis".
        Assert.All(PrimeArchivedResults.ComponentRows(revision, study, "en"), r => Assert.Equal("no-mass-axis", r.MissingCode));
        // The mass axis is M = 1e4/D², so D = 0.3 gives about 1.1e5 and D = 3 gives about 1.1e3.
        // With a "number" response basis both components get complete moments.
        revision.MassAxis = d.Select(x => 1e4 / (x * x)).ToArray();
        revision.MassSettings.ResponseBasis = "number";
        var rows = PrimeArchivedResults.ComponentRows(revision, study, "en").Where(r => r.HasCompleteMoments).ToArray();
        Assert.Equal(2, rows.Length);
        Assert.All(rows, r => Assert.True(r.Pdi >= 1 && r.Mw >= r.Mn));
        // An unknown response basis leaves every row without complete moments.
        revision.MassSettings.ResponseBasis = "unknown";
        Assert.All(PrimeArchivedResults.ComponentRows(revision, study, "es"), r => Assert.False(r.HasCompleteMoments));
    }

    [Fact]
    public void ReceiverNoiseIsReadFromTheFidTail()
    {
        var folder = Directory.CreateTempSubdirectory("prime-noise-");
        try
        {
            var experiment = Directory.CreateDirectory(Path.Combine(folder.FullName, "7")).FullName;
            // A minimal acqus for 4096 points, consistent with the little-endian int32 samples
            // written below.
            File.WriteAllText(Path.Combine(experiment, "acqus"), "##TITLE= acqus\n##$TD= 4096\n##$DTYPA= 0\n##$GRPDLY= 0\n##$BYTORDA= 0\n##END=\n");
            var random = new Random(7);
            // Box–Muller normal deviate. Using 1 − NextDouble keeps the logarithm's argument above
            // zero.
            double Gauss() => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            var bytes = new byte[4096 * 4];
            for (int i = 0; i < 4096; i++)
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), (int)Math.Round(1e5 * Math.Exp(-i / 200.0) + 50 * Gauss()));
            File.WriteAllBytes(Path.Combine(experiment, "fid"), bytes);
            var audit = ReceiverNoiseDiagnostics.Compute(folder.FullName, 7, 0.75);
            Assert.True(audit.Verified, audit.Review);
            Assert.Equal(50.0, audit.Sigma, 5.0);
            Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(experiment, "fid")), audit.Fid.Sha256);
            // The same call with 0.2 as the third argument is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => ReceiverNoiseDiagnostics.Compute(folder.FullName, 7, 0.2));
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void ResearchKernelIsInvertedAsSupplied()
    {
        // 40 log-spaced D values from 0.1 to 10; axis[20] is about 1.06.
        var axis = Enumerable.Range(0, 40).Select(i => Math.Exp(Math.Log(0.1) + (Math.Log(10) - Math.Log(0.1)) * i / 39)).ToArray();
        var b = Enumerable.Range(0, 16).Select(i => 0.05 + i * 0.2).ToArray();
        var kernel = b.Select(x => axis.Select(d => Math.Exp(-x * d)).ToArray()).ToArray();
        // The observation is exactly twice column 20 of the kernel, so the peak must land within
        // 18 to 22 and the residual norm must stay under 0.05.
        var observed = b.Select(x => 2 * Math.Exp(-x * axis[20])).ToArray();
        var research = new ResearchKernel { Name = "test", Evidence = "made by the test", Axis = axis, Kernel = kernel, Observed = observed };
        var result = research.Solve(CancellationToken.None);
        int peak = Array.IndexOf(result.Distribution, result.Distribution.Max());
        Assert.InRange(peak, 18, 22);
        Assert.True(result.ResidualNorm < 0.05);
        // An empty evidence text is enough to make Solve refuse.
        research.Evidence = "";
        Assert.Throws<InvalidOperationException>(() => research.Solve(CancellationToken.None));
    }

    [Fact]
    public void AssignedMomentsUseTheContractResponseAndProductsStayOutOfTheAcquisition()
    {
        // Worked moments with masses 1 and 3 and number response [1, 1]: Mn = (1 + 3)/2 = 2 and Mw
        // = (1² + 3²)/(1 + 3) = 2.5.
        var contract = DistributionMeasure.FromIntegrated([1, 3], [5, 7], "M", "Da", "arbitrary-response", "number", 0);
        var moments = PrimeDistributionContracts.AssignedMoments(contract, [1, 1], 0);
        Assert.Equal(2, moments.Mn!.Value, 9);
        Assert.Equal(2.5, moments.Mw!.Value, 9);
        // A response array shorter than the two bins is refused.
        Assert.Throws<InvalidDataException>(() => PrimeDistributionContracts.AssignedMoments(contract, [1], 0));

        var session = new PrimeSession { Study = SmallStudy() };
        var root = Path.Combine(Path.GetTempPath(), "acquisition-" + Guid.NewGuid().ToString("N"));
        session.FlowCorrectionFolder = Path.Combine(Path.GetTempPath(), "results");
        // A flow-correction folder outside the acquisition root passes; one inside the root is
        // refused below.
        PrimeResultProducts.Validate(root, session);
        session.FlowCorrectionFolder = Path.Combine(root, "ConvectionRevisions");
        Assert.Throws<InvalidDataException>(() => PrimeResultProducts.Validate(root, session));
    }

    [Fact]
    public void MapSupplementsAreTheActiveMapLocalApplicationsAtAMapColumn()
    {
        // Applications are matched by this 64-character context; the different 64-character
        // context below matches nothing.
        string context = new('c', 64);
        var b = Enumerable.Range(0, 8).Select(i => 0.2e9 + i * 0.5e9).ToArray();
        var signal = new WorkbenchSignal(b, b.Select(x => Math.Exp(-x * 1e-9)).ToArray(), Ppm: 6.0);
        var input = new QnmrInput(2, 1, 4, 2, 0.01, 0.9, null, true, true, true, "test protocol");
        var review = ScientificReviewRecord.Create("qnmr", signal, new JobReview<QnmrInput, QnmrResult>(input, QuantitativeNmr.Calculate(input)), false, context)
            .Accept("Accepted by the test reviewer.");
        var application = ScientificReviewApplications.Append([], [review], review, context, "map-local", "Applied to the map column by the test.");
        // Column 1 of the map is 6.0 ppm, the signal's shift, so only that column yields the
        // supplement; column 0 (5.0 ppm) yields none.
        var map = new DosyMapResult { Ppm = [5.0, 6.0, 7.0] };
        Assert.Equal(application.Id, Assert.Single(ScientificWorkflowAdvice.ExactMapSupplements([review], [application], context, null, map, 1)).Id);
        Assert.Empty(ScientificWorkflowAdvice.ExactMapSupplements([review], [application], context, null, map, 0));
        Assert.Equal(1, ScientificWorkflowAdvice.ExactMapSupplementCount([review], [application], context, null, map));
        Assert.Equal(0, ScientificWorkflowAdvice.ExactMapSupplementCount([review], [application], new string('d', 64), null, map));
        // Selecting at 6.0 ppm gives one fact describing the qnmr review; at 2.0 ppm it gives
        // none.
        var facts = ScientificWorkflowAdvice.Select([review], [application], context, "en", 6.0, null);
        Assert.Single(facts);
        Assert.Contains("qnmr", ScientificWorkflowAdvice.Describe(facts, "en"));
        Assert.Empty(ScientificWorkflowAdvice.Select([review], [application], context, "en", 2.0, null));
    }

    [Fact]
    public void TtmsArchiveNeedsAcknowledgementAndOriginals()
    {
        var study = SmallStudy();
        var reference = new ReferenceRegion { Name = "TTMS", CatalogueId = "ttms-lab", Ppm = 0.06, HalfWidthPpm = 0.02, RadiusAngstrom = 3.65 };
        // A justification that is too short, and then a false acknowledgement, are each refused
        // before the synthetic study is checked.
        Assert.Throws<InvalidOperationException>(() => PrimeTtmsReferenceArchives.Prepare(study, new CalibrationSettings(), reference, "tester", "too short", true, CancellationToken.None));
        Assert.Throws<InvalidOperationException>(() => PrimeTtmsReferenceArchives.Prepare(study, new CalibrationSettings(), reference, "tester", "Identity confirmed from the bottle label.", false, CancellationToken.None));
        // A synthetic study has no original acquisition to archive a reference from.
        Assert.Throws<InvalidOperationException>(() => PrimeTtmsReferenceArchives.Prepare(study, new CalibrationSettings(), reference, "tester", "Identity confirmed from the bottle label.", true, CancellationToken.None));
        // The linked reference file does not exist, so link validation must throw
        // InvalidDataException.
        var missing = new ReferenceInputHash(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttms-reference.prime.json"), new string('0', 64));
        Assert.Throws<InvalidDataException>(() => PrimeTtmsReferenceArchives.ValidateLinks([missing]));
    }
}
