/*
 * Computes uncertainty statements for diffusion results: first-order and Monte Carlo propagation
 * for corrected D, hydrodynamic radius, power-law mass and qNMR amount; joint propagation of a
 * source budget through a declared Jacobian; noise-compatible moment enclosures built from dual
 * certificates; parametric refit intervals; and synthetic coverage checks. The single-quantity
 * wrappers build inputs and sensitivities for Propagate, which sums the variance exactly in
 * CorrelatedStandardUncertainty, and the Monte Carlo wrappers reuse that first-order result as the
 * input model for Simulate. ValidateCompatibleMoments reruns CompatibleMoments and compares
 * hashes. Coverage calls Procedure once per synthetic experiment with a distinct seed. The only
 * static field is the read-only ridge ladder, and every random stream is built from a caller seed
 * or passed in.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>
/// Every member is static. Results are records that carry their own input hashes, so callers can
/// recheck them without any state kept here.
/// </summary>
public static class ScientificUncertainty
{
    /// <summary>
    /// Exposes the private Box–Muller draw to the rest of the assembly. Each call consumes two
    /// values from the supplied Random, so callers that share a Random also share its sequence and
    /// its reproducibility.
    /// </summary>
    internal static double DrawStandardNormal(Random random) => Normal(random);

    /// <summary>
    /// Only the null check happens here. SampleSources and MonteCarloJoint both draw correlated
    /// source vectors through the sampler returned by this method.
    /// </summary>
    public static GaussianSourceSampler CreateSourceSampler(ScientificUncertaintyBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        return new GaussianSourceSampler(budget);
    }

    /// <summary>
    /// Draws a dense samples × sources table. The result is reproducible for a given seed because
    /// one Random is built from it and consumed trial by trial in order. The method validates the
    /// budget and checks its size limits before any drawing starts.
    /// </summary>
    public static double[][] SampleSources(ScientificUncertaintyBudget budget, int samples, int seed,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Bounds the trial count to 1–200000 before the budget is even inspected, so a bad count
        // fails without touching the budget.
        if (samples is < 1 or > 200000)
            throw new ArgumentOutOfRangeException(nameof(samples));
        ArgumentNullException.ThrowIfNull(budget);
        budget.Validate();
        // The long casts keep the products from wrapping in int. For example, 200000 trials × 40
        // sources = 8,000,000 stored values passes exactly, while 41 sources throws.
        if ((long)samples * budget.Sources.Length > 8_000_000)
            throw new ArgumentException("Source sample storage exceeds 8 million entries; use the streaming sampler.");
        // This bound applies to the sampler's per-draw work, which grows with the square of the
        // source count. For example, 10,000 trials × 100² = 1e8 passes, and 20,000 × 100² = 2e8 is
        // the largest allowed.
        if ((long)samples * budget.Sources.Length * budget.Sources.Length > 200_000_000)
            throw new ArgumentException("Dense source sampling exceeds 200 million covariance products; reduce sources or trials.");
        ct.ThrowIfCancellationRequested();
        // Each row is one joint draw of all sources. Reordering trials or sharing the Random with
        // other code would change every later row.
        var sampler = CreateSourceSampler(budget);
        var random = new Random(seed);
        var result = new double[samples][];
        for (var trial = 0; trial < samples; trial++)
            result[trial] = sampler.Draw(random, ct);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// This string goes into the input hash computed in CompatibleMoments and recomputed in
    /// ValidateCompatibleMomentEnvelope. Changing it makes every stored enclosure fail envelope
    /// validation.
    /// </summary>
    public const string CompatibleMomentProtocol =
        "nonnegative-finite-grid-gaussian-dual-enclosure-v1";

    /// <summary>
    /// Hashed together with the signal and recipes in Procedure, so the procedure input hash
    /// changes whenever this label changes.
    /// </summary>
    public const string ProcedureVersion = "parametric-refit-frozen-operator-v1";

    /// <summary>
    /// Ridge strengths are relative to the largest diagonal of K Kᵀ, not absolute. Enclose adds an
    /// unridged zero start to these five values, so each bound side can have up to six candidate
    /// dual vectors.
    /// </summary>
    private static readonly double[] CompatibleRidges =
        [1e-2, 1e-4, 1e-6, 1e-8, 1e-10];

    /// <summary>
    /// Builds a template budget in which every source has a null standard uncertainty and empty
    /// Evidence, with the value description held in ValueEvidence. Source order is measured-D,
    /// b-scale, reference-factor, thermal-factor, then the optional temperature, viscosity, slope
    /// and intercept. Joint output Jacobians must follow this order.
    /// </summary>
    public static ScientificUncertaintyBudget BudgetForSignal(WorkbenchSignal signal, double measuredD,
        double? molecularSlope = null, double? molecularIntercept = null)
    {
        ArgumentNullException.ThrowIfNull(signal);
        signal.Validate();
        // Slope and intercept must be given together or not at all. A zero slope is refused
        // because PowerLawMass divides by it. For example, a slope with a null intercept throws
        // here even if the slope is finite.
        if (!double.IsFinite(measuredD) || measuredD <= 0
            || molecularSlope is { } m && (!double.IsFinite(m) || m == 0)
            || molecularIntercept is { } b && !double.IsFinite(b)
            || molecularSlope.HasValue != molecularIntercept.HasValue)
            throw new ArgumentException("A measured positive D and paired finite molecular coefficients are required.");
        // The signal fingerprint becomes each source's SourceHash, tying every template entry to
        // the exact signal it was built from.
        var fingerprint = signal.Fingerprint;
        var sources = new List<ScientificUncertaintySource>
        {
            Source("measured-D", "fit", "1e-9 m2/s", measuredD,
                "Measured-coordinate D; its fitted uncertainty is not automatically estimated from the residual. " + signal.Provenance, "", fingerprint),
            Source("b-scale", "gradient", "dimensionless", 1.0,
                "Multiplicative uncertainty of the MEASURED b operator. If G is the documented uncertain coordinate, u_b/b≈2u_G/G to first order. Does not replace TBO calibration.",
                "acquisition-encoding", fingerprint),
            Source("reference-factor", "reference", "dimensionless", signal.ReferenceFactor,
                "Applied internal-standard factor; expected-D, fitted-D and shared temperature/viscosity covariance still require a documented budget. " + signal.Provenance, "reference-block", fingerprint),
            Source("thermal-factor", "temperature", "dimensionless", signal.TemperatureFactor,
                "Applied fT only; KK2 main correction is reference-factor × thermal-factor ONCE after measured-coordinate inversion. " + signal.Provenance, "temperature-block", fingerprint)
        };
        // Optional sources are appended only when the signal carries them, so the budget holds
        // four to eight sources.
        if (signal.TemperatureK is { } T)
            sources.Add(Source("output-temperature", "temperature", "K", T,
                "Temperature of the output used for Rh; relation to fT/expected-pattern D must be declared in covariance, not assumed independent.", "temperature-block", fingerprint));
        if (signal.ViscosityPas is { } eta)
            sources.Add(Source("output-viscosity", "viscosity", "Pa s", eta,
                "Reviewed viscosity coordinate at the output temperature; interpolation, reference temperature and covariance with temperature remain to be documented.", "viscosity-calibration", fingerprint));
        // The earlier paired check already guarantees both coefficients are present whenever one
        // is, so this pattern never sees only one of them.
        if (molecularSlope is { } slope && molecularIntercept is { } intercept)
        {
            sources.Add(Source("molecular-slope", "molecular-calibration", "dimensionless", slope,
                "Explicit log10(D)=a log10(M)+b slope; coefficient uncertainty and slope–intercept covariance are not inferred from a historical curve.", "molecular-calibration", fingerprint));
            sources.Add(Source("molecular-intercept", "molecular-calibration", "dimensionless", intercept,
                "Explicit log10(D)=a log10(M)+b intercept in the declared D/M units; molecular family and independent calibration evidence are required.", "molecular-calibration", fingerprint));
        }
        var budget = new ScientificUncertaintyBudget
        {
            Sources = [.. sources],
            Limitations = [
                "Template only: all standard uncertainties remain unknown until documented. Nominal coordinates are not evidence of zero error.",
                "Unknown distribution shape, scale–shape/noise covariance and model bias are not included automatically. Shape refitting must not add the fitted-D uncertainty twice."]
        };
        budget.Validate();
        return budget;
    }

    /// <summary>
    /// Converts a relative gradient uncertainty into a relative b uncertainty by doubling it,
    /// because b varies as G². For example, u(G)/G = 0.01 gives 0.02. A null input keeps the
    /// standard uncertainty null rather than zero. The 2·u finiteness test rejects values whose
    /// doubling would overflow.
    /// </summary>
    public static ScientificUncertaintySource EncodingFromRelativeGradient(double? relativeGradientU,
        string evidence, string sharedGroup = "acquisition-encoding")
    {
        if (relativeGradientU is { } u && (!double.IsFinite(u) || u < 0 || !double.IsFinite(2 * u)))
            throw new ArgumentException("Relative gradient u must be finite and nonnegative.");
        var source = new ScientificUncertaintySource
        {
            Id = "b-scale",
            Kind = "gradient",
            Effect = "scale",
            Unit = "dimensionless",
            Value = 1,
            StandardUncertainty = relativeGradientU is null ? null : 2 * relativeGradientU,
            Evidence = evidence,
            ValueEvidence = "First-order b∝G²: relative u(b)=2 relative u(G); original measured b/kernel and TBO calibration are unchanged.",
            SharedGroup = sharedGroup
        };
        source.Validate();
        return source;
    }

    /// <summary>
    /// Bounds response-weighted moments over the declared D support without fitting. A dual vector
    /// q with Kᵀq on the correct side of a target turns qᵀy ± radius·‖Lᵀq‖ into a bound for every
    /// nonnegative weight vector consistent with the Gaussian noise ellipsoid. Gates run in order:
    /// evidence, nonlinear processing, anchor, compatibility, zero amplitude. Each gate returns a
    /// status through Unknown instead of numbers.
    /// </summary>
    public static CompatibleMomentResult CompatibleMoments(CompatibleMomentRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Signal);
        ArgumentNullException.ThrowIfNull(request.MeasuredD);
        ct.ThrowIfCancellationRequested();
        // The shape check runs before Snapshot and hashing, so oversized or null arrays are
        // rejected before any copy or hash is made of them.
        ValidateCompatibleRequestShape(request);
        // Everything after this line, including the hash and the Input stored on the result, is
        // taken from the snapshot rather than the caller's object.
        request = request.Snapshot();
        var s = request.Signal;
        // The reference and thermal factors are multiplied once here and later applied to the
        // support only. For example, 1.02 × 0.98 gives 0.9996.
        var factor = s.ReferenceFactor * s.TemperatureFactor;
        // MeasuredD is in units of 1e-9 m²/s. Each value must stay positive and finite after
        // conversion to SI and after scaling by the factor, so no support point underflows to
        // zero. Duplicate support values are refused. The confidence level must lie in [0.5,
        // 0.999].
        if (s.BSi.Length is < 6 or > 128 || s.BSi.Length != s.Intensity.Length ||
            s.BSi.Any(v => !double.IsFinite(v) || v < 0) || s.Intensity.Any(v => !double.IsFinite(v)) ||
            request.MeasuredD.Length is < 2 or > 512 ||
            request.MeasuredD.Any(v => !double.IsFinite(v) || v <= 0 || !double.IsFinite(v * 1e-9) || v * 1e-9 <= 0 || !double.IsFinite(v * factor) || v * factor <= 0) ||
            request.MeasuredD.Distinct().Count() != request.MeasuredD.Length ||
            !double.IsFinite(request.ConfidenceLevel) || request.ConfidenceLevel is < .5 or > .999 ||
            !double.IsFinite(factor) || factor <= 0 || s.ReferenceFactor <= 0 || s.TemperatureFactor <= 0 ||
            s.TemperatureK is { } temp && (!double.IsFinite(temp) || temp <= 0) ||
            s.ViscosityPas is { } eta && (!double.IsFinite(eta) || eta <= 0) ||
            request.Evidence.Length > 10000 || request.SourceRevision.Length > 1000)
            throw new ArgumentException("Bounded finite signed observations, positive measured D/support/factors and a declared confidence level are required.");
        // An attached operator must describe exactly the current b values and intensities.
        // Otherwise the kernel would describe a different observation than the one being bounded.
        if (s.ObservationModel is { } explicitOperator)
        {
            explicitOperator.Validate();
            if (!explicitOperator.BDisplaySi.SequenceEqual(s.BSi) ||
                explicitOperator.Observed is null || !explicitOperator.Observed.SequenceEqual(s.Intensity))
                throw new ArgumentException("Moment enclosure cannot reuse a stale measured operator.");
        }
        // Historical records used the original white-noise schema. Adaptation is
        // only a compatibility shim; current noise and operator units must agree.
        var noise = (s.NoiseModel ?? s.ObservationModel?.Noise ?? ForwardNoiseModel.Unknown("", "input-response")).Snapshot();
        noise.Validate(s.Intensity.Length);
        // Without an observation model the noise unit must be "input-response". With one, it must
        // equal the model's amplitude unit.
        if (noise.Unit != (s.ObservationModel?.AmplitudeUnit ?? "input-response"))
            throw new ArgumentException("Current noise and signed observation units must match.");
        string engine = ScientificCheckpoint.EngineFingerprint;
        // ValidateCompatibleMomentEnvelope recomputes this same anonymous shape from the stored
        // result. Renaming a member here or there breaks the comparison.
        string hash = ScientificReliability.Hash(new { Protocol = CompatibleMomentProtocol, EngineFingerprint = engine, Input = request });
        var limits = new List<string>
        {
            "Unknown physical/model bias, calibration scale uncertainty and components outside the declared support are not covered.",
            "Finite-grid nonnegative response weights, not molecular concentration or species. Bounds may be broad; no regularization or estimator bootstrap is used.",
            "Reference and thermal factors are frozen and applied once after the measured kernel. Shared scale sources remain a separate uncertainty budget.",
            "Gaussian covariance is assumed known, not estimated from the fitted residual. Singular covariance uses conservative observation-count degrees of freedom, without jitter.",
            "These are certified outer enclosures, not optimized exact profile endpoints or a test proving that a compatible distribution exists."
        };

        // Builds every result, including the successful one. Limits is copied at call time, so
        // lines added just before a return are included. ContentHash is computed over the finished
        // record and then attached. The degrees of freedom are always the observation count n.
        CompatibleMomentResult Unknown(string status, CompatibleMomentInterval[] intervals,
            MomentBoundCertificate[] certificates, double radius = 0)
        {
            ct.ThrowIfCancellationRequested();
            var result = new CompatibleMomentResult
            {
                Input = request.Snapshot(), InputHash = hash, EngineFingerprint = engine, NoiseRadius = radius,
                ConservativeNoiseDegreesOfFreedom = s.Intensity.Length, Status = status,
                Intervals = intervals, Certificates = certificates, Limitations = limits.ToArray()
            };
            return result with { ContentHash = CompatibleContentHash(result) };
        }

        // This gate runs before any numerical work, so an unreviewed input returns empty
        // intervals, no certificates and radius 0.
        if (!request.SupportReviewed || !request.GaussianLawReviewed ||
            string.IsNullOrWhiteSpace(request.Evidence) || noise.Model == "unknown" || !noise.Reviewed || string.IsNullOrWhiteSpace(noise.Evidence))
        {
            limits.Add("Support/Gaussian law/noise evidence is unknown or unreviewed; no numerical confidence enclosure.");
            return Unknown("unknown-required-evidence", [], []);
        }
        if (s.ObservationModel?.HasResponseDependentProcessing == true ||
            noise.Model == "shared-normalization-delta")
        {
            limits.Add("Response-dependent normalization has only an approximate delta covariance; exact Gaussian coverage is not established. Regenerate raw numerator/denominator with their joint model first.");
            return Unknown("unknown-nonlinear-processing-law", [], []);
        }
        // The operator is regridded onto the declared support in SI units. KernelRows has n
        // observation rows and p support columns, so k is n × p.
        var model = s.ObservationModel?.Regrid(
                request.MeasuredD.Select(v => v * 1e-9).ToArray(), ct) ??
            ForwardObservationModel.FromMeasured(
                s.BSi, request.MeasuredD.Select(v => v * 1e-9).ToArray(), s.Intensity, noise, ct: ct);
        int n = s.Intensity.Length, p = request.MeasuredD.Length;
        var k = Matrix<double>.Build.DenseOfRowArrays(model.KernelRows);
        // Anchor on the component whose smallest kernel entry is largest; an
        // underflowing anchor makes the bounds unavailable.
        var anchor = Enumerable.Range(0, n).OrderByDescending(i => model.KernelRows[i].Min()).First();
        if (model.KernelRows[anchor].Min() < 1e-100)
        {
            limits.Add("No positive well-represented amplitude anchor; bounds are unavailable rather than fabricated from underflow.");
            return Unknown("unknown-numerical-anchor", [], []);
        }
        // The radius comes from the chi-squared quantile with n degrees of freedom. For example, n
        // = 6 at level 0.95 gives InvCDF ≈ 12.59 and a radius of about 3.55.
        var radius = Math.Sqrt(ChiSquared.InvCDF(n, request.ConfidenceLevel));
        var covariance = Matrix<double>.Build.DenseOfRowArrays(noise.Matrix(n));
        // The covariance is divided by its largest variance before the eigendecomposition and
        // rescaled afterwards. Negative eigenvalues are clamped to 0, so root·rootᵀ reproduces the
        // covariance. An all-zero covariance leaves a zero root, and every noise term in the
        // bounds then vanishes.
        var covarianceScale = covariance.Diagonal().Maximum();
        Matrix<double> root;
        if (covarianceScale == 0)
            root = Matrix<double>.Build.Dense(n, n);
        else
        { var evd = (covariance / covarianceScale).Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
          root = evd.EigenVectors * Matrix<double>.Build.DenseDiagonal(n, n, i => Math.Sqrt(Math.Max(0, evd.EigenValues[i].Real)) * Math.Sqrt(covarianceScale)); }
        // K Kᵀ is n × n. Its largest diagonal sets the scale of the relative ridge.
        var gram = k * k.Transpose();
        var gramScale = gram.Diagonal().Maximum();
        var certificates = new List<MomentBoundCertificate>();

        (double Lower, double Upper) Enclose(string name, double[] target)
        {
            ct.ThrowIfCancellationRequested();
            // Using K q avoids inverting the extremely ill-conditioned measured
            // operator. Normal equations need more headroom so O(1e-12) round
            // off cannot masquerade as exact solved data.
            var ridges = new List<(double Ridge, double[] Q)> { (0, new double[n]) };
            var baseSolve = (k * MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(target));
            foreach (var ridge in CompatibleRidges)
            {
                ct.ThrowIfCancellationRequested();
                var q = (gram + gramScale * ridge * Matrix<double>.Build.DenseIdentity(n)).Solve(baseSolve).ToArray();
                // A solve that produces any nonfinite entry is dropped, so only usable starting
                // vectors reach the certificate loop.
                if (q.All(double.IsFinite)) ridges.Add((ridge, q));
            }
            var lower = new List<MomentBoundCertificate>();
            var upper = new List<MomentBoundCertificate>();
            foreach (var (ridge, q0) in ridges)
                foreach (var lowerSide in new[] { true, false })
                {
                    // The copy keeps the anchor shift for one side from changing the starting
                    // vector that the other side also uses.
                    var q = q0.ToArray();
                    var anchorImpact = lowerSide ? double.PositiveInfinity : double.NegativeInfinity;
                    for (var j = 0; j < p; j++)
                    {
                        double supportOnly = 0, rounding = 0;
                        for (var i = 0; i < n; i++)
                        {
                            var term = k[i, j] * q[i];
                            supportOnly += term;
                            rounding += Math.Abs(term);
                        }
                        // A relative safety gap of 2e-12 of the term magnitudes pushes the
                        // constraint strictly inside. Round-off in the recomputed projection then
                        // cannot turn a valid inequality into an apparent violation.
                        var gap = 2e-12 * (Math.Abs(target[j]) + rounding + 1);
                        // The shift needed at column j solves supportOnly + k[anchor, j]·shift =
                        // target ∓ gap. The lower side takes the minimum and the upper side the
                        // maximum. For example, target (1, 1), supportOnly (0.4, 0.7) and anchor
                        // row (0.5, 1) give lower impacts (1.2, 0.3); the shift is 0.3 and the
                        // projection becomes (0.55, 1.0).
                        var impact = (target[j] - supportOnly + (lowerSide ? -gap : gap)) / k[anchor, j];
                        anchorImpact = lowerSide ? Math.Min(anchorImpact, impact) : Math.Max(anchorImpact, impact);
                    }
                    q[anchor] += anchorImpact;
                    if (q.Any(v => !double.IsFinite(v))) continue;
                    // The projection is recomputed from the shifted q rather than trusted from the
                    // shift arithmetic. A certificate survives only if every column still
                    // satisfies its side.
                    var excess = double.NegativeInfinity;
                    for (var j = 0; j < p; j++)
                    {
                        double projected = 0;
                        for (var i = 0; i < n; i++) projected += q[i] * k[i, j];
                        var slack = projected - target[j];
                        excess = Math.Max(excess, lowerSide ? slack : -slack);
                    }
                    if (excess > 0) continue;
                    var y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(q);
                    // Rebuilding L^T y maintains a separate radius certificate
                    // and avoids reporting an arbitrarily scaled dual as exact.
                    double rootNorm = root.TransposeThisAndMultiply(y).L2Norm();
                    if (covarianceScale > 0) rootNorm += 2e-10 * y.L2Norm() * Math.Sqrt(covarianceScale);
                    // qᵀy is the observed part of the bound. Its tolerance grows with the absolute
                    // terms, so cancellation in the sum is covered.
                    var weighted = q.Zip(s.Intensity, (a, y) => a * y).Sum();
                    var weightedTolerance = 2e-12 * (q.Zip(s.Intensity, (a, y) => Math.Abs(a * y)).Sum() + 1);
                    var signalBound = weighted + (lowerSide ? -1 : 1) * (radius * rootNorm + weightedTolerance);
                    if (double.IsFinite(signalBound) && double.IsFinite(rootNorm))
                    {
                        var certificate = new MomentBoundCertificate(name, lowerSide ? "lower" : "upper", q,
                            signalBound, rootNorm, excess, ridge);
                        (lowerSide ? lower : upper).Add(certificate);
                    }
                }
            // Both sides need at least one verified certificate. Otherwise the method throws
            // instead of returning an open or fabricated side.
            if (lower.Count == 0 || upper.Count == 0)
                throw new ArithmeticException("No verified finite dual certificates.");
            // Among verified certificates, the largest lower bound and the smallest upper bound
            // are the tightest. Three Enclose calls at most yield six certificates, which fits the
            // envelope's limit of eight.
            var bestLower = lower.MaxBy(c => c.Bound)!;
            var bestUpper = upper.MinBy(c => c.Bound)!;
            certificates.Add(bestLower);
            certificates.Add(bestUpper);
            return (bestLower.Bound, bestUpper.Bound);
        }

        // An all-ones target bounds the total response Σw. The reported lower end is raised to 0
        // because negative totals are impossible for nonnegative weights.
        var integratedWeights = Enclose("integrated-response", Enumerable.Repeat(1.0, p).ToArray());
        var issues = new List<CompatibleMomentInterval>
        {
            new("integrated response", model.CoefficientUnit, Math.Max(0, integratedWeights.Item1),
                integratedWeights.Item2, "Gaussian-noise finite-support outer enclosure")
        };
        // A negative upper bound or crossed bounds mean no nonnegative weight vector fits inside
        // the noise ellipsoid.
        if (integratedWeights.Item2 < 0 || integratedWeights.Item1 > integratedWeights.Item2)
        {
            limits.Add("Dual certificates exclude every nonnegative finite-support signal under this noise enclosure; retain incompatible data, do not force a fit.");
            return Unknown("incompatible-nonnegative-support", issues.ToArray(), certificates.ToArray(), radius);
        }
        // The negated comparison sends a zero or negative lower total here. The ratios below would
        // otherwise divide by a denominator bound that allows zero.
        if (!(integratedWeights.Item1 > 0))
        {
            limits.Add("Zero total response is not excluded: normalized moments are unidentified; no ratio or point estimate is manufactured.");
            return Unknown("unknown-zero-amplitude-admissible", issues.ToArray(), certificates.ToArray(), radius);
        }

        // Moments are ratios Σw·v / Σw over the factor-corrected support. Each numerator gets its
        // own Enclose call and is divided by the opposite end of the total-response bounds.
        var corrected = new[] { ("mean D", "1e-9 m2/s", request.MeasuredD.Select(v => v * factor).ToArray()) };
        if (s.TemperatureK is { } temp2 && s.ViscosityPas is { } viscosity)
        {
            // Rh is computed per support point, so "mean Rh" is the response-weighted mean of Rh
            // values. That equals the constant divided by the weighted harmonic mean of D.
            var rhSupport = request.MeasuredD.Select(v => CompatibleRadius(temp2, viscosity, v * factor)).ToArray();
            if (rhSupport.Any(v => !double.IsFinite(v) || v <= 0))
                throw new ArgumentException("Nominal Rh support is outside representable positive angstrom units; no zero/nonfinite moment is certified.");
            corrected = corrected.Append(("mean Rh", "angstrom", rhSupport)).ToArray();
        }
        else
            limits.Add("Rh moment requires reviewed nominal temperature and viscosity; unknown quantities remain unavailable.");
        foreach (var (name, unit, values) in corrected)
        {
            var numerator = Enclose(name + " numerator", values);
            // A weighted mean always lies between the smallest and largest support value, so the
            // ratio bounds are clipped to that range. For example, support (1, 3), numerator [5,
            // 9] and total [2, 4] give [max(1, 1.25), min(3, 4.5)] = [1.25, 3].
            var finalLower = Math.Max(values.Min(), numerator.Lower / integratedWeights.Item2);
            var finalUpper = Math.Min(values.Max(), numerator.Upper / integratedWeights.Item1);
            // Crossed bounds after clipping leave no consistent ratio. The result reports
            // incompatibility, keeping the intervals already built and the certificates.
            if (finalLower > finalUpper)
            {
                limits.Add("Moment certificates are mutually incompatible: no compatible finite-support distribution asserted.");
                return Unknown("incompatible-nonnegative-support", issues.ToArray(), certificates.ToArray(), radius);
            }
            issues.Add(new CompatibleMomentInterval(name, unit, finalLower, finalUpper,
                "Response-weighted full support, factors fixed, simultaneous Gaussian-noise outer enclosure"));
        }
        // The successful case also goes through Unknown, so the hash, status and limitation
        // handling stay the same for every outcome.
        return Unknown("certified-conditional-enclosure", issues.ToArray(), certificates.ToArray(), radius);
    }

    /// <summary>
    /// Computes factor·T/(η·D) in angstrom with D in 1e-9 m²/s. Each operand is split into a
    /// mantissa in [1, 2) and a binary exponent, the mantissas are combined, and the summed
    /// exponent is applied once, so intermediate products cannot overflow or underflow. For
    /// example, T = 298 K, η = 8.9e-4 Pa s and D = 0.5 give about 4.9 Å.
    /// </summary>
    private static double CompatibleRadius(double temperature, double viscosity, double correctedD)
    {
        const double factor = 7.324570434162741e-06; // kB/(6π) in angstrom, with D in 1e-9 m²/s
        int et = Math.ILogB(temperature), ev = Math.ILogB(viscosity), ed = Math.ILogB(correctedD);
        int ef = Math.ILogB(factor);
        return Math.ScaleB(Math.ScaleB(factor, -ef) * Math.ScaleB(temperature, -et) /
            Math.ScaleB(viscosity, -ev) / Math.ScaleB(correctedD, -ed), ef + et - ev - ed);
    }

    /// <summary>
    /// The content hash covers the published fields but not Input, Revision or ContentHash itself.
    /// Input is bound through InputHash instead.
    /// </summary>
    private static string CompatibleContentHash(CompatibleMomentResult r) =>
        ScientificReliability.Hash(new
        {
            r.Schema, r.InputHash, r.EngineFingerprint, r.NoiseRadius, r.ConservativeNoiseDegreesOfFreedom,
            r.Status, r.ExperimentalValidation, r.ModelBiasStatus, r.CoverageMeaning,
            r.Intervals, r.Certificates, r.Limitations
        });

    /// <summary>
    /// Performs a full numerical replay. The envelope is checked first, the engine must be the
    /// current one, and CompatibleMoments is rerun on the stored input. Both hashes must match. The
    /// enclosure computation draws no random numbers, so an identical engine and input reproduce
    /// identical hashes.
    /// </summary>
    public static void ValidateCompatibleMoments(CompatibleMomentResult r,
        CancellationToken ct = default)
    {
        ValidateCompatibleMomentEnvelope(r, ct);
        if (r.EngineFingerprint != ScientificCheckpoint.EngineFingerprint)
            throw new InvalidDataException("Historical compatible-moment engine retained but numerical replay requires its original engine.");
        var replay = CompatibleMoments(r.Input!, ct);
        // Complete wire contract, including optional model/noise/evidence.
        if (replay.InputHash != r.InputHash || replay.ContentHash != r.ContentHash)
            throw new InvalidDataException("Compatible-moment certificates do not replay from preserved observations, support and noise.");
    }

    /// <summary>
    /// Checks a stored result without recomputing it: size limits, a schema string, a 32-hex-digit
    /// revision, a 64-hex-digit engine fingerprint, ExperimentalValidation false, and both hashes.
    /// The limits of eight certificates and three intervals match the most that CompatibleMoments
    /// produces.
    /// </summary>
    public static void ValidateCompatibleMomentEnvelope(CompatibleMomentResult r,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(r);
        ct.ThrowIfCancellationRequested();
        if (r.Input is null) throw new InvalidDataException("Compatible-moment input is missing.");
        ValidateCompatibleRequestShape(r.Input);
        if (r.Input is null || r.Intervals is null || r.Certificates is null || r.Limitations is null ||
            r.Certificates.Length > 8 || r.Intervals.Length > 3 || r.Limitations.Length > 32 ||
            r.Certificates.Any(c => c is null || c.ObservationCoefficients is null || c.ObservationCoefficients.Length > 128) ||
            r.Schema != "pelbetor.compatible-moment-enclosure.v1" ||
            !Guid.TryParseExact(r.Revision, "N", out _) || r.ExperimentalValidation ||
            r.EngineFingerprint is null || r.EngineFingerprint.Length != 64 ||
            r.EngineFingerprint.Any(c => !Uri.IsHexDigit(c)) ||
            r.ContentHash != CompatibleContentHash(r) ||
            r.InputHash != ScientificReliability.Hash(new
                { Protocol = CompatibleMomentProtocol, r.EngineFingerprint, r.Input }))
            throw new InvalidDataException("Invalid compatible-moment envelope or executed engine.");
    }

    /// <summary>
    /// Rejects null or oversized arrays and strings before any hashing or copying, so their size is
    /// never processed. It then runs the nested operator and noise validation against the b count.
    /// </summary>
    private static void ValidateCompatibleRequestShape(CompatibleMomentRequest request)
    {
        if (request.Signal is null || request.MeasuredD is null || request.MeasuredD.Length is < 2 or > 512 ||
            request.Signal.BSi is null || request.Signal.Intensity is null ||
            request.Signal.BSi.Length is < 6 or > 128 || request.Signal.Intensity.Length != request.Signal.BSi.Length ||
            request.Evidence is null || request.Evidence.Length > 10000 ||
            request.SourceRevision is null || request.SourceRevision.Length > 1000 ||
            request.Signal.Provenance is null || request.Signal.Provenance.Length > 10000)
            throw new InvalidDataException("Compatible-moment request must have bounded arrays, identities and evidence before hashing/copying.");
        request.Signal.ObservationModel?.Validate();
        request.Signal.NoiseModel?.Validate(request.Signal.BSi.Length);
    }

    /// <summary>
    /// Builds a plain-text summary in Spanish or English. A language starting with "es" is treated
    /// as Spanish, including the default. Numbers use eight significant digits in the chosen
    /// culture, and a missing bound prints as a dash.
    /// </summary>
    public static string DescribeCompatibleMoments(CompatibleMomentResult r, string language = "es")
    {
        var es = language.StartsWith("es", StringComparison.OrdinalIgnoreCase);
        var c = CultureInfo.GetCultureInfo(es ? "es-ES" : "en-US");
        string N(double value) => value.ToString("G8", c);
        string L(string a, string o) => es ? a : o;
        var and = es ? "; " : ", ";
        // Only four statuses get specific wording. Anything else, such as
        // unknown-required-evidence or unknown-numerical-anchor, falls to the generic
        // missing-evidence text.
        var statuses = r.Status switch {
            "certified-conditional-enclosure" => L("Cotas numéricas verificadas bajo los supuestos declarados", "Numerical bounds verified under declared assumptions"),
            "incompatible-nonnegative-support" => L("El recinto excluye el modelo de respuesta no negativa", "Enclosure excludes the nonnegative-response model"),
            "unknown-zero-amplitude-admissible" => L("No se excluye respuesta total cero; momentos desconocidos", "Zero total response is not excluded; moments unknown"),
            "unknown-nonlinear-processing-law" => L("La normalización no lineal no aporta una ley gaussiana exacta", "Nonlinear normalization does not supply an exact Gaussian law"),
            _ => L("Falta evidencia o anclaje numérico adecuado; recinto desconocido", "Missing evidence or adequate numerical anchor; enclosure unknown") };
        var lines = new List<string> {
            L("Recinto de momentos compatible con ruido · resultado condicionado", "Noise-compatible moment enclosure · conditional result"),
            L("No es un intervalo del estimador regularizado ni cobertura experimental validada del 95 %.", "Not an interval of the regularized estimator or experimentally validated 95% coverage."),
            L("Estado", "Status") + ": " + statuses + " (" + r.Status + "); " + L("nivel nominal condicionado", "conditional nominal level") + ": " + r.Input!.ConfidenceLevel.ToString("P1", c),
            L("La infracobertura histórica de percentiles se conserva: 69/100 y 17/24 para D medio. No se ha afinado este método contra esos TEST.", "Historical percentile undercoverage is retained: 69/100 and 17/24 for mean D. This method was not tuned against those TEST cases."),
            L("Sesgo físico/modelo y escala desconocidos: no cubiertos. Soporte completo declarado, ponderación por respuesta; no especies ni concentración.", "Unknown physical/model bias and scale: not covered. Declared full support, response weighting; not species or concentration."),
            L("Revisión", "Revision") + " " + r.Revision + "; SHA-256 " + r.InputHash,
            L("Soporte D medido completo (umbral 0 %)", "Full measured D support (0% threshold)") + ": [" + N(r.Input.MeasuredD.Min()) + and + N(r.Input.MeasuredD.Max()) + "] ×10⁻⁹ m²/s; fRef=" + N(r.Input.Signal.ReferenceFactor) + "; fT=" + N(r.Input.Signal.TemperatureFactor) + "; " + L("producto aplicado una vez", "product applied once") + "=" + N(r.Input.Signal.ReferenceFactor * r.Input.Signal.TemperatureFactor)
        };
        // Interval labels are recognised by exact quantity text. Any other quantity is shown as
        // integrated response.
        foreach (var i in r.Intervals)
            lines.Add((i.Quantity == "mean D" ? L("D media corregida", "Mean corrected D") : i.Quantity == "mean Rh" ? L("Rh medio", "Mean Rh") : L("Respuesta integrada", "Integrated response")) + " [" + i.Unit + "]: [" + (i.Lower is { } l ? N(l) : "—") + and + (i.Upper is { } u ? N(u) : "—") + "]");
        lines.Add(L("Certificados duales verificables", "Verifiable dual certificates") + ": " + r.Certificates.Length);
        lines.Add(L("Un recinto amplio o sin momento es evidencia de información insuficiente, no un fallo que se arregle estrechando la rejilla.", "A broad enclosure or missing moment indicates insufficient information, not a failure to fix by narrowing the grid."));
        // English output appends the stored limitations verbatim. Spanish output adds one fixed
        // summary sentence instead, because the stored limitation text is not translated.
        if (!es) lines.AddRange(r.Limitations);
        else lines.Add("Límites íntegros, operador medido, ruido/covarianza, soporte, factores y certificados se conservan en JSON. La existencia de un recinto externo no demuestra que exista una distribución compatible. Ruido sin evidencia, cero admisible o normalización no lineal impiden afirmar el intervalo.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Measures how often Procedure's intervals contain a known truth. A declared weight vector is
    /// pushed through the forward model, Gaussian noise is added with the data seed, and each noisy
    /// experiment is refit with its own distinct seed. Truth enters only when counting coverage and
    /// errors, never the refits.
    /// </summary>
    public static CoverageSimulationResult Coverage(CoverageSimulationRequest request,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Procedure);
        ArgumentNullException.ThrowIfNull(request.Procedure.Signal);
        ArgumentNullException.ThrowIfNull(request.MeasuredD);
        ArgumentNullException.ThrowIfNull(request.IntegratedWeights);
        ArgumentNullException.ThrowIfNull(request.Procedure.Candidates);
        if (request.Procedure.Candidates.Any(s => s is null))
            throw new ArgumentException("Null coverage candidate recipe.");
        // Arrays are copied with ToArray and recipes cloned before validation, so validation and
        // simulation see fixed values.
        request = request with
        {
            MeasuredD = request.MeasuredD.ToArray(),
            IntegratedWeights = request.IntegratedWeights.ToArray(),
            Procedure = request.Procedure with
            {
                Signal = request.Procedure.Signal.Snapshot(),
                Candidates = [.. request.Procedure.Candidates.Select(AnalysisRunner.Clone)]
            }
        };
        // Seeds are compared by canonical key, not raw value. For example, data seed 5 and
        // resampling seed −5 both map to 5 and are refused.
        if (request.Replicates is < 20 or > 1000 ||
            CanonicalRandomSeed(request.DataSeed) == CanonicalRandomSeed(request.ResamplingSeed) ||
            request.MeasuredD.Length is < 2 or > 512 ||
            request.MeasuredD.Length != request.IntegratedWeights.Length ||
            request.MeasuredD.Any(d => !double.IsFinite(d) || d <= 0) ||
            request.IntegratedWeights.Any(w => !double.IsFinite(w) || w < 0) ||
            !double.IsFinite(request.IntegratedWeights.Sum()) || request.IntegratedWeights.Sum() <= 0 ||
            string.IsNullOrWhiteSpace(request.Evidence))
            throw new ArgumentException("Coverage requires 20–1000 declared synthetic experiments, distinct data/refit seeds and a finite positive truth distribution with evidence.");
        var signal = request.Procedure.Signal.Snapshot();
        signal.Validate();
        ct.ThrowIfCancellationRequested();
        var noise = signal.NoiseModel ?? signal.ObservationModel?.Noise ?? ForwardNoiseModel.Unknown("", "input-response");
        // Do not rewrite the declared observation model's logical BSi. Measured
        // D values are mapped to an exact analytic forward-model axis.
        var sampler = new GaussianObservationSampler(noise, signal.Intensity.Length);
        var forward = signal.ObservationModel?.Regrid(request.MeasuredD.Select(d => d * 1e-9).ToArray(), ct) ??
            ForwardObservationModel.FromMeasured(signal.BSi,
                request.MeasuredD.Select(d => d * 1e-9).ToArray(), null, noise, ct: ct);
        // The noiseless prediction of the true weights is computed once. Each experiment adds a
        // fresh noise draw to it.
        var noiseless = forward.Predict(request.IntegratedWeights, ct);
        var factor = signal.ReferenceFactor * signal.TemperatureFactor;
        // Truth moments use the factor-corrected support, the same correction the refits apply.
        var truth = SignalDistributionMoments.Calculate(request.MeasuredD.Select(d => d * factor).ToArray(),
            request.IntegratedWeights, 0);
        var truths = new Dictionary<string, (string Unit, double Value)>
        { ["mean D"] = ("1e-9 m2/s", truth.Mean), ["peak D"] = ("1e-9 m2/s", truth.Peak) };
        if (signal.TemperatureK is { } temperature && signal.ViscosityPas is { } viscosity)
            truths["mean Rh"] = ("angstrom", 1.380649e-23 * temperature / (6 * Math.PI * viscosity) * 1e19 / truth.HarmonicMean);
        var results = new List<CoverageStatisticsSample>();
        var trials = new List<CoverageSimulationTrial>();
        var dataRandom = new Random(request.DataSeed);
        // The data seed's key is reserved first, so no inner refit can reuse the stream that
        // generated the observations.
        var usedResampling = new HashSet<long> { CanonicalRandomSeed(request.DataSeed) };
        for (var experiment = 0; experiment < request.Replicates; experiment++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Independent synthetic experiment {experiment + 1}/{request.Replicates}");
            var draw = sampler.Draw(dataRandom, ct);
            var observed = noiseless.Zip(draw, (f, e) => f + e).ToArray();
            // A .NET Random instance has 2,147,483,646 distinct seeds. Strictly
            // increment until a distinct canonical seed is found.
            var resampling = request.ResamplingSeed + experiment * 104_729;
            while (!usedResampling.Add(CanonicalRandomSeed(resampling))) resampling++;
            // Each experiment replaces only the observations and provenance, and the spectral
            // region is cleared, so the refit treats the synthetic vector as a whole experiment.
            var simulated = signal with
            {
                Intensity = observed,
                ObservationModel = signal.ObservationModel?.WithObserved(observed),
                SpectralRegion = null,
                Provenance = "SYNTHETIC INDEPENDENT COVERAGE: " + request.Evidence
            };
            // Procedure runs with the caller's recipes and mode and its own seed. Its failures
            // come back in the result rather than stopping the loop.
            var fit = Procedure(request.Procedure with
            {
                Signal = simulated,
                Seed = resampling,
                SourceRevision = "synthetic-coverage-outer-" + experiment
            }, ct: ct);
            results.Add(new CoverageStatisticsSample(fit.Complete, fit.Intervals,
                fit.Nominal?.MeanD, fit.Nominal?.PeakD, fit.Nominal?.MeanRhAngstrom));
            // Each trial stores a hash of its observations and its refit seed, so any single
            // experiment can be regenerated and checked on its own.
            trials.Add(new CoverageSimulationTrial(experiment, resampling, ScientificReliability.Hash(observed),
                fit.Revision, fit.Complete, fit.Intervals.Length != 0,
                fit.Intervals.Length != 0 ? "Available conditional intervals; numerical completion is separately recorded." :
                string.Join("; ", fit.Limitations)));
        }
        ct.ThrowIfCancellationRequested();
        // For each truth quantity, counts intervals that include the truth. Coverage is reported
        // twice: over all replicates, where a missing interval counts as a miss, and over
        // available intervals only.
        var quantities = truths.Select(pair =>
        {
            var intervals = results.Select(r => r.Intervals.FirstOrDefault(x => x.Quantity == pair.Key))
                .Where(x => x?.Lower95 is not null && x.Upper95 is not null).Select(x => x!).ToArray();
            var covered = intervals.Count(x => x.Lower95 <= pair.Value.Value && x.Upper95 >= pair.Value.Value);
            // Errors are nominal estimate minus truth, taken only from finite estimates.
            var errors = results.Select(r => pair.Key switch { "mean D" => r.MeanD, "peak D" => r.PeakD, "mean Rh" => r.MeanRhAngstrom, _ => null }).Where(x => x is { } v && double.IsFinite(v)).Select(x => x!.Value - pair.Value.Value).ToArray();
            // Errors are divided by the largest absolute error before averaging and squaring, so
            // squares cannot overflow. For example, errors (−2, 4) give scale 4, mean error 1 and
            // RMSE 4·√0.625 ≈ 3.16.
            var errorScale = errors.Select(Math.Abs).DefaultIfEmpty(0).Max();
            double? meanError = errors.Length == 0 ? null : errorScale == 0 ? 0 :
                errors.Average(v => v / errorScale) * errorScale;
            double? rmse = errors.Length == 0 ? null : errorScale == 0 ? 0 :
                Math.Sqrt(errors.Average(v => Math.Pow(v / errorScale, 2))) * errorScale;
            return new CoverageQuantity(pair.Key, pair.Value.Unit, pair.Value.Value,
                CoverageFraction(covered, request.Replicates), CoverageFraction(covered, intervals.Length),
                request.Replicates - intervals.Length, meanError, rmse);
        }).ToArray();
        var engine = ScientificCheckpoint.EngineFingerprint;
        return new CoverageSimulationResult
        {
            InputHash = ScientificReliability.Hash(new
            {
                Protocol = "independent-outer-coverage-v1",
                Engine = engine,
                Request = request
            }),
            EngineFingerprint = engine,
            FrozenRequest = request with
            {
                MeasuredD = request.MeasuredD.ToArray(),
                IntegratedWeights = request.IntegratedWeights.ToArray(),
                Procedure = request.Procedure with
                {
                    Signal = signal.Snapshot(),
                    Candidates = [.. request.Procedure.Candidates.Select(AnalysisRunner.Clone)]
                }
            },
            DataSeed = request.DataSeed,
            ResamplingSeed = request.ResamplingSeed,
            RequestedReplicates = request.Replicates,
            CompletedReplicates = results.Count(r => r.Complete),
            IncompleteReplicates = results.Count(r => !r.Complete),
            Quantities = quantities,
            Trials = [.. trials],
            Evidence = request.Evidence,
            Notice = "Synthetic coverage evaluation, NOT experimental validation. Recipes, truth distribution, operator and Gaussian noise law are declared before simulation. Outer datasets and inner conditional refits use separate streams/seeds; truth is never used for inversion or recipe selection. Seed identity uses System.Random's absolute-value canonical seed (Int32.MinValue aliases Int32.MaxValue); signed seed aliases cannot be mistaken for independent streams. All-experiment coverage counts unavailable intervals as noncoverage; available-only coverage is separately labelled to reveal selection on success. Wilson 95% binomial intervals and plug-in sampling standard errors quantify finite simulation uncertainty, not model or experimental bias. The plug-in SE can be zero at 0/n or n/n; the nonzero Wilson bound, not that SE alone, must be used to assess finite-simulation uncertainty. Observed simulation bias/RMSE are reported, not subtracted from intervals or claimed to bound unknown real-model bias. Reference: NIST binomial Wilson interval, https://www.itl.nist.gov/div898/handbook/prc/section2/prc241.htm."
        };
    }

    /// <summary>
    /// Returns the Wilson score interval at 95%. For example, 19 of 20 gives denominator 1.19207,
    /// centre 0.87750, half-width 0.11363 and interval about [0.764, 0.991], with plug-in SE
    /// 0.0487. At 0 of N the lower end is pinned to 0, and at N of N the upper end to 1. A total of
    /// 0 leaves every statistic null.
    /// </summary>
    public static BinomialCoverage CoverageFraction(int covered, int total)
    {
        if (total < 0 || covered < 0 || covered > total) throw new ArgumentOutOfRangeException(nameof(covered));
        if (total == 0) return new(covered, total, null, null, null, null);
        var fraction = (double)covered / total;
        // Wilson interval for a binomial proportion. Its ±3.84/N correction
        // avoids a spuriously zero width at 0/N and N/N, while the interval
        // remains bounded in [0,1].
        const double chiSquared95OneDegree = 3.8414588206941254;
        var n = (double)total;
        var denominator = 1 + chiSquared95OneDegree / n;
        var center = (fraction + chiSquared95OneDegree / (2 * n)) / denominator;
        const double z = 1.959963984540054;
        var halfWidth = z * Math.Sqrt(fraction * (1 - fraction) / n + chiSquared95OneDegree / (4 * n * n)) / denominator;
        return new(covered, total, fraction, Math.Sqrt(fraction * (1 - fraction) / n),
            covered == 0 ? 0 : Math.Max(0, center - halfWidth),
            covered == total ? 1 : Math.Min(1, center + halfWidth));
    }

    /// <summary>
    /// Folds a seed to a sign-free key. For example, −7 becomes 7. Int32.MinValue becomes
    /// Int32.MaxValue, and that magnitude maps to 0, so it shares the key of seed 0. Coverage
    /// compares and reserves seeds by these keys.
    /// </summary>
    internal static long CanonicalRandomSeed(int seed)
    {
        var magnitude = seed == int.MinValue ? (long)int.MaxValue : Math.Abs((long)seed);
        return magnitude == int.MaxValue ? 0 : magnitude;
    }

    /// <summary>
    /// Returns the first-order standard uncertainty sqrt(eᵀ·C·e) with e_i = sensitivity_i × u_i.
    /// Without correlations C is the identity. An input with nonzero sensitivity but no uncertainty
    /// or evidence yields a null uncertainty and its name listed as missing, never a zero. Inputs
    /// with zero sensitivity may stay undocumented.
    /// </summary>
    public static UncertaintyEstimate Propagate(string quantity, UncertaintyInput[] inputs, double[] sensitivity, double value, double[][]? correlations = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(sensitivity);
        if (!double.IsFinite(value) || inputs.Length == 0 || sensitivity.Length != inputs.Length ||
            sensitivity.Any(s => !double.IsFinite(s)) ||
            inputs.Any(i => i is null || !double.IsFinite(i.Value) || i.StandardUncertainty is { } u && (!double.IsFinite(u) || u < 0)))
            throw new ArgumentException("Presupuesto de incertidumbre no válido.");
        var n = inputs.Length;
        var c = Matrix<double>.Build.DenseIdentity(n);
        if (correlations is not null)
        {
            // A supplied correlation matrix must be n × n with entries in [−1, 1]. It must then
            // pass a symmetry and unit-diagonal check within 1e-12 and a positive-semidefinite
            // check with eigenvalues down to −1e-10.
            if (correlations.Length != n || correlations.Any(r => r is null || r.Length != n || r.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1)))
                throw new ArgumentException("Matriz de correlaciones inválida.");
            c = Matrix<double>.Build.Dense(n, n, (i, j) => correlations[i][j]);
            for (var i = 0; i < n; i++) for (var j = 0; j < n; j++)
                    if (Math.Abs(c[i, j] - c[j, i]) > 1e-12 || (i == j && Math.Abs(c[i, j] - 1) > 1e-12)) throw new ArgumentException("Correlaciones: simetría y diagonal unidad obligatorias.");
            if (c.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric).EigenValues.Any(v => v.Real < -1e-10)) throw new ArgumentException("La matriz de correlaciones no es semidefinida positiva.");
        }
        var missing = inputs.Where((i, j) => sensitivity[j] != 0 && (!i.StandardUncertainty.HasValue || string.IsNullOrWhiteSpace(i.Evidence))).Select(i => i.Name).ToArray();
        string message = "Incertidumbre estándar de primer orden (k=1), condicionada al modelo y a las fuentes declaradas; no incluye sesgos desconocidos, identidad ni validación de calibración molecular. " +
            (correlations is null ? "Se ha supuesto independencia: revisar correlaciones, especialmente patrón/temperatura/viscosidad." : "Correlaciones declaradas incluidas; no se divide por el número de patrones.");
        if (missing.Length != 0)
            return new UncertaintyEstimate(quantity, value, null, missing, message + " Presupuesto incompleto: no se sustituye desconocido por cero.")
            { Inputs = [.. inputs], Sensitivities = [.. sensitivity], Correlations = c.ToRowArrays() };
        var weighted = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n, i => sensitivity[i] * inputs[i].StandardUncertainty.GetValueOrDefault());
        // A nonzero sensitivity times a positive uncertainty that rounds to 0 is refused. For
        // example, 1e-200 × 1e-200 underflows and would otherwise hide an active source.
        if (weighted.Any(v => !double.IsFinite(v)) ||
            Enumerable.Range(0, n).Any(i => weighted[i] == 0 && sensitivity[i] != 0 &&
                inputs[i].StandardUncertainty is { } u && u > 0))
            throw new ArgumentException("La contribución positiva de incertidumbre no es representable; cambie unidades, no la declare nula.");
        // The result is exactly zero only when every contribution is exactly zero, which the check
        // above limits to zero declared uncertainties.
        if (weighted.Max(Math.Abs) == 0) return new UncertaintyEstimate(quantity, value, 0, missing, message)
        { Inputs = [.. inputs], Sensitivities = [.. sensitivity], Correlations = c.ToRowArrays() };
        // Use an exact binary expansion, not floating J·C·J'. Negative
        // variance is rejected rather than producing a NaN sqrt.
        var u0 = CorrelatedStandardUncertainty(weighted.ToArray(), c);
        if (!double.IsFinite(u0))
            throw new ArgumentException("La incertidumbre positiva no es representable; cambie unidades, no la declare nula.");
        return new UncertaintyEstimate(quantity, value, u0, missing, message)
        { Inputs = [.. inputs], Sensitivities = [.. sensitivity], Correlations = c.ToRowArrays() };
    }
    // Decompose an IEEE value as mantissa × 2^exponent.
    internal static (BigInteger Mantissa, int Exponent) BinaryUnit(double value)
    {
        long bits = BitConverter.DoubleToInt64Bits(value);
        int exponent = (int)((bits >> 52) & 0x7ff);
        long fraction = bits & 0xfffffffffffffL;
        BigInteger mantissa = exponent == 0 ? fraction : fraction | (1L << 52);
        if (bits < 0) mantissa = -mantissa;
        return (mantissa, exponent == 0 ? -1074 : exponent - 1023 - 52);
    }

    /// <summary>
    /// Sums e_i·e_j·ρ_ij exactly as one BigInteger scaled by 2^3222. Each factor's exponent is at
    /// least −1074, so three factors never go below −3222 and every shift is nonnegative. For
    /// example, effects (3, 4) with correlation −1 off the diagonal give 9 + 16 − 24 = 1 and a
    /// result of 1.
    /// </summary>
    private static double CorrelatedStandardUncertainty(double[] effects, Matrix<double> correlation)
    {
        var units = effects.Select(BinaryUnit).ToArray();
        var variance = BigInteger.Zero;
        for (var i = 0; i < effects.Length; i++)
            for (var j = 0; j < effects.Length; j++)
                if (effects[i] != 0 && effects[j] != 0 && correlation[i, j] != 0)
                {
                    var (rho, rhoExponent) = BinaryUnit(correlation[i, j]);
                    variance += (units[i].Mantissa * units[j].Mantissa * rho) <<
                        (units[i].Exponent + units[j].Exponent + rhoExponent + 3222);
                }
        if (variance.Sign < 0)
            throw new ArgumentException("La correlación declarada produce una varianza negativa; revise el presupuesto, no la declare nula.");
        if (variance.IsZero) return 0;
        // Keeps at most 53 significant bits so the cast to double below is exact after rounding.
        var shiftBits = Math.Max(0, (int)variance.GetBitLength() - 53);
        var significand = variance >> shiftBits;
        if (shiftBits > 0)
        {
            var mask = (BigInteger.One << shiftBits) - BigInteger.One;
            var remainder = variance & mask;
            var midpoint = BigInteger.One << (shiftBits - 1);
            // Round to nearest, ties to even — the same tie rule as .NET's
            // BigInteger→double cast.
            if (remainder > midpoint || (remainder == midpoint && !significand.IsEven))
                significand += BigInteger.One;
        }
        var varianceDouble = (double)significand;
        var exponent = -3222 + shiftBits;
        // The exponent is made even before the square root, so halving it is exact. The −3222
        // offset is even, so the parity comes only from shiftBits.
        if (exponent % 2 != 0) { varianceDouble *= 2; exponent--; }
        var result = Math.ScaleB(Math.Sqrt(varianceDouble), exponent / 2);
        if (!double.IsFinite(result) || result <= 0)
            throw new ArgumentException("La incertidumbre positiva no es representable; cambie unidades, no la declare nula.");
        return result;
    }

    /// <summary>
    /// Corrected D = measuredD × reference × thermal. The b scale enters with nominal 1 and
    /// sensitivity −value, because D scales inversely with b. Its relative uncertainty is passed
    /// unchanged as an absolute one. For example, D = 0.5, reference 1.02 and thermal 0.98 give
    /// 0.4998 with effects (0.9996, −0.4998, 0.49, 0.51).
    /// </summary>
    public static UncertaintyEstimate Diffusion(double measuredD, double reference, double thermal, double? fittedU, double? relativeEncodingU, double? relativeReferenceU, double? relativeThermalU, string evidence, double[][]? correlations = null)
    {
        if (new[] { measuredD, reference, thermal }.Any(v => !double.IsFinite(v) || v <= 0)) throw new ArgumentException("D y factores deben ser positivos.");
        // Turns a relative factor uncertainty into an absolute one, for example 0.01 × 1.02 =
        // 0.0102. A null stays null, and a positive value that underflows to 0 throws.
        double? FactorUncertainty(double? relative, double nominal)
        {
            if (relative is null) return null;
            if (!double.IsFinite(relative.Value) || relative < 0)
                throw new ArgumentException("La incertidumbre relativa debe ser finita y no negativa.");
            var u = relative.Value * nominal;
            if (!double.IsFinite(u) || relative > 0 && u <= 0)
                throw new ArgumentException("La incertidumbre positiva del factor no es representable en sus unidades; no la declare nula.");
            return u;
        }
        var value = measuredD * reference * thermal;
        var joint = reference * thermal;
        if (!double.IsFinite(value) || value <= 0 || !double.IsFinite(joint) || joint <= 0)
            throw new ArgumentException("D corregida y factor conjunto deben ser positivos y representables; cambie unidades, no publique D nula.");
        // Every sensitivity must be finite and nonzero, because a zero here would make an active
        // source vanish from the budget.
        var effects = new[] { joint, -value, measuredD * thermal, measuredD * reference };
        if (effects.Any(s => !double.IsFinite(s) || s == 0))
            throw new ArgumentException("Las derivadas no nulas de D no son representables; cambie unidades, no oculte una fuente activa.");
        return Propagate("D / 10⁻⁹ m²/s", new[] {
            new UncertaintyInput("D medida", measuredD, fittedU, evidence),
            new UncertaintyInput("Escala b", 1, relativeEncodingU, evidence),
            new UncertaintyInput("Factor patrón", reference, FactorUncertainty(relativeReferenceU, reference), evidence),
            new UncertaintyInput("Factor térmico", thermal, FactorUncertainty(relativeThermalU, thermal), evidence)
        }, effects, value, correlations);
    }

    /// <summary>
    /// Rh varies as T/(η·D), so the sensitivities are −Rh/D, Rh/T and −Rh/η, taken at the supplied
    /// meanRh without recomputing it. For example, Rh = 5, D = 0.5, T = 298 and η = 8.9e-4 give
    /// effects (−10, 0.0168, −5618).
    /// </summary>
    public static UncertaintyEstimate Radius(double meanRh, double meanD, double temperature, double viscosity, double? dUncertainty, double? temperatureUncertainty, double? viscosityUncertainty, string evidence, double[][]? correlations = null)
    {
        if (new[] { meanRh, meanD, temperature, viscosity }.Any(v => !double.IsFinite(v) || v <= 0)) throw new ArgumentException("Valores físicos positivos requeridos.");
        var effects = new[] { -meanRh / meanD, meanRh / temperature, -meanRh / viscosity };
        if (effects.Any(s => !double.IsFinite(s) || s == 0))
            throw new ArgumentException("Las derivadas no nulas de Rh no son representables; cambie unidades, no oculte una fuente activa.");
        return Propagate("Rh / Å", new[] {
            new UncertaintyInput("D (escala común)", meanD, dUncertainty, evidence),
            new UncertaintyInput("T", temperature, temperatureUncertainty, evidence),
            new UncertaintyInput("η", viscosity, viscosityUncertainty, evidence)
        }, new[] { -meanRh / meanD, meanRh / temperature, -meanRh / viscosity }, meanRh, correlations);
    }

    /// <summary>
    /// Inverts log10(D) = a·log10(M) + b to M = 10^((log10 D − b)/a). The sensitivities are M/(aD),
    /// −M·ln10·lg/a and −M·ln10/a. For example, D = 1, a = −0.5 and b = 2 give M = 1e4 and effects
    /// about (−2e4, 1.84e5, 4.61e4).
    /// </summary>
    public static UncertaintyEstimate PowerLawMass(double d, double slope, double intercept, double? dU, double? slopeU, double? interceptU, string evidence, double[][]? correlations = null)
    {
        if (!double.IsFinite(d) || d <= 0 || !double.IsFinite(slope) || slope == 0 || !double.IsFinite(intercept)) throw new ArgumentException("Calibración log10(D)=a log10(M)+b no válida.");
        var x = Math.Log10(d) - intercept;
        var lg = x / slope;
        var value = Math.Pow(10, lg);
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentException("Calibración log10(D)=a log10(M)+b no válida.");
        var effects = new[] { value / (slope * d), -value * Math.Log(10) * lg / slope, -value * Math.Log(10) / slope };
        // The slope sensitivity may be exactly zero only when log10 D equals the intercept, since
        // lg is then zero.
        if (effects.Any(s => !double.IsFinite(s)) || effects[0] == 0 || effects[2] == 0 || (effects[1] == 0 && x != 0))
            throw new ArgumentException("Las derivadas no nulas de masa no son representables; cambie unidades, no oculte una fuente activa.");
        return Propagate("M aparente / Da", new[] {
            new UncertaintyInput("D", d, dU, evidence),
            new UncertaintyInput("Pendiente", slope, slopeU, evidence),
            new UncertaintyInput("Intercepto", intercept, interceptU, evidence)
        }, effects, value, correlations);
    }

    /// <summary>
    /// Checks that each output has a sensitivity per source in budget order and that IDs are unique
    /// under ordinal comparison. It returns copies whose sensitivity arrays are new, so later
    /// changes by the caller cannot reach the result.
    /// </summary>
    private static ScientificUncertaintyOutput[] ValidateOutputs(ScientificUncertaintyBudget budget,
        ScientificUncertaintyOutput[] outputs)
    {
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(outputs);
        budget.Validate();
        if (outputs.Length is < 1 or > 256 || outputs.Any(o => o is null ||
            string.IsNullOrWhiteSpace(o.Id) || o.Id.Length > 160 ||
            string.IsNullOrWhiteSpace(o.Quantity) || o.Quantity.Length > 500 ||
            string.IsNullOrWhiteSpace(o.Unit) || o.Unit.Length > 120 || !double.IsFinite(o.Value) ||
            o.Sensitivities is null || o.Sensitivities.Length != budget.Sources.Length ||
            o.Sensitivities.Any(v => !double.IsFinite(v))) ||
            outputs.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() != outputs.Length)
            throw new ArgumentException("Joint outputs require unique IDs, explicit units, finite values and a Jacobian matching source order; at most 256 outputs.");
        return [.. outputs.Select(o => o with { Sensitivities = [.. o.Sensitivities] })];
    }

    /// <summary>
    /// Computes output covariance J·C·Jᵀ from source standard uncertainties and, where reviewed,
    /// declared correlations. The full matrix and its slices by effect class come from the same
    /// Build routine with different pair filters. An entry is null when a needed uncertainty,
    /// evidence or correlation is missing. Standard uncertainties are square roots of the full
    /// diagonal, clamped at 0.
    /// </summary>
    public static ScientificJointUncertainty PropagateJoint(ScientificUncertaintyBudget input,
        ScientificUncertaintyOutput[] quantities)
    {
        var outputs = ValidateOutputs(input, quantities);
        var budget = input.Snapshot();
        var n = outputs.Length;
        // For example, 20 outputs and 200 sources give 400 × 40,000 = 16,000,000, the largest
        // allowed.
        if ((long)n * n * budget.Sources.Length * budget.Sources.Length > 16_000_000)
            throw new ArgumentException("Joint first-order work exceeds 16 million source/output pair combinations; reduce outputs or use scoped blocks.");
        // Off-diagonal correlations are used only after review. A single source has no
        // off-diagonal terms, so it counts as reviewed.
        bool reviewed = budget.Sources.Length == 1 || budget.CorrelationsReviewed && budget.Correlations is not null;
        // Cross-signal grouping is covariance, never a statistical-power divisor.
        // Every declared effect class can correlate scale, shape and declared
        // model discrepancy. Non-finite outputs intentionally make this throw.
        var covariance = Build((_, _) => true);
        var scale = Build((a, b) => a.Effect == "scale" && b.Effect == "scale");
        var shape = Build((a, b) => a.Effect == "shape" && b.Effect == "shape");
        // Unknown model bias is excluded by contract, not converted to the
        // additive identity. Keeping this slice empty/null until a documented
        // discrepancy method exists prevents a fabricated zero entry/nonzero value.
        var bias = budget.ModelBiasStatus == "unknown"
            ? Enumerable.Range(0, n).Select(_ => new double?[n]).ToArray()
            : Build((a, b) => a.Effect == "model-bias" && b.Effect == "model-bias");
        // Cross takes every pair of sources whose effect classes differ. Same-class pairs appear
        // in the scale, shape and bias slices.
        var cross = Build((a, b) => a.Effect != b.Effect);
        var jointQuantities = outputs.Select((o, i) =>
        {
            var u = covariance[i][i];
            return new ScientificJointQuantity(o.Id, o.Quantity, o.Unit, o.Value,
                u is null ? null : Math.Sqrt(Math.Max(0, u.Value)));
        }).ToArray();
        var missing = budget.Missing();
        // Complete requires no missing budget items and every covariance entry present.
        var completeMatrix = missing.Length == 0 && covariance.All(r => r.All(v => v.HasValue));
        return new ScientificJointUncertainty("joint-first-order-v1",
            Guid.NewGuid().ToString("N"),
            ScientificReliability.Hash(new { budget, outputs }), budget, jointQuantities, covariance,
            scale, shape, bias, cross, missing, completeMatrix, budget.ModelBiasStatus,
            "Joint standard uncertainty J C J' (k=1), conditional on documented inputs and this Jacobian. " +
            "Covariance units are row-unit × column-unit. Covariance and cross-effect entries concern DECLARED sources only; absent shape sources do not establish zero shape uncertainty. " +
            "Scale, shape and declared stochastic discrepancy contributions retain cross-effect covariance; they are not independent variances to add blindly. " +
            "Complete means the DECLARED budget is complete, not that total uncertainty or experimental validity is established. " +
            (budget.ModelBiasStatus == "unknown"
                ? "Model bias remains UNKNOWN; absence is not zero and no bias coverage is claimed. "
                : "The documented stochastic discrepancy is a model assumption, not proof all model bias is covered. ") +
            "Shared source labels never create a correlation or reduce errors by the number of signals/standards. " +
            string.Join(" ", budget.Limitations))
        { ShapeStatus = budget.Sources.Any(s => s.Effect == "shape") ? "declared-sources-only" : "not-declared",
          OutputModel = [.. outputs.Select(o => o with { Sensitivities = [.. o.Sensitivities] })],
          EngineFingerprint = ScientificCheckpoint.EngineFingerprint };

        // Fills a symmetric n × n matrix from the sources admitted by include. Pair sums
        // (J_xa·u_a)(J_yb·u_b)·ρ_ab over source pairs with nonzero sensitivities. It returns null
        // at the first contribution that lacks an uncertainty, evidence or a reviewed correlation,
        // and 0 when nothing contributes.
        double?[][] Build(Func<ScientificUncertaintySource, ScientificUncertaintySource, bool> include)
        {
            var result = Enumerable.Range(0, n).Select(_ => new double?[n]).ToArray();
            double? Pair(int x, int y)
            {
                var effects = new List<(double A, double B, double Rho)>();
                for (var a = 0; a < budget.Sources.Length; a++)
                    for (var b = 0; b < budget.Sources.Length; b++)
                    {
                        var sourceA = budget.Sources[a];
                        var sourceB = budget.Sources[b];
                        var sensitivityA = outputs[x].Sensitivities[a];
                        var sensitivityB = outputs[y].Sensitivities[b];
                        if (sensitivityA == 0 || sensitivityB == 0 || !include(sourceA, sourceB))
                            continue;
                        // Undeclared off-diagonal correlation is not zero; no
                        // covariance entry is fabricated for it.
                        if (!reviewed && a != b) return null;
                        // Diagonal source pairs always use correlation 1, so the correlation
                        // matrix is consulted only off the diagonal.
                        var rho = a == b ? 1 : budget.Correlations![a][b];
                        if (rho == 0) continue;
                        if (sourceA.StandardUncertainty is null || sourceB.StandardUncertainty is null ||
                            string.IsNullOrWhiteSpace(sourceA.Evidence) || string.IsNullOrWhiteSpace(sourceB.Evidence))
                            return null;
                        var effectA = sensitivityA * sourceA.StandardUncertainty.Value;
                        var effectB = sensitivityB * sourceB.StandardUncertainty.Value;
                        if (!double.IsFinite(effectA) || !double.IsFinite(effectB))
                            throw new ArgumentException("Joint uncertainty sensitivities overflow.");
                        effects.Add((effectA, effectB, rho));
                    }
                if (effects.Count == 0) return 0;
                // Both factor lists are divided by their largest magnitude before multiplying. For
                // example, effects (3, 4) with ρ = 0.5 give the normalised sum 37/16, which is
                // rescaled by 4 × 4 to a variance of 37.
                var scaleA = effects.Max(t => Math.Abs(t.A));
                var scaleB = effects.Max(t => Math.Abs(t.B));
                if (scaleA == 0 || scaleB == 0) return 0;
                // Per-effect normalization is WRONG for scale/shape
                // anticorrelation: cancelling cross covariance is lost.
                var value = effects.Sum(t => t.A / scaleA * (t.B / scaleB) * t.Rho) * scaleA * scaleB;
                if (!double.IsFinite(value))
                    throw new ArgumentException("Joint output covariance overflow; change units, not the budget.");
                // A nonzero normalised sum that rescales to zero means a real covariance
                // underflowed, so the method throws rather than report zero.
                if (value == 0 && effects.Sum(t => t.A / scaleA * (t.B / scaleB) * t.Rho) != 0)
                    throw new ArgumentException("Joint output covariance underflow; change units rather than reporting a positive uncertainty as zero.");
                return value;
            }

            // Only the upper triangle is computed and mirrored, so the matrix is exactly symmetric
            // and each pair is computed once.
            for (var i = 0; i < n; i++)
                for (var j = i; j < n; j++)
                    result[i][j] = result[j][i] = Pair(i, j);
            return result;
        }
    }

    /// <summary>
    /// Propagates correlated Gaussian source draws through a caller's evaluator. A missing budget
    /// item or missing evaluator evidence returns an incomplete result without running trials. The
    /// evaluator must reproduce the declared nominal outputs first. Covariance, means and 2.5/97.5
    /// percentiles come from the accepted trials only.
    /// </summary>
    public static ScientificJointMonteCarlo MonteCarloJoint(ScientificUncertaintyBudget input,
        ScientificUncertaintyOutput[] quantities, Func<double[], double[]> evaluate,
        int samples = 10000, int seed = 73019, CancellationToken ct = default,
        string evaluationEvidence = "")
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(evaluate);
        var outputs = ValidateOutputs(input, quantities);
        var budget = input.Snapshot();
        // Trial count and output storage are both bounded. For example, 10,000 trials allow up to
        // 800 outputs by storage and 141 by the quadratic covariance bound.
        if (samples is < 1000 or > 200000 || (long)samples * outputs.Length > 8_000_000 ||
            (long)samples * outputs.Length * outputs.Length > 200_000_000)
            throw new ArgumentOutOfRangeException(nameof(samples), "Use 1000–200000 trials, at most 8 million stored output values and 200 million covariance products.");
        if ((long)samples * budget.Sources.Length * budget.Sources.Length > 200_000_000)
            throw new ArgumentOutOfRangeException(nameof(samples), "Dense source propagation exceeds 200 million covariance products; reduce sources or trials.");
        if (evaluationEvidence is null || evaluationEvidence.Length > 20_000)
            throw new ArgumentException("Output-model evidence exceeds its bounded contract.");
        ct.ThrowIfCancellationRequested();
        var missing = budget.Missing(includeProbabilityModel: true);
        if (string.IsNullOrWhiteSpace(evaluationEvidence))
            missing = [.. missing, "output-model-evidence"];
        var hash = ScientificReliability.Hash(new { method = "joint-gaussian-input-monte-carlo-v1", budget, outputs, samples, seed, evaluationEvidence });
        var notice = "Joint Gaussian input propagation, conditional on the declared input and output model, not residual resampling or a full inversion procedure. " +
            "A single source draw is reused across every signal/bin; covariance units are row-unit × column-unit. " +
            "Complete means only the DECLARED budget is complete, not total uncertainty, identifiability or experimental validation. " +
            (budget.ModelBiasStatus == "unknown"
                ? "Model bias remains UNKNOWN and is excluded, not assumed zero. "
                : "A declared stochastic discrepancy does not demonstrate coverage of all biases. ") +
            "Monte Carlo percentile limits are conditional central 95% intervals, not a demonstrated coverage frequency. " +
            string.Join(" ", budget.Limitations);
        ScientificJointMonteCarlo Result(ScientificJointMonteCarloQuantity[] values, double[][]? c, int accepted, int rejected, bool complete, string extra) =>
            new("joint-gaussian-input-monte-carlo-v1", Guid.NewGuid().ToString("N"), hash, budget, values, c,
                samples, accepted, rejected, seed, missing, complete, budget.ModelBiasStatus,
                evaluationEvidence, notice + " " + extra)
            { OutputModel = [.. outputs.Select(o => o with { Sensitivities = [.. o.Sensitivities] })],
              EngineFingerprint = ScientificCheckpoint.EngineFingerprint };
        ScientificJointMonteCarloQuantity[] IncompleteQuantities() => outputs.Select(o =>
            new ScientificJointMonteCarloQuantity(o.Id, o.Quantity, o.Unit, o.Value, null, null, null, null)).ToArray();
        if (missing.Length != 0)
            return Result(IncompleteQuantities(), null, 0, 0, false, "Unknown sources/dependence are not replaced by zero/independence; no trials run.");

        var nominal = evaluate(budget.Sources.Select(s => s.Value).ToArray());
        // The nominal tolerance is the larger of 1e-12 and a 1e-9 relative tolerance. For example,
        // a declared value of 2.5 must be matched within 2.5e-9.
        if (nominal is null || nominal.Length != outputs.Length || nominal.Any(v => !double.IsFinite(v)) ||
            nominal.Where((v, i) => Math.Abs(v - outputs[i].Value) > Math.Max(1e-12, Math.Abs(outputs[i].Value) * 1e-9)).Any())
            throw new ArgumentException("The documented output evaluator does not reproduce the declared nominal quantities/units.");
        var sampler = CreateSourceSampler(budget);
        var random = new Random(seed);
        var trials = new List<double[]>(samples);
        var rejected = 0;
        for (var trial = 0; trial < samples; trial++)
        {
            ct.ThrowIfCancellationRequested();
            var result = evaluate(sampler.Draw(random, ct));
            // A wrong output length is a broken contract and throws. A nonfinite value is only
            // counted as a rejected trial.
            if (result is null || result.Length != outputs.Length) throw new ArgumentException("Joint evaluator output size differs from the declared output contract.");
            if (result.Any(v => !double.IsFinite(v))) rejected++; else trials.Add(result.ToArray());
        }
        ct.ThrowIfCancellationRequested();
        // At least 99% of trials must be valid. For example, 10,000 trials need 9,900 accepted
        // before any interval is published.
        if (trials.Count < Math.Ceiling(.99 * samples)) return Result(IncompleteQuantities(), null,
            trials.Count, rejected, false, "More than 1% physical-domain rejection: review the Gaussian input model; no truncated interval is published.");
        var columns = Enumerable.Range(0, outputs.Length).Select(i => trials.Select(r => r[i]).ToArray()).ToArray();
        // Normalize by each output column magnitude before covariance. Dividing
        // the finished covariance sum by a tiny positive scale² can overflow from
        // finite products, even though each normalized term is in [-1,1].
        var scales = columns.Select(c => c.Max(Math.Abs)).ToArray();
        // Each output column is divided by its largest magnitude. An all-zero column stays zero,
        // so its variance is exactly 0.
        var normalized = columns.Select((c, i) => scales[i] == 0 ? new double[c.Length] :
            c.Select(v => v / scales[i]).ToArray()).ToArray();
        var means = normalized.Select(c => c.Average()).ToArray();
        var covariance = Enumerable.Range(0, outputs.Length).Select(i => Enumerable.Range(0, outputs.Length).Select(j =>
        {
            var centered = Enumerable.Range(0, trials.Count).Sum(t => (normalized[i][t] - means[i]) * (normalized[j][t] - means[j]));
            // Uses the n − 1 sample covariance and rescales it by the two column scales after
            // summing normalised deviations.
            var value = centered / (trials.Count - 1) * scales[i] * scales[j];
            if (!double.IsFinite(value))
                throw new ArgumentException("Joint Monte Carlo covariance overflow; change output units.");
            // A nonzero normalized covariance can still underflow after
            // multiplying by scale_i * scale_j. Disclose this rather than
            // exporting true zero variance.
            if (value == 0 && centered != 0 && scales[i] > 0 && scales[j] > 0)
                throw new ArgumentException("Joint Monte Carlo covariance underflow; change output units, not positive uncertainty to zero.");
            return value;
        }).ToArray()).ToArray();
        // Mirroring the upper triangle makes the matrix exactly symmetric, since the two triangles
        // multiply the scales in a different order and could differ in the last bit.
        for (var i = 0; i < outputs.Length; i++)
            for (var j = i + 1; j < outputs.Length; j++)
                covariance[j][i] = covariance[i][j];
        // The mean is rescaled from the normalised mean, while the percentiles read the raw
        // columns.
        var summaries = outputs.Select((o, i) => new ScientificJointMonteCarloQuantity(o.Id, o.Quantity, o.Unit, o.Value,
            means[i] * scales[i], Math.Sqrt(Math.Max(0, covariance[i][i])),
            Percentile(columns[i], .025), Percentile(columns[i], .975))).ToArray();
        return Result(summaries, covariance, trials.Count, rejected,
            rejected == 0, rejected == 0
            ? "Every trial stayed in the declared domain. Sampling error depends on the trial count."
            : $"{rejected}/{samples} invalid trials are disclosed; the interval is conditional on valid draws and requires input-model review.");
    }

    /// <summary>
    /// Reuses the first-order inputs and correlations as the Gaussian input model. Dividing by the
    /// b-scale draw x[1] matches the −value sensitivity used in Diffusion. Any nonpositive draw
    /// yields NaN and counts as a rejection.
    /// </summary>
    public static MonteCarloUncertainty MonteCarloDiffusion(double measuredD, double reference, double thermal,
        double? fittedU, double? relativeEncodingU, double? relativeReferenceU, double? relativeThermalU, string evidence, double[][]? correlations = null, int samples = 10000, int seed = 73019, CancellationToken ct = default)
    {
        var first = Diffusion(measuredD, reference, thermal, fittedU, relativeEncodingU,
            relativeReferenceU, relativeThermalU, evidence, correlations);
        return Simulate("diffusion", first,
            x => Positive(x) ? x[0] / x[1] * x[2] * x[3] : double.NaN, samples, seed, ct);
    }

    /// <summary>
    /// Each trial rescales meanRh by D/D′, T′/T and η/η′. At nominal inputs it returns meanRh
    /// exactly.
    /// </summary>
    public static MonteCarloUncertainty MonteCarloRadius(double meanRh, double meanD, double temperature, double viscosity, double? dUncertainty, double? temperatureUncertainty, double? viscosityUncertainty, string evidence, double[][]? correlations = null, int samples = 10000, int seed = 73019, CancellationToken ct = default)
    {
        var first = Radius(meanRh, meanD, temperature, viscosity, dUncertainty, temperatureUncertainty,
            viscosityUncertainty, evidence, correlations);
        return Simulate("radius-common-scale", first,
            x => Positive(x) ? meanRh * meanD / x[0] * x[1] / temperature * viscosity / x[2] : double.NaN, samples, seed, ct);
    }

    /// <summary>
    /// A draw with a slope magnitude at or below 1e-12 is rejected rather than divided by.
    /// </summary>
    public static MonteCarloUncertainty MonteCarloPowerLawMass(double d, double slope, double intercept, double? dU, double? slopeU, double? interceptU, string evidence, double[][]? correlations = null, int samples = 10000, int seed = 73019, CancellationToken ct = default)
    {
        var first = PowerLawMass(d, slope, intercept, dU, slopeU, interceptU, evidence, correlations);
        return Simulate("power-law-mass", first,
            x => x[0] > 0 && Math.Abs(x[1]) > 1e-12 ? Math.Pow(10, (Math.Log10(x[0]) - x[2]) / x[1]) : double.NaN, samples, seed, ct);
    }

    /// <summary>
    /// Sensitivities are amount/x for each proportional input, negative for the standard integral.
    /// In trials the purity draw must also stay at or below 1.
    /// </summary>
    public static MonteCarloUncertainty MonteCarloQnmr(QnmrInput q, double? analyteAreaU, double? standardAreaU, double? standardAmountU, double? purityU, string evidence, double[][]? correlations = null, int samples = 10000, int seed = 73019, CancellationToken ct = default)
    {
        var amount = QuantitativeNmr.Calculate(q).AmountMol;
        var first = Propagate("amount / mol", new[] {
            new UncertaintyInput("Analyte integral", q.AnalyteArea, analyteAreaU, evidence),
            new UncertaintyInput("Standard integral", q.StandardArea, standardAreaU, evidence),
            new UncertaintyInput("Standard nominal amount", q.StandardAmountMol, standardAmountU, evidence),
            new UncertaintyInput("Standard purity", q.PurityFraction, purityU, evidence) },
            new[] { amount / q.AnalyteArea, -amount / q.StandardArea, amount / q.StandardAmountMol, amount / q.PurityFraction }, amount, correlations);
        return Simulate("qnmr-amount", first,
            x => Positive(x) && x[3] <= 1 ? x[0] / q.AnalyteProtons / (x[1] / q.StandardProtons) * x[2] * x[3] : double.NaN, samples, seed, ct);
    }

    private static bool Positive(double[] values) => values.All(v => double.IsFinite(v) && v > 0);

    /// <summary>
    /// Draws correlated Gaussian inputs as value + (R·z)_i·u_i, where R is the eigen root of the
    /// correlation matrix. Unlike Propagate, every input needs an uncertainty and evidence here,
    /// not only those with nonzero sensitivity. Only finite positive outputs are kept.
    /// </summary>
    private static MonteCarloUncertainty Simulate(string model, UncertaintyEstimate first,
        Func<double[], double> evaluate, int samples, int seed, CancellationToken ct)
    {
        if (samples is < 1000 or > 200000) throw new ArgumentOutOfRangeException(nameof(samples), "Use 1000–200000 reproducible Monte Carlo trials.");
        var n = first.Inputs.Length;
        var inputs = first.Inputs.ToArray();
        var correlations = first.Correlations.Select(r => r.ToArray()).ToArray();
        var missingInputs = inputs.Where(i => !i.StandardUncertainty.HasValue || string.IsNullOrWhiteSpace(i.Evidence)).Select(i => i.Name).ToArray();
        var hash = ScientificReliability.Hash(new { method = "gaussian-input-monte-carlo-v1", model, first.Value, inputs, correlations, samples, seed });
        var notice = "Gaussian input distributions and declared correlations; reproducible Monte Carlo propagation, not residual bootstrap. The central 95% coverage interval is conditional on this input model, not proof of distribution resolution, chemical identity or unknown-bias coverage. Rh uses the original distribution's common D scale only; molecular masses remain apparent. Source: JCGM 101:2008, https://doi.org/10.59161/JCGM101-2008. ";
        MonteCarloUncertainty Result(double? mean, double? sd, double? lo, double? hi, int accepted, int rejected, bool complete, string message) =>
            new(model, first.Quantity, first.Value, mean, sd, lo, hi, samples, accepted, rejected, seed, hash, inputs, correlations, missingInputs, complete, notice + message);
        if (missingInputs.Length != 0)
            return Result(null, null, null, null, 0, 0, false, "Incomplete uncertainty budget: unknown inputs are not converted to zero; no simulation performed.");
        ct.ThrowIfCancellationRequested();
        var correlationMatrix = Matrix<double>.Build.Dense(n, n, (i,j)=>correlations[i][j]);
        var evd = correlationMatrix.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
        var root = evd.EigenVectors * Matrix<double>.Build.DenseDiagonal(n, n, i => Math.Sqrt(Math.Max(0, evd.EigenValues[i].Real)));
        var random = new Random(seed);
        var values = new List<double>(samples);
        var rejected = 0;
        // Cancellation is checked every 256 trials to keep the check cheap in the inner loop.
        for (var k = 0; k < samples; k++) { if (k % 256 == 0) ct.ThrowIfCancellationRequested(); var z = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n, _ => Normal(random));
            var dependent = root * z; var trial = Enumerable.Range(0, n).Select(i => inputs[i].Value + dependent[i] * inputs[i].StandardUncertainty!.Value).ToArray();
            var y = evaluate(trial); if (double.IsFinite(y) && y > 0) values.Add(y); else rejected++;
        }
        ct.ThrowIfCancellationRequested();
        if (values.Count < Math.Ceiling(.99 * samples))
            return Result(null, null, null, null, values.Count, rejected, false, "More than 1% of trials violate the physical domain. Review input distributions; no numerical interval is published.");
        // Normalize by the largest trial before summaries so squared deviations
        // cannot overflow.
        var scale = values.Max();
        var normalized = values.Select(v => v / scale).ToArray();
        var normalizedMean = normalized.Average();
        var read = normalizedMean * scale;
        var readSd = Math.Sqrt(normalized.Sum(v => Math.Pow(v - normalizedMean, 2)) / Math.Max(1, values.Count - 1)) * scale;
        values.Sort();
        // Interpolates linearly between sorted neighbours. For example, with 10,000 values
        // Q(0.025) uses index 249.975, which is values[249] plus 0.975 of the gap to values[250].
        double Q(double p)
        {
            var index = (values.Count - 1) * p;
            var lower = (int)index;
            return values[lower] + (values[Math.Min(lower + 1, values.Count - 1)] - values[lower]) * (index - lower);
        }
        return Result(read, readSd, Q(.025), Q(.975), values.Count, rejected, rejected == 0,
            rejected == 0 ? "All trials were physical. Monte Carlo sampling error still depends on the trial count." :
            $"{rejected}/{samples} invalid trials are explicitly excluded. The displayed interval is conditional on valid trials; review the input distribution before accepting it.");
    }

    /// <summary>
    /// Box–Muller cosine branch. The first uniform is raised to at least double.Epsilon, so the log
    /// never sees 0 and a draw's magnitude stays below about 38.6.
    /// </summary>
    private static double Normal(Random random)
    {
        var u = Math.Max(double.Epsilon, random.NextDouble());
        return Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * random.NextDouble());
    }

    /// <summary>
    /// Every template source is a scale effect with a null uncertainty and empty Evidence. The
    /// supplied text goes to ValueEvidence only.
    /// </summary>
    private static ScientificUncertaintySource Source(string id, string kind, string unit,
        double value, string evidence, string shared, string fingerprint) => new()
    {
        Id = id, Kind = kind, Effect = "scale", Unit = unit, Value = value,
        StandardUncertainty = null, Evidence = "", ValueEvidence = evidence,
        SharedGroup = shared, SourceHash = fingerprint
    };

    /// <summary>
    /// Repeats the inversion on parametric Gaussian resamples of the nominal fitted prediction.
    /// Gates return an Unknown result before any refit: review flags, noise evidence, nominal
    /// convergence and singular-support compatibility. Trials feed percentile intervals and, when
    /// all recipes share an axis, bin covariance. Failures stay in the trial list.
    /// </summary>
    public static ProcedureUncertaintyResult Procedure(ProcedureUncertaintyRequest request,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Signal);
        ArgumentNullException.ThrowIfNull(request.Candidates);
        // Only two modes, 32–2000 refits and 1–8 recipes are accepted.
        if (request.Mode is not ("fixed-recipe" or "repeat-solver-selection") ||
            request.Samples is < 32 or > 2000 || request.Candidates.Length is < 1 or > 8 ||
            request.Candidates.Any(s => s is null))
            throw new ArgumentException("Use fixed-recipe or repeat-solver-selection, 32–2000 refits and 1–8 declared recipes.");
        // A multi-candidate request has exactly one meaning: record solver /
        // regularization selection repeatability. Never silently fall back to
        // the first candidate, because that can relabel a different experiment.
        if (request.Mode == "fixed-recipe" &&
            (request.Candidates.Length != 1 || request.Candidates[0].AlphaMode != "manual"))
            throw new ArgumentException("A fixed-recipe interval requires one manually frozen regularization recipe; use repeat-solver-selection to repeat L-curve or candidate selection.");
        request.Signal.Validate();
        var signal = request.Signal.Snapshot();
        var candidates = request.Candidates.Select(AnalysisRunner.Clone).ToArray();
        foreach (var s in candidates)
        {
            InversionSettings.Validate(s);
            // Each recipe must invert on the D axis with at most 512 bins, which also bounds the
            // retained weight storage.
            if (s.InversionAxisMode != "diffusion" || s.GridSize > 512)
                throw new ArgumentException("Procedure refits require an explicit measured-D axis with at most 512 bins.");
        }
        ct.ThrowIfCancellationRequested();
        var noise = (signal.NoiseModel ?? signal.ObservationModel?.Noise ??
            ForwardNoiseModel.Unknown("", "input-response")).Snapshot();
        var engine = ScientificCheckpoint.EngineFingerprint;
        // The hash binds the version, engine, signal, recipes, mode, sample count, seed, revision,
        // evidence and review flag, so changing any of them changes InputHash.
        var hash = ScientificReliability.Hash(new
        {
            version = ProcedureVersion, engine, signal, candidates, request.Mode,
            request.Samples, request.Seed, request.SourceRevision, request.Evidence,
            request.FrozenPreprocessingReviewed
        });
        var frozen = new[]
        {
            "Acquired sample, spectral extraction region and phase/processing decisions",
            "Measured b/source rows, grouping A and any observed normalization operator",
            "Declared current-observation Gaussian covariance and reservation rule",
            "Reference/temperature factors, viscosity, molecular calibration and bias model"
        };
        var limitations = new List<string>
        {
            "Shape/fit variation only. Calibration scale and unknown model bias are not converted to zero and are not combined without their documented joint model.",
            "Pointwise percentile intervals; not simultaneous confidence bands, proof of identifiability or experimental validation.",
            "This repeats inversion (and, when requested, solver/regularization selection), not raw spectral processing or acquisition. All intervals are conditional on the frozen experimental operator and supplied Gaussian noise law."
        };
        // Builds every outcome, including success. Accepted and rejected counts come from the
        // trials' Converged flags. Limitations are copied at call time, so messages added just
        // before a return are included.
        ProcedureUncertaintyResult Unknown(MethodReview? nominal, ProcedureTrial[] trials,
            ProcedureInterval[] intervals, int[] counts, double[] axis, double[] means,
            double[][]? covariance, bool complete) => new()
            {
                SourceRevision = string.IsNullOrWhiteSpace(request.SourceRevision) ? null : request.SourceRevision,
                InputHash = hash, EngineFingerprint = engine, Input = signal.Snapshot(),
                CandidateRecipes = [.. candidates.Select(AnalysisRunner.Clone)],
                Evidence = request.Evidence, FrozenPreprocessingReviewed = request.FrozenPreprocessingReviewed,
                Mode = request.Mode, Seed = request.Seed, RequestedSamples = request.Samples,
                AcceptedSamples = trials.Count(t => t.Converged), RejectedSamples = trials.Count(t => !t.Converged),
                Complete = complete, FrozenDecisions = frozen, Limitations = limitations.ToArray(), Noise = noise,
                Nominal = nominal, Trials = trials, Intervals = intervals, SelectionCounts = counts,
                BinAxis = axis, MeanIntegratedWeights = means, IntegratedBinCovariance = covariance,
                IntegratedAmplitudeUnit = nominal?.ForwardModel?.CoefficientUnit ?? signal.ObservationModel?.CoefficientUnit ?? noise.Unit,
                Notice = "Parametric Gaussian observation resampling with the full declared covariance; no iid residual resampling, no sigma/sqrt(n) substitution for shared errors. " +
                         (request.Mode == "fixed-recipe"
                             ? "Inversion is repeated with frozen manual solver/regularization settings. "
                             : "Inversion and declared L-curve/candidate selection are repeated. Candidates are selected by pre-reserved prediction, never by truth or the smallest in-sample residual. ") +
                         "Failed/nonconverged trials are retained. Intervals, if published, describe successful trials and are explicitly conditioned on convergence; failure counts must be read alongside them. The historical stability sensitivity remains a separate result. " +
                         "Source: JCGM 101:2008, https://doi.org/10.59161/JCGM101-2008."
            };
        if (!request.FrozenPreprocessingReviewed || string.IsNullOrWhiteSpace(request.Evidence))
        {
            limitations.Add("Frozen processing/operator assumptions have not been reviewed with evidence; no refit interval is published.");
            return Unknown(null, [], [], new int[candidates.Length], [], [], null, false);
        }
        if (noise.Model == "unknown" || !noise.Reviewed || string.IsNullOrWhiteSpace(noise.Evidence))
        {
            limitations.Add("Noise is unknown or unreviewed: no numerical refit interval, covariance or coverage claim is generated.");
            return Unknown(null, [], [], new int[candidates.Length], [], [], null, false);
        }
        if (signal.ObservationModel?.HasResponseDependentProcessing == true)
            limitations.Add("Observed normalization/response-dependent preprocessing is frozen. Resampling a reviewed delta covariance is only first-order conditional propagation; original denominators are not regenerated.");

        var sampler = new GaussianObservationSampler(noise, signal.Intensity.Length);

        // Repeat mode with a single recipe passes no reselection, so Review runs exactly as in
        // fixed-recipe mode.
        bool reselect = request.Mode == "repeat-solver-selection" && candidates.Length > 1;
        (int? Index, MethodReview? Review, string Status) Decide(WorkbenchSignal data)
        {
            // Selection depends on the complete declared set, not on candidate
            // array order; among ties choose the smallest pre-declared key.
            var all = candidates.Select(s => ScientificReliability.Review(data, s, reselect, ct)).ToArray();
            // A candidate counts only if it converged with a full-length prediction. Under
            // reselection it also needs a finite held-out error.
            var converged = all.Select((r, i) => (R: r, I: i)).Where(t => t.R is
            {
                Converged: true,
                Prediction.Length: var length
            } && length == data.Intensity.Length &&
                (!reselect || t.R.HeldOutError is { } error && double.IsFinite(error))).ToArray();
            if (converged.Length == 0)
                return (null, all.FirstOrDefault(), reselect
                    ? "No converged candidate with an admissible pre-reserved prediction error; selection/interval unavailable."
                    : "Declared solver did not converge; no fallback method substituted.");
            // Without reselection there is exactly one candidate, because fixed-recipe requires
            // one and repeat mode with several sets reselect.
            var best = reselect
                ? converged.OrderBy(t => t.R.HeldOutError).ThenBy(t => t.I).First()
                : converged[0];
            return (best.I, best.R, best.R.Status);
        }
        if (progress is not null) progress.Report("Nominal inversion / declared selection");
        var nominalDecision = Decide(signal);
        if (nominalDecision.Index is not { } decidedIndex || nominalDecision.Review is not { Converged: true } nominal)
        {
            limitations.Add(nominalDecision.Status);
            return Unknown(nominalDecision.Review, [], [], new int[candidates.Length], [], [], null, false);
        }
        // Both conditions must hold before the refit is refused: the fit leaves a residual outside
        // covariance support, and its worst residual exceeds 1e-10 of the largest observed
        // magnitude.
        double signalScale = signal.Intensity.Select(Math.Abs).Max();
        double supportResidual = nominal.Prediction.Zip(signal.Intensity,
            (f, y) => Math.Abs(f - y)).Max();
        var supportDiagnostics = nominal.ForwardDiagnostics;
        // The observed vector is a signed singular-support component. An
        // amplitude distribution cannot also make that component certain.
        if (supportDiagnostics?.ResidualOutsideCovarianceSupport is > 1e-8 &&
            supportResidual > 1e-10 * signalScale)
        {
            limitations.Add("The fitted plug-in generating mean violates the deterministic support of the declared singular covariance beyond a 1e-10 relative-response arithmetic guard. No covariance jitter, arbitrary projection or compatible noise claim is invented; refit interval unavailable.");
            return Unknown(nominal, [], [], new int[candidates.Length], [], [], null, false);
        }
        // Axes are compared with the first recipe's. Any mismatch suppresses bin means and
        // covariance but keeps scalar intervals.
        bool commonAxis = candidates.All(s => InversionSettings.Axis(s, 1).SequenceEqual(InversionSettings.Axis(candidates[0], 1)));
        if (!commonAxis)
            limitations.Add("Candidate grids differ: no invented bin alignment or cross-bin covariance is exported; scalar descriptors remain comparable under the stated support.");
        // For example, 2000 refits × 512 bins = 1,024,000, the largest allowed.
        if ((long)request.Samples * candidates.Max(s => s.GridSize) > 1_024_000)
            throw new ArgumentException("Retained shape samples exceed the 1,024,000 integrated-weight memory guard.");
        // One Random feeds every draw in order, so each trial is reproducible from the seed and
        // its position.
        var random = new Random(request.Seed);
        var trials = new List<ProcedureTrial>();
        var accepted = new List<ProcedureShapeSample>();
        var counts = new int[candidates.Length];
        for (var sample = 0; sample < request.Samples; sample++)
        {
            ct.ThrowIfCancellationRequested();
            if (progress is not null) progress.Report($"Refit {sample + 1}/{request.Samples}");
            var draw = sampler.Draw(random, ct);
            // Resamples around the nominal fitted prediction, not the observed data, so each trial
            // has a known generating mean.
            var observed = nominal.Prediction.Zip(draw, (f, e) => f + e).ToArray();
            // An overflowing observation is kept as a failed trial. The hash covers the finite
            // noise draw, because the observation itself is not finite.
            if (observed.Any(v => !double.IsFinite(v)))
            {
                var drawHash = ScientificReliability.Hash(draw);
                trials.Add(new ProcedureTrial(sample, drawHash, null, "", false,
                    "Nonfinite signed simulated observation; retained failure (hash binds finite noise draw, not overflowing observations).",
                    null, null, null, null));
                continue;
            }
            var simulated = signal with
            {
                Intensity = observed,
                ObservationModel = signal.ObservationModel?.WithObserved(observed),
                // Do not refit an extracted spectral subset as a full experiment.
                SpectralRegion = null
            };
            var dataHash = ScientificReliability.Hash(observed);
            var decision = Decide(simulated);
            // Acceptance also needs a finite positive mean D, so a converged but degenerate fit
            // still counts as a rejection.
            bool ok = decision.Index is not null && decision.Review is { Converged: true, MeanD: { } meanD } && double.IsFinite(meanD) && meanD > 0;
            var review = decision.Review;
            trials.Add(new ProcedureTrial(sample, dataHash, decision.Index, review?.SettingsHash ?? "",
                ok, decision.Status, ok ? review?.MeanD : null, ok ? review?.PeakD : null, ok ? review?.MeanRhAngstrom : null,
                review?.HeldOutError)
            {
                SelectedRegularizationAlpha = review?.SelectedRegularizationAlpha,
                SelectedRegularizationParameter = review?.SelectedRegularizationParameter,
                RegularizationSearch = review?.RegularizationSearch,
                ReservedRegularizationSelections = review?.ReservedRegularizationSelections,
                NegativeObservations = observed.Count(v => v < 0),
                ResidualOutsideCovarianceSupport =
                    review?.ForwardDiagnostics?.ResidualOutsideCovarianceSupport
            });
            if (ok)
            {
                // Counts are kept per chosen recipe for accepted trials only, showing how stable
                // the selection is.
                counts[decision.Index!.Value]++;
                accepted.Add(new ProcedureShapeSample(review!.MeanD, review.PeakD, review.MeanRhAngstrom, review.Weights));
            }
        }
        ct.ThrowIfCancellationRequested();

        var rejected = request.Samples - accepted.Count;
        int supportViolations = trials.Count(t => t.ResidualOutsideCovarianceSupport is > 1e-8);
        if (supportViolations > 0)
            limitations.Add(
                $"{supportViolations}/{request.Samples} estimator residuals include a component outside singular covariance support. They are retained, not selected away to improve apparent compatibility; these intervals do not certify statistical model adequacy.");
        if (rejected > 0) limitations.Add($"{rejected}/{request.Samples} failed/nonconverged refits. Available intervals and covariance use successful trials only, not an unconditional confidence statement.");
        // For example, 200 refits with 11 failures exceed 5% (10), so no interval or covariance is
        // published even if 189 succeeded.
        if (accepted.Count < 32 || rejected > .05 * request.Samples)
        { limitations.Add("Fewer than 32 valid refits or more than 5% failures: no percentile interval or bin covariance is published. This numerical publication guard is not a universal validation criterion.");
        return Unknown(nominal, [.. trials], [], counts, [], [], null, false); }
        var scope = rejected == 0
            ? "shape-conditional-on-frozen-experimental-operator"
            : "shape-conditional-on-frozen-operator-and-converged-refits";
        var intervals = new List<ProcedureInterval>
        {
            SummarizeProcedure("mean D", "1e-9 m2/s", nominal.MeanD!.Value, accepted.Select(r => r.MeanD!.Value).ToArray(), scope),
            SummarizeProcedure("peak D", "1e-9 m2/s", nominal.PeakD!.Value, accepted.Select(r => r.PeakD!.Value).ToArray(), scope)
        };
        // An Rh interval is added only when the nominal fit and every accepted trial have a finite
        // Rh, so the percentiles never mix trials that lack it.
        if (nominal.MeanRhAngstrom is { } nominalRh && accepted.All(r => r.MeanRhAngstrom is { } x && double.IsFinite(x)))
            intervals.Add(SummarizeProcedure("mean Rh", "angstrom", nominalRh,
                accepted.Select(r => r.MeanRhAngstrom!.Value).ToArray(), scope));

        var means = Array.Empty<double>();
        double[][]? covariance = null;
        if (commonAxis)
        {
            var p = nominal.Weights.Length;
            means = Enumerable.Range(0, p).Select(j =>
            {
                // Bin means are normalised by each bin's largest weight before averaging, and
                // covariance by the largest deviation from that mean.
                var scale = accepted.Max(r => r.Weights[j]);
                return scale == 0 ? 0 : accepted.Average(r => r.Weights[j] / scale) * scale;
            }).ToArray();
            var scales = Enumerable.Range(0, p).Select(j => accepted.Max(r => Math.Abs(r.Weights[j] - means[j]))).ToArray();
            covariance = Enumerable.Range(0, p).Select(_ => new double[p]).ToArray();
            for (var i = 0; i < p; i++)
            {
                ct.ThrowIfCancellationRequested();
                for (var j = i; j < p; j++)
                {
                    var scaleI = scales[i]; var scaleJ = scales[j];
                    // Normalize each deviation before multiplying so the
                    // product stays bounded.
                    var value = scaleI == 0 || scaleJ == 0 ? 0 : accepted.Sum(r =>
                    (r.Weights[i] - means[i]) / scaleI * ((r.Weights[j] - means[j]) / scaleJ)) /
                    (accepted.Count - 1) * scaleI * scaleJ;
                    if (!double.IsFinite(value))
                        throw new ArithmeticException("Output bin covariance exceeds finite amplitude-squared units.");
                    covariance[i][j] = covariance[j][i] = value;
                }
            }
        }
        return Unknown(nominal, [.. trials], [.. intervals], counts,
            commonAxis ? [.. nominal.Axis] : [], means, covariance, rejected == 0);
    }

    /// <summary>
    /// Fewer than two values or any nonfinite value give null statistics. Otherwise it computes a
    /// scaled mean, an n − 1 standard deviation and interpolated 2.5/97.5 quantiles. For example,
    /// values 1 to 5 give mean 3, SD 1.581 and interval [1.1, 4.9].
    /// </summary>
    internal static ProcedureInterval SummarizeProcedure(string quantity, string unit, double nominal,
        double[] values, string scope)
    {
        if (values.Length < 2 || values.Any(v => !double.IsFinite(v)))
            return new ProcedureInterval(quantity, unit, nominal, null, null, null, null, values.Length, scope);
        var scale = values.Max(Math.Abs);
        var mean = scale == 0 ? 0 : values.Average(v => v / scale) * scale;
        var sd = scale == 0 ? 0 : Math.Sqrt(values.Sum(v => Math.Pow((v - mean) / scale, 2)) / (values.Length - 1)) * scale;
        var sorted = values.OrderBy(v => v).ToArray();
        double Quantile(double p)
        {
            var index = p * (sorted.Length - 1);
            var lower = (int)index;
            return sorted[lower] + (sorted[Math.Min(lower + 1, sorted.Length - 1)] - sorted[lower]) * (index - lower);
        }
        return new ProcedureInterval(quantity, unit, nominal, mean, sd,
            Quantile(.025), Quantile(.975), values.Length, scope);
    }

    /// <summary>
    /// Sorts a copy on each call and interpolates linearly between neighbours. For example, values
    /// (1, 2, 3, 4, 5) at p = 0.975 give index 3.9 and result 4.9.
    /// </summary>
    internal static double Percentile(double[] values, double p)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        var index = (sorted.Length - 1) * p;
        var lower = (int)index;
        var fraction = index - lower;
        return sorted[lower] * (1 - fraction) + sorted[Math.Min(lower + 1, sorted.Length - 1)] * fraction;
    }

    /// <summary>
    /// Keeps what Coverage needs from each refit: completion, intervals and nominal estimates.
    /// </summary>
    private sealed record CoverageStatisticsSample(bool Complete, ProcedureInterval[] Intervals,
        double? MeanD, double? PeakD, double? MeanRhAngstrom);

    /// <summary>
    /// Keeps the accepted scalars and bin weights used for Procedure's intervals and covariance.
    /// </summary>
    private sealed record ProcedureShapeSample(double? MeanD, double? PeakD, double? MeanRhAngstrom,
        double[] Weights);
}
