/*
 * Runs one native diffusion analysis from Bruker spectra through to exported result files, and
 * rechecks saved results before they are exported. Compute loads and checks the gradient ramp,
 * derives a base coefficient from calibration, fits internal references into a correction factor,
 * and extracts and normalizes peak signals. It then inverts the signals, repeating the inversion
 * while the automatic support review asks for a new diffusion range. Its local helpers share the
 * loaded frames, the ppm axis and the settings, and it re-verifies the acqus hashes at three
 * points during the run. ExportAsync validates a NativeRunState, builds per-peak, component,
 * distribution and sample rows, and writes CSV and hashed JSON files.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PelbeTor.Core;

public sealed partial class NativeAnalysisService
{
    /// <summary>
    /// Returns a run state that either stops after the reference factor is combined
    /// (calibrationOnly) or carries full per-peak inversions. When expectedAcqusHashes is null it
    /// is filled from the files as they are at call time, so the later integrity checks only catch
    /// changes made during this call.
    /// </summary>
    public NativeRunState Compute(AnalysisProject project, AnalysisJob job,
        IProgress<string>? progress, CancellationToken ct,
        bool calibrationOnly = false, IReadOnlyDictionary<string, string>? expectedAcqusHashes = null)
    {
        ct.ThrowIfCancellationRequested();
        // Settings are cloned only when automatic support is active, because the support loop
        // below writes MinimumDiffusion, MaximumDiffusion and GridSize into s. Without the clone
        // those writes would change the project's own settings object.
        var s = project.Settings.AutomaticSupport is null
            ? project.Settings : AnalysisRunner.Clone(project.Settings);
        var sample = project.Sample;
        var loader = new BrukerSpectrumService();
        // The job and the sample must carry the same no-internal-reference decision, compared by
        // hash, so a job cannot run against a sample whose decision differs from the one the job
        // was built with.
        if (ScientificReliability.Hash(job.NoInternalReferenceDecision) !=
            ScientificReliability.Hash(sample.NoInternalReferenceDecision))
            throw new InvalidDataException("The job and sample disagree about the explicit no-internal-reference choice.");
        // Once the hashes agree, the sample's own decision, if present, is validated against the
        // sample and the job's sample name.
        sample.NoInternalReferenceDecision?.Validate(sample, job.SampleName);
        if (ScientificReliability.Hash(job.ReferenceFactorTransfer) !=
            ScientificReliability.Hash(sample.ReferenceFactorTransfer))
            throw new InvalidDataException("The job and sample disagree about the explicit reference-factor transfer.");
        ReferenceFactorTransferResolution? transferredReference = null;
        // A transferred reference factor replaces local references. It is refused when the job
        // lists references, when any sample reference is enabled, or when a full run would invert
        // with the matlab engine; a calibration-only run skips the engine condition.
        if (job.ReferenceFactorTransfer is { } transfer)
        {
            if ((!calibrationOnly && s.InversionEngine == "matlab") ||
                job.References.Length != 0 || sample.References.Any(r => r.Enabled))
                throw new InvalidOperationException(
                    "Reference-factor transfer requires the native engine for inversion and no active local references.");
            // The transfer is resolved against a context captured from this sample and these
            // settings. Its warning is reported in English or Spanish according to
            // UiText.Language.
            transferredReference = ReferenceFactorTransfer.Resolve(
                transfer, ReferenceFactorTransfer.CaptureContext(sample, s, job.SampleName, ct), ct);
            progress?.Report("[ResinAtOnce] " + (UiText.Language == "en"
                ? transferredReference.WarningEn : transferredReference.WarningEs));
        }
        ReferenceInputHash[]? commonReferenceInputs = null;
        // When the caller supplies no hashes, the acqus file of every experiment in the sample's
        // expression is hashed now. Keys are full paths compared case-insensitively, the same form
        // EnsureExpectedInputs looks up; for example experiment 12 under root R gives the key
        // R/12/acqus.
        expectedAcqusHashes ??= ExperimentExpression.Parse(sample.ExperimentExpression).ToDictionary(
            n => Path.GetFullPath(Path.Combine(sample.DataRoot, n.ToString(CultureInfo.InvariantCulture), "acqus")),
            n => TraceabilityService.ComputeFileSha256(Path.Combine(
                sample.DataRoot, n.ToString(CultureInfo.InvariantCulture), "acqus")),
            StringComparer.OrdinalIgnoreCase);
        // First integrity check, made before any spectrum is read. It is repeated after the
        // reference stage and again after inversion, so metadata edited mid-run aborts the
        // calculation.
        EnsureExpectedInputs();
        // Discovery receives the custom calibration as a one-element list when one exists. The
        // frame descriptions returned by ValidateRange fix the order that gradients, frames and
        // signals follow below.
        var frameInfos = RampDetector.ValidateRange(sample, loader.Discover(
            sample.DataRoot, sample.ProcessNumber, s.CustomCalibration is null ? null : [s.CustomCalibration]));
        // The molecular domain check is skipped only for a calibration-only run that has neither
        // an enabled local reference nor a transfer.
        if (!calibrationOnly || (sample.References.Any(r => r.Enabled) || transferredReference is not null))
            MolecularDomain.Validate(frameInfos);
        // TemperaturePlan supplies the sample temperature, the correction factor fT and a drift
        // warning, which is reported only when drift is flagged.
        var temp = TemperaturePlan.Create(s, frameInfos);
        if (progress is not null)
            progress.Report($"[ResinAtOnce] Native {s.InversionEngine}: TE={temp.SampleK:F3} K; " +
                            $"fT={temp.Factor:G8}.");
        if (temp.HasThermalDrift && progress is not null) progress.Report(temp.Warning!);
        // Gradient percentages become fractions and are squared to form the default kernel
        // abscissa; 35% gives 0.35 and then 0.1225. A frame without GradientPercent throws here
        // through .Value.
        var gradients = frameInfos.Select(a => a.GradientPercent!.Value / 100d).ToArray();
        var gradientSquared = gradients.Select(g => g * g).ToArray();
        double[]? physicalB = null;
        double coefficient;
        string probeName;
        var calibration = s.CustomCalibration;
        // With explicit calibration inputs, the abscissa is the physical b value divided by its
        // largest entry, and the coefficient is 1e9 divided by that maximum. Example: b = 1e8,
        // 5e8, 1e9 s/m² gives abscissa 0.1, 0.5, 1 and coefficient 1. The expression
        // gradientSquared / coefficient * 1e9, used later as a fallback, then gives back b itself.
        if (calibration is not null && calibration.UsesExplicitInputs)
        {
            physicalB = sample.GradientInput.ValidateAndGetB(calibration, sample, frameInfos);
            var normalization = physicalB.Max();
            gradientSquared = physicalB.Select(v => v / normalization).ToArray();
            coefficient = 1e9 / normalization;
            probeName = calibration.ProbeName;
        }
        else
        {
            (probeName, coefficient) = NativeCalibration.Resolve(s, frameInfos[0]);
            if (frameInfos.Any(a => Math.Abs(NativeCalibration.Resolve(s, a).Item2 - coefficient)
                                    > coefficient * 1e-12)) throw new InvalidOperationException(
                $"Mixed calibration within one ramp.");
        }
        // Raw inputs for extracted references are captured before the frames are loaded. They are
        // verified after loading and in every EnsureExpectedInputs call, so the reference fit
        // works on the data this capture recorded.
        if (job.References.Any(r => r.Extraction is not null))
            commonReferenceInputs = SharedReferenceAttenuation.CaptureRawInputs(
                sample.DataRoot, frameInfos.Select(a => a.Number).ToArray(), sample.ProcessNumber, ct);
        // Frames are loaded in frameInfos order, with a cancellation check between loads.
        var frames = new List<SpectrumData>();
        foreach (var info in frameInfos)
        {
            ct.ThrowIfCancellationRequested();
            frames.Add(loader.Load(sample.DataRoot, info.Number, sample.ProcessNumber));
        }
        if (commonReferenceInputs is not null)
            SharedReferenceAttenuation.VerifyInputs(commonReferenceInputs, ct);
        // Every frame must share the first frame's ppm axis, both in length and within 100 units
        // in the last place of its largest absolute shift. For a largest shift of 12 ppm that
        // tolerance is about 1.8e-13 ppm. A length mismatch short-circuits before the Zip
        // comparison.
        var ppm = frames[0].Ppm;
        if (frames.Any(f =>
            f.Ppm.Length != ppm.Length ||
            f.Ppm.Zip(ppm, (a, v) => Math.Abs(a - v)).Max() >
            100 * (Math.BitIncrement(ppm.Max(Math.Abs)) - ppm.Max(Math.Abs))))
            throw new InvalidDataException("Inconsistent ppm axes within the ramp.");
        // Exactly one row is added per job reference, in job order. The combination step below
        // relies on this and pairs row i with job.References[i].
        var measuredRows = new List<Dictionary<string, string>>();
        var referenceExtractions = new List<ReferenceExtractionEvidence>();
        // These defaults are replaced by the combination result after the loop.
        double factor = 1, factorCi = 0;
        foreach (var reference in job.References)
        {
            ReferenceExtractionEvidence? extractionEvidence = null;
            MonoFit fit;
            double measured, measuredHalf;
            // Extracted references are fitted on physical b values over their spectral footprint.
            // The reported half-width is 1.96 times the standard error of D.
            if (reference.Extraction is { } extraction)
            {
                extractionEvidence = SharedReferenceAttenuation.Fit(extraction, frames,
                    physicalB ?? gradientSquared.Select(v => v / coefficient * 1e9).ToArray(),
                    commonReferenceInputs, ct);
                referenceExtractions.Add(extractionEvidence);
                fit = new MonoFit(extractionEvidence.MeasuredD, extractionEvidence.DStandardError,
                    extractionEvidence.R2, extractionEvidence.Prediction);
                measured = extractionEvidence.MeasuredD;
                measuredHalf = 1.96 * extractionEvidence.DStandardError;
            }
            else
            {
                // Point references fit a single spectral point, because ExtractSignal with
                // reference true forces a zero half-width. Multiplying the decay by the
                // coefficient gives D in 1e-9 m²/s; for example, decay 1.6 with coefficient 1.25
                // gives 2.0.
                fit = NativeScience.Fit(
                    gradientSquared, ExtractSignal(reference.Index, true), s.ReferenceFitMethod == "signalNonlinear");
                measured = fit.Decay * coefficient;
                measuredHalf = 1.96 * fit.DecaySE * coefficient;
            }
            // The correction factor is expected D divided by measured D, and its half-width
            // carries over the relative uncertainty of measured D. Example: expected 2.0 and
            // measured 2.5 with half-width 0.05 give a factor of 0.8 and a half-width of 0.8 ×
            // 0.05 / 2.5 = 0.016.
            var expected = NativeScience.DRadius(reference.RadiusAngstrom, temp.SampleK);
            var referenceFactor = expected / measured;
            var halfWidth = referenceFactor * measuredHalf / measured;
            // Quality gates apply only to the primary reference in primary mode. A non-finite R²
            // or one below the minimum throws, and a factor outside [0.5, 2] needs an override
            // reason whose trimmed length is at least 12 characters.
            if (reference.IsPrimary && s.ReferenceCombinationMode == "primary")
            {
                if (!double.IsFinite(fit.R2) || fit.R2 < s.MinimumReferenceRSquared)
                    throw new InvalidOperationException(
                        $"Primary reference {reference.Label}: R²={fit.R2:G6} below {s.MinimumReferenceRSquared}.");
                if (referenceFactor is < 0.5 or > 2 && s.ReferenceFactorOverrideReason.Trim().Length < 12)
                    throw new InvalidOperationException(
                        $"Reference factor {referenceFactor:G6} outside review interval [0.5,2]. " +
                        "Review identity/calibration or document a justification (at least 12 characters).");
                factor = referenceFactor;
                factorCi = halfWidth;
            }
            // StandardNumber is the count of rows already added plus one, and the ppm value comes
            // from the 1-based spectrum index. Later code reads Reliable back by comparing it with
            // the text 1.
            measuredRows.Add(NativeScience.Row(
                ("StandardNumber", measuredRows.Count + 1), ("StandardLabel", reference.Label),
                ("SpectrumIndex", reference.Index), ("ChemicalShiftPpm", ppm[reference.Index - 1]),
                ("KnownRadiusAngstrom", reference.RadiusAngstrom),
                ("MeasuredDiffusion_1e9m2s", measured), ("MeasuredDiffusionCI95_1e9m2s", measuredHalf),
                ("ExpectedDiffusion_1e9m2s", expected), ("ApparentRadiusAngstrom", NativeScience.Radius(measured, temp.SampleK)),
                ("DiffusionCorrectionFactor", referenceFactor), ("CorrectionFactorCI95", halfWidth),
                ("MonoexponentialR2", fit.R2), ("Reliable", fit.R2 >= s.MinimumReferenceRSquared),
                ("FactorReviewMinimum", 0.5), ("FactorReviewMaximum", 2),
                ("FactorOverrideReason", s.ReferenceFactorOverrideReason)));
            // For extracted references, the row is extended with the extraction window, point
            // count, and footprint and evidence hashes. Noise compatibility is recorded as
            // unknown.
            if (extractionEvidence is not null)
            {
                var row = measuredRows[^1];
                row["ReferenceExtractionProtocol"] = extractionEvidence.Spec.Protocol;
                row["ReferenceExtractionCenterPpm"] = NativeScience.N(extractionEvidence.Spec.CenterPpm);
                row["ReferenceExtractionHalfWidthPpm"] = NativeScience.N(extractionEvidence.Spec.HalfWidthPpm);
                row["ReferenceExtractionRawPoints"] = extractionEvidence.IndicesZeroBased.Length
                    .ToString(CultureInfo.InvariantCulture);
                row["ReferenceExtractionFootprintSha256"] = extractionEvidence.FootprintSha256;
                row["ReferenceExtractionEvidenceSha256"] = extractionEvidence.EvidenceSha256;
                row["ReferenceNoiseCompatibility"] = "unknown";
                // Automatic point selection adds the fit-row counts, the distinct b counts, the R²
                // of all rows against the selected ones, and the scope of the uncertainty.
                if (extractionEvidence.PointSelection is { } selection)
                {
                    row["ReferencePointSelectionVersion"] = selection.Policy.Version;
                    row["ReferenceFitRowsAll"] = extractionEvidence.Experiments.Length
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitRowsUsed"] = selection.SelectedRows.ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitDistinctBEligible"] = selection.EligibleDistinctB
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitDistinctBUsed"] = selection.SelectedDistinctB
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitR2All"] = selection.FullFit?.R2 is { } allR2 ? NativeScience.N(allR2) : "";
                    row["ReferenceFitR2Selected"] = NativeScience.N(extractionEvidence.R2);
                    row["ReferenceFitUncertaintyScope"] = "conditional-on-point-selection";
                    // Each reason is paired with its row index so that Used and Experiments are
                    // read at the same position. For rows 0 to 3 with only row 2 unused, the list
                    // holds one entry, "exp" followed by Experiments[2] and its reason, and
                    // entries are joined with semicolons.
                    row["ReferenceFitExclusions"] = string.Join("; ", selection.Reasons.Select(
                        (reason, i) => (reason, i)).Where(p => !selection.Used[p.i])
                        .Select(p => $"exp {extractionEvidence.Experiments[p.i]}: {p.reason}"));
                }
                // A manual mask writes the same keys after the automatic block, so when both exist
                // the manual values replace the automatic ones. It also adds the decision and
                // input hashes, the confirmation time in round-trip O format, and the note.
                if (extractionEvidence.ManualSelection is { } manual)
                {
                    var manualEvidence = manual.Evidence;
                    row["ReferencePointSelectionVersion"] = manual.Version;
                    row["ReferenceFitRowsAll"] = extractionEvidence.Experiments.Length
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitRowsUsed"] = manualEvidence.SelectedRows
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitDistinctBEligible"] = manualEvidence.EligibleDistinctB
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitDistinctBUsed"] = manualEvidence.SelectedDistinctB
                        .ToString(CultureInfo.InvariantCulture);
                    row["ReferenceFitR2All"] = manualEvidence.FullFit?.R2 is { } fullManualR2
                        ? NativeScience.N(fullManualR2) : "";
                    row["ReferenceFitR2Selected"] = NativeScience.N(extractionEvidence.R2);
                    row["ReferenceFitUncertaintyScope"] = "conditional-on-explicit-manual-mask";
                    row["ReferenceFitExclusions"] = string.Join("; ", manualEvidence.Reasons.Select(
                        (reason, i) => (reason, i)).Where(p => !manualEvidence.Used[p.i])
                        .Select(p => $"exp {extractionEvidence.Experiments[p.i]}: {p.reason}"));
                    row["ReferenceManualDecisionSha256"] = manual.DecisionSha256;
                    row["ReferenceManualInputSha256"] = manual.InputSha256;
                    row["ReferenceManualConfirmedUtc"] = manual.ConfirmedUtc
                        .ToString("O", CultureInfo.InvariantCulture);
                    row["ReferenceManualSelectionNote"] = manual.Note;
                }
            }
        }
        // The reference configuration is checked against the first frame's solvent. Every enabled
        // sample reference must carry a review that validates; otherwise the calculation stops and
        // names the reference.
        ReferenceCombination.ValidateMatrix(sample.References, frameInfos[0].Solvent);
        foreach (var active in sample.References.Where(r => r.Enabled))
            (active.Review ?? throw new InvalidOperationException(
                "Review reference evidence before calculation: " + active.Label))
                .Validate(sample, active);
        // Each measured row becomes an estimate whose factor, interval and reliability are read
        // back from text. Read gives NaN for missing or unparseable cells.
        var combination = ReferenceCombination.Combine(measuredRows.Select((r, i) =>
            new ReferenceEstimate(job.References[i].Label, job.References[i].IsPrimary,
                Read(r, "DiffusionCorrectionFactor"), Read(r, "CorrectionFactorCI95"),
                r["Reliable"] == "1")), s.ReferenceCombinationMode, s.ReferenceFactorOverrideReason);
        // A transferred factor overrides the local combination. It records a NaN interval, mode
        // explicit-transfer, the source label and hash as contributors, and zero disagreement.
        if (transferredReference is not null)
            combination = new ReferenceCombinationResult(
                transferredReference.Factor, double.NaN, "explicit-transfer",
                "source " + job.ReferenceFactorTransfer!.Source.Label + "; " +
                job.ReferenceFactorTransfer.Source.SourceSha256, 0);
        // From here on, factor holds the applied combined factor, replacing any primary value set
        // inside the loop.
        factor = combination.Factor;
        factorCi = combination.CI95;
        // Each reference row gets corrected D and radius under the applied factor, and its
        // relative disagreement; a row factor of 0.84 against an applied 0.80 gives 0.05.
        // PrimaryFactorOverride marks an applied factor outside [0.5, 2].
        foreach (var row in measuredRows)
        {
            var measured = Read(row, "MeasuredDiffusion_1e9m2s");
            var disagreement = Math.Abs(Read(row, "DiffusionCorrectionFactor") / factor - 1);
            row["CorrectedDiffusion_1e9m2s"] = NativeScience.N(measured * factor);
            row["CorrectedRadiusAngstrom"] = NativeScience.N(NativeScience.Radius(measured * factor, temp.SampleK));
            row["RelativeFactorDisagreement"] = NativeScience.N(disagreement);
            row["PrimaryFactorOverride"] = factor is < 0.5 or > 2 ? "1" : "0";
            row["CombinationMode"] = combination.Mode;
            row["Contributors"] = combination.Contributors;
            row["AppliedReferenceFactor"] = NativeScience.N(factor);
            // Rows not flagged reliable are reported as non-contributors, but the run continues.
            if (row["Reliable"] != "1" && progress is not null)
                progress.Report("[ResinAtOnce] Unreliable control, not a contributor: " +
                    row["StandardLabel"] + ". Review its attenuation and identity.");
        }
        // The total correction is the reference factor times the temperature factor, and
        // finalCoefficient scales the base coefficient by it. For example, 1.2 × 0.8 × 1.05 gives
        // 1.008.
        var totalFactor = factor * temp.Factor;
        var finalCoefficient = coefficient * totalFactor;
        // Second integrity check, made after reference processing and before the run either
        // returns or starts inversion.
        EnsureExpectedInputs();
        // Calibration-only runs stop here. The axis, kernel and mapping arrays are empty and no
        // peak states exist. The calibration row is stamped with probe-library data and, when a
        // transfer exists, with zero local references.
        if (calibrationOnly)
        {
            return new NativeRunState(job, temp, coefficient, factor, factorCi, [], [], [], [],
                gradientSquared, gradients,
                frameInfos.Select(a => a.TemperatureK ?? s.ManualTemperatureK).ToArray(),
                Array.Empty<NativePeakState>(),
                Stamp(ProbeLibraryReporting.Stamp(NativeScience.Row(("ProbeType", probeName), ("PulseProgram", frameInfos[0].PulseProgram),
                    ("BaseDiffusionCoefficient", coefficient), ("Solvent", frameInfos[0].Solvent),
                    ("ObservedNucleus", frameInfos[0].ObservedNucleus),
                    ("InternalStandardFactor", factor), ("InternalStandardApplied", job.References.Length > 0),
                    ("InternalReferenceCount", job.References.Length),
                    ("TemperatureFactor", temp.Factor), ("TotalCorrectionFactor", totalFactor),
                    ("CalibrationProfileId", s.CustomCalibration?.Id ??
                     (probeName == "TBO" ? "TBO_HDO_20260904_temperature_adjusted_v1" : probeName)),
                    ("ReferenceCombinationMode", combination.Mode),
                    ("ReferenceContributors", combination.Contributors),
                    ("ReferenceMaximumDisagreement", combination.MaximumDisagreement),
                    ("AcquisitionTemperatureK", temp.SampleK), ("ViscosityPaS",
                     0.000584794653074285), ("ViscosityTemperatureK",
                     293d),
                    ("TemperatureProtocol",
                     "Empirical Tref/T once; fixed viscosity; not universal eta(T) normalization."),
                    ("OutputTemperatureK", temp.OutputK)),
                    s.CustomCalibration)), measuredRows.ToArray(), Array.Empty<AlphaCandidate[]>(), physicalB)
            {
                // The loaded spectra are set here and not on the full-run state built below.
                // Extraction evidence stays null when no reference was extracted.
                LoadedSpectra = frames.ToArray(),
                ReferenceExtractions = referenceExtractions.Count == 0
                    ? null : referenceExtractions.ToArray()
            };
        }
        // Every job peak is extracted and normalized. signals keeps job peak order, and
        // inversions.Fits and nativePeaks follow the same order.
        var signals = job.Peaks.Select(p => ExtractSignal(p.Index, false)).ToArray();
        AdaptiveDiffusionSupportReview? review = null;
        // measuredIndices starts with every signal. Under automatic support it is narrowed to
        // signals outside the internal reference windows, and these are the columns the support
        // review observes.
        var measuredIndices = Enumerable.Range(0, signals.Length).ToArray();
        var automaticSupport = s.AutomaticSupport;
        if (automaticSupport is not null)
        {
            AdaptiveDiffusionSupportPlanner.RequireCompatible(s);
            measuredIndices = measuredIndices.Where(i => !InInternalWindow(ppm[job.Peaks[i].Index - 1])).ToArray();
            // With no sample signal left the support cannot be judged, so the run stops with a
            // bilingual message.
            if (measuredIndices.Length == 0)
                throw new InvalidOperationException(
                    "El patrón interno no puede determinar automáticamente el soporte de la muestra. " +
                    "Seleccione señales de analito o use rango manual. / An internal standard cannot " +
                    "automatically determine sample support. Select analyte signals or use manual bounds.");
            // The review is seeded with physical b values, the selected signals and their shifts,
            // the requested range and bins, and a hash of the job's raw-data identity;
            // ValidateAutomaticSupport recomputes that same hash. The final argument is true when
            // only one signal is measured.
            review = AdaptiveDiffusionSupportPlanner.StartSignals(
                physicalB ?? gradientSquared.Select(v => v / coefficient * 1e9).ToArray(),
                measuredIndices.Select(i => signals[i]).ToArray(),
                measuredIndices.Select(i => ppm[job.Peaks[i].Index - 1]).ToArray(),
                s.MinimumDiffusion, s.MaximumDiffusion, s.GridSize, automaticSupport,
                ScientificReliability.Hash(new { job.RawDataRoot, job.ExperimentNumbers, job.ProcessNumber,
                    job.SampleName }), signals.Length, ct, measuredIndices.Length == 1);
            // SampleColumns records which signal indices were reviewed. Export validation uses
            // them to pair each reviewed signal with its peak.
            review.SampleColumns = measuredIndices;
            // The settings take the review's effective range and bin count, so the first inversion
            // already uses them.
            s.MinimumDiffusion = review.EffectiveMinimumD;
            s.MaximumDiffusion = review.EffectiveMaximumD;
            s.GridSize = review.EffectiveBins;
            if (progress is not null) progress.Report("[ResinAtOnce] " + review.Describe(UiText.Language));
        }
        // The axis is built from the settings and both coefficients. kernelUsed rescales it by
        // finalCoefficient and is then mapped, with the concentration ratio, to molecular
        // quantities.
        var axis = InversionSettings.Axis(s, coefficient, finalCoefficient);
        var kernelUsed = axis.Select(d => d * finalCoefficient).ToArray();
        // The concentration ratio is solute mass over solvent mass when the correction is on, and
        // zero otherwise; 5 mg in 500 mg gives 0.01.
        double effectiveConcentrationMassRatio = s.ApplyConcentrationCorrection
            ? sample.SoluteMassMg / sample.SolventMassMg : 0;
        var mapped = NativeScience.Map(kernelUsed, s, effectiveConcentrationMassRatio);
        SupportPreflightAudit? supportPreflight = null;
        InversionBatch inversions;
        // Without automatic support this loop runs once. With it, each pass inverts, merges the
        // measured distributions and asks the review whether another range is needed; the axis,
        // kernel and mapping are rebuilt before the next pass.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // With a support policy, a preflight over the measured D span (axis × coefficient) is
            // evaluated and must pass Require before every inversion, including repeated passes.
            if (s.SupportPolicy is { } policy)
            {
                var tau = axis.Select(d => d * coefficient).ToArray();
                supportPreflight = InversionSupportPreflight.EvaluateSignals(
                    policy, tau[0], tau[^1], physicalB ?? gradientSquared.Select(v => v / coefficient * 1e9).ToArray(),
                    signals, job.Peaks.Select(p => ppm[p.Index - 1]).ToArray(), ct: ct);
                InversionSupportPreflight.Require(supportPreflight);
                if (progress is not null) progress.Report("[ResinAtOnce] " + supportPreflight.Describe(UiText.Language));
            }
            if (progress is not null)
                progress.Report($"[ResinAtOnce] Inverting {signals.Length} signals · {s.GridSize} bins · " +
                                $"alpha {s.AlphaMode} · {(s.InversionEngine == "api" ? s.InversionMethod : "ResinAtOnce TRAIn")}.");
            // Solve works on the scaled abscissa with the base coefficient and, when present, the
            // physical b values.
            inversions = NativeInversion.Solve(axis, gradientSquared, signals, coefficient, s, ct, physicalB);
            if (review is null) break;
            // Each measured signal's distribution is divided by its own maximum before summing, so
            // every signal weighs equally in the merged shape; maxima of 4 and 0.5 both become
            // peaks of height 1. Signals whose maximum is zero or negative are left out.
            var observedDistribution = new double[axis.Length];
            var lowerEdges = Enumerable.Empty<int>().ToList();
            var upperEdges = Enumerable.Empty<int>().ToList();
            var measuredSupport = axis.Select(d => d * coefficient).ToArray();
            foreach (var measuredIndex in measuredIndices)
            {
                var fit = inversions.Fits[measuredIndex];
                var fitMaximum = fit.Distribution.Max();
                if (fitMaximum <= 0) continue;
                for (var k = 0; k < axis.Length; k++) observedDistribution[k] += fit.Distribution[k] / fitMaximum;
                // Edges are reviewed per signal on the measured D support. The indices of lower-
                // and upper-censored signals go to Observe along with the merged distribution.
                var edgeReview = DistributionSupportReviewService.Evaluate(
                    measuredSupport, fit.Distribution, ct: ct);
                if (edgeReview.LowerCensored) lowerEdges.Add(measuredIndex);
                if (edgeReview.UpperCensored) upperEdges.Add(measuredIndex);
            }
            // The status is converged only when every fit converged. Observe returns whether the
            // review wants another pass.
            var hasNext = AdaptiveDiffusionSupportPlanner.Observe(
                review, measuredSupport,
                observedDistribution, inversions.Fits.All(f => f.Converged) ? "converged" : "not_converged", ct,
                lowerEdges.ToArray(), upperEdges.ToArray());
            if (progress is not null) progress.Report("[ResinAtOnce] " + review.Describe(UiText.Language));
            if (!hasNext) break;
            // The next pass takes the review's updated range and bins. The axis, kernel and
            // mapping are rebuilt so that the solver and the stored state share one grid.
            s.MinimumDiffusion = review.EffectiveMinimumD;
            s.MaximumDiffusion = review.EffectiveMaximumD;
            s.GridSize = review.EffectiveBins;
            axis = InversionSettings.Axis(s, coefficient, finalCoefficient);
            kernelUsed = axis.Select(d => d * finalCoefficient).ToArray();
            mapped = NativeScience.Map(kernelUsed, s, effectiveConcentrationMassRatio);
        }
        // Third integrity check, made after inversion and before results are assembled.
        EnsureExpectedInputs();
        // physicalAxis is b in s/m²: either the explicit values, or the values rebuilt from the
        // scaled abscissa as in the reference step.
        double[] physicalAxis = physicalB ?? gradientSquared.Select(v => v / coefficient * 1e9).ToArray();
        // The acquisition audit ties the frames, b values, calibration profile and expected acqus
        // hashes into each peak's forward model.
        var acquisitionAudit = DiffusionAcquisitionAudit.Capture(
            frameInfos, physicalAxis,
            s.CustomCalibration?.Id ?? (probeName == "TBO"
                ? "TBO_HDO_20260904_temperature_adjusted_v1" : probeName),
            job.SampleName, sample.GradientInput, s.CustomCalibration,
            expectedAcqusHashes, ct);
        var nativePeaks = job.Peaks.Select((p, i) =>
        {
            // Noise is declared unknown, and the text records how the signal was extracted, using
            // the point or windowed-maximum wording according to PeakExtractionMode.
            var forwardNoise = ForwardNoiseModel.Unknown(
                "Native signal divided by observed all-row maxabs; individual/mean and " +
                "shared normalization covariance are not independently supplied. " +
                (s.PeakExtractionMode == "point"
                    ? "Fixed spectral-point extraction."
                    : "Historical maximum within a local window for each acquisition: nonlinear " +
                      "extraction can couple noise, overlap or drift; its physical-response " +
                      "adequacy is not established."), "normalized-response") with
            {
                NormalizationProvenance = "Historical data-dependent maxabs extraction; no " +
                    "external denominator variance/covariance supplied."
            };
            // The forward model pairs measured b with the D support converted to m²/s (axis ×
            // coefficient × 1e-9) and the normalized signal. Every acquisition row is marked
            // response-dependent. ValidateAutomaticSupport later compares these exact arrays.
            var observation = ForwardObservationModel.FromMeasured(physicalAxis,
                axis.Select(d => d * coefficient * 1e-9).ToArray(), signals[i],
                forwardNoise, ct: ct) with
            {
                AcquisitionAudit = acquisitionAudit,
                ResponseDependentSourceIndices = Enumerable.Range(0, physicalAxis.Length).ToArray()
            };
            // Each peak state copies the job peak with its actual ppm. It adds a monoexponential
            // fit on the scaled abscissa, the inversion at the same index, and forward diagnostics
            // of that inversion.
            return new NativePeakState(new AnalysisJobPeak
            {
                Label = p.Label, Index = p.Index, Ppm = ppm[p.Index - 1],
                IncludedInResinSummary = p.IncludedInResinSummary,
                ResponseBasis = p.ResponseBasis, ResinRole = p.ResinRole
            }, "Pico" + (i + 1), signals[i], NativeScience.Fit(gradientSquared, signals[i], false),
                inversions.Fits[i])
            {
                ForwardModel = observation,
                ForwardDiagnostics = ForwardModelDiagnostics.Analyze(
                    observation, inversions.Fits[i].Distribution,
                    inversions.Fits[i].Prediction, inversions.Fits[i].Converged, ct)
            };
        }).ToArray();
        // Inversions that did not converge are reported, but they do not stop the run.
        foreach (var peak in nativePeaks.Where(p => !p.Inversion.Converged))
            if (progress is not null)
                progress.Report("[ResinAtOnce] WARNING: " + peak.Peak.Label +
                                " inversion did not converge: " + peak.Inversion.ExitReason);
        // The calibration row records probe, timing, coefficients, temperatures, calibration and
        // molecular settings, and inversion choices. Small delta is PulseMicroseconds × 2 / 1000,
        // so 1000 µs gives 2 ms; big delta converts seconds to ms. MolecularTemperatureCompatible
        // is true when the output temperature lies within 0.5 K of 293 K.
        var calibrationRow = NativeScience.Row(("ProbeType", probeName),
            ("ProbeSelectionSource", s.ProbeType == "auto" ? "PROBHD" : "configuration"),
            ("PulseProgram", frameInfos[0].PulseProgram),
            ("ExperimentalBigDeltaMs", frameInfos[0].BigDeltaSeconds * 1000),
            ("ExperimentalSmallDeltaMs", frameInfos[0].PulseMicroseconds * 2 / 1000),
            ("BaseDiffusionCoefficient", coefficient),
            ("InternalStandardFactor", factor), ("TemperatureFactor", temp.Factor),
            ("TotalCorrectionFactor", totalFactor), ("FinalDiffusionCoefficient", finalCoefficient),
            ("AcquisitionTemperatureK", temp.SampleK), ("ReferenceTemperatureK", s.ReferenceTemperatureK),
            ("OutputTemperatureK", temp.OutputK), ("TemperatureCorrectionEnabled", s.CorrectTemperature),
            ("TemperatureSource", s.UseAcquisitionTemperature ? "acquisition" : "manual"),
            ("CalibrationMethod", s.CustomCalibration?.Method ?? "reference"),
            ("CalibrationProfileId", s.CustomCalibration?.Id ?? (probeName == "TBO"
                ? "TBO_HDO_20260904_temperature_adjusted_v1" : probeName)),
            ("MolecularCalibration", MolecularCalibration.Resolve(s)),
            ("ConcentrationCorrectionEnabled", s.ApplyConcentrationCorrection),
            ("SoluteToSolventMassRatio", effectiveConcentrationMassRatio),
            ("ViscosityPaS", 0.000584794653074285),
            ("MolecularCalibrationTemperatureK", 293d),
            ("MolecularTemperatureCompatible", Math.Abs(temp.OutputK - 293d) <= 0.5),
            ("InversionEngine", inversions.Engine), ("InversionMethod", inversions.Method),
            ("GridSize", s.GridSize), ("GridSpacing", s.GridSpacing),
            ("AxisConvention", s.InversionAxisMode), ("AlphaMode", s.AlphaMode),
            ("TrainTerminationFactor", s.TrainTerminationFactor),
            ("MolecularValidity",
             "Apparent mass; legacy linear-polymer curve; branched architectures not validated."));
        // Parameter name, model description, equation and concentration fields are added after the
        // row is built.
        calibrationRow["ParameterName"] = InversionSettings.ParameterName(s);
        ProbeLibraryReporting.Stamp(calibrationRow, s.CustomCalibration);
        calibrationRow["MolecularModelDescription"] = MolecularCalibration.Description(s);
        calibrationRow["MolecularModelEquation"] = MolecularCalibration.Equation(s);
        calibrationRow["ConcentrationLaw"] = s.ConcentrationLaw;
        calibrationRow["ConcentrationNu"] = NativeScience.N(s.ConcentrationNu);
        // ConcentrationK holds a number only for the constant law with a value set; otherwise it
        // holds the placeholder k(M).
        calibrationRow["ConcentrationK"] = s.ConcentrationLaw == "constant"
            && s.ConcentrationK is not null ? NativeScience.N(s.ConcentrationK.Value) : "k(M)";
        calibrationRow["ConcentrationParameterSource"] =
            MolecularCalibration.ParameterSource(s);
        calibrationRow["ConcentrationBasis"] =
            "C = m_solute / m_solvent (mg/mg); k signed; exp(+k C^nu)";
        // The drift flag and temperature range come from the temperature plan; the range is the
        // maximum minus the minimum acquisition temperature.
        calibrationRow["ThermalDriftRequiresReview"] = temp.HasThermalDrift ? "1" : "0";
        calibrationRow["TemperatureRangeK"] = NativeScience.N(temp.MaximumK - temp.MinimumK);
        calibrationRow["TemperatureProtocol"] =
            "Empirical Tref/T once; fixed viscosity; not universal eta(T) normalization.";
        calibrationRow["ReferenceCombinationMode"] = combination.Mode;
        calibrationRow["ReferenceContributors"] = combination.Contributors;
        // The row records the local reference count and any transfer.
        InternalReferenceStatus.Stamp(calibrationRow, job.References.Length, job.ReferenceFactorTransfer);
        // Solvers other than TRAIn drop the TRAIn termination factor and record only the
        // parameters their method uses. Doubles use R format so the CSV text parses back to the
        // same value.
        if (!InversionSettings.UsesTrain(s))
        {
            calibrationRow.Remove("TrainTerminationFactor");
            if (InversionSettings.UsesPenalty(s.InversionMethod) && s.AlphaMode == "manual")
                calibrationRow["RegularizationAlpha"] =
                    s.RegularizationAlpha.ToString("R", CultureInfo.InvariantCulture);
            if (InversionSettings.UsesOrder(s.InversionMethod))
                calibrationRow["RegularizationOrder"] = s.RegularizationOrder.ToString(CultureInfo.InvariantCulture);
            if (InversionSettings.UsesSparse(s.InversionMethod))
                calibrationRow["SparsePenalty"] =
                    s.SparsePenalty.ToString("R", CultureInfo.InvariantCulture);
            if (s.InversionMethod is "lowrank_sparse" or "reweighted_lowrank_sparse")
                calibrationRow["LowRankPenalty"] =
                    s.LowRankPenalty.ToString("R", CultureInfo.InvariantCulture);
            if (s.InversionMethod == "palma")
                calibrationRow["EntropyWeight"] =
                    s.EntropyWeight.ToString("R", CultureInfo.InvariantCulture);
            if (s.InversionMethod is "palma" or "omp")
                calibrationRow["NoiseRadius"] = s.NoiseRadius.ToString("R", CultureInfo.InvariantCulture);
            if (s.InversionMethod == "omp")
                calibrationRow["ApiSparsity"] = s.ApiSparsity.ToString(CultureInfo.InvariantCulture);
            if (s.InversionMethod == "curvature_reweighted")
                calibrationRow["OuterIterations"] = s.OuterIterations.ToString(CultureInfo.InvariantCulture);
        }
        // Preflight and automatic support outcomes are added only when those steps ran.
        if (supportPreflight is not null)
        {
            calibrationRow["SupportPreflightProtocol"] = supportPreflight.Protocol;
            calibrationRow["SupportRangeBasis"] = "measured";
            calibrationRow["MinimumMeasuredDiffusion_1e9m2s"] =
                NativeScience.N(supportPreflight.MinimumMeasuredD);
            calibrationRow["MaximumMeasuredDiffusion_1e9m2s"] =
                NativeScience.N(supportPreflight.MaximumMeasuredD);
            calibrationRow["SupportPreflightStatus"] = supportPreflight.Status;
        }
        if (review is not null)
        {
            calibrationRow["AutomaticDiffusionSupportStatus"] = review.Status;
            calibrationRow["AutomaticDiffusionSupportMinimumMeasuredD"] =
                NativeScience.N(review.EffectiveMinimumD);
            calibrationRow["AutomaticDiffusionSupportMaximumMeasuredD"] =
                NativeScience.N(review.EffectiveMaximumD);
            calibrationRow["AutomaticDiffusionSupportBins"] =
                review.EffectiveBins.ToString(CultureInfo.InvariantCulture);
            calibrationRow["AutomaticDiffusionSupportNotice"] =
                review.Describe(UiText.Language);
        }
        // EffectiveInversionSettings snapshots the mutated settings only when automatic support
        // ran. ValidateAutomaticSupport rejects a state that has these settings without a review,
        // and a review without them.
        var state = new NativeRunState(job, temp, coefficient, factor, factorCi, axis, kernelUsed,
            mapped.Item2, mapped.Item1, gradientSquared, gradients,
            frameInfos.Select(a => a.TemperatureK ?? s.ManualTemperatureK).ToArray(), nativePeaks,
            calibrationRow, measuredRows.ToArray(), inversions.Search, physicalB)
        {
            SupportPreflight = supportPreflight,
            ReferenceExtractions = referenceExtractions.Count == 0
                ? null : referenceExtractions.ToArray(),
            AutomaticSupportReview = review,
            EffectiveInversionSettings = review is null ? null : AnalysisRunner.Clone(s)
        };
        return state;

        // Returns one value per frame for a 1-based spectrum index: the largest intensity in a
        // window around that point, clipped to the spectrum and multiplied by the frame's
        // processed scale. The values are then divided by the largest absolute value across
        // frames. Example: center 2 with half-width 3 on 100 points reads points 0 to 5, and
        // values 10, 5, 2 become 1, 0.5, 0.2.
        double[] ExtractSignal(int index, bool reference)
        {
            var center = index - 1;
            if (center < 0 || center >= ppm.Length)
                throw new InvalidDataException("Signal index outside actual spectrum.");
            // References and point mode read a single point; window mode uses PeakHalfWindowPoints
            // on each side.
            var width = reference || s.PeakExtractionMode == "point" ? 0 : s.PeakHalfWindowPoints;
            var values = frames.Select(f => f.Intensity.Skip(Math.Max(0, center - width))
                .Take(Math.Min(ppm.Length - 1, center + width) - Math.Max(0, center - width) + 1).Max()
                * f.ProcessedIntensityScale).ToArray();
            // A scale that is zero, negative, NaN or infinite cannot normalize the signal, so it
            // throws.
            var scale = values.Select(Math.Abs).Max();
            if (!double.IsFinite(scale) || scale <= 0)
                throw new InvalidDataException("Cannot normalize selected signal.");
            return values.Select(v => v / scale).ToArray();
        }

        // True when a shift lies inside a job reference window or the transferred reference
        // window. The half-width is the extraction half-width, with a floor of 0.08 ppm, so a
        // point reference at 4.70 ppm excludes shifts from 4.62 to 4.78.
        bool InInternalWindow(double shift)
        {
            if (job.References.Any(r => Math.Abs(shift - (r.Extraction?.CenterPpm ?? ppm[r.Index - 1])) <=
                    Math.Max(0.08, r.Extraction?.HalfWidthPpm ?? 0)))
                return true;
            return job.ReferenceFactorTransfer is { } transferDecision &&
                Math.Abs(shift - transferDecision.Source.Evidence.Spec.CenterPpm) <=
                Math.Max(0.08, transferDecision.Source.Evidence.Spec.HalfWidthPpm);
        }

        // Marks a calibration-only row with the transfer and zero local references. Without a
        // transfer the row is returned unchanged.
        Dictionary<string, string> Stamp(Dictionary<string, string> row)
        {
            if (job.ReferenceFactorTransfer is not null)
                InternalReferenceStatus.Stamp(row, 0, job.ReferenceFactorTransfer);
            return row;
        }

        // Re-verifies the shared reference inputs, then hashes each acqus file of the experiment
        // expression again. It throws when a path is missing from expectedAcqusHashes, the file is
        // gone, or its SHA-256 differs, compared case-insensitively.
        void EnsureExpectedInputs()
        {
            if (commonReferenceInputs is not null)
                SharedReferenceAttenuation.VerifyInputs(commonReferenceInputs, ct);
            foreach (var number in ExperimentExpression.Parse(sample.ExperimentExpression))
            {
                ct.ThrowIfCancellationRequested();
                var acqus = Path.GetFullPath(Path.Combine(sample.DataRoot,
                    number.ToString(CultureInfo.InvariantCulture), "acqus"));
                if (!expectedAcqusHashes!.TryGetValue(acqus, out var expectedHash) || !File.Exists(acqus) ||
                    !TraceabilityService.ComputeFileSha256(acqus).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Original acquisition metadata changed or is unavailable: " + acqus);
            }
        }
    }

    /// <summary>
    /// Parses a row cell with the invariant culture. A missing key or unparseable text gives NaN,
    /// so callers can filter the result with double.IsFinite.
    /// </summary>
    public static double Read(IReadOnlyDictionary<string, string> row, string key)
        => double.TryParse(row.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture,
            out var v) ? v : double.NaN;

    /// <summary>Recheck the measured curves and audited support-edge review before export.</summary>
    public static void ValidateAutomaticSupport(
        NativeRunState state, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Without a review, the state must show no trace of automatic support: no effective
        // settings, and no automatic support requested when the state has peaks. Calibration-only
        // states have no peaks, so they pass.
        if (state.AutomaticSupportReview is not { } review)
        {
            if (state.EffectiveInversionSettings is not null ||
                (state.Peaks.Length > 0 && state.Job.Settings.AutomaticSupport is not null))
                throw new InvalidDataException("Automatic 1D geometry requires its execution receipt.");
            return;
        }
        // The effective recipe must equal the curated settings with only the range and bins
        // replaced by the review's effective values, compared by hash.
        review.Validate();
        var effective = state.EffectiveInversionSettings ??
            throw new InvalidDataException("Automatic 1D support lacks its effective recipe.");
        var curated = state.Job.Settings;
        AdaptiveDiffusionSupportPlanner.RequireCompatible(curated);
        AdaptiveDiffusionSupportPlanner.RequireCompatible(effective);
        var expected = AnalysisRunner.Clone(curated);
        expected.MinimumDiffusion = review.EffectiveMinimumD;
        expected.MaximumDiffusion = review.EffectiveMaximumD;
        expected.GridSize = review.EffectiveBins;
        // signedKernel repeats Compute's measured support (axis × base coefficient), and
        // physicalBValues repeats its b fallback, so the comparisons below use the same arrays
        // Compute produced.
        var signedKernel = state.Axis.Select(d => d * state.BaseCoefficient).ToArray();
        var physicalBValues = state.BValues ?? state.X
            .Select(v => v / state.BaseCoefficient * 1e9).ToArray();
        var mergedIndices = review.SampleColumns;
        // Any mismatch invalidates the receipt. This covers the settings hash, the job
        // fingerprint, requested against curated range and bins, effective values against the
        // axis, and empty, duplicate or out-of-range sample columns. It also covers a regenerated
        // axis that differs from the stored one, and a reviewed peak whose b, signal or ppm
        // differs from what the review observed.
        var receiptInvalid =
            ScientificReliability.Hash(expected) != ScientificReliability.Hash(effective) ||
            curated.AutomaticSupport is null || effective.AutomaticSupport is null ||
            review.AcquisitionFingerprint != ScientificReliability.Hash(new
            {
                state.Job.RawDataRoot, state.Job.ExperimentNumbers,
                state.Job.ProcessNumber, state.Job.SampleName
            }) ||
            review.RequestedMinimumD != curated.MinimumDiffusion ||
            review.RequestedMaximumD != curated.MaximumDiffusion ||
            review.RequestedBins != curated.GridSize ||
            review.EffectiveBins != state.Axis.Length ||
            review.EffectiveMinimumD != effective.MinimumDiffusion ||
            review.EffectiveMaximumD != effective.MaximumDiffusion ||
            mergedIndices.Length != review.LinearReview.Signals.Length ||
            mergedIndices.Length == 0 || mergedIndices.Distinct().Count() != mergedIndices.Length ||
            mergedIndices.Any(i => i < 0 || i >= state.Peaks.Length) ||
            !state.Axis.SequenceEqual(InversionSettings.Axis(effective, state.BaseCoefficient,
                state.BaseCoefficient * state.ReferenceFactor * state.Temperature.Factor)) ||
            mergedIndices.Where((index, i) => !(physicalBValues.SequenceEqual(
                    review.LinearReview.Signals[i].BSi) &&
                    state.Peaks[index].Signal.SequenceEqual(
                        review.LinearReview.Signals[i].SignedSignal) &&
                    state.Peaks[index].Peak.Ppm ==
                        review.LinearReview.Signals[i].Ppm)).Any();
        if (receiptInvalid)
            throw new InvalidDataException(
                "Automatic 1D receipt, signed observations or effective recipe changed.");
        // Every peak needs a forward model that validates and whose b values, observed signal and
        // D support in m²/s still match the state. It also needs a forward diagnosis that
        // validates.
        foreach (var peak in state.Peaks)
        {
            ct.ThrowIfCancellationRequested();
            var model = peak.ForwardModel ?? throw new InvalidDataException(
                "Automatic 1D results require their measured forward operator.");
            model.Validate();
            if (!model.BDisplaySi.SequenceEqual(physicalBValues) ||
                model.Observed is null || !model.Observed.SequenceEqual(peak.Signal) ||
                !model.MeasuredDSi.SequenceEqual(signedKernel.Select(d => d * 1e-9)))
                throw new InvalidDataException(
                    "Automatic 1D forward metadata no longer matches the measured axis and signed observations.");
            var diagnosis = peak.ForwardDiagnostics ?? throw new InvalidDataException(
                "Automatic 1D results require their forward/residual diagnosis.");
            ForwardModelDiagnostics.Validate(model, peak.Inversion.Distribution,
                peak.Inversion.Prediction, peak.Inversion.Converged, diagnosis, ct);
            // Comparing with != true rejects both false and a missing value.
            if (diagnosis.ForwardPredictionConsistent != true)
                throw new InvalidDataException(
                    "Automatic 1D prediction no longer corresponds to its measured forward operator and amplitudes.");
        }
        // The merged distribution is rebuilt the way Compute's loop built it, with each
        // distribution scaled by its maximum. The negated > 0 test also skips a NaN maximum, and a
        // length change throws.
        var merged = new double[signedKernel.Length];
        foreach (var index in mergedIndices)
        {
            var distribution = state.Peaks[index].Inversion.Distribution;
            if (distribution.Length != merged.Length)
                throw new InvalidDataException("Automatic 1D distribution geometry changed.");
            var indexMaximum = distribution.Max();
            if (!(indexMaximum > 0)) continue;
            for (var k = 0; k < merged.Length; k++) merged[k] += distribution[k] / indexMaximum;
        }
        var recomputed = DistributionSupportReviewService.Evaluate(
            signedKernel, merged, ct: ct);
        // The last iteration's edge review must have hashed the same input as this recomputation,
        // which ties the saved distributions to the recorded stop decision.
        var lastEdge = review.Iterations[^1].Edge;
        if (lastEdge.InputSha256 != recomputed.InputSha256)
            throw new InvalidDataException(
                "Automatic 1D endpoint review no longer matches the saved distributions.");
    }

    /// <summary>
    /// Writes the rows under the union of their keys, as one header line and one line per row.
    /// Cells absent from a row are left empty, and every cell is quoted with Q. An empty list
    /// writes no file. The output is UTF-8 without a byte-order mark.
    /// </summary>
    public static async Task WriteCsv(string folder, string name, IReadOnlyList<Dictionary<string,string>> rows,
        CancellationToken ct)
    {
        if (rows.Count == 0) return;
        var columns = rows.SelectMany(r => r.Keys).Distinct().ToArray();
        var sb = new StringBuilder(string.Join(',', columns.Select(Q)) + "\n");
        foreach (var row in rows) sb.AppendLine(string.Join(',', columns.Select(c => Q(row.GetValueOrDefault(c,"")))));
        await File.WriteAllTextAsync(Path.Combine(folder, name), sb.ToString(), new UTF8Encoding(false), ct);
    }

    /// <summary>
    /// Validates the state, then writes the CSV and JSON result set into folder. choices holds a
    /// 1-based component per peak, with 0 or null meaning automatic; inclusion overrides each
    /// peak's resin-summary flag; exclusion supplies the reason text for excluded peaks.
    /// </summary>
    public static async Task ExportAsync(NativeRunState state, string folder,
        int[]? choices, bool[]? inclusion, string? exclusion, CancellationToken ct)
    {
        // All validation runs before the folder is created or any file is written.
        NativeMonoRevision.Validate(state, ct);
        ValidateAutomaticSupport(state, ct);
        if (state.Job.ReferenceFactorTransfer is { } executedTransfer)
            executedTransfer.Validate();
        Directory.CreateDirectory(folder);
        // Export uses the effective recipe when automatic support changed it, and the job's
        // settings otherwise.
        var s = state.EffectiveInversionSettings ?? state.Job.Settings;
        var temp = state.Temperature;
        // total equals the reference factor times the temperature factor, the same product used
        // for finalCoefficient in Compute.
        var total = state.ReferenceFactor * temp.Factor;
        // For the censored valley-basin protocol, support reviews are recomputed for every peak
        // distribution and attached to a copy of the state. That copy is what gets serialized and
        // written below.
        if (s.ComponentSeparationProtocol == "valley-basin-native-v2-censored")
        {
            var measuredD = state.Axis.Select(d => d * state.BaseCoefficient).ToArray();
            state = state with
            {
                DistributionSupportReviews = state.Peaks.Select(
                    p => DistributionSupportReviewService.Evaluate(measuredD, p.Inversion.Distribution,
                        state.Mass, ct)).ToArray()
            };
        }
        var concentrationMassRatio = s.ApplyConcentrationCorrection
            ? state.Job.Mass.SoluteMg / state.Job.Mass.SolventMg : 0;
        var contractEntries = new List<ResinDistributionContractEntry>();
        List<Dictionary<string,string>> summary = [], global = [], components = [], diagnostics = [], selection = [];
        // One distribution row per axis point, holding the observed, infinite-dilution and mass
        // values and the sum over peaks. Per-peak columns are added in the loop.
        var dist = Enumerable.Range(0, state.Axis.Length).Select(i => NativeScience.Row(
            ("KernelAxis", state.Axis[i]), ("ObservedDiffusion_1e9m2s", state.Observed[i]),
            ("InfiniteDilutionDiffusion_1e9m2s", state.Infinite[i]), ("MolecularWeightDa", state.Mass[i]),
            ("TotalDistribution", state.Peaks.Sum(p => p.Inversion.Distribution[i])))).ToArray();
        // The component distribution rows copy these rows without the total column.
        var cdist = dist.Select(r => r.Where(p => p.Key != "TotalDistribution").ToDictionary(
            p => p.Key, p => p.Value)).ToArray();
        // One attenuation row per acquisition, holding the gradient fraction, its square and the
        // temperature.
        var attenuation = Enumerable.Range(0, state.X.Length).Select(i => NativeScience.Row(
            ("ExperimentNumber", state.Job.ExperimentNumbers[i]), ("GradientFraction", state.Gradients[i]),
            ("GradientSquared", state.Gradients[i] * state.Gradients[i]),
            ("AcquisitionTemperatureK", state.Temperatures[i]))).ToArray();
        // When b values exist, in the state or in the first peak with a forward model, they are
        // added in both s/m² and s/mm²; 2e9 s/m² becomes 2000 s/mm².
        if ((state.BValues ?? state.Peaks.FirstOrDefault(p => p.ForwardModel is not null)
            ?.ForwardModel?.BDisplaySi) is { } physicalB)
            for (var i = 0; i < physicalB.Length; i++)
            {
                attenuation[i]["KernelAbscissa"] = NativeScience.N(state.X[i]);
                attenuation[i]["B_s_m2"] = NativeScience.N(physicalB[i]);
                attenuation[i]["B_s_mm2"] = NativeScience.N(physicalB[i] / 1E6);
            }
        var inversionRows = new List<Dictionary<string,string>>();
        var alphaRows = new List<Dictionary<string,string>>();
        for (var i = 0; i < state.Peaks.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var peak = state.Peaks[i];
            // q turns the monoexponential decay into corrected D through the base coefficient and
            // the total factor.
            var d = peak.Inversion.Distribution; var m = peak.Mono; var q = m.Decay * state.BaseCoefficient * total;
            // The half-width adds the fit interval and the relative reference interval in
            // quadrature. Example: a fit term of 0.02, q of 0.5 and a relative reference interval
            // of 0.05 give sqrt(0.02² + 0.025²) ≈ 0.032.
            var half = Math.Sqrt(Math.Pow(1.96 * m.DecaySE * state.BaseCoefficient * total, 2) +
                Math.Pow(q * state.ReferenceCI / state.ReferenceFactor, 2));
            // A finite half-width maps q, q − half (kept above a tiny positive floor) and q + half
            // together. Otherwise only q is mapped and the two bound slots are NaN. Item1 holds
            // molecular weights and Item2 holds infinite-dilution D.
            var ci = double.IsFinite(half) ? default :
                NativeScience.Map(new[]{q}, s, concentrationMassRatio);
            var lo = double.IsFinite(half) ? NativeScience.Map(new[]{q, Math.Max(q - half, 2.220446049250313e-16), q + half}, s, concentrationMassRatio) :
                (new[]{ci.Item1[0], double.NaN, double.NaN}, new[]{ci.Item2[0], double.NaN, double.NaN});
            // The mapped q + half entry feeds the Lower radius and mass columns, and q − half
            // feeds the Upper ones. MeasuredDiffusion removes both factors from q, while
            // ReferenceCorrectedD removes only the temperature factor. Inclusion follows the
            // caller's array when one is given, and the saved peak flag otherwise.
            var row = NativeScience.Row(("PeakNumber", i + 1), ("PeakLabel", peak.Peak.Label),
                ("ChemicalShiftPpm", peak.Peak.Ppm), ("AverageObservedDiffusion_1e9m2s", q),
                ("AverageObservedDiffusionCI95_1e9m2s", half),
                ("AverageInfiniteDilutionDiffusion_1e9m2s", lo.Item2[0]),
                ("AverageHydrodynamicRadiusAngstrom", NativeScience.Radius(lo.Item2[0], temp.OutputK)),
                ("AverageHydrodynamicRadiusLowerAngstrom", NativeScience.Radius(lo.Item2[2], temp.OutputK)),
                ("AverageHydrodynamicRadiusUpperAngstrom", NativeScience.Radius(lo.Item2[1], temp.OutputK)),
                ("AverageMolecularWeightDa", lo.Item1[0]), ("AverageMolecularWeightLowerDa", lo.Item1[2]),
                ("AverageMolecularWeightUpperDa", lo.Item1[1]), ("MonoexponentialR2", m.R2),
                ("IncludedInResinSummary", inclusion?[i] ?? peak.Peak.IncludedInResinSummary),
                ("ResinSummaryExclusionReason", (inclusion?[i] ?? peak.Peak.IncludedInResinSummary)
                    ? "" : exclusion ?? "Independent signal: excluded by saved user decision"),
                ("MeasuredDiffusion_1e9m2s", q / total), ("ReferenceCorrectedD_1e9m2s", q / temp.Factor),
                ("AttenuationDecayRate", m.Decay), ("InversionEngine", state.Calibration["InversionEngine"]),
                ("InversionMethod", state.Calibration["InversionMethod"]),
                ("RegularizationAlpha", peak.Inversion.Alpha),
                ("InversionConverged", peak.Inversion.Converged),
                ("InversionExitReason", peak.Inversion.ExitReason));
            // Distribution statistics from the full inversion are written into the row, followed
            // by the whole-signal monoexponential keys.
            foreach (var stat in NativeScience.Statistics(d, state.Observed, state.Infinite, state.Mass,
                         temp.OutputK, peak.Peak.ResponseBasis)) row[stat.Key] = stat.Value;
            row["WholeSignalMeasuredDiffusion_1e9m2s"] = NativeScience.N(q / total);
            row["ResinSignalRole"] = peak.Peak.ResinRole;
            row["GlobalMonoexponentialD_1e9m2s"] = NativeScience.N(q);
            row["GlobalMonoexponentialMWDa"] = NativeScience.N(lo.Item1[0]);
            row["GlobalMonoexponentialR2"] = NativeScience.N(m.R2);
            NativeMonoRevision.Stamp(row, peak);
            ScientificResultPolicy.Apply(row);
            // global receives a copy made before component handling. Selected-component values
            // written into row later therefore reach the summary but not the global table.
            global.Add(new(row));
            // A contract entry records the whole-signal distribution with the row's eligibility
            // and state, q and the mapped mass.
            contractEntries.Add(ResinDistributionContractArchive.Create(state, peak, i + 1,
                d, null, ScientificResultPolicy.Eligible(row),
                row.GetValueOrDefault("ScientificResultState", ""), q, lo.Item1[0], ct));
            if (s.ComponentsEnabled)
            {
                // Components are separated on the distribution over observed D. A component counts
                // as eligible only when the separator marks it so and the peak inversion
                // converged.
                var sep = NativeComponents.Separate(d, state.Observed, s.MaximumGaussianComponents, ct,
                    s.ComponentSeparationProtocol);
                var parts = sep.Components;
                var eligible = Enumerable.Range(0, parts.Length)
                    .Where(k => parts[k].Eligible && peak.Inversion.Converged).ToArray();
                // A positive choice is 1-based, so 2 selects index 1. Otherwise the eligible
                // component with the largest assigned area is chosen, or −1 when none is eligible.
                // A manual choice that is not eligible throws.
                var requested = choices?[i] ?? 0;
                var selected = requested > 0
                    ? requested - 1
                    : eligible.OrderByDescending(k => parts[k].Assigned.Sum()).FirstOrDefault(-1);
                if (requested > 0 && !eligible.Contains(selected))
                    throw new InvalidOperationException("The selected component is unresolved, at a boundary or outside this signal.");
                // rms compares the signal with the Gaussian sum passed through the exp(−x·axis)
                // kernel, scaled per row by flow factors when present. It is the root mean square
                // over acquisitions.
                var rms = Math.Sqrt(state.X.Select((v, j) =>
                    Math.Pow((peak.FlowRowFactors?[j] ?? 1) * Enumerable.Range(0, state.Axis.Length).Sum(k =>
                        Math.Exp(-v * state.Axis[k]) * parts.Sum(c => c.Gaussian[k]))
                        - peak.Signal[j], 2)).Average());
                // Unresolved modes are checked first, then a relative Gaussian error above 0.2;
                // otherwise the basins count as resolved.
                var status = sep.Unresolved > 0
                    ? "Possible overlapping modes / component limit; separation unresolved"
                    : sep.Error > 0.2 ? "Resolved basins; Gaussian approximation inadequate"
                    : "Resolved basins; descriptive Gaussian fits, not chemical identities";
                // This is the share of distribution area held by boundary components; a boundary
                // area of 0.3 out of a total of 1.5 gives 0.2.
                var boundaryFraction = parts.Where(c => c.Boundary).Sum(c => c.Assigned.Sum()) /
                    d.Sum();
                // One diagnostics row per peak. TRAIn RMS is the residual norm divided by the
                // square root of the acquisition count.
                diagnostics.Add(NativeScience.Row(("PeakNumber", i + 1), ("PeakLabel", peak.Peak.Label),
                    ("GaussianComponentCount", parts.Length), ("DetectedModeCount", sep.Detected),
                    ("GaussianRelativeError", sep.Error), ("TRAInSignalRms", peak.Inversion.ResidualNorm / Math.Sqrt(state.X.Length)),
                    ("GaussianSignalRms", rms), ("ComponentStatus", status),
                    ("BoundaryComponentCount", parts.Count(c => c.Boundary)),
                    ("BoundarySignalFraction", boundaryFraction),
                    ("UnresolvedInteriorModeCount", sep.Unresolved)));
                if (sep.Protocol is not null) diagnostics[^1]["ComponentSeparationProtocol"] = sep.Protocol;
                for (var k = 0; k < parts.Length; k++)
                {
                    var part = parts[k]; var cs = NativeScience.Statistics(part.Assigned, state.Observed, state.Infinite, state.Mass, temp.OutputK, peak.Peak.ResponseBasis);
                    // For boundary components, numeric mass, sigma, PDI, primary and
                    // component-average statistics become NaN. Cells that are not numeric are left
                    // as they are.
                    if (part.Boundary)
                        foreach (var key in cs.Keys.Where(k => k.StartsWith("Primary") || k.Contains("MolecularWeight") ||
                                 k.StartsWith("Sigma") || k.StartsWith("MatlabLog") || k == "PDI" ||
                                 k.StartsWith("ComponentAverage") || k == "ComponentRhAngstrom").ToArray())
                            if (double.TryParse(cs[key], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                cs[key] = "NaN";
                    // Component fields are written over the statistics. IsPrincipalComponent
                    // repeats the automatic choice regardless of any manual selection. The basin
                    // limits are observed D at the component's lower and upper indices.
                    foreach (var stat in NativeScience.Row(("SourcePeakNumber", i + 1), ("SourcePeakLabel", peak.Peak.Label),
                        ("PeakLabel", peak.Peak.Label + " / C" + (k + 1)), ("PeakNumber", k + 1),
                        ("ChemicalShiftPpm", peak.Peak.Ppm), ("ComponentNumber", k + 1),
                        ("ComponentSignalFraction", part.Assigned.Sum() / d.Sum()),
                        ("IsBoundaryComponent", part.Boundary),
                        ("ComponentEligibleForSummary", part.Eligible),
                        ("IsPrincipalComponent", k == eligible.OrderByDescending(j => parts[j].Assigned.Sum()).FirstOrDefault(-1)),
                        ("GaussianLog10DCenter", part.Center), ("GaussianLog10DWidth", part.Width),
                        ("GaussianRelativeError", sep.Error), ("GaussianSignalRms", rms),
                        ("ComponentStatus", part.Boundary
                            ? "Unresolved boundary signal; not a molecular component" : status),
                        ("ComponentAssignmentMethod", "valley-basin-native-v1"),
                        ("ComponentBasinLowerD_1e9m2s", state.Observed[part.Lower]),
                        ("ComponentBasinUpperD_1e9m2s", state.Observed[part.Upper]))) cs[stat.Key] = stat.Value;
                    // With a named protocol, each component gets its own support review and
                    // censoring flags, and the assignment method is replaced by the protocol name.
                    if (sep.Protocol is not null)
                    {
                        var review = DistributionSupportReviewService.Evaluate(
                            state.Axis.Select(axisValue => axisValue * state.BaseCoefficient).ToArray(),
                            part.Assigned, state.Mass, ct);
                        cs["ComponentAssignmentMethod"] = sep.Protocol;
                        cs["ComponentObservedSupportStatus"] = review.Status;
                        cs["ComponentLowerCensored"] = review.LowerCensored ? "1" : "0";
                        cs["ComponentUpperCensored"] = review.UpperCensored ? "1" : "0";
                        cs["ComponentMappedAmplitudeFraction"] =
                            review.MappedAmplitudeFraction is { } mapped ? NativeScience.N(mapped) : "NaN";
                    }
                    // DistributionResultEligible is forced to 0 before the policy runs when the
                    // component is ineligible or the inversion did not converge.
                    // ComponentEligibleForSummary is written again after the policy runs, as 1 or
                    // 0.
                    cs["InversionConverged"] = peak.Inversion.Converged ? "1" : "0";
                    cs["ResinSignalRole"] = peak.Peak.ResinRole;
                    cs["IncludedInResinSummary"] = row["IncludedInResinSummary"];
                    cs["ResinSummaryExclusionReason"] = row["ResinSummaryExclusionReason"];
                    if (!part.Eligible || !peak.Inversion.Converged)
                        cs["DistributionResultEligible"] = "0";
                    ScientificResultPolicy.Apply(cs);
                    cs["ComponentEligibleForSummary"] =
                        part.Eligible && peak.Inversion.Converged ? "1" : "0";
                    NativeMonoRevision.Stamp(cs, peak);
                    components.Add(cs);
                    // Each component gets its own contract entry with its component number, and
                    // with no whole-signal scalars.
                    contractEntries.Add(ResinDistributionContractArchive.Create(state, peak,
                        i + 1, part.Assigned, k + 1, ScientificResultPolicy.Eligible(cs),
                        cs.GetValueOrDefault("ScientificResultState", ""), null, null, ct));
                    // The Assigned and Gaussian curves go into the component distribution table,
                    // keyed by peak suffix and component number.
                    for (var z = 0; z < d.Length; z++)
                    {
                        cdist[z]["Assigned_" + peak.Suffix + "_C" + (k + 1)] = NativeScience.N(part.Assigned[z]);
                        cdist[z]["Gaussian_" + peak.Suffix + "_C" + (k + 1)] = NativeScience.N(part.Gaussian[z]);
                    }
                    // The selected component's statistics replace the row's distribution values,
                    // and its component averages become the row's average D, radius and mass.
                    if (k == selected)
                    {
                        foreach (var stat in NativeScience.Statistics(part.Assigned, state.Observed, state.Infinite, state.Mass, temp.OutputK, peak.Peak.ResponseBasis)) row[stat.Key] = stat.Value;
                        row["AverageObservedDiffusion_1e9m2s"] = cs["ComponentAverageD_1e9m2s"];
                        row["AverageInfiniteDilutionDiffusion_1e9m2s"] = cs["ComponentAverageDinf_1e9m2s"];
                        row["AverageHydrodynamicRadiusAngstrom"] = cs["ComponentRhAngstrom"];
                        row["AverageMolecularWeightDa"] = cs["WeightAverageMolecularWeightDa"];
                    }
                }
                // The global monoexponential keys are rewritten after the component statistics, so
                // they keep the whole-signal values.
                row["GlobalMonoexponentialD_1e9m2s"] = NativeScience.N(q);
                row["GlobalMonoexponentialMWDa"] = NativeScience.N(lo.Item1[0]);
                row["GlobalMonoexponentialR2"] = NativeScience.N(m.R2);
                // SelectedComponentNumber is 0 when nothing was selected. The policy distinguishes
                // unresolved modes, only boundary components, principal area and a manual choice.
                row["SelectedComponentNumber"] = (selected + 1).ToString();
                row["SelectedComponentSignalFraction"] = selected < 0 ? "NaN" :
                    NativeScience.N(parts[selected].Assigned.Sum() / d.Sum());
                row["ComponentAssignmentVersion"] = "native-2";
                row["ComponentSelectionPolicy"] = selected < 0
                    ? (sep.Unresolved > 0 ? "global-unresolved" : "unresolved-boundary")
                    : requested == 0 ? "principal-area" : "manual";
                row["BoundarySignalFraction"] = NativeScience.N(boundaryFraction);
                row["BoundaryComponentCount"] = parts.Count(c => c.Boundary).ToString();
                row["GaussianComponentCount"] = parts.Length.ToString();
                row["ComponentStatus"] = status;
                // When a component was selected or no mode was unresolved, the whole-signal
                // intervals and fit quality are set to NaN, and ComponentMeasuredDiffusion removes
                // total from the row's average D.
                if (selected >= 0 || sep.Unresolved == 0)
                {
                    foreach (var key in new[]{"AverageObservedDiffusionCI95_1e9m2s",
                        "AverageHydrodynamicRadiusLowerAngstrom","AverageHydrodynamicRadiusUpperAngstrom",
                        "AverageMolecularWeightLowerDa","AverageMolecularWeightUpperDa",
                        "MonoexponentialR2","AttenuationDecayRate"}) row[key]="NaN";
                    // Do not retain a complete-signal scalar under an unresolved status.
                    if (selected<0) foreach (var key in row.Keys.Where(k=>
                        k.StartsWith("Average")||k.StartsWith("Primary")||k.Contains("MolecularWeight")||
                        k.StartsWith("Sigma")||k.StartsWith("MatlabLog")||k=="PDI").ToArray())
                            if (double.TryParse(row[key],NumberStyles.Float,CultureInfo.InvariantCulture,out _)) row[key]="NaN";
                    row["ComponentMeasuredDiffusion_1e9m2s"] = NativeScience.N(Read(row,
                        "AverageObservedDiffusion_1e9m2s") / total);
                }
                // The selection table records the requested and applied component and the
                // resin-summary decision for each peak.
                selection.Add(NativeScience.Row(("PeakNumber", i + 1), ("RequestedComponent", requested),
                    ("SelectedComponentNumber", selected + 1), ("Policy", row["ComponentSelectionPolicy"]),
                    ("IncludedInResinSummary", row["IncludedInResinSummary"]),
                    ("ResinSummaryExclusionReason", row["ResinSummaryExclusionReason"])));
            }
            // The scientific policy is applied again after component handling, and then the row
            // joins the summary.
            ScientificResultPolicy.Apply(row);
            summary.Add(row);
            // These are the per-peak distribution and attenuation columns: signal, inversion
            // prediction and monoexponential prediction for each acquisition.
            for (var k = 0; k < d.Length; k++) dist[k]["Distribution_" + peak.Suffix] = NativeScience.N(d[k]);
            for (var k = 0; k < state.X.Length; k++)
            {
                attenuation[k]["Signal_" + peak.Suffix] = NativeScience.N(peak.Signal[k]);
                attenuation[k]["Fit_" + peak.Suffix] = NativeScience.N(peak.Inversion.Prediction[k]);
                attenuation[k]["MonoFit_" + peak.Suffix] = NativeScience.N(m.Prediction[k]);
            }
            // Inversion diagnostics per peak; the Nnls fields are null when no NNLS diagnostics
            // exist.
            inversionRows.Add(NativeScience.Row(("PeakNumber", i + 1),
                ("Method", state.Calibration["InversionMethod"]),
                ("ParameterName", peak.Inversion.ParameterName),
                ("Alpha", peak.Inversion.Alpha), ("Iterations", peak.Inversion.Iterations),
                ("Converged", peak.Inversion.Converged), ("ExitReason", peak.Inversion.ExitReason),
                ("ResidualNorm", peak.Inversion.ResidualNorm), ("PenaltyNorm", peak.Inversion.PenaltyNorm),
                ("NoiseLevel", peak.Inversion.NoiseLevel),
                ("NnlsTolerance", peak.Inversion.NnlsDiagnostics?.Tolerance),
                ("NnlsIterations", peak.Inversion.NnlsDiagnostics?.OuterIterations)));
            // Alpha candidates per peak. Selected marks exact equality with the chosen alpha.
            foreach (var cand in state.AlphaSearch[i])
                alphaRows.Add(NativeScience.Row(("PeakNumber", i + 1), ("Alpha", cand.Alpha),
                    ("ResidualNorm", cand.Residual), ("PenaltyNorm", cand.Penalty),
                    ("Converged", cand.Converged), ("Curvature", cand.Curvature),
                    ("Selected", cand.Alpha == peak.Inversion.Alpha)));
        }
        // Rows are annotated with resin scope through their peak-number key; component rows use
        // their source peak.
        summary = ConvertResin(summary, "PeakNumber");
        global = ConvertResin(global, "PeakNumber");
        components = ConvertResin(components, "SourcePeakNumber");
        // Every exported row and the calibration row record the local reference count and any
        // transfer.
        foreach (var row in summary.Concat(global).Concat(components))
            InternalReferenceStatus.Stamp(row, state.Job.References.Length,
                state.Job.ReferenceFactorTransfer);
        InternalReferenceStatus.Stamp(state.Calibration, state.Job.References.Length,
            state.Job.ReferenceFactorTransfer);
        // The sample summaries are built from the annotated summary and global rows. Tables with
        // no rows produce no file.
        await WriteCsv(folder, "resumen_picos.csv", summary, ct);
        await WriteCsv(folder, "resumen_picos_global.csv", global, ct);
        await WriteCsv(folder, "resumen_muestra.csv", [SampleSummary(state, summary)], ct);
        await WriteCsv(folder, "resumen_muestra_global.csv", [SampleSummary(state, global)], ct);
        await WriteCsv(folder, "calibracion_difusion.csv", [state.Calibration], ct);
        await WriteCsv(folder, "patrones_internos.csv", state.References, ct);
        await WriteCsv(folder, "distribuciones.csv", dist, ct);
        await WriteCsv(folder, "atenuaciones.csv", attenuation, ct);
        await WriteCsv(folder, "componentes_gaussianos.csv", components, ct);
        await WriteCsv(folder, "diagnostico_componentes.csv", diagnostics, ct);
        // The component distribution table is written only when components are enabled.
        if (s.ComponentsEnabled) await WriteCsv(folder, "distribuciones_componentes.csv", cdist, ct);
        // The contract archive stores the reference, temperature and total factors together with
        // every entry collected in the loop.
        await new ResinDistributionContractArchive
        {
            ReferenceFactor = state.ReferenceFactor, TemperatureFactor = temp.Factor,
            TotalFactor = total, Entries = [.. contractEntries]
        }.SaveAsync(folder, ct);
        await WriteCsv(folder, "seleccion_componentes.csv", selection, ct);
        await WriteCsv(folder, "inversion_diagnostics.csv", inversionRows, ct);
        await WriteCsv(folder, "alpha_search.csv", alphaRows, ct);
        await WriteCsv(folder, "temperaturas.csv", Enumerable.Range(0,state.X.Length).Select(i=>NativeScience.Row(
            ("ExperimentNumber", state.Job.ExperimentNumbers[i]), ("AcquisitionTemperatureK", state.Temperatures[i]),
            ("ReferenceTemperatureK", s.ReferenceTemperatureK), ("TemperatureCorrectionFactor", temp.Factor))).ToArray(), ct);
        // The full state is serialized with StateOptions, which allow NaN and infinity literals
        // such as a NaN reference interval.
        await File.WriteAllTextAsync(Path.Combine(folder,"native_results.json"),
            System.Text.Json.JsonSerializer.Serialize(state,StateOptions),ct);
        // Each optional audit file is written with its hash only when its part of the run exists.
        if (state.AutomaticSupportReview is { } automaticSupport)
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(folder, "automatic_diffusion_support.json"), automaticSupport, ct);
        if (state.Job.ReferenceFactorTransfer is { } referenceTransfer)
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(folder, "reference_factor_transfer.json"), referenceTransfer, ct);
        if (state.SupportPreflight is { } supportPreflight)
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(folder, "support_preflight.json"), supportPreflight, ct);
        if (state.DistributionSupportReviews is not null)
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(folder, "distribution_support_review.json"), new
                {
                    reviewSchema = "resinatonce.distribution-support-review.v1",
                    detector = "observed-mesh-closure-v1",
                    peaks = state.DistributionSupportReviews.Select((review, i) =>
                        new { peakNumber = i + 1, peakLabel = state.Peaks[i].Peak.Label,
                            review })
                }, ct);
        if (state.ReferenceExtractions is not null)
            await TraceabilityService.WriteJsonAndHashAsync(
                Path.Combine(folder, "reference_extraction.json"),
                state.ReferenceExtractions, ct);
        // The forward-noise archive is saved only when at least one peak has a forward model.
        if (state.Peaks.Any(p => p.ForwardModel is not null))
            await ResinForwardNoiseArchive.Create(state).SaveAsync(folder, ct);
        // The provenance records the engine, method, effective settings, file hashes of the solver
        // assemblies, and per-peak inversion diagnostics; a non-finite alpha is written as null.
        var inversionProvenance = new
        {
            viewerVersion = "0.51.71",
            inversionEngine = state.Calibration["InversionEngine"],
            inversionMethod = state.Calibration["InversionMethod"],
            raaTrainAssemblySha256 = TraceabilityService.ComputeFileSha256(typeof(NativeTrain).Assembly.Location),
            mathNetSha256 = TraceabilityService.ComputeFileSha256(typeof(DiffusionInversion.Solvers).Assembly.Location),
            matlabSourceCommit = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0",
            effectiveSettings = s,
            peaks = state.Peaks.Select(p => new {
                peak = p.Peak.Label,
                apiDiagnostics = p.Inversion.ApiDiagnostics,
                apiObjective = p.Inversion.ApiObjective,
                representation = p.Inversion.Representation,
                regularizationName = p.Inversion.ParameterName,
                regularizationAlpha = double.IsFinite(p.Inversion.Alpha) ? (double?)p.Inversion.Alpha : null,
                converged = p.Inversion.Converged,
                exitReason = p.Inversion.ExitReason,
                nnlsDiagnostics = p.Inversion.NnlsDiagnostics,
                weightsAndScalingSource = p.Inversion.InputNormalizationScale
            })
        };
        // When the first peak carries a mono revision, the provenance is wrapped in an envelope
        // naming the parent state and run. Otherwise it is written directly.
        var inherited = state.Peaks.FirstOrDefault()?.MonoRevision;
        if (inherited is not null)
            await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "inversion_provenance.json"),
                new { schema = "pelbetor.inherited-inversion-mono-export.v1",
                    viewerVersion = 0, resinAtOnceAssemblySha256 = 0,
                    inheritedParentStateSha256 = inherited.ParentStateSha256,
                    inheritedParentRunId = inherited.ParentRunId,
                    inheritedProtocol = inherited.Protocol,
                    inheritedArtifact = "Pinned parent native state and its original inversion_provenance.json; "
                                     + "weights, prediction and inversion diagnostics retained unchanged.",
                    currentProcessingRole = "Exporter of a mono-only derivative, not the assembly "
                                          + "asserted to have solved the inherited inversion.",
                    inversionProvenance }, ct);
        else await TraceabilityService.WriteJsonAndHashAsync(Path.Combine(folder, "inversion_provenance.json"),
            inversionProvenance, ct);

        // Builds a table over the union of the row keys, annotates it with the job peaks by
        // numberKey, and converts the rows back to dictionaries.
        List<Dictionary<string, string>> ConvertResin(List<Dictionary<string, string>> rows, string numberKey) =>
            ResinScope.Annotate(new CsvTable(rows.SelectMany(r => r.Keys).Distinct().ToArray(), rows),
                state.Job.Peaks, numberKey).Rows.Select(r => r.ToDictionary()).ToList();
    }

    /// <summary>
    /// Builds a one-row sample summary from per-peak rows. Included rows pass ResinSummary;
    /// selected rows are also eligible under the result policy; descriptors are eligible for
    /// descriptor properties. Independent signals are the rows not included, and blocked ones are
    /// included but not eligible.
    /// </summary>
    private static Dictionary<string,string> SampleSummary(NativeRunState state, List<Dictionary<string,string>> rows)
    {
        var included = rows.Where(ResinSummary.IsIncluded).ToArray();
        var selected = included.Where(ScientificResultPolicy.Eligible).ToArray();
        var descriptors = included.Where(ScientificResultPolicy.DescriptorEligible).ToArray();
        var t = state.Temperature;
        // Separate mean  of the included per-peak means (which already carry the user's
        // method, component and flow weighting) from the SD OF those values across peaks.
        // That SD is PEAK-TO-PEAK SCATTER, not an uncertainty or a confidence interval.
        var result = NativeScience.Row(
            ("Sample", state.Job.SampleName), ("ProbeType", state.Calibration["ProbeType"]),
            ("PulseProgram", state.Calibration["PulseProgram"]),
            ("PeakCount", rows.Count), ("IncludedSignalCount", selected.Length),
            ("IndependentSignalCount", rows.Count - included.Length),
            ("BlockedSignalCount", included.Length - selected.Length),
            ("DescriptorSignalCount", descriptors.Length),
            ("DescriptorBlockedSignalCount", included.Length - descriptors.Length),
            ("ResponseUnknownSignalCount", included.Count(r =>
                r.GetValueOrDefault("SignalResponseBasis") == "unknown")),
            ("AcquisitionTemperatureK", t.SampleK),
            ("MinimumTemperatureK", t.MinimumK),
            ("MaximumTemperatureK", t.MaximumK),
            ("TemperatureRangeK", t.MaximumK - t.MinimumK),
            ("ReferenceTemperatureK", state.Job.Settings.ReferenceTemperatureK),
            ("InternalStandardCorrectionFactor", state.ReferenceFactor),
            ("InternalStandardFactorCI95", state.ReferenceCI),
            ("TemperatureCorrectionFactor", t.Factor),
            ("DiffusionCorrectionFactor", state.ReferenceFactor * t.Factor),
            ("CorrectionFactorCI95", state.ReferenceCI * t.Factor),
            ("PropertyEstimator", "Per-property eligibility: descriptive D/Rh and coordinate modes; " +
             "molecular distribution Mw requires a declared response. Between-signal SD is not a CI."));
        // Mean, SD, minimum and maximum of average D, radius and mass across peaks, written under
        // the output column names.
        foreach (var field in new[] { ("AverageObservedDiffusion_1e9m2s","Dav_1e9m2s","DavStandardDeviation_1e9m2s","DavMinimum_1e9m2s","DavMaximum_1e9m2s"),
                ("AverageHydrodynamicRadiusAngstrom","RhAngstrom","RhStandardDeviationAngstrom","RhMinimumAngstrom","RhMaximumAngstrom"),
                ("AverageMolecularWeightDa","MWavDa","MWavStandardDeviationDa","MWavMinimumDa","MWavMaximumDa") })
        {
            var (mean, sd, mn, mx, n) = S(field.Item1);
            result[field.Item2] = NativeScience.N(mean); result[field.Item3] = NativeScience.N(sd);
            result[field.Item4] = NativeScience.N(mn); result[field.Item5] = NativeScience.N(mx);
        }

        // The spread statistics also report how many finite values contributed.
        foreach (var field in new[] { "SigmaLogDa", "SigmaLogRelative", "SigmaNumberDa", "SigmaNumberRelative",
            "MatlabLogPDI", "SigmaLogFilteredDa", "SigmaLogFilteredRelative", "MatlabLogFilteredPDI",
            "SigmaLogFilteredSignalFraction" })
        {
            var (mean, sd, _, _, n) = S(field);
            result[field] = NativeScience.N(mean);
            result[field+"Std"] = NativeScience.N(sd);
            result[field+"Count"] = n.ToString();
        }

        // For the primary-peak radius, the mean in nm is multiplied by 10 to give Å, so 1.5 nm
        // gives 15 Å.
        result["PDI"] = NativeScience.N(S("PDI").Mean);
        result["PDIStandardDeviation"] = NativeScience.N(S("PDI").StdDev);
        result["PrimaryPeakMeanMolecularWeightDa"] = NativeScience.N(S("PrimaryMolecularWeightDa").Mean);
        result["PrimaryPeakStdMolecularWeightDa"] = NativeScience.N(S("PrimaryMolecularWeightDa").StdDev);
        result["PrimaryPeakMeanDiffusion_1e9m2s"] = NativeScience.N(S("PrimaryObservedDiffusion_1e9m2s").Mean);
        result["PrimaryPeakMeanRhAngstrom"] = NativeScience.N(10 * S("PrimaryHydrodynamicRadiusNm").Mean);
        result["MeanMonoexponentialR2"] = NativeScience.N(S("MonoexponentialR2").Mean);
        result["SigmaLogRelativeThreshold"] = "0.01";
        // With components enabled, the distinct selection policies of the eligible rows are joined
        // with slashes.
        if (state.Job.Settings.ComponentsEnabled)
            result["ComponentSelectionPolicy"] = string.Join(" / ", selected
                .Select(r => r.GetValueOrDefault("ComponentSelectionPolicy")).Distinct());
        InternalReferenceStatus.Stamp(result, state.Job.References.Length,
            state.Job.ReferenceFactorTransfer);
        return result;

        (double Mean, double StdDev, double Min, double Max, int Count) S(string field)
        {
            // Descriptor and support-metadata fields are averaged over descriptor-eligible rows,
            // and all other fields over fully eligible rows; non-finite values are dropped. The SD
            // uses n − 1 and is NaN for fewer than two values, so 10, 12, 14 give mean 12 and SD
            // 2.
            var source = ScientificResultPolicy.IsDescriptorProperty(field) ||
                ScientificResultPolicy.IsSupportMetadata(field) ? descriptors : selected;
            var values = source.Select(r => Read(r, field)).Where(double.IsFinite).ToArray();
            var mean = values.Length==0?double.NaN:values.Average();
            return (mean,values.Length>1?Math.Sqrt(values.Sum(z=>(z-mean)*(z-mean))/(values.Length-1)):double.NaN,
                values.Length==0?double.NaN:values.Min(),values.Length==0?double.NaN:values.Max(),values.Length);
        }
    }

    /// <summary>
    /// Wraps text in double quotes and doubles any inner quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
