/*
 * Classifies a flow diagnosis by comparing the held-out error of a no-flow null model with the
 * best converged convection model. Evaluate first runs gates on encoding, signal, ramp count,
 * encoding sensitivity, attenuation and null reliability; each failed gate returns early with a
 * limitation tag. Otherwise it computes relative gain, extraction disagreement and
 * imaginary-channel residual, then picks supported, clear or inconclusive. Every result carries
 * the accumulated limitation strings through the local Out helper, which also copies the diagnosis
 * trend range.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Lets the NaN metrics left by early exits serialize as named literals instead of failing.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowDetectionEvidence(
    string State,
    string NullModel,
    double NullHeldRmse,
    double FlowHeldRmse,
    double FlowGain,
    double DRange,
    double ExtractionChange,
    double ComplexMismatch,
    string[] Limitations)
{
    public const string Clear = "no_detectable_convection";
    public const string Supported = "convection_supported";
    public const string Unresolved = "inconclusive";

    /// <summary>
    /// True only for the clear state; inconclusive and insufficient_evidence both give false.
    /// </summary>
    public bool NoCorrectionIndicated => State == Clear;
}

/// First detector: constrained flow statistics with non-unique displacement, extraction, dispersion and unsteady-heating alternatives preserved.
public static class FlowDetection
{
    public const double TrendReview = 0.10;
    public const double AdequateShapeRmse = 0.02;
    public const double MinimumGain = 0.25; // material nested-family improvement
    public const double MinimumAbsoluteGain = 0.005;

    public static FlowDetectionEvidence Evaluate(FlowDiagnosis d)
    {
        var r = d.Input.Ramps;
        // These three tags are attached to every result, supported ones included.
        var limitations = new List<string> { "detection_limit_not_quantified", "not_unique_cause", "correction_separate" };
        if (r.Any(x => !x.NoiseVerified)) limitations.Add("noise_precision_pending");
        if (r.Any(x => x.EncodingCompatibility == "heterogeneous_encoding_first_moment_unverified"))
        { limitations.Add("heterogeneous_encoding_first_moment_unverified"); return Out(FlowDetectionEvidence.Unresolved); }
        if (d.Reasons.Contains("insufficient_signal_or_encoding")) return Out("insufficient_evidence");
        // Rounding to six decimals merges near-equal deltas, so deltas 0.01, 0.01 and 0.02 count
        // as two and stop here.
        if (r.Select(x => Math.Round(x.DeltaSeconds, 6)).Distinct().Count() < 3 || d.Models.Length == 0 || r.Any(x => x.Imaginary is null))
        { limitations.Add("insufficient_comparison"); return Out(FlowDetectionEvidence.Unresolved); }
        if (r.All(x => x.MomentVerified && x.U.All(v => Math.Abs(v) < 1e-10)))
        { limitations.Add("flow_encoding_insensitive"); return Out(FlowDetectionEvidence.Unresolved); }
        // Any single ramp whose real signal spans less than 0.15, such as 1.0 down to 0.9, stops
        // evaluation.
        if (r.Any(x => x.Real.Max() - x.Real.Min() < .15))
        {
            limitations.Add("insufficient_attenuation");
            return Out(FlowDetectionEvidence.Unresolved);
        }

        // Requires a model named diffusion_only; it serves as the fallback null.
        var diffusion = d.Models.First(m => m.Model == "diffusion_only");
        var nullUsable = d.NoFlow is not null
            && d.NoFlow.Reliable
            && diffusion.Converged && !diffusion.AtBoundary && diffusion.LeaveOut.All(x => double.IsFinite(x.D));
        if (!nullUsable)
        {
            limitations.Add("null_model_unreliable");
            return Out(FlowDetectionEvidence.Unresolved);
        }

        double diffusionHeld = ConvectionDiagnostics.Rms(diffusion.LeaveOut.Select(x => x.HeldRmse));
        // The common-distribution null is chosen only when its held RMSE beats diffusion by more
        // than 1e-5.
        bool directUsable = d.NoFlow!.HeldRmse + 1e-5 < diffusionHeld;
        double nullHeld = directUsable ? d.NoFlow!.HeldRmse : diffusionHeld;
        string nullName = directUsable ? "common_distribution" : "diffusion_only";
        var convectionModels = d.Models
            .Where(m => m.Model != "diffusion_only" && m.Converged && !m.AtBoundary
                         && m.LeaveOut.Length == r.Length && m.LeaveOut.All(x => double.IsFinite(x.D)))
            .ToArray();
        double convectionHeld = convectionModels.Length != 0 ? convectionModels.Min(m => ConvectionDiagnostics.Rms(m.LeaveOut.Select(x => x.HeldRmse))) : double.NaN;
        // With no usable convection model the gain is 0, and the 1e-12 floor avoids dividing by
        // zero; nullHeld 0.04 and convectionHeld 0.028 give 0.30.
        double gain = double.IsFinite(convectionHeld) ? Math.Max(0, 1 - convectionHeld / Math.Max(nullHeld, 1e-12)) : 0;
        var anchorTargets = r.Select((x, i) =>
        {
            try
            {
                var alone = NativeScience.Fit(x.BScaled, x.NarrowReal, true);
                // Refits each ramp on its own narrow real data and measures the relative deviation
                // of the decay from DReal; a failed fit gives infinity, which makes extraction
                // infinite and material true.
                return Math.Abs(alone.Decay / d.Ramps[i].DReal - 1);
            }
            catch (InvalidDataException)
            {
                return double.PositiveInfinity;
            }
        });
        double extraction = Math.Max(anchorTargets.ToArray().Max(), d.Ramps.Max(x => Math.Abs(x.DProcessed / x.DReal - 1)));
        double complex = r.Max(x => ConvectionDiagnostics.Rms(x.Imaginary));
        bool supportedGain = gain >= MinimumGain && (nullHeld - convectionHeld) >= MinimumAbsoluteGain;
        bool unresolvedTrend = d.Reasons.Contains("temperature_not_stationary") || d.Reasons.Contains("within_ramp_temperature_drift");
        // A conflict is material when extraction exceeds 20 percent, grid and fit RMSE differ by
        // more than 0.005, or a temperature trend reason is present.
        bool material = (extraction > .20 || Math.Abs(d.NoFlow.Fit.Rmse - d.NoFlow.GridRmse) > MinimumAbsoluteGain) || unresolvedTrend;
        if (d.Reasons.Contains("leave_one_ramp_out_unstable_possible_nonstationary_flow")) limitations.Add("leave_one_ramp_out_unstable_possible_nonstationary_flow");
        if (material) limitations.Add("extraction_grid_or_temperature_conflict");
        // Ramps are sorted by DeltaMs, and DMagnitude must rise strictly at each step; equal
        // neighbours fail.
        bool monotone = d.Ramps.OrderBy(x => x.DeltaMs).Zip(d.Ramps.OrderBy(x => x.DeltaMs).Skip(1), (a, b) => b.DMagnitude > a.DMagnitude).All(x => x);
        bool repeatedSign = d.Ramps.Count(x => x.NoiseVerified && x.NegativeEchoes > 0) >= 2;
        // && binds tighter than ||, so repeated negative echoes with sufficient gain are enough on
        // their own.
        if (!material && supportedGain && (d.TrendRelativeRange > TrendReview && monotone || repeatedSign))
            return Out(FlowDetectionEvidence.Supported, nullName, nullHeld, convectionHeld, gain, extraction, complex);
        bool shapeAdequate = nullHeld <= AdequateShapeRmse && (directUsable ? d.NoFlow.Fit.Rmse : diffusion.Rmse) <= AdequateShapeRmse;
        // Stable means trend range at most 0.10, or a direct null held RMSE below min(0.01, 0.75 ×
        // diffusion held).
        bool stable = d.TrendRelativeRange <= TrendReview || directUsable && d.NoFlow.HeldRmse < Math.Min(.01, .75 * diffusionHeld);
        if (!material && !supportedGain && !repeatedSign && shapeAdequate && complex <= AdequateShapeRmse && stable)
            return Out(FlowDetectionEvidence.Clear, nullName, nullHeld, convectionHeld, gain, extraction, complex);
        limitations.Add("competing_explanations_or_structured_residuals");
        return Out(FlowDetectionEvidence.Unresolved, nullName, nullHeld, convectionHeld, gain, extraction, complex);

        // Defaults of NaN mark metrics that an early exit never computed.
        FlowDetectionEvidence Out(string state, string name = "", double n = double.NaN, double f = double.NaN, double gain = double.NaN, double extraction = double.NaN, double complex = double.NaN)
            => new(state, name, n, f, gain, d.TrendRelativeRange, extraction, complex, limitations.ToArray());
    }
}
