/*
 * Fits a sum of two-dimensional Gaussians over ppm and log10 of the axis to a DOSY map's weights.
 * Protocols dictionary-v1 to v4, and the continuation and refinement entry points, are handed to
 * GaussianFieldDictionary. The remaining path bins unmasked points into columns and builds a
 * normalized density grid. It then repeatedly seeds a component at the highest residual, refines
 * it in Optimize and subtracts it, while RefineSweeps re-optimizes accepted components against the
 * shared residual and cost. The final components are scored again at full ppm resolution to set
 * error measures and a status.
 */
using System.Diagnostics;
using System.Linq;

namespace PelbeTor.Core;

public static class DosyFieldFitter
{
    /// <summary>
    /// These entry points, like RefineExisting below, hold no logic here and forward every argument
    /// unchanged.
    /// </summary>
    public static DosyGaussianField ContinueExisting(DosyMapResult map, double[] axis, string mode,
        DosyGaussianField parent, DosyFieldOptions options, IProgress<string>? progress = null,
        CancellationToken ct = default) => GaussianFieldDictionary.ContinueExisting(map, axis, mode, parent, options, progress, ct);
    public static DosyGaussianField ContinueResidualExisting(DosyMapResult map, double[] axis, string mode,
        DosyGaussianField parent, DosyFieldOptions options, IProgress<string>? progress = null,
        CancellationToken ct = default) => GaussianFieldDictionary.ContinueResidualExisting(map, axis, mode, parent, options, progress, ct);

    public static DosyGaussianField ContinueObservedSupport(DosyMapResult map, double[] axis, string mode,
        DosyGaussianField parent, DosyFieldOptions options, IProgress<string>? progress = null,
        CancellationToken ct = default) => GaussianFieldDictionary.ContinueObservedSupport(map, axis, mode, parent, options, progress, ct);

    /// <summary>
    /// Fitting works on data divided by the largest column density, so amplitudes,
    /// MinimumPeakFraction and Optimize's amplitude bound of 10 are all relative to a peak of 1;
    /// the returned amplitudes are scaled back.
    /// </summary>
    public static DosyGaussianField Fit(DosyMapResult map, double[] axis, string mode,
        DosyFieldOptions options, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // These protocols are rejected before any validation, so this call throws even for an
        // empty map.
        if (options.Protocol is "dictionary-v5-peak-constrained" or
            "dictionary-v6-residual-recycled-peak-constrained"
            or "dictionary-v7-observed-boundary-support")
            throw new InvalidOperationException("V5/V6 require explicit continuation with a bound V4 parent; direct Fit cannot reconstruct a seed or fall back to a legacy optimizer.");
        if (options.Protocol is "dictionary-v1" or "dictionary-v2" or "dictionary-v3-separable" or "dictionary-v4-refined")
            return GaussianFieldDictionary.Fit(map, axis, mode, options, progress, ct);
        ct.ThrowIfCancellationRequested();
        DosyGaussianField.ValidateFitGrid(map);
        options.Validate();
        // Weights are indexed k * ny + j, so the axis length must equal the map's measured-D
        // count.
        if (axis.Length != map.MeasuredD.Length)
            throw new ArgumentException("Gaussian field axis size mismatch.");
        var sw = Stopwatch.StartNew();
        // Bins with lq[j] <= 0 get zero data and zero weight, block the half-maximum walk, and are
        // left out of the final error sums.
        var lq = DosyGaussianField.LogWidths(axis);
        // Non-positive axis values give non-finite log10 entries, which Subtract treats as zero
        // height and Optimize and the boundary test leave out.
        var v = axis.Select(Math.Log10).ToArray();
        int ny = axis.Length;
        // A signed fit of rank zero returns no components and no error statistics; only the
        // non-excluded ppm points are counted.
        if (map.Options.IsSignedV22Mf && map.SignedV22Fit?.Rank == 0)
            return new DosyGaussianField { Options = AnalysisRunner.Clone(options), Axis = axis.ToArray(), AxisMode = mode,
                FitPpmPoints = map.Excluded.Count(v => !v), InputSha256 = DosyGaussianField.Fingerprint(map, axis), Status = "no_signal_supported",
                Notice = "Null inverse model: no supported signal, no Gaussian components and no defined molecular moments. Original signed observations remain archived." };
        var columns = new List<Column>();
        // Points per column, chosen to keep the column count near MaximumPpmPoints: with 1000
        // points and a limit of 300 it is ceil(3.33) = 4, so a 10-point segment splits into blocks
        // of 4, 4 and 2.
        var chunk = Math.Max(1, (int)Math.Ceiling((double)map.Ppm.Length / options.MaximumPpmPoints));
        int segment = 0;
        for (int i = 0; i < map.Ppm.Length;)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, i)) { i++; continue; }
            // A segment runs over consecutive fit points until a skipped point or a descriptive
            // gap; the first point always joins, so the loop always advances.
            int start = i;
            while (i < map.Ppm.Length && !DosyGaussianField.SkipFit(map, i) && (i == start || !DosyGaussianField.DescriptiveGapBefore(map, i))) i++;
            // The bounds come from the outer edges of the segment's last and first points; all of
            // its columns share them, and they later limit each component's ppm range.
            double lower = map.Ppm[i - 1] - map.WidthPpm[i - 1] / 2, upper = map.Ppm[start] + map.WidthPpm[start] / 2;
            foreach (var block in Enumerable.Range(start, i - start).Chunk(chunk))
            {
                double width = block.Sum(k => map.WidthPpm[k]);
                // Column position is the width-weighted mean ppm of its block, and its width is
                // the sum of the point widths.
                columns.Add(new(block.Sum(k => map.Ppm[k] * map.WidthPpm[k]) / width, width, segment, block, lower, upper));
            }
            segment++;
        }
        if (columns.Count < 2) throw new InvalidDataException("Not enough unmasked spectrum for a Gaussian field.");
        var x = columns.ToArray();
        var data = new double[x.Length * ny];
        var weights = new double[data.Length];
        double scale = 0;
        for (int i = 0; i < x.Length; i++) for (int j = 0; j < ny; j++)
        {
            if (lq[j] <= 0) continue;
            // Dividing by column width and by bin log width gives signal per ppm per log unit.
            double d = x[i].Indices.Sum(k => map.Weights[k * ny + j] * map.WidthPpm[k]) / x[i].Width / lq[j];
            data[i * ny + j] = d;
            // Each cell is weighted by its area, ppm width times log width, so the weighted
            // squared error approximates an integral.
            weights[i * ny + j] = x[i].Width * lq[j];
            scale = Math.Max(scale, d);
        }
        var result = new DosyGaussianField { Options = AnalysisRunner.Clone(options), Axis = (double[])axis.Clone(),
            AxisMode = mode, FitPpmPoints = x.Length, MaximumDensity = scale, InputSha256 = DosyGaussianField.Fingerprint(map, axis) };
        // Data with no positive density stops here with status empty and no components.
        if (scale <= 0) { result.Status = "empty"; result.MappedSignalFraction = 0; return result; }
        for (int i = 0; i < data.Length; i++) data[i] /= scale;
        var residual = (double[])data.Clone();
        // Progress reports and the stop rules use the relative error sqrt(cost / originalCost).
        double originalCost = Cost(data, weights), cost = originalCost;
        var components = new List<DosyFieldComponent>();
        // Floor for the log-axis sigma: 0.55 times the upper median of the positive log widths;
        // widths 0.1, 0.1, 0.2, 0.3 give element 2 = 0.2 and a floor of 0.11.
        double syFloor = lq.Where(w => w > 0).Order().ElementAt(lq.Count(w => w > 0) / 2) * 0.55;
        string reason = "component_limit";
        for (int count = 0; count < options.MaximumComponents; count++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Gaussian field / campo gaussiano: {count}/{options.MaximumComponents} · error {Math.Sqrt(cost / originalCost):P1}");
            int peak = 0;
            for (int i = 1; i < residual.Length; i++) if (residual[i] > residual[peak]) peak = i;
            if (residual[peak] < options.MinimumPeakFraction) { reason = "residual_peak_limit"; break; }
            // Row-major layout: with ny = 10, peak index 23 is column 2, bin 3.
            int px = peak / ny, py = peak % ny;
            double half = residual[peak] * .5;
            // The half-maximum walk stays inside the peak's segment along ppm and inside
            // positive-width bins along the axis.
            int left = px; while (left > 0 && x[left - 1].Segment == x[px].Segment && residual[(left - 1) * ny + py] > half) left--;
            int right = px; while (right + 1 < x.Length && x[right + 1].Segment == x[px].Segment && residual[(right + 1) * ny + py] > half) right++;
            int bottom = py; while (bottom > 0 && lq[bottom - 1] > 0 && residual[px * ny + bottom - 1] > half) bottom--;
            int top = py; while (top + 1 < ny && lq[top + 1] > 0 && residual[px * ny + top + 1] > half) top++;
            // Half-maximum extent plus one column width is converted to a sigma with 2.355;
            // columns at 3.10 and 3.00 with width 0.02 give 0.12 / 2.355 ≈ 0.051, which is then
            // held at or above 0.011.
            double sx = Math.Clamp((Math.Abs(x[right].X - x[left].X) + x[px].Width) / 2.355, x[px].Width * .55, Math.Max(x[px].Width * .55, options.MaximumSigmaPpm));
            double sy = Math.Clamp((Math.Abs(v[top] - v[bottom]) + lq[py]) / 2.355, syFloor, Math.Max(syFloor, options.MaximumSigmaLog10));
            var seed = new DosyFieldComponent(residual[peak], x[px].X, v[py], sx, sy, x[px].Lower, x[px].Upper, false);
            var refined = Optimize(seed, residual, weights, x, v, ny, x[px].Width * .55, syFloor, options, ct);
            // Subtract returns a new array, so residual is replaced only once the component is
            // accepted.
            var subtraction = Subtract(residual, refined, x, v, ny, -1, ct);
            double newCost = Cost(subtraction, weights);
            // A component that lowers the cost by no more than a millionth of the original cost is
            // discarded and ends the search.
            if (cost - newCost <= originalCost * 1e-6) { reason = "no_further_improvement"; break; }
            components.Add(refined);
            residual = subtraction;
            cost = newCost;
            // Sweeps begin at two components, because a lone component was just optimized against
            // this same residual.
            if (count > 0) RefineSweeps(3);
            // This test runs on the coarse column grid; the final status is decided again at full
            // resolution.
            if (Math.Sqrt(cost / originalCost) <= options.TargetRelativeError) { reason = "target_reached"; break; }
        }
        // Runs whatever ended the loop; with no components it does nothing.
        RefineSweeps(2);
        result.Components = components.Select(c => c with { Amplitude = c.Amplitude * scale }).ToArray();
        double squared = 0, rms = 0, area = 0, residualArea = 0, originalArea = 0, maximum = 0;
        // Scoring returns to every unskipped original ppm point and samples the fitted field
        // there, not at the column centres.
        var sampler = new DosyGaussianField.Sampler(result, axis);
        var row = new double[ny];
        for (int i = 0; i < map.Ppm.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, i)) continue;
            sampler.Row(map.Ppm[i], row);
            for (int j = 0; j < ny; j++)
            {
                double t = map.Weights[i * ny + j];
                // originalArea includes bins with non-positive log width and area does not, so
                // MappedSignalFraction is the share of weight the field can represent.
                originalArea += t * map.WidthPpm[i];
                if (lq[j] <= 0) continue;
                // target times wt equals t times point width; residualArea accumulates the
                // predicted area.
                double target = t / lq[j], prediction = row[j], wt = map.WidthPpm[i] * lq[j];
                squared += (target - prediction) * (target - prediction) * wt;
                rms += target * target * wt;
                area += target * wt;
                residualArea += prediction * wt;
                maximum = Math.Max(maximum, target);
            }
        }
        result.MaximumDensity = maximum;
        // Weighted RMS misfit over the weighted RMS of the data; all-zero data gives 0.
        result.RelativeError = rms > 0 ? Math.Sqrt(squared / rms) : 0;
        // Positive when the field overestimates total area: a predicted 1.05 against 1.00 gives
        // 0.05.
        result.RelativeAreaError = area > 0 ? residualArea / area - 1 : 0;
        result.MappedSignalFraction = originalArea > 0 ? area / originalArea : 0;
        // Meeting the target at full resolution wins; if only the coarse grid met it, the status
        // is full_resolution_requires_review; otherwise the loop's stop reason is kept.
        result.Status = result.RelativeError <= options.TargetRelativeError ? "target_reached"
            : reason == "target_reached" ? "full_resolution_requires_review" : reason;
        result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
        return result;

        // Each component is added back, re-optimized against the restored residual and kept only
        // if the total cost falls, so the shared cost never rises.
        void RefineSweeps(int sweeps)
        {
            for (int sweep = 0; sweep < sweeps; sweep++)
                for (int k = 0; k < components.Count; k++)
                {
                    ct.ThrowIfCancellationRequested();
                    var old = components[k];
                    var restored = Subtract(residual, old, x, v, ny, 1, ct);
                    // The ppm sigma floor comes from the column nearest the component's current
                    // centre, since the seed column is not stored.
                    int nearest = Enumerable.Range(0, x.Length).MinBy(j => Math.Abs(x[j].X - old.Ppm));
                    var candidate = Optimize(old, restored, weights, x, v, ny, x[nearest].Width * .55, syFloor, options, ct);
                    var next = Subtract(restored, candidate, x, v, ny, -1, ct);
                    double nextCost = Cost(next, weights);
                    if (nextCost < cost) { components[k] = candidate; residual = next; cost = nextCost; }
                }
        }
    }

    public static DosyGaussianField RefineExisting(DosyMapResult map, double[] axis, string mode,
        DosyGaussianField seed, DosyFieldOptions options, IProgress<string>? progress = null,
        CancellationToken ct = default) => GaussianFieldDictionary.RefineExisting(map, axis, mode, seed, options, progress, ct);

    /// <summary>
    /// Weighted sum of squares; the three-argument Cost calls inside Optimize go to its local
    /// function instead.
    /// </summary>
    private static double Cost(double[] values, double[] w)
    {
        double s = 0;
        for (int i = 0; i < values.Length; i++) s += values[i] * values[i] * w[i];
        return s;
    }

    /// <summary>
    /// Adds sign times the component, evaluated at each column centre and axis point, to a copy of
    /// r: -1 subtracts and +1 restores.
    /// </summary>
    private static double[] Subtract(double[] r, DosyFieldComponent c, Column[] x, double[] v, int ny, int sign, CancellationToken ct)
    {
        var result = (double[])r.Clone();
        var wy = v.Select(t => double.IsFinite(t) ? Math.Exp(-.5 * Math.Pow((t - c.Log10Q) / c.SigmaLog10Q, 2)) : 0).ToArray();
        for (int i = 0; i < x.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Columns outside the component's segment bounds are left unchanged.
            if (x[i].X < c.MinimumPpm || x[i].X > c.MaximumPpm) continue;
            double fx = sign * c.Amplitude * Math.Exp(-.5 * Math.Pow((x[i].X - c.Ppm) / c.SigmaPpm, 2));
            for (int j = 0; j < ny; j++) result[i * ny + j] += fx * wy[j];
        }
        return result;
    }

    /// <summary>
    /// Levenberg-Marquardt fit of one Gaussian in a window around the seed, in log amplitude and
    /// log sigmas so those stay positive.
    /// </summary>
    private static DosyFieldComponent Optimize(DosyFieldComponent seed, double[] target, double[] weights, Column[] x,
        double[] v, int ny, double sxFloor, double syFloor, DosyFieldOptions o, CancellationToken ct)
    {
        // Window half-widths are six seed sigmas, but at least eight floor sigmas.
        double rx = Math.Max(seed.SigmaPpm * 6, sxFloor * 8), ry = Math.Max(seed.SigmaLog10Q * 6, syFloor * 8);
        var xx = Enumerable.Range(0, x.Length).Where(j => x[j].X >= seed.MinimumPpm && x[j].X <= seed.MaximumPpm && Math.Abs(x[j].X - seed.Ppm) <= rx).ToArray();
        var yy = Enumerable.Range(0, ny).Where(i => double.IsFinite(v[i]) && Math.Abs(v[i] - seed.Log10Q) <= ry).ToArray();
        // With fewer than two columns or two axis points no 2-D shape can be fitted, so the seed
        // comes back unchanged but flagged.
        if (xx.Length < 2 || yy.Length < 2) return seed with { BoundaryLimited = true };
        double xMinimum = xx.Min(j => x[j].X), xMaximum = xx.Max(j => x[j].X), yMinimum = yy.Min(i => v[i]), yMaximum = yy.Max(i => v[i]);
        var p = new[] { Math.Log(Math.Max(seed.Amplitude, 1e-12)), seed.Ppm, seed.Log10Q, Math.Log(Math.Max(sxFloor, seed.SigmaPpm)), Math.Log(Math.Max(syFloor, seed.SigmaLog10Q)) };
        var lo = new[] { Math.Log(1e-12), xMinimum, yMinimum, Math.Log(sxFloor), Math.Log(syFloor) };
        // Centres are bounded to the window's sample extent and sigmas to half the window radius,
        // capped by the options but never below the floors.
        var hi = new[] { Math.Log(10), xMaximum, yMaximum, Math.Log(Math.Max(sxFloor, Math.Min(o.MaximumSigmaPpm, rx / 2))), Math.Log(Math.Max(syFloor, Math.Min(o.MaximumSigmaLog10, ry / 2))) };
        for (int i = 0; i < 5; i++) p[i] = Math.Clamp(p[i], lo[i], hi[i]);
        double current = Cost(p, null, null), lambda = 1e-3;
        for (int iteration = 0; iteration < 45; iteration++)
        {
            double[,] h = new double[5, 5];
            double[] g = new double[5];
            Cost(p, h, g);
            // Only the lower triangle was accumulated, so it is mirrored before each diagonal is
            // damped by lambda times itself, with a 1e-16 floor.
            for (int i = 0; i < 5; i++) { for (int j = 0; j < i; j++) h[j, i] = h[i, j]; h[i, i] += lambda * Math.Max(h[i, i], 1e-16); }
            // Solves H step = -g by SVD, which still gives a step when H is singular.
            var step = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(h)
                .Svd(true).Solve(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(g).Multiply(-1));
            // Steps are clamped to the bounds; a non-finite value ends the search and keeps the
            // last accepted parameters.
            var alternative = Enumerable.Range(0, 5).Select(k => Math.Clamp(p[k] + step[k], lo[k], hi[k])).ToArray();
            if (alternative.Any(t => !double.IsFinite(t))) break;
            double value = Cost(alternative, null, null);
            if (value < current)
            {
                double improvement = current - value;
                p = alternative;
                current = value;
                // Accepted steps cut lambda threefold and rejected steps multiply it by 5; the
                // search stops past 1e12, on a relative improvement under 1e-9, or after 45
                // iterations.
                lambda = Math.Max(1e-10, lambda / 3);
                if (improvement < 1e-9 * Math.Max(current, 1e-12)) break;
            }
            else if ((lambda *= 5) > 1e12) break;
        }
        double sigmaPpm = Math.Exp(p[3]), sigmaLog = Math.Exp(p[4]);
        // Flags a fit whose 3-sigma extent crosses the segment or the finite axis range, or whose
        // sigma is within 1% of its floor.
        bool boundary = p[1] - 3 * sigmaPpm < seed.MinimumPpm || p[1] + 3 * sigmaPpm > seed.MaximumPpm
            || p[2] - 3 * sigmaLog < v.Where(double.IsFinite).Min() || p[2] + 3 * sigmaLog > v.Where(double.IsFinite).Max()
            || sigmaPpm <= sxFloor * 1.01 || sigmaLog <= syFloor * 1.01;
        return seed with { Amplitude = Math.Exp(p[0]), Ppm = p[1], Log10Q = p[2], SigmaPpm = sigmaPpm, SigmaLog10Q = sigmaLog, BoundaryLimited = boundary };
        // Squared misfit over the window only; when h and g are given it also accumulates the
        // gradient and the Gauss-Newton Hessian.
        double Cost(double[] parameters, double[,]? h = null, double[]? g = null)
        {
            double amplitude = Math.Exp(parameters[0]), sigmaPpm = Math.Exp(parameters[3]), sigmaLog = Math.Exp(parameters[4]);
            double total = 0;
            var wy = yy.Select(i => Math.Exp(-.5 * Math.Pow((v[i] - parameters[2]) / sigmaLog, 2))).ToArray();
            foreach (int i in xx)
            {
                ct.ThrowIfCancellationRequested();
                double zx = (x[i].X - parameters[1]) / sigmaPpm, wx = Math.Exp(-.5 * zx * zx);
                for (int y = 0; y < yy.Length; y++)
                {
                    int j = yy[y], q = i * ny + j;
                    double zy = (v[j] - parameters[2]) / sigmaLog, f = amplitude * wx * wy[y], diff = f - target[q], word = weights[q];
                    total += word * diff * diff;
                    if (h == null || g == null) continue;
                    // Derivatives with respect to log amplitude, ppm, log10Q, log sigmaPpm and log
                    // sigmaLog; the log parameterization makes the sigma terms f times z squared.
                    double[] jacobian = [f, f * zx / sigmaPpm, f * zy / sigmaLog, f * zx * zx, f * zy * zy];
                    for (int m = 0; m < 5; m++) { g[m] += word * jacobian[m] * diff; for (int n = 0; n <= m; n++) h[m, n] += word * jacobian[m] * jacobian[n]; }
                }
            }
            return total;
        }
    }

    /// <summary>
    /// Indices lists the map points merged into the column; Lower and Upper are the ppm bounds of
    /// its segment.
    /// </summary>
    private sealed record Column(double X, double Width, int Segment, int[] Indices, double Lower, double Upper);
}
