/*
 * Integrates a one-dimensional gradient waveform along its coherence path into a b-value, the
 * terminal and peak q, areas, moments and slew and step flags, and also checks and renders
 * gradient design simulation results. Integrate first calls ValidateWaveform. It then cuts the
 * echo time at every segment boundary and RF event, applies the events that fall at the start of
 * each piece to the running coherence sign, and integrates that piece exactly. ValidateResult
 * checks structure and flags before it recomputes the integrity hash. Describe turns a result into
 * English or Spanish lines of text.
 */
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>The declared design question of a gradient simulation.</summary>
public sealed record GradientDesignRequest;

/// <summary>One simulated noisy acquisition and its fit.</summary>
public sealed record GradientSimulationTrial;

/// <summary>
/// Integrates physical gradient waveforms along their coherence path: q(t) = γ∫s(t)G(t)dt and
/// b = ∫q(t)²dt, with s the coherence sign that refocusing, storage and recall pulses set.
/// </summary>
public static class GradientDesign
{
    /// <summary>
    /// Throws ArgumentException at the first broken rule. The tolerance of 1e-12 on the echo-time
    /// end and of 1e-15 on overlap absorbs rounding in times that were computed elsewhere.
    /// </summary>
    public static void ValidateWaveform(GradientWaveform waveform)
    {
        if (waveform is null) throw new ArgumentException("Missing gradient waveform.");
        bool Finite(double v) => double.IsFinite(v);
        if (string.IsNullOrWhiteSpace(waveform.Id) || waveform.Id.Length > 256 || waveform.Axis != "collinear-1d"
            || !Finite(waveform.GammaRadiansPerSecondTesla) || waveform.GammaRadiansPerSecondTesla <= 0
            || !Finite(waveform.EchoTimeSeconds) || waveform.EchoTimeSeconds <= 0 || waveform.EchoTimeSeconds > 10
            || waveform.InitialCoherenceSign is not (1 or -1) || waveform.Segments is null || waveform.RfEvents is null
            || waveform.Segments.Length > 10_000 || waveform.RfEvents.Length > 64)
            throw new ArgumentException("A waveform needs an id, a collinear axis, positive γ and echo time, and a ±1 initial coherence.");
        double previousEnd = 0;
        // Sorting by start lets each segment be compared only with the previous end, whatever the
        // input order. For example, [0, 1 ms] followed by [0.5 ms, 2 ms] fails because 0.5 ms is
        // less than 1 ms.
        foreach (var s in waveform.Segments.OrderBy(s => s.StartSeconds))
        {
            if (s is null || !Finite(s.StartSeconds) || !Finite(s.EndSeconds) || !Finite(s.StartTeslaPerMeter) || !Finite(s.EndTeslaPerMeter)
                || s.StartSeconds < 0 || s.EndSeconds < s.StartSeconds || s.EndSeconds > waveform.EchoTimeSeconds * (1 + 1e-12)
                || s.StartSeconds < previousEnd - 1e-15)
                throw new ArgumentException("Gradient segments must be finite, ordered, non-overlapping and inside the echo time.");
            previousEnd = s.EndSeconds;
        }
        // The event kind is only required to be non-blank here; a kind that Integrate's switch
        // does not name passes and leaves the coherence sign unchanged.
        if (waveform.RfEvents.Any(e => e is null || !Finite(e.TimeSeconds) || e.TimeSeconds < 0 || e.TimeSeconds > waveform.EchoTimeSeconds
                || e.RecallCoherenceSign is not (1 or -1) || string.IsNullOrWhiteSpace(e.Kind)))
            throw new ArgumentException("RF events must lie inside the echo time with a kind and a ±1 recall sign.");
    }

    public static GradientWaveformSummary Integrate(GradientWaveform waveform, CancellationToken ct)
    {
        ValidateWaveform(waveform);
        double te = waveform.EchoTimeSeconds, gamma = waveform.GammaRadiansPerSecondTesla;
        var segments = waveform.Segments.OrderBy(s => s.StartSeconds).ToArray();
        var events = waveform.RfEvents.OrderBy(e => e.TimeSeconds).ToArray();
        // The SortedSet merges boundaries that coincide. Segment ends are clamped to te because
        // validation lets them exceed it by a relative 1e-12.
        var cuts = new SortedSet<double> { 0, te };
        foreach (var s in segments) { cuts.Add(s.StartSeconds); cuts.Add(Math.Min(te, s.EndSeconds)); }
        foreach (var e in events) cuts.Add(e.TimeSeconds);
        var times = cuts.ToArray();
        // sign multiplies every gradient's effect on q. stored holds the sign saved by a storage
        // pulse and starts at the initial sign, so a recall without an earlier store uses that
        // sign.
        int sign = waveform.InitialCoherenceSign, stored = waveform.InitialCoherenceSign, nextEvent = 0;
        double q = 0, b = 0, peakQ = 0, coherence = 0, physicalArea = 0, effectiveArea = 0, firstMoment = 0, squared = 0, on = 0, maxG = 0;
        var pieces = new List<GradientEffectivePiece>();
        // Three-point Gauss-Legendre is exact for the quartic q² on a linear-gradient piece.
        double[] nodes = [-Math.Sqrt(0.6), 0, Math.Sqrt(0.6)], nodeWeights = [5d / 9, 8d / 9, 5d / 9];
        for (int i = 0; i + 1 < times.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            double t0 = times[i], t1 = times[i + 1], dt = t1 - t0;
            // Every event at or before t0 is applied before the piece that starts at t0, so an
            // event placed on a cut governs the piece that follows it.
            while (nextEvent < events.Length && events[nextEvent].TimeSeconds <= t0)
            {
                var e = events[nextEvent++];
                switch (e.Kind.ToLowerInvariant())
                {
                    // For example, sign 1 with recall sign 1 becomes -1, while recall sign -1
                    // keeps it at 1.
                    case "refocus" or "refocusing" or "inversion": sign = -sign * e.RecallCoherenceSign; break;
                    // While stored, sign is 0: q stays frozen and gradients add nothing to it, but
                    // b keeps accumulating the constant q².
                    case "store" or "storage": stored = sign; sign = 0; break;
                    case "recall": sign = -stored * e.RecallCoherenceSign; break;
                }
            }
            if (dt <= 0) continue;
            // Every segment boundary is a cut, so a segment covers a whole piece or none of it.
            // Zero-length segments are excluded, and a piece with no covering segment has zero
            // gradient.
            var segment = segments.FirstOrDefault(s => s.StartSeconds <= t0 && s.EndSeconds >= t1 && s.EndSeconds > s.StartSeconds);
            double g0 = segment is null ? 0 : At(segment, t0), g1 = segment is null ? 0 : At(segment, t1);
            double slope = (g1 - g0) / dt;
            pieces.Add(new GradientEffectivePiece(t0, t1, g0, g1, sign, q));
            // The three nodes map from [-1, 1] to [0, dt]. q is quadratic in tau within the piece,
            // so q² is quartic and this quadrature sums it exactly.
            for (int k = 0; k < 3; k++)
            {
                double tau = dt / 2 * (nodes[k] + 1);
                // This is q at the piece start plus the integral of the linear gradient from 0 to
                // tau.
                double qt = q + sign * gamma * (g0 * tau + slope * tau * tau / 2);
                b += nodeWeights[k] * dt / 2 * qt * qt;
                peakQ = Math.Max(peakQ, Math.Abs(qt));
            }
            double area = (g0 + g1) / 2 * dt;
            physicalArea += area;
            effectiveArea += sign * area;
            // This is the exact integral of t·G(t) over a linear piece. With t0 = 0, the slope
            // term reduces to t1³/3, which matches the integral of t² from 0 to t1.
            firstMoment += sign * (g0 * (t1 * t1 - t0 * t0) / 2 + slope * (Math.Pow(t1 - t0, 2) * (2 * t1 + t0) / 6 - 0));
            // This is the exact integral of G² for a linear G. For example, g0 = 0, g1 = 1 and dt
            // = 1 give 1/3.
            squared += dt * (g0 * g0 + g0 * g1 + g1 * g1) / 3;
            if (g0 != 0 || g1 != 0) on += dt;
            maxG = Math.Max(maxG, Math.Max(Math.Abs(g0), Math.Abs(g1)));
            // A zero signed-time integral means a static field offset dephases and rephases
            // equally, which sets StaticOffsetRefocused below.
            coherence += sign * dt;
            // q advances only after the quadrature, so the nodes build on q at the start of the
            // piece.
            q += sign * gamma * area;
            peakQ = Math.Max(peakQ, Math.Abs(q));
        }
        // Slew comes only from segments with duration; zero-length segments are handled as steps.
        double slew = segments.Where(s => s.EndSeconds > s.StartSeconds)
            .Select(s => Math.Abs(s.EndTeslaPerMeter - s.StartTeslaPerMeter) / (s.EndSeconds - s.StartSeconds)).DefaultIfEmpty(0).Max();
        bool steps = segments.Any(s => s.EndSeconds == s.StartSeconds && s.StartTeslaPerMeter != s.EndTeslaPerMeter);
        // This walks the segments in start order. After a gap the gradient counts as zero, and any
        // segment whose start differs from the preceding level, within a tolerance scaled by maxG,
        // is a jump. For example, a segment that starts at 0.05 T/m right after a gap sets steps.
        double level = 0, last = 0;
        foreach (var s in segments)
        {
            if (s.StartSeconds > last + 1e-15) level = 0;
            if (Math.Abs(s.StartTeslaPerMeter - level) > 1e-12 * Math.Max(1, maxG)) steps = true;
            level = s.EndTeslaPerMeter; last = s.EndSeconds;
        }
        // A gradient that is still on after the last segment counts as a step down to zero.
        if (Math.Abs(level) > 1e-12 * Math.Max(1, maxG)) steps = true;
        // The 1e-300 floor makes an all-zero waveform, with q and peakQ both 0, count as balanced.
        bool balanced = Math.Abs(q) <= 1e-6 * Math.Max(peakQ, 1e-300);
        var limitations = new List<string> { "Ideal coherence path and exact waveform; eddy currents, background gradients and pulse imperfections are not modelled." };
        if (steps) limitations.Add("The waveform holds instantaneous gradient steps; real slew limits will change it.");
        if (!balanced) limitations.Add("The effective gradient area does not return to zero: no echo forms at the echo time.");
        return new GradientWaveformSummary
        {
            WaveformHash = waveform.Fingerprint, EchoTimeSeconds = te, GammaRadiansPerSecondTesla = gamma, BSi = b,
            TerminalQRadiansPerMeter = q, PeakAbsoluteQ = peakQ, EchoBalanced = balanced, CoherenceTimeIntegralSeconds = coherence,
            StaticOffsetRefocused = Math.Abs(coherence) <= 1e-9 * te, PhysicalAreaTeslaSecondPerMeter = physicalArea,
            EffectiveAreaTeslaSecondPerMeter = effectiveArea, EffectiveFirstMomentTeslaSecondSquaredPerMeter = firstMoment,
            PhysicalGradientSquaredIntegralTeslaSquaredSecondPerMeterSquared = squared, GradientOnSeconds = on,
            MaximumAbsoluteGradientTeslaPerMeter = maxG, MaximumFiniteSlewTeslaPerMeterPerSecond = slew, HasGradientSteps = steps,
            EffectivePieces = pieces.ToArray(), Limitations = limitations.ToArray()
        };
    }

    /// <summary>
    /// A zero-length segment yields its end value; otherwise the value is interpolated linearly.
    /// Integrate only calls this with times inside a covering segment.
    /// </summary>
    static double At(GradientSegment s, double t) => s.EndSeconds == s.StartSeconds ? s.EndTeslaPerMeter
        : s.StartTeslaPerMeter + (s.EndTeslaPerMeter - s.StartTeslaPerMeter) * (t - s.StartSeconds) / (s.EndSeconds - s.StartSeconds);

    /// <summary>
    /// A simulation result stays simulation-only, needs review, may not run on an instrument, and
    /// its integrity hash must cover its content.
    /// </summary>
    public static void ValidateResult(GradientDesignResult result, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The revision must be a 32-hex-digit Guid with no hyphens, because of the "N" format. All
        // three hashes must pass IsHash, and the three flags must read simulation-only,
        // review-required and not instrument-executable.
        if (result is null || result.Schema != "pelbetor.gradient-design.result.v1" || !Guid.TryParseExact(result.Revision, "N", out _)
            || result.CreatedUtc == default || !ScientificExchange.IsHash(result.EngineHash) || !ScientificExchange.IsHash(result.InputHash)
            || !ScientificExchange.IsHash(result.IntegrityHash) || result.Input is null || result.Designs is null || result.Comparisons is null
            || result.Limitations is null || !result.SimulationOnly || !result.RequiresReview || result.InstrumentExecutionPermitted)
            throw new InvalidDataException("Invalid gradient design simulation: schema, hashes or simulation-only flags.");
        foreach (var design in result.Designs)
        {
            ct.ThrowIfCancellationRequested();
            // Each design needs matching lengths of b values and expected signals, finite
            // non-negative b values and finite signals.
            if (design is null || string.IsNullOrWhiteSpace(design.DesignId) || design.BSi is null || design.ExpectedSignal is null
                || design.BSi.Length != design.ExpectedSignal.Length || design.BSi.Any(v => !double.IsFinite(v) || v < 0)
                || design.ExpectedSignal.Any(v => !double.IsFinite(v)) || design.Waveforms is null || design.Precision is null)
                throw new InvalidDataException("Invalid gradient design evaluation.");
        }
        // The hash is recomputed over a copy with IntegrityHash blanked and compared
        // case-insensitively, so any change to a field after hashing fails. This runs last, after
        // the cheaper structural checks.
        if (!string.Equals(ScientificReliability.Hash(result with { IntegrityHash = "" }), result.IntegrityHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Gradient design simulation content differs from its integrity hash.");
    }

    public static string Describe(GradientDesignResult result, string language)
    {
        // Only the exact string "es" selects Spanish; any other value gives English.
        bool es = language == "es";
        var c = CultureInfo.InvariantCulture;
        var lines = new List<string>
        {
            (es ? "Simulación de diseño de gradientes (sólo simulación; no ejecutable en el equipo). Motor: " : "Gradient design simulation (simulation only; not executable on the instrument). Engine: ") + result.Engine,
            (es ? "Revisión: " : "Revision: ") + result.Revision + " · SHA-256 " + result.IntegrityHash
        };
        // The b range is omitted when a design has no b values, and u(D) appears only when the
        // Fisher uncertainty is present. Numbers use the invariant culture in either language.
        foreach (var d in result.Designs)
            lines.Add(d.DesignId + ": " + d.BSi.Length.ToString(c) + (es ? " valores b, " : " b values, ")
                + (d.BSi.Length > 0 ? "b " + d.BSi.Min().ToString("G4", c) + "–" + d.BSi.Max().ToString("G4", c) + " s/m², " : "")
                + (es ? "tiempo " : "time ") + d.RequiredSeconds.ToString("G4", c) + " s, "
                + (d.WithinDeclaredLimits ? (es ? "dentro de límites" : "within limits") : (es ? "fuera de límites: " : "outside limits: ") + string.Join(", ", d.FailedControls))
                + (d.Precision.FisherStandardUncertaintyDiffusionSquareMeterPerSecond is double u ? ", u(D) " + u.ToString("G3", c) + " m²/s" : ""));
        foreach (var comparison in result.Comparisons)
            lines.Add(comparison.FirstId + " / " + comparison.SecondId + ": " + comparison.Decision
                + (comparison.PredictedStandardUncertaintyRatioFirstOverSecond is double r ? " (" + r.ToString("G4", c) + ")" : ""));
        // The limitations are appended verbatim, untranslated.
        lines.AddRange(result.Limitations);
        return string.Join("\n", lines);
    }
}
