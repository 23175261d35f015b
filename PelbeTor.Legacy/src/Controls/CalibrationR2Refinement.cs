/*
 * Searches for a point selection whose attenuation fit reaches a target R², and can later refit a
 * slope with that selection. Refine first fits the current selection. It then runs rounds that
 * toggle one eligible point in every kept mask, fit each new allowed mask once through a shared
 * cache, and keep the 64 best by R². The result keeps both masks, the index changes, both fits and
 * an input fingerprint, and Apply refits a slope from the proposed mask.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Core;
using PelbeTor.Core.Analysis;

namespace PelbeTor.Desktop.Controls;

/// <summary>
/// Proposes a point selection of a reference ramp whose ln(I/I₀) line reaches a target R²
/// ("bounded-beam-64-r2-v1"): a beam of the 64 best selections is widened one toggled point at a
/// time (excluding an included point or reinstating an excluded one), never below the minimum
/// number of points nor below 70 % of the eligible gradient span. Nothing is applied here; the
/// proposal carries both masks, the fits before and after, and a fingerprint of its input.
/// </summary>
public static class CalibrationR2Refinement
{
    private const string Method = "bounded-beam-64-r2-v1";
    private const int BeamWidth = 64;
    /// <summary>
    /// Caps the fits actually computed; masks answered from the cache do not count toward it.
    /// </summary>
    private const int MaximumFits = 20000;
    private const double MinimumSpanFraction = 0.7;

    /// <summary>SHA-256 of the points (position, gradient, intensity, inclusion) and the normalization.</summary>
    public static string Fingerprint(ProbeReferencePoint[] points, double normalizationIntensity) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Points = points.Select(p => new { p.Index, p.SpectrumId, p.GradientPercent, p.Intensity, p.Included }).ToArray(),
            Normalization = normalizationIntensity
        }, ScientificHelpEngine.SnapshotOptions)));

    public static CalibrationR2RefinementResult Refine(ProbeReferencePoint[] points, double normalizationIntensity, double targetRSquared)
    {
        // Candidates are always clones, so this mask stays unchanged and is returned as
        // OriginalMask.
        var original = points.Select(p => p.Included).ToArray();
        // Only points with a finite positive intensity and a finite coordinate may be toggled or
        // stay included in a candidate.
        var eligible = Enumerable.Range(0, points.Length)
            .Where(i => double.IsFinite(points[i].Intensity) && points[i].Intensity > 0 && double.IsFinite(Coordinate(points[i])))
            .ToArray();
        // At least half of the eligible points and never fewer than four: 10 eligible gives 5, and
        // 6 eligible gives max(4, 3) = 4.
        int minimumPoints = Math.Max(4, (int)Math.Ceiling(eligible.Length * 0.5));
        double Span(IEnumerable<int> indices) { var x = indices.Select(i => Coordinate(points[i])).ToArray(); return x.Length == 0 ? 0 : x.Max() - x.Min(); }
        double eligibleSpan = Span(eligible);
        int fits = 0;
        // Keyed by the mask as a string of '1' and '0' characters, so each distinct selection is
        // fitted once; rejected fits are stored as null.
        var cache = new Dictionary<string, FitResult?>(StringComparer.Ordinal);
        FitResult? FitOf(bool[] mask)
        {
            var key = new string(mask.Select(m => m ? '1' : '0').ToArray());
            if (cache.TryGetValue(key, out var known)) return known;
            fits++;
            FitResult? fit;
            try { fit = ScientificEngine.Fit(points.Select((p, i) => new DataPoint { Index = i, GradientPercent = p.GradientPercent, Intensity = p.Intensity, Included = mask[i] }).ToArray(), normalizationIntensity); }
            catch (ArgumentException) { fit = null; }
            // A fit counts only with a negative slope and a finite R²; otherwise null is cached,
            // so the mask is neither retried nor put in the beam.
            cache[key] = fit is { Slope: < 0 } && double.IsFinite(fit.RSquared) ? fit : null;
            return cache[key];
        }
        bool Allowed(bool[] mask)
        {
            var included = Enumerable.Range(0, mask.Length).Where(i => mask[i]).ToArray();
            // With 10 eligible points whose coordinates run from 0 to 50, a candidate needs at
            // least 5 included points, all eligible, spanning at least 35.
            return included.Length >= minimumPoints && included.All(i => eligible.Contains(i))
                && Span(included) >= MinimumSpanFraction * eligibleSpan;
        }

        // If FitOf rejects the current selection, it is fitted again directly so a before fit
        // still exists; any exception from that call reaches the caller.
        var beforeFit = FitOf(original) ?? ScientificEngine.Fit(points.Select((p, i) => new DataPoint { Index = i, GradientPercent = p.GradientPercent, Intensity = p.Intensity, Included = p.Included }).ToArray(), normalizationIntensity);
        var best = (Mask: original, Fit: beforeFit);
        var beam = new List<(bool[] Mask, FitResult Fit)> { (original, beforeFit) };
        // When the current fit already meets the target, no round runs and the proposal equals the
        // original.
        bool limited = false, achieved = beforeFit.RSquared >= targetRSquared;
        for (int depth = 0; depth < eligible.Length && !achieved && beam.Count > 0; depth++)
        {
            var next = new List<(bool[] Mask, FitResult Fit)>();
            foreach (var (mask, _) in beam)
                foreach (var i in eligible)
                {
                    // Break leaves only the inner loop, but for the remaining beam masks this
                    // check breaks again at once, and the flag ends the outer loop after this
                    // round is ranked.
                    if (fits >= MaximumFits) { limited = true; break; }
                    var candidate = (bool[])mask.Clone();
                    candidate[i] = !candidate[i];
                    // Skipping cached masks keeps the original, masks from earlier rounds and
                    // repeats within this round out of next.
                    if (!Allowed(candidate) || cache.ContainsKey(new string(candidate.Select(m => m ? '1' : '0').ToArray()))) continue;
                    if (FitOf(candidate) is { } fit) next.Add((candidate, fit));
                }
            // Only the 64 highest R² candidates seed the next round; a round with no new allowed
            // fit empties the beam and ends the search.
            beam = next.OrderByDescending(c => c.Fit.RSquared).Take(BeamWidth).ToList();
            // Best changes only on a strictly higher R², so it can come from an earlier round than
            // the final beam.
            if (beam.Count > 0 && beam[0].Fit.RSquared > best.Fit.RSquared) best = (beam[0].Mask, beam[0].Fit);
            achieved = best.Fit.RSquared >= targetRSquared;
            if (limited) break;
        }
        var excluded = Enumerable.Range(0, points.Length).Where(i => original[i] && !best.Mask[i]).ToArray();
        var reinstated = Enumerable.Range(0, points.Length).Where(i => !original[i] && best.Mask[i]).ToArray();
        // Applicable needs at least one changed point and a strictly better R²; reaching the
        // target is reported separately.
        bool applicable = excluded.Length + reinstated.Length > 0 && best.Fit.RSquared > beforeFit.RSquared;
        return new CalibrationR2RefinementResult
        {
            Method = Method,
            TargetRSquared = targetRSquared,
            Applicable = applicable,
            TargetAchieved = achieved,
            SearchLimited = limited,
            Diagnostic = applicable
                ? $"R² {beforeFit.RSquared:F6} → {best.Fit.RSquared:F6}: {excluded.Length} exclusiones, {reinstated.Length} reincorporaciones."
                : eligible.Length < minimumPoints ? "No hay suficientes puntos válidos para proponer otra selección."
                : "Ninguna selección permitida mejora el ajuste actual.",
            FitsTried = fits,
            EligibleCount = eligible.Length,
            MinimumPoints = minimumPoints,
            MinimumSpanFraction = MinimumSpanFraction,
            EligibleSpan = eligibleSpan,
            ProposedSpan = Span(Enumerable.Range(0, points.Length).Where(i => best.Mask[i])),
            InputFingerprint = Fingerprint(points, normalizationIntensity),
            OriginalMask = original,
            ProposedMask = best.Mask,
            ExcludedIndices = excluded,
            ReinstatedIndices = reinstated,
            BeforeFit = beforeFit,
            AfterFit = best.Fit
        };
    }

    /// <summary>The slope refitted with the proposal's selection.</summary>
    public static ProbeStudioSlope Apply(ProbeStudioSlope slope, CalibrationR2RefinementResult proposal)
    {
        // Only the mask length is checked; each point keeps its other values and takes its
        // inclusion from the proposal by index.
        if (proposal.ProposedMask.Length != slope.Points.Length)
            throw new ArgumentException("La propuesta no corresponde a los puntos de esta recta.");
        return ProbeStudio.Refit(slope, slope.Points.Select((p, i) => p with { Included = proposal.ProposedMask[i] }).ToArray());
    }

    /// <summary>
    /// Only the gradient is passed, so coordinates and spans depend on GradientPercent alone.
    /// </summary>
    private static double Coordinate(ProbeReferencePoint point) =>
        ScientificEngine.AttenuationCoordinate(new DataPoint { GradientPercent = point.GradientPercent });
}
