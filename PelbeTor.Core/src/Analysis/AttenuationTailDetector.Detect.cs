/*
 * Looks for a low tail at the high-gradient end of an intensity-versus-gradient attenuation series
 * and reports it as a proposal for exclusion, without editing the caller's points. Detect
 * validates options and data, then groups the included points into distinct gradient levels by
 * their attenuation coordinate. It scans every split of the levels into a retained prefix and a
 * candidate tail, starting from the shortest prefix. A split must pass prefix checks (positive,
 * clearly attenuating, well fitted, consistent replicates) and tail checks (below a floor, plus
 * either declared noise or heuristic noise evidence). The first confident split is returned;
 * otherwise the first tentative or replicate-conflict result, otherwise NoTail.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>Propone excluir automáticamente una cola gradual bajo el umbral de ruido o nulo.</summary>
public static class AttenuationTailDetector
{
    /// <summary>Detecta, por consenso independiente, una meseta baja con ruido; nunca modifica el archivo ni recorta la atenuación continua. La sigma debe acompañar un umbral nulo/confianza por punto estimado independientemente del procesado estudiado.</summary>
    public static AttenuationTailResult Detect(
        IReadOnlyList<DataPoint> points,
        double? normalizationIntensity = null,
        AttenuationTailOptions? options = null,
        double? noiseStandardDeviation = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        options ??= new AttenuationTailOptions();
        // Validation runs before the Enabled check, so out-of-range options throw even when
        // detection is switched off.
        Validate(options, normalizationIntensity, noiseStandardDeviation);
        if (!options.Enabled)
            return Result(AttenuationTailStatus.Disabled, "La detección automática de cola está desactivada.");

        // Once any point carries a b value, every included point must carry one with a nonempty
        // review fingerprint, as checked below.
        var physicalB = points.Any(p => p.BValueSi.HasValue);
        var observations = points
            .Select((point, position) => new Observation(position, point, ScientificEngine.AttenuationCoordinate(point)))
            .Where(p => p.Point.Included)
            .ToArray();
        // An included point is rejected when its coordinate is not finite, when b values are in
        // use and it lacks a b value or fingerprint, or when its intensity is not finite. Points
        // already excluded are not checked.
        if (observations.Any(p => double.IsFinite(p.X) && (!physicalB || p.Point.BValueSi.HasValue && p.Point.BReviewFingerprint.Length > 0) ? !double.IsFinite(p.Point.Intensity) : true))
            return Result(AttenuationTailStatus.InvalidData, "Hay gradientes o intensidades no finitos/fuera de rango; revise los datos.");
        // Duplicates are counted among included points only, by acquisition Index rather than by
        // list position.
        if (observations.Select(p => p.Point.Index).Distinct().Count() != observations.Length)
            return Result(AttenuationTailStatus.InvalidData, "Hay índices de adquisición repetidos; no se puede proponer una exclusión inequívoca.");

        // Rounding to 10 decimals merges replicates at the same gradient into one level. GroupBy
        // keeps first-appearance order, so levels run in ascending X. Each level's intensity is
        // the median of its replicates: 0.9, 1.0 and 1.4 give 1.0.
        var levels = observations.OrderBy(p => p.X).ThenBy(p => p.Position).GroupBy(p => Math.Round(p.X, 10))
            .Select(g => new Level(g.Average(p => p.X), g.ToArray(), Median(g.Select(p => p.Point.Intensity)))).ToArray();
        // Validate guarantees at least 5 + 3 = 8 levels are required here.
        var requiredLevels = options.MinimumRetainedPoints + options.MinimumTailPoints;
        if (levels.Length < requiredLevels)
            return Result(AttenuationTailStatus.InsufficientData, $"Se necesitan al menos {requiredLevels} gradientes distintos para conservar {options.MinimumRetainedPoints} y evaluar {options.MinimumTailPoints} de cola.");
        // The largest median among the three lowest-gradient levels, so one low first point does
        // not set it. Every tail and floor ratio below divides by this value.
        var signalScale = levels.Take(Math.Min(3, levels.Length)).Max(l => l.Intensity);
        if (!(signalScale > 0))
            return Result(AttenuationTailStatus.InvalidData, "El inicio a bajo gradiente no tiene una señal positiva: revise fase, línea base o normalización.");
        // I0 only shifts log values in the fits. A caller-supplied value overrides the signal
        // scale.
        var initial = normalizationIntensity ?? signalScale;
        var independentSigma = noiseStandardDeviation ?? options.NoiseStandardDeviation;
        // Declared noise lets a split that passes the floor and prefix checks be proposed without
        // the heuristic tail evidence.
        var declared = independentSigma.HasValue || options.RelativeFloorIntensity.HasValue;
        // The floor is relative to the signal scale. A declared relative floor wins. Otherwise it
        // is multiplier × sigma / scale, e.g. 3 × 0.01 / 1.0 = 0.03. Failing both, it is the
        // maximum relative tail intensity.
        var noiseFloor = options.RelativeFloorIntensity ?? (independentSigma.HasValue
            ? options.NoiseSigmaMultiplier * independentSigma.Value / signalScale
            : options.MaximumRelativeTailIntensity);
        // Holds the first ambiguous outcome, which is returned only if no later split is
        // confident.
        AttenuationTailResult? ambiguous = null;

        // k counts the retained levels. Because k rises, the longest passing tail is reached
        // first.
        for (var k = options.MinimumRetainedPoints; k <= levels.Length - options.MinimumTailPoints; k++)
        {
            var prefix = levels[..k];
            var tail = levels[k..];
            // The prefix must be strictly positive because it is fitted in log space.
            if (prefix.Any(l => l.Observations.Any(p => p.Point.Intensity <= 0)))
                continue;
            var terminalHasNonPositive = tail.All(l => l.Observations.All(p => p.Point.Intensity <= 0));
            // When every tail point is ≤ 0, the maximum relative tail intensity replaces the noise
            // floor.
            var operativeFloor = terminalHasNonPositive ? options.MaximumRelativeTailIntensity : noiseFloor;
            // Every single tail point, not only level medians, must lie within the floor in
            // absolute value.
            if (tail.SelectMany(l => l.Observations).Any(p => Math.Abs(p.Point.Intensity) / signalScale > operativeFloor))
                continue;
            var tailSignal = prefix.Min(l => l.Intensity);
            // Compares the strongest and weakest prefix levels, e.g. 1.0 / 0.4 = 2.5, which passes
            // the minimum of 2 allowed by validation.
            if (prefix.Max(l => l.Intensity) / tailSignal < options.MinimumPrefixAttenuationRatio)
                continue;
            // With a declared floor, the last retained level must still lie above it, so the cut
            // is not placed after levels already below the floor.
            if (declared && !terminalHasNonPositive && prefix[^1].Intensity / signalScale <= noiseFloor)
                continue;
            // Conflicting replicates make a split ambiguous rather than proposable. Only the first
            // such result is kept.
            if (prefix.Any(l => ReplicateConflict(l, signalScale, independentSigma)))
            {
                ambiguous ??= Result(AttenuationTailStatus.Ambiguous, "Las réplicas del mismo gradiente discrepan; revise adquisición, fase o mezcla de rampas.");
                continue;
            }

            // The fit uses the original point list with only prefix positions included, so its
            // counts refer to raw points, not levels.
            var fit = FitPrefix(points, prefix, initial);
            // RMSE is taken over level medians in ln(I/I0) against the fitted line.
            var rmse = LogRmse(prefix, fit, initial);
            // The prefix needs a negative slope at least three standard errors from zero, enough
            // R², a small log RMSE, and similar early and late slopes.
            if (fit.Slope >= 0 || fit.RSquared < options.MinimumPrefixRSquared ||
                rmse > options.MaximumPrefixLogRmse || -fit.Slope <= 3 * fit.StandardError ||
                !ConsistentPrefixSlopes(prefix))
                continue;

            var residuals = tail.Select(l => l.Intensity / signalScale).ToArray();
            // Noise is estimated from successive differences, which damps the tail's slow trend.
            var noise = RobustDifferenceSigma(residuals);
            var trendIsContradictory = tail.All(l => l.Intensity > 0)
                ? Regress(tail.Select(l => (l.X, Math.Log(l.Intensity) - Math.Log(initial))).ToArray()).Slope
                : double.NaN;
            // A positive tail must decay no faster than 35% of the prefix rate. For example, a
            // prefix slope of −2 gives a threshold of −0.7: a tail slope of −0.5 passes and −1.0
            // fails. Any non-positive tail level skips this test.
            var trendSupports = !tail.All(l => l.Intensity > 0) || trendIsContradictory >= fit.Slope * .35;
            var ups = 0;
            var downs = 0;
            var medianTailSignal = Median(residuals.Select(Math.Abs));
            // Steps smaller than 5% of the median absolute tail level count as neither rise nor
            // fall. The 1e-12 keeps the tolerance positive when the median is zero.
            var checkerTolerance = Math.Max(1e-12, 5e-2 * medianTailSignal);
            for (var i = 1; i < residuals.Length; i++)
            {
                if (residuals[i] - residuals[i - 1] > checkerTolerance) ups++;
                if (residuals[i - 1] - residuals[i] > checkerTolerance) downs++;
            }
            var alternating = ups >= 2 && downs >= 1;
            // Needs a rise and a fall, plus some later level above 1.8 times the first tail level,
            // e.g. a first level of 0.02 and a later one of 0.04.
            var reboundFloor = ups >= 1 && downs >= 1 && residuals.Skip(1).Max() > 1.8 * Math.Max(residuals[0], 1e-12);
            // No tail level may stand out: the maximum |residual| must stay within max(3 × median,
            // median + 3 × noise).
            var droppedByBelowFloor = residuals.Max(Math.Abs) <= Math.Max(3 * medianTailSignal, medianTailSignal + 3 * noise) + 1e-12;
            // Counts positive tail levels lying more than twice above the prefix line's
            // extrapolation, which is ln 2 in log units. Two are required.
            var continuesPrefix = tail.Count(l => l.Intensity > 0 && Math.Log(l.Intensity) - Math.Log(initial) - (fit.Intercept + fit.Slope * l.X) > Math.Log(2)) >= 2;
            // The prefix slope must predict at least a halving across the tail's X span, e.g. −0.5
            // over a span of 2 gives 1.0 ≥ ln 2 ≈ 0.693.
            var spansAttenuation = -fit.Slope * (tail[^1].X - tail[0].X) >= Math.Log(2);
            // With declared noise or an all-non-positive tail, reaching this point is enough.
            // Otherwise every heuristic test plus a fluctuation pattern is needed.
            var confident = declared || terminalHasNonPositive ||
                droppedByBelowFloor && trendSupports && spansAttenuation && continuesPrefix && (alternating || reboundFloor);
            // Applies only without declared noise. It drops the below-floor and fluctuation tests
            // and yields an Ambiguous status.
            var tentative = !declared && !terminalHasNonPositive && trendSupports && spansAttenuation && continuesPrefix;
            if (!confident && !tentative)
                continue;

            // Candidates are matched by list position, so they come out in input order.
            var tailPositions = tail.SelectMany(l => l.Observations).Select(p => p.Position).ToHashSet();
            var candidates = observations.Where(o => tailPositions.Contains(o.Position)).ToArray();
            // Reported noise is the declared sigma, or the tail estimate rescaled to intensity
            // units. The retained count covers all included points outside the tail.
            var result = new AttenuationTailResult
            {
                Status = confident ? AttenuationTailStatus.Proposed : AttenuationTailStatus.Ambiguous,
                CandidateRawIndices = candidates.Select(o => o.Point.Index).ToArray(),
                CandidatePositions = candidates.Select(o => o.Position).ToArray(),
                CutoffX = tail[0].X,
                NormalizationIntensity = initial,
                RelativeFloorIntensity = operativeFloor,
                NoiseStandardDeviation = independentSigma ?? noise * signalScale,
                NormalizedNoiseStandardDeviation = (independentSigma ?? noise * signalScale) / initial,
                NoiseSource = terminalHasNonPositive ? "Cola terminal no positiva · revisar línea base/fase"
                    : options.RelativeFloorIntensity.HasValue ? "Umbral relativo declarado" : independentSigma.HasValue ? "Ruido espectral declarado" : "Dispersión de la cola (heurística)",
                PrefixFit = fit,
                RetainedPointCount = observations.Length - candidates.Length,
                DistinctGradientCount = k,
                TailPointCount = candidates.Length,
                Reason = !confident
                    ? "La meseta baja es suave; podría contener una especie lenta o señal solapada. No se excluye sin ruido/umbral declarado."
                    : terminalHasNonPositive
                        ? "Cola terminal no positiva y baja; posible línea base/fase. Excluida del logaritmo ln(I/I0), sin rectificar signos ni atribuir el desplazamiento a ruido puro. Se conserva el prefijo positivo."
                        : declared
                            ? "La cola queda por debajo del umbral de señal/ruido declarado y conserva un prefijo atenuante."
                            : "Tras la atenuación aparece una cola de señal baja con fluctuaciones/rebote, compatible con un piso de ruido. Exclusión heurística reversible.",
                Evidence = new[]
                {
                    $"Corte en (g/100)² = {tail[0].X:G6}; no utiliza un límite fijo.",
                    $"Prefijo: {k} gradientes distintos; {fit.Count} puntos; R² = {fit.RSquared:G5}; RMSE log = {rmse:G4}.",
                    $"Cola: {tail.Length} gradientes distintos; {candidates.Length} puntos; intensidad máxima / señal inicial = {residuals.Max(Math.Abs):G4}.",
                    $"Umbral operativo relativo = {operativeFloor:G4}; subidas = {ups}; bajadas = {downs}.",
                    terminalHasNonPositive ? "Toda la cola terminal tiene I ≤ 0; la dispersión aleatoria y un desplazamiento de línea base/fase son evidencias distintas. Revise el procesamiento." : "La revisión exige evidencia de ruido/señal baja y no selecciona un prefijo por maximizar R².",
                    "Los datos originales, la normalización del ajuste y las exclusiones manuales se conservan."
                }
            };
            if (confident)
                return result;
            // Keeps the first tentative result unless an earlier ambiguous one exists, then
            // continues looking for a confident split.
            ambiguous ??= result;
        }

        return ambiguous ?? Result(AttenuationTailStatus.NoTail,
            "No hay evidencia suficiente de una cola de ruido: se conservan los puntos incluidos. Una curvatura gradual no se recorta automáticamente.");
    }

    /// <summary>
    /// Carries only status and message; counts, fit and evidence stay at their defaults.
    /// </summary>
    private static AttenuationTailResult Result(AttenuationTailStatus status, string reason) => new() { Status = status, Reason = reason };

    private static void Validate(AttenuationTailOptions options, double? initial, double? sigma)
    {
        // These minimums make requiredLevels at least 8.
        if (options.MinimumRetainedPoints < 5 || options.MinimumTailPoints < 3)
            throw new ArgumentOutOfRangeException(nameof(options), "Conserve al menos cinco gradientes y evalúe al menos tres de cola.");
        // Allowed ranges: maximum relative tail in (0, 0.2], minimum R² in [0.8, 1], log RMSE and
        // multiplier above zero, and an attenuation ratio of at least 2.
        if (!double.IsFinite(options.MaximumRelativeTailIntensity) || options.MaximumRelativeTailIntensity <= 0 ||
            options.MaximumRelativeTailIntensity > .2 || !double.IsFinite(options.MinimumPrefixRSquared) ||
            options.MinimumPrefixRSquared < .8 || options.MinimumPrefixRSquared > 1 || !double.IsFinite(options.MaximumPrefixLogRmse) ||
            options.MaximumPrefixLogRmse <= 0 || !double.IsFinite(options.MinimumPrefixAttenuationRatio) ||
            options.MinimumPrefixAttenuationRatio < 2 || !double.IsFinite(options.NoiseSigmaMultiplier) ||
            options.NoiseSigmaMultiplier <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Los criterios de cola deben ser finitos y positivos dentro de su intervalo.");
        if (options.RelativeFloorIntensity.HasValue &&
            (!double.IsFinite(options.RelativeFloorIntensity.Value) || options.RelativeFloorIntensity.Value <= 0 || options.RelativeFloorIntensity.Value >= 1))
            throw new ArgumentOutOfRangeException(nameof(options), "El umbral relativo declarado debe estar entre cero y uno.");
        if (initial.HasValue && (!double.IsFinite(initial.Value) || initial <= 0))
            throw new ArgumentOutOfRangeException(nameof(initial), "I0 debe ser finito y positivo.");
        // Both the argument sigma and the options sigma are checked, and the error names the
        // argument.
        foreach (var value in new[] { sigma, options.NoiseStandardDeviation })
            if (value.HasValue && (!double.IsFinite(value.Value) || value <= 0))
                throw new ArgumentOutOfRangeException(nameof(sigma), "La desviación estándar del ruido debe ser finita y positiva.");
    }

    private static FitResult FitPrefix(IReadOnlyList<DataPoint> points, Level[] prefix, double initial)
    {
        // Positions are indices in the caller's list, matching the enumeration index below.
        var positions = prefix.SelectMany(l => l.Observations).Select(o => o.Position).ToHashSet();
        // Builds a new DataPoint per input point with Included rewritten, so the fit sees only the
        // prefix.
        return ScientificEngine.Fit(points.Select((p, i) => new DataPoint
        {
            Index = p.Index, GradientPercent = p.GradientPercent, BValueSi = p.BValueSi, BReviewFingerprint = p.BReviewFingerprint, Intensity = p.Intensity, Included = positions.Contains(i)
        }).ToArray(), initial);
    }

    /// <summary>
    /// Root mean square over levels, so each level weighs the same whatever its replicate count.
    /// </summary>
    private static double LogRmse(Level[] levels, FitResult fit, double initial) =>
        Math.Sqrt(levels.Sum(l => Math.Pow(Math.Log(l.Intensity) - Math.Log(initial) - (fit.Intercept + fit.Slope * l.X), 2)) / levels.Length);

    private static bool ReplicateConflict(Level level, double signalScale, double? sigma)
    {
        if (level.Observations.Length < 2)
            return false;
        // The tolerance is the larger of 35% of the level median and 6σ, or 2% of the scale when
        // no sigma is given. For example, a median of 0.5 with replicates 0.3 and 0.7 has a spread
        // of 0.4, which exceeds 0.175 and counts as a conflict.
        var tolerance = Math.Max(.35 * Math.Abs(level.Intensity), sigma.HasValue ? 6 * sigma.Value : .02 * signalScale);
        return level.Observations.Max(o => o.Point.Intensity) - level.Observations.Min(o => o.Point.Intensity) > tolerance;
    }

    private static bool ConsistentPrefixSlopes(Level[] prefix)
    {
        // Prefixes shorter than 8 levels skip this check.
        if (prefix.Length < 8)
            return true;
        // Half rounded up. For 9 levels, the first 5 and the last 5 share the middle level.
        var third = (prefix.Length + 1) / 2;
        var first = Regress(prefix.Take(third).Select(l => (l.X, Math.Log(l.Intensity))).ToArray()).Slope;
        var last = Regress(prefix.TakeLast(third).Select(l => (l.X, Math.Log(l.Intensity))).ToArray()).Slope;
        if (first >= 0 || last >= 0)
            return false;
        // Both slopes must be negative and differ by at most half of the steeper one; −2 and −1.2
        // differ by 0.8, which is 0.4 of 2.
        return Math.Abs(first - last) / Math.Max(Math.Abs(first), Math.Abs(last)) <= .5;
    }

    /// <summary>
    /// Ordinary least squares on (X, Y) pairs. The callers pass levels with distinct X.
    /// </summary>
    private static (double Slope, double Intercept) Regress((double X, double Y)[] points)
    {
        var mx = points.Average(p => p.X);
        var my = points.Average(p => p.Y);
        var b = points.Sum(p => (p.X - mx) * (p.X - mx));
        var m = points.Sum(p => (p.X - mx) * (p.Y - my)) / b;
        return (m, my - m * mx);
    }

    private static double RobustDifferenceSigma(double[] values)
    {
        if (values.Length < 2)
            return 0;
        var differences = values.Zip(values.Skip(1), (a, b) => b - a).ToArray();
        var center = Median(differences);
        // 1.4826 scales the median absolute deviation to a normal standard deviation. Dividing by
        // √2 removes the doubled variance of a difference of two independent values. Fewer than
        // two values return 0.
        return 1.4826 / Math.Sqrt(2) * Median(differences.Select(d => Math.Abs(d - center)));
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.Order().ToArray();
        var middle = sorted.Length / 2;
        // An even count averages the two middle values, halving each before adding them.
        return sorted.Length % 2 == 0 ? sorted[middle - 1] / 2 + sorted[middle] / 2 : sorted[middle];
    }

    /// <summary>
    /// Position is the index in the caller's list; Point.Index is the acquisition index.
    /// </summary>
    private sealed record Observation(int Position, DataPoint Point, double X);
    /// <summary>
    /// X is the mean coordinate of the grouped replicates, and Intensity is their median.
    /// </summary>
    private sealed record Level(double X, Observation[] Observations, double Intensity);
}
