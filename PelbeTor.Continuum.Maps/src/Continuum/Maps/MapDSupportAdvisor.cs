/*
 * Proposes a per-ramp range of diffusion coefficients D from measured signal decay over the b
 * values, and keeps that proposal tamper-evident with hashes. Propose checks each selected ramp
 * against its archived raw snapshot, builds a processed frame and calls Estimate. Estimate sets an
 * operator interval from the b sampling alone and widens it only by log-linear slopes that pass
 * quality checks on reviewed columns. ValidatePlan re-checks the stored proposal against the plan
 * and recomputes its hashes. Effective then re-runs Estimate and uses the stored bounds only if
 * the result still hashes the same.
 */
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;

namespace PelbeTor.Continuum.Maps;

/// <summary>Conservative automatic proposal of physical b-unit D support from measured single-ramp signed rows.</summary>
public static class MapDSupportAdvisor
{
    /// <summary>
    /// ValidatePlan rejects any stored proposal whose Protocol differs from this exact string.
    /// </summary>
    public const string Protocol = "continuum-measured-b-multisignal-support-v1";

    public static string PreprocessingHash(MapPlan plan) => BatchJson.Hash(plan.Preprocessing);
    /// <summary>
    /// Covers the b values, ppm axis, bin edges and acquired cells, so any change to the measured
    /// inputs changes the hash.
    /// </summary>
    public static string InputHash(MapFrame frame) => BatchJson.Hash(new { frame.BValues, frame.PpmAxis, frame.PpmEdges, frame.Acquired });
    /// <summary>
    /// The hash is taken with BoundHash emptied, and ValidatePlan recomputes it the same way, so
    /// any later edit to a sealed range is detected.
    /// </summary>
    private static MapSupportRange Seal(MapSupportRange r) => r with { BoundHash = BatchJson.Hash(r with { BoundHash = "" }) };
    /// <summary>
    /// Accepts only 64 hex characters, the length of a SHA-256 hex digest.
    /// </summary>
    private static bool Hash(string h) => h is { Length: 64 } && h.All(Uri.IsHexDigit);
    /// <summary>
    /// Divides by the largest magnitude before summing so large values cannot overflow, then scales
    /// back; for [2, 4] it gives (0.5 + 1) / 2 * 4 = 3, and an all-zero input gives 0.
    /// </summary>
    private static double Mean(IEnumerable<double> values) { var a = values.ToArray(); var scale = a.Max(Math.Abs); return scale == 0 ? 0 : a.Sum(v => v / scale) / a.Length * scale; }

    /// <summary>Propose D from positive signed ratios on reviewed sample-window columns; no mass target or absolute intensity threshold is used.</summary>
    public static MapSupportRange Estimate(BatchMember member, MapFrame frame)
    {
        ArgumentNullException.ThrowIfNull(member); ArgumentNullException.ThrowIfNull(frame);
        var b = frame.BValues;
        // Four distinct non-negative b values ensure at least three are positive, which the
        // smallest-positive lookup below relies on; b must also equal the member's own b list in
        // the same order.
        if (b == null || b.Length is < 4 or > 512 || b.Any(x => !double.IsFinite(x) || x < 0) || b.Distinct().Count() < 4 || !b.SequenceEqual(member.BValues) ||
            frame.PpmAxis == null || frame.PpmAxis.Length is < 1 or > 256 || frame.PpmAxis.Any(x => !double.IsFinite(x)) ||
            frame.Acquired == null || frame.Acquired.Length != b.Length || frame.Acquired.Any(row => row == null || row.Length != frame.PpmAxis.Length || row.Any(v => !double.IsFinite(v))) ||
            frame.PpmEdges == null || frame.PpmEdges.Length != frame.PpmAxis.Length + 1 || frame.PpmEdges.Any(v => !double.IsFinite(v)) || frame.PpmEdges.Zip(frame.PpmEdges.Skip(1)).Any(p => p.Second <= p.First) ||
            member.SignalWindows == null || member.SignalWindows.Any(w => w == null || !double.IsFinite(w.CenterPpm) || !double.IsFinite(w.HalfWidthPpm) || w.HalfWidthPpm <= 0) ||
            (member.TtmsProposal is { } tw && (!double.IsFinite(tw.CenterPpm) || !double.IsFinite(tw.HalfWidthPpm) || tw.HalfWidthPpm <= 0)))
            throw new InvalidDataException("D support requires finite original signed cells and at least four distinct reviewed SI b levels.");
        var range = b.Max() - b.Min();
        var smallest = b.Where(v => v > 0).Min();
        // The D at which the signal loses 5 % over the whole b span; for b from 0 to 1e10 this is
        // 0.0513 / 1e10, about 5.1e-12.
        var low = -Math.Log(.95) / range;
        // The D at which the signal falls to 1 % already at the smallest positive b; for a
        // smallest b of 1e8 this is 4.605 / 1e8, about 4.6e-8.
        var high = -Math.Log(.01) / smallest;
        // Limits the interval to at most e^60 between its ends.
        if (!double.IsFinite(low) || !double.IsFinite(high) || low <= 0 || high <= low || Math.Log(high) - Math.Log(low) > 60)
            throw new InvalidDataException("b sampling cannot define a finite operational D search interval.");
        // Row indices grouped by equal b and ordered by ascending b, so groups[0] holds the
        // lowest-b rows and each fit level is one distinct b.
        var groups = b.Select((v, i) => (v, i)).GroupBy(p => p.v).OrderBy(g => g.Key).Select(g => g.Select(p => p.i).ToArray()).ToArray();
        // Largest lowest-b mean over all columns; the weak-column cut below is relative to it.
        var maximumSignal = Enumerable.Range(0, frame.PpmAxis.Length).Max(x => Mean(groups[0].Select(i => frame.Acquired[i][x])));
        var fits = new List<MapSupportFit>();
        int fast = 0, persistent = 0;
        if (maximumSignal > 0)
            for (var x = 0; x < frame.PpmAxis.Length; x++)
            {
                var initial = Mean(groups[0].Select(i => frame.Acquired[i][x]));
                // Skips columns with no positive start or below 0.1 % of the strongest column.
                if (initial <= 0 || initial / maximumSignal < .001) continue;
                var used = new List<int[]>();
                foreach (var g in groups)
                {
                    // The prefix stops at the first b level in which any row is non-positive or
                    // under 2 % of the starting mean, so the logarithms in Fit stay finite and
                    // noise-dominated tails are left out.
                    if (g.Any(i => frame.Acquired[i][x] <= 0 || frame.Acquired[i][x] / initial < .02)) break;
                    used.Add(g);
                }
                // Counted before the window review, so unreviewed columns count here too.
                if (used.Count < 6) fast++;
                // A drop of under 0.1 in log signal means the last used level still keeps about 90
                // % of the start.
                if (used.Count >= 6 && Math.Log(initial) - Math.Log(Mean(used[^1].Select(i => frame.Acquired[i][x]))) < .1) persistent++;
                // The column spans its own bin, from PpmEdges[x] to PpmEdges[x + 1].
                var left = frame.PpmEdges.Length == frame.PpmAxis.Length + 1 ? frame.PpmEdges[x] : frame.PpmAxis[x]; var right = frame.PpmEdges.Length == frame.PpmAxis.Length + 1 ? frame.PpmEdges[x + 1] : frame.PpmAxis[x];
                // A column counts as reviewed only if windows were reviewed and any window
                // overlaps its bin.
                var reviewed = member.SignalWindowsReviewed && member.SignalWindows.Any(w => w.CenterPpm + w.HalfWidthPpm >= left && w.CenterPpm - w.HalfWidthPpm <= right);
                // Overlap with the declared TTMS window excludes the column even if a reviewed
                // window also covers it.
                var ttms = member.TtmsProposal; if (ttms is not null && (ttms.CenterPpm + ttms.HalfWidthPpm) >= left && (ttms.CenterPpm - ttms.HalfWidthPpm) <= right) reviewed = false;
                if (!reviewed) continue;
                // Added even with fewer than six levels; Fit then records the reason and no D.
                fits.Add(Fit(x, "full-prefix", used.ToArray()));
                var half = used.Count / 2;
                // The late half has at least as many levels as the early half, so both halves
                // reach six only when the prefix has twelve or more levels.
                if (half >= 6) { fits.Add(Fit(x, "early-half", used.Take(half).ToArray())); fits.Add(Fit(x, "late-half", used.Skip(half).ToArray())); }
            }

        // A local function that reads frame and b from Estimate; it fits log(mean signal) against
        // b across the used levels.
        MapSupportFit Fit(int column, string part, int[][] used)
        {
            var candidate = new MapSupportFit { Id = $"ppm-{column}:{part}", Ppm = frame.PpmAxis![column], UsedRows = used.SelectMany(g => g).Order().ToArray(), DistinctB = used.Length };
            if (used.Length < 6) return candidate with { Reason = "fewer-than-six-distinct-positive-prefix-levels" };
            // Every row in a group shares one b, so the first index gives the level's b.
            var bx = used.Select(g => b[g[0]]).ToArray();
            var y = used.Select(g => Math.Log(Mean(g.Select(i => frame.Acquired![i][column])))).ToArray();
            var scaleB = bx[^1] - bx[0];
            if (!(scaleB > 0) || y.Any(v => !double.IsFinite(v))) return candidate with { Reason = "invalid-log-regression-support" };
            // b is shifted and scaled to [0, 1] so the sums stay well conditioned; for pure decay
            // exp(-D·b) the slope in these units is -D·scaleB, which the next-but-five line turns
            // back into d = D.
            var x = bx.Select(v => (v - bx[0]) / scaleB).ToArray();
            var mx = x.Average();
            var my = y.Average();
            var sxx = x.Sum(v => (v - mx) * (v - mx));
            var sxy = x.Zip(y).Sum(v => (v.First - mx) * (v.Second - my));
            var slope = sxy / sxx;
            var d = -slope / scaleB;
            var residual = x.Zip(y).Sum(v => Math.Pow(v.Second - (my + slope * (v.First - mx)), 2));
            var total = y.Sum(v => (v - my) * (v - my));
            var r2 = total > 0 ? 1 - residual / total : 0;
            // Standard error of the slope with n − 2 degrees of freedom, relative to the slope's
            // magnitude.
            var relativeError = slope == 0 ? double.PositiveInfinity : Math.Sqrt(residual / (used.Length - 2) / sxx) / Math.Abs(slope);
            var robust = double.IsFinite(d) && d > 0 && double.IsFinite(r2) && double.IsFinite(relativeError);
            // Besides fit quality, the log signal must fall by at least 0.1 from the first to the
            // last level.
            var qualified = robust && r2 >= .98 && relativeError <= .20 && y[0] - y[^1] >= .1;
            return candidate with { D = robust ? d : null, R2 = double.IsFinite(r2) ? r2 : null, RelativeStandardError = double.IsFinite(relativeError) ? relativeError : null, Qualified = qualified, Reason = qualified ? "multipoint-slope-diagnostic-not-component-acceptance" : "slope-quality-or-attenuation-guards-not-met" };
        }
        var supported = fits.Where(f => f.Qualified).ToArray();
        // Qualified slopes can only widen the operator interval, with a factor-two margin: low
        // 5e-12 and a smallest qualified D of 4e-12 give a minimum of 2e-12.
        var minimum = supported.Length == 0 ? low : Math.Min(low, supported.Min(f => f.D!.Value) / 2);
        var maximum = supported.Length == 0 ? high : Math.Max(high, supported.Max(f => f.D!.Value) * 2);
        // Same e^60 span limit as the operator interval; an out-of-range result throws instead of
        // being clipped.
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum <= 0 || maximum <= minimum || Math.Log(maximum) - Math.Log(minimum) > 60)
            throw new InvalidDataException("Supported slopes exceed the bounded numerical support budget; review manually, no silent clamp.");
        var diagnostics = new List<Diagnostic>
        {
            new("support.operational", "warning", "Soporte D medido por rampa: contraste operativo 5 % y supervivencia 1 %, contrastados con regresiones multipunto. No son límites físicos estrictos, un modelo de ruido ni garantía de colas completas.", "Per-ramp measured-D support: operational 5% contrast and 1% survival, checked against multi-point regressions. Not strict physical bounds, a noise model or a guarantee of complete tails."),
            new("support.multisignal", "warning", $"{supported.Length} pendientes admisibles de {fits.Count} controles fijos de ventanas de muestra revisadas, excluida la ventana TTMS declarada; R²≥0,98, SErel≤0,20 y ≥6 niveles b distintos. Una pendiente efectiva no demuestra componentes de una mezcla. No se usan el D/factor TTMS ni masas objetivo.", $"{supported.Length} qualifying slopes from {fits.Count} fixed reviewed sample-window checks, excluding the declared TTMS window; R²≥0.98, relative SE≤0.20 and ≥6 distinct b levels. An effective slope does not establish mixture components. No TTMS D/factor or target masses are used."),
            new("support.unresolved", "warning", $"{fast} celdas con pocos niveles positivos y {persistent} casi persistentes: siguen sin resolverse. No se elimina señal ni se inventa una cola; residuos 3 % y bordes 1 % se conservan.", $"{fast} cells with few positive levels and {persistent} nearly persistent cells remain unresolved. No signal is removed or tail invented; 3% residual and 1% edge checks are retained."),
        };
        if (supported.Length == 0) diagnostics.Add(new Diagnostic("support.operator-only", "warning", "Sin regresión admisible: sólo propuesta operativa de los b; no estimación de D de la muestra ni referencia aceptada.", "No qualifying regression: operator-only b proposal, not a measured sample-D estimate or accepted reference."));
        if (minimum < low || maximum > high)
            diagnostics.Add(new Diagnostic("support.data-extension", "warning", "Se amplía la heurística por pendientes multipunto respaldadas; la baja sensibilidad se mantiene advertida, no se considera validada.", "The heuristic is extended by supported multi-point slopes; low sensitivity remains flagged, not validated."));
        // Adds the window review and TTMS window to the frame hash, so changing the review changes
        // the sealed evidence.
        var input = BatchJson.Hash(new { Input = InputHash(frame), member.SignalWindows, member.SignalWindowsReviewed, TtmsPolicy = member.TtmsProposal is null ? null : new { member.TtmsProposal.CenterPpm, member.TtmsProposal.HalfWidthPpm } });
        // Experiment bounds fall back to 0 when the member lists no acquisition experiments.
        return Seal(new MapSupportRange { MemberId = member.Id, SampleName = member.SampleName, SourceHash = member.SourceHash, InputHash = input, FirstExperiment = member.AcquisitionExperiments.DefaultIfEmpty(0).Min(), LastExperiment = member.AcquisitionExperiments.DefaultIfEmpty(0).Max(), Observations = b.Length, DistinctB = groups.Length, Status = "proposed", MinimumD = minimum, MaximumD = maximum, OperatorMinimumD = low, OperatorMaximumD = high, QualifiedFits = supported.Length, FastUnresolvedColumns = fast, PersistentColumns = persistent, Fits = fits.ToArray(), Diagnostics = diagnostics.ToArray() });
    }

    public static MapSupportProposal Propose(BatchWorkspaceService batch, MapPlan plan, string[] memberIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(batch); ArgumentNullException.ThrowIfNull(plan);
        var source = batch.Project;
        // Ramp ids must be one to sixteen, distinct and present in the project.
        if (memberIds == null || memberIds.Length is < 1 or > 16 || memberIds.Distinct().Count() != memberIds.Length || memberIds.Any(id => !source.Members.Any(m => m.Id == id)))
            throw new InvalidDataException("Select one to sixteen distinct source ramps before estimating D.");
        // The plan is checked with automatic support cleared and fixed D bounds, so neither an
        // earlier proposal nor the current D bounds take part in the check.
        MapProjectCodec.ValidatePlan(plan with { AutomaticSupport = null, Analysis = plan.Analysis with { MinimumD = 1e-12, MaximumD = 3e-9 } });
        var ranges = new List<MapSupportRange>();
        foreach (var id in memberIds)
        {
            ct.ThrowIfCancellationRequested();
            var m = source.Members.Single(x => x.Id == id);
            // A ramp that cannot be analyzed, or that has import errors, gets a sealed blocked
            // range with no D and an error diagnostic, which ValidatePlan requires of blocked
            // ranges.
            if (!m.CanAnalyze || m.ImportDiagnostics.Any(d => d.Severity == "error")) { ranges.Add(Seal(new MapSupportRange { MemberId = m.Id, SampleName = m.SampleName, SourceHash = m.SourceHash, Status = "blocked", FirstExperiment = m.AcquisitionExperiments.DefaultIfEmpty(0).Min(), LastExperiment = m.AcquisitionExperiments.DefaultIfEmpty(0).Max(), Observations = m.BValues.Length, DistinctB = m.BValues.Distinct().Count(), Diagnostics = [new Diagnostic("support.blocked", "error", "Codificación física bloqueada: no se propone un rango ficticio.", "Physical encoding blocked: no fictitious range is proposed.")] })); continue; }
            var raw = batch.GetRawRampSnapshot(id);
            // The raw snapshot must match the member in identity, encoding, b, temperatures and
            // labels; for data kinds starting with "2rr" the experiments are compared with 1..n
            // instead of the row numbers.
            if (raw.Id != m.Id || raw.SourceHash != m.SourceHash || raw.DatasetId != m.DatasetId || raw.ProcessNumber != m.ProcessNumber || raw.CalibrationId != m.CalibrationId || raw.EncodingProtocol != m.EncodingProtocol ||
                !raw.Rows.Select(r => r.BValue).SequenceEqual(m.BValues) || !raw.Rows.Select(r => r.TemperatureK).SequenceEqual(m.TemperaturesK) || !raw.Rows.Select(r => r.RowLabel).SequenceEqual(m.RowLabels) ||
                !(m.DataKind.StartsWith("2rr", StringComparison.Ordinal) ? Enumerable.Range(1, raw.Rows.Length) : raw.Rows.Select(r => r.ExperimentNumber)).SequenceEqual(m.Experiments))
                throw new InvalidDataException("Support source differs from archived encoding, processing, row identity, b or own temperature.");
            var frame = MapInputProcessing.Apply(raw, plan, MapWorkspaceService.Extract(raw, plan));
            ranges.Add(Estimate(m, frame));
        }
        // source was read before the loop; if the project hash moved meanwhile, the call throws
        // and returns no proposal.
        if (batch.Project.DocumentHash != source.DocumentHash) throw new InvalidOperationException("Source changed during proposal; no draft or result changed.");
        var p = new MapSupportProposal { SourceBatchProjectId = source.ProjectId, SourceBatchDocumentHash = source.DocumentHash, SourceImportHash = source.ImportHash, MinimumPpm = plan.MinimumPpm, MaximumPpm = plan.MaximumPpm, Columns = plan.Columns, PreprocessingHash = PreprocessingHash(plan), Ranges = ranges.ToArray() };
        // ValidatePlan later recomputes this hash over the proposal with ProposalHash emptied.
        return p with { ProposalHash = BatchJson.Hash(p) };
    }
    public static void ValidatePlan(MapPlan plan)
    {
        // A plan without automatic support has nothing to check here.
        var p = plan.AutomaticSupport; if (p is null) return;
        // The proposal must match the plan's ppm limits, column count and preprocessing hash, keep
        // noise compatibility "unknown", hold one to sixteen ranges with unique members and at
        // least one proposed range, and reproduce its own hash.
        if (p.Protocol != Protocol || !Hash(p.SourceBatchDocumentHash) || !Hash(p.SourceImportHash) || string.IsNullOrWhiteSpace(p.SourceBatchProjectId) || p.NoiseCompatibility != "unknown" || p.ExperimentalAcceptance || p.MinimumPpm != plan.MinimumPpm || p.MaximumPpm != plan.MaximumPpm || p.Columns != plan.Columns || p.PreprocessingHash != PreprocessingHash(plan) || p.Ranges is null || p.Ranges is { Length: < 1 or > 16 } || p.Ranges.Any(r => r is null) || p.Ranges.Select(r => r.MemberId).Distinct().Count() != p.Ranges.Length || !p.Ranges.Any(r => r.Status == "proposed") || p.ProposalHash != BatchJson.Hash(p with { ProposalHash = "" }))
            throw new InvalidDataException("Invalid/stale automatic D proposal; estimate again or explicitly choose manual support.");
        foreach (var r in p.Ranges)
        {
            var unsealed = r.BoundHash; var copy = r with { BoundHash = "" };
            // Each range must reproduce its seal; a proposed range needs an input hash and finite
            // bounds with 0 < minimum < maximum, and a blocked range has no bounds and at least
            // one error diagnostic.
            if (unsealed != BatchJson.Hash(copy) || !Hash(r.SourceHash) || string.IsNullOrWhiteSpace(r.MemberId) || r.Diagnostics is null || r.Fits is null || r.Status is not ("proposed" or "blocked") || (r.Status == "proposed" && (!Hash(r.InputHash) || r.MinimumD is not > 0 || r.MaximumD is null || !double.IsFinite(r.MinimumD.Value) || !double.IsFinite(r.MaximumD.Value) || r.MaximumD <= r.MinimumD)) || (r.Status == "blocked" && (r.MinimumD is not null || r.MaximumD is not null || !r.Diagnostics.Any(d => d.Severity == "error"))))
                throw new InvalidDataException("Automatic D range evidence is invalid.");
        }
    }

    /// <summary>Effective D range: selected signed ramp only, either automatic immutable evidence or manual analysis bounds.</summary>
    public static AnalysisPlan Effective(MapPlan plan, BatchMember member, MapFrame frame)
    {
        // Without automatic support, the manual analysis bounds apply unchanged.
        var p = plan.AutomaticSupport; if (p is null) return plan.Analysis;
        ValidatePlan(plan); var range = p.Ranges.SingleOrDefault(r => r.MemberId == member.Id) ?? throw new InvalidDataException("Selected ramp has no applied D proposal.");
        // Re-estimates from the current frame, so edits to the data, windows or TTMS window since
        // the proposal show up as a different hash.
        var current = Estimate(member, frame);
        // Compares whole sealed ranges, fits and diagnostics included, not just the D bounds.
        if (BatchJson.Hash(range) != BatchJson.Hash(current)) throw new InvalidDataException("Automatic D evidence no longer reproduces its signed inputs; no calculation on a stale range.");
        return plan.Analysis with { MinimumD = range.MinimumD!.Value, MaximumD = range.MaximumD!.Value };
    }
}
