/*
 * Validates a saved Average2D and derives diagnostics from it without changing it. It compares the
 * stored continuous density with the saved Gaussian field, recounts projection modes under several
 * smoothing and subsampling controls, and checks that saved lateral and observed-support adoption
 * decisions agree with their recorded errors. Each optional section is built only when its saved
 * input exists and is otherwise left null; support diagnostics are always computed. Any
 * contradictory or non-finite saved value throws InvalidDataException instead of being clipped.
 * Long loops poll cancellation once per row and every 1024 columns or 32 bands.
 */
namespace PelbeTor.Core;

public static class GaussianResidualDiagnostics
{
    /// <summary>
    /// Each spec's Component goes to DosyProjectionSupport.Find as its last argument. Stride and
    /// Offset pick positions in the sorted bin order; for example, coarse-odd keeps sorted
    /// positions 1, 3, 5 and so on. The "raw" and "triangular-3" results are reused below as raw
    /// modes and baseline.
    /// </summary>
    static readonly (string Id, int Component, int Stride, int Offset)[] Specifications =
    {
        ("raw", 0, 1, 0),
        ("triangular-3", 1, 1, 0),
        ("binomial-5-interior-fixed-endpoints", 2, 1, 0),
        ("coarse-even-triangular-3", 1, 2, 0),
        ("coarse-odd-triangular-3", 1, 2, 1)
    };

    public static GaussianResidualDiagnosticResult Analyze(
        Average2D average, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(average);
        ct.ThrowIfCancellationRequested();
        int n = average.Axis.Length, m = average.Ppm.Length;
        // Requires at least six axis bins, one ppm row, one width per row, and row-major response
        // and deposit arrays of n*m cells; the long cast keeps that product from overflowing int.
        if (n < 6 || m < 1 || average.WidthPpm.Length != m ||
            average.Weights.Length != (long)n * m ||
            average.DiscreteWeights.Length != average.Weights.Length)
        {
            throw new InvalidDataException("Saved average dimensions cannot support residual diagnostics.");
        }

        double[] widths = DosyGaussianField.LogWidths(average.Axis);
        // Keeps bins with positive log width and a finite positive axis value, so log10 is
        // defined, sorted ascending by axis value. Later arrays are indexed by position in this
        // order and mapped back through order[].
        int[] order = Enumerable.Range(0, n).Where(i => widths[i] > 0.0 &&
            double.IsFinite(average.Axis[i]) && average.Axis[i] > 0.0)
            .OrderBy(i => average.Axis[i]).ToArray();
        if (order.Length < 6) throw new InvalidDataException("Not enough supported saved axis bins for residual diagnostics.");
        // Per-column sum over rows of the continuous part (response minus discrete deposit),
        // weighted by the row's ppm width and divided by the column's log width.
        double[] fullWeights = new double[n];
        for (int row = 0; row < m; row++)
        {
            ct.ThrowIfCancellationRequested();
            if (!double.IsFinite(average.Ppm[row]) || !double.IsFinite(average.WidthPpm[row]) ||
                average.WidthPpm[row] <= 0.0) throw new InvalidDataException("Invalid saved diagnostic ppm cell.");
            for (int col = 0; col < n; col++)
            {
                if ((col & 1023) == 0) ct.ThrowIfCancellationRequested();
                int index = row * n + col;
                double weight = average.Weights[index], value = average.DiscreteWeights[index];
                // The deposit may exceed the response only by a relative 1e-10; for example, a
                // weight of 2 allows a value up to 2+2e-10. The 1e-280 floor gives zero weight a
                // tiny nonzero allowance.
                if (!double.IsFinite(weight) || !double.IsFinite(value) || weight < 0 || value < 0 ||
                    value > weight + 1e-10 * Math.Max(1e-280, weight))
                {
                    throw new InvalidDataException("Invalid saved diagnostic response/deposit.");
                }
                // Math.Max turns the small tolerated excess into zero rather than a negative
                // contribution.
                if (widths[col] > 0.0)
                    fullWeights[col] += Math.Max(0.0, weight - value) *
                        average.WidthPpm[row] / widths[col];
            }
        }

        GaussianOriginalFieldResidual? fieldResidual = null;
        if (average.Field is { } field)
        {
            // Summing the seven parameters makes any NaN or infinity fail the finiteness test at
            // once; sigmas must be positive and the ppm range nonempty.
            if (!field.Axis.SequenceEqual(average.Axis) || field.Components.Any(c =>
                    !double.IsFinite(c.Amplitude + c.Ppm + c.Log10Q + c.SigmaPpm +
                        c.SigmaLog10Q + c.MinimumPpm + c.MaximumPpm) || c.Amplitude < 0 ||
                    c.SigmaPpm <= 0 || c.SigmaLog10Q <= 0 || c.MinimumPpm >= c.MaximumPpm))
            {
                throw new InvalidDataException("Saved field cannot be evaluated on this diagnostic axis.");
            }
            ct.ThrowIfCancellationRequested();
            var sampler = new DosyGaussianField.Sampler(field, average.Axis);
            var fieldWeights = new double[n];
            double maximumRaw = 0.0, maximumResidual = 0.0;
            GaussianResidualCell? worst = null;
            long supported = 0;
            for (int row = 0; row < m; row++)
            {
                ct.ThrowIfCancellationRequested();
                // Fills the reused fieldWeights buffer with the field density for this ppm row on
                // the diagnostic axis.
                sampler.Row(average.Ppm[row], fieldWeights);
                for (int col = 0; col < n; col++)
                {
                    if ((col & 1023) == 0) ct.ThrowIfCancellationRequested();
                    if (widths[col] <= 0.0) continue;
                    int index = row * n + col;
                    // Unlike fullWeights, this per-cell density is not scaled by ppm width, so it
                    // is compared directly with the sampled field value.
                    double full = Math.Max(0.0, average.Weights[index] - average.DiscreteWeights[index]) / widths[col];
                    double residual = full - fieldWeights[col];
                    if (!double.IsFinite(fieldWeights[col] + full))
                        throw new InvalidDataException("Saved diagnostic field density is not finite.");
                    supported++;
                    maximumRaw = Math.Max(maximumRaw, full);
                    // Only positive excesses of data over field count, so worst stays null if the
                    // field never underestimates a supported cell.
                    if (residual > maximumResidual)
                    {
                        maximumResidual = residual;
                        worst = new GaussianResidualCell(row, col, average.Ppm[row], average.Axis[col],
                            Math.Log10(average.Axis[col]), full, fieldWeights[col]);
                    }
                }
            }
            // For example, a maximum density of 4 and a largest excess of 1 give 0.25; with no
            // positive density the ratio is 0.
            double relative = maximumRaw > 0.0 ? maximumResidual / maximumRaw : 0.0;
            double? editedPeak = field.DictionaryAudit?.FullResolutionPeakResidual;
            // Defined only for dictionary fields as the larger of twice MinimumPeakFraction and a
            // fifth of TargetRelativeError; for example, 0.01 and 0.05 give 0.02.
            double? tolerance = field.IsDictionary
                ? Math.Max(field.Options.MinimumPeakFraction * 2.0,
                    field.Options.TargetRelativeError * 0.2)
                : null;
            // The last argument reports whether the saved peak residual matches the recomputed
            // ratio within 1e-12, taken relative once its magnitude exceeds 1; it is null without
            // a saved audit.
            fieldResidual = new GaussianOriginalFieldResidual(maximumRaw, maximumResidual, relative, supported,
                worst, editedPeak, tolerance, editedPeak.HasValue
                    ? Math.Abs(editedPeak.Value - relative) <= 1e-12 *
                        Math.Max(1.0, Math.Abs(editedPeak.Value))
                    : null);
        }

        GaussianMorphologyDiagnostics? morphology = null;
        if (average.Projection is { } projection)
        {
            if (!projection.Axis.SequenceEqual(average.Axis) ||
                projection.Observed.Length != n || projection.Profiles.Length != projection.Bands.Length ||
                projection.Profiles.Any(profile => profile.Length != n ||
                    profile.Any(v => !double.IsFinite(v) || v < 0)) ||
                projection.Observed.Any(v => !double.IsFinite(v) || v < 0))
            {
                throw new InvalidDataException("Saved projection cannot support morphology diagnostics.");
            }

            // x holds log10 axis values in sorted order, aligned position by position with both
            // normalized curves.
            double[] x = order.Select(i => Math.Log10(average.Axis[i])).ToArray();
            var residual = new double[n];
            // Active residual per bin is the observed projection minus the summed profiles of
            // bands of kind "discrete", clamped at zero.
            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                double discrete = 0.0;
                for (int b = 0; b < projection.Bands.Length; b++)
                {
                    if ((b & 31) == 0) ct.ThrowIfCancellationRequested();
                    if (projection.Bands[b].Kind == "discrete") discrete += projection.Profiles[b][i];
                }
                residual[i] = Math.Max(0.0, projection.Observed[i] - discrete);
            }
            double[] originalNormalized = Normalize(fullWeights, order), activeNormalized = Normalize(residual, order);
            // Returns the log width of the sorted bin whose log10 coordinate is nearest the
            // center; MinBy keeps the first of any tie.
            double LocalWidth(double center) => widths[order[Enumerable.Range(0, order.Length)
                .MinBy(i => Math.Abs(x[i] - center))]];
            (GaussianMorphologyControlReview Review, DosyProjectionSupport.Mode[] Modes) Evaluate(
                (string Id, int Component, int Stride, int Offset) spec)
            {
                ct.ThrowIfCancellationRequested();
                // Indices are positions within order, not raw axis indices, so mode indices map
                // back through order.
                int[] indices = Enumerable.Range(0, order.Length)
                    .Where(i => i >= spec.Offset && (i - spec.Offset) % spec.Stride == 0).ToArray();
                var coordinates = indices.Select(i => x[i]).ToArray();
                var original = DosyProjectionSupport.Find(coordinates, indices.Select(i => originalNormalized[i]).ToArray(),
                    projection.Options, spec.Component);
                ct.ThrowIfCancellationRequested();
                var active = DosyProjectionSupport.Find(coordinates, indices.Select(i => activeNormalized[i]).ToArray(),
                    projection.Options, spec.Component);
                // SingleOrDefault throws on duplicate ids in the saved audit; saved counts are
                // null when the audit or id is absent.
                var savedControl = projection.SupportAudit?.Controls.SingleOrDefault(c => c.Id == spec.Id);
                return (new GaussianMorphologyControlReview(spec.Id, savedControl?.ActiveModes, savedControl?.OriginalModes,
                    active.Length, original.Length), original);
            }
            var controls = new List<GaussianMorphologyControlReview>();
            var raw = Array.Empty<DosyProjectionSupport.Mode>();
            var baseline = Array.Empty<DosyProjectionSupport.Mode>();
            var saved = projection.SupportAudit;
            foreach (var spec in Specifications)
            {
                var evaluation = Evaluate(spec);
                controls.Add(evaluation.Review);
                if (spec.Id == "raw") raw = evaluation.Modes;
                if (spec.Id == "triangular-3") baseline = evaluation.Modes;
            }
            var allRawModes = new List<GaussianRawOriginalMode>();
            foreach (var mode in raw)
            {
                ct.ThrowIfCancellationRequested();
                // Drops a raw mode that lies near a baseline mode. Near means within the larger of
                // two local bin widths and 1.177410022 times the narrower sigma, which is the
                // Gaussian half width at half maximum. For example, a width of 0.02 and sigmas
                // 0.05 and 0.1 give a limit of about 0.0589.
                if (baseline.Any(other => Math.Abs(other.Center - mode.Center) <=
                    Math.Max(2.0 * LocalWidth(mode.Center), 1.177410022 * Math.Min(mode.SigmaEstimate, other.SigmaEstimate))))
                    continue;
                // Collects the ids of mixture bands whose anchor half-log interval contains the
                // mode center.
                var components = projection.Bands
                    .Where(b => b.IsMixture && b.MixtureShape is { } c &&
                        mode.Center >= c.AnchorLeftHalfLog && mode.Center <= c.AnchorRightHalfLog)
                    .Select(b => b.Id).ToArray();
                // The half-width span is also expressed in local bin widths; mode.Index is a
                // position in the raw stride-1 subset, which equals a position in order.
                double overlapping = mode.RightHalf - mode.LeftHalf;
                allRawModes.Add(new GaussianRawOriginalMode(order[mode.Index], mode.Center,
                    Math.Pow(10.0, mode.Center), mode.LeftHalf, mode.RightHalf,
                    mode.LeftClosed, mode.RightClosed, mode.Prominence, overlapping,
                    overlapping / LocalWidth(mode.Center), components));
            }
            var production = saved?.Controls.SingleOrDefault(c => c.Id == "triangular-3");
            // True when any saved control's counts differ from the triangular-3 control; null when
            // that control is not saved.
            bool? identity = production == null ? null : saved!.Controls.Any(c => c.ActiveModes != production.ActiveModes ||
                c.OriginalModes != production.OriginalModes);
            // Null unless the saved audit holds every spec id; then true only if all recomputed
            // counts equal the saved ones.
            bool? control = saved != null && !Specifications.Any(spec => !saved.Controls.Any(c => c.Id == spec.Id))
                ? controls.All(c => c.SavedActiveModes == c.RecomputedActiveModes &&
                    c.SavedOriginalModes == c.RecomputedOriginalModes) : null;
            morphology = new GaussianMorphologyDiagnostics(
                saved?.MorphologyReviewRequired, saved?.MeasuredEncodingReviewRequired,
                identity, control, projection.Options.Components > 0,
                projection.UnresolvedModes > 0, projection.Rejected.Length > 0,
                saved?.Bands.Any(b => b.MorphologyStatus != "stable_morphological_candidate"), controls.ToArray(), allRawModes.ToArray());
        }

        GaussianLateralContinuationDiagnostics? lateralContinuation = null;
        var lateralProjection = average.Projection;
        if (lateralProjection is { LateralRefinementAudit: { } audit })
        {
            double parent = audit.ParentProjection.RelativeError;
            double candidate = audit.CandidateProjection.RelativeError;
            double adopted = lateralProjection.RelativeError;
            var effort = audit.CandidateProjection.Options.MixtureOptions ??
                throw new InvalidDataException("Missing saved continuation effort.");
            // Adoption must hold exactly when the candidate error is below the parent's, and the
            // adopted error must equal the chosen one exactly; for example, parent 0.1 and
            // candidate 0.08 require adoption with 0.08.
            if (!double.IsFinite(parent) || !double.IsFinite(candidate) || !double.IsFinite(adopted) ||
                parent < 0 || candidate < 0 || adopted < 0 ||
                audit.CandidateAdopted != candidate < parent ||
                adopted != (audit.CandidateAdopted ? candidate : parent))
            {
                throw new InvalidDataException("Saved continuation errors contradict its explicit adoption decision.");
            }
            lateralContinuation = new GaussianLateralContinuationDiagnostics(
                parent, candidate, adopted, audit.CandidateAdopted, audit.Decision,
                effort.MaximumIterations, effort.StartsPerCandidate, lateralProjection.Options.TargetError);
        }

        var supportDiagnostics = GaussianFieldSupportDiagnostics.Analyze(average, ct);
        // Feasibility runs only for mixture-lobe projections saved under the
        // "gaussian-mixture-lobes-v1" protocol.
        GaussianLateralFeasibilityResult? lateralFeasibility =
            average.Projection is { IsMixtureLobes: true, Options.DecompositionProtocol: "gaussian-mixture-lobes-v1" } mixtureProjection
                ? GaussianLateralFeasibilityDiagnostics.Analyze(mixtureProjection, ct)
                : null;
        GaussianObservedLateralDiagnostics? observedLateral = null;
        if (average.Projection is { } observedProjection &&
            observedProjection.ObservedSupportAudit is { } observedAudit)
        {
            double parent = observedAudit.ParentProjection.RelativeError;
            double candidate = observedAudit.CandidateProjection.RelativeError;
            double adopted = observedProjection.RelativeError;
            // Same adoption rule as the continuation check; a single sum catches any non-finite
            // error.
            if (!double.IsFinite(parent + candidate + adopted) || parent < 0 || candidate < 0 || adopted < 0 ||
                observedAudit.CandidateAdopted != candidate < parent ||
                adopted != (observedAudit.CandidateAdopted ? candidate : parent))
            {
                throw new InvalidDataException("Saved observed-support errors contradict the explicit adoption decision.");
            }
            observedLateral = new GaussianObservedLateralDiagnostics(
                parent, candidate, adopted, observedAudit.CandidateAdopted,
                observedAudit.Decision, observedProjection.Options.TargetError,
                observedProjection.CensoredContinuousCount,
                AnalysisRunner.Clone(observedAudit.Recipe.CensoredSupports));
        }
        ct.ThrowIfCancellationRequested();
        return new GaussianResidualDiagnosticResult
        {
            AxisUnit = average.AxisUnit,
            Field = fieldResidual,
            Morphology = morphology,
            Support = supportDiagnostics,
            LateralContinuation = lateralContinuation,
            LateralFeasibility = lateralFeasibility,
            ObservedLateral = observedLateral
        };
    }

    static double[] Normalize(double[] values, int[] order)
    {
        // order always has at least six entries here, so Max has values to compare.
        double maximum = order.Max(i => values[i]);
        // Returns values in sorted order scaled so the peak is 1, for example [0, 2, 4] becomes
        // [0, 0.5, 1]; if the peak is not positive, every entry is 0.
        return order.Select(i => maximum > 0.0 ? values[i] / maximum : 0.0).ToArray();
    }
}
