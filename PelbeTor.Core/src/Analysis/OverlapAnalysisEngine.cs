/*
 * Fits sums of one to three positive exponential decays to the included intensity-versus-axis
 * observations and decides whether the data support more than one decay component. Analyze
 * validates the points and rescales them to a unit axis and a unit peak intensity. Fit then seeds
 * a log-rate grid and refines it with a simplex search in Optimize, while Profile supplies
 * nonnegative amplitudes for each trial set of rates. Information criteria compare successive
 * orders, and Assess screens a multi-component fit with fraction, separation, precision,
 * conditioning, curvature and leave-one-level-out checks. Results are mapped back to the original
 * axis and intensity units before returning.
 */
namespace PelbeTor.Core.Analysis;

/// <summary>Monoexponential and bounded mono/bi/triexponential separation with explicit compatibility and criteria.</summary>
public static class OverlapAnalysisEngine
{
    public const string MethodVersion = "positive-exp-varpro-curvature-v1";
    public const int MinimumMonoLevels = 5;
    /// <summary>
    /// Distinct normalized levels required before the two- and three-component fits are attempted;
    /// below these the corresponding fit stays null and a warning is added.
    /// </summary>
    public const int MinimumBiLevels = 12;
    public const int MinimumTriLevels = 20;
    /// <summary>
    /// Rates apply to the normalized axis T in [0,1], so 0.01 to 80 correspond to 0.01/span to
    /// 80/span per X unit; e.g. a span of 100 allows 0.0001 to 0.8.
    /// </summary>
    public const double MinimumRate = 0.01;
    public const double MaximumRate = 80;
    /// <summary>
    /// A higher order is preferred only when it lowers AICc by at least 10 and BIC by at least 6
    /// relative to the next lower order.
    /// </summary>
    public const double MinimumDeltaAICc = 10;
    public const double MinimumDeltaBIC = 6;
    public const double MinimumFraction = 0.08;
    public const double MinimumRateRatio = 2;

    /// <summary>
    /// Returns a sparse result with InvalidData or InsufficientData on any validation failure;
    /// otherwise a full result whose status is triexponential, biexponential,
    /// monoexponential-compatible or Unresolved.
    /// </summary>
    public static OverlapAnalysisResult Analyze(OverlapAnalysisInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Rejects an undefined axis kind, a component limit outside 1–3, missing or null
        // observations, and a declared noise that is non-finite or not positive; an omitted noise
        // is allowed and estimated later.
        if (!Enum.IsDefined(input.AxisKind) || input.MaximumComponents is < 1 or > 3 || input.Observations is null
            || input.Observations.Any(p => p is null)
            || input.NoiseStandardDeviation is { } sigma0 && (!double.IsFinite(sigma0) || sigma0 <= 0))
            return Empty(input, OverlapAnalysisStatus.InvalidData, "Eje, número de componentes o desviación de ruido no válidos.");
        // Keeps only included observations while remembering each one's position in the original
        // list, which Diagnostic later uses to attach residuals in input order.
        var indexed = input.Observations.Select((p, i) => (p, i)).Where(p => p.p.Included).ToArray();
        // Included points need finite X and intensity, X of zero or more, and unique acquisition
        // indices; excluded points are not checked here.
        if (indexed.Any(p => p.p is null || !double.IsFinite(p.p.X) || p.p.X < 0 || !double.IsFinite(p.p.Intensity))
            || indexed.Select(p => p.p.Index).Distinct().Count() != indexed.Length)
            return Empty(input, OverlapAnalysisStatus.InvalidData, "Hay coordenadas/intensidades no finitas, ejes negativos o índices de adquisición repetidos.");

        var distinctXs = indexed.Select(p => p.p.X).Distinct().Order().ToArray();
        if (distinctXs.Length < 5) return Empty(input, OverlapAnalysisStatus.InsufficientData, "Se necesitan al menos cinco coordenadas distintas para evaluar una atenuación.");
        // xmin and span define the normalized axis, and the largest included intensity becomes the
        // unit of Y; a non-positive maximum cannot be used for normalization.
        var xmin = distinctXs[0]; var span = distinctXs[^1] - xmin; var scale = indexed.Max(p => p.p.Intensity);
        if (span <= 0 || !double.IsFinite(span) || scale <= 0) return Empty(input, OverlapAnalysisStatus.InvalidData, "No hay intervalo experimental o una intensidad positiva que permita escalar el modelo.");
        // Each point gets T = (X − xmin)/span in [0,1] and Y = intensity/scale, so the peak Y is
        // 1; e.g. X = 25 with xmin 0 and span 100 gives T = 0.25. Sorting by T then input position
        // fixes the order that EstimateNoise and the tail check rely on.
        var points = indexed.Select(p => new Point(p.i, p.p.Index, p.p.X, (p.p.X - xmin) / span, p.p.Intensity / scale))
            .OrderBy(p => p.T).ThenBy(p => p.Position).ToArray();
        // Levels are counted after rounding T to ten decimals, so X values closer than about 1e-10
        // of the span merge; the distinct-X check above can pass while this one fails.
        int levels = points.Select(p => Math.Round(p.T, 10)).Distinct().Count();
        if (levels < 5) return Empty(input, OverlapAnalysisStatus.InsufficientData, "Las coordenadas son casi idénticas; no proporcionan cinco niveles independientes.");

        // The one-component fit is always computed; higher orders need both the requested maximum
        // and enough levels.
        var mono = Fit(points, 1);
        RawFit? bi = input.MaximumComponents >= 2 && levels >= MinimumBiLevels ? Fit(points, 2) : null;
        RawFit? tri = input.MaximumComponents == 3 && levels >= MinimumTriLevels ? Fit(points, 3) : null;
        // A declared noise is converted to normalized units by dividing by scale. Otherwise it is
        // estimated from residuals of the highest-order fit available, so curvature that fit
        // absorbs is not counted as noise.
        var sigma = input.NoiseStandardDeviation is null ? EstimateNoise(points, tri ?? bi ?? mono) : input.NoiseStandardDeviation.Value / scale;
        if (!double.IsFinite(sigma) || sigma <= 0) return Empty(input, OverlapAnalysisStatus.InvalidData, "La escala relativa de señal y ruido excede el rango numérico soportado.");
        string noiseSource = input.NoiseStandardDeviation is null ? "Dispersión robusta de residuos; estimación condicional" : "Desviación de ruido independiente declarada";
        // Groups appear in ascending T order, so the last three are the three largest levels, each
        // reduced to its mean Y.
        var terminal = points.GroupBy(p => Math.Round(p.T, 10)).TakeLast(3).Select(g => g.Average(p => p.Y)).ToArray();
        // Flags a tail unsuitable for a positive-sum interpretation: any non-positive Y, or all
        // three last level means at or below 3σ. Three terminal levels always exist here because
        // at least five were required.
        bool negativeOrBaseline = points.Any(p => p.Y <= 0) || terminal.Length == 3 && terminal.All(v => v <= 3 * sigma);
        // One exponential is compatible when its RMSE is within 2.5σ, its worst residual within
        // 6σ, and its normalized rate exceeds 0.15, meaning the signal falls by at least about 14%
        // (exp(−0.15) ≈ 0.86) across the span; the small floors matter when σ sits at its 1e-8
        // minimum.
        bool monoCompatible = Rmse(mono, points.Length) <= Math.Max(2.5 * sigma, 1e-8)
            && points.Max(p => Math.Abs(p.Y - Predict(mono, p.T))) <= Math.Max(6 * sigma, 1e-7)
            && mono.Rates[0] > 0.15;

        // The mono diagnostic supplies the reference AICc and BIC for the two-versus-one
        // comparison.
        var diagnostic = Diagnostic(input, points, mono, xmin, span, scale, sigma, null);
        // Each delta is lower order minus higher order, so a positive value favours the extra
        // component. A null criterion makes the delta null, and the lifted comparisons below then
        // evaluate to false.
        var biDelta = bi is null ? null : Difference(diagnostic.AICc, InformationCriterion(points.Length, bi, input.NoiseStandardDeviation is not null, sigma, false));
        var biBicDelta = bi is null ? null : Difference(diagnostic.BIC, InformationCriterion(points.Length, bi, input.NoiseStandardDeviation is not null, sigma, true));
        // The three-component fit is judged against the two-component fit, not against the mono
        // fit.
        var triDelta = tri is not null && bi is not null ? Difference(InformationCriterion(points.Length, bi, input.NoiseStandardDeviation is not null, sigma, false), InformationCriterion(points.Length, tri, input.NoiseStandardDeviation is not null, sigma, false)) : null;
        var triBicDelta = tri is not null && bi is not null ? Difference(InformationCriterion(points.Length, bi, input.NoiseStandardDeviation is not null, sigma, true), InformationCriterion(points.Length, tri, input.NoiseStandardDeviation is not null, sigma, true)) : null;
        bool biCriteria = biDelta >= MinimumDeltaAICc && biBicDelta >= MinimumDeltaBIC;
        bool triCriteria = triDelta >= MinimumDeltaAICc && triBicDelta >= MinimumDeltaBIC;

        // Leave-one-level-out refits run only when the criteria pass and the tail is usable;
        // otherwise the stability fields stay null.
        var biAssessment = bi is null ? null : Assess(points, bi, sigma, biCriteria && !negativeOrBaseline);
        var triAssessment = tri is null ? null : Assess(points, tri, sigma, triCriteria && !negativeOrBaseline);
        var warnings = new List<string> {
            "Fracciones de respuesta de señal en el menor X incluido; no son fracciones molares ni concentraciones.",
            "Incertidumbres condicionales al ruido aditivo independiente y al modelo; gradientes no uniformes, deriva, intercambio y calibración pueden producir curvatura."
        };
        var justifications = new List<string>();
        if (input.AxisKind == OverlapAxisKind.GradientPercentSquared) warnings.Add("Las tasas están en (g/100)² inverso. No se convierten a D sin ponderación b SI y calibración verificadas.");
        if (input.NoiseStandardDeviation is null) warnings.Add("No se ha declarado ruido independiente; las precisiones usan los residuos y pueden omitir errores sistemáticos.");
        if (input.MaximumComponents >= 2 && levels < MinimumBiLevels) warnings.Add("Menos de doce niveles distintos: no se intenta separar dos componentes.");
        if (input.MaximumComponents == 3 && levels < MinimumTriLevels) warnings.Add("Menos de veinte niveles distintos: no se intenta separar tres componentes.");
        if (negativeOrBaseline) warnings.Add("Hay intensidades no positivas o tres niveles terminales próximos al ruido: revise la cola antes de interpretar componentes.");
        if (biAssessment is not null) justifications.AddRange(biAssessment.Failures.Select(s => "Orden 2: " + s));
        if (triAssessment is not null) justifications.AddRange(triAssessment.Failures.Select(s => "Orden 3: " + s));

        // Mono starts as the selection with no assessment, so monoexponential-compatible
        // components carry null standard errors.
        RawFit? selected = mono; Assessment? selectedAssessment = null;
        OverlapAnalysisStatus status = OverlapAnalysisStatus.Unresolved;
        string diagnostic2;
        // Order three is chosen only when the three-versus-two and two-versus-one criteria both
        // hold, the tail is usable and its assessment, including stability, passes.
        if (!negativeOrBaseline && tri is not null && triCriteria && biCriteria && triAssessment!.Pass) { selected = tri; selectedAssessment = triAssessment; status = OverlapAnalysisStatus.TriexponentialEvidence; diagnostic2 = "Tres componentes de atenuación separables bajo este modelo y los criterios declarados; requieren revisión física y espectral."; }
        else if (!negativeOrBaseline && bi is not null && biCriteria && biAssessment!.Pass) { selected = bi; selectedAssessment = biAssessment; status = OverlapAnalysisStatus.BiexponentialEvidence; diagnostic2 = "Evidencia de dos componentes de atenuación separables bajo este modelo; no identifica dos moléculas por sí sola."; if (triCriteria) warnings.Add("El tercer orden mejora el ajuste, pero no supera toda la revisión de precisión/estabilidad; se conserva la separación de dos respaldada."); }
        else if (!negativeOrBaseline && monoCompatible && !(biCriteria && biAssessment?.Pass == false && ObservedCurvature(points, sigma).Item1 > 3 * ObservedCurvature(points, sigma).Item2)) { status = OverlapAnalysisStatus.MonoexponentialCompatible; diagnostic2 = "Monoexponencial compatible: no hay solapamiento resoluble con estos datos y sensibilidad; no demuestra ausencia de especies coincidentes."; }
        else diagnostic2 = negativeOrBaseline ? "No resuelto: la cola no permite interpretar una suma positiva de componentes sin revisar ruido, fase o línea base." : "Curvatura o discrepancia presente, pero el número, las tasas o las fracciones no se resuelven con precisión y estabilidad suficientes.";

        // Curvature and MultiFit use tri only when it was selected, otherwise bi whenever it
        // exists, else mono. Tri never exists without bi, since twenty levels and a limit of three
        // imply the bi conditions, so curvature may come from a fit that was not selected.
        var final = status == OverlapAnalysisStatus.TriexponentialEvidence ? tri! : (bi ?? tri ?? mono);
        var finalAssessment = status == OverlapAnalysisStatus.TriexponentialEvidence ? triAssessment : biAssessment ?? triAssessment;
        var curvature = Curvature(points, final, finalAssessment?.Covariance, sigma, xmin, span);
        var components = new List<OverlapComponent>();
        // The status here is one of the three evidence states or Unresolved, so components are
        // emitted only for an accepted model.
        if (status is not (OverlapAnalysisStatus.Unresolved or OverlapAnalysisStatus.InvalidData or OverlapAnalysisStatus.InsufficientData))
        {
            // Fractions divide by the summed amplitudes, which is the model signal at xmin.
            double total = selected.Amplitudes.Sum();
            // Rates return to X units by dividing by span, because exp(−k·T) equals
            // exp(−(k/span)·(X − xmin)); e.g. k = 5 over a span of 100 gives 0.05 per X unit.
            // Amplitudes are multiplied by scale to return to intensity units.
            for (int j = 0; j < selected.Rates.Length; j++)
                components.Add(new OverlapComponent {
                    Rate = selected.Rates[j] / span,
                    RateStandardError = selectedAssessment?.RateSE[j] / span,
                    Amplitude = selected.Amplitudes[j] * scale,
                    Fraction = selected.Amplitudes[j] / total,
                    FractionStandardError = selectedAssessment?.FractionSE[j],
                    Diffusion = input.AxisKind == OverlapAxisKind.DiffusionWeightingSI ? selected.Rates[j] / span : null
                });
        }

        // Inserted at the front so the data summary precedes the per-order failure messages.
        justifications.Insert(0, $"{points.Length} observaciones incluidas, {levels} coordenadas distintas; comparación en intensidad original, sin segmentar rectas ni modificar exclusiones.");
        if (biDelta is not null) justifications.Add($"Mejora orden 2 frente a 1: ΔAICc={biDelta:G6}; ΔBIC={biBicDelta:G6}; criterios ≥10 y ≥6.");
        if (triDelta is not null) justifications.Add($"Mejora orden 3 frente a 2: ΔAICc={triDelta:G6}; ΔBIC={triBicDelta:G6}; criterios ≥10 y ≥6.");
        justifications.Add("Tasas positivas, fracción mínima 0,08, separación adyacente ≥2, intervalos condicionales separados y estabilidad al retirar un nivel adquirido.");
        // Noise is reported in intensity units by multiplying the normalized σ back by scale.
        return new OverlapAnalysisResult {
            Status = status, AxisKind = input.AxisKind, RequestedMaximumComponents = input.MaximumComponents,
            ReferenceX = xmin, AxisSpan = span, IncludedPointCount = points.Length, DistinctXCount = levels,
            NoiseStandardDeviation = sigma * scale, NoiseSource = noiseSource, Components = components,
            MonoFit = diagnostic, MultiFit = bi is null && tri is null ? null : Diagnostic(input, points, final, xmin, span, scale, sigma, finalAssessment),
            BiexponentialFit = bi is null ? null : Diagnostic(input, points, bi, xmin, span, scale, sigma, biAssessment),
            TriexponentialFit = tri is null ? null : Diagnostic(input, points, tri, xmin, span, scale, sigma, triAssessment),
            Curvature = curvature, DeltaAICc = biDelta, DeltaBIC = biBicDelta, DeltaAICcThreeVsTwo = triDelta, DeltaBICThreeVsTwo = triBicDelta,
            MaximumLeaveOneOutRateRelativeChange = selectedAssessment?.MaxLooRate, MaximumLeaveOneOutFractionChange = selectedAssessment?.MaxLooFraction,
            Diagnostic = diagnostic2, Evidence = justifications.ToArray(), Warnings = warnings.ToArray()
        };
    }

    /// <summary>
    /// Fills only the identifying fields and the diagnostic text; fits, components and counts keep
    /// their defaults.
    /// </summary>
    private static OverlapAnalysisResult Empty(OverlapAnalysisInput input, OverlapAnalysisStatus status, string diagnostic) => new() {
        Status = status, AxisKind = input.AxisKind, RequestedMaximumComponents = input.MaximumComponents, Diagnostic = diagnostic
    };

    /// <summary>
    /// Position is the index in the input list, Index the acquisition index, X the raw coordinate,
    /// T the normalized coordinate and Y the normalized intensity.
    /// </summary>
    private sealed record Point(int Position, int Index, double X, double T, double Y);
    /// <summary>
    /// Rates and amplitudes are in normalized T and Y units with rates ascending; SSE is in squared
    /// normalized intensity.
    /// </summary>
    private sealed record RawFit(double[] Rates, double[] Amplitudes, double SSE);
    /// <summary>
    /// Covariance indexes amplitudes first, then rates, in normalized units. The standard errors
    /// stay null when the scaled Gram matrix cannot be inverted, and the leave-one-out maxima stay
    /// null when stability was not run.
    /// </summary>
    private sealed record Assessment(bool Pass, string[] Failures, double?[,]? Covariance, double? Condition, double?[] RateSE, double?[] FractionSE, double Sigma, double? MaxLooRate = null, double? MaxLooFraction = null);

    /// <summary>
    /// With seed rates, refines them directly. Otherwise scans a log-spaced grid, keeps the eight
    /// lowest-SSE grid candidates, refines each with Optimize and returns the best refined fit.
    /// </summary>
    private static RawFit Fit(Point[] points, int count, double[]? initial = null)
    {
        if (initial is not null) return Optimize(points, initial);
        // Grid density drops with order: 64 single rates, C(44,2) = 946 pairs, or C(22,3) = 1540
        // triples.
        int gridCount = count switch { 1 => 64, 2 => 44, _ => 22 };
        // ln(80/0.01) ≈ 8.99, so with two components the log step is about 0.209, a rate ratio
        // near 1.23 between neighbours; with three it is about 0.428, a ratio near 1.53.
        double logMin = Math.Log(MinimumRate), logMax = Math.Log(MaximumRate), step = (logMax - logMin) / (gridCount - 1);
        var candidates = new List<RawFit>();
        void Consider(double[] rates)
        {
            var fit = Profile(points, rates);
            // Accepts a fit while fewer than eight are held or when it beats the worst one kept,
            // then re-sorts and trims back to eight.
            if (candidates.Count < 8 || fit.SSE < candidates[^1].SSE) { candidates.Add(fit); candidates.Sort((a,b)=>a.SSE.CompareTo(b.SSE)); if (candidates.Count > 8) candidates.RemoveAt(8); }
        }
        for (int a = 0; a < gridCount; a++)
        {
            double ra = Math.Exp(logMin + a * step);
            if (count == 1) Consider([ra]);
            // Inner indices start above the outer one, so every candidate has strictly ascending,
            // distinct rates.
            for (int b = a + 1; b < gridCount && count >= 2; b++)
            {
                double rb = Math.Exp(logMin + b * step);
                if (count == 2) Consider([ra, rb]);
                for (int c = b + 1; c < gridCount && count == 3; c++) Consider([ra, rb, Math.Exp(logMin + c * step)]);
            }
        }
        return candidates.Select(seed => Optimize(points, seed.Rates)).OrderBy(fit => fit.SSE).First();
    }

    /// <summary>
    /// Runs a Nelder–Mead simplex on log-rates with the amplitudes profiled out, so only m
    /// coordinates are searched. It uses reflection, expansion by 2, contraction by 0.5 and
    /// shrinking by 0.5, for at most 350 iterations.
    /// </summary>
    private static RawFit Optimize(Point[] points, double[] initial)
    {
        int m = initial.Length; double lo = Math.Log(MinimumRate), hi = Math.Log(MaximumRate);
        // Clamping keeps each log-rate in [ln 0.01, ln 80], and sorting keeps rates ascending so
        // components keep a consistent order.
        double[] Clamp(double[] x) => x.Select(v => Math.Clamp(v, lo, hi)).Order().ToArray();
        RawFit Evaluate(double[] x) => Profile(points, x.Select(Math.Exp).ToArray());
        // Vertex 0 is the seed; vertex i raises the i-th log-rate by 0.2, a rate about 22% larger.
        var vertices = Enumerable.Range(0, m + 1).Select(i => Clamp(initial.Select((rate, j) => Math.Log(rate) + (i == j + 1 ? .2 : 0)).ToArray())).ToArray();
        var values = vertices.Select(Evaluate).ToArray();
        for (int iteration = 0; iteration < 350; iteration++)
        {
            // After sorting by SSE, vertex 0 is the best and vertex m the worst.
            int[] order = Enumerable.Range(0, m + 1).OrderBy(i => values[i].SSE).ToArray();
            vertices = order.Select(i => vertices[i]).ToArray(); values = order.Select(i => values[i]).ToArray();
            // Stops when every vertex lies within 1e-7 of the best vertex in every log-rate.
            if (vertices.Skip(1).Max(v => v.Zip(vertices[0]).Max(pair => Math.Abs(pair.First - pair.Second))) < 1e-7) break;
            // The centroid excludes the worst vertex m.
            var centroid = Enumerable.Range(0, m).Select(j => vertices.Take(m).Average(v => v[j])).ToArray();
            var reflected = Clamp(centroid.Zip(vertices[m], (a,b)=>2*a-b).ToArray());
            var reflectedFit = Evaluate(reflected);
            // A reflection better than the best vertex tries an expansion twice as far from the
            // centroid and keeps whichever of the two is lower.
            if (reflectedFit.SSE < values[0].SSE)
            {
                var expanded = Clamp(centroid.Zip(reflected, (a,b)=>a+2*(b-a)).ToArray()); var expandedFit = Evaluate(expanded);
                (vertices[m], values[m]) = expandedFit.SSE < reflectedFit.SSE ? (expanded, expandedFit) : (reflected, reflectedFit);
            }
            else if (reflectedFit.SSE < values[m - 1].SSE) (vertices[m], values[m]) = (reflected, reflectedFit);
            else
            {
                // When the reflection beats only the worst vertex, the contraction goes toward the
                // reflection; otherwise it goes toward the worst vertex.
                bool better = reflectedFit.SSE < values[m].SSE;
                var contraction = Clamp(centroid.Zip(better ? reflected : vertices[m], (a,b)=>a+.5*(b-a)).ToArray());
                var contractionFit = Evaluate(contraction);
                // A contraction that does not improve on its reference shrinks all vertices
                // halfway toward the best one and re-evaluates them.
                if (contractionFit.SSE < (better ? reflectedFit.SSE : values[m].SSE)) (vertices[m], values[m]) = (contraction, contractionFit);
                else for (int i = 1; i <= m; i++) { vertices[i] = Clamp(vertices[0].Zip(vertices[i],(a,b)=>a+.5*(b-a)).ToArray()); values[i] = Evaluate(vertices[i]); }
            }
        }
        return values.OrderBy(f => f.SSE).First();
    }

    /// <summary>
    /// For fixed rates, finds nonnegative amplitudes that minimize SSE. It solves the normal
    /// equations on every nonempty subset of components and keeps the feasible subset with the
    /// lowest SSE.
    /// </summary>
    private static RawFit Profile(Point[] points, double[] rates)
    {
        int m = rates.Length; var g = new double[m, m]; var b = new double[m];
        foreach (var p in points)
        {
            var exp = rates.Select(rate => Math.Exp(-rate * p.T)).ToArray();
            // Accumulates the normal equations: g is the Gram matrix of the decay columns and b
            // holds their projections onto Y.
            for (int i = 0; i < m; i++) { b[i] += exp[i] * p.Y; for (int j = 0; j < m; j++) g[i,j] += exp[i] * exp[j]; }
        }
        // All-zero amplitudes, whose SSE is the sum of Y², are the fallback when no subset yields
        // a nonnegative solution.
        double[] best = new double[m]; double bestSse = points.Sum(p => p.Y * p.Y);
        // With m at most three there are at most seven subsets; e.g. mask 5 (binary 101) selects
        // components 0 and 2 and leaves component 1 at zero amplitude.
        for (int mask = 1; mask < 1 << m; mask++)
        {
            var support = Enumerable.Range(0, m).Where(j => (mask & (1 << j)) != 0).ToArray();
            var submatrix = new double[support.Length, support.Length]; var rhs = new double[support.Length];
            for (int i = 0; i < support.Length; i++) { rhs[i] = b[support[i]]; for (int j = 0; j < support.Length; j++) submatrix[i,j] = g[support[i],support[j]]; }
            // Singular subsets and any negative or non-finite amplitude are skipped, which
            // enforces positivity.
            var solved = Solve(submatrix, rhs); if (solved is null || solved.Any(v => v < 0 || !double.IsFinite(v))) continue;
            var amplitudes = new double[m]; for (int i = 0; i < support.Length; i++) amplitudes[support[i]] = solved[i];
            // SSE is recomputed from the residuals of the full model instead of from the normal
            // equations.
            double sse = points.Sum(p => Math.Pow(p.Y - rates.Select((rate,j)=>amplitudes[j]*Math.Exp(-rate*p.T)).Sum(), 2));
            if (sse < bestSse) { bestSse = sse; best = amplitudes; }
        }
        return new RawFit(rates, best, bestSse);
    }

    /// <summary>
    /// Collects every failed criterion as a message, and Pass means none failed. runStability adds
    /// leave-one-level-out refits, which run only when all other checks have already passed.
    /// </summary>
    private static Assessment Assess(Point[] points, RawFit fit, double sigma, bool runStability)
    {
        // p counts the parameters: m amplitudes followed by m rates.
        int m = fit.Rates.Length, p = 2 * m; double total = fit.Amplitudes.Sum(); var fractions = fit.Amplitudes.Select(a => a / total).ToArray();
        var failures = new List<string>();
        if (fractions.Any(f => f < MinimumFraction)) failures.Add("Alguna fracción es menor de 0,08: contribución insuficientemente respaldada.");
        // A slowest normalized rate below 0.35 decays by less than about 30% across the span
        // (exp(−0.35) ≈ 0.70); a fastest rate above 78.4 sits near the search bound.
        if (fit.Rates[0] < .35 || fit.Rates[^1] > .98 * MaximumRate) failures.Add("Alguna tasa queda cerca de un límite o tiene atenuación insuficiente en el intervalo adquirido.");
        for (int i = 1; i < m; i++) if (fit.Rates[i] / fit.Rates[i-1] < MinimumRateRatio) failures.Add("Las tasas adyacentes no alcanzan una separación de factor 2.");
        // Because Y is scaled to a peak of 1, 1/σ is the peak signal-to-noise ratio; three
        // components need at least 200, fewer need 50.
        if (1 / sigma < (m == 3 ? 200 : 50)) failures.Add("La señal/σ inicial no alcanza el criterio operativo de resolución.");
        if (Rmse(fit, points.Length) > 2.5 * sigma) failures.Add("La discrepancia residual supera el ruido compatible con este modelo.");
        if (points.Max(pt => Math.Abs(pt.Y - Predict(fit, pt.T))) > Math.Max(6 * sigma, 1e-7)) failures.Add("Hay un residuo extremo o salto; una suma adicional no basta para identificarlo como componente.");
        var gram = new double[p,p];
        foreach (var pt in points)
        {
            // Each Jacobian row holds the model's derivatives at this point: exp(−k·T) for each
            // amplitude and −A·T·exp(−k·T) for each rate.
            var z = Enumerable.Range(0, p).Select(j => j < m ? Math.Exp(-fit.Rates[j] * pt.T) : -fit.Amplitudes[j-m] * pt.T * Math.Exp(-fit.Rates[j-m]*pt.T)).ToArray();
            for (int i = 0; i < p; i++) for (int j = 0; j < p; j++) gram[i,j] += z[i] * z[j];
        }
        var norms = Enumerable.Range(0,p).Select(j => Math.Sqrt(gram[j,j])).ToArray();
        // Scaling the Gram matrix to a unit diagonal stops amplitude and rate columns of different
        // magnitude from dominating the inversion and the condition number. A zero-norm column
        // gives a zero row, which leaves the matrix singular.
        var corr = new double[p,p]; for (int i = 0; i < p; i++) for (int j = 0; j < p; j++) corr[i,j] = norms[i] > 0 && norms[j] > 0 ? gram[i,j]/norms[i]/norms[j] : 0;
        var inv = Invert(corr); double? condition;
        // The condition number multiplies the maximum absolute row-sum norms of the scaled matrix
        // and its inverse.
        condition = inv is null ? null : Norm(corr) * Norm(inv);
        double?[,]? cov = null; var rateSe = new double?[m]; var fractionSe = new double?[m];
        if (inv is null || condition is > 1e8) failures.Add("El Jacobiano no distingue los parámetros de forma suficientemente estable.");
        if (inv is not null)
        {
            // Undoes the scaling: with D the column norms, inverse(D⁻¹GD⁻¹) = D·G⁻¹·D, so dividing
            // by the norms gives σ²·G⁻¹, the linearized parameter covariance.
            cov = new double?[p,p]; for (int i = 0; i < p; i++) for (int j = 0; j < p; j++) cov[i,j] = inv[i,j] * sigma * sigma / norms[i] / norms[j];
            for (int j = 0; j < m; j++)
            {
                // Negative diagonal values from round-off are clamped to zero before the square
                // root.
                rateSe[j] = Math.Sqrt(Math.Max(0, cov[m+j,m+j]!.Value));
                // Applies the delta method to the fraction A_j/total: the derivative is (total −
                // A_j)/total² for its own amplitude, −A_j/total² for the other amplitudes, and
                // zero for every rate.
                var gradient = Enumerable.Range(0,p).Select(k => k < m ? ((k==j?total:0)-fit.Amplitudes[j])/(total*total) : 0).ToArray();
                fractionSe[j] = Math.Sqrt(Math.Max(0, Quadratic(gradient, cov)));
                // Requires a relative rate error of at most 35% and a fraction error of at most
                // the smaller of 0.08 and half the fraction; e.g. a fraction of 0.20 allows 0.08,
                // and a fraction of 0.10 allows 0.05.
                if (rateSe[j]/fit.Rates[j] > .35 || fractionSe[j] > Math.Min(MinimumFraction, fractions[j]*.5)) failures.Add("La precisión condicional de alguna tasa/fracción es insuficiente.");
                // The ±2 SE intervals of adjacent rates must not touch.
                if (j > 0 && fit.Rates[j-1] + 2*rateSe[j-1] >= fit.Rates[j] - 2*rateSe[j]) failures.Add("Los intervalos condicionales de las tasas adyacentes se superponen.");
                // Each component must contribute at least 5σ at four or more distinct levels.
                if (points.Where(pt=>fit.Amplitudes[j]*Math.Exp(-fit.Rates[j]*pt.T)>=5*sigma).Select(pt=>Math.Round(pt.T,10)).Distinct().Count()<4)
                    failures.Add("Alguna componente tiene menos de cuatro niveles con contribución por encima de 5σ.");
            }
        }
        var curv = ObservedCurvature(points, sigma);
        // Needs log-intensity curvature that is positive and above three standard errors.
        if (curv.Item1 <= 3 * curv.Item2) failures.Add("La curvatura positiva observada no supera tres errores estándar condicionales.");
        double? maxLooRate = null, maxLooFraction = null;
        if (runStability && failures.Count == 0)
        {
            maxLooRate = 0; maxLooFraction = 0;
            // Drops one rounded level at a time and refits from the current rates. It records the
            // largest relative rate change and the largest absolute fraction change over all
            // levels and components.
            foreach (var level in points.Select(p=>Math.Round(p.T,10)).Distinct())
            {
                var reduced = Fit(points.Where(p=>Math.Round(p.T,10)!=level).ToArray(), m, fit.Rates);
                double reducedTotal = reduced.Amplitudes.Sum();
                for (int j=0;j<m;j++) { maxLooRate = Math.Max(maxLooRate.Value, Math.Abs(reduced.Rates[j]/fit.Rates[j]-1)); maxLooFraction = Math.Max(maxLooFraction.Value, Math.Abs(reduced.Amplitudes[j]/reducedTotal-fractions[j])); }
            }
            if (maxLooRate > .25 || maxLooFraction > .10) failures.Add("Retirar un nivel adquirido cambia alguna tasa más del 25 % o una fracción más de 0,10.");
        }
        // Duplicate messages, such as one per failing adjacent pair, collapse to a single message.
        return new Assessment(failures.Count == 0, failures.Distinct().ToArray(), cov, condition, rateSe, fractionSe, sigma, maxLooRate, maxLooFraction);
    }

    /// <summary>
    /// Reports two views of curvature. One is a model-based spread of rates at the median T with a
    /// delta-method error from the given covariance; the other is model-free quadratic and
    /// split-half slope fits of log intensity.
    /// </summary>
    private static OverlapCurvature Curvature(Point[] points, RawFit fit, double?[,]? covariance, double sigma, double xmin, double span)
    {
        double t = Median(points.Select(p=>p.T));
        int m = fit.Rates.Length;
        double[] values = fit.Amplitudes.Concat(fit.Rates).ToArray();
        // Computes the contribution-weighted variance of the rates at T = t, where each weight is
        // amplitude times exp(−k·t). A single component gives zero; e.g. equal weights at rates 1
        // and 3 give a mean of 2 and a variance of 1.
        double F(double[] v)
        {
            var weights = Enumerable.Range(0,m).Select(j=>v[j]*Math.Exp(-v[m+j]*t)).ToArray();
            double total = weights.Sum(), mean = Enumerable.Range(0,m).Sum(j=>weights[j]*v[m+j])/total;
            return Enumerable.Range(0,m).Sum(j=>weights[j]*Math.Pow(v[m+j]-mean,2))/total;
        }
        double? se = null;
        if (covariance is not null)
        {
            var gradient = new double[2*m];
            // Central finite differences with a relative step of 1e-5 (at least 1e-7) give the
            // gradient of F over amplitudes then rates, matching the covariance ordering.
            for(int j=0;j<gradient.Length;j++) { double h=Math.Max(Math.Abs(values[j])*1e-5,1e-7); var a=(double[])values.Clone();var b=(double[])values.Clone();a[j]+=h;b[j]-=h;gradient[j]=(F(a)-F(b))/(2*h); }
            se = Math.Sqrt(Math.Max(0,Quadratic(gradient,covariance)));
        }
        var observed = ObservedCurvature(points, sigma);
        // The early and late halves each take (n+1)/2 points, so with an odd count they share the
        // middle point; slopes are per unit of normalized T.
        var early = LogSlope(points.Take((points.Length+1)/2).ToArray(), sigma); var late = LogSlope(points.TakeLast((points.Length+1)/2).ToArray(), sigma);
        // EvaluationX maps the median T back to the axis. SlopeContrast is the late slope minus
        // the early slope, and its error combines the two slope errors in quadrature.
        return new OverlapCurvature {
            NormalizedCurvature = Finite(F(values)), StandardError = Finite(se), Significance = Finite(se is > 0 ? F(values)/se : null), EvaluationX = xmin + t*span,
            EarlyLogSlope = early.Item1, LateLogSlope = late.Item1, SlopeContrast = early.Item1 is null || late.Item1 is null ? null : late.Item1 - early.Item1,
            SlopeContrastStandardError = early.Item2 is null || late.Item2 is null ? null : Math.Sqrt(early.Item2.Value*early.Item2.Value + late.Item2.Value*late.Item2.Value),
            ObservedQuadraticCurvature = Finite(observed.Item1), ObservedQuadraticStandardError = Finite(observed.Item2)
        };
    }

    /// <summary>
    /// Fits a weighted quadratic of ln Y on T over points above 3σ and returns the second
    /// derivative 2c with its standard error. A mixture of positive decays makes ln Y convex. Fewer
    /// than five points or a singular system returns (0, +∞), which no significance test passes.
    /// </summary>
    private static (double, double) ObservedCurvature(Point[] points, double sigma)
    {
        var significant = points.Where(p=>p.Y>3*sigma).ToArray();
        if (significant.Length < 5) return (0, double.PositiveInfinity);
        var g = new double[3,3]; var r = new double[3];
        foreach(var p in significant)
        {
            // Weights of Y²/σ² approximate the inverse variance of ln Y, whose standard deviation
            // is about σ/Y.
            var basis = new[]{1,p.T,p.T*p.T}; double w=p.Y*p.Y/(sigma*sigma);
            for(int i=0;i<3;i++) { r[i]+=w*basis[i]*Math.Log(p.Y); for(int j=0;j<3;j++) g[i,j]+=w*basis[i]*basis[j]; }
        }
        // With inverse-variance weights, the inverse of the normal matrix is the coefficient
        // covariance.
        var coefficients = Solve(g,r); var covariance = Invert(g);
        return coefficients is null || covariance is null ? (0, double.PositiveInfinity) : (2*coefficients[2], 2*Math.Sqrt(Math.Max(0,covariance[2,2])));
    }

    /// <summary>
    /// Fits a weighted straight line of ln Y on T with the same Y²/σ² weights and 3σ cut, returning
    /// the slope and its standard error √(1/d). Fewer than three points or no spread in T gives
    /// nulls.
    /// </summary>
    private static (double?, double?) LogSlope(Point[] points, double sigma)
    {
        var p = points.Where(p => p.Y > 3*sigma).ToArray();
        if (p.Length < 3) return (null, null);
        double w = p.Sum(p=>p.Y*p.Y/(sigma*sigma)); double mx=p.Sum(q=>q.T*q.Y*q.Y/(sigma*sigma))/w, my=p.Sum(q=>Math.Log(q.Y)*q.Y*q.Y/(sigma*sigma))/w;
        double d = p.Sum(q=>Math.Pow(q.T-mx,2)*q.Y*q.Y/(sigma*sigma));
        return d <= 0 ? (null, null) : (p.Sum(q=>(q.T-mx)*(Math.Log(q.Y)-my)*q.Y*q.Y/(sigma*sigma))/d, Math.Sqrt(1/d));
    }

    /// <summary>
    /// Builds a per-model report in original units. Predictions cover every input observation with
    /// finite X, including excluded ones, while residuals are given only for included points.
    /// </summary>
    private static OverlapFitDiagnostics Diagnostic(OverlapAnalysisInput input, Point[] points, RawFit fit, double xmin, double span, double scale, double sigma, Assessment? quality)
    {
        var pointIndex = points.Select(p=>p.Position).ToHashSet();
        var predicted = new double?[input.Observations.Count]; var residuals = new double?[input.Observations.Count];
        for(int i=0;i<input.Observations.Count;i++) { var p=input.Observations[i]; if(double.IsFinite(p.X)) predicted[i]=Finite(Predict(fit,(p.X-xmin)/span)*scale); if(pointIndex.Contains(i) && predicted[i] is not null) residuals[i]=p.Intensity-predicted[i]; }
        // The parameter count adds one for an estimated noise level. AICc and BIC stay in
        // normalized units: with known noise SSE/σ² is unchanged by scaling, and with estimated
        // noise scaling shifts every order by the same constant, so differences between orders are
        // unaffected.
        return new OverlapFitDiagnostics {
            ComponentCount=fit.Rates.Length, ParameterCount=fit.Rates.Length*2+(input.NoiseStandardDeviation is null?1:0), Count=points.Length,
            Rates=fit.Rates.Select(rate=>rate/span).ToArray(), Amplitudes=fit.Amplitudes.Select(a=>a*scale).ToArray(), PredictedIntensities=predicted, Residuals=residuals,
            SSE=fit.SSE*scale*scale, RMSE=Rmse(fit,points.Length)*scale, AICc=InformationCriterion(points.Length,fit,input.NoiseStandardDeviation is not null,sigma,false), BIC=InformationCriterion(points.Length,fit,input.NoiseStandardDeviation is not null,sigma,true),
            ConditionNumber=Finite(quality?.Condition), MaximumStandardizedResidual=points.Max(p=>Math.Abs(p.Y-Predict(fit,p.T)))/sigma
        };
    }

    /// <summary>
    /// Returns AICc or BIC as a Gaussian likelihood term plus a penalty. It returns null when n ≤ k
    /// + 1, where the AICc correction would divide by zero or change sign.
    /// </summary>
    private static double? InformationCriterion(int n, RawFit fit, bool knownNoise, double sigma, bool bic)
    {
        int parameters = fit.Rates.Length*2 + (knownNoise?0:1);
        if (n <= parameters + 1) return null;
        // With known noise the likelihood term is SSE/σ²; otherwise it is n·ln(SSE/n), floored so
        // that a perfect fit stays finite.
        double negativeLogLikelihood = knownNoise ? fit.SSE/(sigma*sigma) : n*Math.Log(Math.Max(fit.SSE/n,1e-18));
        // E.g. two components with estimated noise (k = 5) and n = 30 give an AICc penalty of 10 +
        // 60/24 = 12.5 and a BIC penalty of 5·ln 30 ≈ 17.0.
        return negativeLogLikelihood + (bic ? parameters*Math.Log(n) : 2*parameters + 2.0*parameters*(parameters+1)/(n-parameters-1));
    }

    /// <summary>
    /// Estimates noise robustly from successive residual differences in sorted order. Differencing
    /// removes slowly varying misfit, the MAD times 1.4826 estimates the spread of the differences,
    /// and dividing by √2 accounts for each difference combining two independent errors. The result
    /// is floored at 1e-8.
    /// </summary>
    private static double EstimateNoise(Point[] points, RawFit fit)
    {
        var residuals=points.Select(p=>p.Y-Predict(fit,p.T)).ToArray(); var diffs=residuals.Zip(residuals.Skip(1),(a,b)=>b-a).ToArray(); double center=Median(diffs);
        return Math.Max(1e-8,1.4826/Math.Sqrt(2)*Median(diffs.Select(d=>Math.Abs(d-center))));
    }
    private static double Predict(RawFit fit,double t)=>fit.Rates.Select((rate,j)=>fit.Amplitudes[j]*Math.Exp(-rate*t)).Sum();
    /// <summary>
    /// Divides SSE by n minus two parameters per component, with a denominator of at least one.
    /// </summary>
    private static double Rmse(RawFit fit,int count)=>Math.Sqrt(fit.SSE/Math.Max(1,count-2*fit.Rates.Length));
    private static double? Difference(double? a,double? b)=>a is null||b is null?null:a-b;
    private static double? Finite(double? value)=>value is null || !double.IsFinite(value.Value)?null:value;
    /// <summary>
    /// Even counts average the two middle values, halving each one first so that large values do
    /// not overflow.
    /// </summary>
    private static double Median(IEnumerable<double> values){var ordered=values.Order().ToArray(); return ordered.Length%2==1?ordered[ordered.Length/2]:ordered[ordered.Length/2-1]/2+ordered[ordered.Length/2]/2;}
    /// <summary>
    /// Computes gᵀCg and requires every covariance entry to be non-null.
    /// </summary>
    private static double Quadratic(double[] gradient,double?[,] covariance){double sum=0;for(int i=0;i<gradient.Length;i++)for(int j=0;j<gradient.Length;j++)sum+=gradient[i]*covariance[i,j]!.Value*gradient[j];return sum;}
    /// <summary>
    /// Returns the maximum absolute row sum.
    /// </summary>
    private static double Norm(double[,] matrix)=>Enumerable.Range(0,matrix.GetLength(0)).Max(j=>Enumerable.Range(0,matrix.GetLength(1)).Sum(k=>Math.Abs(matrix[j,k])));

    /// <summary>
    /// Performs Gauss–Jordan elimination with partial pivoting on copies of the inputs. It returns
    /// null when a pivot falls below 1e-14 times the row-sum norm of the original matrix, or below
    /// 1e-14 when that norm is under 1.
    /// </summary>
    private static double[]? Solve(double[,] matrix,double[] rhs)
    {
        int n=rhs.Length; var a=(double[,])matrix.Clone(); var b=(double[])rhs.Clone();
        for(int col=0;col<n;col++)
        {
            int pivot=Enumerable.Range(col,n-col).MaxBy(i=>Math.Abs(a[i,col])); if(Math.Abs(a[pivot,col])<1e-14*Math.Max(1,Norm(matrix))) return null;
            if(pivot!=col) { for(int j=0;j<n;j++) (a[col,j],a[pivot,j])=(a[pivot,j],a[col,j]); (b[col],b[pivot])=(b[pivot],b[col]); }
            double d=a[col,col]; for(int j=col;j<n;j++)a[col,j]/=d; b[col]/=d;
            // Eliminates the column both above and below the pivot, so b ends up holding the
            // solution itself.
            for(int row=0;row<n;row++) if(row!=col) { double f=a[row,col]; for(int j=col;j<n;j++)a[row,j]-=f*a[col,j]; b[row]-=f*b[col]; }
        }
        return b;
    }
    /// <summary>
    /// Builds the inverse column by column by solving against unit vectors, and returns null as
    /// soon as any solve reports singularity.
    /// </summary>
    private static double[,]? Invert(double[,] matrix)
    {
        int n=matrix.GetLength(0);
        var result=new double[n,n];
        for(int c=0;c<n;c++)
        {
            var rhs=new double[n]; rhs[c]=1; var solved=Solve(matrix,rhs);
            if(solved is null) return null;
            for(int r=0;r<n;r++)result[r,c]=solved[r];
        }
        return result;
    }
}
