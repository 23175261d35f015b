/*
 * Turns a saved scientific review record into validated, display-ready workflow facts and text in
 * Spanish or English. Create checks the review's application history, derives a review state and
 * calls Evidence. Evidence recomputes or re-checks the numbers stored in the review's result JSON
 * against its signal snapshot and throws InvalidDataException when anything disagrees. Describe,
 * DescribeActive and DescribeApplications format those facts as newline-joined lines. Validated
 * evidence is shared across calls through a lock-guarded, first-in-first-out cache keyed by the
 * review's identity hashes and the language, and reads and writes of that cache hand out copies of
 * its arrays.
 */
using System.Globalization;
using System.Text.Json;
using System.IO;
namespace PelbeTor.Core;
/// <summary>
/// All members are static, and the only state shared between calls is the evidence cache declared
/// below.
/// </summary>
public static class ScientificWorkflowPresentation
{
    /// <summary>
    /// A single lock guards both EvidenceCache and EvidenceCacheOrder. They must change together so
    /// the queue holds exactly the cached keys in insertion order.
    /// </summary>
    static readonly object EvidenceCacheGate = new();
    /// <summary>
    /// Holds validated evidence keyed by the slash-joined string built in Evidence. Comparison is
    /// ordinal, so keys that differ only in letter case are separate entries.
    /// </summary>
    static readonly Dictionary<string, ValidatedEvidence> EvidenceCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Records the insertion order of cache keys. The oldest key is dequeued first when the cache
    /// is full, so eviction is first-in-first-out and a cache hit does not refresh an entry's
    /// position.
    /// </summary>
    static readonly Queue<string> EvidenceCacheOrder = new();
    /// <summary>
    /// Maximum number of cached entries: the 129th distinct key evicts the first one inserted.
    /// </summary>
    const int EvidenceCacheCapacity = 128;
    /// <summary>
    /// Builds a new record with fresh copies of the Methods array, each method's FailedControls
    /// array and the Controls array. A caller that writes into the returned arrays therefore cannot
    /// alter the cached entry. Objects referenced from inside the method rows, such as
    /// distributions, are the same instances.
    /// </summary>
    static ValidatedEvidence CopyEvidence(ValidatedEvidence evidence) => evidence with
    {
        Methods = evidence.Methods.Select(method => method with
        {
            FailedControls = method.FailedControls.ToArray()
        }).ToArray(),
        Controls = evidence.Controls.ToArray()
    };
    /// <summary>
    /// Compares two optional numbers with a relative tolerance. Both null matches, one null does
    /// not, and NaN or infinity never matches. The bound scales with the larger magnitude, floored
    /// at 1e-300 so two zeros still match. Example: 100 and 100.0000000005 differ by 5e-10, which
    /// is under 1e-10 × 100 = 1e-8, so they match.
    /// </summary>
    static bool Same(double? actual, double? expected, double tolerance = 1e-10)
    {
        if (actual is null != expected is null)
            return false;
        if (actual is null)
            return true;
        var a = actual.Value;
        // The null-forgiving operator holds because the two checks above leave expected non-null
        // whenever actual is non-null.
        var b = expected!.Value;
        return double.IsFinite(a) && double.IsFinite(b) &&
            Math.Abs(a - b) <= tolerance * Math.Max(1e-300, Math.Max(Math.Abs(a), Math.Abs(b)));
    }
    /// <summary>
    /// Unwraps a result envelope by following a property named result (any letter case) up to three
    /// levels deep. It stops at the first level where that property is absent or is not an object.
    /// For {"result":{"result":{"x":1}}} it returns {"x":1}, and a non-object input comes back
    /// unchanged.
    /// </summary>
    static JsonElement Value(JsonElement envelope)
    {
        var current = envelope;
        // The fixed bound of three steps limits unwrapping, so a fourth nested result is left in
        // place.
        for (var i = 0; i < 3; i++)
        {
            if (current.ValueKind != JsonValueKind.Object)
                break;
            // When no property matches, FirstOrDefault yields a default JsonProperty whose value
            // kind is not Object, so the next check ends the loop.
            var result = current.EnumerateObject().FirstOrDefault(p => p.Name.Equals("result", StringComparison.OrdinalIgnoreCase));
            if (result.Value.ValueKind != JsonValueKind.Object)
                break;
            current = result.Value;
        }
        return current;
    }
    /// <summary>
    /// Tests for a property by name, ignoring case as Value does for result. ComputeEvidence uses
    /// it to recognise a record's shape before deserialising, so other shapes fall through to the
    /// opaque-record path.
    /// </summary>
    static bool Has(JsonElement value, string property) =>
        value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any(p => p.Name.Equals(property, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Deserialises with the shared JsonDefaults options. Both a JSON literal null and a malformed
    /// or mistyped payload become InvalidDataException, so callers see one exception type for bad
    /// evidence; the JsonException is kept as the inner exception.
    /// </summary>
    static T Read<T>(JsonElement value)
    {
        try { return JsonSerializer.Deserialize<T>(value, JsonDefaults.Options) ?? throw new InvalidDataException("Missing typed workflow evidence."); }
        catch (JsonException ex) { throw new InvalidDataException("The retained typed evidence does not satisfy its numerical JSON contract.", ex); }
    }
    /// <summary>
    /// Returns the root-mean-square misfit of prediction against observations, relative to the
    /// observations' own size, or null when it is undefined. Every value is first divided by the
    /// largest absolute value in either array so squaring cannot overflow. Example: observations
    /// [2, 4] and prediction [1, 4] give scale 4, denominator 0.25 + 1 = 1.25, numerator (0.5 −
    /// 0.25)² = 0.0625, ratio √0.05 ≈ 0.224.
    /// </summary>
    static double? RelativeResidual(double[] prediction, double[] observations)
    {
        var scale = observations.Concat(prediction).Max(Math.Abs);
        // If every value is zero there is no scale, so no residual is reported rather than
        // dividing by zero.
        if (scale == 0)
            return null;
        var denominator = observations.Sum(v => Math.Pow(v / scale, 2));
        // Zip pairs values by position and stops at the end of the shorter array.
        var numerator = observations.Zip(prediction, (y, p) => Math.Pow(y / scale - p / scale, 2)).Sum();
        // A zero denominator (all observations zero but some prediction non-zero) yields NaN,
        // which the next line turns into null.
        var ratio = denominator > 0 ? Math.Sqrt(numerator / denominator) : double.NaN;
        return double.IsFinite(ratio) ? ratio : null;
    }
    /// <summary>
    /// Public entry used for its exceptions only. It runs full validation with English text and
    /// discards the result, so a review that passes here is also cached under its en key.
    /// </summary>
    public static void ValidateNumericalEvidence(ScientificReviewRecord review) => Evidence(review, "en");
    /// <summary>
    /// Cache-aware wrapper around ComputeEvidence. The key joins kind, result hash, source
    /// fingerprint, source scope, engine fingerprint and language, so one review rendered in both
    /// languages occupies two entries.
    /// </summary>
    static ValidatedEvidence Evidence(ScientificReviewRecord review, string language)
    {
        // Record-level validation runs on every call, cache hits included, before the key is built
        // from the record's fields.
        review.Validate();
        var key = string.Join("/", review.Kind, review.ResultHash, review.SourceFingerprint, review.SourceScope,
            review.EngineFingerprint, language);
        lock (EvidenceCacheGate)
            if (EvidenceCache.TryGetValue(key, out var cached))
                return CopyEvidence(cached);
        // Computation runs outside the lock so slow validation does not block other reviews. Two
        // threads that miss on the same key may both compute it.
        var evidence = ComputeEvidence(review, language);
        // Presence is checked again under the lock because another thread may have stored the same
        // key meanwhile. The first stored copy wins, and later results are only returned to their
        // callers.
        lock (EvidenceCacheGate)
            if (!EvidenceCache.ContainsKey(key))
            {
                // Evicts the oldest keys until there is room. Queue and dictionary stay in step
                // because keys enter and leave both together.
                while (EvidenceCache.Count >= EvidenceCacheCapacity)
                    EvidenceCache.Remove(EvidenceCacheOrder.Dequeue());
                EvidenceCache.Add(key, CopyEvidence(evidence));
                EvidenceCacheOrder.Enqueue(key);
            }
        // Returns a copy separate from the one just stored, so the caller never holds the cached
        // arrays.
        return CopyEvidence(evidence);
    }
    /// <summary>
    /// Dispatches on the review kind and builds method rows, calibration text, uncertainty text,
    /// control messages and a numeric flag. Each branch re-derives or re-checks saved numbers and
    /// throws InvalidDataException on disagreement. A branch sets numeric only after its numbers
    /// pass. A record whose kind or shape completes no branch is reported as historical or opaque
    /// instead of being rejected.
    /// </summary>
    static ValidatedEvidence ComputeEvidence(ScientificReviewRecord review, string language)
    {
        // Only the exact code es selects Spanish; any other value produces English text.
        var es = language == "es";
        // Every branch reads the innermost unwrapped result object.
        var value = Value(review.Result);
        var methods = new List<ScientificWorkflowMethod>();
        string calibration = "", uncertainty = "";
        var controls = new List<string>(); var numeric = false;
        // The sample-study flag is tested before any kind-specific branch, so it decides the path
        // whatever the kind.
        if (review.IsIndependentSampleStudy)
        {
            if (review.Kind == "sample-comparison-v2")
            {
                var comparison = Read<SampleComparisonResult>(value);
                // A comparison from a different engine is not re-verified. The method returns
                // early with no methods and numeric false, and it skips the generic opaque-record
                // control added at the end.
                if (comparison.EngineHash != SampleStudies.EngineHash)
                { controls.Add("historical-sample-study-engine-not-replayed-no-numerical-availability"); calibration = es ? "Revisión histórica de otro motor: JSON e identidad conservados. No se acreditan sus cifras ni se ejecuta una migración automática. Para comparar, cree una revisión nueva desde su entrada documentada." : "Historical review from another engine: JSON and identity retained. Its numbers are not verified and no automatic migration is executed. Create a new review from documented inputs to compare."; return new([], calibration, "", false, controls.ToArray()); }
                // Failed controls reported by the comparison itself are carried into the review's
                // controls.
                calibration = SampleStudies.Describe(comparison, language); controls.AddRange(comparison.FailedControls);
            }
            else
            {
                // Any sample-study kind other than sample-comparison-v2 is read as a kinetic
                // result.
                var kinetic = Read<SampleKineticResult>(value);
                // Kinetics must carry the current checkpoint engine fingerprint. Any other value
                // returns early, in the same way as a comparison from another engine.
                if (kinetic.EngineHash != ScientificCheckpoint.EngineFingerprint)
                { controls.Add("historical-sample-study-engine-not-replayed-no-numerical-availability"); calibration = es ? "Cinética histórica de otro motor: entrada, señal firmada y JSON conservados. Sus tasas y diagnósticos no se revalidan ni se aplican. Una ejecución nueva debe crear otra revisión." : "Historical kinetics from another engine: input, signed response and JSON retained. Rates and diagnostics are not revalidated or applied. A new execution must create another review."; return new([], calibration, "", false, controls.ToArray()); }
                calibration = SampleKinetics.Describe(kinetic, language); controls.AddRange(kinetic.Warnings);
            }
            // This control is added to every sample study that reaches this point, whether
            // comparison or kinetics.
            controls.Add("multi-acquisition-study-model-review-not-causal-identification-no-experimental-validation");
            numeric = true;
        }
        else if (review.IsIndependentDesignSimulation)
        {
            // For design simulations, gradient-design-simulation uses the gradient reader and
            // every other simulation kind is read as an Rprop pilot. Only description text is
            // produced, with no method rows.
            calibration = review.Kind == "gradient-design-simulation"
                ? GradientDesign.Describe(Read<GradientDesignResult>(value), language)
                : RpropPilot.Describe(Read<RpropPilotResult>(value), language);
            controls.Add("simulation-only-no-instrument-approval-no-experimental-validation"); numeric = true;
        }
        else if (review.Kind.StartsWith("spectral-mn-", StringComparison.Ordinal))
        {
            // One of three spectral readers is chosen by exact kind, and any other spectral-mn-
            // kind falls to the disagreement reader.
            calibration = review.Kind == "spectral-mn-model" ? SpectralMn.Describe(Read<SpectralMnModel>(value), language) :
                review.Kind == "spectral-mn-prediction" ? SpectralMn.Describe(Read<SpectralMnPrediction>(value), language) :
                SpectralMn.Describe(Read<SpectralMnDisagreement>(value), language);
            controls.Add("experimental-spectral-mn-independent-channel-not-promoted"); numeric = true;
        }
        else if (review.Kind == "joint-reconstruction-pilot")
            {
                // Joint pilot trials become method rows straight from their projections, with
                // moments taken using argument 0.
                var evidenceResult = Read<ScientificJointReconstructionResult>(value);
                evidenceResult.Validate();
                foreach (var trial in evidenceResult.Trials)
                {
                    var measuredMoments = trial.MeasuredProjection.Moments(0);
                    var correctedMoments = trial.CorrectedProjection.Moments(0);
                    // Measured and corrected means and peaks come from separate projections rather
                    // than from one factor as in Method. The corrected moments fill both moment
                    // slots, radius and component counts are null, and a null noise flag maps to
                    // unknown.
                    methods.Add(new(trial.Method, measuredMoments.Mean, correctedMoments.Mean,
                        measuredMoments.Peak, correctedMoments.Peak, null,
                        trial.CorrectedProjection, correctedMoments, correctedMoments, "completed-experimental-pilot",
                        trial.NumericalConverged ? "converged" : "not-converged",
                        trial.Metrics.NoiseCompatible is null ? "unknown-matrix-cell-noise" : trial.Metrics.NoiseCompatible.Value ? "conditional-fixed-prediction-iid-check-compatible" : "conditional-fixed-prediction-iid-check-failed", "not-established", "not-established",
                        trial.Metrics.TrainingRelativeError, trial.Metrics.TestRelativeError, trial.Metrics.EndpointAmplitudeFraction,
                        null, null, trial.FailedControls.ToArray()));
                }
                // Pilot results are marked not promoted whatever their convergence.
                controls.Add("experimental-joint-pilot-not-promoted"); numeric = true;
            }
            else if (review.Kind == "family-molecular")
            {
                var familyEvidence = Read<FamilyMolecularRevision>(value);
                familyEvidence.Validate();
                // The family inversion is checked against the review's own signal snapshot, which
                // the null-forgiving operator assumes is present for this kind.
                methods.Add(Method(review.SignalSnapshot!, familyEvidence.Inversion));
                calibration = ScientificReviewReporting.FamilyMolecularSummary(familyEvidence, language);
                numeric = true;
            }
            else if (review.Kind == "family-calibration-v2")
            {
                var profile = Read<FamilyCalibrationProfile>(value);
                profile.Validate(); calibration = ScientificReviewReporting.FamilyProfileSummary(profile, language); numeric = true;
                // A profile that requires review adds a control message, which in turn makes the
                // facts require review.
                if (profile.RequiresReview) controls.Add(es ? "Perfil familiar requiere revisión; no es una validación absoluta." : "Family profile requires review; not absolute validation.");
            }
            else if (review.Kind == "reliability" && Has(value, "input") && Has(value, "methods"))
            {
                // Reliability evidence must name its input, match the review's source fingerprint
                // and hold between one and eight methods. Any null method array is rejected rather
                // than read as zero.
                var reliability = Read<ReliabilityReview>(value);
                if (reliability.Input is null || review.SignalSnapshot is null || (reliability.Input.Fingerprint != review.SourceFingerprint) ||
                    reliability.Methods is null || reliability.Methods.Length is < 1 or > 8)
                    throw new InvalidDataException("Reliability evidence differs from its exact saved signal snapshot.");
                reliability.Input.Validate();
                if (reliability.Methods.Any(m => m is null || m.Axis is null || m.Weights is null || m.Prediction is null || m.Warnings is null))
                    throw new InvalidDataException("Reliability method arrays are missing; no numerical facts are inferred from nulls.");
                // Numbers are recomputed only when every method either failed (empty axis) or
                // carries both a distribution contract and a forward model, and the protocol
                // string is exactly v3.1. Other records pass the checks above but stay
                // non-numeric, so they get the opaque-record control.
                if (reliability.Methods.All(m => m is not null && (m.Axis.Length == 0 || (m.DistributionContract is not null && m.ForwardModel is not null))) && reliability.Protocol == "scientific-reliability-v3.1-forward-noise-audit")
                {
                    var settings = reliability.Methods.Select(m => m.Settings).ToArray();
                    // Recomputes the request hash from the input and each method's settings. The
                    // saved hash may match either this protocol-bound form or the plain
                    // source-plus-settings form; any other value means the recipe or source
                    // changed.
                    var requestHash = ScientificReliability.Hash(new { source = reliability.Input, requested = settings, Protocol = "scientific-reliability-v3.1-forward-noise-audit", PhysicsContract = "shared-signed-maxabs-v4-descent-checked", ForwardModelContract = "1d2656377a95833c4f7b0b5da2e3b6aca908f9f0" });
                    var sourceRequestHash = ScientificReliability.Hash(new { source = reliability.Input, requested = settings });
                    if (reliability.InputHash != requestHash && reliability.InputHash != sourceRequestHash) throw new InvalidDataException("Reliability recipe/source request hash changed.");
                    // Each method is then fully re-verified against the reliability input by
                    // Method.
                    foreach (var methodReview in reliability.Methods) methods.Add(Method(reliability.Input, methodReview));
                    numeric = true;
                }
            }
            else if (review.Kind == "uncertainty" && Has(value, "inputs") && Has(value, "sensitivities"))
            {
                var estimate = Read<UncertaintyEstimate>(value);
                // All five arrays must be present. The budget is recomputed only when there is at
                // least one input and one sensitivity per input; otherwise the record stays
                // non-numeric.
                if (estimate.Quantity is null || estimate.Inputs is null || estimate.Sensitivities is null || estimate.Correlations is null || estimate.Missing is null)
                    throw new InvalidDataException("Scalar uncertainty requires explicit input, sensitivity, correlation and missing-source arrays.");
                if (estimate.Inputs.Length != 0 && estimate.Sensitivities.Length == estimate.Inputs.Length)
                {
                    // Re-propagates the declared budget and requires the same standard uncertainty
                    // and the same ordered list of missing sources.
                    var recomputed = ScientificUncertainty.Propagate(estimate.Quantity, estimate.Inputs, estimate.Sensitivities, estimate.Value, estimate.Correlations);
                    if (!Same(recomputed.StandardUncertainty, estimate.StandardUncertainty) || !recomputed.Missing.SequenceEqual(estimate.Missing))
                        throw new InvalidDataException("Saved first-order uncertainty differs from its declared budget/correlations.");
                    // For quantities starting with "D /" and exactly four inputs, the budget must
                    // encode value = x0 × reference × temperature with a unit scale input.
                    // Example: x0 = 2, reference 1.1 and temperature 0.9 give value 1.98 and
                    // required sensitivities 0.99, −1.98, 1.8 and 2.2 in input order.
                    if (estimate.Quantity.StartsWith("D /", StringComparison.Ordinal) && review.SignalSnapshot is { } signal && estimate.Inputs.Length == 4)
                    {
                        if (!Same(estimate.Inputs[1].Value, 1) || !Same(estimate.Inputs[2].Value, signal.ReferenceFactor) ||
                            !Same(estimate.Inputs[3].Value, signal.TemperatureFactor) ||
                            !Same(estimate.Value, estimate.Inputs[0].Value * signal.ReferenceFactor * signal.TemperatureFactor) ||
                            !Same(estimate.Sensitivities[0], signal.ReferenceFactor * signal.TemperatureFactor) ||
                            !Same(estimate.Sensitivities[1], -estimate.Value) ||
                            !Same(estimate.Sensitivities[2], estimate.Inputs[0].Value * signal.TemperatureFactor) ||
                            !Same(estimate.Sensitivities[3], estimate.Inputs[0].Value * signal.ReferenceFactor))
                            throw new InvalidDataException("Diffusion uncertainty scale, calibration factors, value or Jacobian differ from the source-bound diffusion equation.");
                    }
                    // Writes a summary line, then one line per input with value, standard
                    // uncertainty and evidence, all formatted as G8 in invariant culture.
                    uncertainty = estimate.Quantity + "=" + Global(estimate.Value) + "; u(k=1)=" + Global(estimate.StandardUncertainty) + ". " + (es ? "Presupuesto declarado de primer orden; no IC automático del 95 %, no sustituye un momento de inversión." : "Declared first-order budget; not an automatic 95% CI and not a replacement inversion moment.") + "\n" + string.Join("\n", estimate.Inputs.Select(i => i.Name + "=" + Global(i.Value) + "; u=" + Global(i.StandardUncertainty) + "; " + i.Evidence));
                    controls.AddRange(estimate.Missing.Select(m => (es ? "Fuente desconocida: " : "Unknown source: ") + m)); numeric = true;
                }
            }
            else if (review.Kind == "uncertainty-joint" && Has(value, "budget") && Has(value, "outputModel"))
            {
                // The joint budget is recomputed from its sources and output model. Both versions
                // are reduced by Numbers to the same fields and hashed, so any change in outputs,
                // covariance blocks, missing list, statuses or model fails.
                var joint = Read<ScientificJointUncertainty>(value);
                var recomputed = ScientificUncertainty.PropagateJoint(joint.Budget, joint.OutputModel);
                if (ScientificReliability.Hash(Numbers(joint)) != ScientificReliability.Hash(Numbers(recomputed))) throw new InvalidDataException("Saved joint uncertainty differs from its declared sources, Jacobian or covariance.");
                uncertainty = (es ? "Presupuesto conjunto declarado J C Jᵀ, k=1; covarianzas conservadas, no incertidumbre total demostrada." : "Declared joint J C Jᵀ budget, k=1; covariances retained, not established total uncertainty.") + "\n" + string.Join("\n", joint.Outputs.Select(o => o.Quantity + "=" + o.Value.ToString("G8", CultureInfo.InvariantCulture) + " " + o.Unit + "; u=" + (o.StandardUncertainty?.ToString("G8", CultureInfo.InvariantCulture) ?? (es ? "desconocida" : "unknown"))));
                controls.AddRange(joint.Missing.Select(m => (es ? "Fuente desconocida: " : "Unknown source: ") + m));
                // An unknown model-bias status is shown as a control instead of being treated as
                // zero bias.
                if (joint.ModelBiasStatus == "unknown") controls.Add(es ? "Sesgo del modelo desconocido; no se convierte en cero." : "Model bias unknown; not converted to zero.");
                numeric = true;
            }
            else if (review.Kind == "uncertainty-monte-carlo" && Has(value, "inputs") && Has(value, "inputHash"))
            {
                var monte = Read<MonteCarloUncertainty>(value);
                // Only the three closed models are recomputed; any other model leaves the record
                // non-numeric.
                if (monte.Model is "diffusion" or "radius-common-scale" or "power-law-mass")
                {
                    // Diffusion needs four inputs and the other models three. All inputs must
                    // share one evidence string, which is passed to the simulator as the shared
                    // evidence.
                    if (monte.Inputs is null ||
                        monte.Missing is null || monte.Correlations is null ||
                        monte.Inputs.Length != (monte.Model == "diffusion" ? 4 : 3) || monte.Inputs.Any(i => i is null) ||
                        monte.Inputs.Select(i => i.Evidence).Distinct(StringComparer.Ordinal).Count() != 1)
                        throw new InvalidDataException("Monte Carlo envelope lacks the exact closed-model source budget.");
                    var inputs = monte.Inputs;
                    var sharedEvidence = inputs[0].Evidence;
                    MonteCarloUncertainty recomputed;
                    if (monte.Model == "diffusion")
                    {
                        // The scale input must be 1. The factors are compared with the snapshot
                        // only when the review has one.
                        if (!Same(inputs[1].Value, 1) || (review.SignalSnapshot is { } signal && (!Same(inputs[2].Value, signal.ReferenceFactor) || !Same(inputs[3].Value, signal.TemperatureFactor))))
                            throw new InvalidDataException("Monte Carlo diffusion scale/factors differ from its saved source.");
                        var reference = inputs[2].Value;
                        var temperature = inputs[3].Value;
                        // Absolute uncertainties of the reference and temperature factors are made
                        // relative by dividing by the factor, e.g. 0.011 on a factor of 1.1
                        // becomes 0.01. An absent uncertainty stays null.
                        var rs = inputs[2].StandardUncertainty;
                        var ts = inputs[3].StandardUncertainty;
                        recomputed = ScientificUncertainty.MonteCarloDiffusion(inputs[0].Value, reference, temperature,
                            inputs[0].StandardUncertainty, inputs[1].StandardUncertainty,
                            rs is null ? null : rs.Value / reference, ts is null ? null : ts.Value / temperature,
                            sharedEvidence, monte.Correlations, monte.RequestedSamples, monte.Seed);
                    }
                    else if (monte.Model == "radius-common-scale")
                        recomputed = ScientificUncertainty.MonteCarloRadius(monte.NominalValue, inputs[0].Value, inputs[1].Value, inputs[2].Value,
                            inputs[0].StandardUncertainty, inputs[1].StandardUncertainty, inputs[2].StandardUncertainty,
                            sharedEvidence, monte.Correlations, monte.RequestedSamples, monte.Seed);
                    else
                        recomputed = ScientificUncertainty.MonteCarloPowerLawMass(inputs[0].Value, inputs[1].Value, inputs[2].Value,
                            inputs[0].StandardUncertainty, inputs[1].StandardUncertainty, inputs[2].StandardUncertainty,
                            sharedEvidence, monte.Correlations, monte.RequestedSamples, monte.Seed);
                    // The reproducibility hash covers model, nominal value, inputs, correlations,
                    // sample count and seed. With the same seed and inputs the rerun must
                    // reproduce every statistic and count.
                    var recomputedHash = ScientificReliability.Hash(new { method = "gaussian-input-monte-carlo-v1", monte.Model, monte.NominalValue, monte.Inputs, monte.Correlations, monte.RequestedSamples, monte.Seed });
                    if (monte.InputHash != recomputedHash || !Same(monte.NominalValue, recomputed.NominalValue) || !Same(monte.Mean, recomputed.Mean) || !Same(monte.StandardUncertainty, recomputed.StandardUncertainty) ||
                        !Same(monte.Lower95, recomputed.Lower95) || !Same(monte.Upper95, recomputed.Upper95) ||
                        monte.AcceptedSamples != recomputed.AcceptedSamples || monte.RejectedSamples != recomputed.RejectedSamples ||
                        monte.Complete != recomputed.Complete || !monte.Missing.SequenceEqual(recomputed.Missing))
                        throw new InvalidDataException("Monte Carlo input hash, sample counts or output differs from its reproducible frozen model/seed.");
                    // Formats nominal value, u and the central 95% interval with G8, followed by
                    // accepted/requested/rejected counts and the seed.
                    uncertainty = monte.Quantity + ": " + (es ? "nominal=" : "nominal=") + Number(monte.NominalValue) +
                        "; u=" + Number(monte.StandardUncertainty) + "; " +
                        (es ? "cobertura central 95 % condicionada al modelo" : "model-conditional central 95% coverage") +
                        "=[" + Number(monte.Lower95) + ", " + Number(monte.Upper95) + "]\n" +
                        (es ? "Ensayos aceptados/solicitados/rechazados=" : "Accepted/requested/rejected trials=") +
                        monte.AcceptedSamples + "/" + monte.RequestedSamples + "/" + monte.RejectedSamples +
                        "; seed=" + monte.Seed + ". " + (es ? "No establece rango predictivo, resolución, identificabilidad ni cobertura de sesgos desconocidos." : "Does not establish predictive rank, resolution, identifiability or unknown-bias coverage.");
                    controls.AddRange(monte.Missing.Select(m => (es ? "Fuente desconocida: " : "Unknown source: ") + m));
                    if (!monte.Complete) controls.Add(es ? "MC incompleto o condicionado a ensayos físicamente válidos." : "MC incomplete or conditional on physically valid trials.");
                    numeric = true;
                }
            }
            else if (review.Kind == "uncertainty-compatible-moments")
            {
                // The compatible-moment source must match the review. Only results from the
                // current engine fingerprint are validated and described; older ones get a
                // historical control and stay non-numeric.
                var result = Read<CompatibleMomentResult>(value);
                if (result.Input.Signal.Fingerprint != review.SourceFingerprint) throw new InvalidDataException("Compatible-moment source has changed.");
                if (result.EngineFingerprint == ScientificCheckpoint.EngineFingerprint)
                {
                    result.Validate();
                    uncertainty = ScientificUncertainty.DescribeCompatibleMoments(result, language); numeric = true;
                    controls.Add(es ? "Cobertura condicionada al soporte y al ruido conocidos; sesgo/modelo/escala desconocidos no cubiertos." : "Coverage conditional on known support and noise; unknown bias/model/scale not covered.");
                    // Any status other than the certified conditional enclosure is shown as a
                    // control carrying that status.
                    if (result.Status != "certified-conditional-enclosure") controls.Add((es ? "Recinto no disponible/incompatible: " : "Enclosure unavailable/incompatible: ") + result.Status);
                }
                else
                    controls.Add(es ? "Sobre histórico íntegro; números no revalidados con el motor actual." : "Historical envelope intact; numbers not revalidated with current engine.");
            }
            else if (review.Kind == "uncertainty-procedure" && Has(value, "candidateRecipes") && Has(value, "input"))
            {
                var procedure = Read<ProcedureUncertaintyResult>(value);
                // Requires the v1 schema, a matching source fingerprint, 32 to 2000 requested
                // refits and one to eight candidate recipes. It also requires no
                // experimental-validation claim, no more trials than requested, and
                // accepted/rejected counts equal to the converged and non-converged trial counts.
                if (!Has(value, "noise") || !Has(value, "trials") || !Has(value, "intervals") || procedure.Schema != "pelbetor.procedure-uncertainty.v1" || procedure.Input is null || procedure.Input.Fingerprint != review.SourceFingerprint || procedure.Noise is null || procedure.CandidateRecipes is null || procedure.CandidateRecipes.Any(s => s is null) || procedure.Intervals is null || procedure.BinAxis is null || procedure.MeanIntegratedWeights is null || procedure.RequestedSamples is < 32 or > 2000 || procedure.Trials is null || procedure.Trials.Any(t=>t is null) || procedure.Trials.Length > procedure.RequestedSamples || procedure.AcceptedSamples != procedure.Trials.Count(t => t.Converged) || procedure.RejectedSamples != procedure.Trials.Count(t => !t.Converged) || procedure.ExperimentalValidation || procedure.CandidateRecipes.Length is < 1 or > 8)
                    throw new InvalidDataException("Procedure uncertainty source, refit counts or scientific states changed.");
                procedure.Input.Validate();
                // The noise model is validated against the number of b values in the input.
                procedure.Noise.Validate(procedure.Input.BSi.Length);
                foreach (var s in procedure.CandidateRecipes) InversionSettings.Validate(s);
                // The saved noise must hash like the input's noise model, falling back to the
                // observation model's noise and then an unknown model. Trials must be indexed 0,
                // 1, 2… with any selected candidate in range and matching that recipe's settings
                // hash. Each selection count must equal the converged trials that chose that
                // candidate, and a complete run needs every requested refit accepted and at least
                // one interval.
                if (ScientificReliability.Hash(procedure.Input.NoiseModel ?? procedure.Input.ObservationModel?.Noise ?? ForwardNoiseModel.Unknown("", "input-response")) != ScientificReliability.Hash(procedure.Noise) || procedure.Mode is not ("fixed-recipe" or "repeat-solver-selection") ||
                    procedure.SelectionCounts is null || procedure.SelectionCounts.Length != procedure.CandidateRecipes.Length ||
                    procedure.Trials.Where((trial, index) => trial is null || trial.Index != index || trial.SelectedCandidate is { } candidate && (candidate < 0 || candidate >= procedure.CandidateRecipes.Length || trial.SettingsHash != ScientificReliability.SettingsFingerprint(procedure.CandidateRecipes[candidate]))).Any() ||
                    procedure.SelectionCounts.Where((count, c)=> count != procedure.Trials.Count(t=>t.Converged && t.SelectedCandidate==c)).Any() ||
                    (procedure.Complete && (procedure.AcceptedSamples != procedure.RequestedSamples || procedure.Intervals.Length == 0)))
                    throw new InvalidDataException("Procedure noise, frozen recipes, indexed trials or selection counts disagree.");
                // The frozen request hash binds engine, input, recipes, mode, sample count, seed,
                // source revision (null treated as empty), evidence and the preprocessing-review
                // flag.
                if (ScientificReliability.Hash(new { protocol = "parametric-refit-frozen-operator-v1", procedure.EngineFingerprint, procedure.Input, procedure.CandidateRecipes, procedure.Mode, procedure.RequestedSamples, procedure.Seed, SourceRevision = procedure.SourceRevision ?? "", procedure.Evidence, procedure.FrozenPreprocessingReviewed }) != procedure.InputHash)
                    throw new InvalidDataException("Procedure frozen request hash changed.");
                // The nominal inversion, when present, is re-verified like any other method row.
                if (procedure.Nominal is not null) methods.Add(Method(procedure.Input, procedure.Nominal));
                foreach (var interval in procedure.Intervals ?? [])
                {
                    // Each interval must be finite and ordered, have non-negative spread and be
                    // built from exactly the accepted samples.
                    if (interval is null || !double.IsFinite(interval.Nominal) || interval.Samples != procedure.AcceptedSamples ||
                        new double?[] { interval.Mean, interval.StandardDeviation, interval.Lower95, interval.Upper95 }.Any(v => v.HasValue && !double.IsFinite(v.Value)) ||
                        interval.Lower95 > interval.Upper95 || interval.StandardDeviation < 0)
                        throw new InvalidDataException("Procedure interval is not a finite convergence-conditional refit summary.");
                    // Samples come only from converged trials, picked by the interval's quantity.
                    // An unknown quantity name gives null and fails the check below.
                    var converged = (procedure.Trials ?? []).Where(t=>t.Converged).ToArray();
                    var observed = interval.Quantity switch { "mean D" => procedure.Nominal?.MeanD, "peak D" => procedure.Nominal?.PeakD, "mean Rh" => procedure.Nominal?.MeanRhAngstrom, _ => null };
                    var samples = converged.Select(t => interval.Quantity switch { "mean D" => t.MeanD, "peak D" => t.PeakD, "mean Rh" => t.MeanRhAngstrom, _ => null }).ToArray();
                    // Publication criteria require at least 32 accepted refits and rejections of
                    // no more than 5% of requested, e.g. up to 10 of 200. The interval must also
                    // hash the same as a fresh summary of those samples around the nominal value.
                    if (procedure.AcceptedSamples < 32 || procedure.RejectedSamples > 0.05 * procedure.RequestedSamples ||
                        observed is null || samples.Any(v => v is null) || !Same(interval.Nominal, observed) ||
                        ScientificReliability.Hash(interval) != ScientificReliability.Hash(ScientificUncertainty.SummarizeProcedure(interval.Quantity, interval.Unit, observed.Value, samples.Select(v=>v!.Value).ToArray(), interval.Scope)))
                        throw new InvalidDataException("Procedure interval differs from its saved converged trials or numerical publication criteria.");
                }
                // Bin weights, when present, must share the nominal axis, be finite and
                // non-negative, and come with a covariance.
                if (procedure.BinAxis.Length != 0 && (procedure.Nominal is null || !procedure.BinAxis.SequenceEqual(procedure.Nominal.Axis) ||
                    procedure.MeanIntegratedWeights.Length != procedure.BinAxis.Length || procedure.MeanIntegratedWeights.Any(v=>!double.IsFinite(v) || v<0) || procedure.IntegratedBinCovariance is null))
                    throw new InvalidDataException("Procedure mean bin weights/covariance have a different complete support.");
                if (procedure.IntegratedBinCovariance is not null) ForwardNoiseModel.ValidateCovariance(procedure.IntegratedBinCovariance, procedure.BinAxis.Length, true);
                uncertainty = (es ? "Reinversión condicionada al operador/preprocesado/ruido congelados: " : "Refit conditional on frozen operator/preprocessing/noise: ") + procedure.AcceptedSamples + "/" + procedure.RequestedSamples + (es ? " convergentes; rechazados=" : " converged; rejected=") + procedure.RejectedSamples + ". " + (es ? "No establece rango predictivo, IC de especie ni incertidumbre total." : "Does not establish predictive rank, species CI or total uncertainty.") + "\n" + string.Join("\n", (procedure.Intervals ?? []).Select(i => i.Quantity + " [" + i.Lower95?.ToString("G8", CultureInfo.InvariantCulture) + ", " + i.Upper95?.ToString("G8", CultureInfo.InvariantCulture) + "] " + i.Unit + "; " + i.Scope));
                // Incomplete runs or any rejection add a control, so the facts require review.
                if (!procedure.Complete || procedure.RejectedSamples > 0) controls.Add(es ? "Reajustes incompletos o fallidos: leer recuentos junto al intervalo." : "Incomplete or failed refits: read counts alongside intervals.");
                numeric = true;
            }
        // Projects a joint uncertainty onto the fields compared at the joint branch. Both sides
        // pass through this same anonymous shape, so their hashes differ only if a listed field
        // differs.
        object Numbers(ScientificJointUncertainty value) => new { value.Protocol, value.InputHash, value.Outputs, value.Covariance, value.ScaleCovariance, value.ShapeCovariance, value.ModelBiasCovariance, value.CrossEffectCovariance, value.Missing, value.Complete, value.ModelBiasStatus, value.ShapeStatus, value.OutputModel };
        // Global and Number differ only in the grammatical gender of the Spanish word for unknown.
        string Global(double? v) => v?.ToString("G8", CultureInfo.InvariantCulture) ?? (es ? "desconocida" : "unknown");
        string Number(double? v) => v?.ToString("G8", CultureInfo.InvariantCulture) ?? (es ? "desconocido" : "unknown");
        // Failed controls from every method row are merged into the review-level controls.
        foreach (var method in methods) controls.AddRange(method.FailedControls);
        if (!numeric)
            controls.Add(es ? "Registro histórico/opaco: no contiene un contrato numérico completo verificable; JSON original accesible." : "Historical/opaque record: no complete verifiable numerical contract; original JSON remains accessible.");
        // Duplicate control messages are removed, keeping the order of first occurrence.
        return new(methods.ToArray(), calibration, uncertainty, numeric, controls.Distinct().ToArray());
    }
    /// <summary>
    /// Re-verifies one saved inversion against its source signal and returns its display row.
    /// Settings must match the method name and fingerprint, and a failed inversion (empty axis)
    /// must carry no numbers. Otherwise the distribution and forward model are checked against the
    /// signal and the prediction is recomputed from kernel and weights. Moments, radius, residual,
    /// edge fraction and component counts are re-derived, and any disagreement throws
    /// InvalidDataException.
    /// </summary>
    static ScientificWorkflowMethod Method(WorkbenchSignal source, MethodReview method)
    {
        source.Validate();
        if (method is null || method.Settings is null || method.Axis is null || method.Weights is null || method.Prediction is null || method.Warnings is null || method.HoldoutReservations is null ||
            method.Method != method.Settings.InversionMethod || method.SettingsHash != ScientificReliability.SettingsFingerprint(method.Settings))
            throw new InvalidDataException("Workflow inversion recipe or arrays changed.");
        InversionSettings.Validate(method.Settings);
        if (method.Axis.Length == 0)
        {
            if (method.Converged || method.Weights.Length != 0 || method.Prediction.Length != 0 ||
                new double?[]{method.MeanD, method.PeakD, method.MeanRhAngstrom, method.RelativeResidual,
                    method.HeldOutError, method.EdgeFraction}.Any(v=>v is not null))
                throw new InvalidDataException("Failed inversion cannot fabricate numerical values.");
            // A failed inversion yields a row of nulls whose controls are its status followed by
            // its warnings.
            return new(method.Method, null, null, null, null, null, null, null, null,
                "completed-evidence", "not-converged", "unknown", "not-established", "not-established",
                null, null, null, null, null, [method.Status, .. method.Warnings]);
        }
        var measure = method.DistributionContract ?? throw new InvalidDataException("No complete distribution contract.");
        var model = method.ForwardModel ?? throw new InvalidDataException("No exact measured operator.");
        measure.Validate(); model.Validate();
        // Combined correction factor, applied once to the whole axis.
        var factor = source.ReferenceFactor * source.TemperatureFactor;
        // Each axis entry must equal the measured D in m²/s times 1e9 times the factor. For
        // example, 2e-10 m²/s with factor 1.05 gives 0.21 in 1e-9 m²/s units. Observed intensities
        // and b values must match the source exactly.
        if (!double.IsFinite(factor) || factor <= 0 || measure.Quantity != "D" || measure.AxisUnit != "1e-9 m2/s" ||
            !measure.Centers.Select(v => v ?? double.NaN).SequenceEqual(method.Axis) || !measure.GetIntegratedWeights().SequenceEqual(method.Weights) ||
            model.Observed is null || !model.Observed.SequenceEqual(source.Intensity) || !model.BDisplaySi.SequenceEqual(source.BSi) ||
            model.MeasuredDSi.Length != method.Axis.Length || model.MeasuredDSi.Where((d, i) => !Same(method.Axis[i], d * 1_000_000_000 * factor, 1e-10)).Any() ||
            measure.AmplitudeUnit != model.CoefficientUnit)
            throw new InvalidDataException("Workflow measured operator, amplitudes, units or one-time full-axis factors differ.");
        // The prediction is recomputed from the forward model and the saved weights, then compared
        // element by element.
        var prediction = model.Predict(method.Weights);
        if (prediction.Length != method.Prediction.Length || prediction.Where((v, i) => !Same(v, method.Prediction[i], 1e-10)).Any())
            throw new InvalidDataException("Workflow prediction differs from measured kernel × integrated amplitudes.");
        var noise = source.NoiseModel;
        // When the source declares noise, the forward model's noise must hash identically.
        if (noise is not null && ScientificReliability.Hash(noise) != ScientificReliability.Hash(model.Noise))
            throw new InvalidDataException("Workflow noise differs from its signed source evidence.");
        // support holds moments over the full measure and valid holds moments with argument 0;
        // mean and peak are checked against valid.
        DistributionMomentSummary support = measure.Moments(), valid = measure.Moments(0);
        if (!Same(valid.Mean, method.MeanD) || !Same(valid.Peak, method.PeakD)) throw new InvalidDataException("Workflow mean/peak differs from integrated complete support.");
        // The radius follows the Stokes–Einstein form, using the Boltzmann constant with
        // temperature and viscosity over the harmonic-mean D. The 1e19 converts D from 1e-9 m²/s
        // units and metres to ångström (1e9 × 1e10). Without temperature or viscosity the radius
        // is null, and the saved value must be null too.
        double? rh = source.TemperatureK is { } k && source.ViscosityPas is { } viscosity
            ? 1.380649e-23 * k / (18.84955592153876 * viscosity) * 1e19 / valid.HarmonicMean
            : null;
        if (!Same(rh, method.MeanRhAngstrom) || new double?[] { method.RelativeResidual, method.HeldOutError, method.EdgeFraction, method.ResidualCorrelation }.Any(v => v.HasValue && !double.IsFinite(v.Value)))
            throw new InvalidDataException("Workflow radius or residual descriptor differs from its scientific contract.");
        // Edge fraction is the weight in the first two and last two bins divided by the total.
        // Example: weights [1, 0, 5, 0, 2] give (1 + 0 + 0 + 2) / 8 = 0.375. A zero total gives
        // NaN and is rejected on the next line.
        var mass = method.Weights.Sum();
        var edgeFraction = mass > 0 ? (method.Weights.Take(2).Sum() + method.Weights.TakeLast(2).Sum()) / mass : double.NaN;
        // The residual is recomputed against the source intensities with a looser 1e-8 tolerance.
        // A held-out error must be non-negative and needs at least one holdout reservation.
        if (mass <= 0 || !Same(RelativeResidual(method.Prediction, source.Intensity), method.RelativeResidual, 1e-8) || !Same(edgeFraction, method.EdgeFraction) || method.HeldOutError is { } heldOut && (heldOut < 0 || method.HoldoutReservations.Length == 0))
            throw new InvalidDataException("Workflow residual, boundary fraction or reserved-prediction provenance changed.");
        // Component separation is rerun with the recipe's component limit and must reproduce the
        // saved counts of non-boundary and unresolved components.
        var separation = NativeComponents.Separate(method.Weights, method.Axis, method.Settings.MaximumGaussianComponents, CancellationToken.None);
        if (method.Components != separation.Components.Count(c => !c.Boundary) || method.Unresolved != separation.Unresolved)
            throw new InvalidDataException("Workflow descriptive components differ from the original integrated distribution.");
        if (method.ForwardDiagnostics is not null) ForwardModelDiagnostics.Validate(model, method.Weights, method.Prediction, method.Converged, method.ForwardDiagnostics);
        // Derived flags are appended to the saved warnings, e.g. an edge fraction of 0.375 exceeds
        // 0.02 and adds endpoint-censoring.
        var warnings = method.Warnings.ToList();
        if (!method.Converged) warnings.Add("numerical-not-converged");
        if (method.ForwardDiagnostics?.ForwardPredictionConsistent == false) warnings.Add("forward-prediction-mismatch");
        if (method.EdgeFraction > .02) warnings.Add("endpoint-censoring");
        if (method.Unresolved > 0) warnings.Add("unresolved-descriptive-components");
        // Measured mean and peak are the corrected axis values divided by the factor.
        // Identifiability and experimental validation are always not-established.
        return new ScientificWorkflowMethod(method.Method, valid.Mean / factor, valid.Mean, valid.Peak / factor, valid.Peak, rh,
            measure, support, valid, "completed-evidence", method.Converged ? "converged" : "not-converged",
            method.ForwardDiagnostics?.NoiseCompatibilityStatus ?? "unknown", "not-established", "not-established", method.RelativeResidual, method.HeldOutError, method.EdgeFraction, method.Components, method.Unresolved, [.. warnings.Distinct()]);
    }
    /// <summary>
    /// Builds the workflow facts for one review in es or en. A review is current when its
    /// acquisition fingerprint equals the current context and, if a current original-content hash
    /// is supplied, the review carries a case-insensitively equal one. The review's own
    /// applications must point at exactly this review, source and target.
    /// </summary>
    public static ScientificWorkflowFacts Create(ScientificReviewRecord review, IEnumerable<ScientificReviewApplication> applications, string currentContext, string language, string? currentOriginalContentHash = null)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported workflow language.");
        review.Validate();
        var history = applications.ToArray();
        var current = review.AcquisitionFingerprint == currentContext &&
            (currentOriginalContentHash is null || review.OriginalContentHash is not null && string.Equals(review.OriginalContentHash, currentOriginalContentHash, StringComparison.OrdinalIgnoreCase));
        var own = history.Where(a => a.ReviewId == review.Id).ToArray();
        // Envelope validation runs on the whole history, not only on this review's applications.
        foreach (var application in history) ScientificReviewApplications.ValidateEnvelope(application);
        // Report targets are fingerprinted by acquisition and other targets by source.
        if (own.Any(a => a.ResultHash != review.ResultHash || a.SourceFingerprint != review.SourceFingerprint ||
                a.Kind != review.Kind || a.AcquisitionFingerprint != review.AcquisitionFingerprint ||
                a.OriginalContentHash != review.OriginalContentHash ||
                !ScientificReviewApplications.CanApply(review, a.AcquisitionFingerprint, a.Target) ||
                a.TargetFingerprint != (a.Target == "report" ? review.AcquisitionFingerprint : review.SourceFingerprint)))
            throw new InvalidDataException("Workflow application does not refer to this exact review/source/destination.");
        // Decisions are grouped by acquisition, target, target fingerprint and kind, and the last
        // entry in history order is the standing decision. Its id is active only if it applies
        // this review and the review is current. Example: apply A then withdraw B in one group
        // leaves nothing active for that group.
        var active = history.GroupBy(a => a.AcquisitionFingerprint + "/" + a.Target + "/" + a.TargetFingerprint + "/" + a.Kind)
            .Select(g => g.Last()).Where(a => a.Operation == "apply" && a.ReviewId == review.Id && current)
            .Select(a => a.Id).ToArray();
        // The first matching rule sets the state: sample study, design simulation, not current,
        // experimental kind, not accepted, has an active application, last own decision is a
        // withdraw, has any own decision, and otherwise accepted but not applied.
        var state = review.IsIndependentSampleStudy ? "independent-multi-acquisition-study" : review.IsIndependentDesignSimulation ? "independent-simulation-not-acquired" : !current ? "historical-do-not-apply" : review.Kind == "joint-reconstruction-pilot" || review.Kind.StartsWith("spectral-mn-", StringComparison.Ordinal) ? "experimental-draft-not-promoted" : !review.IsAccepted ? "draft" : active.Length > 0 ? "applied-supplement" :
            own.LastOrDefault()?.Operation == "withdraw" ? "withdrawn-supplement" : own.Length > 0 ? "superseded-supplement" : "accepted-not-applied";
        var evidence = Evidence(review, language);
        var signal = review.SignalSnapshot;
        // RequiresReview is true when any control exists or any method is not converged.
        // TotalFactor is the product of the reference and temperature factors, and null without a
        // snapshot.
        return new ScientificWorkflowFacts(review.Id, review.Kind, state, current, active,
            signal?.Ppm, signal?.ReferenceFactor, signal?.TemperatureFactor,
            signal is null ? null : signal.ReferenceFactor * signal.TemperatureFactor,
            evidence.Methods, evidence.Calibration, evidence.Uncertainty, evidence.Numeric,
            evidence.Controls.Length > 0 || evidence.Methods.Any(m => m.Convergence != "converged"),
            evidence.Controls,
            review.IsIndependentSampleStudy ? language == "es" ? "Comparación o cinética independiente con condiciones, ruido y procedencia conservados. La dependencia residual requiere revisar el modelo y no identifica agregación ni crecimiento molecular. No cambia mapas, calibraciones ni resultados aceptados." : "Independent comparison or kinetics with retained conditions, noise and provenance. Residual dependence calls for model review and does not identify aggregation or molecular growth. Maps, calibrations and accepted results remain unchanged." :
            review.IsIndependentDesignSimulation ? language == "es" ? "Propuesta independiente y simulación sintética, no adquisición ni suplemento experimental. No controla el instrumento; mapa, calibración y resultados aceptados permanecen intactos. Precisión y cobertura son condicionales al modelo y al ruido declarados." : "Independent proposal and synthetic simulation, not an acquisition or experimental supplement. It does not control the instrument; maps, calibration and accepted results remain intact. Precision and coverage are conditional on the declared model and noise." :
            language == "es" ? "Suplemento local explícito: mapa, bins, bandas, calibración y resultados anteriores intactos. Componentes descriptivos no son especies; interpolación reservada no es rango predictivo. Ejecución, convergencia, ruido, identificabilidad y validación experimental son estados distintos." : "Explicit local supplement: map, bins, bands, calibration and previous results unchanged. Descriptive components are not species; reserved interpolation does not establish predictive rank. Execution, convergence, noise, identifiability and experimental validation are separate states.");
    }
    /// <summary>
    /// Renders Create's facts as newline-joined lines. Numbers use G8 with Spanish or British
    /// English culture, so the decimal separator follows the language.
    /// </summary>
    public static string Describe(ScientificReviewRecord review, IEnumerable<ScientificReviewApplication> applications, string currentContext, string language, string? currentOriginalContentHash = null)
    {
        var f = Create(review, applications, currentContext, language, currentOriginalContentHash);
        var es = language == "es";
        string L(string a, string i) => es ? a : i;
        string N(double? v)=>v?.ToString("G8", CultureInfo.GetCultureInfo(es ? "es-ES" : "en-GB")) ?? L("no disponible","unavailable");
        // Unmatched states, including historical-do-not-apply, fall to the historical label.
        var state = f.ReviewState switch{"independent-multi-acquisition-study"=>L("Estudio independiente · varias adquisiciones","Independent study · multiple acquisitions"),"independent-simulation-not-acquired"=>L("Simulación independiente · no adquirida","Independent simulation · not acquired"),"experimental-draft-not-promoted"=>L("Borrador EXPERIMENTAL · sin promover","EXPERIMENTAL draft · not promoted"),"draft"=>L("Borrador","Draft"),"accepted-not-applied"=>L("Aceptada · sin aplicar","Accepted · not applied"),"applied-supplement"=>L("Aplicada · suplemento","Applied · supplement"),"withdrawn-supplement"=>L("Retirada · historial conservado","Withdrawn · history retained"),"superseded-supplement"=>L("Anterior · accesible","Previous · accessible"),_=>L("Histórica · no aplicar","Historical · do not apply")};
        var lines = new List<string>{review.Kind + " · " + state, L("Revisión: ","Review: ")+review.Id,L("Resultado SHA-256: ","Result SHA-256: ")+review.ResultHash,L("Fuente exacta: ","Exact source: ")+review.SourceFingerprint,f.Notice};
        // Reviews without method rows get a generic status line, except sample studies.
        if (f.Methods.Length == 0 && !review.IsIndependentSampleStudy) lines.Add(L("Ejecución: evidencia conservada; convergencia: no aplicable/no establecida; compatibilidad con ruido: desconocida; identificabilidad: no establecida; validación experimental: no establecida.","Execution: evidence retained; convergence: not applicable/not established; noise compatibility: unknown; identifiability: not established; experimental validation: not established."));
        if (f.Ppm is { } ppm) lines.Add("δ="+N(ppm)+" ppm");
        if (f.TotalFactor is not null) lines.Add(L("fReferencia=", "fReference=")+N(f.ReferenceFactor)+L("; fTemperatura=","; fTemperature=")+N(f.TemperatureFactor)+"; "+L("total (UNA vez)","total (ONCE)")+"="+N(f.TotalFactor));
        foreach (var ev in f.Methods)
        {
            lines.Add(ev.Method+": "+L("D medida","Measured D")+"="+N(ev.MeasuredMeanD)+"; "+L("D corregida","Corrected D")+"="+N(ev.CorrectedMeanD)+" ×10⁻⁹ m²/s; Rh="+N(ev.RhAngstrom)+" Å");
            lines.Add(L("Ejecución","Execution")+"="+ev.Execution+"; "+L("convergencia","convergence")+"="+ev.Convergence+"; "+L("compatibilidad con ruido","noise compatibility")+"="+ev.NoiseCompatibility+"; "+L("identificabilidad","identifiability")+"="+ev.Identifiability+"; "+L("validación experimental","experimental validation")+"="+ev.ExperimentalValidation);
            lines.Add(L("Residuo relativo","Relative residual")+"="+N(ev.RelativeResidual)+"; "+L("error de interpolación reservada","reserved interpolation error")+"="+N(ev.ReservedPredictionError)+"; "+L("fracción de borde censurada","censored edge fraction")+"="+N(ev.EdgeFraction));
            lines.Add(L("Componentes descriptivos (NO especies)","Descriptive components (NOT species)")+"="+ev.DescriptiveComponents+"; "+L("no resueltos","unresolved")+"="+ev.Unresolved);
            if (ev.Distribution is { } measure) lines.Add(measure.Describe(language));
        }
        if (f.Calibration.Length > 0) lines.Add(f.Calibration);
        if (f.Uncertainty.Length > 0) lines.Add(f.Uncertainty);
        lines.Add(L("Rango predictivo: no establecido por esta revisión.","Predictive rank: not established by this review."));
        lines.Add((f.RequiresReview ? "requires_review=true" : "requires_review=false") + " · " + L("no declara éxito científico ni especies","does not declare scientific success or species"));
        // Controls are stored as codes or sentences and pass through UiText for display in the
        // chosen language.
        foreach (var control in f.FailedControls) lines.Add(L("Control / límite: ","Control / limitation: ")+UiText.TranslateDisplay(control,language));
        lines.Add(L("Aplicaciones activas: ","Active applications: ")+string.Join(", ", f.ApplicationIds));
        if (review.OriginalContentHash is null) lines.Add(review.IsIndependentDesignSimulation ? L("Sin originales experimentales: la fuente es la propuesta conservada.", "No experimental originals: the source is the retained proposal.") : L("Sin huella separada de originales: su igualdad no se certifica aquí.","No separate original-content hash: matching originals is not certified here."));
        return string.Join("\n", lines);
    }
    /// <summary>
    /// Describes each review that has at least one application in the history. When ppm is given,
    /// only reviews whose snapshot ppm lies within 1e-8 of it are kept, and reviews without a
    /// snapshot are dropped. Descriptions are separated by blank lines and followed by the
    /// application log for the kept reviews, or by nothing when none are kept.
    /// </summary>
    public static string DescribeActive(IEnumerable<ScientificReviewRecord> reviews, IEnumerable<ScientificReviewApplication> applications, string currentContext, string language, string? currentOriginalContentHash = null, double? ppm = null)
    {
        var catalogue = reviews.ToArray(); var history = applications.ToArray();
        // The whole history is validated against the catalogue before any review is described.
        ScientificReviewApplications.Validate(history, catalogue);
        var byId = catalogue.Where(r => history.Any(a => a.ReviewId == r.Id)).Where(r => ppm is null || r.SignalSnapshot?.Ppm is {} value && Math.Abs(value-ppm.Value)<=1e-8).ToArray();
        return string.Join("\n\n", byId.Select(r => Describe(r, history, currentContext, language, currentOriginalContentHash)))
            + (byId.Length == 0 ? "" : "\n\n" + DescribeApplications(history.Where(a => byId.Any(r => r.Id == a.ReviewId)), language));
    }
    /// <summary>
    /// Writes one entry per application: id, operation, target, round-trip UTC timestamp, review
    /// id, previous id (a dash when none) and integrity hash, with the reviewer note on its own
    /// line.
    /// </summary>
    public static string DescribeApplications(IEnumerable<ScientificReviewApplication> applications, string language)
    {
        if (language is not ("es" or "en")) throw new ArgumentException("Unsupported workflow language.");
        var es = language == "es";
        return string.Join("\n", applications.Select(a => (es ? "Decisión " : "Decision ") + a.Id + " · " + a.Operation + " · " + a.Target + " · " + a.CreatedUtc.ToString("O") + " · review=" + a.ReviewId + " · previous=" + (a.PreviousId ?? "—") + " · SHA-256=" + a.IntegrityHash + "\n" + a.ReviewerNote));
    }
    /// <summary>
    /// Private result of ComputeEvidence and the value held in the cache; its arrays are copied
    /// whenever it is handed out.
    /// </summary>
    sealed record ValidatedEvidence(ScientificWorkflowMethod[] Methods, string Calibration, string Uncertainty,
        bool Numeric, string[] Controls);
}
