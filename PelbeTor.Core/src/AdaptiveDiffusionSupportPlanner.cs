/*
 * Plans and iterates a measured-D support range for automatic TRAIn inversion. Start screens the
 * map for continuous, non-reference columns and picks up to 24 well-separated, high-SNR ones.
 * StartSignals runs a linear slope diagnostic on their decays and derives an initial log D window
 * and bin count. That window lies between a slow-sensitivity limit and a fast-visibility limit and
 * stays within a resource budget. The returned review is shared state: Apply regrids the map to
 * its effective support, then ObserveMap and Observe record one trial. Observe either widens the
 * support and returns true, so the caller must Apply again before the next trial, or fixes a final
 * status and evidence digest and returns false.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Planning and iteration evidence for diagnostic measured-D supports.</summary>
public static class AdaptiveDiffusionSupportPlanner
{
    /// <summary>
    /// Observe turns its third recorded attempt into an iteration-limit review instead of
    /// expanding, so at most two expansions happen; MaximumSignals caps how many columns Start
    /// picks.
    /// </summary>
    public const int MaximumRefinements = 2,
        MaximumSignals = 24;

    private static void RequireUnbound(InversionSupportPolicy p)
    {
        // A null policy passes; only a policy carrying either kind of proposal blocks automatic
        // support.
        if (p?.Proposal is not null || p?.LinearProposal is not null) throw new InvalidOperationException(
            "El intervalo aceptado está fijado a una revisión: conserve el modo manual o retire primero esa propuesta. / The accepted range is bound to a revision: keep manual mode or explicitly remove that proposal first.");
    }

    /// <summary>Enforces the current v1 scope: native per-column TRAIn with a logarithmic D grid.</summary>
    public static void RequireCompatible(DosyOptions o)
    {
        // Options are validated before the engine check, so an invalid automatic policy is
        // reported first.
        o.AutomaticSupport?.Validate();
        RequireUnbound(o.SupportPolicy);
        if (o.Engine != "native" || !o.IsIndependentTrain || o.TrainGridSpacing != "log") throw new InvalidOperationException(
            "El soporte automático v1 requiere TRAIn nativo por columna y eje D logarítmico. Use rango manual para este método; no se cambia de algoritmo. / Automatic support v1 requires native per-column TRAIn on a log D grid. Use manual range for this method; no solver is substituted.");
    }

    /// <summary>
    /// Applies the same rules as the DosyOptions overload, expressed through the analysis-settings
    /// fields.
    /// </summary>
    public static void RequireCompatible(AnalysisSettings s)
    {
        s.AutomaticSupport?.Validate();
        RequireUnbound(s.SupportPolicy);
        if (s.InversionEngine != "native" || s.InversionMethod != "train" ||
            s.InversionAxisMode != "diffusion" || s.GridSpacing != "log") throw new InvalidOperationException(
            "Soporte automático: elija TRAIn C# nativo, D medida y escala logarítmica, o use manual. / Automatic support: choose native C# TRAIn, measured D and log spacing, or use manual.");
    }

    private static InvalidOperationException Insufficient() => new(
        "No hay suficientes decaimientos de la muestra con cuatro niveles b, pendiente y precisión admisibles. Revise las señales o utilice rango manual; el patrón no determina el eje. / Insufficient sample decays with four distinct b, admissible slope and precision. Review signals or use manual bounds; the reference does not set the grid.");

    public static AdaptiveDiffusionSupportReview StartSignals(
        double[] bSi, double[][] signedSignals, double[] ppm, double minimumD,
        double maximumD, int bins, AdaptiveDiffusionSupportOptions policy,
        string acquisitionFingerprint, int channelCount,
        CancellationToken ct = default, bool singleAnalyte = false)
    {
        ArgumentNullException.ThrowIfNull(policy); policy.Validate(); ct.ThrowIfCancellationRequested();
        // Bins must lie in 64–8192 and at least one channel is required before any division by
        // channelCount below.
        if (bins is < 64 or > 8192 || channelCount < 1 ||
            !SampleDiffusionLinearDiagnostic.ValidRange(minimumD, maximumD))
            throw new ArgumentException("Invalid requested measured-D grid.");
        // Single-analyte mode needs exactly one decay, and the sample mode needs at least two;
        // both need four distinct b levels.
        if ((singleAnalyte ? signedSignals.Length != 1 : signedSignals.Length < 2) ||
            bSi.Distinct().Count() < 4)
            throw Insufficient();
        // The budget shrinks with map width and b count; for example, 16,000 channels and 16 b
        // values give min(8192, 2000, 500000) = 2000 bins.
        int budget = Math.Min(8192, Math.Min(32_000_000 / channelCount,
            8_000_000 / bSi.Length));
        if (bins > budget) throw new InvalidOperationException(
            "El eje solicitado excede el presupuesto automático; reduzca los nodos o la región. / Requested grid exceeds automatic resource budget; reduce nodes or region.");
        var linear = SampleDiffusionLinearDiagnostic.Analyze(
            bSi, signedSignals, minimumD, maximumD, ppm, ct: ct);
        var eligible = linear.Signals.Where(s => s.IsAdmissible).ToArray();
        if (eligible.Length < (singleAnalyte ? 1 : 2)) throw Insufficient();
        // Both b quantities are scaled by 1e-9, the same factor Observe uses when it forms
        // exp(-D·range) from the grid's D values.
        double range = (bSi.Max() - bSi.Min()) * 1e-9,
            positive = bSi.Where(v => v > 0).Min() * 1e-9;
        const double alpha = 0.95, beta = 0.01;
        // slow is the D whose signal falls only 5% across the whole b span, and fast is the D
        // already down to 1% at the smallest positive b; with range 1 and positive 0.1, slow ≈
        // 0.0513 and fast ≈ 46.05.
        double slow = -Math.Log(alpha) / range, fast = -Math.Log(beta) / positive;
        double[] admissible = eligible.Select(s => s.MeasuredD!.Value).ToArray();
        // Each admissible slope must lie strictly inside the observable window, otherwise no range
        // derived below could contain it.
        if (admissible.Any(v => v <= slow || v >= fast))
            throw new InvalidOperationException(
                "Una pendiente admisible cae fuera de la ventana b observable. Revise el rango manual. / An admissible slope lies outside the observable b window. Review manual bounds.");
        // Derived from the observed slopes and acquisition support, not any reference-selection parameter.
        double safetyMinimum = -Math.Log(0.9) / range;
        double rejectionMaximum = -Math.Log(0.02) / positive;
        // The lower bound is the smaller of a 10%-decay floor and one third of the slowest slope,
        // but never below slow; for example, min(0.1054, 0.9/3) = 0.1054, then max(0.0513, 0.1054)
        // = 0.1054.
        double initialMinimum = Math.Max(slow, Math.Min(safetyMinimum, admissible.Min() / 3));
        // The upper bound mirrors this, using 2% residual at the smallest positive b and three
        // times the fastest slope, capped at fast; for example, min(46.05, max(39.12, 6)) = 39.12.
        double initialMaximum = Math.Min(fast, Math.Max(rejectionMaximum, admissible.Max() * 3));
        if (!SampleDiffusionLinearDiagnostic.ValidRange(initialMinimum, initialMaximum))
            throw Insufficient();
        // Keeps the requested log spacing; for a 0.01–100 request with 256 bins the step is
        // ln(1e4)/255 ≈ 0.0361, so ln(39.12/0.1054) ≈ 5.92 gives ceil(163.8) + 1 = 165 bins.
        double required = 1 + Math.Ceiling(Math.Log(initialMaximum / initialMinimum) /
            (Math.Log(maximumD / minimumD) / (bins - 1)));
        if (!double.IsFinite(required) || required > budget)
            throw new InvalidOperationException(
            "El soporte observable excede el presupuesto a la densidad solicitada. Use un rango manual o menos nodos; no se reduce la resolución sin avisar. / Observable support exceeds the budget at the requested log density. Use manual range or fewer nodes; resolution is not silently reduced.");
        // The floor of 64 matches the minimum accepted for requested bins.
        int effective = Math.Max(64, (int)required);
        // Initial and effective bounds start equal; only the effective ones are widened later by
        // Observe.
        return new AdaptiveDiffusionSupportReview
        {
            Scope = singleAnalyte ? "single-marked-analyte" : "marked-sample-signals",
            AcquisitionFingerprint = acquisitionFingerprint,
            InputSha256 = linear.InputSha256,
            LinearReview = linear, EligibleSampleSignals = eligible.Length,
            RequestedMinimumD = minimumD, RequestedMaximumD = maximumD,
            RequestedBins = bins, InitialMinimumD = initialMinimum,
            EffectiveMinimumD = initialMinimum, InitialMaximumD = initialMaximum,
            EffectiveMaximumD = initialMaximum, InitialBins = effective,
            EffectiveBins = effective, SlowSensitivityD = slow,
            FastVisibilityD = fast, BinCapacity = budget
        };
    }

    public static AdaptiveDiffusionSupportReview Start(DosyMapResult map,
        DosyAttenuationReport quality, double[]? referencePpm = null,
        CancellationToken ct = default,
        IReadOnlyList<DosyExclusion>? referenceWindows = null)
    {
        RequireCompatible(map.Options);
        // Works on a copy, so the caller's reference windows are not extended by the windows added
        // here.
        var windows = referenceWindows?.ToList() ?? [];
        void addWindow(double ppm, double halfWidth)
        {
            // Each window is at least ±0.08 ppm wide, even when an extraction specifies a narrower
            // half-width.
            double hw = Math.Max(0.08, halfWidth); windows.Add(new DosyExclusion(ppm - hw, ppm + hw, "Solvent / disolvente"));
        }
        foreach (double ppm in referencePpm ?? []) addWindow(ppm, 0.08);
        foreach (var item in map.Project.Sample.References.Where(t => t.Enabled))
            addWindow(item.Extraction?.CenterPpm ?? item.Ppm, item.Extraction?.HalfWidthPpm ?? 0.08);
        foreach (var item in map.ReferenceExtractions ?? [])
            addWindow(item.Spec.CenterPpm, item.Spec.HalfWidthPpm);
        // Local reference regions are excluded twice: by a ppm window around their centre and by
        // their column span.
        var local = DosyReferenceReview.Regions(map);
        foreach (var region in local) addWindow(region.Ppm, .08);
        // A column qualifies only if its full ppm extent, centre ± half its width, touches no
        // window and its index lies outside every local region.
        bool Eligible(DosyAttenuationColumn c) => c.Route == "continuous" &&
            !windows.Any(w => c.Ppm + map.WidthPpm[c.Index] / 2 >= w.MinimumPpm &&
                c.Ppm - map.WidthPpm[c.Index] / 2 <= w.MaximumPpm) &&
            !local.Any(r => r.FirstColumn <= c.Index && c.Index <= r.LastColumn);
        var candidates = quality.Columns.Where(Eligible).ToArray();
        if (candidates.Length < 2) throw Insufficient();
        var selected = new List<DosyAttenuationColumn>();
        int wanted = Math.Min(MaximumSignals, candidates.Length);
        for (int k = 0; k < wanted; k++)
        {
            ct.ThrowIfCancellationRequested();
            // Splits the candidates into contiguous slices; with 50 candidates and 24 wanted,
            // slice 0 is [0,2) and slice 1 is [2,4).
            int start = k * candidates.Length / wanted, end = (k + 1) * candidates.Length / wanted;
            // Within a slice the highest-SNR column wins (lower index on ties), provided it is at
            // least max(0.02, either width) ppm from every pick so far; otherwise the slice
            // contributes nothing.
            var pick = candidates.Skip(start).Take(end - start).OrderByDescending(c => c.Snr)
                .ThenBy(c => c.Index).FirstOrDefault(c => selected.All(p => Math.Abs(c.Ppm -
                p.Ppm) >= Math.Max(.02, Math.Max(map.WidthPpm[p.Index], map.WidthPpm[c.Index]))));
            if (pick != null) selected.Add(pick);
        }
        var options = map.Options;
        // Each selected column becomes one decay with one value per spectrum; fewer than two picks
        // makes StartSignals throw Insufficient.
        var review = StartSignals(map.BValuesSi, selected.Select(c =>
            map.Spectra.Select(r => r[c.Index]).ToArray()).ToArray(),
            selected.Select(c => c.Ppm).ToArray(), options.MinimumD, options.MaximumD,
            options.Bins, options.AutomaticSupport!, map.InputManifestSha256,
            map.Ppm.Length, ct);
        review.Scope = "screened-analyte-map"; review.SampleColumns = [.. selected.Select(c => c.Index)];
        // Refinement must carry every independently admissible continuous diagnostic column, not only
        // the sparse starting subset; otherwise a dispersed analyte may appear whenever all selected
        // columns remain supported even though adjacent columns continue to decay.
        review.MonitoredColumns = quality.Columns.Where(Eligible).Select(c => c.Index).ToArray();
        return review;
    }

    /// <summary>Regrids the map options, weights and forward model to the review's effective support.</summary>
    public static void Apply(DosyMapResult map, AdaptiveDiffusionSupportReview r,
        CancellationToken ct)
    {
        // Mutates the shared options in place and checks the map size before allocating the zeroed
        // Bins×channels weight array.
        var options = map.Options;
        options.MinimumD = r.EffectiveMinimumD; options.MaximumD = r.EffectiveMaximumD;
        options.Bins = r.EffectiveBins; options.CheckMapSize(map.Ppm.Length);
        map.MeasuredD = options.DiffusionAxis();
        map.Weights = new double[checked(options.Bins * map.Ppm.Length)];
        if (map.ForwardModel is { } model)
            map.ForwardModel = model.Regrid(map.MeasuredD.Select(d => d * 1e-9).ToArray(), ct);
    }

    /// <summary>Accumulates a complete multichannel observation without building a Bins×pixels matrix.</summary>
    public static bool ObserveMap(AdaptiveDiffusionSupportReview r,
        DosyMapResult map, int[] continuous, Func<int, int, double> weight,
        string status, CancellationToken ct)
    {
        // Maps each analysis column to its position in continuous; every monitored column must
        // appear there and each only once, or the dictionary operations throw.
        var index = continuous.Select((k, i) => (k, i)).ToDictionary(p => p.k, p => p.i);
        var total = new double[map.MeasuredD.Length];
        var marked = r.SampleColumns.ToHashSet();
        var lower = new List<int>(); var upper = new List<int>();
        foreach (int analysis in r.MonitoredColumns)
        {
            ct.ThrowIfCancellationRequested(); int column = index[analysis];
            // Only the marked sample columns keep their own weight vector, so each can be tested
            // for censoring separately.
            double[]? saved = marked.Contains(analysis) ? new double[total.Length] : null;
            for (int d = 0; d < total.Length; d++)
            {
                // The map-level total weights every column by its ppm width before Observe judges
                // censoring on the sum.
                double value = weight(column, d); total[d] += map.WidthPpm[analysis] * value;
                if (saved != null) saved[d] = value;
            }
            if (saved != null)
            {
                var channel = DistributionSupportReviewService.Evaluate(map.MeasuredD, saved, ct: ct);
                if (channel.LowerCensored) lower.Add(analysis);
                if (channel.UpperCensored) upper.Add(analysis);
            }
        }
        return Observe(r, map.MeasuredD, total, status, ct, [.. lower], [.. upper]);
    }

    /// <summary>Appends exactly one iteration; a clipped distribution requests at most a log(3)-wide extension per side.</summary>
    public static bool Observe(AdaptiveDiffusionSupportReview review, double[] measuredD, double[] summedWeights, string solverStatus, CancellationToken ct = default, int[]? lowerClippedChannels = null, int[]? upperClippedChannels = null)
    {
        ct.ThrowIfCancellationRequested();
        // Rejects a finalized review, a fourth attempt, or a trial whose axis differs from the
        // planned effective grid by more than a 1e-9 relative error.
        if (review.EvidenceSha256 != null || review.Iterations.Count > 2 || measuredD.Length != review.EffectiveBins ||
            Math.Abs(measuredD[0] / review.EffectiveMinimumD - 1) > 1e-9 ||
            Math.Abs(measuredD[^1] / review.EffectiveMaximumD - 1) > 1e-9)
            throw new InvalidDataException("Adaptive trial does not match the planned grid.");
        var support = DistributionSupportReviewService.Evaluate(measuredD, summedWeights, ct: ct);
        double logRatio = Math.Log(review.EffectiveMaximumD / review.EffectiveMinimumD) / (review.EffectiveBins - 1);
        // b values are read from the first diagnostic signal, so all signals are taken to share
        // one b list.
        double range = (review.LinearReview.Signals[0].BSi.Max() - review.LinearReview.Signals[0].BSi.Min()) * 1e-9;
        double positive = review.LinearReview.Signals[0].BSi.Where(v => v > 0).Min() * 1e-9;
        // Counts the bins that span a factor of three, capped at bins−1; with step 0.0361,
        // ln3/0.0361 ≈ 30.4 gives 31.
        int stepId = Math.Max(1, (int)Math.Min(review.EffectiveBins - 1, Math.Ceiling(Math.Log(3) / logRatio)));
        bool lower = support.LowerCensored || (lowerClippedChannels != null && lowerClippedChannels.Length > 0);
        bool upper = support.UpperCensored || (upperClippedChannels != null && upperClippedChannels.Length > 0);
        // A lower extension is also limited by the room left above slow; with EffectiveMinimumD
        // 0.1054 and slow 0.0513, floor(0.72/0.0361) = 19, so 19 bins are added. The 1e-10 keeps
        // exact integers from rounding down.
        int lowerExtension = lower ? Math.Min(stepId, (int)Math.Floor(Math.Max(0, Math.Log(review.EffectiveMinimumD / review.SlowSensitivityD) / logRatio) + 1e-10)) : 0;
        int upperExtension = upper ? Math.Min(stepId, (int)Math.Floor(Math.Max(0, Math.Log(review.FastVisibilityD / review.EffectiveMaximumD) /
            logRatio) + 1e-10)) : 0;
        // The checks run in priority order: solver failure, then no signal, then closure, then the
        // visibility limit, then the iteration count, then the bin budget; only when all pass does
        // the support expand.
        string decision = solverStatus != "converged" ? "solver-review" : support.Status == "no-signal" ? "no-signal-review" :
            !lower && !upper ? "operationally-closed" : lowerExtension + upperExtension == 0 ? "visibility-limit-review" :
            review.Iterations.Count == MaximumRefinements ? "iteration-limit-review" :
            (long)review.EffectiveBins + lowerExtension + upperExtension > review.BinCapacity ? "resource-limit-review" : "expand";
        // Records the fraction of signal lost across the b span at the minimum D and the residual
        // at the smallest positive b for the maximum D.
        review.Iterations.Add(new AdaptiveDiffusionAttempt(review.EffectiveMinimumD, review.EffectiveMaximumD, review.EffectiveBins,
            solverStatus, support, 1 - Math.Exp(-review.EffectiveMinimumD * range), Math.Exp(-review.EffectiveMaximumD * positive), decision)
        {
            LowerClippedSampleColumns = lowerClippedChannels ?? [],
            UpperClippedSampleColumns = upperClippedChannels ?? []
        });
        if (decision == "expand")
        {
            // Extending by whole bins keeps the log step unchanged, so each bound moves by
            // exp(±logRatio·n).
            review.EffectiveMinimumD = lowerExtension == 0 ? review.EffectiveMinimumD : review.EffectiveMinimumD * Math.Exp(-logRatio * lowerExtension);
            review.EffectiveMaximumD = upperExtension == 0 ? review.EffectiveMaximumD : review.EffectiveMaximumD * Math.Exp(logRatio * upperExtension);
            review.EffectiveBins += lowerExtension + upperExtension;
            return true;
        }
        // Setting the digest finalizes the review; later Observe calls are rejected.
        review.Status = decision; review.EvidenceSha256 = review.Digest(); return false;
    }
}
