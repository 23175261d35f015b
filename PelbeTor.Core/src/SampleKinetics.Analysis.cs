using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Frozen;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>Temporal response review over already interpreted signed attenuation points. No p-DOSY compression, thermal/TTMS correction, diffusion→mass conversion or chemical attribution is performed.</summary>
public static partial class SampleKinetics
{
    public const string Engine = "signed-timed-controls-log-gls-v2";
    public const string PDosyReference = "https://doi.org/10.1016/j.jmr.2015.06.002";
    public static SampleKineticsInput Template() => new() { Context = new() { Origin = "experimental" }, ResponseTimeEvidence = "", Noise = ForwardNoiseModel.Unknown("No measured acquisition-level covariance supplied.", "input-response") };
    public static SampleKineticsInput Example()
    {
        var response = new[] { 0.0, 2e9, 1e9, 3e9, 0.0, 4e9, 1.5e9, 5e8, 0.0 };
        SampleKineticObservation[] rows = response.Select((v, i) => new SampleKineticObservation
        {
            Id = "qa-" + i,
            StartSeconds = i * 60,
            MidpointSeconds = i * 60 + 5,
            DurationSeconds = 10,
            ChronologicalOrder = i,
            BSi = v,
            Signal = 1000 * Math.Exp(-v * 4e-10 - .0005 * (i * 60 + 5)),
            ControlGroupId = v == 0 ? "same-b-zero" : "",
            EncodingEvidence = "Synthetic measured-coordinate rectangular free-diffusion b, no calibration factor."
        }).ToArray();
        return new()
        {
            Revision = "sample-kinetics-synthetic-20261006-v2",
            CreatedUtc = new(2026, 10, 6, 0, 0, 0, TimeSpan.Zero),
            SourceHash = ScientificReliability.Hash(rows),
            Context = new()
            {
                SampleId = "QA-only",
                PreparationId = "synthetic-preparation",
                Family = "synthetic-response",
                Architecture = "unspecified",
                Nucleus = "1H",
                Solvent = "synthetic",
                Sequence = "synthetic-free-DOSY",
                Instrument = "simulation",
                SignalId = "fixed-region",
                ProtocolHash = ScientificReliability.Hash("synthetic-timed-controls-v2"),
                Origin = "synthetic",
                Provenance = "SYNTHETIC QA; no experimental kinetics, chemical mechanism or instrument sequence validation.",
                AdditivesReviewed = true,
                InternalReferencesReviewed = true
            },
            Conditions = new()
            {
                Temperature = ExchangeNumberField.Known(293, "K", "Synthetic fixed value"),
                Concentration = ExchangeNumberField.Known(1e-2, "mg/mg", "Synthetic fixed value")
            },
            TimestampEvidence = "Synthetic start, midpoint and duration in seconds, chronological order fixed before generation.",
            ControlSelectionEvidence = "Three b=0 sentinel windows fixed before responses were generated.",
            ResponseTimeConvention = "midpoint-point-observable",
            ResponseTimeEvidence = "Synthetic exact values at stated midpoints, not real acquisition-window averages.",
            QuantitativeProtocolReviewed = true,
            QuantitativeProtocolEvidence = "Synthetic reviewed response protocol only; not real qNMR evidence.",
            EvolutionModel = "multiplicative-monoexponential-log",
            ModelEvidence = "Synthetic ln(I)=ln(1000)-.4e-9*b-.0005*t, fixed model before analysis.",
            Observations = rows,
            Noise = ForwardNoiseModel.Independent(Enumerable.Repeat(1d, rows.Length).ToArray(), true, "Synthetic independent known response SD; no estimate from fitted residual.", "input-response")
        };
    }
    public static void ValidateInput(SampleKineticsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Schema != "pelbetor.sample-kinetics.input.v2" || string.IsNullOrWhiteSpace(input.Revision) || !WithinLength(input.Revision, 128) || input.CreatedUtc == default || !WithinLength(input.ParentRevision, 128) || !IsHexHash(input.SourceHash) || !WithinLength(input.TimestampEvidence) || string.IsNullOrWhiteSpace(input.TimestampEvidence) || !WithinLength(input.ControlSelectionEvidence) || !WithinLength(input.ResponseTimeEvidence) || !WithinLength(input.QuantitativeProtocolEvidence) || !WithinLength(input.ModelEvidence) || string.IsNullOrWhiteSpace(input.ResponseUnit) || !WithinLength(input.ResponseUnit, 128) || input.EvolutionModel is not ("signed-control-linear" or "multiplicative-monoexponential-log") || input.ResponseTimeConvention is not ("interval-average" or "midpoint-point-observable") || !double.IsFinite(input.OperationalFractionThreshold) || input.OperationalFractionThreshold <= 0 || input.OperationalFractionThreshold > 1 || !double.IsFinite(input.InferenceAlpha) || input.InferenceAlpha is < 1e-6 or > .2 || !double.IsFinite(input.MinimumPositiveSnrForLog) || input.MinimumPositiveSnrForLog is < 5 or > 100)
            throw new ArgumentException("Timed kinetic review requires bounded identity/hash, SI chronology, declared response convention, predeclared model and thresholds.");
        SampleStudies.ValidateContext(input.Context);
        SampleStudies.ValidateConditions(input.Conditions);
        if (input.QuantitativeProtocolReviewed && string.IsNullOrWhiteSpace(input.QuantitativeProtocolEvidence)) throw new ArgumentException("A reviewed quantitative protocol requires evidence; a checkbox alone is insufficient.");
        // Midpoint must equal start plus half the duration within max(1e-9, 1e-12 × midpoint).
        // Encoding weights must each be in (0,1] and, when present, sum to 1 within 1e-12.
        // Duplicate ids or orders throw rather than being dropped.
        if (input.Observations is not { Length: >= 2 and <= 256 } || input.Observations.Any(o => o is null || string.IsNullOrWhiteSpace(o.Id) || !WithinLength(o.Id, 128) || !WithinLength(o.ControlGroupId, 128) || !WithinLength(o.EncodingEvidence) || string.IsNullOrWhiteSpace(o.EncodingEvidence) || !double.IsFinite(o.StartSeconds) || o.StartSeconds < 0 || o.StartSeconds > 1e12 || !double.IsFinite(o.DurationSeconds) || o.DurationSeconds <= 0 || o.DurationSeconds > 1e9 || !double.IsFinite(o.MidpointSeconds) || Math.Abs(o.MidpointSeconds - (o.StartSeconds + o.DurationSeconds / 2)) > Math.Max(1e-9, o.MidpointSeconds * 1e-12) || o.ChronologicalOrder < 0 || !double.IsFinite(o.BSi) || o.BSi < 0 || o.BSi > 1e15 || !(double.IsFinite(o.Signal) && Math.Abs(o.Signal) <= 1e150 && o.EncodingTerms is { Length: <= 256 } && !o.EncodingTerms.Any(t => t is null || !double.IsFinite(t.BSi) || t.BSi < 0 || t.BSi > 1e15 || !double.IsFinite(t.Weight) || t.Weight <= 0 || t.Weight > 1) && (o.EncodingTerms.Length == 0 || Math.Abs(o.EncodingTerms.Sum(t => t.Weight) - 1) <= 1e-12))) || input.Observations.Length != input.Observations.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() || input.Observations.Length != input.Observations.Select(o => o.ChronologicalOrder).Distinct().Count())
            throw new ArgumentException("Keep 2–256 finite signed acquisitions with unique IDs/order, explicit start/midpoint/duration and bounded measured attenuation rows. No point is silently removed.");
        ArgumentNullException.ThrowIfNull(input.Noise);
        input.Noise.Validate(input.Observations.Length);
        if (input.Noise.Unit != input.ResponseUnit) throw new ArgumentException("Noise and signed responses require the same units.");
        // When a common acquisition order is given, it must equal the observations' declared
        // orders element by element, in stored sequence.
        if (input.Conditions.AcquisitionOrder is { } order && !order.SequenceEqual(input.Observations.Select(o => o.ChronologicalOrder))) throw new ArgumentException("Common acquisition order differs from retained kinetic observation order; do not rebuild chronology from sorted b.");
    }
    public static SampleKineticResult Analyze(SampleKineticsInput input, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Analysis works on a snapshot, so later changes to the caller's input cannot change the
        // hashed result.
        var snapshot = input.Snapshot();
        ct.ThrowIfCancellationRequested();
        // The integrity hash is computed after revision, time and engine are set. ValidateEnvelope
        // checks it against the result with IntegrityHash blanked, so this field must be set last.
        var result = Build(snapshot, ct) with { Revision = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, EngineHash = ScientificCheckpoint.EngineFingerprint };
        result = result with { IntegrityHash = ScientificReliability.Hash(result) };
        ct.ThrowIfCancellationRequested();
        Remember(result);
        return result;
    }
    public static void ValidateResult(SampleKineticResult result, CancellationToken ct = default)
    {
        ValidateEnvelope(result, ct);
        if (result.EngineHash != ScientificCheckpoint.EngineFingerprint)
            throw new ArgumentException("Historical kinetic engine differs from the current executable: preserve the envelope, but numerical availability requires a new explicit replay/revision.");
        // The cache key includes the current engine fingerprint, so a hit only skips replay for
        // results verified by this same executable.
        string key = ScientificCheckpoint.EngineFingerprint + ":" + result.IntegrityHash;
        ct.ThrowIfCancellationRequested();
        lock (CacheLock) if (Verified.Contains(key)) return;
        // Replays the analysis from the stored input, reusing the stored revision, time and engine
        // so only computed content can differ from the hash.
        if (ScientificReliability.Hash(Build(result.Input.Snapshot(), ct) with { Revision = result.Revision, CreatedUtc = result.CreatedUtc, EngineHash = result.EngineHash }) != result.IntegrityHash)
            throw new ArgumentException("Kinetic descriptors differ from deterministic replay; rehashing an edited result is not validation.");
        ct.ThrowIfCancellationRequested();
        Remember(result);
    }
    public static void ValidateEnvelope(SampleKineticResult result, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(result); ValidateInput(result.Input);
        ct.ThrowIfCancellationRequested();
        int count = result.Input.Observations.Length;
        if (result.Schema != "pelbetor.sample-kinetics.result.v2" || result.Engine != Engine || !IsHexFingerprint(result.EngineHash) || !IsHexFingerprint(result.IntegrityHash) || !Guid.TryParseExact(result.Revision, "N", out _) || result.CreatedUtc == default || result.CreatedUtc < result.Input.CreatedUtc || result.Revision == result.Input.Revision || result.InputHash != result.Input.Fingerprint || result.SyntheticQaOnly != (result.Input.Context.Origin == "synthetic") || !result.RequiresReview || result.ExperimentalValidation || result.AutomaticChemicalAttributionPermitted || !result.ExecutionCompleted || result.Controls is null || result.Controls.Length > count || result.LogModel is null || !BoundedTexts(result.Warnings, 64) || !BoundedTexts(result.Limitations, 32) || !BoundedTexts(result.References, 16) || result.StationarityStatus is null || result.StationarityStatus.Length > 256 || result.BTimeConfoundingStatus is null || result.BTimeConfoundingStatus.Length > 256 || result.OriginalSignedPointRetained is null || result.OriginalSignedPointRetained.Length != count || result.Controls.Any(c => c is null || c.ObservationIndices is null || c.ObservationIndices.Length > count || c.TimeMidpointsSeconds is null || c.TimeMidpointsSeconds.Length > count || c.SignedResponse is null || c.SignedResponse.Length > count || c.RelativeResponse is { Length: > 256 } || c.RelativeResponseCovariance?.Length > count || c.RelativeResponseCovariance?.Any(r => r is null || r.Length > count) == true || !BoundedTexts(c.FailedControls, 32) || c.GroupId is null || c.GroupId.Length > 128 || c.EncodingHash is null || c.EncodingHash.Length > 64 || c.Status is null || c.Status.Length > 256 || c.RateAvailability is null || c.RateAvailability.Length > 256 || c.NormalizationScope is null || c.NormalizationScope.Length > 8192 || c.NormalizationStatus is null || c.NormalizationStatus.Length > 256 || c.NoiseCompatibilityStatus is null || c.NoiseCompatibilityStatus.Length > 512) || !(result.LogModel.Prediction?.Length <= count) || !(result.LogModel.LogResidual?.Length <= count) || !(result.LogModel.RetainedObservationIndices?.Length <= count) || !(result.LogModel.IncompatibleObservationIndices?.Length <= count) || !BoundedTexts(result.LogModel.FailedControls, 32) || result.LogModel.ConditionalParameterCovariance is { Length: not 3 } || result.LogModel.ConditionalParameterCovariance?.Any(r => r is null || r.Length != 3) == true || result.LogModel.Status is null || result.LogModel.Status.Length > 256 || result.LogModel.Equation is null || result.LogModel.Equation.Length > 2048 || result.LogModel.IntervalScope is null || result.LogModel.IntervalScope.Length > 8192 || result.LogModel.NoiseCompatibilityStatus is null || result.LogModel.NoiseCompatibilityStatus.Length > 512 || result.LogModel.LogResponseCovariance?.Length > count || result.LogModel.LogResponseCovariance?.Any(r => r is null || r.Length > count) == true || result.IntegrityHash != ScientificReliability.Hash(result with { IntegrityHash = "" }))
            throw new ArgumentException("Kinetic review identity, bounded shape, signed origin, availability or integrity is inconsistent.");
        ct.ThrowIfCancellationRequested();
    }
    private static readonly object CacheLock = new();
    private static readonly HashSet<string> Verified = [];
    private static readonly Queue<string> VerificationOrder = [];
    /// <summary>
    /// Keeps at most 16 verified keys in insertion order, evicting the oldest. Re-adding a known
    /// key does not refresh its position.
    /// </summary>
    static void Remember(SampleKineticResult result)
    {
        string key = ScientificCheckpoint.EngineFingerprint + ":" + result.IntegrityHash;
        lock (CacheLock)
        {
            if (!Verified.Add(key)) return;
            VerificationOrder.Enqueue(key);
            while (VerificationOrder.Count > 16) Verified.Remove(VerificationOrder.Dequeue());
        }
    }
    internal static bool WithinLength(string? s, int max = 8192) => s is not null && s.Length <= max;
    internal static bool IsHexHash(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
    internal static bool IsHexFingerprint(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
    internal static bool BoundedTexts(string[]? values, int count = 64) => values is not null && values.Length <= count && values.All(v => v is not null && v.Length <= 16384);
    static SampleKineticResult Build(SampleKineticsInput input, CancellationToken ct)
    {
        ValidateInput(input);ct.ThrowIfCancellationRequested();
        var o = input.Observations;
        int[] chronological = o.Select((v, i) => (v, i)).OrderBy(p => p.v.ChronologicalOrder).Select(p => p.i).ToArray();
        // Declared order must match non-overlapping windows: each window must end, within 1e-9 s,
        // before the next starts. Otherwise every temporal inference is gated off.
        bool chronologyAdequate = chronological.Zip(chronological.Skip(1)).All(p => o[p.First].StartSeconds + o[p.First].DurationSeconds <= o[p.Second].StartSeconds + 1e-9);
        List<string> warnings = [];
        if (!chronologyAdequate) warnings.Add("chronology-overlap-or-order-inconsistent: acquisition windows are not sequential in declared order; temporal inference is unavailable");
        bool pointConventionReviewed = !string.IsNullOrWhiteSpace(input.ResponseTimeEvidence);
        if (!pointConventionReviewed) warnings.Add("response-time-convention-unreviewed: uniform interval averages or midpoint point observations require sampling-window evidence; neither is inferred from duration alone");
        var covariance = input.Noise.Matrix(o.Length);
        bool noiseAdequate = input.Noise.Reviewed && !string.IsNullOrWhiteSpace(input.Noise.Evidence) && covariance is not null && (input.ResponseUnit != "ratio" || !string.IsNullOrWhiteSpace(input.Noise.NormalizationProvenance)) && PositiveDefinite(covariance, ct);
        if (!noiseAdequate) warnings.Add("noise-compatibility-unknown: reviewed positive-definite acquisition covariance or shared-normalization evidence is missing; descriptive slopes are not statistical evidence");
        bool rateDomain = input.QuantitativeProtocolReviewed && !string.IsNullOrWhiteSpace(input.QuantitativeProtocolEvidence) && input.Context.AdditivesReviewed && input.Context.InternalReferencesReviewed && new[] { input.Context.Nucleus, input.Context.Solvent, input.Context.Sequence, input.Context.SignalId, input.Context.ProtocolHash }.All(s => !string.IsNullOrWhiteSpace(s)) && input.Conditions.Temperature.Value is not null && input.Conditions.Temperature.State == "documented" && input.Conditions.Concentration.Value is not null && input.Conditions.Concentration.State == "documented";
        if (!rateDomain) warnings.Add("apparent-rate-domain-unreviewed: quantitative protocol, temperature, concentration, additives/references or fixed signal/sequence/protocol metadata are incomplete");
        // Groups are sorted by ordinal id so that control order, and with it the result hash, is
        // deterministic.
        var groups = o.Select((v, i) => (v, i)).Where(p => !string.IsNullOrWhiteSpace(p.v.ControlGroupId)).GroupBy(p => p.v.ControlGroupId, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();
        if (groups.Length > 0 && string.IsNullOrWhiteSpace(input.ControlSelectionEvidence)) warnings.Add("control-selection-undocumented: sentinel groups cannot support inferential claims without a predeclared selection protocol");
        // Each group's indices are sorted by declared order, so the first index is the
        // normalisation denominator and the earliest control.
        var controls = groups.Select(g => AnalyzeControl(input, g.Key,
            g.Select(p => p.i).OrderBy(i => o[i].ChronologicalOrder).ToArray(), covariance, noiseAdequate && chronologyAdequate && pointConventionReviewed && !string.IsNullOrWhiteSpace(input.ControlSelectionEvidence), rateDomain, Math.Max(1, groups.Length), ct)).ToArray();
        double[] e = o.Select(p => p.MidpointSeconds).ToArray();double?[] b = o.Select(SingleB).ToArray();
        // The correlation between midpoint time and b is only descriptive; separability is judged
        // by the design condition number. It needs at least 3 distinct times, at least 2 distinct
        // b values, and a condition number of at most 1e4.
        bool separableDesign = b.All(x => x is not null);double? tb = separableDesign ? Correlation(e, b.Select(x => x!.Value).ToArray()) : null;double? design = null;string status = "unknown-insufficient-b-time-span";
        if (!separableDesign) status = "unavailable-unequal-b-operator-rows";
        else if (e.Distinct().Count() >= 3 && b.Select(x => x).Distinct().Count() >= 2) { design = DesignCondition(e, b.Select(x => x!.Value).ToArray(), ct); status = design is > 0 and <= 10000 ? "separable-under-fixed-linear-log-model" : "b-time-confounded-or-ill-conditioned"; }
        if (status != "separable-under-fixed-linear-log-model") warnings.Add("b-time-separation-not-established: monotonic or rank-deficient encoding/time cannot identify separate diffusion and evolution effects; permutation must be prospective");
        var log = AnalyzeLog(input, b, covariance, noiseAdequate, rateDomain && chronologyAdequate && pointConventionReviewed, design, ct);
        // Any control that shows time variation takes precedence over constant-compatible ones
        // when setting stationarity.
        string stationarity = controls.Any(c => c.TimeVariationDetected == true) ? "requires-review-nonconstant-matched-controls" : controls.Any(c => c.Status == "conditionally-compatible-constant-response") ? "constant-matched-controls-conditionally-compatible-not-proof-of-stationarity" : "unknown-no-adequate-controls-or-noise";
        ct.ThrowIfCancellationRequested();
        return new()
        {
            Input = input, InputHash = input.Fingerprint, SyntheticQaOnly = input.Context.Origin == "synthetic", ExecutionCompleted = true,
            NumericalConverged = controls.Any(c => c.Status == "numerical-fit-unavailable") || log.Status == "numerical-fit-unavailable" ? false : controls.Any(c => c.SignalSlopePerSecond is not null) || log.Intercept is not null ? true : null,
            StationarityStatus = stationarity, BTimeConfoundingStatus = status, BTimeCorrelation = tb, BTimeDesignConditionNumber = design,
            OriginalSignedPointRetained = [.. Enumerable.Repeat(true, o.Length)],
            Controls = controls,
            LogModel = log, Warnings = warnings.ToArray(),
            Limitations = ["Matched-control response changes do not identify concentration, growth, aggregation, cure, exchange, convection or a chemical mechanism. Temperature, viscosity, relaxation, mixture and processing may also change response.",
                "The historical 2% threshold is an operational flag separate from conditional noise compatibility. Compatible controls do not prove full intraramp stationarity or a valid diffusion model.",
                "Each signed original point is retained. No NaN/negative point is removed to maximize R2; incompatible log observations disable that model rather than silently selecting data.",
                "Measured b and its declared row operator precede scientific corrections. No TTMS, thermal, TBO or mass correction is applied by this kinetic review; accepted maps and legacy protocols are unchanged.",
                "Conditional GLS uncertainty uses the supplied Gaussian covariance, fixed control selection and fixed model. Unknown or singular noise support remains unknown; unbudgeted reference and domain uncertainty is not zero. The interval-average option assumes uniform sampling, not undocumented real scan-window weights.",
                "p-DOSY reduces b-time confounding prospectively; evolution still contributes dispersion. Reordering acquired data is not a time-evolution correction or new acquisition validation."]
        };
    }
    /// <summary>
    /// Collapses duplicate b values by summing their weights and orders them by b. This gives equal
    /// operators the same term list and hash regardless of input order. An empty term list means a
    /// single row at BSi with weight 1.
    /// </summary>
    static SampleKineticEncodingTerm[] Terms(SampleKineticObservation o) => (o.EncodingTerms.Length == 0 ? [new SampleKineticEncodingTerm(o.BSi, 1)] : o.EncodingTerms).GroupBy(t => t.BSi).OrderBy(g => g.Key).Select(g => new SampleKineticEncodingTerm(g.Key, g.Sum(t => t.Weight))).ToArray();
    /// <summary>
    /// Only a row with exactly one distinct b has a scalar b. Mixed-b rows return null, which makes
    /// the joint log design unavailable.
    /// </summary>
    static double? SingleB(SampleKineticObservation o) { var t = Terms(o); return t.Length == 1 ? t[0].BSi : null; }
    /// <summary>
    /// Eigenvalues are checked after scaling by the largest absolute entry. The matrix counts as
    /// positive definite only when every eigenvalue exceeds 1e-12 of the largest. An all-zero
    /// matrix fails because the scale is not positive.
    /// </summary>
    static bool PositiveDefinite(double[][] covariance, CancellationToken ct) { double scale = covariance.SelectMany(r => r).Max(Math.Abs); if (!(scale > 0)) return false; var m = Matrix<double>.Build.Dense(covariance.Length, covariance.Length, (i, j) => covariance[i][j] / scale); ct.ThrowIfCancellationRequested(); var ev = m.Evd(Symmetricity.Symmetric); ct.ThrowIfCancellationRequested(); double max = ev.EigenValues.Max(v => v.Real); return max > 0 && ev.EigenValues.All(v => v.Real > max * 1e-12); }
    sealed record LinearFit(double[] Coefficients, double[][]? Covariance, double[] Prediction, double[] Residual, double? ChiSquared, int DegreesOfFreedom);
    static LinearFit? Fit(double[][] design, double[] response, double[][]? covariance, CancellationToken ct)
    {
        // Responses are divided by their largest magnitude before solving and the results are
        // scaled back, so very large or small signals (up to 1e150) do not overflow the normal
        // equations. An all-zero response keeps a scale of 1 to avoid dividing by zero.
        ct.ThrowIfCancellationRequested();int n = response.Length, p = design[0].Length;var X = Matrix<double>.Build.DenseOfRowArrays(design);double yScale=response.Max(Math.Abs);if(yScale==0)yScale=1;var y=Vector<double>.Build.DenseOfEnumerable(response.Select(v=>v/yScale));var W = Matrix<double>.Build.DenseIdentity(n);double covarianceScale=1;
        // The covariance is normalised by its largest entry before inversion. That factor is
        // restored later in the parameter covariance and chi-squared, so W here is the inverse of
        // the scaled covariance.
        if (covariance is not null) { covarianceScale=covariance.SelectMany(r=>r).Max(Math.Abs);var normalized=Matrix<double>.Build.Dense(n,n,(i,j)=>covariance[i][j]/covarianceScale);ct.ThrowIfCancellationRequested();W=normalized.Inverse();ct.ThrowIfCancellationRequested(); }
        // Rejects singular or near-singular normal equations (singular value ratio at most 1e-12)
        // with null instead of returning unstable coefficients. Callers treat null as
        // numerical-fit-unavailable.
        var normal = X.TransposeThisAndMultiply(W * X); var svd = normal.Svd(true); double scale = svd.S.Maximum(); if (!(scale > 0) || svd.S.Minimum() <= scale * 1e-12) return null;
        Matrix<double> inv = normal.Inverse();
        // Chi-squared divides residuals by sqrt(covarianceScale) so that r' W r equals rᵀ C⁻¹ r
        // for the unscaled covariance. Non-finite results, or a parameter variance that is not
        // positive, return null rather than a partial fit.
        Vector<double> beta = inv * X.TransposeThisAndMultiply(W * y); double[] pred = (X*beta).Select(v=>v*yScale).ToArray(); double[] residual = response.Zip(pred,(a,b)=>a-b).ToArray();double[] parameters=beta.Select(v=>v*yScale).ToArray();if(pred.Concat(residual).Concat(parameters).Any(v=>!double.IsFinite(v)))return null;double[][]? paramCov=covariance is null?null:inv.Multiply(covarianceScale).ToRowArrays();if(paramCov is not null&&(paramCov.SelectMany(r=>r).Any(v=>!double.IsFinite(v))||Enumerable.Range(0,p).Any(i=>paramCov[i][i]<=0)))return null;double? chi=null;if(covariance is not null){var rw=Vector<double>.Build.DenseOfEnumerable(residual.Select(v=>v/Math.Sqrt(covarianceScale)));double value=rw.DotProduct(W*rw);if(double.IsFinite(value))chi=Math.Max(0,value);}ct.ThrowIfCancellationRequested();return new(parameters, paramCov, pred, residual, chi, n-p);
    }
    static double[][] SubCovariance(double[][] covariance, int[] indices) => indices.Select(i => indices.Select(j => covariance[i][j]).ToArray()).ToArray();
    static SampleKineticControlReview AnalyzeControl(SampleKineticsInput input, string groupId, int[] indices, double[][]? covariance, bool inferencePermitted, bool rateDomain, int numberOfGroups, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var pts = indices.Select(i => input.Observations[i]).ToArray(); double[] e=pts.Select(p=>p.MidpointSeconds).ToArray();double[] signed=pts.Select(p=>p.Signal).ToArray();List<string> failures=[];
        var encodings=pts.Select(p=>ScientificReliability.Hash(Terms(p))).Distinct().ToArray();var review=new SampleKineticControlReview { GroupId=groupId, EncodingHash=encodings.Length==1?encodings[0]:"", ObservationIndices=indices, TimeMidpointsSeconds=e, SignedResponse=signed };
        double[]? relative=null;double[][]? relativeCov=null;string normalizationStatus;
        if(signed[0]!=0)
        {
            relative=signed.Select(s=>s/signed[0]).ToArray();if(relative.Any(v=>!double.IsFinite(v))){relative=null;failures.Add("relative-response-outside-numeric-range");}
            if(relative is not null&&covariance is not null)
            {
                var c=SubCovariance(covariance,indices);double denominator=signed[0];
                // First-order (delta-method) covariance of r_i = s_i / s_0: Var terms c_ij/s0² +
                // r_i r_j c_00/s0² − r_j c_i0/s0² − r_i c_0j/s0². It ignores higher-order terms,
                // so it is only conditioned when the denominator SNR is high.
                relativeCov=indices.Select((_,i)=>indices.Select((_,j)=>c[i][j]/denominator/denominator+relative[i]*relative[j]*(c[0][0]/denominator/denominator)-relative[j]*(c[i][0]/denominator/denominator)-relative[i]*(c[0][j]/denominator/denominator)).ToArray()).ToArray();
                // The first relative value is s_0/s_0 = 1 by construction, so its row and column
                // are zeroed rather than left as small rounding residues of the formula.
                for(int i=0;i<indices.Length;i++){relativeCov[0][i]=0;relativeCov[i][0]=0;}
                if(relativeCov.SelectMany(r=>r).Any(v=>!double.IsFinite(v))){relativeCov=null;failures.Add("relative-covariance-outside-numeric-range");}
            }
        }
        else failures.Add("zero-first-control-no-relative-normalization");
        // Denominator SNR is the first control's magnitude over its own standard deviation. Below
        // 5, the first-order ratio covariance is flagged as unreliable.
        normalizationStatus=signed[0]==0?"unavailable-zero-denominator":covariance is null||!input.Noise.Reviewed?"descriptive-unknown-denominator-noise":Math.Abs(signed[0])/Math.Sqrt(covariance[indices[0]][indices[0]])>=5?"first-order-conditioned-high-denominator-SNR":"first-order-unreliable-low-denominator-SNR";
        if(normalizationStatus=="first-order-unreliable-low-denominator-SNR")failures.Add("relative-denominator-low-SNR: first-order ratio covariance may be unreliable; use raw signed responses");
        review=review with{RelativeResponse=relative,RelativeResponseCovariance=relativeCov,NormalizationStatus=normalizationStatus};
        // Returns early with only normalisation results when the group has fewer than 3 distinct
        // times or mixes encodings. Mixed encoding outranks the count shortfall in the status.
        if (RecordDesignFailures(pts, e, failures, encodings.Length)) return review with { Status = encodings.Length != 1 ? "incompatible-controls" : "insufficient-controls", FailedControls = failures.ToArray() };
        // Time is rescaled to [0,1] over the group span. The coefficient u is then the change over
        // the whole span, and w = u/span converts it back to a per-second slope.
        double span = e.Max() - e.Min(),origin=e.Min();var linearDesign = e.Select(t=>new[]{1,(t-origin)/span}).ToArray();
        // Without permitted inference, both fits run unweighted and without covariance.
        // Chi-squared and the p-value then stay null, and the group is only descriptive.
        double[][]? pc = inferencePermitted && covariance is not null ? SubCovariance(covariance,indices) : null; LinearFit? full = Fit(linearDesign,signed,pc,ct),constant=Fit(e.Select(_=>new[]{1d}).ToArray(),signed,pc,ct);if(full is null||constant is null)return review with{Status="numerical-fit-unavailable",FailedControls=[.. failures,"linear-control-design-or-arithmetic-unresolved"]};
        // q is the fitted response at the earliest control time and u the change across the span,
        // so u/q is the fractional change over the run. q = 0 leaves the fraction null.
        double q=full.Coefficients[0],u=full.Coefficients[1],w=u/span; double? fraction=q==0?null:u/q;
        // The fractional uncertainty requires q to be positive and at least 5 standard
        // uncertainties, because the delta method for u/q is unreliable near a zero denominator.
        if(fraction is double fv&&!double.IsFinite(fv))fraction=null;double? uncertainty=full.Covariance is null?null:Math.Sqrt(Math.Max(0,full.Covariance[1][1]))/span;bool denominatorReliable=full.Covariance is not null&&q>0&&q/Math.Sqrt(full.Covariance[0][0])>=5;
        // Gradient of u/q with respect to (q, u) is (−u/q², 1/q), which propagates the fit
        // covariance through the ratio.
        double? fractionUncertainty=denominatorReliable&&full.Covariance is not null?DeltaUncertainty([-u/q/q,1/q],full.Covariance):null;
        // The p-value is the upper tail of the constant-only model's chi-squared. It exists only
        // when noise was permitted into the fit and at least one degree of freedom remains.
        double? p=constant.ChiSquared is {} chi&&constant.DegreesOfFreedom>0?Math.Max(0,1-ChiSquared.CDF(constant.DegreesOfFreedom,chi)):null;
        // Bonferroni split: each group is tested at alpha divided by the number of groups, so the
        // family of control tests keeps the overall alpha. Example: alpha 0.05 with 2 groups gives
        // 0.025 per group.
        bool? compatible=p is null?null:p.Value>=input.InferenceAlpha/numberOfGroups;
        // Statistical compatibility alone does not prove physical stationarity or an
        // adequate exposure oracle; reviewed quantitative-domain metadata is required.
        bool expectedRatePermitted=rateDomain&&denominatorReliable&&covariance is not null&&indices.All(i=>input.Observations[i].Signal/Math.Sqrt(covariance[i][i])>=5)&&inferencePermitted;
        if(!rateDomain)failures.Add("quantitative-domain-or-reference-review-missing");
        if(q<=0||pts.Any(p=>p.Signal<=0))failures.Add("nonpositive-control-response: signed diagnostic retained; apparent relative rate not a concentration rate");
        else if(!denominatorReliable||covariance is not null&&indices.Any(i=>input.Observations[i].Signal/Math.Sqrt(covariance[i][i])<5))failures.Add("relative-rate-low-SNR-or-unknown-baseline: first-order ratio uncertainty and apparent fractional rate unavailable");
        if(!inferencePermitted)failures.Add("no-adequate-noise-chronology-or-control-selection-evidence");
        var descriptive = review with{SignalSlopePerSecond=w,SignalSlopeStandardUncertainty=uncertainty,PredictedInitialResponse=q,PredictedFinalResponse=q+u,FractionalResponseChange=fraction,FractionalResponseChangeStandardUncertainty=fractionUncertainty};
        // Fractional rate w/q and its uncertainty are released only when the domain, denominator,
        // per-point SNR and inference gates all pass. Its uncertainty is the fraction's
        // uncertainty divided by span.
        var output = descriptive with{ApparentFractionalResponseRatePerSecond=expectedRatePermitted?w/q:null,ApparentFractionalRateStandardUncertainty=expectedRatePermitted&&fractionUncertainty is double fu?fu/span:null,ConstantModelChiSquared=constant.ChiSquared,ConstantModelDegreesOfFreedom=constant.ChiSquared is null?null:constant.DegreesOfFreedom,ConstantModelPValue=p,ConstantResponseNoiseCompatible=compatible,TimeVariationDetected=compatible is null?null:!compatible.Value,OperationalThresholdExceeded=fraction is null?null:Math.Abs(fraction.Value)>input.OperationalFractionThreshold,NoiseCompatibilityStatus=p is null?"unknown-no-adequate-noise-model-or-controls":"conditional-known-Gaussian-covariance-constant-control-test-Bonferroni",Status=compatible==false?"requires-review-nonconstant-matched-controls":compatible==true?"conditionally-compatible-constant-response":"descriptive-only",RateAvailability=expectedRatePermitted?"conditional-fractional-signal-response-not-chemical-mechanism":"unavailable-no-quantitative-domain-positive-controls-or-noise-review",FailedControls=failures.ToArray()};
        return output;
    }
    private static bool RecordDesignFailures(SampleKineticObservation[] points, double[] times, List<string> failures, int encodingCount) {if(points.Length<3||times.Distinct().Count()<3)failures.Add("fewer-than-three-distinct-control-times"); if(encodingCount!=1)failures.Add("incompatible-encoding-in-control-group: low-b similarity does not make attenuation operators equal");return failures.Any(x=>x.StartsWith("fewer-than")||x.StartsWith("incompatible-encoding"));}

    static double? DeltaUncertainty(double[] gradient, double[][] covariance)
    {
        // Quadratic form gᵀ C g. A result that is not positive or not finite yields null instead
        // of zero uncertainty.
        double value=gradient.Select((g,i)=>gradient.Select((h,j)=>g*h*covariance[i][j]).Sum()).Sum();
        return !double.IsFinite(value)||!(value>0)?null:Math.Sqrt(value);
    }
    static double? Correlation(double[] a, double[] b)
    {
        // Both series are scaled by their largest magnitude before centring to limit rounding with
        // large b. A constant series has zero variance and yields null rather than NaN.
        double sa = a.Max(Math.Abs), sb = b.Max(Math.Abs); if (sa == 0 || sb == 0) return null;
        double[] xs = [.. a.Select(v => v / sa)], ys = [.. b.Select(v => v / sb)];
        double mx = xs.Average(), my = ys.Average(), x = xs.Sum(v => (v - mx) * (v - mx)), y = ys.Sum(v => (v - my) * (v - my));
        return x <= 0 || y <= 0 ? null : Math.Clamp(Enumerable.Zip(xs, ys, (v, w) => (v - mx) * (w - my)).Sum() / Math.Sqrt(x * y), -1, 1);
    }
    static double? DesignCondition(double[] time, double[] b, CancellationToken ct)
    {
        double dt = time.Max() - time.Min(), db = b.Max() - b.Min(); if (dt <= 0 || db <= 0) return null;
        // Columns are an intercept, b scaled to [0,1] and time scaled to [0,1]. The condition
        // number is then unit-free and comparable across the 1e4 threshold used for the log fit.
        var m = Matrix<double>.Build.Dense(time.Length, 3, (i, j) => j == 0 ? 1 : j == 1 ? (b[i] - b.Min()) / db : (time[i] - time.Min()) / dt);
        ct.ThrowIfCancellationRequested();
        var singular = m.Svd(true).S;ct.ThrowIfCancellationRequested();
        return singular.Minimum() <= singular.Maximum() * 1e-12 ? null : singular.Maximum() / singular.Minimum();
    }
    static SampleKineticLogModel AnalyzeLog(SampleKineticsInput input, double?[] effectiveB, double[][]? covariance, bool noiseAdequate, bool rateDomain, double? condition, CancellationToken ct)
    {
        if (input.EvolutionModel != "multiplicative-monoexponential-log") return new();
        // All disqualifying conditions are gathered before returning, so the result lists every
        // reason and no partial fit is made on a subset of points.
        List<string> failures = [];var o = input.Observations;int n = o.Length;if(n<6)failures.Add("short-train-fewer-than-six-original-observations");
        if (effectiveB.Any(b=>b is null)) failures.Add("unequal-b-grouped-kernel-is-not-linear-log-exp-of-mean-b");
        if (condition is null or >10000) failures.Add("b-time-design-confounded-or-ill-conditioned");
        if (!rateDomain) failures.Add("quantitative-domain-chronology-or-time-convention-unreviewed");
        if (string.IsNullOrWhiteSpace(input.ModelEvidence)) failures.Add("multiplicative-model-not-predeclared");
        if (!noiseAdequate || covariance is null) failures.Add("reviewed-positive-definite-noise-covariance-required-for-log-transform-and-SNR");
        // A single sinh correction per interval is only exact when all durations are equal, within
        // max(1e-9, 1e-10 × first duration).
        if (input.ResponseTimeConvention == "interval-average" && o.Any(p => Math.Abs(p.DurationSeconds - o[0].DurationSeconds) > Math.Max(1e-9, o[0].DurationSeconds * 1e-10))) failures.Add("unequal-interval-durations: linear-log-midpoint-model-cannot-replace-the-interval-average-forward-model");
        var nonpositive=Enumerable.Range(0,n).Where(i=>o[i].Signal<=0||covariance is not null&&o[i].Signal/Math.Sqrt(covariance[i][i])<input.MinimumPositiveSnrForLog).ToArray();
        if(nonpositive.Length>0)failures.Add("nonpositive-or-low-SNR-log-observations: every original signed point remains retained; no subset fit");
        var model=new SampleKineticLogModel { RetainedObservationIndices=Enumerable.Range(0,n).ToArray(), IncompatibleObservationIndices=nonpositive, FailedControls=failures.ToArray() };
        if(failures.Count>0)return model with { Status="unavailable-incompatible-declared-log-model" };
        ct.ThrowIfCancellationRequested();
        double bmin=effectiveB.Min(b=>b!.Value),db=effectiveB.Max(b=>b!.Value)-bmin,origin=o.Min(p=>p.MidpointSeconds),dt=o.Max(p=>p.MidpointSeconds)-origin;
        var design=o.Select((p,i)=>new[]{1d,(effectiveB[i]!.Value-bmin)/db,(p.MidpointSeconds-origin)/dt}).ToArray();double[] log=o.Select(p=>Math.Log(p.Signal)).ToArray();
        // First-order log transform: Cov(ln s_i, ln s_j) ≈ C_ij/(s_i s_j). This is only used after
        // every signal is positive and at least MinimumPositiveSnrForLog, where the linearisation
        // holds.
        var logCov=Enumerable.Range(0,n).Select(i=>Enumerable.Range(0,n).Select(j=>covariance![i][j]/o[i].Signal/o[j].Signal).ToArray()).ToArray();
        if(!PositiveDefinite(logCov,ct))return model with{Status="unavailable-singular-log-noise-support",FailedControls=["first-order-log-covariance-not-positive-definite"]};
        var fit=Fit(design,log,logCov,ct);if(fit is null||fit.Covariance is null)return model with{Status="numerical-fit-unavailable",FailedControls=["log-GLS-design-or-arithmetic-unresolved"]};
        // Undoes the [0,1] scaling of b and time. kPrime and g are negated slopes because the
        // declared model is ln I = m − D·b − g·t. mPrime is the intercept moved from bmin back to
        // b = 0.
        double kPrime=-fit.Coefficients[1]/db,gPerSecond=-fit.Coefficients[2]/dt,mPrime=fit.Coefficients[0]-fit.Coefficients[1]*bmin/db;
        // Maps log-GLS covariance from scaled coordinates (intercept at bmin, slope per db, slope
        // per dt) to (mPrime, kPrime, g) with J = d(mPrime,kPrime,g)/d(c0,c1,c2). Example: db =
        // 4e9 and dt = 480 give d kPrime/d c1 = -2.5e-10 and d g/d c2 ≈ -2.08e-3.
        var jacobian=Matrix<double>.Build.DenseOfArray(new[,]{{1,-bmin/db,0},{0,-1/db,0},{0,0,-1/dt}});double[][] physicalCov=(jacobian*Matrix<double>.Build.DenseOfRowArrays(fit.Covariance)*jacobian.Transpose()).ToRowArrays();
        double[] predicted=fit.Prediction.Select(Math.Exp).ToArray();double intercept=Math.Exp(mPrime);
        // For uniform interval averaging, the mean of exp(−g·t) over duration d equals the
        // midpoint value times sinh(x)/x with x = g·d/2. Dividing out that factor recovers the
        // point amplitude at the time origin. Example: g = 5e-4 and d = 10 give x = 2.5e-3, a
        // factor of about 1.000001.
        double? intervalIntercept=input.ResponseTimeConvention=="interval-average"?Math.Exp(mPrime-LogSinhOverX(gPerSecond*o[0].DurationSeconds/2)):intercept;
        if(predicted.Any(v=>!double.IsFinite(v))||!double.IsFinite(intercept)||!double.IsFinite(intervalIntercept!.Value)||!double.IsFinite(kPrime)||!double.IsFinite(gPerSecond)||physicalCov.SelectMany(r=>r).Any(v=>!double.IsFinite(v))||Enumerable.Range(0,3).Any(i=>physicalCov[i][i]<=0))return model with{Status="numerical-fit-unavailable",FailedControls=["log-model-descriptors-outside-finite-numeric-range"]};
        // R² is computed on log residuals without weights and is descriptive only; compatibility
        // comes from the GLS chi-squared.
        double mean=log.Average();double sst=log.Sum(v=>(v-mean)*(v-mean));double? r2=sst<=0?null:1-fit.Residual.Sum(v=>v*v)/sst;
        double? p=fit.ChiSquared is {} chi&&fit.DegreesOfFreedom>0?Math.Max(0,1-ChiSquared.CDF(fit.DegreesOfFreedom,chi)):null;
        bool? compatible=p is null?null:p.Value>=input.InferenceAlpha;
        // A nonpositive diffusion value suppresses both D and the decay rate, while the intercept
        // and covariance are kept for review.
        return model with{Status=kPrime<=0?"requires-review-nonpositive-measured-diffusion":compatible==false?"requires-review-fixed-log-model-noise-incompatible":"conditional-log-GLS-completed-not-experimentally-validated",MeasuredDiffusionM2PerSecond=kPrime<=0?null:kPrime,ApparentResponseDecayPerSecond=kPrime<=0?null:gPerSecond,Intercept=mPrime,TimeOriginSeconds=origin,EffectiveAmplitude=intercept,IntervalAverageAmplitudeAtTimeOrigin=input.ResponseTimeConvention=="interval-average"?intercept:null,PointAmplitudeAtTimeOrigin=intervalIntercept,ConditionalParameterCovariance=physicalCov,LogResponseCovariance=logCov,Prediction=predicted,LogResidual=fit.Residual,R2DescriptiveLog=r2,ChiSquared=fit.ChiSquared,DegreesOfFreedom=fit.DegreesOfFreedom,NoiseCompatible=compatible,NoiseCompatibilityStatus="conditional-first-order-log-Gaussian-covariance-fixed-model-no-selection",FailedControls=kPrime>0?[]:["nonpositive-diffusion-invalid-for-the-declared-free-monoexponential-model"]};
    }
    /// <summary>
    /// Stable ln(sinh x / x) that is even in x. A Taylor series is used below 1e-4 to avoid
    /// cancellation. At 20 and above, the form x − ln(2x) + ln(1 − e^(−2x)) avoids overflow of Sinh
    /// for large x.
    /// </summary>
    static double LogSinhOverX(double x){double a=Math.Abs(x);if(a<1e-4)return Math.Log(1+a*a/6+Math.Pow(a,4)/120);if(a>=20)return a-Math.Log(2*a)+Math.Log(1-Math.Exp(-2*a));return Math.Log(Math.Sinh(a)/a);}
    private static string FormatValue(double? v, bool es) => v is null ? (es ? "desconocido" : "unknown") : v.Value.ToString("G6", CultureInfo.InvariantCulture);
    private static string FormatCompatibility(bool? v, bool es) => v is null ? (es ? "desconocida" : "unknown") : v.Value ? (es ? "sí, condicionado" : "yes, conditional") : (es ? "no, revisar" : "no, review");
    private static string DescribeFailure(string code, bool es)
    {
        static bool P(string code, string start) => code.StartsWith(start, StringComparison.Ordinal);
        // Matches by ordinal prefix, checked in this order. Earlier prefixes take precedence, and
        // any unmatched code falls through to the generic message.
        return P(code,"fewer-than-three")?(es?"Faltan al menos tres tiempos distintos de control.":"At least three distinct control times are missing."):
            P(code,"incompatible-encoding")?(es?"El grupo mezcla operadores de atenuación diferentes; no se compara como control equivalente.":"The group mixes different attenuation operators; not a matched control."):
            P(code,"quantitative-domain")||P(code,"apparent-rate-domain")?(es?"Falta revisión del protocolo cuantitativo, referencias, aditivos, condiciones o metadatos comunes.":"Quantitative protocol, references, additives, conditions or common metadata review is missing."):
            P(code,"nonpositive-control")||P(code,"nonpositive-or-low-SNR")?(es?"Hay respuestas no positivas o S/R insuficiente; se conservan los datos firmados, sin forzar un ajuste logarítmico.":"Nonpositive responses or insufficient SNR; signed data are retained without forcing a log fit."):
            P(code,"zero-first")?(es?"El primer control es cero: no se normaliza por él ni se inventa una tasa relativa.":"First control is zero: no division or invented relative rate."):
            P(code,"relative-denominator")||P(code,"relative-rate-low")?(es?"El denominador o control inicial tiene ruido desconocido o S/R baja: use respuesta firmada; la incertidumbre de cocientes puede no ser fiable y la tasa fraccional no está disponible.":"Denominator or initial control noise is unknown or SNR is low: use signed response; ratio uncertainty may be unreliable and the fractional rate is unavailable."):
            P(code,"unequal-b")?(es?"Filas agrupadas con b distintos: el promedio de kernels no es el kernel del b medio.":"Grouped unequal-b rows: averaged kernels are not the kernel of mean b."):
            P(code,"unequal-interval")?(es?"Duraciones distintas: el modelo logarítmico lineal no representa exactamente las medias temporales.":"Unequal durations: the linear log model does not exactly represent time averages."):
            P(code,"chronology")?(es?"Ventanas solapadas u orden temporal contradictorio; no se infiere evolución temporal.":"Overlapping windows or contradictory chronology; time inference is unavailable."):
            P(code,"b-time")?(es?"Difusión y tiempo no se separan de forma fiable bajo el modelo declarado; revise el diseño prospectivo.":"Diffusion and time are not reliably separable under the declared model; review prospective design."):
            P(code,"multiplicative-model")?(es?"El modelo multiplicativo no se declaró antes del ajuste.":"The multiplicative model was not declared before fitting."):
            P(code,"point-observable")||P(code,"response-time-convention")?(es?"La ventana de muestreo temporal no tiene evidencia; no suponga medias uniformes ni sustituya adquisiciones por puntos centrales.":"Temporal sampling-window convention lacks evidence; do not assume uniform means or substitute midpoint observations."):
            P(code,"control-selection")?(es?"La selección de controles no está documentada antes de observar sus respuestas.":"Control selection before observing responses is undocumented."):
            P(code,"reviewed-positive")||P(code,"noise-")||P(code,"no-adequate")?(es?"Ruido, covarianza, normalización compartida o controles/cronología insuficientes; compatibilidad e incertidumbre siguen desconocidas.":"Noise, covariance, shared normalization or controls/chronology inadequate; compatibility and uncertainty remain unknown."):
            P(code,"short-train")?(es?"Tren demasiado corto para el modelo conjunto declarado.":"Train too short for the declared joint model."):
            P(code,"nonpositive-diffusion")?(es?"D no positiva: modelo monoexponencial libre físicamente incompatible, revisar.":"Nonpositive D: physically incompatible free monoexponential model, review."):es?"Control numérico no superado; revise su código y evidencia en el JSON.":"Numerical control failed; inspect its code and evidence in JSON.";
    }
}
