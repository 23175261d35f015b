/*
 * Fits a nonnegative sparse set of two-dimensional Gaussian atoms, over ppm and log10 of the axis,
 * to a DOSY weight map. FitV2 first coarsens the grid: ppm points are split into gap-free segments
 * and fixed-size blocks, and positive axis points are sorted by log value and chunked into bins.
 * Local maxima are found on both the grouped image and the original grid and stored as centres
 * through Observe in the shared centers dictionary. Each centre yields a ranked list of candidate
 * shapes. These are turned into unit-norm sparse atoms in round-robin order under atom and entry
 * caps. A greedy nonnegative coordinate solver then picks and refits coefficients, and the result
 * is audited against the original grid.
 */
using System.Diagnostics;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    private static DosyGaussianField FitV2(
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyFieldOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        DosyGaussianField.ValidateFitGrid(map);
        options.Validate();
        // The axis must line up one-to-one with MeasuredD, because weights are read as
        // map.Weights[i * n + k] for both.
        if (axis.Length != map.MeasuredD.Length) throw new ArgumentException("Gaussian dictionary axis size mismatch.");
        var watch = Stopwatch.StartNew(); int n = axis.Length;
        double[] widths = DosyGaussianField.LogWidths(axis);
        // Only positive MeasuredD values can take a logarithm, so other axis points get no order.
        // Their binOf and binIndex stay -1, and they belong to no bin.
        int[] logOrder = Enumerable.Range(0, n).Where(i => map.MeasuredD[i] > 0).OrderBy(i => Math.Log(map.MeasuredD[i])).ToArray();
        double[] logs = logOrder.Select(i => Math.Log10(map.MeasuredD[i])).ToArray();
        int[] binOf = new int[n]; Array.Fill(binOf, -1);
        for (int order = 0; order < logOrder.Length; order++) binOf[logOrder[order]] = order;
        // The chunk size is the ceiling of the point count over MaximumAxisPoints. For example,
        // 250 points with a limit of 64 give chunks of 4, so there are 63 bins. Each bin is
        // centred at the geometric mean of its MeasuredD values, and its width is the sum of its
        // cell widths.
        AxisBin[] bins = logOrder.Chunk(Math.Max(1, (int)Math.Ceiling((double)logOrder.Length / options.MaximumAxisPoints))).Select(chunk => new AxisBin(Math.Exp(chunk.Average(i => Math.Log(map.MeasuredD[i]))), chunk.Sum(i => widths[i]), chunk)).ToArray();
        int eligible = Enumerable.Range(0, map.Ppm.Length).Count(i => !DosyGaussianField.SkipFit(map, i));
        // For example, 1000 eligible points with MaximumPpmPoints 300 give blocks of 4 ppm points.
        int ppmGroupSize = Math.Max(1, (int)Math.Ceiling((double)eligible / options.MaximumPpmPoints));
        int originalColumn = 0; var columns = new List<Column>(); var segments = new Dictionary<int, int[]>();
        // Splits the ppm points into runs of non-skipped points. A run ends at a skipped point or
        // where DescriptiveGapBefore reports a gap, except at the run's own first point.
        // originalColumn counts these segments, and segments maps each one to its original
        // indices.
        for (int start = 0; start < map.Ppm.Length;)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, start)) { start++; continue; }
            int finish = start;
            while (finish < map.Ppm.Length && !DosyGaussianField.SkipFit(map, finish) && (finish == start || !DosyGaussianField.DescriptiveGapBefore(map, finish))) finish++;
            int[] segment = Enumerable.Range(start, finish - start).ToArray(); segments[originalColumn] = segment;
            double segmentMin = segment.Min(i => map.Ppm[i]), segmentMax = segment.Max(i => map.Ppm[i]);
            // Each block becomes a Column with a WidthPpm-weighted mean ppm and a total width. It
            // also carries its segment's ppm bounds, which later clamp its templates.
            foreach (var block in segment.Chunk(ppmGroupSize)) { double weight = block.Sum(i => map.WidthPpm[i]); columns.Add(new Column(block.Sum(i => map.Ppm[i] * map.WidthPpm[i]) / weight, weight, originalColumn, block, segmentMin, segmentMax)); }
            originalColumn++;
            start = finish;
        }
        var status = new DosyDictionaryAudit { EligiblePpmPoints = eligible };
        var field = new DosyGaussianField { Algorithm = CurrentAlgorithm, ProtocolVersion = "dictionary-v2", RevisionId = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, Options = AnalysisRunner.Clone(options), Axis = axis.ToArray(), AxisMode = mode, InputSha256 = DosyGaussianField.Fingerprint(map, axis), FitPpmPoints = columns.Count, FitAxisPoints = bins.Length, RegularizationRelative = options.RegularizationRelative, DictionaryAudit = status,
            CoefficientConvention = "Nonnegative coefficients of weighted unit-L2 Gaussian atoms; peak density is NOT area. Weighted means of original-cell Gaussian rows are used when fitting grouped cells. Fixed sparse rectangle 4 sigma, fair per-centre rounds, original-resolution audit; full sampled Gaussian reconstruction.",
            Notice = "Dictionary-v2 fits the preserved inverse field, not observations or species. Grouping evaluates mean Gaussian rows, not Gaussian at mean coordinates. Sparse optimization omits far tails with declared continuous-atom bounds; the complete Gaussian sampler and original-resolution errors audit the final reconstruction. No original weights, corrections or molecular moments changed." };
        if (map.Options.IsSignedV22Mf && map.SignedV22Fit?.Rank == 0) { field.Status = "no_signal_supported"; return field; }
        // At least three bins are required because peak detection compares each bin with both of
        // its neighbours.
        if (columns.Count < 2 || bins.Length < 3) { field.Status = columns.Count == 0 ? "no_continuous_support" : "sparse_continuous_support_requires_review"; return field; }
        Column[] x = columns.ToArray(); int m = bins.Length;
        double[] image = new double[x.Length * m]; double[] cellArea = new double[image.Length]; double scale = 0;
        // Each grouped cell holds the mean density of its block and bin: the sum of weight times
        // ppm width, divided by the cell area. scale is the highest per-point density, weight over
        // axis width, over all original points in the groups.
        for (int c = 0; c < x.Length; c++) for (int r = 0; r < m; r++) { double sum = 0; foreach (int i in x[c].Indices) foreach (int k in bins[r].Indices) { sum += map.Weights[i * n + k] * map.WidthPpm[i]; scale = Math.Max(scale, map.Weights[i * n + k] / widths[k]); } image[c * m + r] = sum / (x[c].Width * bins[r].Width); cellArea[c * m + r] = x[c].Width * bins[r].Width; }
        if (!double.IsFinite(scale) || image.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException("Invalid nonnegative dictionary density.");
        if (scale <= 0) { field.Status = "empty"; return field; }
        // After this division the densest original point maps to 1. MinimumPeakFraction can then
        // be compared directly with image values.
        for (int i = 0; i < image.Length; i++) image[i] /= scale;
        int[] columnOf = new int[map.Ppm.Length]; Array.Fill(columnOf, -1);
        for (int col = 0; col < x.Length; col++) foreach (int row in x[col].Indices) columnOf[row] = col;
        int[] binIndex = new int[n]; Array.Fill(binIndex, -1);
        for (int b = 0; b < m; b++) foreach (int bin in bins[b].Indices) binIndex[bin] = b;
        var centers = new Dictionary<(int, int), CenterV2>();
        // The stride is the ceiling of columns over 192. For example, 500 columns give a stride of
        // 3, so a peak that is not also a ppm maximum is kept only on every third column.
        int spatialStride = Math.Max(1, (int)Math.Ceiling(x.Length / 192d));
        for (int c = 0; c < x.Length; c++) for (int r = 1; r < m - 1; r++)
        {
            double center = image[c * m + r];
            // The value must be strictly above the lower bin and not below the upper bin. On a
            // flat plateau, only the highest-index cell passes.
            if (center < options.MinimumPeakFraction || center <= image[c * m + r - 1] || center < image[c * m + r + 1]) continue;
            // Neighbours in another segment are ignored, so a peak at a segment edge can still
            // count as stable along ppm.
            bool rowStable = (c == 0 || x[c - 1].Segment != x[c].Segment || center > image[(c - 1) * m + r])
                && (c == x.Length - 1 || x[c + 1].Segment != x[c].Segment || center >= image[(c + 1) * m + r]);
            if (c % spatialStride != 0 && !rowStable) continue;
            // The original point with the largest weight inside the grouped cell anchors the
            // centre.
            var best = x[c].Indices.SelectMany(i => bins[r].Indices.Select(bin => (i, bin, map.Weights[i * n + bin]))).MaxBy(p => p.Item3);
            Observe(c, r, best.i, best.bin, rowStable);
        }
        // Original-resolution pass: finds points that are local maxima along the log-sorted axis
        // and along ppm within their segment. It uses the same tie rules and the same scaled
        // threshold. These points are recorded under their grouped cell with local set to true.
        foreach (var segment in segments.Values) for (int a = 0; a < segment.Length; a++) { ct.ThrowIfCancellationRequested(); for (int b = 1; b < logOrder.Length - 1; b++) { int i = segment[a], k = logOrder[b]; double center = Weight(i, k); if (center / widths[k] / scale < options.MinimumPeakFraction || center <= Weight(i, logOrder[b - 1]) || center < Weight(i, logOrder[b + 1])) continue; if (a > 0 && center <= Weight(segment[a - 1], k) || a < segment.Length - 1 && center < Weight(segment[a + 1], k)) continue; Observe(columnOf[i], binIndex[k], i, k, true); } }
        var sources = new List<IEnumerator<DosyFieldComponent>>(); int totalTemplates = 0;
        // Centres are visited by original ppm index and then by axis value, which fixes the order
        // of sources.
        foreach (var center in centers.Values.OrderBy(c => c.OriginalColumn).ThenBy(c => axis[c.OriginalBin]))
        {
            ct.ThrowIfCancellationRequested();
            var col = x[center.Column]; int[] segment = segments[col.Segment]; int requestedBin = binOf[center.OriginalBin];
            // ShapeV2 reads the axis profile at the centre's original ppm. Item1 serves as the log
            // sigma estimate and Item2 as a profile height.
            var shape = ShapeV2(logOrder.Select(k => Weight(center.OriginalColumn, k)).ToArray(), logs, requestedBin, widths[center.OriginalBin]);
            // A centre is dropped when its profile height is under 10% of the observed height or
            // below the peak threshold.
            if (shape.Item2 < center.Height * 0.1 || shape.Item2 / widths[center.OriginalBin] / scale < options.MinimumPeakFraction) continue;
            var row = ShapeV2(segment.Select(i => Weight(i, center.OriginalBin)).ToArray(), segment.Select(i => map.Ppm[i]).ToArray(), Array.IndexOf(segment, center.OriginalColumn), map.WidthPpm[center.OriginalColumn]);
            double floorX = map.WidthPpm[center.OriginalColumn] * .55;
            double floorY = widths[center.OriginalBin] * .55;
            // The sigma cap is twice the estimate, limited by the option maximum and never below
            // the floor. For example, a width of 0.01, an estimate of 0.004 and a maximum of 0.05
            // give a floor of 0.0055, a spread of 0.008, and an estimatedX of 0.0055.
            double ppmSpread = Math.Max(floorX, Math.Min(options.MaximumSigmaPpm, 2d * row.Item1));
            double logSpread = Math.Max(floorY, Math.Min(options.MaximumSigmaLog10, 2d * shape.Item1));
            double estimatedX = Math.Clamp(row.Item1, floorX, ppmSpread), estimatedY = Math.Clamp(shape.Item1, floorY, logSpread);
            double[] alphas = ScalesV2(floorX, estimatedX, ppmSpread), rhos = ScalesV2(floorY, estimatedY, logSpread);
            double ppm = map.Ppm[center.OriginalColumn], logAxis = Math.Log10(axis[center.OriginalBin]);
            var candidates = new List<(DosyFieldComponent Component, double Priority)>();
            foreach (double sx in alphas) foreach (double sy in rhos)
            {
                // The priority is the summed absolute log ratio to the estimates. Doubling only sx
                // gives ln 2, about 0.69.
                double family = Math.Abs(Math.Log(sx / estimatedX)) + Math.Abs(Math.Log(sy / estimatedY));
                // Changing both sigmas adds a penalty of 1, so single-axis variants come ahead of
                // joint ones.
                if (Math.Abs(sx / estimatedX - 1) > 1e-10 && Math.Abs(sy / estimatedY - 1) > 1e-10) family += 1;
                candidates.Add((Template(ppm, logAxis, sx, sy), family));
            }
            foreach (int cell in new[] { -1, 1 }) foreach (var (offset, sharpness, priority) in new[] { (.5, .7, .38), (1d, .5, .68) })
            {
                // Shoulder templates are shifted by ±0.5 or ±1 estimated log sigma and narrowed. A
                // shift that falls outside the sorted log range is skipped.
                double q = logAxis + cell * estimatedY * offset; int bestLog = Enumerable.Range(0, logs.Length).MinBy(i => Math.Abs(logs[i] - q)); if (q < logs[0] || q > logs[^1]) continue;
                // The nearest original axis point at the centre's ppm must carry at least the
                // threshold weight and 5% of the centre height.
                if (Weight(center.OriginalColumn, logOrder[bestLog]) < Math.Max(options.MinimumPeakFraction * widths[logOrder[bestLog]] * scale, center.Height * .05)) continue;
                candidates.Add((Template(ppm, q, estimatedX, Math.Max(floorY, estimatedY * sharpness)), priority));
            }
            candidates.Add((Template(ppm, logAxis, estimatedX, Math.Max(floorY, estimatedY * .5)), .69));
            candidates.Add((Template(ppm, logAxis, floorX, estimatedY), 1.05));
            candidates.Add((Template(ppm, logAxis, estimatedX, floorY), 1.05));
            // Centres found on the grouped image also get four copies, shifted by 0.35 of a cell.
            // Their priority of 0.2 places them first.
            if (center.Spatial) foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                candidates.Add((Template(ppm + dx * map.WidthPpm[center.OriginalColumn] * .35, logAxis + dy * widths[center.OriginalBin] * .35, estimatedX, estimatedY), .2));
            // Ties in priority are broken by narrower sigmas. Distinct then drops duplicate shapes
            // by value equality, keeping the first one in this order.
            var shapes = candidates.OrderBy(t => t.Priority).ThenBy(t => t.Component.SigmaPpm).ThenBy(t => t.Component.SigmaLog10Q).Select(t => t.Component).Distinct().ToArray();
            totalTemplates += shapes.Length; sources.Add(shapes.AsEnumerable().GetEnumerator());
            // Amplitude is 1 because scaling comes from the solved coefficient and atom norm. The
            // ppm centre is clamped into the segment, and both sigmas are floored.
            DosyFieldComponent Template(double p, double q, double sx, double sy) => new(1d, Math.Clamp(p, col.Lower, col.Upper), q, Math.Max(floorX, sx), Math.Max(floorY, sy), col.Lower, col.Upper, false);
        }
        status.CandidateCenters = sources.Count;
        // On each pass of the while loop, every centre gives at most one candidate, in
        // SpaceOrderV2 order. This keeps one centre from filling the atom budget. covered marks
        // centres that produced at least one atom.
        var atoms = new List<Atom>(); int[] cursor = SpaceOrderV2(sources.Count); int sparseEntries = 0; bool resourceLimited = false; bool[] covered = new bool[sources.Count];
        // For example, a MinimumPeakFraction of 0.01 and a target error of 0.05 give a peak
        // residual target of max(0.02, 0.01) = 0.02.
        var execution = new DosyDictionaryExecutionAudit { InputSha256 = field.InputSha256, TemplateCandidates = totalTemplates, GlobalRelativeErrorTarget = options.TargetRelativeError, PositivePeakResidualTarget = Math.Max(options.MinimumPeakFraction * 2d, options.TargetRelativeError * .2d) };
        status.Execution = execution; bool active = true;
        while (active && atoms.Count < options.MaximumDictionaryAtoms)
        {
            active = false;
            foreach (int id in cursor)
            {
                ct.ThrowIfCancellationRequested(); var it = sources[id]; if (!it.MoveNext()) continue;
                active = true; var shape = it.Current;
                // active is set before this check so a pass that hits the cap can still end the
                // outer loop.
                if (atoms.Count >= options.MaximumDictionaryAtoms) { resourceLimited = true; break; }
                execution.ExaminedCandidates++;
                // Support is limited to grouped cells with any original point within 4 sigma of
                // the centre, in ppm and in log10 axis.
                var rows = Enumerable.Range(0, x.Length).Where(r => x[r].Indices.Any(i => Math.Abs(map.Ppm[i] - shape.Ppm) <= 4 * shape.SigmaPpm)).ToArray();
                var cols = Enumerable.Range(0, m).Where(col => bins[col].Indices.Any(k => Math.Abs(Math.Log10(axis[k]) - shape.Log10Q) <= 4 * shape.SigmaLog10Q)).ToArray();
                // A candidate that would push the total past 8,000,000 entries is skipped, not
                // ended on, so smaller later candidates may still fit.
                if (sparseEntries + (long)rows.Length * cols.Length > 8000000L) { resourceLimited = true; status.SkippedCandidates++; continue; }
                // Each factor is the width-weighted mean of the Gaussian over a group's original
                // points, not the Gaussian at the group's mean. The atom is their outer product.
                double[] wx = rows.Select(r => x[r].Indices.Sum(i => map.WidthPpm[i] * Bell(map.Ppm[i], shape.Ppm, shape.SigmaPpm)) / x[r].Indices.Sum(i => map.WidthPpm[i])).ToArray(); double[] wy = cols.Select(col => bins[col].Indices.Sum(k => widths[k] * Bell(Math.Log10(axis[k]), shape.Log10Q, shape.SigmaLog10Q)) / bins[col].Indices.Sum(k => widths[k])).ToArray();
                int[] indices = new int[wx.Length * wy.Length]; double[] values = new double[indices.Length]; int e = 0; double ss = 0;
                for (int r = 0; r < wx.Length; r++) for (int col = 0; col < wy.Length; col++) { int index = rows[r] * m + cols[col]; double v = wx[r] * wy[col]; indices[e] = index; values[e++] = v; ss += cellArea[index] * v * v; }
                // The norm is weighted by cell area. It is kept as Norm so coefficients can be
                // turned back into amplitudes.
                ss = Math.Sqrt(ss); if (!(ss > 0)) { execution.ZeroNormCandidates++; continue; }
                for (int i = 0; i < values.Length; i++) values[i] /= ss;
                atoms.Add(new Atom(shape, indices, values, ss)); sparseEntries += indices.Length; covered[id] = true;
            }
        }
        execution.UnexaminedCandidates = totalTemplates - execution.ExaminedCandidates;
        execution.CandidateCountLimitReached = atoms.Count >= options.MaximumDictionaryAtoms && execution.UnexaminedCandidates > 0;
        execution.SparseEntryLimitReached = status.SkippedCandidates > 0;
        // This replaces the value set inside the loop with the two recorded limit flags.
        resourceLimited = execution.CandidateCountLimitReached || execution.SparseEntryLimitReached;
        foreach (var e in sources) e.Dispose(); status.CoveredCenters = covered.Count(v => v); status.SparseEntries = sparseEntries;
        field.DictionaryAtoms = atoms.Count; field.DictionaryResourceLimited = resourceLimited;
        // initial is the area-weighted squared norm of the scaled image. Both the ridge and every
        // tolerance below scale with its square root.
        double initial = Dot(image, image, cellArea); double ridge = options.RegularizationRelative * Math.Sqrt(initial);
        // If MaximumComponents runs out before any other stop, the reason stays active_atom_limit.
        var residual = image.ToArray(); var chosen = new List<int>(); var coefficients = new List<double>(); var selected = new HashSet<int>(); string stopReason = atoms.Count == 0 ? "unresolved_support_retained" : "active_atom_limit"; int solverIterations = 0;
        for (int add = 0; add < options.MaximumComponents; add++)
        {
            ct.ThrowIfCancellationRequested(); int bestAtom = -1; double best = ridge;
            for (int j = 0; j < atoms.Count; j++) { if (selected.Contains(j)) continue; if (j % 128 == 0) ct.ThrowIfCancellationRequested(); double c = Correlation(atoms[j], residual, cellArea); if (c > best) { bestAtom = j; best = c; } }
            // The search stops when no unselected atom beats the ridge, or beats it by less than
            // 1e-6 of the image norm.
            if (bestAtom < 0 || best - ridge < Math.Sqrt(initial) * 1e-6) { if (atoms.Count > 0) stopReason = "coefficient_stationary"; break; }
            selected.Add(bestAtom); chosen.Add(bestAtom); coefficients.Add(0); execution.LastCoefficientsConverged = false; execution.LastCoefficientSweeps = 0;
            for (int sweep = 0; sweep < 300; sweep++)
            {
                ct.ThrowIfCancellationRequested(); double maximum = 0;
                for (int k = 0; k < chosen.Count; k++)
                {
                    // This is a nonnegative soft-threshold step for a unit-norm atom. The residual
                    // is updated at once, so later atoms in the same sweep see this change.
                    var a = atoms[chosen[k]]; double old = coefficients[k]; double updated = Math.Max(0, old + Correlation(a, residual, cellArea) - ridge), delta = updated - old;
                    if (delta != 0) for (int i = 0; i < a.Indices.Length; i++) residual[a.Indices[i]] -= delta * a.Values[i];
                    coefficients[k] = updated; maximum = Math.Max(maximum, Math.Abs(delta));
                }
                solverIterations++; execution.LastCoefficientSweeps++; execution.LastCoefficientChangeRelative = maximum / Math.Sqrt(initial);
                // Sweeps end when the largest change falls to 1e-8 of the image norm, or after 300
                // sweeps.
                if (maximum <= Math.Sqrt(initial) * 1e-8) { execution.LastCoefficientsConverged = true; break; }
            }
            double squared = Dot(residual, residual, cellArea); progress?.Report($"Dictionary-v2: {chosen.Count} active / {atoms.Count} atoms · {status.CoveredCenters}/{status.CandidateCenters} centres · grouped error {Math.Sqrt(squared / initial):P1}");
            // Both the global error and the largest positive residual must meet their targets.
            if (Math.Sqrt(squared / initial) <= options.TargetRelativeError && residual.Max() <= execution.PositivePeakResidualTarget) { stopReason = "target_reached"; break; }
        }
        execution.SelectedAtoms = chosen.Count;
        execution.ActiveSelectionLimitReached = stopReason == "active_atom_limit";
        execution.StoppingReason = stopReason;
        execution.CoefficientSweepLimitReached = execution.LastCoefficientSweeps == 300 && !execution.LastCoefficientsConverged;
        execution.GroupedRelativeError = Math.Sqrt(Dot(residual, residual, cellArea) / initial);
        execution.GroupedPeakResidual = Math.Max(0d, residual.Max());
        execution.GroupedGlobalCriterionPassed = execution.GroupedRelativeError <= execution.GlobalRelativeErrorTarget;
        execution.GroupedPeakCriterionPassed = execution.GroupedPeakResidual <= execution.PositivePeakResidualTarget;
        double projectedGradient = 0d; var activeCoefficients = chosen.Select((atomIndex, order) => (atomIndex, value: coefficients[order])).ToDictionary(p => p.atomIndex, p => p.value);
        for (int j = 0; j < atoms.Count; j++)
        {
            if (j % 128 == 0) ct.ThrowIfCancellationRequested();
            double gradient = Correlation(atoms[j], residual, cellArea) - ridge;
            // A positive active coefficient can move either way, so any gradient counts. An
            // inactive or zero one can only grow, so only a positive gradient counts.
            double blockingGradient = activeCoefficients.TryGetValue(j, out double activeValue) && activeValue > 0d ? Math.Abs(gradient) : Math.Max(0d, gradient);
            projectedGradient = Math.Max(projectedGradient, blockingGradient);
        }
        execution.ProjectedGradientRelative = projectedGradient / Math.Sqrt(initial);
        // Multiplying by scale undoes the image normalisation, and dividing by Norm undoes the
        // unit-norm atom scaling. Zero coefficients produce no component.
        field.Components = chosen.Select((id, order) => (Atom: atoms[id], Value: coefficients[order])).Where(p => p.Value > 0).Select(p => { var a = p.Atom.Shape; return a with { Amplitude = p.Value * scale / p.Atom.Norm }; }).ToArray();
        field.ActiveAtoms = field.Components.Length; field.SolverIterations = solverIterations;
        double err = 0, norm = 0, den = 0, fitted = 0, mapped = 0, worst = 0, fullPeakDifference = 0;
        var sampler = new DosyGaussianField.Sampler(field, axis); double[] sampledRow = new double[n];
        for (int fit = 0; fit < map.Ppm.Length; fit++)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, fit)) continue;
            // The sampler evaluates the full Gaussians, tails included, on every non-skipped
            // original ppm row.
            sampler.Row(map.Ppm[fit], sampledRow);
            for (int k = 0; k < n; k++)
            {
                double mapWeight = map.Weights[fit * n + k]; mapped += mapWeight * map.WidthPpm[fit];
                // Points with zero axis width still add to mapped but are left out of the error
                // sums.
                if (widths[k] <= 0) continue;
                double target = mapWeight / widths[k], cellArea2 = widths[k] * map.WidthPpm[fit], approx = sampledRow[k], scaled = (target - approx) / scale;
                // err and norm are measured on scaled densities, and den and fitted on raw ones.
                // worst is the highest target density.
                err += scaled * scaled * cellArea2; norm += Math.Pow(target / scale, 2) * cellArea2; den += target * cellArea2; fitted += approx * cellArea2; worst = Math.Max(worst, target); fullPeakDifference = Math.Max(fullPeakDifference, target - approx);
            }
        }
        // RelativeAreaError compares fitted with target integrated density. MappedSignalFraction
        // is the share of weight on positive-width axis points.
        field.MaximumDensity = worst; field.RelativeError = norm > 0 ? Math.Sqrt(err / norm) : 0; field.RelativeAreaError = den > 0 ? fitted / den - 1 : 0; field.MappedSignalFraction = mapped > 0 ? den / mapped : 0;
        status.FullResolutionPeakResidual = worst > 0 ? fullPeakDifference / worst : 0d;
        execution.FullResolutionGlobalCriterionPassed = field.RelativeError <= execution.GlobalRelativeErrorTarget;
        execution.FullResolutionPeakCriterionPassed = status.FullResolutionPeakResidual <= execution.PositivePeakResidualTarget;
        // This uses the same thresholds as the execution targets, applied at original resolution.
        bool fairComplete = field.RelativeError <= options.TargetRelativeError && status.FullResolutionPeakResidual <= Math.Max(options.MinimumPeakFraction * 2d, options.TargetRelativeError * .2d);
        // A resource limit takes precedence. Otherwise target_reached becomes
        // full_resolution_requires_review when the original-resolution check fails.
        field.Status = resourceLimited ? "dictionary_resource_requires_review" : stopReason == "target_reached" && !fairComplete ? "full_resolution_requires_review" : stopReason; field.ElapsedSeconds = watch.Elapsed.TotalSeconds; ct.ThrowIfCancellationRequested(); field.Validate(); return field;
        void Observe(int y, int z, int iPoint, int k, bool local)
        {
            // Only the tallest observation per grouped cell is kept, together with its local flag.
            // An equal or lower later observation is ignored.
            var key = (y, z); double height = Weight(iPoint, k);
            if (!centers.TryGetValue(key, out var existing) || height > existing.Height) centers[key] = new CenterV2(y, z, iPoint, k, height, local);
        }
        double Weight(int i, int b) => map.Weights[i * n + b];
        // Bell is an unnormalised Gaussian with a peak of 1 at the centre.
        static double Bell(double value, double center, double sigma) => Math.Exp(-0.5 * Math.Pow((value - center) / sigma, 2));
    }
}
