/*
 * Compares two finite trapezoidal diffusion-encoding designs, a two-narrow-lobe ST waveform and an
 * rPROP waveform with a long lobe followed by two narrow lobes, on a 1D reflecting slab. Build
 * scales both designs to the same gradient-squared load, sweeps each over evenly spaced
 * amplitudes, propagates magnetization numerically at a base and a refined resolution, mixes in a
 * Gaussian free compartment and estimates fraction precision by seeded Monte Carlo. Simulate
 * stamps and hashes that output. Validate re-runs Build and compares hashes. Both record accepted
 * results in a 16-entry cache guarded by one lock. Describe renders a validated result as Spanish
 * or English text.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace PelbeTor.Core;

/// <summary>
/// Own finite-pulse rPROP/ST restricted-diffusion simulator for a declared finite reflecting slab.
/// This is deliberately not labelled as the authors' spherical Bloch-Torrey solver or validated
/// resin microstructure; no upstream code was imported because the inspected commit contains no license.
/// </summary>
public static class RpropPilot
{
    /// <summary>
    /// Stored on every result; Validate rejects any result whose Engine differs from this value.
    /// </summary>
    public const string Engine = "own-reflecting-slab-strang-v1";
    public const string Paper = "https://doi.org/10.1093/pnasnexus/pgag293";
    public const string AuthorsRepository = "https://github.com/rprop-lab/rPROP/tree/7f9ae317bb5010c749cd6c379be1aacf0ad6eb46";
    /// <summary>
    /// Guards both Validated and ValidationOrder, which Remember and Validate change together so
    /// the set and the queue stay in step.
    /// </summary>
    static readonly object CacheLock = new();
    /// <summary>
    /// Keys are engine fingerprint plus integrity hash; a hit lets Validate skip the full replay.
    /// </summary>
    static readonly HashSet<string> Validated = new();
    /// <summary>
    /// Insertion order of the keys in Validated, used to evict the oldest key once more than 16 are
    /// held.
    /// </summary>
    static readonly Queue<string> ValidationOrder = new();

    /// <summary>
    /// Rejects NaN, both infinities, zero and negatives in one test.
    /// </summary>
    static bool FinitePositive(double x) => double.IsFinite(x) && x > 0d;

    /// <summary>
    /// Sets only identity, provenance and review fields; every timing, physics and workload value
    /// comes from RpropPilotInput's own initializers.
    /// </summary>
    public static RpropPilotInput Example() => new()
    {
        ProposalRevision = "9cf3d084f40e4c0fa05a393cf02b668e", CreatedUtc = new DateTimeOffset(2026, 10, 5, 0, 0, 0, TimeSpan.Zero),
        Name = "SYNTHETIC QA: equal-load ST and rPROP, reflecting 10 µm slab",
        Provenance = "Synthetic independent-compartment 1D reflecting-slab proposal. Not an acquired resin, polymer, MRI or DOSY data set.",
        HardwareEvidence = "SYNTHETIC DECLARED CEILINGS ONLY: Gmax 0.08 T/m; slew 200 T/m/s; no instrument acceptance or probe calibration.",
        DeclaredLimitsReviewed = true
    };

    /// <summary>
    /// Throws on the first failing group: identity text, then timing and hardware ceilings, then
    /// physics and numerical workload; it returns nothing when all pass.
    /// </summary>
    public static void ValidateInput(RpropPilotInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The schema must match exactly, and the length caps bound the text that later gets hashed
        // and printed.
        if (input.Schema != "pelbetor.rprop-pilot.input.v1" || string.IsNullOrWhiteSpace(input.ProposalRevision) ||
            input.ProposalRevision.Length > 128 || string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.Provenance) ||
            string.IsNullOrWhiteSpace(input.HardwareEvidence) || input.Name.Length > 2048 || input.Provenance.Length > 8192 ||
            input.HardwareEvidence.Length > 8192)
            throw new ArgumentException("rPROP proposal identity, provenance and declared hardware evidence are required.");
        // Ramps must be under half of each lobe so every flat top has positive length, and the
        // long lobe must be at least twice the narrow one. The separation must exceed a narrow
        // lobe so the two narrow lobes cannot overlap. For example, long 4 ms, gap 1 ms,
        // separation 3 ms and narrow 2 ms need TE ≥ 10 ms. At least 6 acquisitions also keeps the
        // q = i/(n−1) sweep in Build free of division by zero.
        if (!FinitePositive(input.GammaRadiansPerSecondTesla) || input.GammaRadiansPerSecondTesla > 1e9 ||
            !FinitePositive(input.GmaxTeslaPerMeter) || input.GmaxTeslaPerMeter > 1.0 ||
            !FinitePositive(input.MaximumSlewTeslaPerMeterPerSecond) ||
            !FinitePositive(input.MaximumGradientSquaredIntegralPerScan) ||
            !FinitePositive(input.MaximumGradientDutyFraction) || input.MaximumGradientDutyFraction > 1 ||
            !FinitePositive(input.EchoTimeSeconds) || input.EchoTimeSeconds > 1 || !FinitePositive(input.RepetitionSeconds) ||
            input.RepetitionSeconds < input.EchoTimeSeconds || !FinitePositive(input.AcquisitionBudgetSeconds) ||
            input.Acquisitions is < 6 or > 32 || input.Scans is < 1 or > 100_000 ||
            !FinitePositive(input.LongLobeSeconds) || !FinitePositive(input.NarrowLobeSeconds) || !FinitePositive(input.RampSeconds) ||
            input.LongLobeSeconds <= 2 * input.RampSeconds || input.NarrowLobeSeconds <= 2 * input.RampSeconds ||
            input.LongLobeSeconds < 2 * input.NarrowLobeSeconds || !double.IsFinite(input.LongToNarrowGapSeconds) || input.LongToNarrowGapSeconds <= 0 ||
            !FinitePositive(input.NarrowStartSeparationSeconds) || input.NarrowStartSeparationSeconds <= input.NarrowLobeSeconds ||
            input.LongLobeSeconds + input.LongToNarrowGapSeconds + input.NarrowStartSeparationSeconds + input.NarrowLobeSeconds > input.EchoTimeSeconds)
            throw new ArgumentException("Complete bounded SI timing, trapezoidal ramps, gradient/thermal ceilings, equal acquisition budget and RF gaps.");
        // The last term estimates total propagation work. With 16 acquisitions, TE 0.05 s, step
        // 1e-4 s and 24 cells it is 16·500·576·18 ≈ 8.3e7, under the 2.5e8 cap. Cells ≤ 48 and
        // step ≥ 2e-5 s keep the refined run, at double cells and half step, inside
        // SimulateRestricted's own bounds of 96 cells and 1e-5 s.
        if (!FinitePositive(input.FreeDiffusionM2PerSecond) || input.FreeDiffusionM2PerSecond is < 1e-12 or > 1e-8 ||
            !FinitePositive(input.RestrictedDiffusionM2PerSecond) || input.RestrictedDiffusionM2PerSecond is < 1e-12 or > 1e-8 ||
            !FinitePositive(input.SlabWidthMeters) || input.SlabWidthMeters is < 1e-7 or > 1e-3 ||
            !double.IsFinite(input.RestrictedEchoSignalFraction) || input.RestrictedEchoSignalFraction is < 0 or > 1 ||
            !FinitePositive(input.IndependentNoiseSigmaPerSingleScan) || input.IndependentNoiseSigmaPerSingleScan is < 1e-12 or > 10 ||
            input.SpatialCells is < 8 or > 48 || !FinitePositive(input.MaximumStepSeconds) || input.MaximumStepSeconds is < 2e-5 or > .01 ||
            !FinitePositive(input.NumericalRefinementTolerance) || input.NumericalRefinementTolerance > .1 ||
            input.CoverageReplicates is < 32 or > 4096 ||
            (double)input.Acquisitions * input.EchoTimeSeconds / input.MaximumStepSeconds * input.SpatialCells * input.SpatialCells * 18.0 > 2.5e8)
            throw new ArgumentException("rPROP pilot requires known SI D/geometry, signal fraction, independent noise and a bounded refinement/coverage workload.");
    }

    /// <summary>
    /// Build is deterministic for a given input. The revision, timestamp and engine hash are
    /// stamped afterwards, and the integrity hash is computed last so it covers those stamps.
    /// </summary>
    public static RpropPilotResult Simulate(RpropPilotInput input, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var built = Build(input.Snapshot(), ct);
        built = built with { Revision = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, EngineHash = ScientificCheckpoint.EngineFingerprint };
        built = built with { IntegrityHash = ScientificReliability.Hash(built) };
        ct.ThrowIfCancellationRequested();
        // Caching here lets a later Validate of this same result return without replaying the
        // simulation.
        Remember(built);
        return built;
    }

    /// <summary>
    /// Validation runs in order of cost: shape bounds, then identity and hash checks, then the
    /// cache lookup, and finally a full deterministic replay.
    /// </summary>
    public static void Validate(RpropPilotResult result, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(result);
        ValidateInput(result.Input);
        // These caps cover what BuildWaveform makes, which is at most nine segments and one RF
        // event. They stop an oversized result from reaching hashing or replay.
        if (result.Designs is not { Length: 2 } || result.Designs.Any(d => d is null || d.Shots is null ||
            d.Shots.Length != result.Input.Acquisitions || d.ConditionalFractionPrecision is null ||
            d.Shots.Any(s => s is null || s.Waveform is null || s.Encoding is null || s.RestrictedSignal is null || s.MixedSignal is null || s.Waveform.Segments is null ||
                s.Waveform.Segments.Length > 12 || s.Waveform.RfEvents is null || s.Waveform.RfEvents.Length > 2 ||
                s.Encoding.EffectivePieces is null || s.Encoding.EffectivePieces.Length > 32)) ||
            result.Limitations is null || result.Limitations.Length > 16 || result.Limitations.Any(s => s is null || s.Length > 16_384) ||
            result.References is null || result.References.Length > 16 || result.References.Any(s => s is null || s.Length > 2048) ||
            result.Decision is null || result.Decision.Length > 16_384)
            throw new ArgumentException("rPROP result shape exceeds the bounded replay contract.");
        // Accepts exactly 64 hexadecimal characters, the length of a hex-encoded SHA-256 digest.
        static bool HashShape(string s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
        // The integrity hash is recomputed with the field blanked, so any edit to a field changes
        // it. A result flagged as acquisition-capable or non-synthetic is refused.
        if (result.Schema != "pelbetor.rprop-pilot.v1" || result.Engine != Engine || !HashShape(result.EngineHash) || !HashShape(result.IntegrityHash) ||
            string.IsNullOrWhiteSpace(result.Revision) || result.Revision.Length > 128 ||
            result.InputHash != ScientificReliability.Hash(result.Input) || !result.SimulationOnly || !result.Synthetic ||
            result.AcquisitionSupported || result.IntegrityHash != ScientificReliability.Hash(result with { IntegrityHash = "" }) ||
            result.Designs is not { Length: 2 })
            throw new ArgumentException("rPROP simulation contract, identity, origin or integrity is inconsistent.");
        // The same key shape is used in Remember, so a hit here means this engine already produced
        // or replayed this exact hash.
        string cacheKey = ScientificCheckpoint.EngineFingerprint + ":" + result.IntegrityHash;
        lock (CacheLock)
            if (Validated.Contains(cacheKey)) return;
        // Build is re-run and only the nondeterministic stamps are copied from the result. A
        // result whose hash was recomputed after an edit to its designs still fails here, because
        // the rebuilt descriptors differ.
        if (ScientificReliability.Hash(Build(result.Input.Snapshot(), ct) with
        {
            Revision = result.Revision, CreatedUtc = result.CreatedUtc, EngineHash = result.EngineHash
        }) != result.IntegrityHash)
            throw new ArgumentException("rPROP simulation descriptors differ from deterministic replay; a rehashed edit is not scientific validation.");
        ct.ThrowIfCancellationRequested();
        // Only a result that survives the replay reaches the cache.
        Remember(result);
    }

    public static void ValidateResult(RpropPilotResult result, CancellationToken ct = default) => Validate(result, ct);
    /// <summary>
    /// Duplicate keys return before being queued, so the queue never holds a key twice. Eviction
    /// drops the oldest insertion, not the least recently used key, and keeps at most 16 entries.
    /// </summary>
    static void Remember(RpropPilotResult result)
    {
        string cacheKey = ScientificCheckpoint.EngineFingerprint + ":" + result.IntegrityHash;
        lock (CacheLock)
        {
            if (!Validated.Add(cacheKey)) return;
            ValidationOrder.Enqueue(cacheKey);
            while (ValidationOrder.Count > 16) Validated.Remove(ValidationOrder.Dequeue());
        }
    }

    /// <summary>
    /// Every descriptor of the result is derived from the input here. No clock or GUID is read,
    /// which is what makes the replay in Validate comparable.
    /// </summary>
    static RpropPilotResult Build(RpropPilotInput input, CancellationToken ct)
    {
        ValidateInput(input);
        ct.ThrowIfCancellationRequested();
        // Both shapes are first built at full Gmax only to measure their gradient-squared
        // integrals.
        var stShape = BuildWaveform(input, "ST", input.GmaxTeslaPerMeter);
        var rShape = BuildWaveform(input, "rPROP", input.GmaxTeslaPerMeter);
        var stSummary = GradientDesign.Integrate(stShape, ct);
        var rSummary = GradientDesign.Integrate(rShape, ct);
        // The target load is the smallest of the declared ceiling and the two full-Gmax integrals,
        // so the design with the lower integral keeps Gmax and the other is scaled down.
        double G2 = Math.Min(input.MaximumGradientSquaredIntegralPerScan,
            Math.Min(stSummary.PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared,
                rSummary.PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared));
        var sampleShapes = new[] { stSummary, rSummary };
        var designs = new RpropDesignComparison[2];
        for (int design = 0; design < 2; design++)
        {
            string id = design == 0 ? "ST" : "rPROP";
            // Each waveform is linear in its narrow peak, so the integral scales with the peak
            // squared and a square-root factor hits the target. For example, with ST at 1e-6 and
            // rPROP at 4e-6 T²s/m², G2 = 1e-6 gives ST Gmax and rPROP Gmax/2.
            double peak = input.GmaxTeslaPerMeter * Math.Sqrt(G2 / sampleShapes[design].PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared);
            var shots = new RpropPilotShot[input.Acquisitions];
            for (int i = 0; i < shots.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Evenly spaced fractions from 0 to 1. Six acquisitions give 0, 0.2, 0.4, 0.6, 0.8
                // and 1, and shot 0 has zero gradient.
                double q = (double)i / (shots.Length - 1);
                var wave = BuildWaveform(input, id, peak * q);
                var sum = GradientDesign.Integrate(wave, ct);
                var restricted = SimulateRestricted(wave, input.RestrictedDiffusionM2PerSecond, input.SlabWidthMeters, input.SpatialCells, input.MaximumStepSeconds, ct);
                // The refined run doubles the cells and halves the step. Its signal is the one
                // kept for the shot, and the base run serves only to measure the discretization
                // difference.
                var reference = SimulateRestricted(wave, input.RestrictedDiffusionM2PerSecond, input.SlabWidthMeters, input.SpatialCells * 2, input.MaximumStepSeconds / 2, ct);
                // The free compartment uses the Gaussian exp(−bD) form, while the restricted one
                // uses the full waveform.
                double free = Math.Exp(-sum.BSi * input.FreeDiffusionM2PerSecond);
                double mix = input.RestrictedEchoSignalFraction;
                // The free response is purely real, so only the restricted fraction carries an
                // imaginary part into the mixture.
                var mixed = new RpropPilotComplex((1 - mix) * free + mix * reference.Real, mix * reference.Imaginary);
                double diff = Complex.Abs(new Complex(restricted.Real - reference.Real, restricted.Imaginary - reference.Imaginary));
                shots[i] = new RpropPilotShot(i, q, wave, sum, reference, free, mixed, diff);
            }
            // Duty is taken from the shot with the longest gradient-on time divided by TR.
            double actual = shots.Max(s => s.Encoding.GradientOnSeconds) / input.RepetitionSeconds;
            double maxG = shots.Max(s => s.Encoding.MaximumAbsoluteGradientTeslaPerMeter);
            double maxSlew = shots.Max(s => s.Encoding.MaximumFiniteSlewTeslaPerMeterPerSecond);
            // Depends only on input values, so both designs get the same total time.
            double totalTime = (double)input.Acquisitions * input.Scans * input.RepetitionSeconds;
            // A relative slack of 1e-12 keeps rounding in the derived peaks from failing a limit
            // they were scaled to meet exactly.
            bool within = input.DeclaredLimitsReviewed && totalTime <= input.AcquisitionBudgetSeconds * (1 + 1e-12) &&
                actual <= input.MaximumGradientDutyFraction * (1 + 1e-12) && maxG <= input.GmaxTeslaPerMeter * (1 + 1e-12) &&
                maxSlew <= input.MaximumSlewTeslaPerMeterPerSecond * (1 + 1e-12) &&
                shots.All(s => s.Encoding.EchoBalanced && !s.Encoding.HasGradientSteps &&
                    s.Encoding.PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared <= input.MaximumGradientSquaredIntegralPerScan * (1 + 1e-12));
            // Total load is the sum of per-shot integrals times the scan count. The tail values
            // come from the last shot, which has the highest amplitude.
            designs[design] = new RpropDesignComparison(id,
                design == 0 ? "Finite-waveform displacement-sensitive ST; EAP only in narrow-pulse limit" : "Finite-waveform equal-q rPROP; MPD only in long-first-lobe/narrow-pulse closed-pore limit",
                shots, totalTime, shots.Sum(s => s.Encoding.PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared) * input.Scans,
                actual, maxG, maxSlew, within, shots[^1].FreeSignal, Complex.Abs(new Complex(shots[^1].RestrictedSignal.Real, shots[^1].RestrictedSignal.Imaginary)),
                Precision(input, shots, design, ct));
        }
        double maxRefine = designs.SelectMany(d => d.Shots).Max(s => s.NumericalRefinementDifference);
        double noiseMean = input.IndependentNoiseSigmaPerSingleScan / Math.Sqrt(input.Scans);
        double ratio = maxRefine / noiseMean;
        // Resolution needs both tests. With sigma 0.01 and 100 scans the mean-scan noise is 0.001,
        // so maxRefine must be at most 1e-4 even when the declared tolerance is looser.
        bool resolved = maxRefine <= input.NumericalRefinementTolerance && ratio <= .1;
        // The 1e-20 floor keeps the relative tolerance from collapsing to zero when the ST load is
        // zero.
        double referenceLoad = Math.Max(1e-20, designs[0].ActualGradientSquaredIntegralTotal);
        bool matchedLoad = Math.Abs(designs[0].ActualGradientSquaredIntegralTotal - designs[1].ActualGradientSquaredIntegralTotal) <= 1e-10 * referenceLoad;
        bool allWithin = designs.All(d => d.WithinDeclaredLimits);
        string decision;
        if (!resolved || !allWithin || !matchedLoad)
            decision = "Do not compare as an admissible resolved design: declared hardware/budget controls or numerical refinement failed. Retain this simulation for review, not acquisition.";
        else
        {
            // An advantage is claimed only when rPROP leaves less free signal in its last shot and
            // both standard errors exist, with rPROP's smaller. Any null standard error yields the
            // no-advantage decision.
            bool r = designs[1].FreeTailFraction < designs[0].FreeTailFraction &&
                     designs[1].ConditionalFractionPrecision.StandardError is { } rprErr && designs[0].ConditionalFractionPrecision.StandardError is { } stErr && rprErr < stErr;
            decision = r
                ? "In this declared closed-slab mixture, rPROP suppresses the free response and improves conditional fraction precision at matched time/actual gradient-squared load. Worth a restricted-diffusion instrument-specific pilot; not a universal or free-DOSY improvement."
                : "No combined filtering/conditional-precision advantage was demonstrated for this declared equal-budget slab case. Keep rPROP as an exploratory restricted-diffusion observable; do not promote it over ST or free-DOSY.";
        }
        // MatchedEchoTime is set true without a check because both designs are built from the same
        // EchoTimeSeconds.
        return new RpropPilotResult
        {
            Input = input, InputHash = ScientificReliability.Hash(input), Designs = designs,
            MaximumNumericalRefinementDifference = maxRefine, NumericalRefinementToMeanSigmaRatio = ratio,
            NumericalStatus = resolved ? "refinement_within_declared_tolerance" : "requires_review_refinement_not_resolved",
            MatchedAcquisitionTime = designs[0].ActualSeconds == designs[1].ActualSeconds,
            MatchedEchoTime = true,
            MatchedActualGradientSquaredLoad = matchedLoad,
            Decision = decision,
            References = [Paper, AuthorsRepository, "https://doi.org/10.1063/1.1695690"],
            Limitations =
            [
                "Own 1D reflecting closed slab Bloch–Torrey finite-volume/Strang simulation, not the authors' spherical solver, a validated resin geometry or their hardware sequence. Code was not ported: no LICENSE was present in the inspected authors commit.",
                "Both designs share shots, scans, TR, TE, Gmax/slew/duty ceilings and matched actual per-shot integral G²dt. Their peak amplitudes may differ. This is a gradient-squared thermal proxy, not measured coil temperature, RF heating or a complete thermal model.",
                "Effective long-lobe area +2Q and narrow lobes −Q,−Q realize q′=q; ST has +Q,−Q. Ideal instantaneous RF-selected coherence is explicit. Spoilers, finite RF duration, eddy currents, concomitant fields and instrument pulse-program feasibility are absent.",
                "Restricted response uses the full finite waveform, not exp(−bD). b is sufficient only for the assumed free Gaussian compartment. EAP and MPD interpretation needs their respective pulse/long-time limits; a finite-ramp signal is not relabeled a measured MPD.",
                "Only a real-channel response fraction with known echo baseline, D and slab width is fitted. No claim of joint D/size/fraction identifiability, exchange, relaxation contrast, anisotropy, molecular mass or species. Baseline shared noise is excluded, not silently modeled as independent.",
                "Spatial cells and time step are doubled/halved together. The difference is a numerical diagnostic, not a rigorous error bound. A comparison requires the difference below both the declared tolerance and 0.1 of the mean-scan noise sigma; conditional Monte Carlo uses the refined discrete model as truth and excludes residual discretization/model bias.",
                "Simulated precision/coverage assumes declared stationary independent Gaussian scan noise. Compatibility, identifiability and experimental validation of acquired samples remain unknown/not established. No pulse-program export or instrument control is supplied.",
                "TBO calibration, measured diffusion coordinates, KK2 fTTMS·fT and all accepted maps/results are untouched. This proposal cannot apply a scientific correction or replace historical protocols."
            ]
        };
    }

    /// <summary>
    /// Lobe timings come from the input, and only the narrow-lobe peak varies between shots. ST and
    /// rPROP place their narrow lobes at identical times, so ST sits idle where rPROP has its long
    /// lobe.
    /// </summary>
    public static GradientWaveform BuildWaveform(RpropPilotInput input, string design, double narrowPeakTeslaPerMeter)
    {
        ValidateInput(input);
        if (design is not ("ST" or "rPROP") || !double.IsFinite(narrowPeakTeslaPerMeter) || narrowPeakTeslaPerMeter < 0 ||
            narrowPeakTeslaPerMeter > input.GmaxTeslaPerMeter * (1 + 1e-12))
            throw new ArgumentException("Choose ST or rPROP and a bounded physical narrow-lobe peak.");
        var segments = new List<GradientSegment>();
        // Builds ramp-up, flat-top and ramp-down segments whose area is peak × (duration − ramp).
        void Trapezoid(double start, double duration, double peak)
        {
            segments.Add(new GradientSegment(start, start + input.RampSeconds, 0, peak));
            segments.Add(new GradientSegment(start + input.RampSeconds, start + duration - input.RampSeconds, peak, peak));
            segments.Add(new GradientSegment(start + duration - input.RampSeconds, start + duration, peak, 0));
        }
        double secondStart = input.LongLobeSeconds + input.LongToNarrowGapSeconds;
        // rfTime is the start of the second narrow lobe, one separation after the first.
        double rfTime = secondStart + input.NarrowStartSeparationSeconds;
        if (design == "rPROP")
        {
            // This sets the long-lobe area to twice one narrow-lobe area. Because the long lobe is
            // at least twice the narrow one, the ratio is below 1, so the long peak never exceeds
            // the narrow peak. For example, narrow 0.05 T/m, 2 ms lobes, 0.2 ms ramps and a 5 ms
            // long lobe give 2·0.05·1.8/4.8 = 0.0375 T/m.
            double longPeak = 2 * narrowPeakTeslaPerMeter * (input.NarrowLobeSeconds - input.RampSeconds) / (input.LongLobeSeconds - input.RampSeconds);
            Trapezoid(0, input.LongLobeSeconds, longPeak);
        }
        Trapezoid(secondStart, input.NarrowLobeSeconds, narrowPeakTeslaPerMeter);
        Trapezoid(rfTime, input.NarrowLobeSeconds, narrowPeakTeslaPerMeter);
        // The rPROP refocusing event sits mid-gap between the long lobe and the first narrow lobe.
        // The ST event sits midway between the end of the first narrow lobe and the start of the
        // second.
        var rf = design == "rPROP" ? new GradientRfEvent(secondStart - input.LongToNarrowGapSeconds / 2, "refocus", 1) :
            new GradientRfEvent((secondStart + input.NarrowLobeSeconds + rfTime) / 2, "refocus", 1);
        return new GradientWaveform
        {
            Id = design + "-finite-trapezoids", EchoTimeSeconds = input.EchoTimeSeconds, GammaRadiansPerSecondTesla = input.GammaRadiansPerSecondTesla,
            Segments = segments.ToArray(), RfEvents = [rf], Synthetic = true,
            CoherencePathEvidence = design == "rPROP" ? "Own ideal path +1 during long lobe, −1 after RF before both narrow lobes: areas +2Q,−Q,−Q." :
                "Own ideal path +1 before RF, −1 after RF between narrow lobes: areas +Q,−Q. Initial idle matches rPROP TE.",
            Provenance = input.Provenance + " | " + input.ProposalRevision + " | mathematical schematic only, not an instrument sequence.",
            References = [Paper, AuthorsRepository]
        };
    }

    /// <summary>
    /// Uses Strang splitting in each substep: a half-step gradient phase, an exact diffusion
    /// propagator, then the other half-step phase. It returns the summed complex magnetization.
    /// </summary>
    public static RpropPilotComplex SimulateRestricted(GradientWaveform waveform, double diffusionM2PerSecond,
        double slabWidthMeters, int cells = 24, double maximumStepSeconds = .001, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (waveform is null || !FinitePositive(diffusionM2PerSecond) || diffusionM2PerSecond > 1e-8 ||
            !FinitePositive(slabWidthMeters) || slabWidthMeters is < 1e-7 or > 1e-3 || cells is < 8 or > 96 ||
            !FinitePositive(maximumStepSeconds) || maximumStepSeconds is < 1e-5 or > .01)
            throw new ArgumentException("Restricted slab simulation requires bounded SI D, width, cells and step.");
        var lobes = GradientDesign.Integrate(waveform, ct);
        // The propagation relies on the effective pieces and their coherence signs from Integrate,
        // so only balanced waveforms are accepted.
        if (!lobes.EchoBalanced)
            throw new ArgumentException("Restricted pilot requires an echo-balanced effective waveform.");
        // Each substep does about cells² multiply-adds, so this bounds total work. For example,
        // 0.05 s / 1e-4 s · 96² ≈ 4.6e6 is under 2e7.
        double finePoints = waveform.EchoTimeSeconds / maximumStepSeconds * cells * cells;
        if (finePoints > 20_000_000)
            throw new ArgumentException("Restricted numerical work exceeds the pilot limit; reduce cells, duration or refine less.");
        double dx = slabWidthMeters / cells;
        // Cell centers run symmetrically about zero. A 10 µm slab in 8 cells gives dx = 1.25 µm
        // and centers from −4.375 to 4.375 µm.
        double[] centers = Enumerable.Range(0, cells).Select(i => -slabWidthMeters / 2 + (i + 0.5) * dx).ToArray();
        var propagators = new Dictionary<double, double[,]>();
        double[] rates = new double[cells];
        double[,] basis = new double[cells, cells];
        for (int m = 0; m < cells; m++)
        {
            // These are the eigenvalues of the discrete Laplacian with reflecting walls, paired
            // with orthonormal cosine vectors. Mode 0 has rate zero, so diffusion alone conserves
            // the total.
            rates[m] = 4 * diffusionM2PerSecond / (dx * dx) * Math.Pow(Math.Sin(m * Math.PI / (2 * cells)), 2);
            for (int x = 0; x < cells; x++) basis[x, m] = Math.Sqrt((m is 0 ? 1.0 : 2.0) / cells) * Math.Cos(m * Math.PI * (x + 0.5) / cells);
        }
        // Builds B·diag(exp(−rate·dt))·Bᵀ. Results are cached per exact dt because pieces of equal
        // length reuse the same substep size.
        double[,] Prop(double dt)
        {
            if (propagators.TryGetValue(dt, out var cached)) return cached;
            var p = new double[cells, cells];
            for (int m = 0; m < cells; m++)
            {
                double e = Math.Exp(-rates[m] * dt);
                for (int x = 0; x < cells; x++) for (int y = 0; y < cells; y++) p[x, y] += basis[x, m] * e * basis[y, m];
            }
            propagators.Add(dt, p);
            return p;
        }
        // A uniform start summing to 1 makes the zero-gradient signal exactly 1.
        var m0 = Enumerable.Repeat(new Complex(1.0 / cells, 0), cells).ToArray();
        foreach (GradientEffectivePiece piece in lobes.EffectivePieces)
        {
            ct.ThrowIfCancellationRequested();
            double duration = piece.EndSeconds - piece.StartSeconds;
            // Each piece is split into equal substeps no longer than the maximum. For example, 2.5
            // ms with a 1 ms maximum gives 3 substeps of about 0.833 ms.
            int sub = Math.Max(1, (int)Math.Ceiling(duration / maximumStepSeconds));
            double dt = duration / sub;
            double[,] p = Prop(dt);
            for (int step = 0; step < sub; step++)
            {
                if ((step & 31) == 0) ct.ThrowIfCancellationRequested();
                double tau = (step + .5) / sub;
                // The gradient is sampled at the substep midpoint of the linear ramp and signed by
                // the coherence pathway of the piece.
                double g = (piece.StartTeslaPerMeter + tau * (piece.EndTeslaPerMeter - piece.StartTeslaPerMeter)) * piece.CoherenceSign;
                var phase = new Complex[cells];
                var next = new Complex[cells];
                for (int x = 0; x < cells; x++)
                {
                    // Half of the substep's phase is applied before diffusion, and the same factor
                    // is applied again after it.
                    phase[x] = Complex.FromPolarCoordinates(1, -waveform.GammaRadiansPerSecondTesla * g * centers[x] * dt / 2);
                    m0[x] *= phase[x];
                }
                for (int x = 0; x < cells; x++)
                {
                    Complex sum = Complex.Zero;
                    for (int y = 0; y < cells; y++) sum += p[x, y] * m0[y];
                    next[x] = sum * phase[x];
                }
                m0 = next;
            }
        }
        var total = m0.Aggregate(Complex.Zero, (sum, value) => sum + value);
        // Unit-modulus phases and a contracting diffusion kernel cannot raise the magnitude above
        // 1, so anything over 1 + 1e-8 is treated as a numerical failure.
        if (!double.IsFinite(total.Real) || !double.IsFinite(total.Imaginary) || total.Magnitude > 1.00000001)
            throw new ArithmeticException("Restricted numerical propagation violated finite signal or contraction; retain the failed calculation.");
        return new RpropPilotComplex(total.Real, total.Imaginary);
    }

    /// <summary>Analytical ideal-pulse slab characteristic; angular q in rad/m and L in meters.</summary>
    public static double IdealSlabCharacteristic(double qRadiansPerMeter, double diffusionM2PerSecond, double slabWidthMeters, double diffusionTimeSeconds, bool rprop, int modes = 64)
    {
        // The series branch avoids dividing by zero at y = 0.
        static double Sinc(double y) => Math.Abs(y) < 1e-8 ? 1 - y * y / 6 : Math.Sin(y) / y;
        if (!double.IsFinite(qRadiansPerMeter) || !FinitePositive(diffusionM2PerSecond) || !FinitePositive(slabWidthMeters) ||
            !double.IsFinite(diffusionTimeSeconds) || diffusionTimeSeconds < 0 || modes is < 8 or > 1024)
            throw new ArgumentException("Ideal slab characteristic requires finite angular q, positive SI D/L and nonnegative time.");
        // a is the dimensionless product of angular q and slab width.
        double a = qRadiansPerMeter * slabWidthMeters;
        double sum = 0;
        for (int n = 0; n < modes; n++)
        {
            // f is the overlap of a uniform plane-wave phase with cosine mode n of the slab, using
            // separate even and odd sign patterns.
            double f = n is 0 ? Sinc(a / 2) : ((n & 1) == 0
                ? Math.Sqrt(2) * (Sinc((a + n * Math.PI) / 2) + Sinc((a - n * Math.PI) / 2)) / 2
                : Math.Sqrt(2) * (Sinc((a - n * Math.PI) / 2) - Sinc((a + n * Math.PI) / 2)) / 2);
            // Each squared overlap decays by that mode's rate D(nπ/L)² over the diffusion time,
            // and mode 0 never decays.
            double e = f * f * Math.Exp(-diffusionM2PerSecond * Math.Pow(n * Math.PI / slabWidthMeters, 2) * diffusionTimeSeconds);
            // For rPROP the odd modes enter with opposite sign.
            sum += rprop && (n & 1) == 1 ? -e : e;
        }
        return sum;
    }

    /// <summary>
    /// Models each shot's real signal as free + f·(restricted − free), a linear fit in f with a
    /// known baseline. The standard error and the Monte Carlo spread both come from that single
    /// regressor.
    /// </summary>
    static RpropFractionPrecision Precision(RpropPilotInput input, RpropPilotShot[] shots, int designIndex, CancellationToken ct)
    {
        double noiseSigma = input.IndependentNoiseSigmaPerSingleScan / Math.Sqrt(input.Scans);
        double denom = shots.Sum(s => Math.Pow(s.RestrictedSignal.Real - s.FreeSignal, 2));
        // A near-zero regressor sum, for example when every restricted signal equals its free
        // signal, makes the fraction unidentifiable, so all statistics are returned null.
        if (!double.IsFinite(denom) || denom < 1e-14)
            return new(null, null, null, null, null, 0, null, null, null, "not_identifiable_under_declared_model",
                "Unconstrained real-channel linear fraction fit; known echo baseline, fixed 1D reflecting slab geometry, exact D values, noiseless model and declared independent Gaussian scan noise. A response fraction, not concentration; excludes shared normalization, relaxation, geometry/gradient/calibration/model uncertainty.");
        double se = noiseSigma / Math.Sqrt(denom);
        // The 95% half-width is the two-sided normal quantile times the standard error.
        double z = 1.959963984540054 * se;
        // Each design gets its own seed offset so the two draw different noise streams, and the
        // fixed seed lets the replay in Validate reproduce the same numbers.
        var random = new Random(input.Seed + 104_729 * designIndex);
        double Normal()
        {
            // Box–Muller, where 1 − NextDouble lies in (0, 1] so Log never receives 0.
            double u = 1 - random.NextDouble(), v = 1 - random.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v);
        }
        double sumCost = 0, sumSq = 0; int covered = 0;
        for (int r = 0; r < input.CoverageReplicates; r++)
        {
            ct.ThrowIfCancellationRequested();
            double num = 0;
            // Only noise enters the estimate, so est is the fit error around a true offset of
            // zero, and coverage counts how often |est| falls within the half-width.
            foreach (var s in shots) num += (s.RestrictedSignal.Real - s.FreeSignal) * noiseSigma * Normal();
            double est = num / denom;
            sumCost += est; sumSq += est * est;
            if (Math.Abs(est) <= z) covered++;
        }
        double cov = (double)covered / input.CoverageReplicates, z2 = 1.959963984540054, n = input.CoverageReplicates;
        // A Wilson score interval for the coverage proportion. With 95 of 100 covered, the center
        // is 0.933 and the half-width 0.045, giving about [0.888, 0.978].
        double center = (cov + z2 * z2 / (2 * n)) / (1 + z2 * z2 / n);
        double half = z2 * Math.Sqrt(cov * (1 - cov) / n + z2 * z2 / (4 * n * n)) / (1 + z2 * z2 / n);
        return new RpropFractionPrecision(se, z, sumCost / n, Math.Sqrt(sumSq / n), covered,
            input.CoverageReplicates, cov, center - half,
            center + half,
            "conditional_simulation_only",
            "Unconstrained real-channel linear fraction fit; known echo baseline, fixed 1D reflecting slab geometry, exact D values, noiseless model and declared independent Gaussian scan noise. A response fraction, not concentration; excludes shared normalization, relaxation, geometry/gradient/calibration/model uncertainty.");
    }

    public static string Describe(RpropPilotResult result, string language = "es")
    {
        result.Validate();
        // Only "es" selects Spanish; any other language value produces English.
        bool es = language == "es";
        var c = CultureInfo.InvariantCulture;
        string L(string spanish, string english) => es ? spanish : english;
        // Numbers are formatted in the invariant culture with six significant digits, and a null
        // value prints as unknown in the chosen language.
        string N(double? value) => value?.ToString("G6", c) ?? L("desconocida", "unknown");
        var sb = new StringBuilder();
        sb.AppendLine(L("rPROP · piloto de difusión restringida · SIMULACIÓN EXPERIMENTAL", "rPROP · restricted-diffusion pilot · EXPERIMENTAL SIMULATION"));
        sb.AppendLine(L("Revisión: ", "Revision: ") + result.Revision);
        sb.AppendLine(L("Entrada SHA-256: ", "Input SHA-256: ") + result.InputHash);
        sb.AppendLine(L("Geometría propia: lámina cerrada 1D con paredes reflectantes; no es una resina validada ni el solver esférico de los autores.", "Own geometry: closed 1D slab with reflecting walls; neither a validated resin nor the authors' sphere solver."));
        sb.AppendLine("L = " + N(result.Input.SlabWidthMeters) + " m; D libre / restringida = " + N(result.Input.FreeDiffusionM2PerSecond) + " / " + N(result.Input.RestrictedDiffusionM2PerSecond) + " m²/s");
        sb.AppendLine(L("TE / TR: ", "TE / TR: ") + N(result.Input.EchoTimeSeconds) + " / " + N(result.Input.RepetitionSeconds) + " s; " + result.Input.Acquisitions + " × " + result.Input.Scans + L(" adquisiciones × scans", " acquisitions × scans"));
        sb.AppendLine(L("Mismo tiempo / TE / carga ∫G²dt real: ", "Matched time / TE / actual ∫G²dt load: ") + result.MatchedAcquisitionTime + " / " + result.MatchedEchoTime + " / " + result.MatchedActualGradientSquaredLoad);
        sb.AppendLine(L("Diagnóstico numérico: ", "Numerical diagnostic: ") + result.NumericalStatus + "; " + L("diferencia máxima de refinamiento = ", "maximum refinement difference = ") + N(result.MaximumNumericalRefinementDifference));
        sb.AppendLine(L("Refinamiento / σ del promedio: ", "Refinement / mean noise σ: ") + N(result.NumericalRefinementToMeanSigmaRatio) + L(". Para comparar debe ser ≤0.1 y superar también el umbral numérico declarado.", ". A comparison requires ≤0.1 and the declared numerical tolerance to pass."));
        foreach (var d in result.Designs)
        {
            var p = d.ConditionalFractionPrecision;
            sb.AppendLine();
            sb.AppendLine(d.Design);
            sb.AppendLine(d.Design == "ST" ? L("Onda finita sensible al desplazamiento. EAP sólo en el límite de pulsos estrechos.", "Finite displacement-sensitive waveform. EAP only in the narrow-pulse limit.") : L("Onda finita con q′=q. MPD sólo en el límite de primera onda larga, pulsos estrechos y poro cerrado.", "Finite q′=q waveform. MPD only in the long-first-lobe, narrow-pulse, closed-pore limit."));
            sb.AppendLine(L("Dentro de límites declarados: ", "Within declared limits: ") + d.WithinDeclaredLimits + "; G = " + N(d.MaximumGradientTeslaPerMeter) + " T/m; slew = " + N(d.MaximumSlewTeslaPerMeterPerSecond) + " T/m/s");
            sb.AppendLine(L("Respuesta final libre / magnitud restringida: ", "Final free response / restricted magnitude: ") + N(d.FreeTailFraction) + " / " + N(d.RestrictedTailMagnitude));
            sb.AppendLine(L("Fracción de RESPUESTA: σ condicional / semiancho 95 % = ", "RESPONSE fraction: conditional σ / 95% half-width = ") + N(p.StandardError) + " / " + N(p.IntervalHalfWidth95));
            sb.AppendLine(L("Cobertura simulada y Wilson 95 %: ", "Simulated coverage and Wilson 95%: ") + N(p.Coverage) + " [" + N(p.CoverageWilsonLower95) + ", " + N(p.CoverageWilsonUpper95) + "]; n=" + p.Replicates);
        }
        sb.AppendLine();
        // Build stores the decision in English, so DecisionText translates it here when Spanish is
        // selected.
        sb.AppendLine(L("Decisión: ", "Decision: ") + DecisionText(result.Decision, es));
        sb.AppendLine(L("Los intervalos están condicionados a D, anchura, geometría, línea base y ruido gaussiano independiente conocidos. No estiman concentración ni incertidumbre conjunta D/tamaño/fracción.", "Intervals condition on known D, width, geometry, baseline and independent Gaussian noise. They estimate neither concentration nor joint D/size/fraction uncertainty."));
        sb.AppendLine(L("Refinamiento conjunto de celdas y tiempo: diagnóstico, no cota rigurosa. La cobertura usa el mismo modelo discreto refinado como verdad; no incluye sesgo de geometría, relajación ni errores de calibración.", "Joint cell/time refinement is a diagnostic, not a rigorous bound. Coverage uses the same refined discrete model as truth; geometry/relaxation bias and calibration errors are excluded."));
        sb.AppendLine(L("b sólo describe el compartimento gaussiano libre; la respuesta restringida depende de toda la forma de onda. Mayor b no demuestra una mejora de DOSY libre.", "b describes only the free Gaussian compartment; the restricted response depends on the full waveform. Higher b is not proof of a free-DOSY improvement."));
        sb.AppendLine(L("Carga térmica: ∫G²dt es un indicador, no temperatura de bobina ni calentamiento RF. El simulador no autoriza adquirir y no exporta programas instrumentales.", "Thermal load: ∫G²dt is a proxy, not coil temperature or RF heating. The simulator permits no acquisition and exports no instrument pulse programs."));
        sb.AppendLine(L("Compatibilidad con ruido real: desconocida. Identificabilidad de la muestra: no establecida. Validación experimental: no establecida. TBO, KK2 y resultados aceptados permanecen intactos.", "Real-noise compatibility: unknown. Sample identifiability: not established. Experimental validation: not established. TBO, KK2 and accepted results remain untouched."));
        sb.AppendLine(L("Código propio; no se incorporó código upstream porque el commit inspeccionado no contiene LICENSE. Referencias:", "Own code; upstream code was not incorporated because the inspected commit contains no LICENSE. References:"));
        foreach (string r in result.References) sb.AppendLine(r);
        return sb.ToString();
    }

    /// <summary>
    /// Matches the English prefixes Build uses for its decisions. Any text starting with neither
    /// prefix gets the Spanish no-advantage sentence.
    /// </summary>
    static string DecisionText(string decision, bool es)
    {
        if (!es) return decision;
        if (decision.StartsWith("Do not compare", StringComparison.Ordinal))
            return "No comparar como diseño admisible y resuelto: fallaron los controles de límites/presupuesto o el refinamiento numérico. Conservar para revisión, no adquirir.";
        if (decision.StartsWith("In this declared", StringComparison.Ordinal))
            return "En esta mezcla de lámina cerrada, rPROP filtra mejor la respuesta libre y mejora la precisión condicional de la fracción a igual tiempo y carga real ∫G²dt. Merece un piloto instrumental específico de difusión restringida; no demuestra superioridad general ni en DOSY libre.";
        return "No se ha demostrado una ventaja conjunta de filtrado y precisión condicional en este caso de lámina a igual presupuesto. Mantener rPROP como observable exploratorio restringido; no promover sobre ST ni DOSY libre.";
    }
}
