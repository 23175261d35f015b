/*
 * Reviews a saved Average2D against the Gaussian field and projection models stored with it, and
 * returns a GaussianModelReviewResult. It first checks the saved dimensions. It then rebuilds, for
 * each axis bin, the continuous response f and the discrete deposit from the per-ppm weight maps,
 * scaling each by ppm width over the bin's log width. If a field is saved, its fit metrics and
 * audits go into one GaussianFieldReview record, and each later refinement audit overwrites the
 * certificate fields set before it. If a projection is saved, the observed curve is checked
 * against f, modes are found in three normalized signals, and each continuous band and each
 * unmatched full-resolution mode is classified. Residual diagnostics run only when extra field
 * metadata exists, and that choice also sets the schema version.
 */
namespace PelbeTor.Core;

public static class GaussianModelReview
{
    private const double Fwhm = 2.354820045; // 2*sqrt(2*ln 2)
    /// <summary>
    /// Half of Fwhm, that is sqrt(2 ln 2); matchingTolerance multiplies a Gaussian sigma by it to
    /// get that Gaussian's half width at half maximum.
    /// </summary>
    private const double HalfFwhm = 1.177410022;

    /// <summary>
    /// Throws InvalidDataException for any dimension, value or required-descriptor inconsistency,
    /// and OperationCanceledException when ct fires at any of the periodic checks. Only the
    /// diagnostics step catches its own InvalidDataException. It reads the average and writes
    /// nothing back to it.
    /// </summary>
    public static GaussianModelReviewResult Analyze(Average2D average, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(average);
        ct.ThrowIfCancellationRequested();
        int n = average.Axis.Length;
        int nPpm = average.Ppm.Length;
        // Weights and DiscreteWeights are flat ppm-major maps indexed p * n + i, so both must hold
        // exactly n * nPpm entries; the long cast keeps that product from overflowing int before
        // the comparison.
        bool metadataAvailable =
            n >= 6
            && nPpm >= 1
            && average.WidthPpm.Length == nPpm
            && average.Weights.Length == (long)n * nPpm
            && average.DiscreteWeights.Length == average.Weights.Length;
        if (!metadataAvailable)
            throw new InvalidDataException("Saved average dimensions cannot support model review.");

        // widths[i] serves as bin i's integration width everywhere below. A bin whose width is not
        // positive adds nothing to f or to the deposit and is left out of order.
        double[] widths = DosyGaussianField.LogWidths(average.Axis);
        // order lists the usable bin indices sorted by ascending axis value; for example, Axis [3,
        // 1, 2] gives order [1, 2, 0]. The x grid, signal and gridSpacing below all use these
        // positions and map them back through order.
        int[] order = Enumerable.Range(0, n)
            .Where(i => widths[i] > 0d && double.IsFinite(average.Axis[i]) && average.Axis[i] > 0d)
            .OrderBy(i => average.Axis[i])
            .ToArray();
        // The review needs at least six usable bins, not merely six bins in total.
        if (order.Length < 6)
            throw new InvalidDataException("Not enough finite saved axis bins for model review.");

        // Recompute the response and measured response-weighted deposit independently from
        // the complete ppm-width maps, rather than trusting a displayed average curve.
        double[] f = new double[n];
        // Both arrays hold one density per axis bin, summed over every ppm row.
        double[] measuredDeposit = new double[n];
        for (int p = 0; p < nPpm; p++)
        {
            ct.ThrowIfCancellationRequested();
            double ppmWidth = average.WidthPpm[p];
            if (!double.IsFinite(ppmWidth) || ppmWidth <= 0d)
                throw new InvalidDataException("Invalid saved ppm width.");
            for (int i = 0; i < n; i++)
            {
                // Checks cancellation only at bins 0, 1024, 2048 and so on, which keeps the cost
                // of the inner loop low.
                if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                double total = average.Weights[p * n + i];
                double discrete = average.DiscreteWeights[p * n + i];
                // The discrete share may exceed the total only by a relative 1e-10 slack. The
                // 1e-280 floor keeps that slack positive when total is zero, so zero/zero cells
                // pass and only a real excess throws.
                if (!double.IsFinite(total)
                    || !double.IsFinite(discrete)
                    || total < 0d
                    || discrete < 0d
                    || discrete > total + 1e-10 * Math.Max(1e-280, total))
                {
                    throw new InvalidDataException("Invalid saved response/deposit.");
                }
                // Example: total 5, discrete 2, ppmWidth 0.01, widths[i] 0.1 adds 3 * 0.01 / 0.1 =
                // 0.3 to f[i] and 0.2 to measuredDeposit[i].
                if (widths[i] > 0d)
                {
                    // In discrete mode the saved response is the deposit. In projection
                    // mode this independently separates the measured continuous lobe areas
                    // from fitted delta/point masses instead of inferring them afterward.
                    f[i] += Math.Max(0d, total - discrete) * ppmWidth / widths[i];
                    measuredDeposit[i] += discrete * ppmWidth / widths[i];
                }
            }
        }

        // fieldReview stays null when no field is saved. Otherwise it is built once and then
        // replaced by a `with` copy for each audit that is present.
        GaussianFieldReview? fieldReview = null;
        DosyGaussianField? field = average.Field;
        if (field is not null)
        {
            var fieldAudit = field.DictionaryAudit;
            var coefficientAudit = fieldAudit?.Execution;
            // When any refinement or support audit exists, the base dictionary and coefficient
            // counts below are reported as null, so they are never shown next to refinement
            // evidence that supersedes them.
            bool retainedRefinement =
                field.RefinementAudit is not null
                || field.PeakRefinementAudit is not null
                || field.ResidualRefinementAudit is not null
                || field.ObservedSupportAudit is not null;
            double? targetRelativeError = field.Options.TargetRelativeError;
            // The peak tolerance is max(2 * MinimumPeakFraction, 0.2 * TargetRelativeError); for
            // example, 0.01 and 0.02 give max(0.02, 0.004) = 0.02. The observed-support block
            // below uses the same formula for its peak criterion.
            double? dictionaryPeakTolerance = fieldAudit is null
                ? null
                : Math.Max(
                    field.Options.MinimumPeakFraction * 2d,
                    field.Options.TargetRelativeError * 0.2);
            // Arguments are positional. Atom counts appear only for a dictionary field without
            // refinement. The convergence, gradient and full-resolution criterion values are
            // always copied here and may be cleared or replaced by the blocks that follow.
            fieldReview = new GaussianFieldReview(
                field.Algorithm,
                field.Status,
                field.RelativeError,
                targetRelativeError,
                fieldAudit?.FullResolutionPeakResidual,
                dictionaryPeakTolerance,
                !field.IsDictionary || retainedRefinement ? null : field.DictionaryAtoms,
                !field.IsDictionary || retainedRefinement ? null : field.Options.MaximumDictionaryAtoms,
                field.Components.Count(c => c.Amplitude > 0d),
                field.Options.MaximumComponents,
                retainedRefinement ? null : coefficientAudit?.ExaminedCandidates,
                retainedRefinement ? null : coefficientAudit?.UnexaminedCandidates,
                retainedRefinement ? null : coefficientAudit?.SelectedAtoms,
                retainedRefinement ? null : coefficientAudit?.CandidateCountLimitReached,
                retainedRefinement ? null : coefficientAudit?.ActiveSelectionLimitReached,
                retainedRefinement ? null : fieldAudit?.SparseEntries,
                retainedRefinement || fieldAudit?.StorageConvention is null
                    ? null : fieldAudit.ExpandedCellEquivalentEntries,
                retainedRefinement ? null : coefficientAudit?.SparseEntryLimitReached,
                retainedRefinement ? null : coefficientAudit?.LastCoefficientSweeps,
                coefficientAudit?.LastCoefficientsConverged,
                retainedRefinement ? null : coefficientAudit?.CoefficientSweepLimitReached,
                coefficientAudit?.ProjectedGradientRelative,
                coefficientAudit?.FullResolutionGlobalCriterionPassed,
                coefficientAudit?.FullResolutionPeakCriterionPassed);

            // Seed-field refinement only adds a nested record; the certificate fields inherited
            // from the base audit are left as they are.
            if (field.RefinementAudit is { } refinementAudit)
            {
                fieldReview = fieldReview with
                {
                    Refinement = new GaussianFieldRefinementReview(
                        refinementAudit.SeedField.Algorithm,
                        refinementAudit.SeedField.Status,
                        refinementAudit.SeedField.DictionaryAtoms,
                        refinementAudit.SeedField.DictionaryAudit?.Execution?.CandidateCountLimitReached,
                        refinementAudit.SeedField.DictionaryAudit?.Execution?.ActiveSelectionLimitReached,
                        refinementAudit.Iterations,
                        refinementAudit.Evaluations,
                        refinementAudit.AcceptedSteps,
                        refinementAudit.StoppingReason,
                        refinementAudit.FinalAtoms,
                        refinementAudit.InitialRelativeError,
                        refinementAudit.FinalRelativeError,
                        refinementAudit.InitialObjective,
                        refinementAudit.FinalObjective,
                        refinementAudit.ProjectedGradientInfinityNorm,
                        refinementAudit.CoefficientProjectedGradientInfinityNorm,
                        refinementAudit.ObjectiveNonincreasing,
                        refinementAudit.WeightedSseNonincreasing,
                        refinementAudit.SupportPolicy)
                };
            }

            if (field.PeakRefinementAudit is { } peakAudit)
            {
                // This joint evidence replaces the inherited full-resolution certificate
                // with the stronger result from the exact projected constraint loop.
                fieldReview = fieldReview with
                {
                    LastCoefficientsConverged = null,
                    ProjectedGradientRelative = null,
                    FullGlobalCriterionPassed = peakAudit.GlobalCriterionPassed,
                    FullPeakCriterionPassed = peakAudit.PeakCriterionPassed,
                    PeakRefinement = new GaussianFieldPeakRefinementReview(
                        peakAudit.ParentField.Algorithm,
                        peakAudit.ParentField.Status,
                        peakAudit.Slots,
                        peakAudit.PositiveAtoms,
                        peakAudit.ConstraintRounds,
                        peakAudit.QpIterations,
                        peakAudit.StoppingReason,
                        peakAudit.CandidateAdopted,
                        peakAudit.QpConverged,
                        peakAudit.FullCellPeakFeasible,
                        peakAudit.GlobalCriterionPassed,
                        peakAudit.PeakCriterionPassed,
                        peakAudit.PrimalViolation,
                        peakAudit.DualViolation,
                        peakAudit.StationarityInfinityNorm,
                        peakAudit.ComplementarityInfinityNorm,
                        peakAudit.KktResidual,
                        peakAudit.Before.RelativeError,
                        peakAudit.Final.RelativeError,
                        peakAudit.Before.PositivePeakResidual,
                        peakAudit.Final.PositivePeakResidual)
                };
            }

            // The residual and observed-support blocks build the same certificate from their
            // current QP. ConstraintRounds counts the entries in its progress log.
            if (field.ResidualRefinementAudit is { } residualAudit)
            {
                var qp = residualAudit.CurrentQp;
                var certificate = new GaussianQpCertificateReview(
                    qp.QpConverged,
                    qp.FullCellPeakFeasible,
                    qp.GlobalCriterionPassed,
                    qp.PeakCriterionPassed,
                    qp.PrimalViolation,
                    qp.DualViolation,
                    qp.StationarityInfinityNorm,
                    qp.ComplementarityInfinityNorm,
                    qp.KktResidual)
                {
                    ConstraintRounds = qp.Progress.Length,
                    QpIterations = qp.QpIterations,
                    CertificateRound = qp.CertificateRound,
                    CertifiedBoxFallback = qp.CertifiedBoxFallback,
                    StoppingReason = qp.StoppingReason
                };
                // Residual refinement clears all four top-level certificate fields, so its pass or
                // fail evidence exists only inside the nested certificate.
                fieldReview = fieldReview with
                {
                    LastCoefficientsConverged = null,
                    ProjectedGradientRelative = null,
                    FullGlobalCriterionPassed = null,
                    FullPeakCriterionPassed = null,
                    ResidualRefinement = new GaussianFieldResidualRefinementReview(
                        residualAudit.ParentField.Algorithm,
                        residualAudit.ParentField.Status,
                        field.Components.Length,
                        field.Components.Count(c => c.Amplitude > 0d),
                        residualAudit.RecycledSlots.ToArray(),
                        residualAudit.ShapeTrials,
                        residualAudit.StoppingReason,
                        residualAudit.CandidateAdopted,
                        residualAudit.Before.RelativeError,
                        residualAudit.Final.RelativeError,
                        residualAudit.Before.PositivePeakResidual,
                        residualAudit.Final.PositivePeakResidual,
                        certificate)
                };
            }

            // This block runs last, so when several audits are present its criterion values win
            // over those of the peak-refinement and residual blocks.
            if (field.ObservedSupportAudit is { } observedAudit)
            {
                var qp = observedAudit.CurrentQp;
                var certificate = new GaussianQpCertificateReview(
                    qp.QpConverged,
                    qp.FullCellPeakFeasible,
                    qp.GlobalCriterionPassed,
                    qp.PeakCriterionPassed,
                    qp.PrimalViolation,
                    qp.DualViolation,
                    qp.StationarityInfinityNorm,
                    qp.ComplementarityInfinityNorm,
                    qp.KktResidual)
                {
                    ConstraintRounds = qp.Progress.Length,
                    QpIterations = qp.QpIterations,
                    CertificateRound = qp.CertificateRound,
                    CertifiedBoxFallback = qp.CertifiedBoxFallback,
                    StoppingReason = qp.StoppingReason
                };
                // Both criteria are recomputed from the final errors. The peak threshold matches
                // dictionaryPeakTolerance above.
                fieldReview = fieldReview with
                {
                    LastCoefficientsConverged = null,
                    ProjectedGradientRelative = null,
                    FullGlobalCriterionPassed = observedAudit.Final.RelativeError
                        <= field.Options.TargetRelativeError,
                    FullPeakCriterionPassed = observedAudit.Final.PositivePeakResidual
                        <= Math.Max(2d * field.Options.MinimumPeakFraction,
                            0.2 * field.Options.TargetRelativeError),
                    ObservedSupport = new GaussianFieldObservedSupportReview(
                        observedAudit.ParentField.Algorithm,
                        observedAudit.ParentField.Status,
                        observedAudit.RetainedParentSlots,
                        observedAudit.AddedSlots,
                        observedAudit.CandidateAdopted,
                        observedAudit.StoppingReason,
                        observedAudit.Before.RelativeError,
                        observedAudit.Final.RelativeError,
                        observedAudit.Before.PositivePeakResidual,
                        observedAudit.Final.PositivePeakResidual,
                        certificate)
                };
            }
        }

        // Bands and grid modes stay empty, and projectionReview stays null, when no projection is
        // saved.
        GaussianProjectionReview? projectionReview = null;
        var bands = new List<GaussianBandReview>();
        var gridModes = new List<GaussianGridModeReview>();
        DosyProjectionModel? projection = average.Projection;
        if (projection is not null)
        {
            // Every band profile and the observed curve must cover all n bins, and observed values
            // must be finite and non-negative; otherwise the sums below would index past the
            // arrays or mix scales.
            if (projection.Observed.Length != n
                || projection.Profiles.Length != projection.Bands.Length
                || projection.Profiles.Any(a => a.Length != n)
                || projection.Observed.Any(v => !double.IsFinite(v) || v < 0d))
            {
                throw new InvalidDataException("Saved projection dimensions/response do not match the average.");
            }

            double[] gaussianResidual = new double[n];
            double[] continuousMass = new double[n];
            double calibrationSourceSse = 0d;
            double calibrationMappedSse = 0d;
            double calibrationSourceSse2 = 0d;
            double calibrationSourceResidualSum = 0d;
            double calibrationObservedIntegral = 0d;
            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                double discreteFit = 0d;
                // Bands of kind "discrete" are summed as the fitted point masses, and continuous
                // bands as model mass. Bands of any other kind add to neither sum.
                for (int b = 0; b < projection.Bands.Length; b++)
                {
                    // Checks cancellation every 32 bands within a bin.
                    if ((b & 31) == 0) ct.ThrowIfCancellationRequested();
                    if (projection.Bands[b].Kind == "discrete")
                        discreteFit += projection.Profiles[b][i];
                    else if (projection.Bands[b].IsContinuous)
                        continuousMass[i] += projection.Profiles[b][i];
                }
                // The Gaussian residual is the observed response with the discrete fit removed,
                // clipped at zero so that overfitted point masses cannot make it negative.
                gaussianResidual[i] = Math.Max(0d, projection.Observed[i] - discreteFit);
                // All five sums integrate over bins, weighted by bin width, and they include every
                // bin, not only those in order.
                calibrationSourceSse += Math.Pow(gaussianResidual[i] - f[i], 2) * widths[i];
                calibrationMappedSse += Math.Pow(continuousMass[i] - f[i], 2) * widths[i];
                calibrationSourceSse2 += f[i] * f[i] * widths[i];
                calibrationSourceResidualSum += (f[i] + measuredDeposit[i]) * widths[i];
                calibrationObservedIntegral += projection.Observed[i] * widths[i];
            }
            // Each relative error is sqrt(weighted SSE / weighted sum of f squared); for example,
            // SSE 0.04 over 1.0 gives 0.2. Both are null when f integrates to zero.
            double? calibrationSourceRelativeError = calibrationSourceSse2 > 0d
                ? Math.Sqrt(calibrationSourceSse / calibrationSourceSse2) : null;
            double? calibrationMappedRelativeError = calibrationSourceSse2 > 0d
                ? Math.Sqrt(calibrationMappedSse / calibrationSourceSse2) : null;
            // For model representations the saved observed curve must conserve the
            // measured calibrated response plus recovered discrete deposit. A low ratio
            // means that a model/support metadata mismatch must be reviewed, rather than
            // silently deriving a missing band from its residual.
            double? observedCalibrationRatio = projection.SourceRepresentation == "model"
                && calibrationSourceResidualSum > 0d
                    ? calibrationObservedIntegral / calibrationSourceResidualSum - 1d
                    : null;
            // morphologyControlChanged is true when any saved control differs from the first
            // control in active or original mode counts. It is null when there is no audit or no
            // control.
            DosyProjectionSupportAudit? saved = projection.SupportAudit;
            bool? morphologyControlChanged = saved?.Controls is { Length: > 0 } controls
                ? controls.Any(c => c.ActiveModes != saved.Controls[0].ActiveModes
                    || c.OriginalModes != saved.Controls[0].OriginalModes)
                : null;
            // Mixture lobe and basis counts are reported as 0 for projections that are not mixture
            // lobes.
            projectionReview = new GaussianProjectionReview(
                projection.Algorithm,
                projection.Status,
                projection.SourceRepresentation,
                projection.Bands.Count(b => b.Kind == "gaussian"),
                projection.Bands.Count(b => b.Kind == "discrete"),
                projection.RelativeError,
                projection.Options.TargetError,
                projection.UnassignedAreaFraction,
                calibrationSourceRelativeError,
                calibrationMappedRelativeError,
                observedCalibrationRatio,
                saved?.MorphologyReviewRequired,
                saved?.MeasuredEncodingReviewRequired,
                saved?.MeasuredKernelDiagnostic,
                morphologyControlChanged)
            {
                MixtureLobes = projection.IsMixtureLobes ? projection.ContinuousLobeCount : 0,
                GaussianBasisCount = projection.IsMixtureLobes ? projection.GaussianBasisCount : 0,
                CensoredContinuousTerms = projection.CensoredContinuousCount
            };

            // x is the log10 of each usable axis value in ascending order. All of these values are
            // positive, so every logarithm is defined.
            double[] x = order.Select(i => Math.Log10(average.Axis[i])).ToArray();
            // Normalizes by the maximum over all n bins, including excluded ones, and then returns
            // only the ordered bins. An all-zero or negative-peaked input yields all zeros.
            double[] signal(double[] values)
            {
                double top = values.Max();
                return order.Select(i => top > 0d ? values[i] / top : 0d).ToArray();
            }

            ct.ThrowIfCancellationRequested();
            // originalModes and fullResolutionModes both come from f and differ only in the last
            // argument; activeModes comes from the Gaussian residual. All three share x and the
            // projection options.
            var originalModes = DosyProjectionSupport.Find(x, signal(f), projection.Options, 1);
            ct.ThrowIfCancellationRequested();
            var activeModes = DosyProjectionSupport.Find(x, signal(gaussianResidual), projection.Options, 1);
            ct.ThrowIfCancellationRequested();
            var fullResolutionModes = DosyProjectionSupport.Find(x, signal(f), projection.Options, 0);

            // The feature scale is 0.75 times the median gap between neighbouring x values,
            // floored at 0.001. Six points give five gaps and index 2, the middle one; uniform
            // gaps of 0.1 give 0.075.
            double modelFeatureSigma = Math.Max(0.001,
                x.Zip(x.Skip(1), (a, b) => b - a).Order().ElementAt((x.Length - 1) / 2) * 0.75);
            // The delta-driven lower-bound check below is applied only for these two algorithm
            // names and only when no fixed component count was requested.
            bool likelihoodBounded = projection.Algorithm
                is "mode-audited-projection-v5" or "mode-local-support-projection-v4"
                && projection.Options.Components == 0;

            // Relative tolerance used for center and sigma comparisons, scaled by max(1, |value|).
            const double roundoff = 1e-8;
            foreach (DosyProjectionBand b in projection.Bands.Where(b => b.IsContinuous))
            {
                // A censored band is reported with sigma 0 and no neighbouring modes. Only its
                // saved evidence and its measured inward shape are carried.
                if (b.IsCensoredContinuous)
                {
                    DosyProjectionCensoredShape censored = b.CensoredShape ??
                        throw new InvalidDataException("Censored support review requires its measured inward shape.");
                    // Single-end censoring has no symmetric model mode, and the
                    // saved original-column audit deliberately does not treat the
                    // observed boundary endpoint as a displaced resolved channel.
                    DosyProjectionBandEvidence? censoredSaved = saved?.Bands
                        .FirstOrDefault(s => s.BandId == b.Id);
                    bands.Add(new GaussianBandReview(
                        b.Id, b.LogCenter, 0d,
                        censoredSaved?.MorphologyStatus,
                        censoredSaved?.OriginalModeMatched,
                        censoredSaved?.ActiveModeMatched,
                        null, null, "observed_endpoint_censored_support", null, null, null)
                        {
                            Kind = b.Kind,
                            CensoredShape = censored
                        });
                    continue;
                }
                // A mixture band is matched using its equivalent FWHM sigma rather than a single
                // Gaussian sigma, and its status depends only on whether saved evidence exists and
                // matched.
                if (b.IsMixture)
                {
                    DosyProjectionLobeShape shape = b.MixtureShape ?? throw new InvalidDataException(
                        "Mixture review requires a retained lobe-shape descriptor.");
                    DosyProjectionGaussianBasis[] basis = b.BasisComponents ??
                        throw new InvalidDataException("Mixture review requires retained Gaussian bases.");
                    double equivalentSigma = shape.EquivalentFwhmSigmaLog;
                    GaussianModeNeighbor? originalNeighbor = Neighbor(b.LogCenter, equivalentSigma,
                        originalModes);
                    GaussianModeNeighbor? activeNeighbor = Neighbor(b.LogCenter, equivalentSigma,
                        activeModes);
                    DosyProjectionBandEvidence? mixtureSaved = saved?.Bands
                        .FirstOrDefault(s => s.BandId == b.Id);
                    string mixtureStatus = mixtureSaved is null
                        ? "mixture_audit_unavailable"
                        : mixtureSaved.OriginalModeMatched ? "saved_original_match"
                        : "mixture_original_correspondence_requires_review";
                    // A basis counts as the added wide basis when its sigma equals the shape's
                    // maximum within a relative 1e-8.
                    bool wideBasisAdded = basis.Any(g =>
                        Math.Abs(g.SigmaLog - shape.MaximumSigmaLog)
                            <= 1e-8 * Math.Max(1d, shape.MaximumSigmaLog));
                    bands.Add(new GaussianBandReview(
                        b.Id, b.LogCenter, 0d,
                        mixtureSaved?.MorphologyStatus,
                        mixtureSaved?.OriginalModeMatched,
                        mixtureSaved?.ActiveModeMatched,
                        originalNeighbor, activeNeighbor, mixtureStatus,
                        shape.MaximumSigmaLog, wideBasisAdded, null)
                    {
                        Kind = b.Kind,
                        GaussianBasisCount = basis.Length,
                        EquivalentFwhmSigmaLog = equivalentSigma,
                        BasisComponents = basis.ToArray(),
                        MixtureShape = shape
                    });
                    continue;
                }
                // From here on the band is a plain continuous Gaussian.
                ct.ThrowIfCancellationRequested();
                GaussianModeNeighbor? original = Neighbor(b.LogCenter, b.SigmaLog, originalModes);
                GaussianModeNeighbor? current = Neighbor(b.LogCenter, b.SigmaLog, activeModes);
                DosyProjectionBandEvidence? sourceSaved = saved?.Bands
                    .FirstOrDefault(s => s.BandId == b.Id);
                // True when the active mode nearest this band lies within matching tolerance of
                // some original mode, where the tolerance uses that active mode's own sigma
                // estimate.
                bool fineWidthBelowMatchingScale = current is not null
                    && originalModes.Any(m => Math.Abs(m.Center - current.LogCenter)
                        <= matchingTolerance(current.LogCenter, current.SigmaEstimate, m));
                // Conditions are tested in order: first missing saved evidence, then a saved
                // match, then no original mode, then a displaced match beyond tolerance, and
                // otherwise no match.
                string packingStatus = sourceSaved is null ? "historical_audit_unavailable"
                    : sourceSaved.OriginalModeMatched ? "saved_original_match"
                    : original is null ? "no_original_maximum_detected"
                    : fineWidthBelowMatchingScale
                        && original.Distance > original.MatchingTolerance ? "displaced_matching_tolerance"
                    : "no_matching_original_maximum";
                double centerRoundoff = roundoff * Math.Max(1d, Math.Abs(b.LogCenter));
                // Active modes whose half-maximum interval contains the band center, allowing a
                // slack of centerRoundoff.
                DosyProjectionSupport.Mode[] containingModes = activeModes
                    .Where(m => b.LogCenter >= m.LeftHalf - centerRoundoff
                        && b.LogCenter <= m.RightHalf + centerRoundoff)
                    .ToArray();
                // This is set only for the bounded projection's singleton support selection.
                bool deltaDriven = likelihoodBounded && current is not null
                    && containingModes.Length == 1
                    && containingModes[0].Center == current.LogCenter;
                // The lower bound is min(max(s, span), max(s, 2 * sigmaEstimate)), where s is
                // modelFeatureSigma. For example, s 0.075, span 2 and sigmaEstimate 0.05 give
                // min(2, 0.1) = 0.1.
                double? lower = deltaDriven
                    ? Math.Min(Math.Max(modelFeatureSigma, x[^1] - x[0]),
                        Math.Max(modelFeatureSigma, 2d * current!.SigmaEstimate))
                    : null;
                // The bound counts as active when the band's sigma sits on it within relative
                // roundoff. The value is null when no bound applies.
                bool? lowerBoundActive = lower is null ? null
                    : Math.Abs(b.SigmaLog - lower.Value) <= roundoff * Math.Max(1d,
                        lower.Value);
                // True when the band center lies within roundoff of either half-maximum edge of
                // its containing active mode.
                bool? centerAtHalfMaximum = !deltaDriven ? null
                    : Math.Min(Math.Abs(b.LogCenter - current!.LeftHalf),
                        Math.Abs(b.LogCenter - current.RightHalf)) <= centerRoundoff;
                bands.Add(new GaussianBandReview(
                    b.Id, b.LogCenter, b.SigmaLog,
                    sourceSaved?.MorphologyStatus,
                    sourceSaved?.OriginalModeMatched,
                    sourceSaved?.ActiveModeMatched,
                    original, current, packingStatus,
                    lower, lowerBoundActive, centerAtHalfMaximum));
            }

            // Only full-resolution modes that no original mode matches become grid-sensitive
            // entries.
            foreach (DosyProjectionSupport.Mode m in fullResolutionModes)
            {
                ct.ThrowIfCancellationRequested();
                if (originalModes.Any(o =>
                        Math.Abs(o.Center - m.Center) <= matchingTolerance(m.Center, m.SigmaEstimate, o)))
                {
                    continue;
                }
                // The FWHM is measured in units of the nearest bin's width. For example,
                // half-maximum edges 0.3 apart with a width of 0.1 give 3, which is labeled
                // representation-sensitive rather than unresolved.
                double fwhm = (m.RightHalf - m.LeftHalf) / gridSpacing(m.Center);
                gridModes.Add(new GaussianGridModeReview(
                    m.Center,
                    fwhm,
                    m.Prominence,
                    fwhm < 3d ? "unresolved_grid_sensitive_maximum" : "representation_sensitive_maximum"));
            }

            // Finds the x position nearest center and maps it back through order to read that
            // bin's width.
            double gridSpacing(double center)
            {
                int nearest = Enumerable.Range(0, x.Length).MinBy(i => Math.Abs(x[i] - center));
                return widths[order[nearest]];
            }

            // The tolerance is the larger of two grid spacings and the half width at half maximum
            // of the narrower sigma. For example, a spacing of 0.05 with sigmas 0.2 and 0.1 gives
            // max(0.1, 0.1177) = 0.1177.
            double matchingTolerance(double center, double sigma, DosyProjectionSupport.Mode mode)
                => Math.Max(2d * gridSpacing(center), HalfFwhm * Math.Min(sigma, mode.SigmaEstimate));

            // Returns null when there are no modes. Otherwise it returns the mode with the nearest
            // center, together with its distance and the matching tolerance for that pair.
            GaussianModeNeighbor? Neighbor(double center, double sigma, DosyProjectionSupport.Mode[] modes)
            {
                if (modes.Length == 0) return null;
                DosyProjectionSupport.Mode nearest = modes.MinBy(m => Math.Abs(m.Center - center));
                return new GaussianModeNeighbor(
                    nearest.Center, nearest.LeftHalf, nearest.RightHalf, nearest.SigmaEstimate,
                    Math.Abs(nearest.Center - center), matchingTolerance(center, sigma, nearest));
            }
        }

        ct.ThrowIfCancellationRequested();
        // Observed-support audits alone do not enable diagnostics or the v2 schema; only mixture
        // lobes or one of these three refinement audits do.
        bool additionalFieldMetadata =
            average.Projection?.IsMixtureLobes == true
            || average.Field?.RefinementAudit is not null
            || average.Field?.PeakRefinementAudit is not null
            || average.Field?.ResidualRefinementAudit is not null;
        GaussianResidualDiagnosticResult? diagnostics = null;
        string? diagnosticsUnavailableReason = null;
        if (additionalFieldMetadata)
        {
            // Only InvalidDataException is turned into an unavailable reason. Cancellation and any
            // other exception still propagate to the caller.
            try
            {
                diagnostics = GaussianResidualDiagnostics.Analyze(average, ct);
            }
            catch (InvalidDataException)
            {
                diagnosticsUnavailableReason = "additional_residual_diagnostic_metadata_incomplete_or_inconsistent";
            }
        }

        ct.ThrowIfCancellationRequested();

        // The schema is v2 whenever additional metadata exists, even if the diagnostics failed and
        // are null.
        return new GaussianModelReviewResult
        {
            Schema = additionalFieldMetadata
                ? "pelbetor.gaussian-model-review.v2"
                : "pelbetor.gaussian-model-review.v1",
            AverageRevisionId = average.RevisionId,
            AverageInputSha256 = average.InputSha256,
            AverageStatus = average.Status,
            AxisMode = average.AxisMode,
            Field = fieldReview,
            Projection = projectionReview,
            Bands = bands.ToArray(),
            GridSensitiveModes = gridModes.ToArray(),
            Diagnostics = diagnostics,
            DiagnosticsUnavailableReason = diagnosticsUnavailableReason
        };
    }
}
