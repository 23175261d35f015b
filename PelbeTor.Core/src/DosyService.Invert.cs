/*
 * Inverts screened DOSY attenuation columns into a diffusion map. Columns are routed by the
 * attenuation screen: continuous columns go to RunBlockAsync as one block, and discrete candidates
 * go to a separate limited-method block. Results land in map.Weights, laid out column by column
 * with the bin count as stride. The signed-v2.2 path returns before any screening. With automatic
 * support, the continuous block is rerun while the planner asks for a regrid, and the support
 * preflight is redone each time. ReadWeights, SolverText and SolverNumber parse the engine
 * outputs.
 */
using System.Globalization;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed partial class DosyService
{
    /// <summary>
    /// Screens every attenuation column, then inverts the continuous columns as one block with the
    /// selected engine (native, MATLAB or Python through RunBlockAsync) and the discrete candidates
    /// with the limited method; the weights are deposited on the measured D axis in the map
    /// (Weights[column · bins + bin]). signed-v2.2 keeps its own training-only preparation. With
    /// automatic support the block is rerun on the regridded axis until the planner seals its review.
    /// Masked, reference and omitted columns keep zero weights and stay excluded.
    /// </summary>
    internal static async Task InvertScreenedAsync(DosyMapResult map, string core, IProgress<string>? progress, CancellationToken ct)
    {
        var o = map.Options; int p = map.Ppm.Length;
        // checked makes an oversized bins × columns product throw instead of wrapping to a
        // wrong-size array.
        map.MeasuredD = o.DiffusionAxis(); map.Weights = new double[checked(map.MeasuredD.Length * p)];
        var started = System.Diagnostics.Stopwatch.StartNew();
        if (o.IsSignedV22Mf)
        {
            InversionSupportPreflight.RequireSupportedMapProtocol(o);
            var prepared = DosySignedV22.Prepare(map, ct);
            // The native signed path writes the map itself and ends here, so the block and
            // reference-file steps below apply only to external engines.
            if (o.Engine == "native") { DosySignedV22.Calculate(map, prepared, progress, ct); return; }
            var selected = prepared.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
            // An empty selection stops the run rather than returning an all-zero map.
            if (selected.Length == 0) throw new InvalidOperationException("No frequencies in the training-only/predeclared signal mask. Review the mask and independent sigma; no empty result is fabricated.");
            string referenceBlock = Path.Combine(map.Folder, "block_signed_v22");
            await RunBlockAsync(map, selected, o, referenceBlock, core, progress, ct);
            var fit = await DosySignedV22Reference.ReadAsync(Path.Combine(referenceBlock, "signed_v22_fit.json"), map.BValuesSi, o, ct);
            DosySignedV22.Deposit(map, fit, prepared, selected);
            return;
        }
        var policy = o.Attenuation ?? new DosyAttenuationOptions();
        var quality = DosyAttenuationScreen.Analyze(map, policy, ct);
        // A non-masked column is rerouted to "reference" when its ppm lies within 0.08 ppm of any
        // reference row whose ChemicalShiftPpm parses. Parsing uses the invariant culture, so a
        // value like "1.5" reads the same under any locale. The prior route and reason are kept
        // for the report.
        if (o.SeparateReferenceRegions)
            foreach (var c in quality.Columns.Where(c => c.Route != "masked" && map.ReferenceDiagnostics.Any(row => row.TryGetValue("ChemicalShiftPpm", out var s)
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var shift) && Math.Abs(map.Ppm[c.Index] - shift) <= .08)))
            { c.BeforeReferenceRoute = c.Route; c.BeforeReferenceReason = c.Reason; c.Route = "reference"; c.Reason = "reference_separate"; }
        // The planner exists only when AutomaticSupport is set; every later review step is skipped
        // when it is null.
        var review = o.AutomaticSupport is null ? null : AdaptiveDiffusionSupportPlanner.Start(map, quality, ct: ct);
        // The preflight describes the D axis the block is inverted on, so it is taken again after each regrid.
        void Preflight()
        {
            if (o.SupportPolicy is null) return;
            map.SupportPreflight = InversionSupportPreflight.FromScreening(map, quality, ct);
            InversionSupportPreflight.Require(map.SupportPreflight);
        }
        // Applying the planner first means the first preflight and block already see the regridded
        // axis.
        if (review is not null) AdaptiveDiffusionSupportPlanner.Apply(map, review, ct);
        Preflight();
        int[] continuous = quality.Columns.Where(c => c.Route == "continuous").Select(c => c.Index).ToArray();
        if (continuous.Length > 0)
        {
            // The loop has no bound of its own. It ends only when ObserveMap returns false or
            // something throws.
            for (int attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Each attempt gets its own folder (block_continuous, block_continuous_1, …), so
                // earlier outputs are not overwritten.
                string block = Path.Combine(map.Folder, "block_continuous" + (attempt == 0 ? "" : "_" + attempt.ToString(CultureInfo.InvariantCulture)));
                var solver = await RunBlockAsync(map, continuous, map.Options, block, core, progress, ct);
                // The bin count is read on every attempt because Apply may change MeasuredD
                // between attempts.
                int n = map.MeasuredD.Length;
                var weights = ReadWeights(Path.Combine(block, "map.bin"), n * continuous.Length);
                string status = SolverText(solver, "status") ?? "unknown";
                // The lambda exposes the block's weights to the planner as (column k, bin d) →
                // weights[k·n + d] without copying them into the map.
                if (review is not null && AdaptiveDiffusionSupportPlanner.ObserveMap(review, map, continuous, (k, d) => weights[k * n + d], status, ct))
                {
                    AdaptiveDiffusionSupportPlanner.Apply(map, review, ct); Preflight();
                    continue;
                }
                // Block column k holds n consecutive weights; they are copied to the map slice
                // that starts at the column's real index times n.
                for (int k = 0; k < continuous.Length; k++) Array.Copy(weights, k * n, map.Weights, continuous[k] * n, n);
                map.SolverStatus = status;
                // A missing or non-numeric relativeResidual becomes NaN; rank and λS become null
                // in the same case.
                map.RelativeResidual = SolverNumber(solver, "relativeResidual") ?? double.NaN;
                map.SelectedRank = solver.TryGetProperty("selectedRank", out var rank) && rank.ValueKind == JsonValueKind.Number ? rank.GetInt32() : null;
                map.SelectedLambdaS = SolverNumber(solver, "selectedLambdaS");
                map.SolverDetails = solver.GetRawText();
                break;
            }
        }
        else map.SolverStatus = "no_continuous_columns";
        // Discrete inversion runs even when there were no continuous columns, so candidates are
        // always resolved to discrete or omitted.
        await InvertDiscreteAsync(map, quality, policy, core, progress, ct);
        map.Attenuation = quality;
        // Exclusion is taken from the final screen, after discrete routing has updated the
        // columns.
        map.Excluded = quality.Columns.Select(c => !c.Included).ToArray();
        map.ElapsedSeconds = started.Elapsed.TotalSeconds;
        if (review is not null) { map.AutomaticSupportReview = review; review.BindMap(map); }
    }

    /// <summary>
    /// Discrete candidates are fitted together with the limited method (RAI-S/DOME-S, fixed
    /// 0.1–15 ×10⁻⁹ m²/s protocol). Accepted columns become "discrete" with their rates and
    /// amplitudes deposited on the two nearest map bins; the rest are omitted with the reason.
    /// </summary>
    private static async Task InvertDiscreteAsync(DosyMapResult map, DosyAttenuationReport quality, DosyAttenuationOptions policy, string core, IProgress<string>? progress, CancellationToken ct)
    {
        var candidates = quality.Columns.Where(c => c.Route == "discrete_candidate").ToArray();
        if (candidates.Length == 0) return;
        void Omit(string reason) { foreach (var c in candidates) { c.Route = "omitted"; c.Reason = reason; } }
        // Fewer than 12 distinct b values omits every candidate without calling any engine.
        if (map.BValuesSi.Distinct().Count() < 12) { Omit("discrete_b_coverage"); return; }
        if (candidates.Length > policy.MaximumDiscreteRegions) { Omit("region_limit"); return; }
        // Cloning keeps these overrides out of the map's own options.
        var o = AnalysisRunner.Clone(map.Options);
        o.Algorithm = policy.LimitedMethod; o.MinimumD = .1; o.MaximumD = 15; o.Bins = Math.Clamp(o.Bins, 256, 512);
        o.MaxIterations = Math.Clamp(o.MaxIterations, 10, 1000); o.AutomaticSupport = null; o.SupportPolicy = null; o.ApiGridSettings = null; o.MfProtocol = "legacy-v1";
        string block = Path.Combine(map.Folder, "block_discrete");
        // Validate sits inside the try, so options it rejects are also reported as
        // discrete_engine_failed; cancellation is still rethrown.
        try { o.Validate(); await RunBlockAsync(map, candidates.Select(c => c.Index).ToArray(), o, block, core, progress, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            progress?.Report("Discrete: " + ex.Message);
            Omit("discrete_engine_failed"); return;
        }
        string acceptance = Path.Combine(block, "column_acceptance.json");
        if (!File.Exists(acceptance)) { Omit("discrete_engine_failed"); return; }
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(acceptance, ct));
        var root = document.RootElement;
        // Rates are multiplied by 1e9 to match the ×10⁻⁹ m²/s units of the axis. Amplitudes are
        // indexed [component][candidate].
        double[] rates = root.GetProperty("rates").EnumerateArray().Select(v => v.GetDouble() * 1e9).ToArray();
        double[][] amplitudes = root.GetProperty("amplitudes").EnumerateArray().Select(r => r.EnumerateArray().Select(v => v.GetDouble()).ToArray()).ToArray();
        bool[] accepted = root.GetProperty("accepted").EnumerateArray().Select(v => v.GetBoolean()).ToArray();
        double[] axis = map.MeasuredD; int n = axis.Length;
        for (int k = 0; k < candidates.Length; k++)
        {
            var c = candidates[k];
            // A component counts only with a positive amplitude and a finite positive rate. A
            // column accepted by the engine with no such component is still rejected.
            var present = Enumerable.Range(0, rates.Length).Where(i => amplitudes[i][k] > 0 && rates[i] > 0 && double.IsFinite(rates[i])).ToArray();
            if (!accepted[k] || present.Length == 0) { c.Route = "omitted"; c.Reason = "discrete_rejected"; continue; }
            c.Route = "discrete"; c.Reason = "discrete_accepted";
            c.DiscreteD = present.Select(i => rates[i]).ToArray(); c.DiscreteAmplitudes = present.Select(i => amplitudes[i][k]).ToArray();
            foreach (int i in present)
            {
                // The amplitude is shared between the two neighbouring bins by log position, so
                // the column total is kept; rates outside the axis go to its end bins.
                int r = Math.Clamp(Array.FindIndex(axis, x => x >= rates[i]) is var f && f < 0 ? n - 1 : f, 1, n - 1), l = r - 1;
                // For rate 3, u = ln1.5/ln2 ≈ 0.585, so bin 1 gets 0.415 and bin 2 gets 0.585 of
                // the amplitude. Out-of-axis rates clamp u to 0 or 1, placing everything on the
                // end bin. Several components add into the same bins via +=.
                double u = Math.Clamp(Math.Log(rates[i] / axis[l]) / Math.Log(axis[r] / axis[l]), 0, 1);
                map.Weights[c.Index * n + l] += (1 - u) * amplitudes[i][k]; map.Weights[c.Index * n + r] += u * amplitudes[i][k];
            }
        }
    }

    private static double[] ReadWeights(string path, int count)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        // The file must hold exactly count doubles at 8 bytes each; a size mismatch means a
        // different D axis or column count.
        if (reader.BaseStream.Length != 8L * count) throw new InvalidDataException("DOSY engine map.bin has the wrong size.");
        var values = new double[count];
        for (int i = 0; i < count; i++) values[i] = reader.ReadDouble();
        // NaN, infinite or negative weights reject the whole file.
        if (values.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException("DOSY engine returned invalid weights.");
        return values;
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string.
    /// </summary>
    private static string? SolverText(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON number.
    /// </summary>
    private static double? SolverNumber(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
