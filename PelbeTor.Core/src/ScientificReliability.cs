/*
 * Reviews one inversion of a signal per settings set and grades how much its distribution can be
 * relied on. Review takes a snapshot of the signal and a clone of the settings, fixes any held-out
 * b partitions before fitting, and fits all rows. It then derives moments, components, residual
 * diagnostics and an optional held-out error from fits on the training rows only. Stability reruns
 * Review under grid, parameter and sign-flip perturbations, and Compare runs both for up to eight
 * settings sets and hashes the inputs. Exceptions raised inside Review's fit, other than
 * cancellation and out-of-memory, become failed MethodReview records instead of propagating.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// Reliability gates used before a distribution becomes scientific evidence.
/// </summary>
public static class ScientificReliability
{
    /// <summary>
    /// Embedded in every settings fingerprint and comparison hash, so changing this string changes
    /// every hash produced here.
    /// </summary>
    public const string Version = "scientific-reliability-v3.1-forward-noise-audit";

    /// <summary>
    /// SHA-256 of the UTF-8 JSON produced with the shared serializer options, returned as 64
    /// upper-case hex characters; any change in serialized property names, order or options changes
    /// the hash.
    /// </summary>
    public static string Hash<T>(T data)
        => Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(data, JsonDefaults.Options)));

    /// <summary>
    /// Wraps the settings with the version, engine and source labels, so identical settings hash
    /// differently under another label set; Compare repeats the same engine and source literals in
    /// its own hash.
    /// </summary>
    public static string SettingsFingerprint(AnalysisSettings settings) =>
        Hash(new { version = Version, engine = "shared-signed-maxabs-v4-descent-checked", source = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0", settings });

    /// <summary>
    /// True only when some operator row draws on source columns with more than one distinct b, e.g.
    /// SourceIndices [0,3] with SourceBSi 100 and 200; a null model or rows that share one b give
    /// false.
    /// </summary>
    private static bool HasMixedBRows(ForwardObservationModel? model) =>
        model is not null && model.RowOperator.Any(row =>
            row.SourceIndices.Select(i => model.SourceBSi[i]).Distinct().Count() > 1);

    // Review-only UI defaults.
    public static AnalysisSettings Defaults(string method = "train") => new()
    {
        InversionEngine = method == "train" ? "native" : "api",
        InversionMethod = method,
        InversionAxisMode = "diffusion", GridSpacing = "log", GridSize = 128,
        MinimumDiffusion = .05, MaximumDiffusion = 5, MaxIterations = 700,
        RegularizationAlpha = .001, RegularizationOrder = 2, AlphaMode = "manual",
        TrainTerminationFactor = 1.05, MaximumGaussianComponents = 10,
        NoiseRadius = 0
    };

    /// <summary>
    /// Returns ||error||₂ / ||reference||₂, or null when the reference is zero or non-finite; empty
    /// arrays pass the sums but throw at Max.
    /// </summary>
    private static double? RelativeNorm(double[] error, double[] reference)
    {
        // Plain arithmetic accumulation normally suffices. If it overflows for
        // a broad valid finite spectrum, switch to an overflow-free scaled RMS
        // rather than reporting '?' for those adjacent D grids.
        double e2 = error.Sum(v => v * v), r2 = reference.Sum(v => v * v);
        // The fast path is trusted only if both sums are finite and a zero e2 really means an
        // all-zero error; tiny values such as 1e-200 square to zero and must fall through instead.
        if (double.IsFinite(e2) && double.IsFinite(r2) && r2 > 0
            && (e2 > 0 || error.All(v => v == 0)))
        {
            double r = Math.Sqrt(e2 / r2);
            // The ratio itself can still overflow or underflow, so the same zero-versus-exact
            // check is repeated on it.
            if (double.IsFinite(r) && (r > 0 || error.All(v => v == 0))) return r;
        }
        // Scaled path: dividing by each array's largest magnitude keeps every squared term at most
        // 1, so the sums cannot overflow.
        double em = error.Max(Math.Abs), rm = reference.Max(Math.Abs);
        if (!double.IsFinite(em) || !double.IsFinite(rm) || rm == 0) return null;
        // A largest error magnitude of zero means the error is exactly zero, so the ratio is
        // exactly 0.
        if (em == 0) return 0;
        double es = error.Sum(v => Math.Pow(v / em, 2));
        double rs = reference.Sum(v => Math.Pow(v / rm, 2));
        // Example: error [3e200, 4e200] and reference [5e200, 0] give em=4e200, es=1.5625,
        // rm=5e200, rs=1, so 0.8·1.25 = 1.0, matching 5e200/5e200.
        double scaled = em / rm * Math.Sqrt(es / rs);
        // When em/rm alone overflows or underflows, such as 1e300 over 1e-300, the same quantity
        // is formed from logarithms instead.
        if (!double.IsFinite(scaled) || scaled == 0)
            scaled = Math.Exp(Math.Log(em) - Math.Log(rm)
                + .5 * (Math.Log(es) - Math.Log(rs)));
        return double.IsFinite(scaled) && scaled > 0 ? scaled : null;
    }

    // Autocorrelation diagnostic, not a proof of noise colour or a
    // publication value. Preserve its public name/meaning for all finite
    // curves. A single non-finite value invalidates the result; a constant
    // finite residual is the defined white-residual special case. A finite
    // residual whose plain moments overflow uses one exactly scaled copy.
    private static double AdjacentCorrelation(double[] values)
    {
        // Lag-1 autocorrelation: the sum of products of consecutive deviations over the sum of
        // squared deviations; e.g. [1,-1,1,-1] gives m=0, d=4, n=-3, so -0.75. An empty array
        // throws at Average.
        double m = values.Average();
        double d = values.Sum(r => Math.Pow(r - m, 2));
        double n = values.Zip(values.Skip(1), (a, b) => (a - m) * (b - m)).Sum();
        // A constant residual has d=0 and is reported as 0 rather than dividing by zero.
        if (double.IsFinite(m) && double.IsFinite(d) && double.IsFinite(n)
            && (d > 0 || values.All(v => v == values[0])))
            return d > 0 ? n / d : 0;

        var scale = values.Max(Math.Abs);
        if (!(scale > 0)) return 0; // independent all-zero residual window
        // Dividing every value by one constant scales n and d by the same factor, so the ratio
        // from the scaled copy equals the unscaled one.
        var s = values.Select(v => v / scale).ToArray();
        m = s.Average();
        d = s.Sum(r => Math.Pow(r - m, 2));
        return d <= 0 ? 0 : s.Zip(s.Skip(1), (a, b) => (a - m) * (b - m)).Sum() / d;
    }

    /// <summary>
    /// Fits only the given rows but returns predictions for every row of the effective model, which
    /// lets held-out rows be scored by index later.
    /// </summary>
    private static (double[] D, double[] W, double[] F, InversionFit Fit, AlphaCandidate[] Search) Solve(
        WorkbenchSignal signal, AnalysisSettings settings, int[] indices, CancellationToken ct)
    {
        // The scale comes from the selected rows only, so reserved rows never influence
        // normalization; an empty index set throws at Max, and an all-zero one is rejected.
        double scale = indices.Max(i => Math.Abs(signal.Intensity[i]));
        if (!(scale > 0)) throw new InvalidDataException("La partición de entrenamiento está vacía.");
        // The measured D grid is later multiplied by 1e-9, consistent with the "1e-9 m2/s" unit
        // given in the distribution contract.
        var measured = InversionSettings.Axis(settings, 1.0);
        var selectedB = indices.Select(i => signal.BSi[i]).ToArray();
        var effective = EffectiveModel(signal, measured, ct);
        var selected = effective.Select(indices, ct);
        // Explicit kernel rows are passed only when the selected rows are not described by a
        // single-b kernel.
        bool useSparse = !selected.UsesSingleBKernel;
        var batch = NativeInversion.Solve(measured, selectedB.Select(v => v * 1e-9).ToArray(),
            [indices.Select(i => signal.Intensity[i] / scale).ToArray()], 1, settings, ct, selectedB,
            useSparse ? selected.KernelRows : null);
        // Exactly one curve is submitted, so exactly one fit and one alpha search are expected
        // back.
        var fit = batch.Fits.Single();
        var distribution = fit.Distribution.Select(w => w * scale).ToArray();
        // Rejects negative or non-finite weights and any distribution whose total is not positive;
        // this also keeps later divisions by the weight sum positive.
        if (distribution.Any(w => !double.IsFinite(w) || w < 0) || distribution.Sum() <= 0)
            throw new InvalidDataException("Distribución vacía o inválida.");
        return (measured, distribution, effective.Predict(distribution, ct), fit, batch.Search.Single());
    }

    /// <summary>
    /// Prefers the signal's stored observation model regridded onto the D grid, builds one from
    /// measured b and intensities otherwise, and then attaches the signal's noise model when one is
    /// present.
    /// </summary>
    private static ForwardObservationModel EffectiveModel(
        WorkbenchSignal signal,
        double[] measuredD,
        CancellationToken ct)
    {
        var model = signal.ObservationModel?.Regrid(
            measuredD.Select(d => d * 1e-9).ToArray(), ct)
            ?? ForwardObservationModel.FromMeasured(
                signal.BSi,
                measuredD.Select(d => d * 1e-9).ToArray(),
                signal.Intensity,
                signal.NoiseModel,
                null,
                "",
                ct);
        var noiseModel = signal.NoiseModel;
        return noiseModel is null ? model : model.WithNoise(noiseModel);
    }

    // The method CV is allowed to use only exact-b replicate groups reserved
    // before any artifact statistics are examined. Measured b is copied first
    // and the frozen row labels define the groups; observation magnitudes are
    // never used for coarsening. With fewer than nine distinct b values,
    // no automatic validation is invented.
    private static WorkbenchHoldoutReservation[] ReserveBeforeObservations(
        WorkbenchSignal signal,
        bool requested)
    {
        // Review passes crossValidate here, so no reservation is made when held-out error was not
        // requested.
        if (!requested) return [];
        var importReservation = signal.ObservationModel?.Reservation;
        // A reservation supplied with the imported model takes precedence; if its test set is
        // empty, no automatic folds are substituted.
        if (importReservation is not null)
        {
            importReservation.Validate(signal.BSi.Length);
            if (importReservation.TestIndices.Length == 0) return [];
            return
            [
                new WorkbenchHoldoutReservation(
                    0,
                    [.. importReservation.TrainIndices],
                    [.. importReservation.TestIndices],
                    "Honours the supplied pre-response-processing reservation: " +
                    importReservation.DecisionEvidence +
                    ". Training-only scaling; error is conditional on the frozen " +
                    "operator/region and not a calibrated noise or identifiability test.")
            ];
        }
        // Response-dependent processing cannot be reserved retrospectively;
        // the numerical fit may run, but no held-out evidence is reported.
        if (signal.ObservationModel?.HasResponseDependentProcessing == true)
            return [];
        // Below nine distinct b values there are not enough interior groups for three folds, so
        // none are made.
        if (signal.BSi.Distinct().Count() < 9) return [];
        var groups = signal.BSi.Distinct().Order().ToArray();
        // Rows are ordered by b for the fold lists; OrderBy is stable, so rows with equal b keep
        // their original order.
        var order = Enumerable.Range(0, signal.BSi.Length).OrderBy(i => signal.BSi[i]).ToArray();
        var folds = Enumerable.Range(0, 3).Select(fold =>
        {
            // The smallest and largest b groups always stay in training, and interior groups go
            // round-robin to three folds; with nine groups g0..g8, fold 0 reserves g1, g4 and g7,
            // fold 1 reserves g2 and g5, and fold 2 reserves g3 and g6.
            var reservedB = groups.Skip(1).Take(groups.Length - 2)
                .Where((_, j) => j % 3 == fold).ToHashSet();
            return new WorkbenchHoldoutReservation(fold,
                order.Where(i => !reservedB.Contains(signal.BSi[i])).ToArray(),
                order.Where(i => reservedB.Contains(signal.BSi[i])).ToArray(),
                "Reserved from measured b and row identity before looking at observations; exact-b " +
                "replicates together; extrema in training. Training-only scaling. Descriptive " +
                "interpolation error, not a calibrated statistical noise/identity test.");
        }).ToArray();
        // A single fold whose training and reserved rows share an acquisition source discards all
        // three folds, not just that fold.
        if (signal.ObservationModel is { } model
            && folds.Any(c => !model.IsSourceDisjointPartition(c.TrainingRows, c.ReservedRows)))
        {
            // Do not infer independent acquisitions from the frozen row labels.
            // A repeated identity can span exact-b groups; such folds remain
            // unavailable until source-disjoint evidence exists.
            return [];
        }
        return [.. folds];
    }

    /// <summary>
    /// Validates and snapshots the input, clones the settings, reserves folds, fits all rows, then
    /// derives diagnostics and an optional held-out error from fits on training rows.
    /// </summary>
    public static MethodReview Review(WorkbenchSignal input, AnalysisSettings configuration,
        bool crossValidate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input); ArgumentNullException.ThrowIfNull(configuration);
        input.Validate();
        var signal = input.Snapshot(); // immutable evidence for this method
        var settings = AnalysisRunner.Clone(configuration);
        // Only an explicit diffusion axis is accepted.
        if (settings.InversionAxisMode != "diffusion")
            throw new ArgumentException("El laboratorio requiere una rejilla D medida explícita, no un coeficiente de kernel.");
        if (settings.GridSize > 512) throw new ArgumentException("Comparación interactiva limitada a 512 bins.");
        InversionSettings.Validate(settings);
        ct.ThrowIfCancellationRequested();
        // The fingerprint is taken from the clone, so later edits to the caller's configuration
        // cannot change it.
        string fingerprint = SettingsFingerprint(settings);
        // Reservations are made before any fit and outside the try block, so a failed review still
        // reports them.
        var reservations = ReserveBeforeObservations(signal, crossValidate);
        try
        {
            var (axis, weights, predicted, fit, search) = Solve(signal,
                settings, Enumerable.Range(0, signal.BSi.Length).ToArray(), ct);
            // Physical D is the measured grid times both correction factors; e.g. D=2 with factors
            // 0.9 and 1.1 gives 1.98.
            double factor = signal.ReferenceFactor * signal.TemperatureFactor;
            var physical = axis.Select(d => d * factor).ToArray();
            var moments = SignalDistributionMoments.Calculate(physical, weights);
            var components = NativeComponents.Separate(weights, physical,
                settings.MaximumGaussianComponents, ct);
            // Compute residuals in ORIGINAL row order first. A permutation to
            // ascending b must select already-computed residuals; multiplying
            // A' after B1 would report the correlation of its tiny floating
            // cancellation rather than the fitted operator.
            var residual = predicted.Zip(signal.Intensity, (a, b) => b - a).ToArray();
            // Residuals are reordered by ascending b so adjacent entries are neighbours in b for
            // the correlation; equal b keep their row order.
            var residualByB = Enumerable.Range(0, signal.BSi.Length)
                .OrderBy(i => signal.BSi[i]).Select(i => residual[i]).ToArray();
            double ac = AdjacentCorrelation(residualByB);
            // Edge fraction is the weight in the first two and last two bins over the total
            // weight; e.g. 0.3 of a total of 10 gives 0.03, which exceeds .02 and adds the
            // warning.
            double edge = (weights.Take(2).Sum() + weights.TakeLast(2).Sum()) / weights.Sum();
            var warnings = new List<string>();
            double? testError = null;
            var reservedSelections = new List<ReservedRegularizationSelection>();
            // Rebuilt with the same axis Solve used, so diagnostics describe the operator that
            // produced the prediction.
            var forwardModel = EffectiveModel(signal, axis, ct);
            var forwardDiagnostics = ForwardModelDiagnostics.Analyze(
                forwardModel, weights, predicted, fit.Converged, ct);
            warnings.AddRange(forwardDiagnostics.Warnings);
            if (HasMixedBRows(forwardModel))
                warnings.Add("Grouped unequal-b operator: display b labels are not monoexponential encoding coordinates; OLS D from those labels is unavailable. The inversion uses the actual A*K rows; identifiability remains unestablished.");
            if (!fit.Converged) warnings.Add("No convergió: no se considera método recomendado.");
            if (edge > .02) warnings.Add("Señal en extremos: revisar rango D antes de interpretar componentes.");
            if (components.Unresolved > 0)
                warnings.Add("Componentes no resueltos; el recuento no es identidad química.");
            if (crossValidate)
            {
                var heldOut = new List<double>();
                var selectedIntensity = new List<double>();
                bool adequate = true;
                // Distinguish "partition was never valid" from a
                // failed/nonconverged adequate partition.
                if (reservations.Length == 0)
                {
                    adequate = false;
                    warnings.Add("Sin partición reservada admisible: la automática requiere ≥9 b distintos; una reserva previa vacía no se reemplaza.");
                }
                // The extra English reason is added only when an observation model exists but
                // carries no imported reservation.
                if (reservations.Length == 0
                    && signal.ObservationModel is { Reservation: null } unreservedModel)
                    warnings.Add(unreservedModel.HasResponseDependentProcessing
                        ? "Auto CV unavailable: observed response-dependent normalization requires a prior original-acquisition reservation; no retrospective held-out error is reported."
                        : "Auto CV unavailable: too few distinct b or ORIGINAL acquisition " +
                        "sources overlap between candidate train/test folds; held-out " +
                        "compatibility remains unknown.");
                foreach (var fold in reservations)
                {
                    if (!adequate) break;
                    var train = fold.TrainingRows; var reserved = fold.ReservedRows;
                    // Each fold refits on its training rows only; split.F still covers every row,
                    // so reserved rows are read from it by their original index.
                    var split = Solve(signal, settings, train, ct);
                    // Alpha/eta is selected from the training partition only;
                    // the reserved replicate rows never vote on the parameter.
                    reservedSelections.Add(new(fold.Fold, double.IsFinite(split.Fit.Alpha) ? split.Fit.Alpha : null,
                        InversionSettings.ParameterName(settings), split.Fit.Converged, split.Fit.ExitReason));
                    // One non-converged fold clears adequate, so errors already collected from
                    // earlier folds are not reported either.
                    if (!split.Fit.Converged)
                    {
                        adequate = false; warnings.Add("Alguna partición no convergió: error reservado no disponible.");
                        break;
                    }
                    else foreach (int i in reserved)
                    {
                        // Predicted minus observed; the sign does not affect the norm computed
                        // afterwards.
                        heldOut.Add(split.F[i] - signal.Intensity[i]);
                        selectedIntensity.Add(signal.Intensity[i]);
                    }
                }
                // One relative norm is pooled over the reserved rows of every fold rather than
                // averaged per fold.
                if (adequate && selectedIntensity.Count > 0)
                    testError = RelativeNorm(heldOut.ToArray(), selectedIntensity.ToArray());
            }

            // This uses k_B*T/(6*pi*eta) divided by the harmonic-mean D. The 1e19 combines the
            // 1e-9 D unit with a result expressed in ångström.
            double? temperatureViscosity = signal.TemperatureK is { } temperature
                && signal.ViscosityPas is { } viscosity
                ? 1.380649e-23 * temperature / (6 * Math.PI * viscosity) * 1e19 /
                    moments.HarmonicMean
                : null;
            // The component count excludes boundary components; unresolved components are reported
            // separately.
            var result = new MethodReview(settings.InversionMethod, fingerprint, settings,
                fit.Converged, fit.ExitReason, moments.Mean, moments.Peak,
                temperatureViscosity, RelativeNorm(residual, signal.Intensity), testError,
                edge, ac, components.Components.Count(c => !c.Boundary),
                components.Unresolved, physical, weights, predicted, [.. warnings])
            {
                DistributionContract = DistributionMeasure.FromIntegrated(
                    physical, weights, "D", "1e-9 m2/s",
                    forwardModel.CoefficientUnit, "unknown", 0,
                    settings.GridSpacing == "linear" ? "linear" : "log10"),
                ForwardModel = forwardModel,
                ForwardDiagnostics = forwardDiagnostics,
                HoldoutReservations = reservations,
                SelectedRegularizationAlpha = double.IsFinite(fit.Alpha) ? fit.Alpha : null,
                SelectedRegularizationParameter = InversionSettings.ParameterName(settings),
                RegularizationSearch = search,
                ReservedRegularizationSelections = [.. reservedSelections]
            };
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Failed reviews carry null metrics and empty arrays, plus the alpha candidates when
            // the failure came from the alpha search.
            return new MethodReview(settings.InversionMethod, fingerprint, settings, false,
                $"Falló: {ex.Message}", null, null, null, null, null, null, null, null, null,
                [], [], [], ["Sin sustitución automática por otro algoritmo."])
            { HoldoutReservations = reservations,
              RegularizationSearch = ex is AlphaSearchException search ? search.Candidates
                  : null,
              SelectedRegularizationParameter = ex is AlphaSearchException
                  ? InversionSettings.ParameterName(settings) : null };
        }
    }

    public static StabilityReview Stability(WorkbenchSignal signal,
        AnalysisSettings settings, int resamples = 12, int seed = 73019,
        CancellationToken ct = default)
    {
        // Allows 0 to 64 sign-perturbation resamples; zero still runs the grid and parameter
        // trials.
        if (resamples is < 0 or > 64) throw new ArgumentOutOfRangeException(nameof(resamples));
        // One baseline prevents the rejection test from allocating an extra
        // full inversion matrix when a stable perturbation is accepted.
        var baseline = Review(signal, settings, false, ct);
        var trials = new List<StabilityTrial>();
        void add(string label, MethodReview r) => trials.Add(new StabilityTrial(label, r.Converged,
            r.Components, r.Unresolved, r.MeanD, r.PeakD, r.Status));
        // The baseline is always trials[0]; the summary statistics skip it.
        add("Original", baseline);
        // Without a converged baseline prediction there is no residual to perturb, so the
        // evaluation stops here.
        if (baseline.Prediction.Length == 0 || !baseline.Converged) return new([.. trials],
            null, null, null, "No evaluable: ajuste inicial sin convergencia.",
            "No se infiere estabilidad a partir de una inversión fallida.");
        foreach (double factor in (double[])[.5, 2])
        {
            var copy = AnalysisRunner.Clone(settings);
            // The grid is halved and doubled within 64–512; e.g. 128 gives 64 and 256, while 300
            // gives 150 and 512.
            copy.GridSize = Math.Clamp((int)(settings.GridSize * factor), 64, 512);
            add($"Rejilla {copy.GridSize}", Review(signal, copy, false, ct));

            copy = AnalysisRunner.Clone(settings);
            // Train methods get fixed termination factors, 1.02 for the 0.5 pass and 1.05 for the
            // 2 pass, rather than scaled ones; penalty methods get alpha scaled with manual mode
            // forced, so an automatic search cannot replace it; other methods skip this trial.
            if (InversionSettings.UsesTrain(copy))
                copy.TrainTerminationFactor = factor < 1 ? 1.02 : 1.05;
            else if (InversionSettings.UsesPenalty(copy.InversionMethod))
            {
                copy.RegularizationAlpha *= factor;
                copy.AlphaMode = "manual";
            }
            else continue;
            add($"Parámetro {
                (InversionSettings.UsesTrain(copy) ? copy.TrainTerminationFactor : copy.RegularizationAlpha):G4}",
                Review(signal, copy, false, ct));
        }

        // A fixed seed repeats the same sign sequence between runs.
        var random = new Random(seed);
        var residual = signal.Intensity.Zip(baseline.Prediction, (y, f) => y - f).ToArray();
        ForwardNoiseModel? storedNoise = signal.NoiseModel ?? signal.ObservationModel?.Noise;
        // Correlation counts as declared when the noise model is "correlated" or any off-diagonal
        // covariance entry is nonzero; the loop then runs zero times.
        bool hasCorrelation = storedNoise?.Model is "correlated" ||
            signal.ObservationModel?.Covariance?.Where((row, i) => row.Where((value, j) =>
                i != j && value != 0).Any()).Any() == true;
        for (int n = 0; n < (hasCorrelation ? 0 : resamples); n++)
        {
            ct.ThrowIfCancellationRequested();
            // Exact sign-only circular perturbation about the fitted response.
            // Its range of fitted means across resamples is an operational
            // sensitivity interval, not a confidence interval/validation of
            // species count and not a claim about unknown instrument noise.
            // Signs do not infer or simulate the case's native noise law.
            var y = baseline.Prediction.Select((f, i) => f + residual[i] *
                (random.Next(2) == 0 ? -1 : 1)).ToArray();
            // Splice the deterministic sign perturbation onto every stored
            // preprocessing block so correction claims still describe the
            // actual observed gates rather than only the plain baseline.
            add($"Perturbación de signos (no ley de ruido) {n + 1}",
                Review(signal with
                {
                    Intensity = y,
                    ObservationModel = signal.ObservationModel?.WithObserved(y),
                    SpectralRegion = null
                }, settings, false, ct));
        }
        // Excludes the baseline, so only perturbed trials are summarized.
        var perturbed = trials.Skip(1).ToArray();
        var converged = perturbed.Where(t => t.Converged && t.MeanD is not null).ToArray();
        // The fraction of perturbed trials that converged with the baseline's component count and
        // no unresolved components; e.g. 15 of 16 trials (2 grid, 2 parameter, 12 sign) gives
        // 0.9375.
        double? repeat = perturbed.Length == 0 ? null
            : (double)perturbed.Count(t => t.Converged && t.Components == baseline.Components &&
                t.Unresolved == 0) / perturbed.Length;
        double? min = converged.Length == 0 ? null : converged.Min(t => t.MeanD);
        double? max = converged.Length == 0 ? null : converged.Max(t => t.MeanD);
        // A null repeat compares false, so it is never stable; a mean D range of 1.0 to 1.09
        // passes, while 1.0 to 1.10 fails.
        bool stable = repeat >= .90 && min is > 0 && max / min < 1.10
            && baseline.Unresolved == 0 && baseline.EdgeFraction < .02;
        return new StabilityReview([.. trials], repeat, min, max,
            stable
                ? "Estable bajo estas perturbaciones operativas; no confirma especies."
                : "Separación sensible o no resuelta: revisar rango, ruido, regularización y adquisición.",
            $"Semilla {seed}; amplitudes firmadas. Intervalo de sensibilidad, NO intervalo de confianza " +
            "ni validación de especies. Las perturbaciones de signos son sensibilidad operativa, no réplicas " +
            "ni simulación de un ruido desconocido. " +
            (hasCorrelation ? "Ruido correlacionado declarado: no se ejecutan perturbaciones " +
            "independientes que destruyan su covarianza. " : "") + "No incluye sesgos de modelo o calibración. " +
            "Recuento coincidente ≥90 % y variación de media <10 % son criterios " +
            "operativos editables en código, no umbrales universales.");
    }

    public static ReliabilityReview Compare(WorkbenchSignal signal,
        AnalysisSettings[] methods, bool stability = true,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(signal); ArgumentNullException.ThrowIfNull(methods);
        signal.Validate(); signal = signal.Snapshot();
        // Between one and eight non-null settings sets are accepted.
        if (methods.Length is < 1 or > 8 || methods.Any(m => m is null))
            throw new ArgumentException("Seleccione 1–8 métodos.");
        // Settings are cloned so the reviews and the hash cannot alter the caller's objects.
        methods = methods.Select(AnalysisRunner.Clone).ToArray();
        var results = new List<MethodReview>();
        // Review all methods on the same immutable retained signal. The CV
        // partition and every candidate distribution start from copied B/b and
        // artifact values; correction streams are applied once, not recursively.
        foreach (var method in methods)
        {
            progress?.Report("Comparando " + method.InversionMethod);
            // Comparison always requests held-out validation for each method.
            results.Add(Review(signal, method, true, ct));
        }
        // As with Review, stability snapshots the immutable signal internally.
        var stabilities = new List<MethodStabilityReview>();
        if (stability)
            foreach (var method in methods)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report("Estabilidad: " + method.InversionMethod);
                // Stability uses its default seed, so every method is perturbed with the same sign
                // sequence; each run also repeats that method's baseline review.
                stabilities.Add(new(method.InversionMethod, SettingsFingerprint(method), Stability(signal, method, 12, ct: ct)));
            }
        // Only the first method's stability review is exposed as the shared one; all of them stay
        // in MethodStabilities.
        var sharedStability = stabilities.FirstOrDefault()?.Review;
        // Frozen public provenance strings.
        const string reliabilityVersion = Version;
        const string engineContract = "shared-signed-maxabs-v4-descent-checked";
        const string engineSource = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0";
        // The hash covers the whole snapshot signal, the cloned settings and the same version,
        // engine and source labels used by SettingsFingerprint.
        string comparisonHash = Hash(new { signal, methods,
            version = reliabilityVersion, engine = engineContract,
            source = engineSource });
        // For operators with mixed b rows, a placeholder result replaces the log-attenuation fit,
        // because fitting against displayed mean b labels is unsupported.
        var review = new ReliabilityReview(reliabilityVersion,
            comparisonHash, signal, results.ToArray(), sharedStability,
            HasMixedBRows(signal.ObservationModel)
                ? new LogFitResult { Mode = "unsupported-grouped-operator", Search = "OLS unavailable: a mean of unequal-b kernels is not the exponential kernel at displayed mean b. The explicit measured operator is retained." }
                : LogAttenuation.Fit(signal.BSi, signal.Intensity),
            "Comparación local, no selección automática de ganador. Todos reciben la misma señal firmada, correcciones una sola vez y soporte completo para momentos. No altera mapas, gaussianas, puntos, referencias ni resultados guardados. CV por b reservado mide predicción, no identidad ni unicidad de la distribución.") { MethodStabilities = [.. stabilities] };
        return review;
    }
}
