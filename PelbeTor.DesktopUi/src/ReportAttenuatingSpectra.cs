using System.Globalization;
using System.IO;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

/// <summary>Report-only measured-spectrum composition for one G% ramp or an exact set of compatible ramps.</summary>
#if REPORT_ATTENUATING_SPECTRUM_OTHER_VERSION // other version; callers use ReportSpectrumChart.xaml.cs's (Key, IsAverage)
public sealed record ReportAttenuatingSpectrum(string Id, double[] Ppm, double[] WidthPpm, double[] Intensity, double? GradientPercent, double MinimumBSi, double MaximumBSi, double? MinimumDeltaSeconds, double? MaximumDeltaSeconds, ReportSpectrumContribution[] Contributions, bool IsNormalized);
#endif
public sealed record ReportSpectrumContribution(int SourceIndex, string SourceId, string SourceLabel, int RowIndex, int? ExperimentNumber, double BValueSi, double? GradientPercent, double? DeltaSeconds, string SourceFingerprint, string? AcqusSha256, string EvidenceSummary);
public sealed class ReportAttenuatingSpectra
{
    public const string Protocol = "report-attenuating-spectra-recorded-gradient-v1";
    private const int MaximumSources = 128;
    private const int MaximumCommonCells = 65536;
    private const long MaximumSavedResponseCells = 32000000L;
    private ReportAttenuatingSpectra(ReportAttenuatingSpectrum[] traces, string[] warnings, int sourceCount, bool complete, bool effectiveKnown) { Traces = Array.AsReadOnly(traces); Warnings = Array.AsReadOnly(warnings); SourceCount = sourceCount; IsCompleteGradientMean = complete; EffectiveGradientKnown = effectiveKnown; }
    public IReadOnlyList<ReportAttenuatingSpectrum> Traces { get; }
    public IReadOnlyList<string> Warnings { get; }
    public int SourceCount { get; }
    public bool IsCompleteGradientMean { get; }
    public bool EffectiveGradientKnown { get; }
    /// <summary>
    /// Exactly one of three texts is returned: individual spectra when the mean failed, one ramp
    /// with no averaging, or a mean over all ramps.
    /// </summary>
    public string NoticeShort(string language) { var es = language == "es"; if (!IsCompleteGradientMean) return es ? $"{Traces.Count} espectros individuales: promedio no disponible. Escala firmada común, sin normalizar; no se inventa b común." : $"{Traces.Count} individual spectra: mean unavailable. Common signed scale, no normalization; no inferred common b."; if (SourceCount <= 1) return es ? $"{Traces.Count} niveles G%; una rampa sin promediar. Escala firmada común, sin normalizar; b y Δ individuales." : $"{Traces.Count} G% levels; one ramp, no averaging. Common signed scale, no normalization; individual b and Δ."; return es ? $"{Traces.Count} niveles G%; promedio descriptivo {SourceCount}/{SourceCount} rampas. Escala firmada común, sin normalizar; b y Δ individuales, no b común." : $"{Traces.Count} G% levels; descriptive mean of {SourceCount}/{SourceCount} ramps. Common signed scale, no normalization; individual b and Δ, not common b."; }
    /// <summary>
    /// The uncalibrated-gradient sentence and the warning list are appended in every state,
    /// including the rejected one.
    /// </summary>
    public string Notice(string language) { bool es = language == "es"; string text = IsCompleteGradientMean ? SourceCount > 1 ? es ? $"{Traces.Count} niveles de G% registrado; promedio aritmético descriptivo de {SourceCount}/{SourceCount} rampas en cada nivel." : $"{Traces.Count} recorded G% levels; descriptive arithmetic mean of {SourceCount}/{SourceCount} ramps at each level." : es ? $"{Traces.Count} niveles de G% registrado de una rampa; no se promedian adquisiciones." : $"{Traces.Count} recorded G% levels from one ramp; acquisitions are not averaged." : es ? $"{Traces.Count} observaciones individuales conservadas. Promedio entre rampas no disponible: faltan datos compatibles, niveles completos o identidad directa." : $"{Traces.Count} retained individual observations. Inter-ramp mean unavailable: compatible data, complete levels or direct identity are missing."; text += es ? " Escala firmada común; sin normalización por pico. b y Δ se conservan por contribución: NO es I(b) a un b medio ni otro ajuste/inversión." : " Common signed scale; no peak normalization. Each contribution retains b and Δ: NOT I(b) at a mean b or another fit/inversion."; if (!EffectiveGradientKnown) text += es ? " G% es el valor registrado; el gradiente efectivo permanece desconocido." : " G% is the recorded value; the effective gradient remains unknown."; if (Warnings.Count > 0) text += (es ? " Avisos: " : " Warnings: ") + string.Join("; ", Warnings); return text; }
    public static ReportAttenuatingSpectra FromSources(IEnumerable<RampMapSource> sources, CancellationToken ct = default)
    {
        // The enumerable is snapshotted once so it is not enumerated again, and it throws as soon
        // as the source limit is passed rather than dropping sources.
        ArgumentNullException.ThrowIfNull(sources); ct.ThrowIfCancellationRequested(); var warnings = new List<string>(); var snapshotList = new List<RampMapSource>(); foreach (var s in sources) { ct.ThrowIfCancellationRequested(); snapshotList.Add(s); if (snapshotList.Count > MaximumSources) throw new InvalidDataException("Report spectral source limit exceeded; no silent source omission."); } var snapshots = snapshotList.ToArray();
        // The saved-cell budget is summed before any averaging work. Null sources, maps or spectra
        // count as zero here and are handled by the identity checks below.
        long savedResponseCells = 0; foreach (var source in snapshots) foreach (var spectrum in source?.Map?.Spectra ?? Array.Empty<double[]>()) { ct.ThrowIfCancellationRequested(); savedResponseCells += spectrum?.Length ?? 0; if (savedResponseCells > MaximumSavedResponseCells) throw new InvalidDataException("Report spectral response limit exceeded; no silent downsampling."); }
        var average = AverageSpectrumContext.FromSources(snapshots, ct); warnings.AddRange(average.Warnings); var rows = new List<Row>();
        foreach (var trace in average.Traces) { ct.ThrowIfCancellationRequested(); var source = snapshots[trace.SourceIndex]; var audit = BoundAudit(source, trace); rows.Add(new(trace, audit, new ReportSpectrumContribution(trace.SourceIndex, trace.SourceId, trace.SourceLabel, trace.RowIndex, trace.ExperimentNumber, trace.BValueSi, audit?.GradientPercent, audit?.BigDeltaSeconds, source.SourceFingerprint, audit?.AcqusSha256, trace.IdentityEvidence))); }
        // This is true only when every row has a finite calibrated gradient. It is computed before
        // any rejection so fallback output reports it too.
        var effectiveKnown = rows.Count > 0 && rows.All(r => r.Audit?.CalibratedGradientTeslaPerMeter is { } g && double.IsFinite(g));
        // With no sources there are no rows, so an empty, incomplete result is returned without a
        // rejection reason.
        if (snapshots.Length == 0) return new([], [.. warnings], 0, false, false);
        if (snapshots.Any(s => s is null) || snapshots.Select(s => s.Id).Any(string.IsNullOrWhiteSpace) || snapshots.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != snapshots.Length) return Reject("spectral-mean:missing-or-duplicate-source-identity");
        if (snapshots.Any(s => string.IsNullOrWhiteSpace(s.CompatibilityKey)) || snapshots.Select(s => s.CompatibilityKey!).Distinct(StringComparer.Ordinal).Count() != 1) return Reject("spectral-mean:incompatible-source-contracts");
        // Every saved spectrum must map to a trace and every ramp must contribute. Otherwise the
        // averaging context dropped rows.
        if (rows.Count != snapshots.Sum(s => s.Map?.Spectra?.Length ?? 0) || rows.Select(r => r.Trace.SourceIndex).Distinct().Count() != snapshots.Length) return Reject("spectral-mean:incomplete-saved-observation-rows");
        if (rows.Any(r => r.Audit is null || !DocumentedSettings(r.Audit))) return Reject("spectral-mean:direct-acquisition-settings-unavailable");
        if (rows.Select(r => Settings(r.Audit!)).Distinct().Count() != 1) return Reject("spectral-mean:acquisition-settings-mismatch");
        // Coverage is checked on every distinct recorded-% level before a mean list
        // is constructed. A mixed dataset therefore fails atomically instead of
        // first producing complete means for the usable levels.
        var groups = rows.GroupBy(r => r.Audit!.GradientPercent!.Value).OrderBy(g => g.Key).ToArray();
        // Each level must hold exactly one row from every ramp. A level with a missing or doubled
        // ramp rejects the whole set.
        if (groups.Any(g => g.Count() != snapshots.Length || g.Select(r => r.Trace.SourceIndex).Distinct().Count() != snapshots.Length)) return Reject("spectral-mean:gradient-level-coverage-not-exactly-one-row-per-ramp");
        // Within one level, calibrated gradients must be all absent or all present and equal
        // within tolerance. A mix of known and unknown values is rejected rather than averaged.
        foreach (var g in groups) { ct.ThrowIfCancellationRequested(); var gradients = g.Select(r => r.Audit!.CalibratedGradientTeslaPerMeter).ToArray(); if ((gradients.Any(x => !x.HasValue) && gradients.Any(x => x.HasValue)) || (gradients.All(x => x.HasValue) && gradients.Any(x => !Same(x!.Value, gradients[0]!.Value)))) return Reject("spectral-mean:calibrated-gradient-mismatch"); }
        // The common grid is the running intersection of every ramp's cells, seeded from ramp 0.
        // Each ramp's cells are taken from its first trace only, so this assumes all traces of a
        // ramp share one axis. Fewer than two cells cannot form a spectrum.
        Cell[] common; try { common = Cells(rows.First(r => r.Trace.SourceIndex == 0).Trace, ct); for (int i = 1; i < snapshots.Length; i++) common = Intersect(common, Cells(rows.First(r => r.Trace.SourceIndex == i).Trace, ct), ct); if (common.Length < 2) return Reject("spectral-mean:fewer-than-two-common-measured-ppm-cells"); } catch (InvalidDataException) { return Reject("spectral-mean:invalid-or-over-budget-measured-ppm-support"); }
        // The intersection is in ascending lower-edge order; reversing it gives descending ppm,
        // the usual NMR axis direction. Rebin output is indexed in ascending order, hence the
        // mirrored index below.
        var cells = common.Reverse().ToArray(); var ppm = cells.Select(c => (c.Lower + c.Upper) / 2d).ToArray(); var width = cells.Select(c => c.Upper - c.Lower).ToArray(); var means = new List<ReportAttenuatingSpectrum>();
        // Dividing each contribution by the ramp count before adding gives the arithmetic mean,
        // since coverage guarantees exactly one row per ramp. Intensities stay signed and
        // unnormalized. The normalized flag is set only when more than one ramp was averaged.
        foreach (var g in groups) { ct.ThrowIfCancellationRequested(); var contribution = g.OrderBy(r => r.Trace.SourceIndex).ToArray(); var values = new double[cells.Length]; try { foreach (var row in contribution) { var rebinned = Rebin(row.Trace, common, ct); for (int i = 0; i < values.Length; i++) { ct.ThrowIfCancellationRequested(); values[i] += rebinned[cells.Length - 1 - i] / snapshots.Length; } } } catch (InvalidDataException) { return Reject("spectral-mean:incomplete-measured-cell-support"); } if (values.Any(v => !double.IsFinite(v))) return Reject("spectral-mean:nonfinite-signed-mean"); var bMin = contribution.Min(r => r.Trace.BValueSi); var bMax = contribution.Max(r => r.Trace.BValueSi); var dMin = contribution.Min(r => r.Audit!.BigDeltaSeconds!.Value); var dMax = contribution.Max(r => r.Audit!.BigDeltaSeconds!.Value); means.Add(new("gradient:" + g.Key.ToString("R", CultureInfo.InvariantCulture), ppm.ToArray(), width.ToArray(), values, g.Key, bMin, bMax, dMin, dMax, contribution.Select(r => r.Contribution).ToArray(), snapshots.Length > 1)); }
        // A differing b or delta within a level is allowed but flagged, because the mean is then
        // descriptive only.
        if (means.Any(r => r.MinimumBSi != r.MaximumBSi || r.MinimumDeltaSeconds != r.MaximumDeltaSeconds)) warnings.Add("spectral-mean:unequal-b-or-delta-descriptive-only"); if (!effectiveKnown) warnings.Add("spectral-mean:recorded-gradient-percent-not-calibrated-effective-gradient"); ct.ThrowIfCancellationRequested(); return new(means.ToArray(), [.. warnings.Distinct(StringComparer.Ordinal)], snapshots.Length, true, effectiveKnown);
        // On rejection, each row becomes its own unaveraged trace with single-value b and delta
        // ranges. Arrays are copied so the result does not share buffers with the traces.
        ReportAttenuatingSpectra Reject(string reason) { warnings.Add(reason); ct.ThrowIfCancellationRequested(); return new(rows.Select(r => new ReportAttenuatingSpectrum(r.Trace.Key, r.Trace.Ppm.ToArray(), r.Trace.WidthPpm.ToArray(), r.Trace.Intensity.ToArray(), r.Contribution.GradientPercent, r.Trace.BValueSi, r.Trace.BValueSi, r.Contribution.DeltaSeconds, r.Contribution.DeltaSeconds, [r.Contribution], false)).ToArray(), [.. warnings.Distinct(StringComparer.Ordinal)], snapshots.Length, false, effectiveKnown); }
    }
    /// <summary>
    /// An audit row is bound only for a direct observation whose row operator selects exactly one
    /// source row with weight exactly 1. That row's experiment number and measured b must also
    /// equal the trace's values exactly. Anything else returns null, so the row later counts as
    /// lacking documented settings.
    /// </summary>
    private static DiffusionAcquisitionRowAudit? BoundAudit(RampMapSource source, AverageSpectrumTrace trace) { if (trace.ObservationKind != "direct" || trace.ExperimentNumber is null || source.Map.ForwardModel?.AcquisitionAudit is not { } audit || trace.RowIndex >= source.Map.ForwardModel.RowOperator.Length) return null; var op = source.Map.ForwardModel.RowOperator[trace.RowIndex]; if (op.SourceIndices.Length != 1 || op.Weights.Length != 1 || op.Weights[0] != 1d) return null; int srcIx = op.SourceIndices[0]; if (srcIx < 0 || srcIx >= audit.Rows.Length) return null; var row = audit.Rows[srcIx]; return row.Experiment == trace.ExperimentNumber.Value && row.MeasuredBSi == trace.BValueSi ? row : null; }
    private static bool Positive(double? v) => v is { } x && double.IsFinite(x) && x > 0; private static bool Nonnegative(double? v) => v is { } x && double.IsFinite(x) && x >= 0;
    /// <summary>
    /// Every field compared by Settings, plus gradient percent in [-100, 100] and a positive big
    /// delta, must be present and finite. The later grouping and delta range dereference these
    /// values unchecked.
    /// </summary>
    private static bool DocumentedSettings(DiffusionAcquisitionRowAudit row) => row.MetadataStatus is "captured" or "partial" && !string.IsNullOrWhiteSpace(row.Sequence) && !string.IsNullOrWhiteSpace(row.Nucleus) && !string.IsNullOrWhiteSpace(row.Solvent) && !string.IsNullOrWhiteSpace(row.ProbeHeader) && !string.IsNullOrWhiteSpace(row.GradientShape) && row.GradientPercent is { } g && double.IsFinite(g) && g is >= -100 and <= 100 && Positive(row.ReceiverGain) && Positive(row.ScanCount) && Positive(row.Pulse30Microseconds) && Positive(row.BigDeltaSeconds) && Nonnegative(row.RecoverySeconds) && Nonnegative(row.RelaxationDelaySeconds) && !string.IsNullOrWhiteSpace(row.GradientSource) && !string.IsNullOrWhiteSpace(row.AcqusSha256);
    /// <summary>
    /// The anonymous type gives value equality, so Distinct can compare rows. Text fields are
    /// trimmed and case-folded first, so spacing or case differences alone do not cause a settings
    /// mismatch. Big delta and gradient percent are left out, so they may differ between rows.
    /// </summary>
    private static object Settings(DiffusionAcquisitionRowAudit r) => new { Sequence = r.Sequence.Trim().ToUpperInvariant(), Nucleus = r.Nucleus.Trim().ToUpperInvariant(), Solvent = InternalReferenceCatalogue.NormalizeSolvent(r.Solvent), Probe = r.ProbeHeader.Trim(), Grad = r.GradientShape.Trim().ToUpperInvariant(), r.ReceiverGain, r.ScanCount, r.Pulse30Microseconds, r.RecoverySeconds, r.RelaxationDelaySeconds, GradientSource = r.GradientSource.Trim() };
    /// <summary>
    /// Relative tolerance of 1e-12 with an absolute floor of 1e-12 for magnitudes below 1. This
    /// keeps values near zero from requiring bit-exact equality.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-12 * Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));
    /// <summary>
    /// Cells are sorted by lower edge and must be finite, have positive width and not overlap by
    /// more than a relative tolerance. Any violation, or more than the cell limit, throws
    /// InvalidDataException, which the caller turns into a rejection reason.
    /// </summary>
    private static Cell[] Cells(AverageSpectrumTrace trace, CancellationToken ct) { var cells = Enumerable.Range(0, trace.Ppm.Length).Select(i => new Cell(trace.Ppm[i] - trace.WidthPpm[i] / 2d, trace.Ppm[i] + trace.WidthPpm[i] / 2d, i)).OrderBy(c => c.Lower).ToArray(); if (cells.Length > MaximumCommonCells) throw new InvalidDataException("Spectral support resource limit exceeded."); for (int i = 0; i < cells.Length; i++) { ct.ThrowIfCancellationRequested(); var c = cells[i]; if (!double.IsFinite(c.Lower + c.Upper) || c.Upper <= c.Lower || (i > 0 && c.Lower < cells[i - 1].Upper - 1e-12 * Math.Max(1d, Math.Abs(c.Lower)))) throw new InvalidDataException("Invalid or overlapping measured spectral cells."); } return cells; }
    /// <summary>
    /// This is a merge walk over two sorted, non-overlapping cell lists that keeps only overlaps
    /// wider than a relative tolerance. Whichever cell ends first is advanced, and both advance
    /// when their ends are equal. Result indices are 0 because these cells carry no source
    /// intensity.
    /// </summary>
    private static Cell[] Intersect(Cell[] A, Cell[] B, CancellationToken ct) { var I = new List<Cell>(); int a = 0, b = 0; while (a < A.Length && b < B.Length) { ct.ThrowIfCancellationRequested(); double lo = Math.Max(A[a].Lower, B[b].Lower), hi = Math.Min(A[a].Upper, B[b].Upper); if (hi > lo + 1e-12 * Math.Max(1d, Math.Max(Math.Abs(lo), Math.Abs(hi)))) { I.Add(new(lo, hi, 0)); if (I.Count > MaximumCommonCells) throw new InvalidDataException("Common spectral support resource limit exceeded."); } if (A[a].Upper < B[b].Upper) a++; else if (B[b].Upper < A[a].Upper) b++; else { a++; b++; } } return I.ToArray(); }
    /// <summary>
    /// Each target cell gets the overlap-weighted mean of source intensities, so a target cell
    /// half-covered by a source cell of 4 and half by one of 2 gets 3. A cell whose covered width
    /// falls short of its width by more than the relative tolerance throws instead of being
    /// averaged over partial support.
    /// </summary>
    private static double[] Rebin(AverageSpectrumTrace trace, Cell[] target, CancellationToken ct) { var src = Cells(trace, ct); var output = new double[target.Length]; int s = 0; for (int t = 0; t < target.Length; t++) { ct.ThrowIfCancellationRequested(); var c = target[t]; while (s < src.Length && src[s].Upper <= c.Lower) s++; double area = 0, overlap = 0; for (int i = s; i < src.Length && src[i].Lower < c.Upper; i++) { ct.ThrowIfCancellationRequested(); var o = Math.Min(src[i].Upper, c.Upper) - Math.Max(src[i].Lower, c.Lower); if (o > 0) { area += trace.Intensity[src[i].Index] * o; overlap += o; } } var width = c.Upper - c.Lower; if (Math.Abs(overlap - width) > 1e-10 * Math.Max(1e-12, width)) throw new InvalidDataException("A mean spectral cell has incomplete measured support."); output[t] = area / width; } return output; }
    private sealed record Row(AverageSpectrumTrace Trace, DiffusionAcquisitionRowAudit? Audit, ReportSpectrumContribution Contribution);
    private readonly record struct Cell(double Lower, double Upper, int Index);
}
