/*
 * Runs a signed-v2.2 matrix-factorization DOSY fit from screening through export. Prepare routes
 * each spectral bin using the lowest-b non-validation rows and, when a reviewed sigma is present,
 * a 4-sigma detection widened by two bins. Calculate fits the bins routed "continuous" through
 * Solve, which runs TrainMfV22Solver and has AuditNoise record noise provenance and review
 * reasons. Deposit then writes the fit back into the map. ExportAsync stages CSV, JSON and
 * embedded source files in a transaction and commits after the receipt, so the expected order is
 * Prepare, Calculate, then ExportAsync.
 */
using System.Globalization;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
namespace PelbeTor.Core;
/// <summary>Explicit native TRAIn-MF signed-v2.2 DOSY workflow.</summary>
public static class DosySignedV22
{
    /// <summary>
    /// Validates the options and returns a copy of the solver options. Sigma is kept only when it
    /// is present, reviewed, has a non-blank source and the noise model is exactly
    /// "gaussian-iid-homogeneous". Otherwise Sigma is null, which makes Prepare skip detection and
    /// AuditNoise mark the fit for review. ValidationRows is copied with ToArray.
    /// </summary>
    public static TrainMfV22Options EffectiveOptions(DosyOptions options)
    {
        options.Validate();
        if (!options.IsSignedV22Mf) throw new ArgumentException("Explicit TRAIn-MF signed-v2.2 required.");
        // Rank and iteration limits are rejected rather than clamped, so an oversized request
        // fails instead of running a different fit.
        if (options.MfV22.FixedRank > 64 ||
            options.MfV22.MaxRank > 64 ||
            options.MfV22.MaxInnerIterations > 100000 || options.MfV22.MaxOuterIterations > 100000)
            throw new ArgumentException("Desktop resource cap: rank ≤64, inner/outer iterations ≤100000. Narrow the domain; no alternative method is substituted.");
        bool modelReady = options.MfV22.Sigma.HasValue && options.MfV22SigmaIndependentReviewed &&
            !string.IsNullOrWhiteSpace(options.MfV22SigmaSource) && options.MfV22NoiseModel == "gaussian-iid-homogeneous";
        return options.MfV22 with
        {
            Sigma = modelReady ? options.MfV22.Sigma : null,
            ValidationRows = options.MfV22.ValidationRows?.ToArray()
        };
    }

    /// <summary>
    /// signedY holds gradients as rows and frequencies as columns, and dSi is the diffusion grid.
    /// The solver matrices are stored flattened in column-major order. The frequency indices and
    /// mask set here cover every column; Deposit later replaces them with indices into the map's
    /// ppm axis.
    /// </summary>
    public static DosyNativeFit Solve(Matrix<double> signedY, double[] bSi, double[] dSi, DosyOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        var r = TrainMfV22Solver.Solve(signedY, bSi, dSi, EffectiveOptions(options), ct, progress);
        var fit = new DosySignedV22Fit
        {
            GradientCount = signedY.RowCount,
            DiffusionCount = dSi.Length,
            FrequencyCount = signedY.ColumnCount,
            Rank = r.S.ColumnCount,
            X = r.X.ToColumnMajorArray(),
            S = r.S.ToColumnMajorArray(),
            A = r.A.ToColumnMajorArray(),
            Prediction = r.Prediction.ToColumnMajorArray(),
            DiffusionGridSi = dSi.ToArray(),
            BValuesSi = bSi.ToArray(),
            SelectedFrequencyIndices = Enumerable.Range(0, signedY.ColumnCount).ToArray(),
            SignalMask = Enumerable.Repeat(true, signedY.ColumnCount).ToArray(),
            Diagnostics = r.Diagnostics
        };
        // The audit can downgrade Diagnostics, so it runs before the returned DosyNativeFit reads
        // Status from fit.Diagnostics.
        AuditNoise(fit, options);
        fit.ValidateShape();
        return new DosyNativeFit(r.X, fit.Diagnostics.Status, fit.Diagnostics) { SignedV22 = fit };
    }

    /// <summary>
    /// Copies noise provenance onto the fit and allocates per-frequency result arrays as nulls;
    /// Deposit fills them later. Heterogeneous or correlated noise forces ModelCompatible to false.
    /// Any other case without an effective sigma sets ModelCompatible to null and the status to
    /// "train_mf_requires_review". Both branches clear the noise chi-square values and set Success
    /// to false.
    /// </summary>
    public static void AuditNoise(DosySignedV22Fit fit, DosyOptions options)
    {
        fit.SigmaSource = options.MfV22SigmaSource;
        fit.SigmaIndependentReviewed = options.MfV22SigmaIndependentReviewed;
        fit.NoiseModel = options.MfV22NoiseModel;
        fit.ProvidedSigma = options.MfV22.Sigma;
        fit.RequestedSeed = options.Seed;
        fit.ValidationKind = ValidationKind(fit.BValuesSi, fit.Diagnostics.ValidationRows);
        fit.MeanRhAngstrom = new double?[fit.FrequencyCount];
        fit.ApparentMassMean = new double?[fit.FrequencyCount];
        fit.CorrectedMeanDiffusionSi = new double?[fit.FrequencyCount];
        var reasons = new List<string>();
        if (options.MfV22.Sigma is null) reasons.Add("independent_sigma_missing");
        if (!options.MfV22SigmaIndependentReviewed || string.IsNullOrWhiteSpace(options.MfV22SigmaSource)) reasons.Add("independent_sigma_provenance_unreviewed");
        if (options.MfV22NoiseModel == "unknown") reasons.Add("noise_model_unknown");
        if (options.MfV22NoiseModel is "heterogeneous" or "correlated")
        {
            reasons.Add("noise_model_noncompliant");
            fit.Diagnostics = fit.Diagnostics with { ModelCompatible = false, Success = false, Status = "noise_model_noncompliant", NoiseChiSquare = null, NoiseChiSquareUpper = null };
        }
        else if (EffectiveOptions(options).Sigma is null)
        {
            fit.Diagnostics = fit.Diagnostics with { ModelCompatible = null, Success = false, Status = "train_mf_requires_review", NoiseChiSquare = null, NoiseChiSquareUpper = null };
        }
        if (!fit.Diagnostics.NumericalConverged) reasons.Add("numerical_not_converged");
        if (!fit.Diagnostics.RankSelectionApplicable) reasons.Add("fixed_rank_not_selected");
        if (!fit.Diagnostics.RankSelectionResolved) reasons.Add("predictive_rank_unresolved");
        if (fit.Diagnostics.BoundaryHit.Any(x => x) || fit.Diagnostics.ComponentBoundaryHit.Any(x => x)) reasons.Add("diffusion_grid_boundary");
        if (fit.Diagnostics.ModelCompatible == false) reasons.Add("model_not_compatible");
        fit.ReviewReasons = reasons.Distinct().ToArray();
    }

    /// <summary>
    /// Classifies held-out rows by b-value. With b = [1,2,3,2] and reserved [3], the training
    /// values are {1,2,3} and b[3]=2 is among them, giving "replicate-b". With reserved [2], the
    /// training values are {1,2} and 3 is absent, giving "new-b". An empty reserved array means no
    /// validation rows.
    /// </summary>
    public static string ValidationKind(double[] b, int[] reserved)
    {
        if (reserved.Length == 0) return "none-fixed-rank";
        var train = Enumerable.Range(0, b.Length).Except(reserved).Select(i => b[i]).ToHashSet();
        int replicate = reserved.Count(i => train.Contains(b[i]));
        return replicate == 0 ? "new-b" : replicate == reserved.Length ? "replicate-b" : "mixed-new-and-replicate-b";
    }

    /// <summary>Numerically screen spectral columns.</summary>
    public static DosyAttenuationReport Prepare(DosyMapResult map, CancellationToken ct = default)
    {
        var o = map.Options; var eff = EffectiveOptions(o);
        // Requires one spectrum per b-value, each spectrum as long as the ppm axis, and only
        // finite intensities.
        if (map.Spectra.Length != map.BValuesSi.Length || map.Spectra.Any(row => row.Length != map.Ppm.Length) || map.Spectra.SelectMany(row => row).Any(v => !double.IsFinite(v))) throw new InvalidDataException("Invalid signed-v2.2 input arrays.");
        var validation = TrainMfV22Solver.CreateValidationRows(map.BValuesSi, eff.FixedRank, eff.ValidationRows);
        // At most six non-validation rows with the lowest b-values drive detection, so held-out
        // rows never shape the mask.
        var training = Enumerable.Range(0, validation.Length).Where(i => !validation[i]).OrderBy(i => map.BValuesSi[i]).Take(6).ToArray();
        int n = map.Ppm.Length;
        if (o.MfV22SignalMask is { } declared && declared.Length != n) throw new ArgumentException("Predeclared signal mask must match extracted spectral bins.");
        var signal = o.MfV22SignalMask?.ToArray() ?? Enumerable.Repeat(true, n).ToArray();
        var evidence = o.MfV22SignalMask is null ? "predeclared-ppm-domain" : "predeclared-signal-mask";
        if (o.MfV22SignalMask is null && eff.Sigma is { } sigma)
        {
            // A bin is detected when the mean of k training rows exceeds 4σ/√k. For example, σ =
            // 0.01 with k = 4 gives a threshold of 0.02.
            evidence = "training-only-low-b-mean-4sigma-dilate2"; var detected = Enumerable.Range(0, n).Select(j => training.Average(i => map.Spectra[i][j]) > 4 * sigma / Math.Sqrt(training.Length)).ToArray();
            // Widens detection by two bins on each side, clipped at the edges. With n = 10, bin 0
            // checks bins 0–2 and bin 9 checks bins 7–9.
            for (int l = 0; l < n; l++) signal[l] = Enumerable.Range(Math.Max(0, l - 2), Math.Min(n - 1, l + 2) - Math.Max(0, l - 2) + 1).Any(k => detected[k]);
        }
        var policy = o.Attenuation ?? new DosyAttenuationOptions();
        // NoiseSigma is reported as 0 when no reviewed sigma is available.
        var report = new DosyAttenuationReport { Policy = AnalysisRunner.Clone(policy), NoiseSigma = eff.Sigma ?? 0,
            NoiseEvidence = eff.Sigma is null ? "No independent reviewed sigma: static predeclared ppm/mask exploration; no model-compatibility approval or inferred noise measurement." : "Independent reviewed sigma in final Y units. Selection from training rows only; held-out acquisitions never enter the signal mask." };
        var columns = new DosyAttenuationColumn[n];
        // Route precedence is user mask first, then reference region, then signal mask, otherwise
        // "omitted". Only "continuous" bins are fitted later.
        for (int j = 0; j < n; j++) { ct.ThrowIfCancellationRequested(); var masked = DosyAttenuationScreen.UserMasked(map, j);
            // A bin counts as a reference bin when any reference diagnostic's ChemicalShiftPpm,
            // parsed with invariant culture, lies within 0.08 ppm of it.
            var refRegion = o.SeparateReferenceRegions && map.ReferenceDiagnostics.Any(row => row.TryGetValue("ChemicalShiftPpm", out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && Math.Abs(map.Ppm[j]-p) <= .08);
            columns[j] = new DosyAttenuationColumn { Index=j, Ppm=map.Ppm[j], Route = masked ? "masked" : refRegion ? "reference" : signal[j] ? "continuous" : "omitted",
                Reason= masked ? "user_mask" : refRegion ? "reference_separate" : signal[j] ? evidence : "outside_training_signal_mask", UsefulPoints=training.Length }; }
        report.Columns=columns; return report;
    }

    /// <summary>
    /// Spreads fit.X, a column-major diffusion-by-selected-frequency array, into map.Weights by
    /// original bin. With 50 diffusion nodes and selected [3,7], X elements 0–49 go to weights
    /// 150–199 and elements 50–99 go to weights 350–399. Unselected bins stay zero.
    /// </summary>
    public static void Deposit(DosyMapResult map, DosySignedV22Fit fit, DosyAttenuationReport quality, int[] selected)
    {
        fit.SelectedFrequencyIndices = selected.ToArray();
        fit.SignalMask = Enumerable.Range(0, map.Ppm.Length).Select(j => selected.Contains(j)).ToArray();
        // Calculate calls this only when at least one column is "continuous", so First finds one.
        fit.MaskPolicy = quality.Columns.First(c => c.Route == "continuous").Reason;
        map.Weights = new double[map.MeasuredD.Length * map.Ppm.Length];
        for (int j = 0; j < selected.Length; j++) Array.Copy(fit.X, j * map.MeasuredD.Length, map.Weights, selected[j] * map.MeasuredD.Length, map.MeasuredD.Length);
        map.Excluded = quality.Columns.Select(c => !c.Included).ToArray(); map.Attenuation = quality; map.SignedV22Fit = fit;
        for (int j = 0; j < fit.FrequencyCount; j++)
        {
            // The corrected mean applies both the reference and temperature factors, the same
            // product the export uses.
            fit.CorrectedMeanDiffusionSi[j] = fit.Diagnostics.MeanDiffusionSi[j] * map.ReferenceFactor * map.TemperatureFactor;
            // Signal mass is the sum of this frequency's X values over diffusion nodes. A
            // non-positive mass leaves the mean radius null.
            double mass = Enumerable.Range(0, fit.DiffusionCount).Sum(i => fit.X[j * fit.DiffusionCount + i]);
            if (mass <= 0) continue;
            var radii = map.MeasuredD.Select(d => DosyReferenceReview.Radius(map, d * map.ReferenceFactor * map.TemperatureFactor, true)).ToArray();
            // The mean radius is the mass-weighted average of per-node radii. It is set only when
            // every node's radius is positive.
            if (radii.All(r => r is > 0)) fit.MeanRhAngstrom[j] = Enumerable.Range(0, fit.DiffusionCount).Sum(i => (fit.X[j * fit.DiffusionCount + i] / mass) * radii[i]!.Value);
        }
        map.RelativeResidual = fit.Diagnostics.RelativeResidual; map.SelectedRank=fit.Diagnostics.SelectedRank; map.SolverStatus=fit.Diagnostics.Status; map.ElapsedSeconds=fit.Diagnostics.ElapsedSeconds;
        // Serializes, validates the map, adds the observations hash if missing, then serializes
        // again so SolverDetails includes the hash.
        map.SolverDetails=JsonSerializer.Serialize(fit, JsonDefaults.Options); map.Validate();
        fit.ObservationsSha256 ??= DosySignedV22Fit.ComputeObservationsSha256(map);
        map.SolverDetails=JsonSerializer.Serialize(fit, JsonDefaults.Options);
    }

    public static void Calculate(DosyMapResult map, DosyAttenuationReport quality, IProgress<string>? progress, CancellationToken ct)
    {
        var selected = quality.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("No frequencies in the training-only/predeclared signal mask. Review the mask and independent sigma; no empty result is fabricated.");
        var y = DenseMatrix.Create(map.Spectra.Length, selected.Length, (i, j) => map.Spectra[i][selected[j]]);
        // Measured diffusion values are multiplied by 1e-9 to give the SI grid the solver and
        // exports label m²/s.
        var fit = Solve(y, map.BValuesSi, map.MeasuredD.Select(d => d * 1e-9).ToArray(), map.Options, progress, ct).SignedV22!;
        // The cancellation check comes before Deposit, so a cancelled run leaves the map
        // unchanged.
        ct.ThrowIfCancellationRequested(); Deposit(map, fit, quality, selected);
    }

    /// <summary>
    /// Returns without writing anything when the map has no signed-v2.2 fit. All files go to the
    /// transaction's stage folder and are committed only after the completion receipt is written.
    /// </summary>
    public static async Task ExportAsync(DosyMapResult map, string folder, CancellationToken ct = default, IProgress<string>? exportProgress = null)
    {
        ct.ThrowIfCancellationRequested(); map.Validate(); var fit = map.SignedV22Fit; if (fit is null) return;
        using var tx = new ScientificExportTransaction(folder); folder = tx.StageFolder;
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"signed_v22_fit.json"),fit,ct);
        await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder,"signed_v22_diagnostics.json"),new {fit.Protocol,fit.Implementation,fit.UpstreamCommit,fit.Diagnostics,fit.ReviewReasons,fit.SigmaSource,fit.SigmaIndependentReviewed,fit.NoiseModel,map.ReferenceFactor,map.TemperatureFactor,CorrectedFactor=map.ReferenceFactor*map.TemperatureFactor,fit.ResponseBasis,fit.AmplitudeConvention,fit.CoordinateConvention},ct);
        using (var x=new StreamWriter(Path.Combine(folder,"signed_v22_X.csv"))) { await x.WriteLineAsync("frequency_index,ppm,D_measured_m2_s,D_corrected_m2_s,signal_mass_per_node");
        // One row per selected frequency and diffusion node. X is read at j*DiffusionCount+i,
        // matching its column-major layout.
        for(int j=0;j<fit.FrequencyCount;j++)for(int i=0;i<fit.DiffusionCount;i++){ct.ThrowIfCancellationRequested();await x.WriteLineAsync($"{fit.SelectedFrequencyIndices[j]},{F(map.Ppm[fit.SelectedFrequencyIndices[j]])},{F(fit.DiffusionGridSi[i])},{F(fit.DiffusionGridSi[i]*map.ReferenceFactor*map.TemperatureFactor)},{F(fit.X[j*fit.DiffusionCount+i])}");} }
        exportProgress?.Report("signed-v22-X-written");
        ct.ThrowIfCancellationRequested();
        using (var s=new StreamWriter(Path.Combine(folder,"signed_v22_S.csv"))) { await s.WriteLineAsync("active_factor,D_measured_m2_s,unit_signal_mass_profile");
        // S is laid out as diffusion by rank in column-major order, so factor r starts at
        // r*DiffusionCount.
        for(int r=0;r<fit.Rank;r++)for(int i=0;i<fit.DiffusionCount;i++){ct.ThrowIfCancellationRequested();await s.WriteLineAsync($"{r},{F(fit.DiffusionGridSi[i])},{F(fit.S[r*fit.DiffusionCount+i])}");} }
        using (var a=new StreamWriter(Path.Combine(folder,"signed_v22_A.csv"))) { await a.WriteLineAsync("active_factor,frequency_index,ppm,signal_amplitude");
        // A is laid out as rank by frequency in column-major order, so its index is j*Rank+r.
        for(int j=0;j<fit.FrequencyCount;j++)for(int r=0;r<fit.Rank;r++){ct.ThrowIfCancellationRequested();await a.WriteLineAsync($"{r},{fit.SelectedFrequencyIndices[j]},{F(map.Ppm[fit.SelectedFrequencyIndices[j]])},{F(fit.A[j*fit.Rank+r])}");} }
        var assembly=typeof(TrainMfV22Solver).Assembly; string src=Path.Combine(folder,"signed_v22_source"); Directory.CreateDirectory(src);
        // Copies embedded .cs resources whose names match these fragments, using the resource name
        // as the file name.
        foreach(var name in assembly.GetManifestResourceNames().Where(n=>n.EndsWith(".cs")&&(n.Contains("TrainMfV22")||n.Contains("DosySignedV22")||n.Contains("MatlabCompatibleNnls"))))
        {
            ct.ThrowIfCancellationRequested();
            using var input=assembly.GetManifestResourceStream(name)!; await using var output=File.Create(Path.Combine(src,name)); await input.CopyToAsync(output,ct);
        }
        foreach(var name in assembly.GetManifestResourceNames().Where(n=>n.StartsWith("TrainMfV22.Upstream/",StringComparison.Ordinal)))
        {
            ct.ThrowIfCancellationRequested();
            // Strips the upstream prefix so the rest of the resource name becomes a relative path
            // under "upstream".
            var target=Path.Combine(src,"upstream",name["TrainMfV22.Upstream/".Length..]); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input=assembly.GetManifestResourceStream(name)!; await using var output=File.Create(target); await input.CopyToAsync(output,ct);
        }
        // The manifest covers every file under the source folder, since its filter accepts all
        // files.
        var manifest=Path.Combine(folder,"signed_v22_source_manifest.json"); await TraceabilityService.WriteJsonAndHashAsync(manifest,await new TraceabilityService().CreateDirectoryManifestAsync(src,_=>true,ct),ct);
        await tx.WriteReceiptAsync("signed_v22_completed.json","pelbetor.trainmf-signed-v22.export.v1",ct);
        tx.Commit("signed_v22_completed.json",ct,exportProgress);
    }

    /// <summary>
    /// Round-trip "R" formatting with invariant culture keeps values exact and always uses '.', so
    /// numbers do not collide with the CSV commas.
    /// </summary>
    internal static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
}
