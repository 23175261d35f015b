/*
 * Runs the workbench's Core services on values made in each test. They compare resin lots,
 * separate overlapping components and integrate qNMR, and they benchmark resolution and estimate
 * procedure uncertainty. Each test checks the computed numbers and also that every service refuses
 * input whose review flag or requirements are missing. The last test wraps a qNMR result in a
 * review record and checks whether its description binds it to the current acquisition.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace PelbeTor.Core.Tests.Workbench;

/// <summary>
/// The Core services the scientific workbench's pages call (lots, overlap, resolution, qNMR
/// integral and amount, procedure uncertainty, review report), on data made here.
/// </summary>
public sealed class WorkbenchJobsTests
{
    /// <summary>
    /// Each lot has two features: aromatic equals the value, and aliphatic is 2 + value/10. Its
    /// preparation id is "prep-" plus the lot id, so different lots count as independent
    /// preparations.
    /// </summary>
    static SampleFingerprint Lot(string id, double value) =>
        new(id, "prep-" + id, "PS", "1H", "CDCl3", "protocol-1", 298, 0.01, ["aromatic", "aliphatic"], [value, 2.0 + value / 10]);

    [Fact]
    public void LotComparisonFlagsAnOutlyingFeatureAndRefusesRepeatedPreparations()
    {
        // The controls 1.00, 1.02 and 0.98 have an aromatic mean of 1.00, so a new lot at 1.5
        // gives a z-score above 3 and is flagged.
        var controls = new[] { Lot("a", 1.00), Lot("b", 1.02), Lot("c", 0.98) };
        var review = ResinLotAnalysis.Compare(Lot("new", 1.5), controls, 3);
        Assert.Equal(3, review.IndependentPreparations);
        var aromatic = review.Features.Single(f => f.Feature == "aromatic");
        Assert.Equal(1.0, aromatic.ReferenceMean, 12);
        Assert.True(aromatic.ZScore > 3);
        Assert.True(aromatic.RequiresReview);
        // A new lot at 1.01 flags no feature.
        Assert.DoesNotContain(ResinLotAnalysis.Compare(Lot("new", 1.01), controls, 3).Features, f => f.RequiresReview);
        // Two ramps of one preparation are not independent controls.
        var repeated = new[] { Lot("a", 1.00), Lot("b", 1.02) with { PreparationId = "prep-a" }, Lot("c", 0.98) };
        Assert.Throws<ArgumentException>(() => ResinLotAnalysis.Compare(Lot("new", 1.5), repeated, 3));
        // Two controls are refused when the call passes 3.
        Assert.Throws<ArgumentException>(() => ResinLotAnalysis.Compare(Lot("new", 1.5), controls[..2], 3));
    }

    [Fact]
    public void OverlapSeparationRecoversAnchoredAreasAndConservesObservedArea()
    {
        double[] b = [0, 2e8, 4e8, 8e8, 1.2e9, 1.6e9, 2.4e9, 3.2e9];
        double[] ppm = [7.9, 7.85, 7.8, 7.75, 7.7];
        double[] slow = [0.1, 0.8, 1.0, 0.8, 0.1], fast = [0.3, 0.5, 0.2, 0.1, 0.05];
        // Component A has twice the slow shape and decays with D = 0.3; component B has the fast
        // shape and decays with D = 1.3 (D in 1e-9 m²/s).
        var spectra = b.Select(x => ppm.Select((_, i) => 2 * slow[i] * Math.Exp(-x * 0.3e-9) + fast[i] * Math.Exp(-x * 1.3e-9)).ToArray()).ToArray();
        var input = new OverlapInput(b, ppm, spectra, [0.3, 1.3], ["DOSY of pure A", "DOSY of pure B"], "prep-1", true);
        var result = QuantitativeOverlap.Fit(input);
        // Component A's area at b = 0 is twice the integral of the slow shape.
        Assert.Equal(2 * QuantitativeOverlap.Integrate(ppm, slow), result.ComponentAreasAtZeroB[0], 6);
        Assert.Equal(QuantitativeOverlap.Integrate(ppm, fast), result.ComponentAreasAtZeroB[1], 6);
        Assert.True(result.RelativeResidual < 1e-6);
        for (int i = 0; i < b.Length; i++)
            Assert.Equal(result.ObservedAreas[i], result.PredictedAreas[i] + result.UnassignedAreas[i], 9);
        // Without the stationarity review the separation is refused.
        Assert.Throws<ArgumentException>(() => QuantitativeOverlap.Fit(input with { StationarySampleConfirmed = false }));
    }

    [Fact]
    public void QuantitativeIntegralAndAmountFollowTheTrapezoidAndPurityRules()
    {
        // The trapezoid over descending ppm [2, 1] with heights [1, 3] has width 1 and mean height
        // 2, giving 2. The same data on an ascending axis is refused.
        Assert.Equal(2, QuantitativeOverlap.Integrate([2, 1], [1, 3]), 12);
        Assert.Throws<ArgumentException>(() => QuantitativeOverlap.Integrate([1, 2], [1, 3]));
        var input = new QnmrInput(2, 1, 4, 2, 0.01, 0.9, 0.1, true, true, true, "test protocol");
        var result = QuantitativeNmr.Calculate(input);
        Assert.Equal(0.009, result.AmountMol, 12);
        // The concentration of 0.09 is the 0.009 mol amount divided by 0.1, the seventh argument.
        Assert.Equal(0.09, result.ConcentrationMolPerLiter!.Value, 12);
        // The amount is refused when relaxation has not been reviewed.
        Assert.Throws<ArgumentException>(() => QuantitativeNmr.Calculate(input with { RelaxationReviewed = false }));
    }

    [Fact]
    public void SpectralResolutionStudyCountsRecoveriesPerCase()
    {
        // A 64-point grid and 200 iterations keep the benchmark short.
        var method = ScientificReliability.Defaults("train"); method.GridSize = 64; method.MaxIterations = 200;
        double[] b = Enumerable.Range(0, 12).Select(i => i * 2.5e8).ToArray();
        // There is one case and two repetitions, so the run gives two trials and a single summary.
        var input = new ResolutionBenchmarkInput(b, [method], 0.3, [4], [1], [200], Repetitions: 2);
        var result = ScientificResolutionBenchmark.Run(input);
        Assert.True(result.Synthetic);
        Assert.Equal(2, result.Trials.Length);
        var summary = Assert.Single(result.Summaries);
        Assert.Equal(2, summary.Trials);
        Assert.Equal(result.Trials.Count(t => t.Recovered), summary.Recoveries);
        // The Wilson lower 95 % bound lies between 0 and the observed recovery fraction.
        Assert.InRange(summary.WilsonLower95, 0, summary.RecoveryFraction);
        // A slow truth outside the measured-D grid cannot be benchmarked.
        Assert.Throws<ArgumentException>(() => ScientificResolutionBenchmark.Run(input with { SlowD = 4 }));
    }

    [Fact]
    public void ProcedureUncertaintyPublishesNoIntervalWithoutReviewedNoise()
    {
        // Ten b values from 0 to 2.7e9, and the signal decays as exp(−b·0.5e-9).
        double[] b = Enumerable.Range(0, 10).Select(i => i * 3e8).ToArray();
        var signal = new WorkbenchSignal(b, b.Select(x => Math.Exp(-x * 0.5e-9)).ToArray());
        var request = new ProcedureUncertaintyRequest
        {
            Signal = signal, Candidates = [ScientificReliability.Defaults("train")], Samples = 32,
            Evidence = "frozen test recipe", FrozenPreprocessingReviewed = true
        };
        var result = ScientificUncertainty.Procedure(request);
        // Without reviewed noise the procedure is incomplete: it runs no trials, publishes no
        // intervals and states a limitation.
        Assert.False(result.Complete);
        Assert.Empty(result.Trials);
        Assert.Empty(result.Intervals);
        Assert.Contains(result.Limitations, l => l.StartsWith("Noise is unknown", StringComparison.Ordinal));
        // Asking for 8 samples is refused, where 32 was accepted.
        Assert.Throws<ArgumentException>(() => ScientificUncertainty.Procedure(request with { Samples = 8 }));
    }

    [Fact]
    public void ReviewReportNamesTheJobAndWhetherItBelongsToTheCurrentAcquisition()
    {
        var input = new QnmrInput(2, 1, 4, 2, 0.01, 0.9, null, true, true, true, "test protocol");
        // Two 64-character ids: the review is created for the first, and the second stands for a
        // different acquisition.
        string acquisition = new('a', 64), other = new('b', 64);
        var review = ScientificReviewRecord.CreateForAcquisition("qnmr", acquisition, new JobReview<QnmrInput, QnmrResult>(input, QuantitativeNmr.Calculate(input)));
        Assert.True(JsonSerializer.Serialize(review.Result).Contains("amountMol", StringComparison.OrdinalIgnoreCase));
        // The English description starts with the job name and a " · " separator. It states
        // whether the review is bound to the acquisition passed in and includes the result hash.
        string current = ScientificReviewReporting.Describe(review, acquisition, "en");
        Assert.StartsWith("qnmr · ", current);
        Assert.Contains("Bound to the current acquisition.", current);
        Assert.Contains(review.ResultHash, current);
        Assert.Contains("Not from the current acquisition", ScientificReviewReporting.Describe(review, other, "en"));
        Assert.Throws<ArgumentException>(() => ScientificReviewReporting.Describe(review, acquisition, "fr"));
    }
}
