/*
 * Averages two to 128 compatible ramp maps onto one shared ppm-by-axis grid. Each map's weights
 * are conserved as finite-volume transfers. Create checks that no two sources share acquired
 * experiments, then calls CreateCore; Replay calls the same core without capturing source
 * snapshots or validating the result. CreateCore runs Prepare on each source to get sorted ppm and
 * log10 axis cells. It then intersects the ppm cells with Intersect, builds a uniform log10 axis
 * grid over the common support, and spreads each amplitude over the output cells found by the row
 * walk and Overlaps. Per-source totals record how much amplitude was retained, cut off in ppm, or
 * lost to the axis.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using PelbeTor.Core;

namespace PelbeTor.Core;

public static class RampMapAverage
{
    /// <summary>
    /// Accepts exactly 64 hex digits; \A and \z anchor the whole string, so a trailing newline also
    /// fails, and null is tested as an empty string and fails.
    /// </summary>
    internal static bool IsHash(string value) => Regex.IsMatch(value ?? "", @"\A[0-9A-Fa-f]{64}\z");
    internal static bool IsAxisMode(string mode) => mode is "DOSY" or "ps" or "ppg" or "empirical" or "standard" or "infiniteDilution" or "custom";
    /// <summary>
    /// Relative tolerance of 1e-9 of the larger magnitude, floored at 1e-280 so two values near
    /// zero still compare; for example Close(1, 1 + 5e-10) is true and Close(1, 1 + 2e-9) is false.
    /// </summary>
    internal static bool Close(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1e-280, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// The "notice" property is removed from the serialized map before hashing, so a map's hash is
    /// unaffected by its notice text.
    /// </summary>
    internal static string SnapshotHash(DosyMapResult map) { var node = JsonSerializer.SerializeToNode(map, JsonDefaults.Options).AsObject(); node.Remove("notice"); return ScientificReliability.Hash(node); }
    public static Average2D Create(IReadOnlyList<RampMapSource> sources, RampMapAverageOptions? options = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var selected = new List<(RampMapSource Source, ProcessingAcquisitionIdentity Identity)>();
        // When the count is outside 2 to 128 or the list is null, this check is skipped and
        // CreateCore raises the range error.
        if (sources is not null && sources.Count is >= 2 and <= 128)
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                // Sources without sample data-root or experiment information are left out of the
                // overlap check only; they are still passed to CreateCore, which rejects
                // incomplete ones.
                if (source?.Map?.Project?.Sample is not { } sample || string.IsNullOrWhiteSpace(sample.DataRoot) || string.IsNullOrWhiteSpace(sample.ExperimentExpression))
                    continue;
                var identity = ProcessingAcquisitionIdentity.Create(sample.DataRoot, sample.ExperimentExpression, sample.ProcessNumber);
                // Every pair of sources is compared, so two processings of the same acquisition
                // are rejected before any averaging runs.
                foreach (var other in selected)
                    if (identity.OverlapsAcquisitions(other.Identity))
                    {
                        throw new InvalidDataException("Selected maps share acquired experiments and cannot receive separate ramp weights. Select one processing per acquisition / Los mapas seleccionados comparten experimentos adquiridos y no pueden recibir pesos de rampa separados. Seleccione un procesado por adquisición: " +
                            other.Source.Label + " · pdata/" + other.Identity.ProcessNumber + "; " + source.Label + " · pdata/" + identity.ProcessNumber + '.');
                    }
                selected.Add((source, identity));
            }
        // The null-forgiving options are allowed because CreateCore replaces a null options object
        // with defaults.
        return CreateCore(sources!, options!, ct, true, true, null);
    }
    /// <summary>
    /// Historical hashes, when given, replace freshly computed snapshot hashes; see
    /// ReplaySnapshotHash.
    /// </summary>
    internal static Average2D Replay(IReadOnlyList<RampMapSource> sources, RampMapAverageOptions options, CancellationToken ct, IReadOnlyDictionary<string, string>? historicalSnapshotHashes = null) => CreateCore(sources, options, ct, false, false, historicalSnapshotHashes);
    private static Average2D CreateCore(IReadOnlyList<RampMapSource> sources, RampMapAverageOptions options, CancellationToken ct, bool captureSnapshots, bool validateResult, IReadOnlyDictionary<string, string>? historicalSnapshotHashes = null)
    {
        ct.ThrowIfCancellationRequested();
        // The record is copied with "with { }", so validation and the result's stored Options
        // never share the caller's instance.
        options = options is null ? new() : options with { };
        options.Validate();
        // Ids must be unique under ordinal comparison, because historical snapshot hashes are
        // looked up by Id.
        if (sources is null || sources.Count is < 2 or > 128 || sources.Any(s => s is null) || sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != sources.Count)
            throw new InvalidDataException("Select two to 128 distinct compatible ramp maps.");
        if (sources.Any(s => s.Map?.Weights is null || s.Axis is null || s.AxisRecipe is null)) throw new InvalidDataException("A selected ramp has no intact source map, weights, axis or recipe metadata.");
        // The sum is taken in long so that 128 large weight arrays cannot overflow int before the
        // budget comparison.
        if (sources.Sum(s => (long)(s.Map.Weights?.Length ?? 0)) > options.MaximumSourceCells) throw new InvalidDataException("Selected source maps exceed the explicit snapshot cell budget; reduce resolution or select fewer ramps. No silent downsampling is performed.");
        var mode = sources[0].AxisMode; var key = sources[0].CompatibilityKey;
        if (!IsAxisMode(mode) || string.IsNullOrWhiteSpace(key) || sources.Any(s => s.AxisMode != mode || s.CompatibilityKey != key)) throw new InvalidDataException("Selected ramps have unsupported or incompatible sample, axis or scientific conditions.");
        Prepared[] prepared = sources.Select(s => Prepare(s, ct)).ToArray();
        // Axis cells are in log10 units. The common support runs from the largest per-source lower
        // bound to the smallest per-source upper bound.
        var minimum = prepared.Max(p => p.Axis.Min(c => c.Lower)); var maximum = prepared.Min(p => p.Axis.Max(c => c.Upper));
        if (!(maximum > minimum)) throw new InvalidDataException("Selected ramp axes have no positive common support.");
        // Index is set to 0 because a common cell no longer refers to one source's column; every
        // later Intersect result also uses 0.
        var common = prepared[0].Ppm.Select(c => c with { Index = 0 }).OrderBy(c => c.Lower).ToArray();
        // The intersections are chained, so only ppm ranges unmasked in every source survive; for
        // example [0,1],[1,2] intersected with [0.5,1.5] gives [0.5,1] and [1,1.5].
        foreach (var p in prepared.Skip(1)) common = Intersect(common, p.Ppm, options.MaximumPpmCells, ct);
        if (common.Length < 2) throw new InvalidDataException("Selected ramps have fewer than two common unmasked ppm cells.");
        // An AxisBins value of 0 means the output uses as many bins as the longest source axis.
        int bins = options.AxisBins == 0 ? sources.Max(s => s.Axis.Length) : options.AxisBins;
        if (bins is < 6 or > 8192 || (long)bins * common.Length > options.MaximumCells) throw new InvalidDataException("Average finite-volume grid exceeds its explicit cell budget; reduce resolution. No silent downsampling is performed.");
        // The last edge is set to maximum exactly, so rounding in minimum + bins*step cannot leave
        // a sliver uncovered; for minimum 0, maximum 1 and 4 bins the edges are 0, 0.25, 0.5,
        // 0.75, 1.
        double step = (maximum - minimum) / bins; var edges = Enumerable.Range(0, bins + 1).Select(i => i == bins ? maximum : minimum + i * step).ToArray();
        // Rows are in descending ppm order, and values and discrete are flattened as row * bins +
        // bin.
        var rows = common.OrderByDescending(c => c.Lower).ToArray(); var values = new double[bins * rows.Length]; var discrete = new double[values.Length];
        var used = new List<RampMapAverageSource>();
        foreach (var p in prepared)
        {
            ct.ThrowIfCancellationRequested();
            // snapshot is the source's full amplitude integrated over ppm width; pixelCaptured is
            // the part lying inside common rows; axisLoss is the part of that in unmapped axis
            // bins; captured is what reaches the output grid.
            double snapshot = 0, captured = 0, pixelCaptured = 0, axisLoss = 0; int length = p.Source.Axis.Length;
            // Each axis cell's output list holds bin indices paired with the fraction of that
            // cell's log10 width falling in the bin.
            var axisOverlaps = p.Axis.Select(a => (Cell: a, Outputs: Overlaps(a, edges))).ToArray();
            // Output rows and source ppm cells are both walked in ascending ppm order,
            // so one monotone pointer finds the rows each source cell overlaps.
            var ascendingRows = rows.Select((row, index) => (Cell: row, Row: index)).Reverse().ToArray();
            var ppmOverlaps = new List<(Cell Cell, (int Row, double Width)[] Rows)>();
            int rowPointer = 0;
            foreach (var cell in p.Ppm)
            {
                ct.ThrowIfCancellationRequested();
                // Rows ending at or below this cell's lower edge can never overlap a later cell,
                // because both lists ascend and the cells do not overlap.
                for (; rowPointer < ascendingRows.Length && ascendingRows[rowPointer].Cell.Upper <= cell.Lower; rowPointer++) { }
                var hits = new List<(int Row, double Width)>();
                for (int k = rowPointer; k < ascendingRows.Length && ascendingRows[k].Cell.Lower < cell.Upper; k++)
                {
                    var candidate = ascendingRows[k];
                    double width = Math.Min(cell.Upper, candidate.Cell.Upper) - Math.Max(cell.Lower, candidate.Cell.Lower);
                    if (width > 0) hits.Add((candidate.Row, width));
                }
                // Hits are restored to descending row order to match rows.
                hits.Reverse();
                ppmOverlaps.Add((cell, hits.ToArray()));
            }
            foreach (var (cell, cellRows) in ppmOverlaps)
            {
                ct.ThrowIfCancellationRequested();
                double measure = cell.Upper - cell.Lower, overlapWidth = cellRows.Sum(t => t.Width);
                for (int j = 0; j < length; j++)
                {
                    // Weights are laid out as ppm column * axis length + axis bin, so j runs over
                    // every source bin, mapped or not.
                    double amplitude = p.Source.Map.Weights[cell.Index * length + j];
                    snapshot += amplitude * measure; pixelCaptured += amplitude * overlapWidth;
                }
                foreach (int j in p.Unmapped) axisLoss += p.Source.Map.Weights[cell.Index * length + j] * overlapWidth;
                foreach (var (axisCell, outputs) in axisOverlaps)
                {
                    double axisAmplitude = p.Source.Map.Weights[cell.Index * length + axisCell.Index];
                    foreach (var row in cellRows)
                        foreach (var output in outputs)
                        {
                            // The transfer is the amplitude times the ppm overlap width times the
                            // axis fraction. For example, amplitude 4, a row overlap of 0.1 and an
                            // axis fraction of 0.5 give 0.2.
                            double transfer = axisAmplitude * row.Width * output.Item2;
                            captured += transfer;
                            // Dividing by the row width turns the transfer back into a per-ppm
                            // density, and dividing by the source count averages it; in the
                            // example, 0.2 / 0.1 / 2 sources gives 1.0.
                            double value = transfer / (rows[row.Row].Upper - rows[row.Row].Lower) / sources.Count; values[row.Row * bins + output.Item1] += value; if (p.Source.Map.IsDiscrete(cell.Index)) discrete[row.Row * bins + output.Item1] += value;
                        }
                }
            }
            // Differences are clamped at zero so floating-point rounding cannot report negative
            // losses. Axis omission excludes unmapped bins, which are reported separately as
            // UnmappedAxisAmplitude.
            double omitted=Math.Max(0,snapshot-captured),ppmOmitted=Math.Max(0,snapshot-pixelCaptured),axisOmitted=Math.Max(0,pixelCaptured-axisLoss-captured);
            used.Add(new RampMapAverageSource { Id=p.Source.Id,Label=p.Source.Label,SourceFingerprint=p.Source.SourceFingerprint,InputManifestSha256=p.Source.Map.InputManifestSha256,SourceFolder=p.Source.Map.Folder,SolverStatus=p.Source.Map.SolverStatus,SolverOptionsSha256=ScientificReliability.Hash(p.Source.Map.Options),ReferenceFactor=p.Source.Map.ReferenceFactor,TemperatureFactor=p.Source.Map.TemperatureFactor,OutputTemperatureK=p.Source.Map.OutputTemperatureK,TotalAmplitude=snapshot,RetainedAmplitude=captured,OmittedAmplitude=omitted,OmittedFraction=snapshot>0?omitted/snapshot:0,PpmOmittedAmplitude=ppmOmitted,AxisOmittedAmplitude=axisOmitted,UnmappedAxisAmplitude=axisLoss,UnmappedAxisBins=p.Unmapped.Length,
                AxisGeometry=p.Geometry,
                AxisSha256=ScientificReliability.Hash(new { Axis=CanonicalAxis(p.Source.Axis),AxisLowerEdges=CanonicalAxis(p.Source.AxisLowerEdges),AxisUpperEdges=CanonicalAxis(p.Source.AxisUpperEdges),p.Source.AxisMode,p.Source.AxisRecipe,p.Source.AxisSupportPolicy }),SnapshotSha256=ReplaySnapshotHash(p.Source,historicalSnapshotHashes),DiscreteColumns=p.Ppm.Count(c=>p.Source.Map.IsDiscrete(c.Index))});
        }
        // Fingerprints are recomputed after averaging, so a map mutated during the run causes an
        // error instead of a mixed result.
        foreach (var source in sources) { ct.ThrowIfCancellationRequested(); if (FamilyMapCalibration.SourceFingerprint(source.Map) != source.SourceFingerprint) throw new InvalidDataException("Ramp map changed while averaging."); }
        // Row centers and widths come from the common cells, and the log10 grid is mapped back to
        // linear units by powers of ten for axis centers and edges.
        var result = new Average2D { AxisMode = mode, AxisUnit = mode == "DOSY" ? "1e-9 m2/s" : "Da (apparent)", CompatibilityKey = key, Options = options, Ppm = rows.Select(r => (r.Lower + r.Upper) / 2).ToArray(), WidthPpm = rows.Select(r => r.Upper - r.Lower).ToArray(), Axis = Enumerable.Range(0, bins).Select(i => Math.Pow(10, (edges[i] + edges[i + 1]) / 2)).ToArray(), AxisLowerEdges = edges.Take(bins).Select(v => Math.Pow(10, v)).ToArray(), AxisUpperEdges = edges.Skip(1).Select(v => Math.Pow(10, v)).ToArray(), Weights = values, DiscreteWeights = discrete, Sources = used.ToArray() };
        // Snapshots copy the map through AnalysisRunner.Clone and copy the arrays, so later edits
        // to the inputs do not alter the stored result.
        if (captureSnapshots) result.SourceSnapshots = sources.Select(s => new RampMapSource { Id = s.Id, Label = s.Label, Map = AnalysisRunner.Clone(s.Map), Axis = s.Axis.ToArray(), AxisLowerEdges = s.AxisLowerEdges?.ToArray(), AxisUpperEdges = s.AxisUpperEdges?.ToArray(), AxisMode = s.AxisMode, CompatibilityKey = s.CompatibilityKey, SourceFingerprint = s.SourceFingerprint, AxisRecipe = new(s.AxisRecipe), AxisSupportPolicy = s.AxisSupportPolicy }).ToArray();
        // The input hash is set before validation, so Validate sees the final hash.
        result.InputSha256 = result.ComputeInputHash(); if (validateResult) result.Validate(ct); return result;
    }
    private static string ReplaySnapshotHash(RampMapSource source, IReadOnlyDictionary<string, string>? historicalSnapshotHashes)
    {
        // Without historical hashes, the snapshot hash is computed from the current map.
        if (historicalSnapshotHashes is null) return SnapshotHash(source.Map);
        if (!historicalSnapshotHashes.TryGetValue(source.Id, out string? historical) ||
            !SnapshotDisplayHashCompatibility.MapMatches(source.Map,historical)) throw new InvalidDataException("Historical source snapshot hash differs beyond the derived residual display format.");
        return historical;
    }
    private static Prepared Prepare(RampMapSource source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Every field checked here must be non-null before source.Map.Validate runs.
        if (source.Map.Options is null || source.Map.Ppm is null || source.Map.WidthPpm is null || source.Map.Excluded is null || source.Map.MeasuredD is null || source.Map.Spectra is null || source.Map.BValuesSi is null || source.Map.Calibration is null || source.Map.ReferenceDiagnostics is null || source.Map.Project is null) throw new InvalidDataException("A ramp source map has missing acquisition, calibration or grid fields.");
        source.Map.Validate();
        // Axis values may be NaN, marking unmapped bins, but never infinite, zero or negative.
        // Lower and upper edge arrays must be both present or both absent.
        if (string.IsNullOrWhiteSpace(source.Id) || !IsHash(source.SourceFingerprint) || FamilyMapCalibration.SourceFingerprint(source.Map) != source.SourceFingerprint ||
            source.Axis.Length != source.Map.MeasuredD.Length || source.Axis.Any(v => double.IsInfinity(v) || (double.IsFinite(v) && v <= 0)) || (source.AxisLowerEdges is null) != (source.AxisUpperEdges is null)) throw new InvalidDataException("Ramp axis, identity or source fingerprint is invalid.");
        // The declared molecular-domain policy is refused for DOSY axes and requires both edge
        // arrays.
        if (source.AxisSupportPolicy is not ("complete" or "declared-molecular-domain") || (source.AxisSupportPolicy == "declared-molecular-domain" && (source.AxisMode == "DOSY" || source.AxisLowerEdges is null || source.AxisUpperEdges is null))) throw new InvalidDataException("Unsupported-axis policy requires a molecular transform with explicit original bounds.");
        var mapped = source.Axis.Where(double.IsFinite).ToArray(); var delta = mapped.Zip(mapped.Skip(1), (a, b) => b - a).ToArray();
        // An error is raised only when the finite coordinates are neither strictly increasing nor
        // strictly decreasing; fewer than two finite values pass.
        if (!delta.All(d => d > 0)) if (!delta.All(d => d < 0)) throw new InvalidDataException("Mapped ramp coordinates must be strictly monotone.");
        int[] supported;
        if (source.AxisSupportPolicy == "complete")
        {
            if (source.Axis.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Nonfinite ramp bins require an explicit molecular-domain declaration; DOSY coordinates must remain complete.");
            supported = Enumerable.Range(0, source.Axis.Length).ToArray();
        }
        else
        {
            if (source.AxisLowerEdges!.Length != source.Axis.Length || source.AxisUpperEdges!.Length != source.Axis.Length || source.AxisLowerEdges.Concat(source.AxisUpperEdges).Any(v => double.IsInfinity(v) || (double.IsFinite(v) && v < 0))) throw new InvalidDataException("Invalid declared molecular-domain bounds.");
            // A bin counts as supported only if its center and both edges are finite and its lower
            // edge is positive, which its log10 requires.
            supported = Enumerable.Range(0, source.Axis.Length).Where(i => double.IsFinite(source.Axis[i]) && double.IsFinite(source.AxisLowerEdges[i]) && double.IsFinite(source.AxisUpperEdges[i]) && source.AxisLowerEdges[i] > 0).ToArray();
            // Supported bins must form one contiguous run of at least two, so a gap in the middle
            // of the axis is rejected, not interpolated.
            if (supported.Length < 2 || supported.Zip(supported.Skip(1)).Any(p => p.Second != p.First + 1)) throw new InvalidDataException("The declared molecular domain must contain at least two contiguous complete finite-volume bins; missing support cannot be bridged.");
        }
        // The integrated values passed are all zeros; the returned measure is used only for its
        // bin edges and geometry label.
        var original = DistributionMeasure.FromIntegrated(supported.Select(i => source.Axis[i]).ToArray(), new double[supported.Length], source.AxisMode == "DOSY" ? "D" : "M", source.AxisMode == "DOSY" ? "1e-9 m2/s" : "Da", "input response", "unknown", 0, "log10", source.AxisLowerEdges is null ? null : supported.Select(i => source.AxisLowerEdges[i]).ToArray(), source.AxisUpperEdges is null ? null : supported.Select(i => source.AxisUpperEdges[i]).ToArray());
        var edges = original.LowerEdges!; var upper=original.UpperEdges!;
        // Each axis cell keeps its original source bin index, so weights stay addressable after
        // sorting and after unmapped bins are dropped.
        var axisCells = Enumerable.Range(0, supported.Length).Select(i => new Cell(Math.Log10(edges[i]!.Value), Math.Log10(upper[i]!.Value), supported[i])).OrderBy(c => c.Lower).ToArray();
        if (axisCells.Any(c => !double.IsFinite(c.Lower+c.Upper) || c.Upper <= c.Lower)) throw new InvalidDataException("Ramp-average logarithmic cell bounds must be finite and positive.");
        // Ppm cells are centers plus or minus half their widths, sorted ascending, and keep their
        // source column index.
        var ppm = Enumerable.Range(0,source.Map.Ppm.Length).Select(j=>new Cell(source.Map.Ppm[j]-source.Map.WidthPpm[j]/2,source.Map.Ppm[j]+source.Map.WidthPpm[j]/2,j)).OrderBy(c=>c.Lower).ToArray();
        // Adjacent cells may touch or overlap by up to 1e-10 relative to the lower edge; a larger
        // overlap would count the same amplitude twice.
        for(int i=1;i<ppm.Length;i++)if(ppm[i].Lower<ppm[i-1].Upper-1e-10*Math.Max(1,Math.Abs(ppm[i].Lower))) throw new InvalidDataException("Ramp ppm finite-volume cells overlap.");
        var h = ppm.Where(c => !DosyGaussianField.Excluded(source.Map, c.Index)).ToArray(); if (h.Length < 2) throw new InvalidDataException("Ramp has fewer than two unmasked ppm cells.");
        // The unmapped indices are the bins dropped by the molecular-domain policy; their
        // amplitude is tallied as axisLoss.
        int[] unmapped=Enumerable.Range(0,source.Axis.Length).Except(supported).ToArray();return new(source,h,axisCells,unmapped,original.BinGeometryProtocol+(unmapped.Length>0?"; explicit molecular-domain censoring; complete original bins retained in source snapshot":""));
    }
    /// <summary>
    /// Both inputs must be sorted ascending and free of overlaps; this is a two-pointer merge whose
    /// cost is linear in their total length.
    /// </summary>
    private static Cell[] Intersect(Cell[] a, Cell[] b, int maximum, CancellationToken ct)
    {
        var result = new List<Cell>(); int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            ct.ThrowIfCancellationRequested();
            var lower = Math.Max(a[i].Lower, b[j].Lower); var upper = Math.Min(a[i].Upper, b[j].Upper);
            // Intersections narrower than 1e-12 relative to their edges are discarded as touching
            // boundaries, not real overlaps.
            if (upper > lower + 1e-12 * Math.Max(1, Math.Max(Math.Abs(lower), Math.Abs(upper)))) { result.Add(new(lower, upper, 0)); if (result.Count > maximum) throw new InvalidDataException("Common ppm intersection exceeds its explicit cell limit."); }
            // The cell that ends first is advanced; when both end together both advance, so no
            // pair is compared twice.
            if (a[i].Upper < b[j].Upper) i++; else if (b[j].Upper < a[i].Upper) j++; else { i++; j++; }
        }
        return result.ToArray();
    }
    private static ValueTuple<int, double>[] Overlaps(Cell cell, double[] edges)
    {
        // When cell.Lower is not an exact edge, ~i - 1 is the bin containing it, clamped to 0 for
        // cells starting below the grid.
        var result = new List<ValueTuple<int, double>>(); int i = Array.BinarySearch(edges, cell.Lower); i = i >= 0 ? i : Math.Max(0, ~i - 1);
        // Fractions are relative to the whole cell, so parts outside the common support are
        // dropped. For edges 0, 0.5, 1 and cell [0.25, 0.75], the result is bin 0 with 0.5 and bin
        // 1 with 0.5.
        for (; i < edges.Length - 1 && edges[i] < cell.Upper; i++) { var w = Math.Min(cell.Upper, edges[i + 1]) - Math.Max(cell.Lower, edges[i]); if (w > 0) result.Add((i, w / (cell.Upper - cell.Lower))); }
        return result.ToArray();
    }
    /// <summary>
    /// Bounds are in ppm for ppm cells or log10 units for axis cells; Index is the source column or
    /// bin.
    /// </summary>
    private sealed record Cell(double Lower, double Upper, int Index);
    private sealed record Prepared(RampMapSource Source, Cell[] Ppm, Cell[] Axis,int[] Unmapped,string Geometry);
    /// <summary>
    /// Non-finite entries become null, so the hashed axis object holds nulls instead of non-finite
    /// numbers.
    /// </summary>
    private static double?[]? CanonicalAxis(double[]? values) => values?.Select(v=>double.IsFinite(v)?(double?)v:null).ToArray();
}
