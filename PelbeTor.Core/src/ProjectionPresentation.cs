using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>
/// Deterministic bridge from numerical projection evidence to UI view state.  It does
/// not compute or interpret inverse-Laplace/DOSY data.
/// </summary>
public sealed record ProjectionPresentation(
    string RevisionId,
    BandPresentation[] Bands,
    double[] OriginalMaxima,
    double[] OriginalContinuousDensity,
    bool Unresolved)
{
    public static ProjectionPresentation From(Average2D average)
    {
        ArgumentNullException.ThrowIfNull(average);
        // The exported projection is a display marginal: positive part of the
        // continuous weights plus the detached discrete contribution.  Recomputing raw
        // maxima must use that same marginal, not the signed continuous part only.
        var axisLength = average.Axis.Length;
        var density = new double[axisLength];
        // The density is only built when the axis has at least two points and the weight arrays
        // form a full row-major grid of width rows by axis columns; checked multiplication throws
        // on overflow instead of wrapping into a false match.
        if (axisLength >= 2
            && average.WidthPpm.Length == average.Ppm.Length
            && average.Weights.Length == checked((long)axisLength * average.WidthPpm.Length)
            && average.DiscreteWeights.Length == average.Weights.Length)
        {
            var logWidths = DosyGaussianField.LogWidths(average.Axis);
            for (var row = 0; row < average.WidthPpm.Length; row++)
            for (var column = 0; column < axisLength; column++)
            {
                // Columns with a non-positive log width are skipped, which also keeps the division
                // below from producing infinities.
                if (logWidths[column] <= 0d)
                    continue;
                var index = row * axisLength + column;
                // The part of each weight above its discrete contribution is clipped at zero and the
                // discrete contribution is added back, so a negative continuous remainder never lowers the marginal.
                var positiveContinuous = Math.Max(0d, average.Weights[index] - average.DiscreteWeights[index]);
                density[column] += (positiveContinuous + average.DiscreteWeights[index]) * average.WidthPpm[row] / logWidths[column];
            }
        }
        else
      {
            // A shape mismatch yields an all-NaN density, which the overload below carries through
            // so that no raw maxima are reported.
            Array.Fill(density, double.NaN);
      }
        // The revision id is copied from the same average that supplied the projection and
        // density, because the overload leaves it empty.
        return From(average.Projection, average.Axis, density) with { RevisionId = average.RevisionId };
    }

    public static ProjectionPresentation From(
        DosyProjectionModel model,
        double[] axis,
        double[] originalContinuousDensity)
    {
        ArgumentNullException.ThrowIfNull(axis);
        ArgumentNullException.ThrowIfNull(originalContinuousDensity);
        // A missing density must remain observably absent.  NaN intentionally makes raw
        // maxima and marginal-reported evidence fail shape/compatibility checks.
        var density = originalContinuousDensity.Length == axis.Length
            ? (double[])originalContinuousDensity.Clone()
            : Enumerable.Repeat(double.NaN, axis.Length).ToArray();
        // Compatibility requires the model axis to equal the supplied axis element by element; a
        // null model or any difference disables maxima and audit evidence.
        var compatible = model is not null && model.Axis.SequenceEqual(axis);
        // Recompute raw maxima from the axis/density pair supplied here rather than
        // trusting DosyProjectionModel.OriginalMaximaPpm.  Direct proximity to the
        // band centre decides which original maximum is attached to a band.
        var maxima = compatible ? RawMaxima(axis, density, model!.Options) : [];
        var bands = model?.Bands.Select(b =>
        {
            // Correctness of the evidence must not depend on displayed status. A missing
            // or stale audit is represented as sensitive/unknown, never as a match.
            var evidence = compatible
                ? model!.SupportAudit?.Bands.FirstOrDefault(e => e.BandId == b.Id)
                : null;
            // Only closed lobes with a finite positive centre get a maximum, chosen as the one
            // nearest in log10 distance; for a centre of 1e-9 a maximum at 2e-9 is closer than one
            // at 1e-10.
            double? matchedMaximum = maxima.Length > 0 && b.IsClosedLobe
                && b.Center > 0d && double.IsFinite(b.Center)
                ? maxima.MinBy(q => Math.Abs(Math.Log10(q) - b.LogCenter))
                : null;
            // The finite-grid model remains available at a boundary, but only as an
            // explicitly axis-censored relationship.
            var axisCensored = b.IsCensoredContinuous || evidence?.LeftCensored == true || evidence?.RightCensored == true;
            // Control counts are reported only when the total is positive and the matched count
            // lies between zero and the total; otherwise both stay null.
            var complete = evidence is not null && evidence.TotalControls > 0
                && evidence.MatchedControls is >= 0
                && evidence.MatchedControls <= evidence.TotalControls;
            // The checks run in order, so a discrete band or a censored continuous band is
            // classified before any audit evidence is read.
            var status = b.Kind == "discrete" ? ProjectionBandStatus.Discrete
                : b.IsCensoredContinuous ? ProjectionBandStatus.Censored
                : evidence is null || !b.IsClosedLobe ? ProjectionBandStatus.Unverified
                : !evidence.OriginalModeMatched || evidence.MorphologyStatus == "model_only_candidate" ? ProjectionBandStatus.FitOnly
                : axisCensored || evidence.MorphologyStatus == "axis_censored" ? ProjectionBandStatus.Censored
                : evidence.MorphologyStatus == "stable_morphological_candidate"
                  && matchedMaximum is not null && evidence.ActiveModeMatched
                  && evidence.LeftHalfHeightClosed && evidence.RightHalfHeightClosed
                  && !evidence.GridResolutionLimited && complete
                  && evidence.MatchedControls == evidence.TotalControls
                    ? ProjectionBandStatus.ObservedSupported
                  : evidence.MorphologyStatus == "representation_sensitive"
                    ? ProjectionBandStatus.Sensitive
                    : ProjectionBandStatus.Unverified;
            return new BandPresentation(
                b.Id, status, b.Center, matchedMaximum,
                complete ? evidence.MatchedControls : null,
                complete ? evidence.TotalControls : null)
            {
                IsAxisCensored = axisCensored
            };
        }).ToArray() ?? [];
        // Morphology interpretation is carried by the revision-sealed support audit.
        // Do not invent per-band morphology from raw maxima here; UI code must bind to
        // revision-matched evidence explicitly.
        return new ProjectionPresentation(
            "", // populated by caller from the same revision snapshot
            bands, maxima,
            density,
            compatible && model!.Status == "unresolved_projection");
    }

    private static double[] RawMaxima(double[] axis, double[] density, DosyProjectionOptions options)
    {
        var results = new List<double>();
        // Fewer than three points, or a prominence setting outside the open interval from zero to
        // one, yields no maxima.
        if (axis.Length < 3
            || options.MinimumProminenceFraction is not (> 0d and < 1d)
            || options.MinimumRelativeProminence is not (> 0d and < 1d))
            return [];
        // Density is normalised by the largest finite non-negative value at a finite positive
        // coordinate; a zero or empty top aborts the search.
        var top = Enumerable.Range(0, axis.Length)
            .Where(i => double.IsFinite(axis[i]) && axis[i] > 0d
                && double.IsFinite(density[i]) && density[i] >= 0d)
            .Select(i => density[i]).DefaultIfEmpty(0d).Max();
        if (!(top > 0d)) return [];
        for (var start = 0; start < axis.Length; start++)
        {
            if (!(double.IsFinite(axis[start]) && axis[start] > 0d
                && double.IsFinite(density[start]) && density[start] >= 0d)) continue;
            var end = start + 1;
            while (end < axis.Length && double.IsFinite(axis[end]) && axis[end] > 0d
                && double.IsFinite(density[end]) && density[end] >= 0d) end++;
            // A contiguous run of usable points shorter than three cannot hold an interior mode
            // and is skipped whole.
            if (end - start < 3) { start = end; continue; }
            var coordinates = Enumerable.Range(start, end - start).ToArray();
            // Runs stored with a descending axis are reversed so the log coordinates are tested in
            // ascending order.
            if (axis[coordinates[0]] > axis[coordinates[^1]]) Array.Reverse(coordinates);
            var log = coordinates.Select(i => Math.Log10(axis[i])).ToArray();
            // Runs whose coordinates are not strictly increasing in log space are
            // ignored rather than normalized.
            if (log.Zip(log.Skip(1)).All(p => p.First < p.Second))
            {
                var y = coordinates.Select(i => density[i] / top).ToArray();
                foreach (var mode in DosyProjectionSupport.Find(log, y, options, 0))
                {
                    if (mode.Prominence >= options.MinimumProminenceFraction)
                    {
                        results.Add(axis[coordinates[mode.Index]]);
                    }
                }
            }
            start = end;
        }
        // Maxima are returned in ascending coordinate order regardless of which run produced them.
        return results.Order().ToArray();
    }
}
