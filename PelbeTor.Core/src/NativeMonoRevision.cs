/*
 * Recomputes each peak's monoexponential fit with a shared signed nonlinear policy against
 * physical b values, and binds every new fit to hashed evidence of its parent state, reference
 * context and point identity. Derive checks the source, makes an independent JSON copy, resolves
 * physical b and fits every signal. It then stores the fit in kernel-rate units with its evidence,
 * and confirms that no non-mono value and no part of the source changed. Validate later recomputes
 * the same hashes and fits against a loaded state. Stamp copies evidence fields into an output
 * row.
 */
using System.Globalization;
using System.Text.Json;
namespace PelbeTor.Core;

/// <summary>Result of a monoexponential fit.</summary>
public sealed record MonoFit(double Decay, double DecaySE, double R2, double[] Prediction);

public static class NativeMonoRevision {
    /// <summary>
    /// Written into every evidence record; Validate rejects any other value.
    /// </summary>
    public const string Schema = "pelbetor.native-mono-revision.v1";
    public const string ProtocolColumn = "MonoexponentialFitProtocol";

    /// <summary>
    /// Precondition: parentStateSha256 must be exactly 64 hex digits. RunId must be non-empty,
    /// authorization non-blank, and signalSigmaProxy must hold one entry per peak, matched to peaks
    /// by array index.
    /// </summary>
    public static NativeRunState Derive(NativeRunState source, string parentStateSha256, string authorization, double[] signalSigmaProxy, CancellationToken ct = default) {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        RequirePhysicalState(source);
        if (!Hex(parentStateSha256) || source.Job.RunId == Guid.Empty || string.IsNullOrWhiteSpace(authorization) || signalSigmaProxy == null || signalSigmaProxy.Length != source.Peaks.Length || source.Peaks.Length == 0) {
            throw new ArgumentException("A literal pinned parent SHA256, original RunId, explicit authorization and one original-point sigma per signal are required.");
        }
        Validate(source, ct);
        // Hashed before any work so the final check can prove the source object was left
        // untouched.
        var sourceSha = SharedMonoFitPolicy.Hash(source);
        var invariant = InvariantHash(source);
        var reference = ReferenceHash(source);
        // Serializing and deserializing with the state options builds new objects, so later
        // per-peak edits never reach the caller's state.
        var clone = JsonSerializer.Deserialize<NativeRunState>(JsonSerializer.Serialize(source, NativeAnalysisService.StateOptions), NativeAnalysisService.StateOptions) ?? throw new InvalidDataException("Cannot create an independent Native mono revision.");
        var b = ResolvePhysicalB(clone);
        var peaks = clone.Peaks.Select((peak, index) => {
            ct.ThrowIfCancellationRequested();
            var rich = SharedMonoFitPolicy.Fit(b, peak.Signal, signalSigmaProxy[index], ct);
            // The evidence starts with an empty EvidenceSha256 because EvidenceHash always blanks
            // that field before hashing. This lets Validate reproduce the same value from the
            // stored record.
            var evidence = new NativeMonoRevisionEvidence(Schema, "signed-nonlinear-zero-offset-equal-weight-all-v1", parentStateSha256.ToUpperInvariant(), source.Job.RunId, authorization, index + 1, peak.Peak.Index, peak.Peak.Label, peak.Suffix, peak.Peak.Ppm, invariant, reference, ResolutionLabel(clone), rich, "");
            evidence = evidence with { EvidenceSha256 = EvidenceHash(evidence) };
            // Decay and its SE are divided by BaseCoefficient to store them in kernel-rate units;
            // for example, a physical decay of 4 with coefficient 2 is stored as 2. R2 and the
            // prediction are kept unchanged.
            return peak with { Mono = new MonoFit(rich.Fit.Decay / clone.BaseCoefficient, rich.Fit.DecaySE / clone.BaseCoefficient, rich.Fit.R2, rich.Fit.Prediction.ToArray()), MonoRevision = evidence };
        }).ToArray();
        var revised = clone with { Peaks = peaks };
        // InvariantHash leaves out Mono and MonoRevision, so any difference here means a value
        // other than the mono fit was altered.
        if (InvariantHash(revised) != invariant || SharedMonoFitPolicy.Hash(source) != sourceSha) throw new InvalidDataException("Mono-only derivation changed its parent or a non-mono scientific value.");
        return revised;
    }

    public static void Validate(NativeRunState state, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Peaks == null) throw new InvalidDataException("Native mono revision has no peak states.");
        // States in which no peak carries a mono revision are legacy states and are accepted unchecked.
        if (state.Peaks.All(p => p.MonoRevision == null)) return;
        ct.ThrowIfCancellationRequested();
        RequirePhysicalState(state);
        // Revisions are all-or-none: once any peak carries evidence, every peak must.
        if (state.Peaks.Any(p => p.MonoRevision == null)) throw new InvalidDataException("A Native mono revision cannot mix legacy log-OLS and common signed-nonlinear signals.");
        var invariant = InvariantHash(state);
        var reference = ReferenceHash(state);
        // The first peak's evidence is the reference that all peaks must share for parent hash,
        // RunId and authorization.
        var first = state.Peaks[0].MonoRevision;
        foreach (var (peak, index) in state.Peaks.Select((p, i) => (p, i))) {
            ct.ThrowIfCancellationRequested();
            var ev = peak.MonoRevision;
            if (ev.Schema != Schema || ev.Protocol != "signed-nonlinear-zero-offset-equal-weight-all-v1" || !Hex(ev.ParentStateSha256) || ev.ParentRunId == Guid.Empty || string.IsNullOrWhiteSpace(ev.Authorization) ||
                ev.ParentStateSha256 != first.ParentStateSha256 || ev.ParentRunId != first.ParentRunId || ev.Authorization != first.Authorization ||
                ev.PeakNumber != index + 1 || ev.OriginalPointIndexOneBased != peak.Peak.Index || ev.Label != peak.Peak.Label || ev.Suffix != peak.Suffix || ev.Ppm != peak.Peak.Ppm ||
                ev.InvariantStateSha256 != invariant || ev.ReferenceContextSha256 != reference || ev.PhysicalBResolution != ResolutionLabel(state) ||
                ev.Result == null || ev.EvidenceSha256 != EvidenceHash(ev)) throw new InvalidDataException("Native mono evidence has an unknown protocol or changed parent, point identity, reference, inversion or physical recipe.");
            SharedMonoFitPolicy.Validate(ev.Result, ResolvePhysicalB(state), peak.Signal, ct);
            // Multiplies the stored kernel-rate values back by BaseCoefficient, which inverts the
            // division in Derive. The result must match the fit recorded in the evidence.
            SharedMonoFitPolicy.RequireSameFit(new MonoFit(peak.Mono.Decay * state.BaseCoefficient, peak.Mono.DecaySE * state.BaseCoefficient, peak.Mono.R2, peak.Mono.Prediction), ev.Result.Fit, "Native kernel-rate conversion does not reproduce the bound physical mono fit.");
        }
    }

    public static void Stamp(IDictionary<string, string> row, NativePeakState peak) {
        var ev = peak.MonoRevision;
        // Legacy peaks without evidence leave the row untouched.
        if (ev == null) return;
        row[ProtocolColumn] = ev.Protocol;
        row["MonoexponentialFitEvidenceSha256"] = ev.EvidenceSha256;
        row["MonoexponentialParentStateSha256"] = ev.ParentStateSha256;
        row["MonoexponentialParentRunId"] = ev.ParentRunId.ToString();
        // Formatted with the invariant culture so the count does not depend on machine locale.
        row["MonoexponentialObservations"] = ev.Result.ObservationCount.ToString(CultureInfo.InvariantCulture);
        row["MonoexponentialR2Domain"] = "signed-intensity";
        row["MonoexponentialOffsetPolicy"] = "fixed-zero";
        row["MonoexponentialNoiseCompatibility"] = "unknown-operational-one-point-proxy";
    }

    /// <summary>
    /// Hashes every scientific value except each peak's Mono and MonoRevision. Job fields are
    /// listed one by one, so only these are covered.
    /// </summary>
    public static string InvariantHash(NativeRunState s) => SharedMonoFitPolicy.Hash(new {
        Job = new { s.Job.Schema, s.Job.GradientInput, s.Job.SampleName, s.Job.RawDataRoot, s.Job.ExperimentNumbers, s.Job.ProcessNumber, s.Job.Peaks, s.Job.References, s.Job.ReferenceFactorTransfer, s.Job.NoInternalReferenceDecision, s.Job.Mass, s.Job.Settings },
        s.Temperature, s.BaseCoefficient, s.ReferenceFactor, s.ReferenceCI, s.Axis, s.Observed, s.Infinite, s.Mass, s.X, s.Gradients, s.Temperatures,
        Peaks = s.Peaks.Select(p => new { p.Peak, p.Suffix, p.Signal, p.Inversion, p.FlowRowFactors, p.ForwardModel, p.ForwardDiagnostics }).ToArray(),
        s.Calibration, s.References, s.AlphaSearch, s.BValues, s.SupportPreflight, s.DistributionSupportReviews, s.ReferenceExtractions });

    public static double[] ResolvePhysicalB(NativeRunState s) {
        if (s.Job?.ExperimentNumbers == null || s.Peaks == null || s.Peaks.Length == 0 || s.X == null || !double.IsFinite(s.BaseCoefficient) || s.BaseCoefficient <= 0) throw new InvalidDataException("Complete native state coordinates are required to resolve physical b.");
        var n = s.Job.ExperimentNumbers.Length; double[] b;
        // Explicitly archived b values take priority over anything derived from forward models.
        if (s.BValues != null) b = s.BValues.ToArray();
        else {
            // Without archived b, the first peak's source b is the candidate, and every peak's
            // model must agree with it.
            var model = s.Peaks[0].ForwardModel ?? throw new InvalidDataException("No archived physical b or original forward model is available; kernel-coordinate conversion alone is not a fallback.");
            b = model.SourceBSi.ToArray();
            foreach (var p in s.Peaks) {
                var m = p.ForwardModel ?? throw new InvalidDataException("Every signal must retain its own original physical forward encoding.");
                m.Validate();
                // Each forward model must be a pure identity encoding. Row i must draw only from
                // source point i with weight 1, displayed b must equal source b, and the archived
                // observations must equal the peak's signal.
                var identity = m.SourceBSi.Length == n && m.BDisplaySi.Length == n && m.SourceBSi.SequenceEqual(b) && m.BDisplaySi.SequenceEqual(b) && m.RowOperator.Length == n && m.Observed != null && m.Observed.SequenceEqual(p.Signal) && !m.RowOperator.Where((r, i) => r.SourceIndices.Length != 1 || r.SourceIndices[0] != i || r.Weights.Length != 1 || r.Weights[0] != 1d).Any();
                if (!identity) throw new InvalidDataException("Archived forward observations are grouped, changed or disagree across signals; no physical mono b is inferred from their displayed mean.");
            }
        }
        // Needs finite non-negative b, at least three distinct values, and X consistent with b.
        // For example, X = 2e-9 with BaseCoefficient 2 gives 2e-9 / 2 * 1e9 = 1, which must be
        // near b = 1.
        if (b.Length != n || s.X.Length != n || b.Any(v => !double.IsFinite(v) || v < 0) || b.Distinct().Count() < 3 || s.X.Where((x, i) => !SharedMonoFitPolicy.NearRelative(x / s.BaseCoefficient * 1e9, b[i])).Any()) throw new InvalidDataException("Archived physical b does not reproduce the original kernel-coordinate encoding and coefficient.");
        return b;
    }
    /// <summary>
    /// Covers the job's reference settings and the extracted reference results, so Validate can
    /// detect a changed reference context.
    /// </summary>
    private static string ReferenceHash(NativeRunState s) => SharedMonoFitPolicy.Hash(new { s.Job.References, s.Job.ReferenceFactorTransfer, s.Job.NoInternalReferenceDecision, s.ReferenceExtractions, ReferenceRows = s.References, s.ReferenceFactor, s.ReferenceCI, s.Temperature });
    private static string EvidenceHash(NativeMonoRevisionEvidence e) => SharedMonoFitPolicy.Hash(e with { EvidenceSha256 = "" });
    private static string ResolutionLabel(NativeRunState s) => s.BValues != null ? "archived-explicit-physical-b-v1" : "archived-identity-original-forward-encoding-v1";
    /// <summary>
    /// Accepts either letter case; Derive upper-cases the value before storing it in evidence.
    /// </summary>
    private static bool Hex(string? value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
    private static void RequirePhysicalState(NativeRunState s) {
        // Requires at least four distinct experiment numbers, and one finite signal value per
        // experiment for every peak. BaseCoefficient, ReferenceFactor and Temperature.Factor must
        // each be finite and positive.
        if (s.Job == null || s.Job.ExperimentNumbers == null || s.Peaks == null || s.Peaks.Length == 0 || s.X == null || s.Temperature == null || s.Job.ExperimentNumbers.Length < 4 || s.X.Length != s.Job.ExperimentNumbers.Length || s.Job.ExperimentNumbers.Distinct().Count() != s.Job.ExperimentNumbers.Length || !double.IsFinite(s.BaseCoefficient) || s.BaseCoefficient <= 0d || !double.IsFinite(s.ReferenceFactor) || s.ReferenceFactor <= 0d || !double.IsFinite(s.Temperature.Factor) || s.Temperature.Factor <= 0d || s.Peaks.Any(p => p == null || p.Peak == null || p.Signal == null || p.Signal.Length != s.Job.ExperimentNumbers.Length || p.Signal.Any(y => !double.IsFinite(y)))) throw new InvalidDataException("An explicit complete physical b/signed-signal state and finite positive calibration factors are required for a mono-only revision.");
        // Called only for its checks; the resolved b is discarded here.
        ResolvePhysicalB(s);
    }
}
