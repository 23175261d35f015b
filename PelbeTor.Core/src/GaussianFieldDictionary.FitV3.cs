/*
 * Fits a sum of nonnegative separable Gaussians to a DOSY weight map, with one factor along ppm
 * and one along log10 of the measured axis. The map is first grouped into a bounded set of ppm
 * columns and axis bins. Peak centres found on the grouped and original grids each give a ranked
 * list of candidate shapes, drawn round-robin into a dictionary of factorized atoms under an atom
 * cap and a stored-entry budget. A greedy active-set loop with coordinate descent picks atoms and
 * sets their coefficients against the grouped image. The kept atoms become components, and their
 * reconstruction is audited against every original cell before the status is set.
 */
using System.Diagnostics;

namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Returns early with a status when there is no usable support, and throws on a mismatched
    /// axis, on invalid grouped densities, or on cancellation. The local functions at the end share
    /// its locals, so Value must not run before scale is set.
    /// </summary>
    private static DosyGaussianField FitV3(
        DosyMapResult map, double[] axis, string mode, DosyFieldOptions options,
        IProgress<string>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        DosyGaussianField.ValidateFitGrid(map);
        options.Validate();
        // map.Weights is read as n entries per ppm column at index c * n + w, so the axis length
        // must equal the measured point count.
        if (axis.Length != map.MeasuredD.Length)
            throw new ArgumentException("Gaussian dictionary axis size mismatch.");
        var timer = Stopwatch.StartNew();
        int n = axis.Length;
        var widths = DosyGaussianField.LogWidths(axis);
        // Only axis points with a positive log width take part, ranked by axis value; position
        // maps each original index to its rank, or -1 for excluded points.
        var order = Enumerable.Range(0, n)
            .Where(i => widths[i] > 0).OrderBy(i => axis[i]).ToArray();
        var logs = order.Select(i => Math.Log10(axis[i])).ToArray();
        var position = new int[n];
        Array.Fill(position, -1);
        for (int p = 0; p < order.Length; p++) position[order[p]] = p;
        // Chunk size is ceil(count / MaximumAxisPoints) and at least 1, so 250 ranked points with
        // a limit of 100 give chunks of 3 and 84 bins. Each bin keeps its width-weighted mean
        // log10 position, total width and original indices.
        var bins = order.Chunk(Math.Max(1, (int)Math.Ceiling(
            order.Length / (double)options.MaximumAxisPoints))).Select(indices => new AxisBin(indices.Sum(i => Math.Log10(axis[i]) * widths[i]) / indices.Sum(i => widths[i]), indices.Sum(i => widths[i]), indices)).ToArray();
        int eligible = Enumerable.Range(0, map.Ppm.Length)
            .Count(c => map.WidthPpm[c] > 0);
        // The stride comes from the positive-width column count but is applied inside each
        // segment, so the bound on grouped columns holds per segment rather than globally.
        int ppmStride = Math.Max(1, (int)Math.Ceiling(eligible / (double)options.MaximumPpmPoints));
        int segments = 0;
        var columns = new List<Column>();
        var segmentColumns = new Dictionary<int, int[]>();
        // A segment is a run of fitted columns with no descriptive gap. The gap test is skipped
        // for the first column, so each segment has at least one member and the loop always
        // advances.
        for (int start = 0; start < map.Ppm.Length; )
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, start)) { start++; continue; }
            int end = start;
            while (end < map.Ppm.Length && !DosyGaussianField.SkipFit(map, end) &&
                   (end == start || !DosyGaussianField.DescriptiveGapBefore(map, end))) ++end;
            int[] indices = Enumerable.Range(start, end - start).ToArray();
            segmentColumns.Add(segments, indices);
            // The segment spans its cells' edges, so a one-column segment is not a zero-width support.
            double segmentLow = indices.Min(i => map.Ppm[i] - map.WidthPpm[i] / 2);
            double segmentHigh = indices.Max(i => map.Ppm[i] + map.WidthPpm[i] / 2);
            // With stride 2, a segment of columns 5, 6, 7 becomes groups {5, 6} and {7}. Each
            // group sits at its width-weighted mean ppm, and every group carries the whole
            // segment's edges.
            foreach (var part in indices.Chunk(ppmStride))
            {
                var partArray = part.ToArray();
                double rows = partArray.Sum(i => map.WidthPpm[i]);
                columns.Add(new Column(partArray.Sum(i => map.Ppm[i] * map.WidthPpm[i]) / rows,
                    rows, segments, partArray, segmentLow, segmentHigh));
            }
            ++segments;
            start = end;
        }
        var audit = new DosyDictionaryAudit { EligiblePpmPoints = eligible,
            StorageConvention = "separable-original-grouped-factors-v1" };
        var result = new DosyGaussianField
        {
            Algorithm = SeparableAlgorithm, ProtocolVersion = "dictionary-v3-separable",
            RevisionId = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow,
            Options = AnalysisRunner.Clone(options), Axis = axis.ToArray(), AxisMode = mode,
            InputSha256 = DosyGaussianField.Fingerprint(map, axis), FitPpmPoints = columns.Count,
            FitAxisPoints = bins.Length, RegularizationRelative = options.RegularizationRelative,
            DictionaryAudit = audit,
            CoefficientConvention =
                "Nonnegative coefficients of weighted unit-L2 separable Gaussian atoms; peak density is NOT area. " +
                "Weighted means of original-cell Gaussian rows, fixed sparse rectangle 4 sigma and fair per-centre rounds are retained. " +
                "Factor pairs, not Cartesian cells, consume the same 8-million stored-entry budget. Zero coefficients release active slots; complete Gaussian reconstruction audits original cells.",
            Notice = "Dictionary-v3-separable is a PelbeTor numerical revision of dictionary-v2: equivalent factorized Gaussian operators avoid Cartesian storage, and zero active coefficients release slots. It fits the preserved inverse field, not observations or species. Unresolved boundary-only support is retained without fabricated Gaussian breadth. No original weights, corrections or molecular moments changed."
        };
        // These checks come after the result is filled, so early statuses still carry the
        // fingerprint, options and grid counts.
        if (map.Options.IsSignedV22Mf && map.SignedV22Fit?.Rank == 0)
            { result.Status = "no_signal_supported"; return result; }
        // The peak searches below compare each interior bin with two neighbours and need at least
        // three bins. Zero columns and merely sparse support are reported separately.
        if (columns.Count < 2 || bins.Length < 3)
        { result.Status = columns.Count == 0 ? "no_continuous_support"
            : "sparse_continuous_support_requires_review"; return result; }
        var x = columns.ToArray();
        int M = bins.Length;
        // baseValues is the grouped image, row-major with M bins per grouped column. templateAreas
        // holds each grouped cell's ppm-by-log area, the weight Dot applies to every norm below.
        var baseValues = new double[x.Length * M];
        var templateAreas = new double[baseValues.Length];
        double scale = 0;
        for (int i = 0; i < x.Length; i++)
            for (int j = 0; j < M; j++)
            {
                double rectangle = 0;
                foreach (int c in x[i].Indices)
                    foreach (int w in bins[j].Indices)
                    {
                        // Each original cell adds its weight times its ppm width, that is its
                        // density times its area. Dividing by the grouped cell's area therefore
                        // gives the area-weighted mean density, while scale tracks the largest
                        // original density.
                        rectangle += map.Weights[c * n + w] * map.WidthPpm[c];
                        scale = Math.Max(scale, map.Weights[c * n + w] / widths[w]);
                    }
                // A weighted mean never exceeds the maximum, so every value lies in [0, 1] after
                // scaling. For example, equal-area densities 4 and 2 give 3, which becomes 0.75
                // with a scale of 4.
                baseValues[i * M + j] = rectangle / (x[i].Width * bins[j].Width);
                templateAreas[i * M + j] = x[i].Width * bins[j].Width;
            }
        if (!double.IsFinite(scale) || baseValues.Any(v => !double.IsFinite(v) || v < 0))
            throw new InvalidDataException("Invalid nonnegative dictionary density.");
        // An all-zero map leaves scale at 0, and returning here avoids dividing by it.
        if (scale <= 0) { result.Status = "empty"; return result; }
        for (int k = 0; k < baseValues.Length; k++) baseValues[k] /= scale;

        // Counts fitted columns whose ranked-axis profile has no interior peak at or above
        // MinimumPeakFraction but rises to one at its first or last point. With no atoms, this
        // count picks the stopping reason.
        for (int c = 0; c < map.Ppm.Length; c++)
        {
            if (DosyGaussianField.SkipFit(map, c)) continue;
            bool descriptive = false;
            // An interior peak must strictly exceed its lower neighbour and at least match its
            // upper one, so a flat top counts once, at its lowest rank.
            for (int p = 1; p < order.Length - 1 && !descriptive; p++)
            {
                double v = Value(c, order[p]);
                descriptive = v >= options.MinimumPeakFraction && v > Value(c, order[p - 1]) &&
                              v >= Value(c, order[p + 1]);
            }
            if (!descriptive && ((Value(c, order[0]) >= options.MinimumPeakFraction && Value(c, order[0]) > Value(c, order[1])) ||
                (Value(c, order[^1]) >= options.MinimumPeakFraction && Value(c, order[^1]) > Value(c, order[^2]))))
                ++audit.BoundaryOnlyPpmPoints;
        }
        // Maps each original column to its grouped column and each axis index to its bin. Skipped
        // or excluded entries stay -1.
        var columnSegment = new int[map.Ppm.Length]; Array.Fill(columnSegment, -1);
        for (int s = 0; s < x.Length; s++) foreach (int i in x[s].Indices) columnSegment[i] = s;
        var binPosition = new int[n]; Array.Fill(binPosition, -1);
        for (int j = 0; j < M; j++) foreach (int w in bins[j].Indices) binPosition[w] = j;
        var centers = new Dictionary<(int, int), CenterV2>();
        // Non-isolated grouped peaks are kept only on every localStride-th grouped column, roughly
        // 192 columns at most; 400 grouped columns give a stride of 3.
        int localStride = Math.Max(1, (int)Math.Ceiling(x.Length / 192d));
        for (int s = 0; s < x.Length; s++) for (int j = 1; j < M - 1; j++)
        {
            double v = baseValues[s * M + j];
            if (v < options.MinimumPeakFraction || v <= baseValues[s * M + j - 1] ||
                v < baseValues[s * M + j + 1]) continue;
            // A peak is isolated when it also beats the same bin in neighbouring grouped columns
            // of its segment: strictly on the left, at least equally on the right, so a tie is
            // credited once.
            bool isolated = s == 0 || x[s-1].Segment != x[s].Segment || v > baseValues[(s-1)*M+j];
            isolated &= s == x.Length - 1 || x[s+1].Segment != x[s].Segment || v >= baseValues[(s+1)*M+j];
            if (s % localStride != 0 && !isolated) continue;
            // The centre is placed on the densest original cell inside the grouped rectangle, not
            // at the grouped cell's mean position.
            var best = x[s].Indices.SelectMany(i => bins[j].Indices.Select(w => (i, w, v: Value(i, w))))
                .MaxBy(t => t.v);
            Add(s, j, best.i, best.w, isolated);
        }
        // A second search at original resolution adds isolated peaks that grouping may have
        // averaged away. Add keys them by grouped cell, so only the highest centre per grouped
        // cell survives.
        foreach (var indices in segmentColumns.Values)
            for (int p = 0; p < indices.Length; p++)
            {
                ct.ThrowIfCancellationRequested();
                int i = indices[p];
                for (int j = 1; j < order.Length - 1; j++)
                {
                    double v = Value(i, order[j]);
                    if (v < options.MinimumPeakFraction || v <= Value(i, order[j - 1]) ||
                        v < Value(i, order[j + 1])) continue;
                    bool isolated = p == 0 || v > Value(indices[p-1], order[j]);
                    isolated &= p == indices.Length - 1 || v >= Value(indices[p+1], order[j]);
                    if (!isolated) continue;
                    Add(columnSegment[i], binPosition[order[j]], i, order[j], true);
                }
            }
        // Each centre gets a lazily walked, preference-ordered list of shapes. Centres are visited
        // by original column and then axis index, so slot order is deterministic.
        var requested = new List<IEnumerator<DosyFieldComponent>>();
        int candidates = 0;
        foreach (var c in centers.Values.OrderBy(c => c.OriginalColumn).ThenBy(c => c.OriginalBin))
        {
            ct.ThrowIfCancellationRequested();
            var column = x[c.Column]; int[] segment = segmentColumns[column.Segment];
            int originalBin = position[c.OriginalBin];
            var (sigmaY, peakY) = ShapeV2(
                order.Select(i => Value(c.OriginalColumn, i)).ToArray(), logs, originalBin,
                widths[c.OriginalBin]);
            // Centres whose profile peak is below a tenth of their height, or below
            // MinimumPeakFraction, produce no candidates.
            if (peakY < c.Height * 0.1 ||
                peakY < options.MinimumPeakFraction) continue;
            var (sigmaX, _) = ShapeV2(
                segment.Select(i => Value(i, c.OriginalBin)).ToArray(),
                segment.Select(i => map.Ppm[i]).ToArray(), Array.IndexOf(segment, c.OriginalColumn),
                map.WidthPpm[c.OriginalColumn]);
            // Widths are floored at 55% of the centre cell's width and capped at the smaller of
            // twice the estimate and the option maximum, never below the floor. For sigmaX 0.01,
            // cell 0.004 and option 0.05: floor 0.0022, cap 0.02, main 0.01.
            double floorX = map.WidthPpm[c.OriginalColumn] * 0.55;
            double floorY = widths[c.OriginalBin] * 0.55;
            double maximumX = Math.Max(floorX, Math.Min(options.MaximumSigmaPpm,
                2 * sigmaX));
            double maximumY = Math.Max(floorY, Math.Min(options.MaximumSigmaLog10,
                2 * sigmaY));
            double mainX = Math.Clamp(sigmaX, floorX, maximumX);
            double mainY = Math.Clamp(sigmaY, floorY, maximumY);
            var xs = ScalesV2(floorX, mainX, maximumX);
            var ys = ScalesV2(floorY, mainY, maximumY);
            double xCenter = map.Ppm[c.OriginalColumn];
            double yCenter = Math.Log10(axis[c.OriginalBin]);
            var shapes = new List<(DosyFieldComponent shape, double preference)>();
            foreach (double sx in xs)
                foreach (double sy in ys)
                {
                    // Preference is the summed log distance from the main widths, plus 1 when both
                    // widths differ, so single-axis changes sort first. sx = main with sy = 2·main
                    // scores about 0.69; halving sx as well scores about 2.39.
                    double preference = Math.Abs(Math.Log(sx / mainX)) + Math.Abs(Math.Log(sy / mainY));
                    if (Math.Abs(sx / mainX - 1) > 1e-10 && Math.Abs(sy / mainY - 1) > 1e-10) preference += 1;
                    shapes.Add((Separable(xCenter, yCenter, sx, sy), preference));
                }
            foreach (int direction in new[] { -1, 1 })
                foreach (var t in new[] { (.5, .7, .38), (1.0, .5, .68) })
                {
                    // Shoulders sit half or one main width above and below the centre in log10,
                    // narrowed to 0.7 or 0.5 of it. They are dropped outside the axis range, or
                    // where the nearest ranked point is below 5% of the centre height or below the
                    // peak threshold.
                    double target = yCenter + direction * mainY * t.Item1;
                    int logIndex = Enumerable.Range(0, logs.Length).MinBy(i => Math.Abs(logs[i] - target));
                    if (target < logs[0] || target > logs[^1] ||
                        Value(c.OriginalColumn, order[logIndex]) <
                            Math.Max(options.MinimumPeakFraction, c.Height * .05)) continue;
                    shapes.Add((Separable(xCenter, target, mainX,
                        Math.Max(floorY, mainY * t.Item2)), t.Item3));
                }
            // A plateau-like descriptive shoulder is bounded by `mainX`, so offsetting it does not
            // create another finite rectangle. Retain position and width freedom instead of adding
            // an inconsequential neighbouring design column.
            shapes.Add((Separable(xCenter, yCenter, mainX, Math.Max(floorY, mainY * .5)), .69));
            // The floor-width variants rank last among the fixed extras, at 1.05.
            shapes.Add((Separable(xCenter, yCenter, floorX, mainY), 1.05));
            shapes.Add((Separable(xCenter, yCenter, mainX, floorY), 1.05));
            // Four copies shifted by 35% of the centre cell's ppm width or log width, each at
            // preference 0.2, are added only for centres flagged as spatial.
            if (c.Spatial)
                foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
                    shapes.Add((Separable(xCenter + dx * map.WidthPpm[c.OriginalColumn] * .35,
                        yCenter + dy * widths[c.OriginalBin] * .35, mainX, mainY), .2));
            // Ties in preference go to the narrower shape. Distinct drops value-equal duplicates,
            // for example the half-height-width shape, which equals the floor-Y shape whenever
            // mainY / 2 ≤ floorY.
            var variants = shapes.OrderBy(t => t.preference).ThenBy(t => t.shape.SigmaPpm)
                .ThenBy(t => t.shape.SigmaLog10Q).Select(t => t.shape).Distinct().ToArray();
            candidates += variants.Length;
            requested.Add(variants.AsEnumerable().GetEnumerator());
        }
        audit.CandidateCenters = requested.Count;
        var atoms = new List<SeparableAtom>(); int entries = 0; long expandedEntries = 0;
        bool resourceLimited = false;
        var covered = new bool[requested.Count];
        var execution = new DosyDictionaryExecutionAudit { Schema = "pelbetor.dictionary-execution.v2",
            InputSha256 = result.InputSha256, TemplateCandidates = candidates,
            GlobalRelativeErrorTarget = options.TargetRelativeError,
            PositivePeakResidualTarget = Math.Max(options.MinimumPeakFraction * 2, options.TargetRelativeError * .2) };
        audit.Execution = execution;
        // Each pass takes the next shape from every centre, in the slot order from SpaceOrderV2.
        // Early atoms thus spread over centres before any centre's lower-preference variants, and
        // passes repeat while any list still yields.
        var spaced = SpaceOrderV2(requested.Count);
        bool morePasses = true;
        while (morePasses && atoms.Count < options.MaximumDictionaryAtoms)
        {
            morePasses = false;
            foreach (int slot in spaced)
            {
            ct.ThrowIfCancellationRequested();
            var iterator = requested[slot];
            if (!iterator.MoveNext()) continue;
            morePasses = true;
            var shape = iterator.Current;
            // Checked after MoveNext, so hitting the atom cap ends the pass with this variant
            // drawn but not counted as examined.
            if (atoms.Count >= options.MaximumDictionaryAtoms) { resourceLimited = true; break; }
            ++execution.ExaminedCandidates;
            // Support is every grouped column whose segment edges come within four sigma of the
            // centre, and every bin whose log range does; cells outside are treated as zero.
            var xs = Enumerable.Range(0, x.Length)
                .Where(i => x[i].Lower - shape.SigmaPpm * 4 <= shape.Ppm &&
                            x[i].Upper + shape.SigmaPpm * 4 >= shape.Ppm).ToArray();
            var ys = Enumerable.Range(0, M)
                .Where(j => bins[j].Indices.Min(w => Math.Log10(axis[w])) - shape.SigmaLog10Q * 4 <= shape.Log10Q &&
                            bins[j].Indices.Max(w => Math.Log10(axis[w])) + shape.SigmaLog10Q * 4 >= shape.Log10Q).ToArray();
            // The budget counts factor entries, the sum of both support lengths, not their
            // product. 300 columns and 40 bins cost 340 entries, while expandedEntries records
            // 12,000.
            if ((long)entries + xs.Length + ys.Length > 8_000_000L)
            {
                resourceLimited = true; ++audit.SkippedCandidates; continue;
            }
            // Factors are width-weighted means of the original-cell Gaussians of each grouped column/bin.
            var uncapped = xs.Select(i => x[i].Indices.Sum(c => map.WidthPpm[c] * Gaussian1(shape.Ppm, shape.SigmaPpm, map.Ppm[c])) / x[i].Width).ToArray();
            var uncappedOriginal = ys.Select(j => bins[j].Indices.Sum(w => widths[w] * Gaussian1(shape.Log10Q,
                shape.SigmaLog10Q, Math.Log10(axis[w]))) / bins[j].Width).ToArray();
            double uncappedPpmNorm = 0, uncappedOriginalNorm = 0;
            for (int a = 0; a < xs.Length; a++) uncappedPpmNorm += x[xs[a]].Width * uncapped[a] * uncapped[a];
            for (int a = 0; a < ys.Length; a++) uncappedOriginalNorm +=
                bins[ys[a]].Width * uncappedOriginal[a] * uncappedOriginal[a];
            // A grouped cell's area is its column width times its bin width. The weighted L2 norm
            // of the outer product therefore factors into the square root of the two
            // one-dimensional weighted norms.
            double uncappedCross = Math.Sqrt(uncappedPpmNorm * uncappedOriginalNorm);
            // The negated comparison also rejects a NaN norm.
            if (!(uncappedCross > 0)) { ++execution.ZeroNormCandidates; continue; }
            atoms.Add(new SeparableAtom(shape, xs, uncapped, ys, uncappedOriginal, uncappedCross));
            entries += xs.Length + ys.Length;
            expandedEntries += (long)xs.Length * ys.Length; covered[slot] = true;
            }
        }
        execution.UnexaminedCandidates = candidates - execution.ExaminedCandidates;
        execution.CandidateCountLimitReached = atoms.Count >= options.MaximumDictionaryAtoms && execution.UnexaminedCandidates > 0;
        execution.SparseEntryLimitReached = audit.SkippedCandidates > 0;
        // Rebuilt from the two recorded limits, replacing the flag set inside the loop.
        resourceLimited = execution.CandidateCountLimitReached || execution.SparseEntryLimitReached;
        foreach (var iterator in requested) iterator.Dispose();
        audit.CoveredCenters = covered.Count(v => v);
        audit.SparseEntries = entries;
        audit.ExpandedCellEquivalentEntries = expandedEntries;
        result.DictionaryAtoms = atoms.Count; result.DictionaryResourceLimited = resourceLimited;
        // initialNorm is the area-weighted L2 norm of the grouped image, and the penalty and every
        // tolerance below are relative to it.
        var initialArray = Dot(baseValues, baseValues, templateAreas);
        double initialNorm = Math.Sqrt(initialArray);
        double penalty = options.RegularizationRelative * initialNorm;
        var residual = baseValues.ToArray();
        var selected = new List<int>(); var coefficients = new List<double>();
        var corrCache = new Dictionary<int, double[]>();
        // Selection never reads the residual array: reduced correlations come from these
        // correlations with the untouched image, minus Gram-row terms times the current
        // coefficients.
        var atomCorr = new double[atoms.Count];
        for (int k = 0; k < atoms.Count; k++)
        {
            if (k % 128 == 0) ct.ThrowIfCancellationRequested();
            atomCorr[k] = SeparableCorrelation(atoms[k], baseValues, x, bins, M);
        }
        // With no atoms the loop below never runs, so this initial value is the final reason.
        var dictionaryStopping = atoms.Count == 0 ? audit.BoundaryOnlyPpmPoints > 0 ? "censored_support_requires_review" : "unresolved_support_retained" : "active_atom_limit";
        int sweeps = 0;
        execution.MaximumSelectionAttempts = atoms.Count + options.MaximumComponents;
        // Each pass adds one atom. The cap of atoms plus MaximumComponents bounds the loop even
        // when dropped atoms are picked again.
        for (int pass = 0; atoms.Count > 0 && pass < execution.MaximumSelectionAttempts; ++pass)
        {
            ct.ThrowIfCancellationRequested();
            if (selected.Count >= options.MaximumComponents) { dictionaryStopping = "active_atom_limit"; break; }
            var active = selected.ToHashSet();
            // An atom whose reduced correlation is at most the penalty would settle at a zero
            // coefficient, so only atoms above the penalty can be picked.
            int pick = -1; double picked = penalty;
            for (int k = 0; k < atoms.Count; k++)
            {
                if (active.Contains(k)) continue;
                if (k % 128 == 0) ct.ThrowIfCancellationRequested();
                double dot = atomCorr[k];
                for (int a = 0; a < selected.Count; a++)
                    dot -= corrCache[selected[a]][k] * coefficients[a];
                if (dot > picked) { pick = k; picked = dot; }
            }
            // An atom whose margin over the penalty is below 1e-6 of initialNorm would add a
            // negligible coefficient, so the loop stops as stationary.
            if (pick < 0 || picked - penalty < initialNorm * 1e-6)
            { dictionaryStopping = "coefficient_stationary"; break; }
            if (!corrCache.ContainsKey(pick))
            {
                var row = new double[atoms.Count];
                for (int k = 0; k < atoms.Count; k++)
                {
                    if (k % 128 == 0) ct.ThrowIfCancellationRequested();
                    row[k] = SeparableInner(atoms[pick], atoms[k], x, bins);
                }
                // The diagonal is set to exactly 1, as for unit-norm atoms, so the coordinate step
                // below adds the gradient without dividing by a self inner product.
                row[pick] = 1; corrCache.Add(pick, row);
                execution.CoefficientWorkspaceEntries = Math.Max(execution.CoefficientWorkspaceEntries,
                    (long)corrCache.Count * atoms.Count + atomCorr.Length);
            }
            selected.Add(pick); coefficients.Add(0); ++execution.SelectionAttempts;
            execution.LastCoefficientsConverged = false;
            execution.LastCoefficientSweeps = 0;
            // In-place projected coordinate descent on half the squared residual plus penalty
            // times the coefficient sum; each update sees earlier ones in the same sweep. It
            // converges when no coefficient moves more than 1e-8 of initialNorm, within 300
            // sweeps.
            for (int sweep = 0; sweep < 300; ++sweep)
            {
                ct.ThrowIfCancellationRequested();
                double maxChange = 0;
                for (int z = 0; z < selected.Count; z++)
                {
                    int k = selected[z]; double partial = atomCorr[k] - penalty;
                    for (int other = 0; other < selected.Count; other++)
                        partial -= corrCache[selected[other]][k] * coefficients[other];
                    double old = coefficients[z];
                    double next = Math.Max(0, old + partial);
                    double change = next - old;
                    coefficients[z] = next;
                    maxChange = Math.Max(maxChange, Math.Abs(change));
                }
                ++sweeps; execution.LastCoefficientSweeps++;
                execution.LastCoefficientChangeRelative = maxChange / initialNorm;
                if (maxChange <= initialNorm * 1e-8) { execution.LastCoefficientsConverged = true; break; }
            }
            // Removing back to front keeps indices valid. Dropping zeroed atoms frees slots under
            // MaximumComponents, and a dropped atom can be picked again with its Gram row rebuilt.
            for (int z = selected.Count - 1; z >= 0; --z)
                if (coefficients[z] <= initialNorm * 1e-8)
                {
                    corrCache.Remove(selected[z]); selected.RemoveAt(z);
                    coefficients.RemoveAt(z);
                    execution.RecycledAtoms++;
                }
            // Rebuilt from the base image rather than updated, so the residual always matches the
            // current coefficients.
            Array.Copy(baseValues, residual, baseValues.Length);
            for (int z = 0; z < selected.Count; z++)
                SeparableSubtract(atoms[selected[z]], coefficients[z], residual, M);
            double residualArray = Dot(residual, residual, templateAreas);
            progress?.Report($"Dictionary-v3-separable: {selected.Count} positive active / {atoms.Count} atoms · {entries} factor entries · grouped error {Math.Sqrt(residualArray/initialArray):P1}");
            // Both the grouped relative error and the largest positive residual must pass.
            // MinimumPeakFraction 0.02 with target 0.05 gives a peak limit of max(0.04, 0.01) =
            // 0.04.
            if (Math.Sqrt(residualArray / initialArray) <= options.TargetRelativeError &&
                residual.Max() <= Math.Max(options.MinimumPeakFraction * 2,
                    options.TargetRelativeError * .2)) { dictionaryStopping = "target_reached"; break; }
            // Reached only when the final allowed pass did not break out with another reason.
            if (pass + 1 == execution.MaximumSelectionAttempts) dictionaryStopping = "selection_iteration_limit";
        }
        execution.SelectedAtoms = selected.Count;
        execution.ActiveSelectionLimitReached = dictionaryStopping == "active_atom_limit";
        execution.StoppingReason = dictionaryStopping;
        execution.CoefficientSweepLimitReached = execution.LastCoefficientSweeps == 300 && !execution.LastCoefficientsConverged;
        execution.GroupedRelativeError = Math.Sqrt(Dot(residual, residual, templateAreas) / initialArray);
        execution.GroupedPeakResidual = Math.Max(0, residual.Max());
        execution.GroupedGlobalCriterionPassed = execution.GroupedRelativeError <= execution.GlobalRelativeErrorTarget;
        execution.GroupedPeakCriterionPassed = execution.GroupedPeakResidual <= execution.PositivePeakResidualTarget;
        // For a joint nonnegative least-squares problem, KKT also requires m_a >= lambda, or that
        // an inactive atom is not negative. This projected gradient is the acceptance audit.
        double projectedGradient = 0;
        // Active positive coefficients count their gradient in both directions, all others only a
        // positive gradient, which marks a zero coefficient that should grow. A result of 0 means
        // the nonnegative optimality conditions hold.
        var coefficientByAtom = selected.Select((atom, rank) => (atom, rank))
            .ToDictionary(p => p.atom, p => coefficients[p.rank]);
        for (int k = 0; k < atoms.Count; k++)
        {
            if (k % 128 == 0) ct.ThrowIfCancellationRequested();
            double gradient = atomCorr[k] - penalty;
            for (int j = 0; j < selected.Count; j++)
                gradient -= corrCache[selected[j]][k] * coefficients[j];
            double key = coefficientByAtom.TryGetValue(k, out double v) && v > 0
                ? Math.Abs(gradient) : Math.Max(0, gradient);
            projectedGradient = Math.Max(projectedGradient, key);
        }
        execution.ProjectedGradientRelative = projectedGradient / initialNorm;
        // Coefficients belong to unit-norm atoms in the scaled image. Dividing by the atom norm
        // gives the unit-height shape's amplitude, and multiplying by scale returns original
        // density units.
        result.Components = selected.Select((k, j) => (atom: atoms[k], c: coefficients[j]))
            .Where(t => t.c > initialNorm * 1e-8).Select(t => t.atom.Shape with { Amplitude = t.c * scale / t.atom.Norm }).ToArray();
        result.ActiveAtoms = result.Components.Length;
        result.SolverIterations = sweeps;
        double fitted = 0, variance = 0, templateArea = 0, mappedArea = 0, components = 0, maximum = 0, peakResidual = 0;
        // Every fitted column is resampled at full axis resolution and compared with its original
        // densities, weight / width. templateArea also counts zero-width axis points, which the
        // other sums skip.
        var sampler = new DosyGaussianField.Sampler(result, axis);
        var reconstructed = new double[n];
        for (int c = 0; c < map.Ppm.Length; c++)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, c)) continue;
            sampler.Row(map.Ppm[c], reconstructed);
            for (int j = 0; j < n; j++)
            {
                double weight = map.Weights[c * n + j];
                templateArea += weight * map.WidthPpm[c];
                if (widths[j] <= 0) continue;
                double density = weight / widths[j];
                double d = (density - reconstructed[j]) / scale;
                fitted += d * d * widths[j] * map.WidthPpm[c];
                variance += Math.Pow(density / scale, 2) * widths[j] * map.WidthPpm[c];
                mappedArea += density * widths[j] * map.WidthPpm[c];
                components += reconstructed[j] * widths[j] * map.WidthPpm[c];
                maximum = Math.Max(maximum, density);
                peakResidual = Math.Max(peakResidual, density - reconstructed[j]);
            }
        }
        result.MaximumDensity = maximum;
        // Each ratio is 0 when its denominator is 0. The area error is reconstructed area over
        // mapped area minus 1, and the mapped fraction compares positive-width area with all
        // weight.
        result.RelativeError = variance > 0 ? Math.Sqrt(fitted / variance) : 0;
        result.RelativeAreaError = mappedArea > 0 ? components / mappedArea - 1 : 0;
        result.MappedSignalFraction = templateArea > 0 ? mappedArea / templateArea : 0;
        audit.FullResolutionPeakResidual = maximum > 0 ? peakResidual / maximum : 0;
        execution.FullResolutionGlobalCriterionPassed = result.RelativeError <= execution.GlobalRelativeErrorTarget;
        execution.FullResolutionPeakCriterionPassed = audit.FullResolutionPeakResidual <= execution.PositivePeakResidualTarget;
        var fullResolutionPassed = result.RelativeError <= options.TargetRelativeError &&
            audit.FullResolutionPeakResidual <= Math.Max(options.MinimumPeakFraction * 2,
                options.TargetRelativeError * .2);
        // Resource limits take precedence. A grouped target that fails the same tests on the
        // original cells is downgraded for review.
        result.Status = resourceLimited ? "dictionary_resource_requires_review" :
            dictionaryStopping == "target_reached" && !fullResolutionPassed ? "full_resolution_requires_review" :
            dictionaryStopping;
        result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
        ct.ThrowIfCancellationRequested(); result.Validate(); return result;

        // Original-cell density relative to the largest one (the grouped image's scale).
        double Value(int c, int w) => map.Weights[c * n + w] / widths[w] / scale;
        // Keeps the highest original cell per grouped (column, bin) centre.
        void Add(int s, int j, int i, int w, bool isolated)
        {
            double height = Value(i, w);
            // A later, strictly higher centre for the same grouped cell replaces the earlier one,
            // whichever search found it; ties keep the first.
            if (!centers.TryGetValue((s, j), out var existing) || height > existing.Height) centers[(s, j)] = new CenterV2(s, j, i, w, height, isolated);
        }
        // A unit-amplitude candidate bounded to the ppm segment of the grouped column nearest its centre.
        DosyFieldComponent Separable(double ppm, double log10Q, double sigmaPpm, double sigmaLog10Q)
        {
            // Takes the grouped column nearest in ppm and clamps the centre into its segment
            // edges, the same edges the support test checks.
            var col = x.MinBy(c => Math.Abs(c.X - ppm))!;
            return new DosyFieldComponent(1d, Math.Clamp(ppm, col.Lower, col.Upper), log10Q, sigmaPpm, sigmaLog10Q, col.Lower, col.Upper, false);
        }
        // Peaks at 1 at the centre, with no 1/(sigma·sqrt(2π)) factor; atoms are normalized
        // afterwards by their weighted norm.
        static double Gaussian1(double center, double sigma, double value) => Math.Exp(-0.5 * Math.Pow((value - center) / sigma, 2));
    }
}
