/*
 * Holds the evidence for one shared reference extraction: the spectral window rows, the
 * per-experiment b values and signals, the normalization, the fitted D with its error and R2, and
 * the hashes that bind it all to its inputs. ValidateCore works out which mode the Spec declares:
 * no selection (v1), automatic point selection (v2) or manual selection (v3). It then checks
 * shapes, finiteness and the exact schema and notice text for that mode. Next it checks that the
 * normalization reproduces itself and that the mode's selection object reproduces the applied fit,
 * passing through SharedReferenceAttenuation guards. It recomputes all three hashes last.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

public sealed record ReferenceExtractionEvidence
{
    /// <summary>
    /// The default is the v1 schema, so a record whose Spec declares point or manual selection must
    /// set Schema to v2 or v3, or ValidateCore rejects it.
    /// </summary>
    public string Schema { get; init; } = "pelbetor.reference-extraction-evidence.v1";
    public ReferenceExtractionSpec Spec { get; init; } = new();
    /// <summary>
    /// Validation requires these to be non-negative and distinct, with at least two entries; their
    /// count R fixes the lengths of Ppm and Weights.
    /// </summary>
    public int[] IndicesZeroBased { get; init; } = [];
    public double[] Ppm { get; init; } = [];
    /// <summary>
    /// Each weight must equal 1/R within 1e-14, which makes the row combination a uniform mean; for
    /// example R = 4 requires every weight to be 0.25.
    /// </summary>
    public double[] Weights { get; init; } = [];
    /// <summary>
    /// Entries must be distinct and number at least six; this count T fixes the lengths of BSi,
    /// Signal, NormalizedSignal and Prediction.
    /// </summary>
    public int[] Experiments { get; init; } = [];
    /// <summary>
    /// Values must be finite and non-negative with at least six distinct levels, so repeated b
    /// values (replicates) are allowed as long as six differ.
    /// </summary>
    public double[] BSi { get; init; } = [];
    public double[] Signal { get; init; } = [];
    public double[] NormalizedSignal { get; init; } = [];
    /// <summary>
    /// Must be the largest absolute Signal value; for example Signal [-3, 2] needs scale 3 and
    /// NormalizedSignal [-1, 0.6667].
    /// </summary>
    public double NormalizationScale { get; init; }
    public double[] Prediction { get; init; } = [];
    public double MeasuredD { get; init; }
    public double DStandardError { get; init; }
    [JsonIgnore]
    public double RelativeStandardError => DStandardError / MeasuredD;
    public double R2 { get; init; }
    public double SigmaProxy { get; init; }
    /// <summary>
    /// Left out of JSON when null; v2 and v3 evidence must carry one entry per experiment, and v1
    /// evidence must leave it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? RowSigmaProxy { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferencePointSelectionEvidence? PointSelection { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceManualSelectionDecision? ManualSelection { get; init; }
    /// <summary>
    /// Must be non-empty; InputSetSha256 is recomputed from these entries at the end of validation.
    /// </summary>
    public ReferenceInputHash[] InputHashes { get; init; } = [];
    public string InputSetSha256 { get; init; } = "";
    public string FootprintSha256 { get; init; } = "";
    public string EvidenceSha256 { get; init; } = "";
    /// <summary>
    /// Any value other than "unknown" fails validation.
    /// </summary>
    public string NoiseCompatibility { get; init; } = "unknown";
    /// <summary>
    /// Compared verbatim in ValidateCore; the v2 and v3 texts extend this base wording, so the
    /// default passes only for v1 evidence.
    /// </summary>
    public string Notice { get; init; } =
        "Fixed raw Bruker ppm-window uniform mean; NC_PROC amplitudes; all-row maxabs normalization; signed nonlinear mono-exponential fit against b SI. Sigma is an operational spectral-noise proxy using an independence approximation, not a covariance/noise model. Fit SE is not total uncertainty. Noise compatibility, identity, absence of convection and experimental validation are not established.";

    /// <summary>
    /// Full check that also asks the selection objects to replay their current policy against the
    /// preserved data.
    /// </summary>
    public void Validate() => ValidateCore(replayPolicy: true);
    /// <summary>Bind preserved evidence to its original inputs without asking the mutable live selector to reproduce it.</summary>
    public void ValidateArchive() => ValidateCore(replayPolicy: false);

    /// <summary>
    /// replayPolicy picks, for each selection branch, between re-running the live selection check
    /// and the archive-only binding check.
    /// </summary>
    private void ValidateCore(bool replayPolicy)
    {
        // Spec is validated first because its PointSelection and ManualSelection decide which
        // schema, notice and branch apply.
        Spec.Validate();
        int T = Experiments.Length,
            R = IndicesZeroBased.Length;
        // When both are declared, manual wins: the schema and notice ternaries and the branch
        // below test manual before selected.
        bool selected = Spec.PointSelection is not null,
            manual = Spec.ManualSelection is not null;
        // Every structural, range and text check is combined into one condition, so any single
        // failure gives the same generic exception.
        if (Schema !=
                (manual
                    ? "pelbetor.reference-extraction-evidence.v3"
                    : selected
                        ? "pelbetor.reference-extraction-evidence.v2"
                        : "pelbetor.reference-extraction-evidence.v1") ||
            T < 6 ||
            Experiments.Distinct().Count() != T ||
            R < 2 ||
            Ppm.Length != R ||
            Weights.Length != R ||
            IndicesZeroBased.Any(i => i < 0) ||
            IndicesZeroBased.Distinct().Count() != R ||
            BSi.Length != T ||
            Signal.Length != T ||
            NormalizedSignal.Length != T ||
            Prediction.Length != T ||
            BSi.Any(b => !double.IsFinite(b) || b < 0) ||
            BSi.Distinct().Count() < 6 ||
            Ppm.Concat(Weights).Concat(Signal).Concat(NormalizedSignal).Concat(Prediction).Any(v => !double.IsFinite(v)) ||
            Weights.Any(w => Math.Abs(w - 1.0 / R) > 1e-14) ||
            Ppm.Any(v => Math.Abs(v - Spec.CenterPpm) > Spec.HalfWidthPpm) ||
            !double.IsFinite(NormalizationScale) ||
            NormalizationScale <= 0 ||
            !double.IsFinite(MeasuredD) ||
            MeasuredD <= 0 ||
            !double.IsFinite(DStandardError) ||
            DStandardError < 0 ||
            !double.IsFinite(R2) ||
            !double.IsFinite(SigmaProxy) ||
            SigmaProxy < 0 ||
            InputHashes.Length == 0 ||
            NoiseCompatibility != "unknown" ||
            Notice !=
                (manual
                    ? "Fixed raw Bruker ppm-window uniform mean; NC_PROC amplitudes; all-row maxabs normalization; signed nonlinear mono-exponential fit against b SI. Sigma is an operational spectral-noise proxy using an independence approximation, not a covariance/noise model. Fit SE is not total uncertainty. Noise compatibility, identity, absence of convection and experimental validation are not established. Explicit manual mask of the original signed raw-window observations. No automatic R2-maximizing subset search. Full and selected fits and every original observation are retained; replicate b groups move together. Acceptance requires at least six useful distinct b levels, unchanged positive-signal/SNR/floor, count, coverage, transition, information, R2, precision and residual controls. A rejected mask is diagnostic only and cannot supply a calibration factor. Confirmation is local to the exact input hashes and is separate from chemical identity/Rh review. Selected-fit SE is conditional, not full-procedure uncertainty; noise compatibility and experimental validation remain unknown."
                    : selected
                        ? "Fixed raw Bruker ppm-window uniform mean; NC_PROC amplitudes; all-row maxabs normalization; signed nonlinear mono-exponential fit against b SI. Sigma is an operational spectral-noise proxy using an independence approximation, not a covariance/noise model. Fit SE is not total uncertainty. Noise compatibility, identity, absence of convection and experimental validation are not established. Versioned balanced point selection: preserve all observations, censor only the predeclared low-signal tail and remove bounded independently flagged isolated outliers. Prefer maximum admissible distinct b coverage, not maximum R2. The selected SE is conditional on selection, not full-procedure uncertainty."
                        : "Fixed raw Bruker ppm-window uniform mean; NC_PROC amplitudes; all-row maxabs normalization; signed nonlinear mono-exponential fit against b SI. Sigma is an operational spectral-noise proxy using an independence approximation, not a covariance/noise model. Fit SE is not total uncertainty. Noise compatibility, identity, absence of convection and experimental validation are not established.")
            )
            throw new InvalidDataException("Shared reference evidence is incomplete, nonfinite or inconsistent.");
        // Two tolerances of 1e-12: each Signal value divided by the scale must match its
        // NormalizedSignal entry, and the largest absolute Signal value divided by the scale must
        // be 1.
        if (Signal.Where((v, i) => Math.Abs(v / NormalizationScale - NormalizedSignal[i]) > 1e-12).Any() ||
            Math.Abs(Signal.Max(Math.Abs) / NormalizationScale - 1) > 1e-12)
            throw new InvalidDataException("The common reference maxabs normalization does not reproduce its preserved signal.");
        if (manual)
        {
            // The decision hash preserved in ManualSelection must equal the one Spec declares,
            // which ties the evidence to that exact decision; automatic selection data must be
            // absent.
            if (ManualSelection is null || PointSelection is not null || RowSigmaProxy is null ||
                RowSigmaProxy.Length != T || ManualSelection.DecisionSha256 != Spec.ManualSelection!.DecisionSha256)
                throw new InvalidDataException("Confirmed manual reference evidence is absent or belongs to another decision.");
            // The review data is derived from this record itself, so the manual decision is
            // checked against the signals and b values preserved here.
            var review = SharedReferenceAttenuation.ReviewData(this);
            if (replayPolicy) ManualSelection.ValidateBinding(review);
            else ManualSelection.ValidateArchiveBinding(review);
            var fit = ManualSelection.Evidence.SelectedFit ??
                throw new InvalidDataException("Confirmed manual reference fit is absent.");
            // These comparisons use exact equality, with no tolerance, so the applied D, its
            // error, R2 and every prediction must be bit-identical to the confirmed fit.
            if (fit.MeasuredD != MeasuredD || fit.DStandardError != DStandardError || fit.R2 != R2 ||
                !fit.Prediction.SequenceEqual(Prediction))
                throw new InvalidDataException("Confirmed manual fit does not reproduce the applied reference estimate.");
            // Guards run only on the rows the manual mask marks as used, together with the
            // record's own sigma and fit values.
            SharedReferenceAttenuation.CheckGuards([.. NormalizedSignal.Where((_, i) => ManualSelection.Evidence.Used[i])],
                SigmaProxy, MeasuredD, DStandardError, R2);
        }
        else if (selected)
        {
            if (ManualSelection is not null)
                throw new InvalidDataException("Automatic reference evidence cannot contain a manual decision.");
            // The selection must be accepted and its policy must compare equal to the one Spec
            // declares.
            if (PointSelection is null || RowSigmaProxy is null || RowSigmaProxy.Length != T ||
                PointSelection.Policy != Spec.PointSelection || !PointSelection.Accepted)
                throw new InvalidDataException("Balanced reference selection is missing or does not match its declared policy.");
            if (replayPolicy)
                PointSelection.Validate(BSi, NormalizedSignal, RowSigmaProxy, Experiments);
            else PointSelection.ValidateArchive(BSi, NormalizedSignal, RowSigmaProxy, Experiments);
            var fit = PointSelection.SelectedFit ??
                throw new InvalidDataException("Selected reference fit is absent.");
            // Exact equality again: the record's fit values must be exactly those of the selected
            // fit.
            if (fit.MeasuredD != MeasuredD || fit.DStandardError != DStandardError || fit.R2 != R2 ||
                !fit.Prediction.SequenceEqual(Prediction))
                throw new InvalidDataException("Selected fit does not reproduce the applied reference estimate.");
            SharedReferenceAttenuation.CheckGuards(
                [.. NormalizedSignal.Where((_, i) => PointSelection.Used[i])],
                SigmaProxy, MeasuredD, DStandardError, R2);
        }
        else
        {
            // In v1 evidence no selection data may be present, and the guards run over every
            // normalized row.
            if (PointSelection is not null || RowSigmaProxy is not null || ManualSelection is not null)
                throw new InvalidDataException("Historical evidence cannot contain an undeclared selection.");
            SharedReferenceAttenuation.CheckGuards(NormalizedSignal, SigmaProxy, MeasuredD, DStandardError, R2);
        }
        // The hashes are recomputed last, from InputHashes and from the whole record, so any field
        // changed after hashing shows up as a mismatch even when every earlier check passes.
        if (InputSetSha256 != SharedReferenceAttenuation.InputHash(InputHashes) ||
            FootprintSha256 != SharedReferenceAttenuation.FootprintHash(this) ||
            EvidenceSha256 != SharedReferenceAttenuation.EvidenceHash(this))
            throw new InvalidDataException("Shared reference evidence hashes do not reproduce the preserved acquisition and footprint.");
    }
}
