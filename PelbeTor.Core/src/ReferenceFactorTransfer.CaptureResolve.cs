/*
 * Captures a hashed description of one acquisition ramp, binds a confirmed TTMS reference factor
 * from one ramp to that context, and checks whether it may be reused on a different ramp of the
 * same sample. The flow is CaptureContext for source and target, CaptureSource on the source
 * context, Confirm with a reason, and Resolve when the target is analysed. Each stage embeds the
 * earlier records and adds its own SHA-256 over them, so validation can recompute every hash.
 * VerifySource and VerifyContext go further by reloading raw data, re-running discovery and
 * re-reading the archived artifact.
 */
namespace PelbeTor.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Explicit, target-specific reuse of a constant reference factor. It is never a local fit.</summary>
public static class ReferenceFactorTransfer
{
    /// <summary>
    /// ValidateDecision compares this text exactly and DecisionHash includes it, so any edit makes
    /// every stored decision fail validation.
    /// </summary>
    public const string Notice =
        "Explicit transfer of a constant source reference factor, not a local reference fit. The source point mask is never transferred. Source conditional-fit precision is not the uncertainty of transfer. Target temperature correction is calculated separately and applied once. Acquisition differences and within-sample evolution are not experimentally validated by this decision.";

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool Positive(double x) => double.IsFinite(x) && x > 0d;
    /// <summary>
    /// Accepts exactly 64 hex characters in either case, the length of a hex SHA-256.
    /// </summary>
    private static bool Hash(string? x) => x is { Length: 64 } && x.All(Uri.IsHexDigit);
    /// <summary>
    /// Normalises to a full path without trailing separators, so "C:\data\" and "C:\data" compare
    /// equal.
    /// </summary>
    private static string Root(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');

    /// <summary>
    /// Relative agreement within 1e-10, and both values must be positive; for example Near(2,
    /// 2.0000000001) holds because 2/2.0000000001 - 1 is about -5e-11.
    /// </summary>
    private static bool Near(double a, double b) => Positive(a) && Positive(b) && Math.Abs(a / b - 1d) <= 1e-10;

    /// <summary>
    /// Returns the evidence schema only for the two accepted selection shapes: v3 needs an accepted
    /// manual selection with no point selection, and v2 needs an accepted automatic point selection
    /// with no manual one. This applies to both the evidence and its spec. Anything else throws, so
    /// SelectedRows and SelectionPolicy throw on the same inputs.
    /// </summary>
    public static string SelectionProtocol(ReferenceExtractionEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.Schema == "pelbetor.reference-extraction-evidence.v3" &&
            evidence.ManualSelection is { Evidence: { Accepted: true } } &&
            evidence.Spec.ManualSelection is not null && evidence.PointSelection is null && evidence.Spec.PointSelection is null)
            return evidence.Schema;
        if (evidence.Schema == "pelbetor.reference-extraction-evidence.v2" &&
            evidence.PointSelection is { Accepted: true } &&
            evidence.Spec.PointSelection is not null && evidence.ManualSelection is null && evidence.Spec.ManualSelection is null)
            return evidence.Schema;
        throw new InvalidDataException("A transfer source requires an archived accepted automatic selection or an explicitly confirmed manual selection, not a diagnostic proposal or unselected historical fit.");
    }

    /// <summary>
    /// The null-forgiving accesses rely on SelectionProtocol having already proved the chosen
    /// branch's object is present.
    /// </summary>
    public static int SelectedRows(ReferenceExtractionEvidence evidence) =>
        SelectionProtocol(evidence) == "pelbetor.reference-extraction-evidence.v3"
            ? evidence.ManualSelection!.Evidence!.SelectedRows
            : evidence.PointSelection!.SelectedRows;

    public static ReferencePointSelectionPolicy SelectionPolicy(ReferenceExtractionEvidence evidence) =>
        SelectionProtocol(evidence) == "pelbetor.reference-extraction-evidence.v3"
            ? evidence.ManualSelection!.Evidence!.Policy
            : evidence.PointSelection!.Policy;

    /// <summary>
    /// Builds a target or source context from live data. Raw input hashes are captured first and
    /// passed back to VerifyInputs only after discovery and hashing, so the whole read sits between
    /// those two calls.
    /// </summary>
    public static ReferenceFactorTransferContext CaptureContext(SampleConfiguration sample,
        AnalysisSettings settings, string sampleIdentity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sample); ArgumentNullException.ThrowIfNull(settings); ct.ThrowIfCancellationRequested();
        // The identity is stored trimmed, and the 256-character limit applies after trimming.
        if (string.IsNullOrWhiteSpace(sampleIdentity) || sampleIdentity.Trim().Length > 256 || sample.ProcessNumber < 1)
            throw new InvalidDataException("An explicit sample identity and positive process are required for reference-factor transfer.");
        var expected = ExperimentExpression.Parse(sample.ExperimentExpression);
        // Raw hashes are taken before discovery, and ValidateContext later expects three hashes
        // per experiment.
        var raw = SharedReferenceAttenuation.CaptureRawInputs(sample.DataRoot, expected, sample.ProcessNumber, ct);
        NumericExperimentInfo[] experiments;
        // A custom calibration is passed to discovery as a one-element array, or as null when
        // absent.
        experiments = RampDetector.ValidateRange(sample,
            new BrukerSpectrumService().Discover(sample.DataRoot, sample.ProcessNumber,
                settings.CustomCalibration is null ? null : [settings.CustomCalibration]));
        MolecularDomain.Validate(experiments);
        // Every experiment needs a positive finite temperature; the TemperatureK!.Value reads
        // below depend on this check.
        if (experiments.Any(a => a.TemperatureK is not { } t || !Positive(t)))
            throw new InvalidDataException("Reference-factor transfer requires the actual source and target acquisition temperatures.");
        string probe; double[] b;
        // With explicit calibration inputs, b-values come from the sample's gradient input rather
        // than from native coefficients.
        if (settings.CustomCalibration?.UsesExplicitInputs == true)
        {
            probe = settings.CustomCalibration.ProbeName;
            b = (sample.GradientInput ?? throw new InvalidDataException("Explicit gradient inputs are required for this calibration.")).ValidateAndGetB(settings.CustomCalibration, sample, experiments);
        }
        else
        {
            var resolved = experiments.Select(a => NativeCalibration.Resolve(settings, a)).ToArray();
            probe = resolved[0].ProbeName;
            // All experiments must share the probe name and a native coefficient within 1e-12
            // relative of the first one.
            if (resolved.Any(r => r.ProbeName != probe || Math.Abs(r.NativeCoefficient / resolved[0].NativeCoefficient - 1d) > 1e-12))
                throw new InvalidDataException("Mixed probe calibration or instrumental coefficient within a transfer context.");
            // b = (gradient% / 100)² / coefficient × 1e9; for example 50 % gives 0.25 /
            // coefficient × 1e9.
            b = experiments.Select((a, i) => Math.Pow(a.GradientPercent!.Value / 100d, 2d) / resolved[i].NativeCoefficient * 1e9d).ToArray();
        }
        // The calibration identity hashes the profile, not the experiments, so two ramps on the
        // same calibration get the same value.
        var calibration = CalibrationIdentity(settings, probe);
        // Acquisitions pair each experiment with b[i] by position, so their order matches
        // ExperimentNumbers. Local reference labels and diagnostics are sorted ordinally to keep
        // the hash stable.
        var context = new ReferenceFactorTransferContext
        {
            SampleIdentity = sampleIdentity.Trim(), DataRoot = Root(sample.DataRoot),
            ExperimentExpression = string.Join(",", experiments.Select(a => a.Number)), ExperimentNumbers = experiments.Select(a => a.Number).ToArray(),
            ProcessNumber = sample.ProcessNumber, Nucleus = experiments[0].ObservedNucleus, Solvent = InternalReferenceCatalogue.NormalizeSolvent(experiments[0].Solvent),
            ProbeName = probe, CalibrationIdentitySha256 = calibration, ProbeType = settings.ProbeType,
            CustomCalibration = settings.CustomCalibration is null ? null : AnalysisRunner.Clone(settings.CustomCalibration),
            GradientInput = sample.GradientInput is null ? null : AnalysisRunner.Clone(sample.GradientInput),
            MeanTemperatureK = experiments.Average(a => a.TemperatureK!.Value), InputHashes = raw,
            ActiveLocalReferenceLabels = sample.References.Where(r => r.Enabled).Select(r => r.Label).Order(StringComparer.Ordinal).ToArray(),
            PendingLocalReferenceDiagnostics = sample.ReferenceAssignmentErrors.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value),
            Acquisitions = experiments.Select((a, i) => new ReferenceFactorTransferAcquisition(a.Number, a.GradientPercent, a.TemperatureK!.Value,
                a.PulseProgram, a.GradientShape, a.BigDeltaSeconds, a.PulseMicroseconds, a.RecoverySeconds, b[i])).ToArray()
        };
        // ContextHash omits ContextSha256, so filling it in does not change the hash that
        // ValidateContext recomputes.
        context = context with { ContextSha256 = ContextHash(context) };
        context.Validate();
        SharedReferenceAttenuation.VerifyInputs(raw, ct);
        return context;
    }

    /// <summary>
    /// Binds a confirmed local TTMS result to its context and evidence, then immediately runs full
    /// verification against the raw data and the archived artifact.
    /// </summary>
    public static ReferenceFactorTransferSource CaptureSource(ReferenceFactorTransferContext context,
        ReferenceExtractionEvidence evidence, ReferenceFactorSourceRequest request, bool acknowledged, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(evidence); ArgumentNullException.ThrowIfNull(request);
        // The caller must state that the identity and Rh were confirmed locally; without that flag
        // nothing is captured.
        if (!acknowledged) throw new InvalidOperationException("The source identity/Rh must already be explicitly confirmed in its local saved result; this descriptor does not authorize any transfer.");
        // CapturedUtc uses UtcNow, whose zero offset ValidateSource requires.
        var source = new ReferenceFactorTransferSource
        {
            Context = AnalysisRunner.Clone(context), Evidence = AnalysisRunner.Clone(evidence),
            Label = request.Label.Trim(), RadiusAngstrom = request.RadiusAngstrom, ExpectedD = request.ExpectedD,
            ReferenceFactor = request.ReferenceFactor, ReferenceCI95 = request.ReferenceCI95, ViscosityPaS = request.ViscosityPaS,
            IdentityEvidence = request.IdentityEvidence.Trim(), SourceRevisionId = request.SourceRevisionId,
            SourceRevisionKind = request.SourceRevisionKind, SourceArtifact = request.SourceArtifact with { },
            Actor = request.Actor.Trim(), CapturedUtc = DateTimeOffset.UtcNow
        };
        // SourceHash excludes SourceSha256 itself, in the same way as the context hash.
        source = source with { SourceSha256 = SourceHash(source) };
        source.Validate(); VerifySource(source, ct); return source;
    }

    /// <summary>
    /// The public check always replays the reference policy, which uses full evidence validation.
    /// </summary>
    public static ReferenceFactorTransferCompatibility CheckTarget(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target) =>
        CheckTarget(source, target, replayReferencePolicy: true);

    /// <summary>
    /// Lists every blocker instead of stopping at the first, and always attaches the acquisition
    /// differences.
    /// </summary>
    public static ReferenceFactorTransferCompatibility CheckTarget(ReferenceFactorTransferSource source,
        ReferenceFactorTransferContext target, bool replayReferencePolicy)
    {
        // When replay is off, source validation takes the archive path instead of re-running full
        // evidence validation.
        if (replayReferencePolicy) source.Validate();
        else source.ValidateArchive();
        target.Validate();
        var blockers = new List<string>(); var s = source.Context;
        if (!s.SampleIdentity.Equals(target.SampleIdentity, StringComparison.Ordinal)) blockers.Add("different-sample-identity");
        // Roots are compared case-insensitively after normalisation.
        if (!Root(s.DataRoot).Equals(Root(target.DataRoot), StringComparison.OrdinalIgnoreCase)) blockers.Add("different-data-root");
        if (s.ProcessNumber != target.ProcessNumber) blockers.Add("different-process");
        if (s.Nucleus != target.Nucleus) blockers.Add("different-nucleus");
        if (s.Solvent != target.Solvent) blockers.Add("different-solvent");
        if (s.ProbeName != target.ProbeName || s.CalibrationIdentitySha256 != target.CalibrationIdentitySha256) blockers.Add("different-probe-calibration");
        // Any shared experiment number blocks the transfer, so the source ramp can never be reused
        // on itself or on an overlapping ramp.
        if (s.ExperimentNumbers.Intersect(target.ExperimentNumbers).Any()) blockers.Add("same-or-overlapping-source-ramp");
        // A target that still has enabled local references is blocked; transfer is only for
        // targets without a local fit.
        if (target.ActiveLocalReferenceLabels.Length != 0) blockers.Add("target-has-active-local-references");
        return new ReferenceFactorTransferCompatibility(blockers.Count == 0, [.. blockers], Differences(s, target));
    }

    /// <summary>
    /// Adds reverification of both sides against disk to the compatibility check, and throws
    /// instead of returning blockers.
    /// </summary>
    public static void ValidateTarget(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var c = CheckTarget(source, target); if (!c.Compatible) throw new InvalidOperationException("Incompatible explicit reference-factor transfer: " + string.Join("; ", c.Blockers));
        VerifySource(source, ct); VerifyContext(target, ct);
    }

    /// <summary>
    /// Requires acknowledgement, an actor of at most 256 characters and a reason of at least 15
    /// trimmed characters. Both sides are reverified before the decision is built.
    /// </summary>
    public static ReferenceFactorTransferDecision Confirm(ReferenceFactorTransferSource source, ReferenceFactorTransferContext target,
        string reason, string actor, bool acknowledged, CancellationToken ct = default)
    {
        if (!acknowledged || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 15 || reason.Length > 4000 || string.IsNullOrWhiteSpace(actor) || actor.Length > 256)
            throw new InvalidOperationException("Explicit transfer acknowledgement, author and a reason of at least15 characters are required.");
        // Runs before anything is built, so an incompatible or changed target never yields a
        // decision.
        ValidateTarget(source, target, ct);
        var d = new ReferenceFactorTransferDecision
        {
            Source = AnalysisRunner.Clone(source), Target = AnalysisRunner.Clone(target), Reason = reason.Trim(), Actor = actor.Trim(), Acknowledged = true,
            ConfirmedUtc = DateTimeOffset.UtcNow, AcquisitionDifferences = Differences(source.Context, target)
        };
        // DecisionHash omits DecisionSha256; d.Validate then recomputes it and re-runs CheckTarget
        // on the embedded copies.
        d = d with { DecisionSha256 = DecisionHash(d) }; d.Validate(); return d;
    }

    /// <summary>
    /// Applies a stored decision only to a target whose context hash matches the one confirmed,
    /// after reverifying source and target on disk.
    /// </summary>
    public static ReferenceFactorTransferResolution Resolve(ReferenceFactorTransferDecision decision, ReferenceFactorTransferContext target, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        decision.Validate();
        target.Validate();
        // Any change to the target's raw inputs, encoding or calibration changes ContextSha256, so
        // an old decision cannot carry over.
        if (decision.Target.ContextSha256 != target.ContextSha256) throw new InvalidDataException("The transfer decision belongs to a different target, raw input set, encoding or calibration.");
        ValidateTarget(decision.Source, target, ct);
        // The factor and CI95 come out exactly as stored in the source, together with both hashes
        // and Spanish and English descriptions.
        return new ReferenceFactorTransferResolution(decision.Source.ReferenceFactor, decision.Source.ReferenceCI95, decision.Source.SourceSha256, decision.DecisionSha256,
            Describe(decision, "es"), Describe(decision, "en"));
    }
    public static string Describe(ReferenceFactorTransferDecision d, string language)
    {
        // Any language other than "en" gets the Spanish text.
        bool en = language == "en"; var s = d.Source;
        var culture = CultureInfo.GetCultureInfo(en ? "en-GB" : "es-ES");
        // G9 with the culture's separator, so 1.05 prints as "1,05" in Spanish and "1.05" in
        // English.
        string F(double n) => n.ToString("G9", culture);
        return en
            ? $"EXPLICIT TRANSFER — source {s.Context.SampleIdentity}, exp. {Range(s.Context)}, {s.Label}; fRef={F(s.ReferenceFactor)} constant. Source D={F(s.Evidence.MeasuredD)} ×10⁻⁹ m²/s; n={SelectedRows(s.Evidence)}/{s.Evidence.Experiments.Length}; R²={F(s.Evidence.R2)}; source T={F(s.Context.MeanTemperatureK)} K. Target exp. {Range(d.Target)}, T={F(d.Target.MeanTemperatureK)} K; its fT is calculated separately, once. NOT a target local fit; the source mask is not copied. Conditional source-fit precision is not transfer uncertainty. Reason: {d.Reason}. Acquisition differences: {string.Join("; ", d.AcquisitionDifferences)}. Experimental validity across ramps is unestablished."
            : $"TRANSFERENCIA EXPLÍCITA — fuente {s.Context.SampleIdentity}, exp. {Range(s.Context)}, {s.Label}; fRef={F(s.ReferenceFactor)} constante. D fuente={F(s.Evidence.MeasuredD)} ×10⁻⁹ m²/s; n={SelectedRows(s.Evidence)}/{s.Evidence.Experiments.Length}; R²={F(s.Evidence.R2)}; T fuente={F(s.Context.MeanTemperatureK)} K. Destino exp. {Range(d.Target)}, T={F(d.Target.MeanTemperatureK)} K; su fT se calcula por separado, una sola vez. NO es un ajuste local del destino; no se copia la máscara fuente. La precisión condicional del ajuste fuente no es incertidumbre de transferencia. Motivo: {d.Reason}. Diferencias de adquisición: {string.Join("; ", d.AcquisitionDifferences)}. No se ha demostrado validez experimental entre rampas.";
    }
    /// <summary>
    /// Consecutive ascending runs print compactly, for example [10,11,12,13,14,15] gives "10:15".
    /// Gaps, descending order or a single experiment fall back to the stored expression.
    /// </summary>
    private static string Range(ReferenceFactorTransferContext c) => c.ExperimentNumbers.Length is > 1 && c.ExperimentNumbers.Zip(c.ExperimentNumbers.Skip(1)).All(p => p.Second == p.First + 1)
        ? $"{c.ExperimentNumbers[0]}:{c.ExperimentNumbers[^1]}" : c.ExperimentExpression;

    /// <summary>
    /// Checks a context's structure and recomputes its calibration identity and hash; it reads no
    /// files.
    /// </summary>
    internal static void ValidateContext(ReferenceFactorTransferContext c)
    {
        // The null check comes first so the large condition below can dereference every vector.
        if (c is null || c.ExperimentNumbers is null || c.Acquisitions is null || c.InputHashes is null || c.ActiveLocalReferenceLabels is null || c.PendingLocalReferenceDiagnostics is null) throw new InvalidDataException("Missing reference-factor context vectors.");
        // At least six distinct positive experiments are required, and the stored expression must
        // parse back to exactly this ordered list. Only 1H in CDCl3 passes. The mean temperature
        // must match the acquisitions' average within 1e-12 relative, with three input hashes per
        // experiment. The calibration identity and context hash are recomputed.
        if (c.Schema != "pelbetor.reference-factor-context.v1" || string.IsNullOrWhiteSpace(c.SampleIdentity) ||
            c.SampleIdentity.Length > 256 || !Path.IsPathFullyQualified(c.DataRoot) ||
            c.ProcessNumber < 1 || c.ExperimentNumbers.Length < 6 || c.ExperimentNumbers.Any(n => n < 1) ||
            c.ExperimentNumbers.Distinct().Count() != c.ExperimentNumbers.Length ||
            !ExperimentExpression.Parse(c.ExperimentExpression).SequenceEqual(c.ExperimentNumbers) ||
            c.Nucleus != "1H" || c.Solvent != "CDCl3" || string.IsNullOrWhiteSpace(c.ProbeName) || !Hash(c.CalibrationIdentitySha256) ||
            !Positive(c.MeanTemperatureK) || c.Acquisitions.Length != c.ExperimentNumbers.Length ||
            !c.Acquisitions.Select(a => a.Experiment).SequenceEqual(c.ExperimentNumbers) || c.Acquisitions.Any(a =>
                !Positive(a.TemperatureK) || !double.IsFinite(a.BSi) || a.BSi < 0d || !Positive(a.BigDeltaSeconds) || !Positive(a.PulseMicroseconds) ||
                !double.IsFinite(a.RecoverySeconds) || a.RecoverySeconds < 0d) ||
            Math.Abs(c.Acquisitions.Average(a => a.TemperatureK) / c.MeanTemperatureK - 1d) > 1e-12 ||
            c.InputHashes.Length != 3 * c.ExperimentNumbers.Length || c.ActiveLocalReferenceLabels.Any(string.IsNullOrWhiteSpace) ||
            c.CalibrationIdentitySha256 != CalibrationIdentity(new AnalysisSettings { ProbeType = c.ProbeType, CustomCalibration = c.CustomCalibration }, c.ProbeName) ||
            c.ContextSha256 != ContextHash(c))
            throw new InvalidDataException("Reference-factor context is incomplete, changed or incompatible with the reviewed 1H/CDCl3 calibration.");
        // Also passes the input hash list to SharedReferenceAttenuation.InputHash, whose result is
        // discarded here.
        SharedReferenceAttenuation.InputHash(c.InputHashes);
    }
    /// <summary>
    /// Rechecks that the stored factor, CI, expected D and b-values all follow from the embedded
    /// evidence and context. Only the TTMS label and revision kinds from a fixed list are accepted.
    /// </summary>
    internal static void ValidateSource(ReferenceFactorTransferSource s, bool replayReferencePolicy = true)
    {
        if (s is null || s.Context is null || s.Evidence is null || s.SourceArtifact is null) throw new InvalidDataException("Missing local source provenance.");
        s.Context.Validate();
        // The replay flag chooses between full evidence validation and the archive check.
        if (replayReferencePolicy) s.Evidence.Validate();
        else s.Evidence.ValidateArchive();
        // Called for its throw: evidence without an accepted selection is rejected here.
        SelectionProtocol(s.Evidence);
        // ExpectedD must follow Stokes–Einstein, kB·T/(6πηr), with r converted from Å and the
        // result scaled by 1e9. For example T=300 K, η=1e-3 Pa·s and r=3 Å give about 0.732. fRef
        // must equal ExpectedD/MeasuredD and lie in [0.5, 2]. CI95 must equal 1.96·fRef·SE/D; for
        // example fRef=1.1 and SE/D=0.01 give 0.02156. Evidence b-values must match the context
        // within 1e-12 relative, with a floor of 1.
        if (s.Schema != "pelbetor.reference-factor-source.v1" || s.Label != "TTMS" || !Positive(s.RadiusAngstrom) || !Positive(s.ViscosityPaS) ||
            !Positive(s.ExpectedD) || !Positive(s.ReferenceFactor) || s.ReferenceFactor is < .5 or > 2 ||
            !double.IsFinite(s.ReferenceCI95) || s.ReferenceCI95 < 0d || s.SourceRevisionId == Guid.Empty ||
            s.SourceRevisionKind is not ("run-record-id" or "distribution-id" or "artifact-derived") ||
            s.IdentityEvidence.Trim().Length < 15 || s.IdentityEvidence.Length > 4000 || string.IsNullOrWhiteSpace(s.Actor) || s.Actor.Length > 256 ||
            s.CapturedUtc == default || s.CapturedUtc.Offset != TimeSpan.Zero || !Path.IsPathFullyQualified(s.SourceArtifact.Path) || !Hash(s.SourceArtifact.Sha256) ||
            !s.Evidence.Experiments.SequenceEqual(s.Context.ExperimentNumbers) || SharedReferenceAttenuation.InputHash(s.Evidence.InputHashes) != SharedReferenceAttenuation.InputHash(s.Context.InputHashes) ||
            s.Evidence.BSi.Where((b, i) => Math.Abs(b - s.Context.Acquisitions[i].BSi) > 1e-12 * Math.Max(1d, Math.Abs(b))).Any() ||
            !Near(s.ExpectedD, 1.380649e-23 * s.Context.MeanTemperatureK / (6d * Math.PI * s.ViscosityPaS * s.RadiusAngstrom * 1e-10) * 1e9) ||
            !Near(s.ReferenceFactor, s.ExpectedD / s.Evidence.MeasuredD) ||
            Math.Abs(s.ReferenceCI95 - 1.96 * s.ReferenceFactor * s.Evidence.DStandardError / s.Evidence.MeasuredD) > 1e-10 * Math.Max(1d, s.ReferenceCI95) ||
            s.SourceSha256 != SourceHash(s))
            throw new InvalidDataException("The source is not the unchanged, confirmed local TTMS factor/fit/Rh/temperature/viscosity evidence; no transfer is allowed.");
    }
    /// <summary>
    /// Re-runs the compatibility check on the embedded source and target. The stored differences
    /// must equal the ones recomputed now, so a change to Differences invalidates older decisions.
    /// </summary>
    internal static void ValidateDecision(ReferenceFactorTransferDecision d, bool replayReferencePolicy = true)
    {
        if (d is null || d.Source is null || d.Target is null || d.AcquisitionDifferences is null)
            throw new InvalidDataException("Missing explicit source/target transfer decision.");
        var compatibility = CheckTarget(d.Source, d.Target, replayReferencePolicy);
        if (d.Schema != "pelbetor.reference-factor-transfer.v1" || !compatibility.Compatible || !d.Acknowledged ||
            d.Reason.Trim().Length < 15 || d.Reason.Length > 4000 || string.IsNullOrWhiteSpace(d.Actor) ||
            d.Actor.Length > 256 || d.ConfirmedUtc == default || d.ConfirmedUtc.Offset != TimeSpan.Zero ||
            d.Notice != Notice || !d.AcquisitionDifferences.SequenceEqual(compatibility.Differences) ||
            d.DecisionSha256 != DecisionHash(d))
            throw new InvalidDataException("An explicit, unchanged, compatible target-specific transfer decision is required.");
    }
    /// <summary>
    /// Full on-disk check of a source: it reverifies the context, passes the evidence inputs and
    /// artifact to VerifyInputs, and reloads every spectrum. It then rebuilds the reviewed data and
    /// confirms that the archived artifact contains this exact evidence and revision.
    /// </summary>
    private static void VerifySource(ReferenceFactorTransferSource s, CancellationToken ct)
    {
        s.Validate(); VerifyContext(s.Context, ct); SharedReferenceAttenuation.VerifyInputs(s.Evidence.InputHashes, ct); SharedReferenceAttenuation.VerifyInputs([s.SourceArtifact], ct);
        var loader = new BrukerSpectrumService();
        var spectra = new List<SpectrumData>();
        foreach (var n in s.Context.ExperimentNumbers)
        {
            ct.ThrowIfCancellationRequested();
            spectra.Add(loader.Load(s.Context.DataRoot, n, s.Context.ProcessNumber));
        }
        // The spec is re-inspected with the manual selection cleared and the archived policy set
        // as the point selection, so both selection kinds are checked against the same reviewed
        // data.
        var reviewedData = SharedReferenceAttenuation.Inspect(
            s.Evidence.Spec with { ManualSelection = null, PointSelection = SelectionPolicy(s.Evidence) },
            spectra, s.Evidence.BSi, s.Context.InputHashes, ct);
        var manual = s.Evidence.ManualSelection;
        // A manual selection must bind to the freshly rebuilt data.
        if (manual is not null) manual.ValidateBinding(reviewedData, ct, true);
        else
        {
            // The automatic path must reproduce the original reviewed-data hash, and its point
            // selection is then revalidated on the rebuilt b-values, signals and noise proxies.
            if (reviewedData.InputSha256 != SharedReferenceAttenuation.ReviewData(s.Evidence).InputSha256)
                throw new InvalidDataException("The archived automatic source does not reproduce its original raw signed observations, window, scale, noise proxies or policy.");
            s.Evidence.PointSelection!.Validate(reviewedData.BSi, reviewedData.NormalizedSignal, reviewedData.RowSigmaProxy, reviewedData.Experiments, ct);
        }
        var artifactText = File.ReadAllText(s.SourceArtifact.Path);
        // MaxDepth is raised to 256 for nested archived documents.
        using var artifact = JsonDocument.Parse(artifactText, new JsonDocumentOptions { MaxDepth = 256 });
        if (!ContainsEvidence(artifact.RootElement, s.Evidence.EvidenceSha256))
            throw new InvalidDataException("The pinned source revision artifact does not contain the actual local extraction evidence.");
        // For "artifact-derived", the revision GUID must be the first 16 bytes of the artifact's
        // SHA-256, taken from its first 32 hex characters. The other two kinds must appear in the
        // artifact under "runId" or "id".
        if (s.SourceRevisionKind == "artifact-derived" && s.SourceRevisionId != new Guid(Convert.FromHexString(s.SourceArtifact.Sha256[..32])) ||
            s.SourceRevisionKind == "run-record-id" && !ContainsRevision(artifact.RootElement, "runId", s.SourceRevisionId) ||
            s.SourceRevisionKind == "distribution-id" && !ContainsRevision(artifact.RootElement, "id", s.SourceRevisionId))
            throw new InvalidDataException("The declared source revision identity/kind does not match its pinned archived artifact.");
        // The artifact is passed to VerifyInputs again after it has been read and parsed, so the
        // check covers the file both before and after its contents were used.
        SharedReferenceAttenuation.VerifyInputs([s.SourceArtifact], ct);
    }
    /// <summary>
    /// Searches the JSON tree depth-first for an object whose "evidenceSha256" equals the hash and
    /// that deserializes to evidence whose recomputed hash also matches. A matching string alone is
    /// not enough.
    /// </summary>
    private static bool ContainsEvidence(JsonElement element, string evidenceHash)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.EnumerateObject().Any(p => p.Name.Equals("evidenceSha256", StringComparison.OrdinalIgnoreCase)
                && p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() == evidenceHash))
            {
                // Deserialization or hash failures are swallowed so the search carries on into
                // nested values; any other exception propagates.
                try { var evidence = element.Deserialize<ReferenceExtractionEvidence>(new JsonSerializerOptions(JsonDefaults.Options) { PropertyNameCaseInsensitive = true }); if (evidence is not null && evidence.EvidenceSha256 == evidenceHash && SharedReferenceAttenuation.EvidenceHash(evidence) == evidenceHash) return true; } catch (Exception x) when (x is JsonException or InvalidDataException or ArgumentException) { }
            }
            // Children are searched even after a failed match at this level.
            return element.EnumerateObject().Any(p => ContainsEvidence(p.Value, evidenceHash));
        }
        // Scalars end the search with false.
        return element.ValueKind == JsonValueKind.Array && element.EnumerateArray().Any(v => ContainsEvidence(v, evidenceHash));
    }
    /// <summary>
    /// Finds any property named propertyName, matched case-insensitively at any depth, whose string
    /// value parses as this GUID.
    /// </summary>
    private static bool ContainsRevision(JsonElement element, string propertyName, Guid revision)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.EnumerateObject().Any(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                && p.Value.ValueKind == JsonValueKind.String && Guid.TryParse(p.Value.GetString(), out var candidate) && candidate == revision))
                return true;
            return element.EnumerateObject().Any(p => ContainsRevision(p.Value, propertyName, revision));
        }
        return element.ValueKind == JsonValueKind.Array && element.EnumerateArray().Any(v => ContainsRevision(v, propertyName, revision));
    }
    /// <summary>
    /// Rebuilds the sample from the stored context fields, captures it again and requires the same
    /// hash. A change in raw data, discovered metadata, temperatures, b-values or calibration is
    /// therefore caught.
    /// </summary>
    private static void VerifyContext(ReferenceFactorTransferContext c, CancellationToken ct)
    {
        c.Validate(); SharedReferenceAttenuation.VerifyInputs(c.InputHashes, ct);
        // Only active labels were stored, so every reference is rebuilt as enabled; CaptureContext
        // re-sorts them, which keeps the hash comparable.
        var fresh = CaptureContext(new SampleConfiguration { DataRoot = c.DataRoot, ExperimentExpression = c.ExperimentExpression, ProcessNumber = c.ProcessNumber,
            GradientInput = c.GradientInput, References = [.. c.ActiveLocalReferenceLabels.Select(label => new ReferenceSelection { Label = label, Enabled = true })],
            ReferenceAssignmentErrors = c.PendingLocalReferenceDiagnostics.ToDictionary(p => p.Key, p => p.Value) },
            new AnalysisSettings { ProbeType = c.ProbeType, CustomCalibration = c.CustomCalibration }, c.SampleIdentity, ct);
        if (fresh.ContextSha256 != c.ContextSha256) throw new InvalidDataException("Reference-factor source/target metadata changed after explicit review.");
    }
    /// <summary>
    /// A custom calibration hashes its profile and library hashes. A built-in one must resolve to a
    /// single catalogue profile for the probe, otherwise it throws.
    /// </summary>
    private static string CalibrationIdentity(AnalysisSettings s, string probe)
    {
        if (s.CustomCalibration is { }) return ScientificReliability.Hash(new { kind = "shared-calibration-profile-v1", calibrationSha256 = ProbeLibrarySnapshot.CalibrationHash(s.CustomCalibration, s.CustomCalibration.ProbeLibrary?.ProfileSha256, s.CustomCalibration.ProbeLibrary?.ReferenceMeasurementSha256) });
        var profile = ProbeCalibrationCatalogue.Create().SingleOrDefault(p => p.ProbeName == probe) ?? throw new InvalidDataException("Unknown protected calibration profile.");
        // The TBO probe also hashes the embedded resource text, so changing that resource changes
        // the calibration identity.
        string? resourceHash = null; if (probe == "TBO") { using var r = typeof(NativeCalibration).Assembly.GetManifestResourceStream("TboCalibration.json")!; using var t = new StreamReader(r); resourceHash = ScientificReliability.Hash(t.ReadToEnd()); }
        return ScientificReliability.Hash(new { kind = "protected-built-in-calibration-v1", calibrationSha256 = ProbeLibrarySnapshot.CalibrationHash(profile), resourceHash });
    }
    /// <summary>
    /// Records the acquisition differences without blocking on them; these lists go into every
    /// decision and description.
    /// </summary>
    private static string[] Differences(ReferenceFactorTransferContext a, ReferenceFactorTransferContext b)
    {
        var differences = new List<string>();
        // Compares distinct sorted values, so order and repeats are ignored. For example, source Δ
        // {0.05, 0.1} and target {0.1} add "Delta/s: source=0.05,0.1; target=0.1".
        void Compare(string label, IEnumerable<double> x, IEnumerable<double> y)
        { if (!x.Distinct().Order().SequenceEqual(y.Distinct().Order())) differences.Add($"{label}: source={string.Join(",", x.Distinct().Order().Select(v => v.ToString("G7", CultureInfo.InvariantCulture)))}; target={string.Join(",", y.Distinct().Order().Select(v => v.ToString("G7", CultureInfo.InvariantCulture)))}"); }
        Compare("TE/K", [a.MeanTemperatureK], [b.MeanTemperatureK]);
        Compare("Delta/s", a.Acquisitions.Select(v => v.BigDeltaSeconds), b.Acquisitions.Select(v => v.BigDeltaSeconds));
        Compare("pulse/us", a.Acquisitions.Select(v => v.PulseMicroseconds), b.Acquisitions.Select(v => v.PulseMicroseconds));
        Compare("recovery/s", a.Acquisitions.Select(v => v.RecoverySeconds), b.Acquisitions.Select(v => v.RecoverySeconds));
        // Gradient percentages are compared in acquisition order, unlike the set comparisons
        // above.
        if (!a.Acquisitions.Select(v => v.GradientPercent).SequenceEqual(b.Acquisitions.Select(v => v.GradientPercent))) differences.Add("acquired-gradient-order/list-differs");
        if (!a.Acquisitions.Select(v => v.PulseProgram + "/" + v.GradientShape).Distinct().Order().SequenceEqual(b.Acquisitions.Select(v => v.PulseProgram + "/" + v.GradientShape).Distinct().Order())) differences.Add("pulse-program/gradient-shape-differs");
        // Only the target's pending diagnostics are reported.
        if (b.PendingLocalReferenceDiagnostics.Count > 0) differences.Add("target-local-reference-diagnostics-retained (not a local fit): " + string.Join("; ", b.PendingLocalReferenceDiagnostics.Select(p => p.Key + ": " + p.Value)));
        // Never returns an empty list; with no differences a single placeholder entry is returned.
        return differences.Count == 0 ? ["no-listed-acquisition-differences; transfer validity remains unestablished"] : [.. differences];
    }
    /// <summary>
    /// Omits ContextSha256 itself, so a context can store its own hash.
    /// </summary>
    public static string ContextHash(ReferenceFactorTransferContext c) => ScientificReliability.Hash(new { c.Schema, c.SampleIdentity, c.DataRoot,
        c.ExperimentExpression, c.ExperimentNumbers, c.ProcessNumber, c.Nucleus, c.Solvent, c.ProbeName, c.CalibrationIdentitySha256, c.ProbeType,
        c.CustomCalibration, c.GradientInput, c.MeanTemperatureK, c.Acquisitions, c.InputHashes, c.ActiveLocalReferenceLabels, c.PendingLocalReferenceDiagnostics });
    /// <summary>
    /// Includes the whole context and evidence, so a change in either alters the source hash.
    /// </summary>
    public static string SourceHash(ReferenceFactorTransferSource s) => ScientificReliability.Hash(new { s.Schema,
        s.Context, s.Evidence, s.Label, s.RadiusAngstrom, s.ExpectedD, s.ReferenceFactor, s.ReferenceCI95, s.ViscosityPaS, s.IdentityEvidence, s.SourceRevisionId,
        s.SourceRevisionKind, s.SourceArtifact, s.CapturedUtc, s.Actor });
    /// <summary>
    /// Covers both embedded records and the Notice text, but not DecisionSha256.
    /// </summary>
    public static string DecisionHash(ReferenceFactorTransferDecision d) => ScientificReliability.Hash(new { d.Schema,
        d.Source, d.Target, d.ConfirmedUtc, d.Actor, d.Reason, d.Acknowledged, d.AcquisitionDifferences, d.Notice });
}
