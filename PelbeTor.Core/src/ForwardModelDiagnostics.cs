/*
 * Recomputes the forward prediction from amplitude weights, measures how far a supplied prediction
 * departs from it, and merges that with residual and noise diagnostics from
 * ForwardResidualDiagnostics and kernel endpoint checks into one ResidualSupportReview. Analyze
 * builds the review. Validate rebuilds it from the same inputs and compares hashes, so any change
 * to the operator, weights, prediction or convergence flag makes a saved review fail.
 */
using System.Linq;

namespace PelbeTor.Core;

public static class ForwardModelDiagnostics
{
    public static void Validate(ForwardObservationModel model, double[] weights, double[] prediction, bool? converged, ResidualSupportReview review, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        ct.ThrowIfCancellationRequested();
        // The revision is copied from the saved review so that only the recomputed content decides
        // whether the hashes match.
        var expected = Analyze(model, weights, prediction, converged, ct) with { Revision = review.Revision };
        if (ScientificReliability.Hash(expected) != ScientificReliability.Hash(review)) throw new InvalidDataException("Saved forward/residual/noise diagnosis is inconsistent with its measured operator, amplitudes, prediction or evidence; reprocess into a new revision.");
    }

    public static ResidualSupportReview Analyze(ForwardObservationModel model, double[] weights, double[] prediction, bool? converged, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model); ct.ThrowIfCancellationRequested(); model.Validate(); ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(weights); ArgumentNullException.ThrowIfNull(prediction);
        if (model.Observed is null) throw new ArgumentException("Signed observations are required for a residual diagnosis.");
        var expectedPrediction = model.Predict(weights, ct);
        // The common scale is the largest magnitude in either prediction, or 0 when both are
        // empty; dividing by it keeps the squares below from overflowing.
        var scale = expectedPrediction.Concat(prediction).Select(Math.Abs).DefaultIfEmpty(0).Max();
        // When a - b overflows, each value is scaled before subtracting.
        double scaledRelativeMismatch(double a, double b) => Math.Pow(double.IsFinite(a - b) ? (a - b) / scale : a / scale - b / scale, 2);
        var predictionRelativeMismatch = scale > 0 ? Math.Sqrt(expectedPrediction.Zip(prediction, scaledRelativeMismatch).Sum()) : 0;
        var scaledNorm = scale > 0 ? Math.Sqrt(expectedPrediction.Sum(a => Math.Pow(a / scale, 2))) : 0.0;
        // Example: expected [2, 0] and returned [1, 0] give scale 2, scaled mismatch 0.5, scaled
        // norm 1 and relative mismatch 0.5. When the expected norm is zero, the scaled absolute
        // mismatch is reported instead.
        var relativeMismatch = scaledNorm > 0 ? predictionRelativeMismatch / scaledNorm : predictionRelativeMismatch;
        var expectedScale = expectedPrediction.Max(Math.Abs);
        double? reportedRelativeMismatch = relativeMismatch;
        // This fallback runs when the expected norm underflowed to zero or the ratio is not
        // finite. The result becomes null when the ratio exceeds the largest binary64 value.
        if (predictionRelativeMismatch > 0 && expectedScale > 0 && (scaledNorm == 0 || !double.IsFinite(reportedRelativeMismatch.Value)))
        {
            var expectedScaledLogNorm = Math.Log(Math.Sqrt(expectedPrediction.Sum(a => Math.Pow(a / expectedScale, 2))));
            // Scale each factor in log space: the true ratio can be finite although
            // either measure is outside binary64.
            var expectedLogRatio = Math.Log(predictionRelativeMismatch) + Math.Log(scale) - expectedScaledLogNorm - Math.Log(expectedScale);
            reportedRelativeMismatch = expectedLogRatio <= Math.Log(double.MaxValue) ? Math.Exp(expectedLogRatio) : null;
        }
        // Normalization counts as reviewed only when noise is reviewed and either the unit is not
        // "ratio" with no trace step mentioning normalization, or a normalization provenance is
        // given.
        var normalizationReviewed = model.Noise.Reviewed && (model.AmplitudeUnit != "ratio" && model.ProcessingTrace.All(operation => !operation.Contains("normaliz", StringComparison.OrdinalIgnoreCase)) || !string.IsNullOrWhiteSpace(model.Noise.NormalizationProvenance));
        var diagnosis = ForwardResidualDiagnostics.Analyze(model.BDisplaySi, model.Observed, prediction, [.. model.MeasuredDSi.Select(d => d * 1e9)], weights, model.Covariance, model.Noise.Reviewed, model.Noise.Model, model.Noise.Evidence, normalizationReviewed, ct);
        var warnings = diagnosis.Warnings.ToList();
        if (reportedRelativeMismatch is null) warnings.Add("forward-relative-mismatch-outside-numeric-range: the relative prediction mismatch is not representable as a finite binary64 value; predictions are inconsistent, no value is clamped or written as Infinity");
        var slowColumn = Enumerable.Range(0, model.MeasuredDSi.Length).MinBy(i => model.MeasuredDSi[i]);
        var fastColumn = Enumerable.Range(0, model.MeasuredDSi.Length).MaxBy(i => model.MeasuredDSi[i]);
        // Each kernel entry is divided by its row's summed operator weights, so the endpoints are
        // compared per unit of row gain.
        var rowGain = model.RowOperator.Select(row => row.Weights.Sum()).ToArray();
        // This is the spread of the normalized smallest-D column across rows. For example, 0.98
        // and 0.95 give 0.03, which is under the 5% threshold.
        var slow = model.KernelRows.Select((row, i) => row[slowColumn] / rowGain[i]).Max() - model.KernelRows.Select((row, i) => row[slowColumn] / rowGain[i]).Min();
        var minimumB = model.BDisplaySi.Min();
        // This averages the normalized largest-D entry over every row at the minimum displayed b.
        var fast = Enumerable.Range(0, model.ObservationCount).Where(i => model.BDisplaySi[i] == minimumB).Average(i => model.KernelRows[i][fastColumn] / rowGain[i]);
        // Endpoint warnings from the residual diagnosis are removed, so only the ones recomputed
        // here remain.
        warnings.RemoveAll(warning => warning.StartsWith("slow-support-insensitivity:") || warning.StartsWith("fast-support-invisibility:"));
        if (slow < .05) warnings.Add("slow-support-insensitivity: lower-endpoint operator changes <5% across observed rows; extending D downward cannot establish a distinct external component");
        if (fast < .01) warnings.Add("fast-support-invisibility: upper-endpoint operator visibility <1% at minimum displayed b; missing fast amplitude cannot be reconstructed uniquely");
        // A null mismatch compares false here and is covered by the range warning instead.
        // ForwardPredictionConsistent likewise requires a non-null value.
        if (reportedRelativeMismatch > 1e-10) warnings.Add("forward-prediction-mismatch: returned prediction is not exp(-bD) times integrated atom weights; inspect density/cell-integrated kernel or an unsupported forward model, no correction is applied");
        if (converged == false) warnings.Add("numerical-not-converged: execution is not numerical convergence, noise compatibility or experimental validation");
        return diagnosis with
        {
            ForwardOperatorRevision = model.Revision,
            ForwardOperatorSourceRevision = model.SourceRevision,
            AmplitudeUnit = model.CoefficientUnit,
            ResidualResponseUnit = model.AmplitudeUnit,
            ExecutionCompleted = true,
            NumericalConverged = converged,
            ForwardPredictionConsistent = reportedRelativeMismatch is <= 1e-10,
            ForwardPredictionRelativeMismatch = reportedRelativeMismatch,
            Warnings = warnings.ToArray(),
            SlowEndpointAttenuationAcrossB = slow,
            FastEndpointVisibilityAtMinimumB = fast
        };
    }
}
