/*
 * Checks and analyzes a measured grid of complex signals indexed by b and first moment a, then
 * saves the review with a bilingual report. Validate rejects malformed input, and Analyze calls it
 * before anything else. Each (Block, Waveform) group is then tested for rank one and for conjugate
 * symmetry, and waveforms are compared at a=0 anchors. Signal bounds on a D grid are computed only
 * when normalization, phase and noise are reviewed and the anchors pass further checks. Save
 * re-reads the source and refuses to write if it no longer matches the input.
 */
using System.IO;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using MathNet.Numerics.LinearAlgebra;

namespace PelbeTor.Core;

/// <summary>Native first analysis for a reviewed S(b,a) acquisition grid.</summary>
public static class FlowAcquisitionGrid
{
    /// <summary>
    /// Copies JsonDefaults.Options with case-insensitive property names; Save deserializes the
    /// source file with these options before comparing it to the input.
    /// </summary>
    public static JsonSerializerOptions ImportOptions { get; } = new(JsonDefaults.Options) { PropertyNameCaseInsensitive = true };
    public static void Validate(FlowGridInput? g)
    {
        // Rejects null input, any other schema, a blank signal or preparation, null entries, and
        // point counts outside 6 to 4096 inclusive.
        if (g is null || g.Schema != "resinatonce.ba-grid.v1" || string.IsNullOrWhiteSpace(g.Signal)
            || string.IsNullOrWhiteSpace(g.Preparation) || g.Points is null || g.Points.Length is < 6 or > 4096
            || g.Points.Any(static p => p is null)) throw new InvalidDataException("Expected a measured resinatonce.ba-grid.v1 dataset, one signal and preparation, 6–4096 points.");
        // Ids must be unique and non-blank; every numeric field must be finite, with b ≥ 0, sigma
        // > 0 and time ≥ 0. A row with b=0 and a nonzero first moment is rejected.
        if (g.Points.Select(p=>p.Id).Distinct().Count() != g.Points.Length
            || g.Points.Any(p => string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Waveform) || string.IsNullOrWhiteSpace(p.Block) || !double.IsFinite(p.BSecondsPerM2) || p.BSecondsPerM2 < 0
                || !double.IsFinite(p.FirstMomentSecondsPerM) || !double.IsFinite(p.Real) || !double.IsFinite(p.Imaginary) || !double.IsFinite(p.Sigma) || p.Sigma <= 0 || !double.IsFinite(p.TimeSeconds) || p.TimeSeconds < 0
                || (p.BSecondsPerM2 == 0 && p.FirstMomentSecondsPerM != 0))) throw new InvalidDataException("Invalid, duplicate or physically impossible grid rows. b=0 requires a=0.");
        // Encoding review is mandatory, and its source text must have at least 15 characters after
        // trimming.
        if (!g.EncodingReviewed || (g.EncodingSource?.Trim().Length ?? 0) < 15) throw new InvalidDataException("SI b/a require documented RF/coherence and gradient review; no proxy grid.");
        // Requires 0 < Dmin < Dfast < Dmax. For example, Dmin=0.1, Dfast=1 and Dmax=10 pass, while
        // a Dfast equal to either end fails.
        if (g.AxisSpacing is not ("log" or "linear") || !double.IsFinite(g.MinimumD) || !double.IsFinite(g.MaximumD) || g.MinimumD <= 0 || g.MaximumD <= g.MinimumD
            || g.Bins is < 16 or > 192 || !double.IsFinite(g.FastThresholdD) || g.FastThresholdD <= g.MinimumD || g.FastThresholdD >= g.MaximumD
            || !double.IsFinite(g.BandSigma) || g.BandSigma < 1 || g.BandSigma > 10) throw new InvalidDataException("Use finite 0<Dmin<Dfast<Dmax, 16–192 bins, and 1–10 sigma bands.");
        // The normalization and phase flags may be false, but if either is set, its source text
        // needs at least 15 trimmed characters.
        if ((g.NormalizationReviewed && (g.NormalizationSource?.Trim().Length ?? 0) < 15) || (g.PhaseReviewed && (g.PhaseSource?.Trim().Length ?? 0) < 15)) throw new InvalidDataException("Reviewed normalization/phase require independent documented controls.");
    }
    /// <summary>Full complex rank/null/PFG, then only compensated real-valued LP; no mass.</summary>
    public static FlowGridReview Analyze(FlowGridInput g, CancellationToken ct = default)
    {
        // Cancellation is checked here and again before each pair of linear programs.
        Validate(g); ct.ThrowIfCancellationRequested();
        var findings = new List<string>();
        var caveats = new List<string> { "operational_diagnostics_not_convection_specific", "rank_one_does_not_prove_independence", "anchors_cancel_constant_velocity_not_arbitrary_motion", "bounds_conditional_on_support_grid_encoding_normalization_and_bands", "signal_weights_not_molecular_fractions", "no_automatic_correction_or_mass" };
        var ranks = new List<double>(); var nulls = new List<double>(); var conj = new List<double>();
        // ds and anchors are only counted for the result; they are not used in the tests.
        var ds = g.Points.Select(p => p.BSecondsPerM2).Distinct().Order().ToArray(); var anchors = g.Points.Select(p => p.FirstMomentSecondsPerM).Distinct().Order().ToArray();
        foreach (var groupg in g.Points.GroupBy(p => (p.Block, p.Waveform))) {
            var xs = groupg.Select(p => p.BSecondsPerM2).Distinct().Order().ToArray(); var ys = groupg.Select(p => p.FirstMomentSecondsPerM).Distinct().Order().ToArray();
            // Repeated rows in the same (b, a) cell are averaged into one complex value.
            var cells = groupg.GroupBy(p => (p.BSecondsPerM2, p.FirstMomentSecondsPerM)).ToDictionary(c => c.Key, c => new Complex(c.Average(p => p.Real), c.Average(p => p.Imaginary)));
            // For each a>0 cell with a matching -a cell, this records |S(b,a) − conj(S(b,−a))|,
            // which is zero when the pair are conjugates. It runs before the completeness check,
            // so incomplete groups still contribute.
            foreach (var kv in cells.Where(p => p.Key.Item2 > 0)) if (cells.TryGetValue((kv.Key.Item1, -kv.Key.Item2), out var n)) conj.Add(Complex.Abs(kv.Value - Complex.Conjugate(n)));
            // The rank tests need a full rectangle; for example, 3 distinct b by 2 distinct a
            // values needs all 6 cells.
            if (xs.Length < 2 || ys.Length < 2 || cells.Count != xs.Length * ys.Length) { findings.Add("incomplete_grid_no_rank_test:" + groupg.Key); continue; }
            var m = Matrix<Complex>.Build.Dense(xs.Length, ys.Length, (i, j) => cells[(xs[i], ys[j])]);
            // The residual is sqrt(sum of squared trailing singular values / sum of all squares),
            // so it is 0 for an exact rank-one matrix. With singular values 4 and 3, it is
            // sqrt(9/25) = 0.6. The 1e-30 floor avoids dividing by zero for an all-zero matrix.
            var sv = m.Svd(false).S.Select(z => z.Magnitude).ToArray(); ranks.Add(Math.Sqrt(sv.Skip(1).Sum(v => v * v) / Math.Max(1e-30, sv.Sum(v => v * v))));
            // Takes the 2×2 determinant of each adjacent block of cells; every one is zero when
            // the matrix is rank one, and only the maximum is reported.
            for (var i = 1; i < xs.Length; i++) for (var j = 1; j < ys.Length; j++) nulls.Add(Complex.Abs(m[i, j] * m[i - 1, j - 1] - m[i - 1, j] * m[i, j - 1]));
        }
        var zero = g.Points.Where(p => p.FirstMomentSecondsPerM == 0).ToArray(); var pfg = new List<double>();
        // Within each (b, Block), each waveform's average is compared with the first waveform in
        // grouping order. A single waveform adds nothing, which triggers the missing-waveform
        // finding below.
        foreach (var anchor in zero.GroupBy(p => (p.BSecondsPerM2, p.Block))) {
            var waves = anchor.GroupBy(p => p.Waveform).Select(w => new Complex(w.Average(p => p.Real), w.Average(p => p.Imaginary))).ToArray();
            for (var i = 1; i < waves.Length; i++) pfg.Add(Complex.Abs(waves[i] - waves[0]));
        }
        if (!g.PhaseReviewed) findings.Add("phase_control_missing_polarity_and_anchor_interpretation_provisional");
        if (!g.NormalizationReviewed) findings.Add("independent_normalization_missing_no_distribution_bounds");
        if (!g.NoiseReviewed) findings.Add("noise_not_reviewed_no_distribution_bounds");
        // Anchors are counted by distinct b values, not by rows.
        if (zero.Select(p => p.BSecondsPerM2).Distinct().Count() < 6) findings.Add("insufficient_measured_compensated_anchors");
        if (pfg.Count == 0) findings.Add("second_compensated_waveform_missing");
        // Any repeated timestamp triggers this finding.
        if (g.Points.Select(p => p.TimeSeconds).Distinct().Count() < g.Points.Length) findings.Add("chronology_incomplete_or_simultaneous_points_review");
        findings.Add("review_chronology_and_repeated_controls_before_stationarity_claim");
        // Builds a D grid that includes both ends, spaced linearly or geometrically. For example,
        // 0.1 to 10 with 3 log bins gives 0.1, 1 and 10.
        var d = Enumerable.Range(0, g.Bins).Select(i => g.AxisSpacing == "linear" ? g.MinimumD + (g.MaximumD - g.MinimumD) * i / (g.Bins - 1) : Math.Exp(Math.Log(g.MinimumD) + Math.Log(g.MaximumD / g.MinimumD) * i / (g.Bins - 1))).ToArray();
        var bounds = new List<FlowBound>();
        // More than 256 anchor rows skips the bounds entirely. Otherwise, any anchor whose
        // imaginary part lies outside BandSigma·sigma blocks bounds before the LP branch is
        // reached.
        if (zero.Length > 256) findings.Add("too_many_anchors_for_bounded_LP_use_prespecified_subset");
        else if (g.NormalizationReviewed && g.PhaseReviewed && g.NoiseReviewed
            && zero.Select(p => p.BSecondsPerM2).Distinct().Count() >= 6
            && zero.Any(p => Math.Abs(p.Imaginary) > g.BandSigma * p.Sigma)) findings.Add("compensated_complex_residual_exceeds_band_no_bounds");
        else if (g.NormalizationReviewed && g.PhaseReviewed && g.NoiseReviewed
            && zero.Select(p => p.BSecondsPerM2).Distinct().Count() >= 6) {
            var a = new List<double[]>(); var b = new List<double>();
            // For each anchor, the modeled signal Σ w·exp(−b·1e-9·D) is kept within Real ±
            // BandSigma·sigma using two inequality rows, one upper and one negated.
            foreach (var p in zero) { var e = d.Select(x => Math.Exp(-p.BSecondsPerM2 * 1e-9 * x)).ToArray(); a.Add(e); b.Add(p.Real + g.BandSigma * p.Sigma); a.Add(e.Select(v => -v).ToArray()); b.Add(-p.Real + g.BandSigma * p.Sigma); }
            // Two opposite inequalities force the weights to sum to exactly 1.
            a.Add(Enumerable.Repeat(1.0, d.Length).ToArray()); b.Add(1); a.Add(Enumerable.Repeat(-1.0, d.Length).ToArray()); b.Add(-1);
            // One objective uses D as weights, giving the mean D. The other uses 0/1 weights above
            // FastThresholdD, giving the fast signal fraction.
            foreach (var (q, objective) in new[] { ("mean_signal_D_1e9", d), ("signal_fraction_D_above_threshold", d.Select(x => x > g.FastThresholdD ? 1.0 : 0).ToArray()) }) {
                ct.ThrowIfCancellationRequested();
                // The minimum is found by maximizing the negated objective, and is negated back
                // when the bound is stored.
                var low = FlowLinearBounds.Maximize(a.ToArray(), b.ToArray(), objective.Select(v => -v).ToArray(), ct); var high = FlowLinearBounds.Maximize(a.ToArray(), b.ToArray(), objective, ct);
                // If either solve returns null, all bounds are discarded so that no partial set is
                // reported.
                if (low is null || high is null) { findings.Add("anchor_feasible_set_empty_or_numerically_unresolved"); bounds.Clear(); break; }
                bounds.Add(new(q, -low.Value.Objective, high.Value.Objective, low.Value.Point, high.Value.Point));
            }
        }
        var status = bounds.Count > 0 ? "conditional_anchor_bounds_not_mass" : "diagnostic_only";
        // Rank residual and closure report their maxima, while the conjugate and waveform
        // differences report their RMS. Each is null when no value was collected.
        return new(status, findings.Distinct().ToArray(), zero.Length, ds.Length, anchors.Length, ranks.Count>0?ranks.Max():null, nulls.Count>0?nulls.Max():null, conj.Count>0?ConvectionDiagnostics.Rms(conj):null, pfg.Count>0?ConvectionDiagnostics.Rms(pfg):null, d, bounds.ToArray(), caveats.ToArray());
    }
    public static async Task<string> Save(FlowGridInput input, FlowGridReview review, string sourcePath, string root, CancellationToken ct = default)
    {
        // The same bytes are compared against the input and then hashed, so the stored hash
        // matches the content that was checked.
        var bytes = await File.ReadAllBytesAsync(sourcePath, ct);
        // Compares the file and the input after serializing both with the same options, so
        // formatting differences in the source file do not count as changes.
        if (JsonSerializer.Serialize(JsonSerializer.Deserialize<FlowGridInput>(bytes, ImportOptions), JsonDefaults.Options) != JsonSerializer.Serialize(input, JsonDefaults.Options)) throw new IOException("Grid source changed during review.");
        // A UTC timestamp plus a GUID keeps two saves made within the same second in separate
        // folders.
        var path=Path.Combine(root,"FlowGrid",DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(path);
        await File.WriteAllTextAsync(Path.Combine(path,"grid_review.json"),JsonSerializer.Serialize(new{source=sourcePath,hash=Convert.ToHexString(SHA256.HashData(bytes)),input,review},NativeAnalysisService.StateOptions),ct);
        // Both language texts are HTML-encoded before insertion into pre blocks.
        var html="<!doctype html><meta charset='utf-8'><title>ResinAtOnce · S(b,a)</title><style>body{font:16px system-ui;max-width:1000px;margin:40px auto;line-height:1.6}pre{white-space:pre-wrap}h1{color:#153e5c}</style><h1>S(b,a) · revisión / review</h1><p>Sin corrección molecular / No molecular correction.</p><pre>"+Html(Text(input,review,"es"))+"</pre><hr><pre>"+Html(Text(input,review,"en"))+"</pre>";
        await File.WriteAllTextAsync(Path.Combine(path,"report.html"),html,ct);return path;
    }
    /// <summary>
    /// Only "es" selects Spanish; any other lang value gives English.
    /// </summary>
    public static string Text(FlowGridInput g,FlowGridReview r,string lang){var es=lang=="es";
        // Numbers are formatted with G5 in the invariant culture, and null prints as unavailable
        // in the chosen language.
        string UB(string a,string b)=>es?a:b;string T(double? x)=>x is {} v?v.ToString("G5",CultureInfo.InvariantCulture):UB("no disponible","unavailable");
        string Q(string quantity)=>quantity=="mean_signal_D_1e9"?UB("D media ponderada por señal (10⁻⁹ m²/s)","Signal-weighted mean D (10⁻⁹ m²/s)"):UB("Fracción de señal con D > ","Signal fraction with D > ")+T(g.FastThresholdD)+" ×10⁻⁹ m²/s";
        // Findings codes are turned into text by FlowResearchText.Label with the same lang.
        string B(FlowBound b)=>Q(b.Quantity)+": ["+T(b.Minimum)+", "+T(b.Maximum)+"]";string F(string f)=>FlowResearchText.Label(f,lang);
        return g.Signal+" · "+g.Preparation+"\n"+(r.Bounds.Length>0?UB("Resultado: límites condicionales de señal; no masa molecular.","Result: conditional signal bounds; not molecular mass."):UB("Resultado: diagnóstico disponible; faltan requisitos para acotar la distribución.","Result: diagnostics available; distribution bounds require further evidence."))+"\n"+UB("Anclas medidas a=0: ","Measured a=0 anchors: ")+r.Anchors+"\n"+UB("Residuo relativo rango 1: ","Rank-one relative residual: ")+T(r.RankOneRelativeResidual)+"; "+UB("cierre máximo: ","maximum closure: ")+T(r.MaximumClosure)+"\n"+UB("RMSE polaridades / formas compensadas: ","Polarity / compensated-waveform RMSE: ")+T(r.PolarityRmse)+" / "+T(r.WaveformRmse)+"\n\n"+string.Join("\n",r.Bounds.Select(B))+"\n\n"+UB("Límites condicionales al soporte, malla, calibración, normalización y bandas elegidas; no son intervalos de confianza ni fracciones moleculares. No se aprueba masa ni distribución final.","Bounds conditional on support, grid, calibration, normalization and chosen bands; not confidence intervals or molecular fractions. No final mass or distribution is approved.")+"\n\n"+string.Join("\n",r.Findings.Select(F));}
    internal static string Html(string value) => System.Net.WebUtility.HtmlEncode(value);
}
