/*
 * Builds, checks and accepts immutable scientific review records, each tied either to a captured
 * signal snapshot or to an acquisition or input hash. The Create and CreateForAcquisition
 * factories share Make, which serializes the result to JSON, works out whether it is synthetic
 * from the kind and the payload, takes engine hashes from kinds that carry their own, and then
 * calls Validate. Validate checks identity, hashes and the JSON size bound, then runs checks for
 * each kind against the typed payload that FamilyValue extracts. Accept runs Validate first and
 * returns a new accepted copy built from Snapshot, so a record never changes once made.
 */
namespace PelbeTor.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A durable, independently signal-bound scientific review. It never mutates the raw signal and
/// cannot be replaced silently: experimental supplements need explicit acceptance.
/// </summary>
public sealed record ScientificReviewRecord(
    string Schema, string Id, string Kind,
    string SourceScope, string SourceFingerprint, string AcquisitionFingerprint,
    string EngineFingerprint, DateTimeOffset CreatedUtc, bool Synthetic,
    WorkbenchSignal? SignalSnapshot, JsonElement Result, string ResultHash,
    ScientificReviewAcceptance? Acceptance)
{
    /// <summary>
    /// Validate rejects any record whose Schema differs from this exact string, so records saved
    /// under another schema name cannot be loaded through this type.
    /// </summary>
    public const string CurrentSchema = "pelbetor.scientific-review-record.v1";

    /// <summary>
    /// Omitted from JSON when null; when present, Validate requires exactly 64 hex characters, and
    /// design simulations and sample studies must leave it null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalContentHash { get; init; }

    /// <summary>
    /// Acceptance is only set by Accept on a copy, so a non-null value marks a record that passed
    /// every acceptance gate there.
    /// </summary>
    public bool IsAccepted => Acceptance is not null;

    /// <summary>
    /// These kinds record their own input and engine hashes, never count as acquired data, and
    /// Accept always refuses them.
    /// </summary>
    [JsonIgnore]
    public bool IsIndependentDesignSimulation => Kind is "gradient-design-simulation" or "rprop-pilot";

    [JsonIgnore]
    public bool IsIndependentSampleStudy => Kind is "sample-comparison-v2" or "sample-kinetics-v2";

    /// <summary>
    /// Whitelist of recognized kinds; Validate rejects any Kind not listed here, so a new kind must
    /// be added before records of it can be created.
    /// </summary>
    public static readonly string[] Kinds =
    [
        "reliability", "uncertainty", "uncertainty-monte-carlo", "uncertainty-joint",
        "uncertainty-procedure", "uncertainty-coverage", "qnmr", "overlap", "resin-lots", "kinetics",
        "family-calibration", "family-calibration-v2", "family-molecular",
        "acquisition", "evidence-2d", "resolution-benchmark", "scientific-benchmark",
        "ultrafast-validation", "ultrafast-d-t2", "spatial-reconstruction", "exchange-replay",
        "joint-reconstruction-pilot", "spectral-mn-model", "spectral-mn-prediction",
        "spectral-mn-disagreement", "gradient-design-simulation", "rprop-pilot",
        "sample-comparison-v2", "sample-kinetics-v2",
        "uncertainty-compatible-moments"
    ];

    /// <summary>
    /// Signal-scoped factory: the review binds to the snapshot's fingerprint, and that snapshot is
    /// stored so later validation can recheck it.
    /// </summary>
    public static ScientificReviewRecord Create(
        string kind, WorkbenchSignal source, object result,
        bool synthetic = false, string acquisitionFingerprint = "")
    {
        // The source is validated before its snapshot is taken, so an invalid signal never becomes
        // the stored SignalSnapshot.
        source.Validate();
        var snapshot = source.Snapshot();
        return Make(kind, "signal", snapshot.Fingerprint, acquisitionFingerprint,
            result, synthetic, snapshot);
    }

    /// <summary>
    /// Acquisition-scoped factory: the same hash goes into both SourceFingerprint and
    /// AcquisitionFingerprint and no signal is stored, which is the pairing Validate requires for
    /// non-signal scope.
    /// </summary>
    public static ScientificReviewRecord CreateForAcquisition(
        string kind, string acquisitionFingerprint, object result, bool synthetic = false)
    {
        return Make(kind, "acquisition", acquisitionFingerprint, acquisitionFingerprint,
            result, synthetic, null);
    }

    /// <summary>
    /// Shared construction path. It builds the record, updates the synthetic flag and the engine
    /// fingerprint only through with-copies, and validates before returning, so callers never
    /// receive an unchecked record.
    /// </summary>
    private static ScientificReviewRecord Make(
        string kind, string scope, string sourceHash, string acquisitionHash,
        object result, bool synthetic, WorkbenchSignal? signal)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The flag is only ever OR-ed, so a caller's true is never cleared; these kinds are always
        // marked synthetic whatever the caller passes.
        synthetic |= kind is "uncertainty-coverage" or "scientific-benchmark"
            or "gradient-design-simulation" or "rprop-pilot";
        // Clone detaches the element from the temporary document created by serialization, so the
        // stored Result stays readable after that document is released.
        var json = JsonSerializer.SerializeToElement(result, JsonDefaults.Options).Clone();
        synthetic |= FamilyOriginIsSynthetic(kind, json);
        // For replay and joint-pilot kinds the typed payload under any nested "result" wrapper
        // decides synthetic origin; a payload that deserializes to null throws rather than
        // defaulting to measured.
        if (kind == "exchange-replay") {
            synthetic |= (JsonSerializer.Deserialize<ScientificExchangeReplayEvidence>(
                FamilyValue(json), JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing replay source provenance.")).SourceSynthetic;
        }
        if (kind == "joint-reconstruction-pilot") {
            synthetic |= (JsonSerializer.Deserialize<ScientificJointReconstructionResult>(
                FamilyValue(json), JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing joint-pilot source provenance.")).Request.Synthetic;
        }
        // Each spectral Mn payload is fully validated here as well, so a malformed model,
        // prediction or comparison fails before the record exists.
        if (kind.StartsWith("spectral-mn-", StringComparison.Ordinal)) {
            synthetic |= SpectralMnReviewSource(kind, json).Synthetic;
        }
        if (kind is "sample-comparison-v2" or "sample-kinetics-v2") {
            synthetic |= SampleStudyReviewSource(kind, json).Synthetic;
        }
        // A fresh GUID in "N" format (32 hex digits, no dashes) becomes the Id. ResultHash is
        // computed from the cloned JSON, and Validate recomputes and compares it.
        var review = new ScientificReviewRecord(CurrentSchema, Guid.NewGuid().ToString("N"), kind, scope,
            sourceHash, acquisitionHash, ScientificCheckpoint.EngineFingerprint,
            DateTimeOffset.UtcNow, synthetic, signal, json, ScientificReliability.Hash(json), null);
        // Kinds with their own engine hash replace the checkpoint fingerprint here; without this,
        // Validate's EngineFingerprint equality checks for these kinds would fail.
        if (kind.StartsWith("spectral-mn-", StringComparison.Ordinal)) {
            review = review with { EngineFingerprint = SpectralMnReviewSource(kind, json).EngineHash };
        }
        if (review.IsIndependentDesignSimulation) {
            review = review with { EngineFingerprint = DesignSimulationSource(kind, json).EngineHash };
        }
        if (review.IsIndependentSampleStudy) {
            review = review with { EngineFingerprint = SampleStudyReviewSource(kind, json).EngineHash };
        }
        // Final gate: every kind-specific rule in Validate applies to new records as well as
        // loaded ones.
        review.Validate();
        return review;
    }

    /// <summary>
    /// Returns a new accepted copy; the current instance stays unaccepted. The checks are ordered
    /// so that kind-based refusals come before the synthetic, already-accepted and note-length
    /// checks.
    /// </summary>
    public ScientificReviewRecord Accept(string reviewerNote)
    {
        Validate();
        // A compatible-moment record built by an older engine passes Validate on the envelope
        // alone, so it may be kept but not accepted under the current engine.
        if (Kind == "uncertainty-compatible-moments"
            && EngineFingerprint != ScientificCheckpoint.EngineFingerprint)
            throw new InvalidOperationException("Historical compatible-moment envelope is retained, not numerically revalidated; calculate a new identified revision before new acceptance.");
        if (IsIndependentSampleStudy)
            throw new InvalidOperationException("Sample comparison and kinetics retain an independent multi-acquisition research revision. They cannot recalibrate, replace or be accepted as the result of the currently open attenuation.");
        if (IsIndependentDesignSimulation)
            throw new InvalidOperationException("Gradient proposals and rPROP simulations are independent research revisions, not acquired or experimentally validated results; no instrument execution or production acceptance is allowed.");
        if (Kind.StartsWith("spectral-mn-", StringComparison.Ordinal))
            throw new InvalidOperationException("Spectral Mn is an experimental, independently retained research channel; it cannot replace or be applied to diffusion results.");
        if (Kind == "joint-reconstruction-pilot")
            throw new InvalidOperationException("EXPERIMENTAL joint reconstruction cannot be accepted or applied to production results. Retain its independent research revision instead.");
        // Only non-synthetic records reach this point; synthetic ones are kept as evidence but
        // cannot become accepted supplements.
        if (Synthetic) throw new InvalidOperationException("Synthetic reviews cannot be accepted as supplements to experimental results.");
        // Acceptance happens once: an accepted record cannot be accepted again, so a changed note
        // requires a new review.
        if (Acceptance is not null) throw new InvalidOperationException("This review has already been accepted; create a new review rather than changing its acceptance.");
        // Length limits are asymmetric: the lower bound uses the trimmed note, the upper bound the
        // raw one. For example "  too short  " trims to 9 characters and is rejected; the stored
        // note is the trimmed text.
        if (string.IsNullOrWhiteSpace(reviewerNote) || reviewerNote.Trim().Length < 15 || reviewerNote.Length > 10000)
            throw new ArgumentException("Document the scientific review and limitations (15–10000 characters).");
        // Building from Snapshot gives the accepted copy its own cloned Result and Acceptance
        // instead of sharing them with this instance; it is then validated again with the
        // acceptance in place.
        var accepted = Snapshot() with { Acceptance = new(DateTimeOffset.UtcNow, reviewerNote.Trim()) };
        accepted.Validate();
        return accepted;
    }

    /// <summary>
    /// Copy used before acceptance: Result is cloned, the signal goes through its own Snapshot, and
    /// Acceptance is copied with a record with-expression.
    /// </summary>
    public ScientificReviewRecord Snapshot() => this with
    {
        Result = Result.Clone(),
        SignalSnapshot = SignalSnapshot?.Snapshot(),
        Acceptance = Acceptance is null ? null : Acceptance with { }
    };

    /// <summary>
    /// Checks integrity and binding. When current is given, the review must be signal-scoped and
    /// match current's fingerprint. Any failure throws InvalidDataException; the token is checked
    /// at entry and passed to the costlier payload validators.
    /// </summary>
    public void Validate(
        WorkbenchSignal? current = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Base checks: schema, GUID Id, listed kind, scope, 64-hex fingerprints and hash,
        // non-default CreatedUtc, non-null result, at most 32 MiB of raw JSON text (33,554,432
        // characters), and a recomputed hash equal to ResultHash. An empty AcquisitionFingerprint
        // is allowed here.
        if (Schema != CurrentSchema || !Guid.TryParseExact(Id, "N", out _) ||
            !Kinds.Contains(Kind) || SourceScope is not ("signal" or "acquisition") ||
            !Hex(SourceFingerprint) || !Hex(EngineFingerprint) || !Hex(ResultHash) ||
            CreatedUtc == default || (!string.IsNullOrEmpty(AcquisitionFingerprint) &&
                                      !Hex(AcquisitionFingerprint)) ||
            OriginalContentHash is not null && !Hex(OriginalContentHash) ||
            Result.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            Result.GetRawText().Length > 32 * 1024 * 1024 ||
            ScientificReliability.Hash(Result) != ResultHash)
            throw new InvalidDataException("Invalid scientific review schema, identity, source, engine or result integrity.");
        // Versioned family kinds also need an object payload, since FamilyValue and the typed
        // profile deserialization expect named properties.
        if (Kind is "family-calibration-v2" or "family-molecular" && (Result.ValueKind != JsonValueKind.Object || Result.GetRawText().Length > 32 * 1024 * 1024))
            throw new InvalidDataException("Versioned family review requires a bounded JSON object (32 MiB).");
        if (Kind == "uncertainty-coverage" && !Synthetic)
            throw new InvalidDataException("Coverage studies must retain their synthetic provenance.");
        // The envelope is always checked. Full numeric validation runs only when the payload's
        // engine is the current checkpoint, which lets older records load while Accept refuses
        // them.
        if (Kind == "uncertainty-compatible-moments") {
            var moments = JsonSerializer.Deserialize<CompatibleMomentResult>(
                FamilyValue(Result), JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing compatible-moment evidence.");
            ScientificUncertainty.ValidateCompatibleMomentEnvelope(moments, cancellationToken);
            if (moments.EngineFingerprint == ScientificCheckpoint.EngineFingerprint)
                moments.Validate(cancellationToken);
            // The moments must have come from this same signal and engine, so the record cannot be
            // rebound to a different source by editing its outer fields.
            if (SourceScope != "signal" || moments.Input.Signal.Fingerprint != SourceFingerprint ||
                moments.EngineFingerprint != EngineFingerprint)
                throw new InvalidDataException("Compatible-moment enclosure belongs to another measured signal, factors, support or engine.");
        }
        if (Kind == "scientific-benchmark") {
            if (!Synthetic) throw new InvalidDataException("Procedure benchmarks must retain their synthetic provenance.");
            (JsonSerializer.Deserialize<BenchmarkReviewDocument>(FamilyValue(Result), JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed benchmark review.")).Validate();
        }
        if (Kind == "exchange-replay") {
            var replay = JsonSerializer.Deserialize<ScientificExchangeReplayEvidence>(
                FamilyValue(Result), JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed scientific replay evidence.");
            replay.Validate();
            if (replay.SourceSynthetic && !Synthetic)
                throw new InvalidDataException("Synthetic replay cannot lose its source provenance.");
            // Replay records are acquisition-scoped on the replay's input hash and carry the
            // engine that actually executed the replay.
            if (SourceScope != "acquisition" || SourceFingerprint != replay.InputHash ||
                EngineFingerprint != replay.ExecutedEngineHash)
                throw new InvalidDataException("Replay review belongs to another input or executed engine.");
        }
        if (Kind == "joint-reconstruction-pilot") ValidateJointPilot();
        if (IsIndependentDesignSimulation) {
            var standalone = DesignSimulationSource(Kind, Result, cancellationToken);
            // Design simulations must stay synthetic, unaccepted and standalone: no signal, no
            // original-content claim, and both fingerprints equal to the payload's input hash.
            if (!Synthetic || IsAccepted || SourceScope != "acquisition" || SignalSnapshot is not null ||
                OriginalContentHash is not null || SourceFingerprint != standalone.Hash ||
                AcquisitionFingerprint != standalone.Hash || EngineFingerprint != standalone.EngineHash)
                throw new InvalidDataException("Design simulation review must preserve its standalone proposal, executed engine and simulation-only origin; no retrospective acquisition binding, original-data claim or acceptance.");
        }
        if (IsIndependentSampleStudy) {
            // Passing true allows a payload from an older engine to pass on its envelope alone;
            // Make uses the default false, so new records always get full validation.
            var standalone = SampleStudyReviewSource(Kind, Result, cancellationToken, true);
            if (IsAccepted || SourceScope != "acquisition" || SignalSnapshot is not null ||
                OriginalContentHash is not null ||
                SourceFingerprint != standalone.Hash || AcquisitionFingerprint != standalone.Hash ||
                EngineFingerprint != standalone.EngineHash ||
                Synthetic != standalone.Synthetic)
                throw new InvalidDataException("Sample study must preserve its multi-acquisition input, origin, executed engine and independent revision; no retrospective single-sample binding or acceptance.");
        }
        if (Kind.StartsWith("spectral-mn-", StringComparison.Ordinal)) {
            var standalone = SpectralMnReviewSource(Kind, FamilyValue(Result));
            if (IsAccepted || SourceScope != "acquisition" || SignalSnapshot is not null ||
                SourceFingerprint != standalone.Hash || AcquisitionFingerprint != standalone.Hash ||
                Synthetic != standalone.Synthetic || EngineFingerprint != standalone.EngineHash)
                throw new InvalidDataException("Spectral Mn review must preserve its standalone source, model/query identity, engine and experimental provenance; no retrospective acquisition binding or acceptance.");
        }
        // This recomputes origin from the stored family profile, so editing only the outer
        // Synthetic flag to false is caught.
        if (FamilyOriginIsSynthetic(Kind, Result) && !Synthetic)
            throw new InvalidDataException("Family calibration and molecular reviews must retain their synthetic provenance.");
        if (Kind == "family-molecular") {
            var molecular = JsonSerializer.Deserialize<FamilyMolecularRevision>(FamilyValue(Result), JsonDefaults.Options)!;
            molecular.Validate();
            if (SourceScope != "signal" || molecular.SourceFingerprint != SourceFingerprint)
                throw new InvalidDataException("Molecular family review belongs to another signal; no retrospective rebinding.");
        }
        // Signal reviews must carry a snapshot that still validates and whose fingerprint equals
        // SourceFingerprint; acquisition reviews must carry no snapshot and matching source and
        // acquisition hashes.
        if (SourceScope == "signal") {
            if (SignalSnapshot is null) throw new InvalidDataException("A signal review requires its exact signal snapshot.");
            SignalSnapshot.Validate();
            if (SignalSnapshot.Fingerprint != SourceFingerprint)
                throw new InvalidDataException("Scientific review signal fingerprint changed.");
        } else if (SignalSnapshot is not null || AcquisitionFingerprint != SourceFingerprint) {
            throw new InvalidDataException("An acquisition review must not fabricate an attenuation or use another source hash.");
        }
        // An acquisition-scoped review always fails here when a current signal is supplied, since
        // it is not bound to any signal.
        if (current is not null &&
            (SourceScope != "signal" || current.Fingerprint != SourceFingerprint))
            throw new InvalidDataException("This review belongs to a different signal, extraction or calibration context.");
        // An acceptance also fails validation if it is dated before CreatedUtc or if its note
        // breaks the same limits Accept enforces.
        if (Acceptance is { } acceptance &&
            (Synthetic || Kind == "joint-reconstruction-pilot" ||
             acceptance.AcceptedUtc < CreatedUtc ||
                string.IsNullOrWhiteSpace(acceptance.ReviewerNote) ||
                acceptance.ReviewerNote.Trim().Length < 15 || acceptance.ReviewerNote.Length > 10000))
            throw new InvalidDataException("Invalid scientific review acceptance.");
    }

    /// <summary>
    /// Maps each spectral Mn kind to the hash it is bound to, its synthetic flag and its engine
    /// hash, after validating the typed payload. A disagreement uses its embedded prediction's
    /// query hash and flag but its own engine hash.
    /// </summary>
    private static (string Hash, bool Synthetic, string EngineHash) SpectralMnReviewSource(
        string kind, JsonElement input)
    {
        var value = FamilyValue(input);
        if (kind == "spectral-mn-model") {
            var model = JsonSerializer.Deserialize<SpectralMnModel>(value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn model.");
            model.Validate();
            return (model.InputHash, model.SyntheticQaOnly, model.EngineHash);
        }
        if (kind == "spectral-mn-prediction") {
            var result = JsonSerializer.Deserialize<SpectralMnPrediction>(value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn prediction.");
            result.Validate();
            return (result.QueryHash, result.SyntheticQaOnly, result.EngineHash);
        }
        if (kind == "spectral-mn-disagreement") {
            var result = JsonSerializer.Deserialize<SpectralMnDisagreement>(value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing spectral Mn comparison.");
            result.Validate();
            return (result.Prediction.QueryHash, result.Prediction.SyntheticQaOnly, result.EngineHash);
        }
        throw new InvalidDataException("Unsupported spectral Mn review kind.");
    }

    /// <summary>
    /// Returns the input and engine hashes of a validated gradient-design or rPROP payload; any
    /// other kind throws.
    /// </summary>
    private static (string Hash, string EngineHash) DesignSimulationSource(
        string kind, JsonElement input, CancellationToken cancellationToken = default)
    {
        var value = FamilyValue(input);
        if (kind == "gradient-design-simulation") {
            var result = JsonSerializer.Deserialize<GradientDesignResult>(
                value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed gradient-design simulation.");
            result.Validate(cancellationToken);
            return (result.InputHash, result.EngineHash);
        }
        if (kind == "rprop-pilot") {
            var result = JsonSerializer.Deserialize<RpropPilotResult>(value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed rPROP pilot.");
            RpropPilot.ValidateResult(result, cancellationToken);
            return (result.InputHash, result.EngineHash);
        }
        throw new InvalidDataException("Unsupported design simulation kind.");
    }

    /// <summary>
    /// Returns input hash, synthetic flag and engine hash for sample studies. Comparison payloads
    /// are matched against SampleStudies.EngineHash and kinetic payloads against the checkpoint
    /// fingerprint to decide between full and envelope-only validation.
    /// </summary>
    private static (string Hash, bool Synthetic, string EngineHash) SampleStudyReviewSource(
        string kind, JsonElement input, CancellationToken token = default,
        bool allowHistoricalEnvelope = false)
    {
        var value = FamilyValue(input);
        if (kind == "sample-comparison-v2") {
            var result = JsonSerializer.Deserialize<SampleComparisonResult>(
                value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed sample comparison.");
            if (allowHistoricalEnvelope && result.EngineHash != SampleStudies.EngineHash)
                result.ValidateEnvelope(token);
            else
                result.Validate(token);
            return (result.InputHash, result.SyntheticQaOnly, result.EngineHash);
        }
        if (kind == "sample-kinetics-v2") {
            var result = JsonSerializer.Deserialize<SampleKineticResult>(
                value, JsonDefaults.Options)
                ?? throw new InvalidDataException("Missing typed sample kinetics.");
            if (allowHistoricalEnvelope && result.EngineHash != ScientificCheckpoint.EngineFingerprint)
                result.ValidateEnvelope(token);
            else
                result.Validate(token);
            return (result.InputHash, result.SyntheticQaOnly, result.EngineHash);
        }
        throw new InvalidDataException("Unsupported sample study.");
    }

    /// <summary>
    /// Joint pilots must keep literal experimental flags, match the request's synthetic flag and
    /// the engine, stay unaccepted, and be bound either to the request's input hash or to an
    /// exactly reproducible signal.
    /// </summary>
    private void ValidateJointPilot()
    {
        var value = FamilyValue(Result);
        // Case-insensitive property lookup; a missing property or a non-object value gives a
        // default element, whose ValueKind is Undefined, so the flag comparisons below fail.
        JsonElement Field(string name)
            => value.ValueKind != JsonValueKind.Object
            ? default
            : value.EnumerateObject().FirstOrDefault(p =>
                p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        // The raw JSON literals are checked: "experimental" must be true, while
        // "experimentalValidation" and "chemicalSpeciesIdentified" must be false.
        if (Field("experimental").ValueKind != JsonValueKind.True ||
            Field("experimentalValidation").ValueKind != JsonValueKind.False ||
            Field("chemicalSpeciesIdentified").ValueKind != JsonValueKind.False ||
            Field("availability").GetString() != "experimental-laboratory-pilot-only")
            throw new InvalidDataException("Joint pilot must retain literal experimental/nonvalidated/nonidentified availability flags.");
        var result = JsonSerializer.Deserialize<ScientificJointReconstructionResult>(
            value, JsonDefaults.Options)
            ?? throw new InvalidDataException("Missing typed experimental joint reconstruction.");
        result.Validate();
        if (Synthetic != result.Request.Synthetic || EngineFingerprint != result.EngineHash ||
            IsAccepted)
            throw new InvalidDataException("Joint pilot cannot lose its source, engine or experimental-draft status.");
        if (SourceScope == "acquisition") {
            if (SourceFingerprint != result.InputHash || AcquisitionFingerprint != result.InputHash)
                throw new InvalidDataException("Standalone joint pilot belongs to its preserved request, not another acquisition.");
        } else {
            if (SignalSnapshot is null || result.Request.Truth is not null)
                throw new InvalidDataException("Linked joint pilot requires a preserved signal and cannot attach scoring truth to measured data.");
            // The linked case rebuilds the pilot's inputs from the stored snapshot using the
            // preserved ppm count, then compares hash, operator, factors and arrays element by
            // element with the preserved request.
            var signal = ScientificJointReconstruction.FromSignal(
                SignalSnapshot, result.Request.Ppm.Length);
            var preserved = result.Request;
            if (preserved.SourceHash != signal.SourceHash || preserved.Operator != signal.Operator ||
                preserved.ReferenceFactor != signal.ReferenceFactor ||
                preserved.TemperatureFactor != signal.TemperatureFactor ||
                !preserved.BSi.AsSpan().SequenceEqual(signal.BSi.AsSpan()) ||
                !preserved.Ppm.AsSpan().SequenceEqual(signal.Ppm.AsSpan()) ||
                !preserved.SignedSpectra.Zip(signal.SignedSpectra).All(p =>
                    p.First.AsSpan().SequenceEqual(p.Second.AsSpan())))
                throw new InvalidDataException("Joint pilot matrix, extraction, measured operator or factors differ from its preserved signal. No retrospective rebinding.");
        }
    }

    /// <summary>
    /// Only the two versioned family kinds are checked; for them the payload must hold a profile
    /// that validates, and the result is true only when its metadata origin is exactly "synthetic".
    /// </summary>
    private static bool FamilyOriginIsSynthetic(string kind, JsonElement input)
    {
        if (kind is not ("family-calibration-v2" or "family-molecular")) return false;
        var value = FamilyValue(input);
        var profile = kind == "family-calibration-v2"
            ? JsonSerializer.Deserialize<FamilyCalibrationProfile>(value, JsonDefaults.Options)
            : JsonSerializer.Deserialize<FamilyMolecularRevision>(value, JsonDefaults.Options)?.Profile;
        if (profile is null) throw new InvalidDataException("Missing versioned family profile.");
        profile.Validate();
        return profile.Input.Metadata.Origin == "synthetic";
    }

    /// <summary>
    /// Unwraps up to three nested "result" objects, matched case-insensitively. For example
    /// {"Result":{"result":{"x":1}}} yields {"x":1}. Unwrapping stops when there is no such
    /// property or its value is not an object, and a non-object input is returned unchanged.
    /// </summary>
    private static JsonElement FamilyValue(JsonElement input)
    {
        var value = input;
        for (int i = 0; i < 3; i++) {
            var envelope = value.ValueKind == JsonValueKind.Object
                ? value.EnumerateObject().FirstOrDefault(p =>
                    p.Name.Equals("result", StringComparison.OrdinalIgnoreCase))
                : default;
            if (envelope.Value.ValueKind != JsonValueKind.Object) break;
            value = envelope.Value;
        }
        return value;
    }

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either case. The \A and \z anchors reject a
    /// trailing newline, which a $ anchor would allow.
    /// </summary>
    internal static bool Hex(string? s) =>
        s is not null && System.Text.RegularExpressions.Regex.IsMatch(
            s, "\\A[0-9A-Fa-f]{64}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
