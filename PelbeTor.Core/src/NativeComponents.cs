/*
 * Splits a nonnegative distribution sampled on a positive, increasing D axis into components. It
 * smooths the normalized amplitudes in log10 D, finds prominent peaks, cuts at the valleys between
 * them and fits one bounded Gaussian to each interior segment. The local functions Cuts and Areas
 * read whatever list `seeds` currently holds, so each reassignment of `seeds` changes every later
 * cut and area. Censored boundary components get a zero Gaussian. The trailing record and
 * exception describe alpha candidates and carry them out of a failed L-curve search.
 */
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

public static class NativeComponents
{
    public const string CurrentProtocol = "valley-basin-native-v2-censored";

    public static NativeSeparation Separate(double[] f, double[] d, int maximum, CancellationToken ct, string? protocol = null)
    {
        ct.ThrowIfCancellationRequested();
        // A null protocol keeps the slope-based boundary test and the plain small-area rule; only
        // an exact match switches to censor-driven edges.
        if (protocol is not null && protocol != CurrentProtocol)
            throw new InvalidDataException("Unknown component-separation protocol; historical assignments are not reinterpreted.");
        GaussianComponentPolicy.Validate(maximum);
        if (f.Length < 2 || d.Length != f.Length ||
            f.Any(v => !double.IsFinite(v) || v < 0) ||
            d.Any(v => !double.IsFinite(v) || v <= 0) ||
            d.Zip(d.Skip(1), (a, b) => a >= b).Any(v => v))
            throw new ArgumentException("Component separation requires matching finite nonnegative amplitudes and a strictly increasing positive D axis.");
        int n = f.Length;
        double total = f.Sum();
        if (!double.IsFinite(total) || total <= 0) throw new InvalidDataException("Empty or nonfinite inversion distribution.");
        // y sums to 1, so the .003 area thresholds below are fractions of the total amplitude.
        double[] y = f.Select(v => Math.Max(0, v) / total).ToArray();
        var g = d.Select(Math.Log10).ToArray();
        var steps = g.Zip(g.Skip(1), (a, b) => b - a).Order().ToArray();
        // The median log spacing is used, so a few uneven steps do not change the smoothing width.
        double step = steps[steps.Length / 2];
        // With a step of 0.002 decades, half = floor(0.008 / 0.002 / 2) = 2, giving a 5-point
        // window. Any step above 0.004 gives half = 0, which means no smoothing.
        int half = (int)Math.Floor(0.008 / step / 2.0);
        // The moving average is truncated at the ends: with half = 2, s[0] averages only y[0..2].
        double[] s = Enumerable.Range(0, n).Select(i => y.Skip(Math.Max(0, i - half)).Take(Math.Min(n - 1, i + half) - Math.Max(0, i - half) + 1).Average()).ToArray();
        var seeds = new List<int>(); var merges = new List<int>();
        // The global maximum is always added to the seeds, so at least one component survives.
        int globalMaximum = Array.IndexOf(s, s.Max()); double noiseFloor = 0.005 * s.Max();
        for (int i = 1; i < n - 1; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (s[i] <= s[i - 1]) continue;
            // j runs to the end of a flat top. A top that ends the array or keeps rising is not a
            // peak, and the scan skips past it.
            var j = i; while (j + 1 < n && s[j + 1] == s[i]) j++;
            if (j == n - 1 || s[j + 1] >= s[i]) { i = j; continue; }
            // Each side keeps the lowest value until a point higher than the peak appears. For s =
            // [0, .2, .1, .5], the peak .2 has left = 0 and right = .1, so prominence = .2 -
            // max(0, .1) = .1.
            var left = s[i]; for (int k = i - 1; k >= 0; k--) { left = Math.Min(left, s[k]); if (s[k] > s[i]) break; }
            var right = s[i]; for (int k = j + 1; k < n; k++) { right = Math.Min(right, s[k]); if (s[k] > s[i]) break; }
            var prominence = s[i] - Math.Max(left, right);
            // Peaks with at least 10% relative prominence only count toward the requested number.
            // Peaks with at least 50% become real seeds.
            if (prominence >= noiseFloor && prominence >= s[i] * .10) merges.Add((i + j) / 2);
            if (prominence >= noiseFloor && prominence >= s[i] * .50) seeds.Add((i + j) / 2);
            i = j;
        }
        var edges = new HashSet<int>();
        // This returns -1 when the whole curve is flat, so no edge is added.
        int firstLocalMinimum = Array.FindIndex(s, v => v != s[0]);
        int lastLocalMinimum = Array.FindLastIndex(s, v => v != s[^1]);
        if (firstLocalMinimum >= 0 && s[0] > s[firstLocalMinimum] && s[0] >= noiseFloor) edges.Add(0);
        if (lastLocalMinimum >= 0 && s[^1] > s[lastLocalMinimum] && s[^1] >= noiseFloor) edges.Add(n - 1);
        if (protocol == CurrentProtocol)
        {
            edges.Clear();
            var review = DistributionSupportReviewService.Evaluate(d, f, null, ct);
            // ExtendRun climbs from the censored end while the curve does not fall, so the edge
            // seed sits at the top of the boundary run.
            if (review.LowerCensored) edges.Add(ExtendRun(0, 1));
            if (review.UpperCensored) edges.Add(ExtendRun(n - 1, -1));
        }
        seeds = seeds.Concat(edges).Append(globalMaximum).Distinct().Order().ToList();
        var confirmedSeeds = seeds;
        // Merge peaks are swapped in temporarily because Cuts and Areas read `seeds`. A weak peak
        // holding at least 0.3% of the area still raises the requested count.
        seeds = merges.Concat(edges).Append(globalMaximum).Distinct().Order().ToList();
        var candidateAreas = Areas(Cuts());
        var nonlocalMerges = seeds.Where((seed, i) =>
            !edges.Contains(seed) && candidateAreas[i] >= .003).ToArray();
        seeds = confirmedSeeds;
        // Each pass removes exactly one seed or breaks, so the loop ends.
        while (seeds.Count > 1)
        {
            var cuts = Cuts(); var areas = Areas(cuts);
            int index = protocol == CurrentProtocol
                ? Enumerable.Range(0, areas.Length).FirstOrDefault(i => areas[i] < .003 && !edges.Contains(seeds[i]), -1)
                : Array.FindIndex(areas, a => a < .003);
            if (index < 0)
            {
                // A valley deeper than half the lower neighbouring peak does not separate the two
                // peaks, so the lower one is dropped. On a tie, the left one is dropped.
                int shared = Enumerable.Range(0, cuts.Length).FirstOrDefault(i => s[cuts[i]] > .5 * Math.Min(s[seeds[i]], s[seeds[i + 1]]), -1);
                if (shared < 0) break;
                index = s[seeds[shared]] <= s[seeds[shared + 1]] ? shared : shared + 1;
                // Under the current protocol, a censored edge seed yields to its interior
                // neighbour when that neighbour is not an edge.
                if (protocol == CurrentProtocol && edges.Contains(seeds[index]))
                {
                    int other = index == shared ? shared + 1 : shared;
                    if (!edges.Contains(seeds[other])) index = other;
                }
            }
            seeds.RemoveAt(index);
        }
        int requested = Math.Max(nonlocalMerges.Length, seeds.Count(i => !edges.Contains(i)));
        // Edge seeds are always kept. Interior seeds are trimmed to the `maximum` with the largest
        // areas.
        if (seeds.Count(i => !edges.Contains(i)) > maximum)
        {
            var current = Areas(Cuts());
            seeds = seeds.Where(i => edges.Contains(i))
                .Concat(seeds.Select((seed, i) => (Seed: seed, Area: current[i])).Where(v => !edges.Contains(v.Seed))
                    .OrderByDescending(v => v.Area).Take(maximum).Select(v => v.Seed))
                .Order().ToList();
        }
        // Any positive count makes the resolved flag false for every component.
        int duplicates = Math.Max(0, requested - seeds.Count(i => !edges.Contains(i)));
        // Component c covers [bounds[c], bounds[c+1]), and each cut index belongs to the left
        // segment.
        var bounds = new[] { 0 }.Concat(Cuts().Select(i => i + 1)).Append(n).ToArray();

        var s0 = new double[n];
        // s0 is each point's width in decades, using one-sided differences at the ends. It turns
        // the density Gaussian into per-point amounts.
        for (int i = 0; i < n; i++)
            s0[i] = i == 0 ? g[1] - g[0] : i == n - 1 ? g[^1] - g[^2] : (g[i + 1] - g[i - 1]) / 2;
        var components = new List<NativeComponent>();
        for (int c = 0; c < seeds.Count; c++)
        {
            int start = bounds[c], end = bounds[c + 1];
            // Outside its own segment, each component's copy of f stays zero.
            var cut = new double[n]; Array.Copy(f, start, cut, start, end - start);
            bool edge = edges.Contains(seeds[c]);
            var gaussian = new double[n];
            double center = double.NaN, sigma = double.NaN;
            if (!edge)
            {
                double area = cut.Sum() / total;
                // The weights sum to 1 within the segment, so the moments and the starting
                // amplitude of 1 refer to a unit-area peak.
                var w = Enumerable.Range(start, end - start).Select(i => y[i] / area).ToArray();
                var x = g.Skip(start).Take(end - start).ToArray(); var dz = s0.Skip(start).Take(end - start).ToArray();
                center = x.Zip(w, (a, b) => a * b).Sum();
                double minSigma = Math.Max(step * 1.2, 0.008);
                // The upper sigma bound is the segment width but at least four times the floor.
                // The fit bound is further kept at least 2 * minSigma.
                double maxSigma = Math.Max(x[^1] - x[0], minSigma * 4);
                sigma = Math.Max(minSigma, Math.Sqrt(x.Zip(w, (a, b) => b * (a - center) * (a - center)).Sum()));
                sigma = Math.Min(sigma, maxSigma);
                var p = Gaussian(x, dz, w, [1.0, center, sigma], [0, x[0], minSigma], [2, x[^1], Math.Max(maxSigma, 2 * minSigma)], ct);
                center = p[1]; sigma = p[2];
                // The fitted unit shape is rescaled by the segment's share of the total.
                for (int i = 0; i < n; i++) gaussian[i] = total * area * p[0] * Math.Exp(-0.5 * Math.Pow((g[i] - center) / sigma, 2)) * s0[i] / (Math.Sqrt(2 * Math.PI) * sigma);
            }
            components.Add(new(cut, gaussian, edge, !edge && duplicates == 0, start, end - 1, center, sigma));
        }
        // The misfit is relative: the residual norm divided by the norm of y. Edge components add
        // nothing to the model.
        double rmse = Math.Sqrt(Enumerable.Range(0, n).Sum(i => Math.Pow(components.Sum(c => c.Gaussian[i]) / total - y[i], 2)) / y.Sum(v => v * v));
        return new(components.OrderBy(c => c.Boundary).ToArray(), requested, duplicates, rmse) { Protocol = protocol };

        int ExtendRun(int start, int direction)
        {
            int run = start;
            while (run + direction >= 0 && run + direction < n && s[run + direction] >= s[run])
                run += direction;
            return run;
        }

        int[] Cuts()
        {
            // A zero-depth plateau is a common-support partition, not a source.
            // Choose its geometric center, never an implementation-dependent
            // edge coordinate inside that plateau.
            return seeds.Zip(seeds.Skip(1), (a, b) =>
            {
                // The valley is searched over both seed indices inclusive.
                var minimum = s[a..(b + 1)].Min();
                var plateau = Enumerable.Range(a, b - a + 1).Where(i => s[i] == minimum).ToArray();
                // For a four-point plateau, (4 - 1) / 2 = 1 picks the second point.
                return plateau[(plateau.Length - 1) / 2];
            }).ToArray();
        }

        double[] Areas(int[] cuts)
        {
            var b = new[] { 0 }.Concat(cuts.Select(i => i + 1)).Append(n).ToArray();
            // Segment i sums y over [b[i], b[i+1]), so k seeds give k areas aligned with `seeds`.
            return Enumerable.Range(0, b.Length - 1).Select(i => y[b[i]..b[i + 1]].Sum()).ToArray();
        }
    }

    static double NormalPdf(double value, double center, double sigma) =>
        Math.Exp(-0.5 * Math.Pow((value - center) / sigma, 2)) / (Math.Sqrt(2 * Math.PI) * sigma);

    static double[] Gaussian(double[] x, double[] width, double[] y, double[] p, double[] lower, double[] upper, CancellationToken ct)
    {
        double lambda = .001;
        // E is the sum of squared residuals of the binned Gaussian against the weights.
        double E(double[] v) => x.Select((_, i) => Math.Pow(v[0] * Math.Exp(-0.5 * Math.Pow((x[i] - v[1]) / v[2], 2)) * width[i] / (Math.Sqrt(2 * Math.PI) * v[2]) - y[i], 2)).Sum();
        double e = E(p);
        for (int t = 0; t < 300; t++)
        {
            ct.ThrowIfCancellationRequested();
            var jacobian = CreateMatrix.Dense<double>(x.Length, 3);
            var residual = CreateVector.Dense<double>(x.Length);
            for (int i = 0; i < x.Length; i++)
            {
                double model = p[0] * Math.Exp(-0.5 * Math.Pow((x[i] - p[1]) / p[2], 2)) * width[i] / (Math.Sqrt(2 * Math.PI) * p[2]);
                double dz = x[i] - p[1];
                residual[i] = model - y[i];
                // At zero amplitude, model / p[0] is undefined, so the derivative is taken
                // directly.
                jacobian[i, 0] = p[0] > 0 ? model / p[0] : NormalPdf(x[i], p[1], p[2]) * width[i];
                jacobian[i, 1] = model * dz / (p[2] * p[2]);
                jacobian[i, 2] = model * (dz * dz / (p[2] * p[2] * p[2]) - 1 / p[2]);
            }
            var jtj = jacobian.TransposeThisAndMultiply(jacobian);
            var jtr = jacobian.TransposeThisAndMultiply(residual);
            // The damping is scaled by each diagonal entry, floored at 1e-12, so a zero column
            // still gets damped.
            for (int i = 0; i < 3; i++) jtj[i, i] += lambda * Math.Max(jtj[i, i], 1e-12);
            var step = jtj.Svd(true).Solve(-jtr);
            // Steps are clamped into the box, which keeps sigma at or above its positive lower
            // bound.
            var trial = Enumerable.Range(0, 3).Select(i => Math.Clamp(p[i] + step[i], lower[i], upper[i])).ToArray();
            double eTrial = E(trial);
            // An accepted step relaxes damping by a factor of 3. A rejected step multiplies it by
            // 10, capped at 1e15.
            if (eTrial < e)
            {
                double improvement = e - eTrial;
                p = trial; e = eTrial; lambda = Math.Max(1e-12, lambda / 3);
                // The fit stops early on negligible relative gain. Otherwise it runs all 300
                // iterations.
                if (improvement < 1e-12 * Math.Max(1, e)) break;
            }
            else lambda = Math.Min(1e15, lambda * 10);
        }
        return p;
    }
}

public sealed record AlphaCandidate(double Alpha, double Residual, double Penalty, bool Converged, double Curvature);

/// <summary>
/// The exception carries every attempted candidate so a caller can report or inspect the curve.
/// </summary>
public sealed class AlphaSearchException(AlphaCandidate[] candidates)
    : InvalidOperationException("No resolved L-curve corner among converged candidates. Widen alpha bounds/increase iteration budget, or choose alpha manually. The attempted curve is saved in alpha_search_failed.csv; no fallback optimum was invented.")
{
    public AlphaCandidate[] Candidates { get; } = candidates;
}
