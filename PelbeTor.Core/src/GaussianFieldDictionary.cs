/*
 * Fits a DOSY map with a nonnegative sparse sum of two-dimensional Gaussian atoms over ppm and the
 * log10 of the diffusion axis. Fit routes by protocol. FitV1 coarsens the map into ppm columns and
 * axis bins and builds a target density scaled to a peak of 1. It seeds a dictionary of unit-norm
 * Gaussian atoms at local peaks, then grows an active set greedily and refines it by nonnegative
 * coordinate descent under an L1 penalty. The kept coefficients are rescaled into component
 * amplitudes, scored against the full-resolution map, and summarised in a status string.
 */
namespace PelbeTor.Core;

public static partial class GaussianFieldDictionary
{
    /// <summary>
    /// Identifiers written to a fitted field's Algorithm property; FitV1 writes this one.
    /// </summary>
    public const string Algorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v1";
    public const string CurrentAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v2";
    public const string SeparableAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v3-separable";
    public const string RefinedAlgorithm = "nonnegative-multiscale-dictionary-ppm-logQ-v4-refined";
    /// <summary>
    /// Caps the total number of stored (cell, value) entries across all dictionary atoms; an atom
    /// that would exceed it is skipped and the run is flagged resource-limited.
    /// </summary>
    private const int MaximumStoredEntries = 8000000;
    private const double SparseCutoffV2 = 4;

    public const string PeakConstrainedAlgorithm = "nonnegative-fixed-v4-shape-peak-constrained-QP-v5";

    public const string ResidualRecycledAlgorithm = "nonnegative-residual-recycled-peak-constrained-QP-v6";

    /// <summary>
    /// Protocol name matched by Fit's switch, distinct from the algorithm name that a fitted field
    /// carries.
    /// </summary>
    public const string ObservedSupportProtocol = "dictionary-v7-observed-boundary-support";
    public const string ObservedSupportAlgorithm = "nonnegative-observed-domain-boundary-support-QP-v7";
    private const double ObservedSupportRoundoff = 1.42108547152020037e-14;


    /// <summary>
    /// Accepts each of the seven algorithm identifiers but not the protocol string
    /// ObservedSupportProtocol.
    /// </summary>
    public static bool IsAlgorithm(string algorithm) => algorithm
    is Algorithm or CurrentAlgorithm or SeparableAlgorithm or RefinedAlgorithm
    or PeakConstrainedAlgorithm or ResidualRecycledAlgorithm or ObservedSupportAlgorithm;

    /// <summary>
    /// Chooses the routine from options.Protocol; the three newest protocols are refused here
    /// because they need a retained parent, and any unrecognised protocol falls through to FitV1.
    /// </summary>
    public static DosyGaussianField Fit(
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyFieldOptions options,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        switch (options.Protocol)
        {
            case "dictionary-v5-peak-constrained":
            case "dictionary-v6-residual-recycled-peak-constrained":
            case ObservedSupportProtocol:
                throw new InvalidOperationException(
                    "V5/V6/V7 require explicit continuation with a bound retained parent.");
            case "dictionary-v4-refined":
                return FitV4(map, axis, mode, options, progress, ct);
            case "dictionary-v3-separable":
                return FitV3(map, axis, mode, options, progress, ct);
            case "dictionary-v2":
                return FitV2(map, axis, mode, options, progress, ct);
            default:
                return FitV1(map, axis, mode, options, progress, ct);
        }
    }

    private static DosyGaussianField FitV1(
        DosyMapResult map,
        double[] axis,
        string mode,
        DosyFieldOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The grid and options are checked before any work, and the axis must have one value per
        // measured D column, because weights are indexed as row * axis.Length + axis index.
        DosyGaussianField.ValidateFitGrid(map);
        options.Validate();
        if (axis.Length != map.MeasuredD.Length)
            throw new ArgumentException("Gaussian dictionary axis size mismatch.");

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var widths = DosyGaussianField.LogWidths(axis);
        // Only axis points with positive width and a finite positive value are kept, in ascending
        // order. The chunk size comes from the unfiltered length: 1000 points with
        // MaximumAxisPoints 256 gives chunks of 4. Each bin is centred on the width-weighted mean
        // log10 value.
        var bins = Enumerable.Range(0, axis.Length).OrderBy(i => axis[i])
            .Where(i => widths[i] > 0 && double.IsFinite(axis[i]) && axis[i] > 0)
            .Chunk(Math.Max(1, (int)Math.Ceiling(axis.Length / (double)options.MaximumAxisPoints)))
            .Select(ids => new AxisBin(ids.Sum(i => Math.Log10(axis[i]) * widths[i]) / ids.Sum(i => widths[i]), ids.Sum(i => widths[i]), ids)).ToArray();
        var columns = new List<Column>();
        // Ppm rows are merged in groups of this size, e.g. 5000 rows with MaximumPpmPoints 1000
        // gives groups of 5.
        int group = Math.Max(1, (int)Math.Ceiling(map.Ppm.Length / (double)options.MaximumPpmPoints));
        int segment = 0;
        for (int start = 0; start < map.Ppm.Length; )
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, start)) start++;
            else
            {
                // A segment is a maximal run of rows that are not skipped and have no descriptive
                // gap before them; its first row is always included so the loop advances.
                int left = start;
                while (start < map.Ppm.Length && !DosyGaussianField.SkipFit(map, start) && (start == left || !DosyGaussianField.DescriptiveGapBefore(map, start))) start++;
                // Segment bounds span half a row width beyond the outermost centres and later
                // decide whether an atom fits its source segment.
                double segmentLower = Enumerable.Range(left, start - left).Min(k => map.Ppm[k] - map.WidthPpm[k] / 2);
                double segmentUpper = Enumerable.Range(left, start - left).Max(k => map.Ppm[k] + map.WidthPpm[k] / 2);
                foreach (var ids in Enumerable.Range(left, start - left).Chunk(group))
                {
                    double width = ids.Sum(k => map.WidthPpm[k]);
                    // A column's position is the width-weighted mean ppm of its rows. Columns
                    // never cross segments, so atoms never span a gap.
                    columns.Add(new Column(ids.Sum(k => map.Ppm[k] * map.WidthPpm[k]) / width, width, segment, ids, segmentLower, segmentUpper));
                }
                segment++;
            }
        }
        var g = new DosyGaussianField
        {
            Algorithm = Algorithm,
            ProtocolVersion = "dictionary-v1",
            RevisionId = Guid.NewGuid().ToString("N"),
            CreatedUtc = DateTimeOffset.UtcNow,
            Options = AnalysisRunner.Clone(options),
            Axis = axis.ToArray(),
            AxisMode = mode,
            InputSha256 = DosyGaussianField.Fingerprint(map, axis),
            FitPpmPoints = columns.Count,
            FitAxisPoints = bins.Length,
            RegularizationRelative = options.RegularizationRelative,
            CoefficientConvention = "Nonnegative coefficients of weighted unit-L2 sparse Gaussian atoms; exported component Amplitude is peak density, NOT integrated area. Objective: .5 sum(cell_measure*residual^2) + lambda sum(coefficients); lambda=RegularizationRelative*weighted_target_norm.",
            Notice = "Automatic multiscale Gaussian dictionary adapted from local mcAtOnce. Full active coefficients reconstruct the field; projection is its exact sampled marginal, not a new few-Gaussian fit. Support/regularization/resource limits are descriptive, not an independent noise model or identification. Original inversion amplitudes, D corrections, masses and moments unchanged.",
        };
        // Early exits return a field with metadata and a status but no components.
        if (map.Options.IsSignedV22Mf && map.SignedV22Fit?.Rank == 0)
        { g.Status = "no_signal_supported"; return g; }
        if (columns.Count < 2 || bins.Length < 3)
        {
            g.Status = columns.Count == 0 ? "no_continuous_support" : "sparse_continuous_support_requires_review";
            return g;
        }
        var cols = columns.ToArray();
        int measurements = bins.Length;
        var target = new double[cols.Length * measurements];
        var measure = new double[target.Length];
        double scale = 0;
        for (int p = 0; p < cols.Length; p++)
            for (int q = 0; q < measurements; q++)
            {
                double sum = 0;
                // Weights are multiplied by row width and then divided by the cell area, so each
                // target entry is a density per unit ppm × log10 axis; measure keeps the cell area
                // for weighted norms.
                foreach (int n in cols[p].Indices) foreach (int a in bins[q].Indices) sum += map.Weights[n * axis.Length + a] * map.WidthPpm[n];
                sum /= cols[p].Width * bins[q].Width;
                target[p * measurements + q] = sum;
                measure[p * measurements + q] = cols[p].Width * bins[q].Width;
                scale = Math.Max(scale, sum);
            }
        // Any negative or non-finite density aborts the fit rather than yielding a partial field.
        if (!double.IsFinite(scale) || target.Any(v => !double.IsFinite(v) || v < 0))
            throw new InvalidDataException("Invalid nonnegative dictionary density.");
        if (scale <= 0) { g.Status = "empty"; return g; }
        // The target is divided by its maximum, so thresholds such as MinimumPeakFraction act on a
        // 0 to 1 scale.
        for (int k = 0; k < target.Length; k++) target[k] /= scale;
        double initial = Dot(target, target, measure);
        // Lambda scales with the weighted norm of the target. The same square-root norm sets the
        // tolerances used later.
        double lambda = options.RegularizationRelative * Math.Sqrt(initial);
        var atoms = new List<Atom>();
        long stored = 0;
        bool resource = false;
        // Sampling every seedStride-th column limits ordinary seeds to about 192 columns; e.g. 500
        // columns gives stride 3. Anchors are kept regardless.
        int seedStride = Math.Max(1, (int)Math.Ceiling(cols.Length / 192d));
        var seeds = new List<(int P, int Q, double Value, bool Anchor)>();
        for (int p = 0; p < cols.Length; p++) for (int q = 1; q < measurements - 1; q++)
        {
            double v = target[p * measurements + q];
            // A seed is a local maximum along the axis, strict on the lower side; the first and
            // last bins are never seeds.
            if (v >= options.MinimumPeakFraction && v > target[p * measurements + q - 1] && v >= target[p * measurements + q + 1]) 
            {
                // An anchor is also a local maximum across neighbouring columns of the same
                // segment, so it is a 2-D peak.
                bool anchor = (p == 0 || cols[p - 1].Segment != cols[p].Segment || v > target[(p - 1) * measurements + q])
                    && (p == cols.Length - 1 || cols[p + 1].Segment != cols[p].Segment || v >= target[(p + 1) * measurements + q]);
                if (p % seedStride == 0 || anchor) seeds.Add((p, q, v, anchor));
            }
        }
        // Strongest seeds are processed first, so when a resource limit stops the dictionary the
        // largest peaks already have atoms.
        foreach (var seed in seeds.OrderByDescending(c => c.Value).ThenBy(c => c.P).ThenBy(c => c.Q))
        {
            ct.ThrowIfCancellationRequested();
            var seedSlice = Enumerable.Range(0, measurements).Select(k => target[seed.P * measurements + k]).ToArray();
            var seedShape = Shape(seedSlice, bins.Select(b => b.X).ToArray(), seed.Q, bins[seed.Q].Width);
            // Seeds whose fitted axis shape peaks below 10% of the seed value, or below the
            // minimum fraction, are dropped.
            if (seedShape.Peak < seed.Value * .1 || seedShape.Peak < options.MinimumPeakFraction)
                continue;
            // Extends across columns while the density at the seed's bin stays above half the seed
            // value, giving a half-maximum extent in ppm.
            int left = seed.P;
            while (left > 0 && cols[left - 1].Segment == cols[seed.P].Segment && target[(left - 1) * measurements + seed.Q] > seed.Value / 2)
                left--;
            int right = seed.P;
            while (right + 1 < cols.Length && cols[right + 1].Segment == cols[seed.P].Segment && target[(right + 1) * measurements + seed.Q] > seed.Value / 2)
                right++;
            double sxFloor = cols[seed.P].Width * .55, syFloor = bins[seed.Q].Width * .55, syCap;
            // Dividing the half-maximum span by 2.354820045, the Gaussian FWHM-to-sigma ratio,
            // gives sigma. Floors of 0.55 cell width stop atoms narrower than a cell.
            double sx = Math.Clamp((Math.Abs(cols[right].X - cols[left].X) + cols[seed.P].Width) / 2.354820045, sxFloor, Math.Max(sxFloor, options.MaximumSigmaPpm));
            double sy = Math.Clamp(seedShape.Width, syFloor, Math.Max(syFloor, options.MaximumSigmaLog10));
            // The axis sigma is also capped at 1.6 times the shape width, but never below the
            // floor.
            syCap = Math.Max(syFloor, Math.Min(options.MaximumSigmaLog10, seedShape.Width * 1.6));
            var sxValues = new[] { sx * .7, sx, sx * 1.4 }.Select(s => Math.Clamp(s, sxFloor, Math.Max(sxFloor, options.MaximumSigmaPpm))).Distinct().ToArray();
            var syValues = new[] { sy * .7, sy, sy * 1.4 }.Select(s => Math.Clamp(s, syFloor, syCap)).Distinct().ToArray();
            // Anchored seeds get three axis centres offset by ±0.35 bin width; together with three
            // sigma scales per direction this yields up to 27 atoms per seed.
            var centers = seed.Anchor ? new[] { bins[seed.Q].X - bins[seed.Q].Width * .35, bins[seed.Q].X, bins[seed.Q].X + bins[seed.Q].Width * .35 } : new[] { bins[seed.Q].X };
            for (int centerIndex = 0; centerIndex < centers.Length; centerIndex++)
            {
                double qCenter = centers[centerIndex];
                foreach (double sigmaX in sxValues)
                    foreach (double sigmaY in syValues)
                    {
                        // This break leaves only the sigmaY loop; the checks after the sigmaX and
                        // centre loops end the seed loop too.
                        if (atoms.Count >= options.MaximumDictionaryAtoms) { resource = true; break; }
                        // Atom support is truncated at 8 sigma in each direction and confined to
                        // the seed's segment.
                        var qs = Enumerable.Range(0, cols.Length).Where(k => cols[k].Segment == cols[seed.P].Segment && Math.Abs(cols[k].X - cols[seed.P].X) <= 8 * sigmaX).ToArray();
                        var ys = Enumerable.Range(0, measurements).Where(k => Math.Abs(bins[k].X - qCenter) <= 8 * sigmaY).ToArray();
                        if (stored + (long)qs.Length * ys.Length > MaximumStoredEntries) { resource = true; continue; }
                        var indices = new int[qs.Length * ys.Length]; var values = new double[indices.Length]; int m = 0;
                        foreach (int p in qs) foreach (int q in ys)
                        {
                            indices[m] = p * measurements + q;
                            values[m++] = Math.Exp(-.5 * (Math.Pow((cols[p].X - cols[seed.P].X) / sigmaX, 2) + Math.Pow((bins[q].X - qCenter) / sigmaY, 2)));
                        }
                        // Atoms are scaled to unit measure-weighted L2 norm. The norm is kept so
                        // amplitudes can be recovered later.
                        double norm = Math.Sqrt(Enumerable.Range(0, values.Length).Sum(k => measure[indices[k]] * values[k] * values[k]));
                        if (norm <= 0) continue; for (int k = 0; k < values.Length; k ++) values[k] /= norm;
                        // An atom counts as fitting its source only if its ±3 sigma box lies
                        // inside the segment and the bin range and both sigmas clear their floors
                        // by 1%; otherwise the component is marked limited.
                        bool sourceFit = cols[seed.P].X - 3 * sigmaX >= cols[seed.P].Lower && cols[seed.P].X + 3 * sigmaX <= cols[seed.P].Upper && qCenter - 3 * sigmaY >= bins[0].X
                            && qCenter + 3 * sigmaY <= bins[^1].X && sigmaX > sxFloor * 1.01 && sigmaY > syFloor * 1.01;
                        bool limited = !sourceFit;
                        // Amplitude 1 is a placeholder; the exported amplitude is set from the
                        // coefficient after solving.
                        atoms.Add(new Atom(new DosyFieldComponent(1, cols[seed.P].X, qCenter, sigmaX, sigmaY, cols[seed.P].Lower, cols[seed.P].Upper, limited), indices, values, norm));
                        stored += indices.Length;
                    }
                if (atoms.Count >= options.MaximumDictionaryAtoms) { resource = true; break; }
            }
            if (atoms.Count >= options.MaximumDictionaryAtoms) { resource = true; break; }
        }
        g.DictionaryAtoms = atoms.Count;
        g.DictionaryResourceLimited = resource;
        var residual = target.ToArray();
        var active = new List<int>();
        var coefficients = new List<double>();
        double residualEnergy = initial;
        // The initial stop reason stands if MaximumComponents additions run without another stop.
        string stop = atoms.Count == 0 ? "unresolved_support_retained" : "active_atom_limit";
        int iterations = 0;
        var used = new HashSet<int>();
        for (int iteration = 0; iteration < options.MaximumComponents; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            // An atom can enter only if its correlation with the residual exceeds lambda, since
            // otherwise its coefficient would stay at zero.
            int best = -1; double bestScore = lambda;
            for (int n = 0; n < atoms.Count; n++) if (!used.Contains(n))
            {
                if (n % 128 == 0) ct.ThrowIfCancellationRequested();
                double score = Correlation(atoms[n], residual, measure);
                if (score > bestScore) { best = n; bestScore = score; }
            }
            // The loop ends when no unused atom beats lambda by at least 1e-6 of the target norm.
            if (best < 0 || bestScore - lambda <  Math.Sqrt(initial) * 1e-6) { if (atoms.Count > 0) stop = "coefficient_stationary"; break; }
            used.Add(best); active.Add(best); coefficients.Add(0);
            for (int sweep = 0; sweep < 300; sweep++)
            {
                ct.ThrowIfCancellationRequested();
                double largest = 0;
                for (int k = 0; k < active.Count; k++)
                {
                    var atom = atoms[active[k]];
                    double old = coefficients[k];
                    // The coefficient moves by its correlation with the residual minus lambda and
                    // is clipped at zero, enforcing nonnegativity; with unit-norm atoms this is
                    // the coordinate step for the stated objective.
                    double value = Math.Max(0, old + Correlation(atom, residual, measure) - lambda);
                    double delta = value - old;
                    // The residual is updated in place on the atom's support only, so later
                    // correlations in the same sweep see the change.
                    if (delta != 0)
                        for (int p = 0; p < atom.Indices.Length; p++) residual[atom.Indices[p]] -= delta * atom.Values[p];
                    coefficients[k] = value;
                    largest = Math.Max(largest, Math.Abs(delta));
                }
                iterations++;
                // Sweeps stop once no coefficient moves more than 1e-8 of the target norm, or
                // after 300 sweeps; iterations counts every sweep.
                if (largest <= Math.Sqrt(initial) * 1e-8) break;
            }
            residualEnergy = Dot(residual, residual, measure);
            progress?.Report($"Diccionario / dictionary: {active.Count} activos / active · {atoms.Count} átomos / atoms · error {Math.Sqrt(residualEnergy / initial):P1}");
            double maximum = residual.Max();
            // Both the relative error and the largest remaining residual must be small, so one
            // strong unfitted peak blocks early stopping.
            if (Math.Sqrt(residualEnergy / initial) <= options.TargetRelativeError && maximum <= Math.Max(options.MinimumPeakFraction * 2, options.TargetRelativeError * .2))
            { stop = "target_reached"; break; }
        }
        // The peak of an atom with coefficient c is c/norm on the normalised scale, times scale in
        // map units: c 0.5, norm 0.25, scale 2 gives amplitude 4.
        g.Components = active.Select((id, k) => (Atom: atoms[id], Value: coefficients[k]))
            .Where(p => p.Value > Math.Sqrt(initial) * 1e-8)
            .Select(p => p.Atom.Shape with { Amplitude = p.Value / p.Atom.Norm * scale }).ToArray();
        g.ActiveAtoms = g.Components.Length;
        g.SolverIterations = iterations;
        double w = 0, unweightedError = 0, densityArea = 0, fitArea = 0, mappedArea = 0, maximumFit = 0;
        var sampler = new DosyGaussianField.Sampler(g, axis);
        var fit = new double[axis.Length];
        // Quality is measured on the original rows and axis points, not on the coarsened grid used
        // for fitting.
        for (int p = 0; p < map.Ppm.Length; p++)
        {
            ct.ThrowIfCancellationRequested();
            if (DosyGaussianField.SkipFit(map, p)) continue;
            sampler.Row(map.Ppm[p], fit);
            for (int q = 0; q < axis.Length; q++)
            {
                double density = map.Weights[p * axis.Length + q], componentArea = map.WidthPpm[p];
                // Mapped area counts every axis point, before the zero-width check.
                // MappedSignalFraction is therefore the share of the signal that lies on
                // positive-width points.
                mappedArea += density * componentArea;
                if (widths[q] <= 0) continue;
                // Observed density is weight divided by axis width, matching the units of the
                // sampled fit row.
                double observed = density / widths[q], cellArea = widths[q] * componentArea, difference = (observed - fit[q]) / scale;
                unweightedError += difference * difference * cellArea;
                w += Math.Pow(observed / scale, 2) * cellArea;
                densityArea += observed * cellArea;
                fitArea += fit[q] * cellArea;
                // MaximumDensity records the largest observed density, not the largest fitted
                // value.
                maximumFit = Math.Max(maximumFit, observed);
            }
        }
        g.MaximumDensity = maximumFit;
        // Relative error is the weighted residual norm over the weighted observed norm, and area
        // error is fitted area over observed area minus 1.
        g.RelativeError = w > 0 ? Math.Sqrt(unweightedError / w) : 0;
        g.RelativeAreaError = densityArea > 0 ? fitArea / densityArea - 1 : 0;
        g.MappedSignalFraction = mappedArea > 0 ? densityArea / mappedArea : 0;
        // Resource limits override every other outcome, and a target reached on the coarse grid
        // but missed at full resolution is flagged for review.
        g.Status = resource ? "dictionary_resource_requires_review"
            : stop == "target_reached" && g.RelativeError > options.TargetRelativeError
            ? "full_resolution_requires_review" : stop;
        g.ElapsedSeconds = watch.Elapsed.TotalSeconds;
        ct.ThrowIfCancellationRequested();
        g.Validate();
        return g;
    }
}
