/*
 * A WPF element that turns a DOSY or mass-mode 2D map, either a single ramp or a multi-ramp
 * average, into a precomputed Prepared view and renders it. Prepare validates the request,
 * integrates the weights into projections, can narrow the log range to visible signal, and paints
 * a fixed 1100×600 raster. SetPrepared installs the result and resets zoom. OnRender clears
 * per-pass metrics and draws the interactive canvas when ReportLanguage is null, or the report
 * canvas otherwise. Setters for panel mode, spectrum selection, gain and axis validate their input
 * and then invalidate the visual.
 */
using System.Collections.Concurrent;


using System.Globalization;

using System.IO;

using System.Linq;

using System.Windows;


using System.Windows.Media;

using System.Windows.Media.Imaging;

using System.Text.Json;

using PelbeTor.Core;

using PelbeTor.Prime.App;



namespace PelbeTor.DesktopUi;



public sealed partial class RampMapAveragePlot : FrameworkElement {

    /// <summary>
    /// Shared empty spectrum context, used as SpectrumContext when nothing is prepared.
    /// </summary>
    private static readonly AverageSpectrumContext emptySpectra = AverageSpectrumContext.FromSources([], CancellationToken.None);

    /// <summary>
    /// Edge cells holding at least 1 percent of the peak marginal count as signal at a limit.
    /// Notices, frame strips and boundary markers all use this value.
    /// </summary>
    private const double VisibleBoundaryFraction = .01;
    /// <summary>
    /// Unzoomed prepared view; it stays null until SetPrepared runs.
    /// </summary>
    private Prepared? prepared;

    /// <summary>
    /// Only "acquired" and "projection" are accepted, as enforced by the TopPanelMode setter.
    /// </summary>
    private string topPanelMode = "acquired";
    internal AcquiredYMode SpectrumAxisMode { get; private set; }
    internal AcquiredYBounds ManualSpectrumBounds { get; private set; } = new(-1, 1);
    /// <summary>
    /// Manual mode requires valid limits and throws otherwise.
    /// </summary>
    internal void SetSpectrumAxis(AcquiredYMode mode, AcquiredYBounds limits) {
        if (mode == AcquiredYMode.Manual && !limits.Valid) throw new ArgumentOutOfRangeException(nameof(limits));
        SpectrumAxisMode = mode;
        // Valid limits are stored in any mode, so they are kept for a later switch back to manual.
        if (limits.Valid) ManualSpectrumBounds = limits;
        InvalidateVisual();
    }

    private AcquiredScaleView? cachedAxis;
    /// <summary>
    /// Cache key: spectrum context, selection key, visible ppm range, mode and manual limits.
    /// </summary>
    private (object? context, string label, double left, double right, AcquiredYMode mode, AcquiredYBounds limits) cachedAxisKey;
    private string spectrumSelectionKey = "all-lowest";
    internal AcquiredScaleView? InteractiveAcquiredAxis() {
        // Only the interactive acquired mode with a prepared view has an axis; the caller then
        // falls back to proportional scaling.
        if (ReportLanguage != null || TopPanelMode != "acquired" || CurrentZoomView() is not { } view)
            return null;
        var key = (SpectrumContext, SpectrumSelectionKey, view.LeftPpm, view.RightPpm, SpectrumAxisMode, ManualSpectrumBounds);
        // A matching key returns the cached scale without rescanning the traces.
        if (cachedAxis != null && cachedAxisKey == key) return cachedAxis;
        // All selected traces are merged for each exact ppm value, keeping the lowest and highest
        // finite intensity within the visible range. Example: two traces with 0.3 and −0.1 at one
        // ppm give (−0.1, 0.3).
        var values = new Dictionary<double, (double Low, double High)>();
        foreach (var spectrum in SelectedSpectrumTraces)
            for (var i = 0; i < spectrum.Ppm.Length; i++) {
                var ppm = spectrum.Ppm[i];
                var value = spectrum.Intensity[i];
                if (!double.IsFinite(ppm) || !double.IsFinite(value) || ppm < view.LeftPpm || ppm > view.RightPpm) continue;
                values[ppm] = values.TryGetValue(ppm, out var extrema)
                    ? (Math.Min(extrema.Low, value), Math.Max(extrema.High, value))
                    : (value, value);
            }
        // ppm values are sorted in descending order, the map's left-to-right direction.
        var ppms = values.Keys.OrderByDescending(value => value).ToArray();
        cachedAxisKey = (SpectrumContext, SpectrumSelectionKey, view.LeftPpm, view.RightPpm, SpectrumAxisMode, ManualSpectrumBounds);
        // Resolve receives the low and high envelopes plus indices 0..n−1, and the result is
        // cached before it is returned.
        return cachedAxis = AcquiredSpectrumScale.Resolve(
            ppms,
            [ppms.Select(value => values[value].Low).ToArray(), ppms.Select(value => values[value].High).ToArray()],
            Enumerable.Range(0, ppms.Length).ToArray(),
            SpectrumAxisMode,
            ManualSpectrumBounds);
    }

    /// <summary>
    /// Falls back to the shared empty context when nothing is prepared.
    /// </summary>
    public AverageSpectrumContext SpectrumContext => prepared?.Spectra ?? emptySpectra;
    public string TopPanelMode {
        get => topPanelMode;
        set {
            // Any other value throws, so drawing code only needs to handle the two modes.
            if (value is not ("acquired" or "projection")) throw new ArgumentOutOfRangeException(nameof(value));
            topPanelMode = value; InvalidateVisual();
        }
    }
    public string SpectrumSelectionKey {
        get => spectrumSelectionKey;
        set {
            // A null selection reverts to the default "all-lowest" key.
            spectrumSelectionKey = value ?? "all-lowest";
            InvalidateVisual();
        }
    }
    private double spectrumGain = 1;
    public double SpectrumGain {
        get => spectrumGain;
        set {
            // Only gains of 1, 2, 5, 10 and 20 are accepted.
            if (value is not (1 or 2 or 5 or 10 or 20)) throw new ArgumentOutOfRangeException(nameof(value));
            spectrumGain = value; InvalidateVisual();
        }
    }
    /// <summary>
    /// Recomputed from the context on every access, so it always reflects the current selection
    /// key.
    /// </summary>
    public IReadOnlyList<AverageSpectrumTrace> SelectedSpectrumTraces => SpectrumContext.Select(SpectrumSelectionKey);
    /// <summary>
    /// Example: intensities 0.4, −0.9 and NaN give 0.9; no finite values give 0.
    /// </summary>
    public double SpectrumMaximumAbsolute => SelectedSpectrumTraces.SelectMany(trace => trace.Intensity).Where(double.IsFinite).Select(Math.Abs).DefaultIfEmpty(0).Max();
    public bool SpectrumVisuallyClipped { get; private set; }
    internal double SpectrumZeroY { get; private set; }
    internal int SpectrumConnectedSegments { get; private set; }
    private readonly List<SpectrumSegmentMetric> spectrumSegments = [];
    internal IReadOnlyList<SpectrumSegmentMetric> RenderedSpectrumSegments => spectrumSegments;
    private double visualThreshold = .002;
    public double VisualThreshold {
        get => visualThreshold;
        set {
            // The same range Prepare accepts for its threshold.
            if (!double.IsFinite(value) || value < .0001 || value > .2)
                throw new ArgumentOutOfRangeException(nameof(value));
            visualThreshold = value;
        }
    }
    internal Rect MapBounds { get; private set; }
    internal Rect ProjectionBounds { get; private set; }
    private readonly List<AveragePlotTextMetric> displayTextMetrics = [];
    internal Rect TitleBounds { get; private set; }
    internal Rect SpectrumPanelBounds { get; private set; }
    internal Rect SpectrumBounds { get; private set; }
    internal Rect SpectrumClipBounds { get; private set; }
    internal IReadOnlyList<AveragePlotTextMetric> DisplayTextMetrics => displayTextMetrics;
    /// <summary>
    /// A non-null value switches OnRender to the report canvas and turns off zoom gestures and the
    /// acquired axis view.
    /// </summary>
    public string? ReportLanguage { get; set; }
    public string ReportDiagnostic { get; set; } = "";
    /// <summary>
    /// In OnRender this takes precedence over both ReportLanguage and the UI language.
    /// </summary>
    internal string? CapturedLanguage { get; set; }

    /// <summary>
    /// Snapshot of the visible, zoomed view together with the current spectrum axis mode and
    /// limits, which SetPrepared reapplies. Throws when nothing is prepared.
    /// </summary>
    internal Prepared CapturePrepared() => (CurrentZoomView() ?? throw new InvalidOperationException("No completed average is displayed.")) with {
        CapturedSpectrumMode = SpectrumAxisMode, CapturedSpectrumLimits = ManualSpectrumBounds
    };
    public string DisplayLabel => prepared?.Label ?? "";
    public string Representation => prepared?.Representation ?? "original";
    public double[] AxisValues => prepared?.Axis.ToArray() ?? [];
    public double[] ProjectionValues => prepared?.Projection.ToArray() ?? [];
    /// <summary>
    /// Example: MinimumLog −1 gives 0.1; without a prepared view the result is NaN.
    /// </summary>
    public double DisplayMinimum => prepared is null ? double.NaN : Math.Pow(10, prepared.MinimumLog);
    public double DisplayMaximum => prepared is null ? double.NaN : Math.Pow(10, prepared.MaximumLog);
    public ReportAttenuatingSpectra? ReportSpectra { get; set; }
    public ReportSpectrumAnnotations? ReportAnnotations { get; set; }
    internal int ReportSpectrumTraceCount { get; private set; }
    internal int ReportAnnotationCount { get; private set; }

    private readonly List<System.Windows.Point> boundaryPoints = [];
    private readonly List<AverageReferenceMarkerMetric> referenceMarkers = [];
    private readonly List<string> referenceCallouts = [];

    /// <summary>
    /// The exporter draws through DrawDetachedReport, which runs the normal OnRender path.
    /// </summary>
    public void ExportPng(string path, PngExportOptions options, bool overwrite = false, CancellationToken ct = default) =>
        PngPlotExporter.Export(path, this, options, DrawDetachedReport, overwrite, ct);

    /// <summary>
    /// Gestures and zoom are cleared before the new view is installed, so an old zoom window does
    /// not apply to new data.
    /// </summary>
    internal void SetPrepared(Prepared value) {
        Navigation.Clear();
        zoomWindow = null;
        prepared = value;
        referenceMarkers.Clear();
        // A captured spectrum mode is applied through SetSpectrumAxis, which validates manual
        // limits.
        if (value.CapturedSpectrumMode is { } mode) SetSpectrumAxis(mode, value.CapturedSpectrumLimits);
        InvalidateVisual();
    }

    internal void DrawDetachedReport(DrawingContext dc) => OnRender(dc);
    /// <summary>
    /// Average view: discrete weights included, no ppm exclusions, an equal-weights label,
    /// references from each source snapshot, and evidence derived from the average.
    /// </summary>
    internal static Prepared Prepare(Average2D average, string representation, CancellationToken ct,
        bool fitViewToSignal = true, string? language = null, double visualThreshold = .002) => Prepare(average.Ppm, average.WidthPpm, average.Axis, average.AxisLowerEdges, average.AxisUpperEdges, average.Weights, average.DiscreteWeights,
        new bool[average.Ppm.Length],
        average.AxisMode,
        (language ?? UiText.Language) == "es" ? $"Promedio de {average.Sources.Length} rampas · pesos iguales" : $"Average of {average.Sources.Length} ramps · equal weights",
        representation, average.Field, average.Projection, ct, fitViewToSignal, visualThreshold,
        AverageSpectrumContext.FromSources(average.SourceSnapshots, ct), references: PrepareReferences(average.SourceSnapshots, ct), averageView: true) with {
            DisplayedAverage = average,
            RequestedFit = fitViewToSignal,
            Evidence = ProjectionPresentation.From(average)
        };

    /// <summary>
    /// Single-ramp original view with no Gaussian field or model, so there is no band evidence.
    /// </summary>
    internal static Prepared Prepare(RampMapSource source, CancellationToken ct, bool fitViewToSignal = true,
        double visualThreshold = .002) => Prepare(source.Map.Ppm, source.Map.WidthPpm, source.Axis, source.AxisLowerEdges, source.AxisUpperEdges, source.Map.Weights, null, source.Map.Excluded, source.AxisMode, source.Label,
        "original", null, null, ct, fitViewToSignal, visualThreshold,
        AverageSpectrumContext.FromSources(new[] { source }, ct), references: PrepareReferences(new[] { source }, ct)) with {
            Evidence = null
        };

    /// <summary>
    /// Report view of one ramp. It is validated first, auto-fits only when no viewport is given,
    /// and uses the view's threshold. Residual views carry no evidence.
    /// </summary>
    internal static Prepared Prepare(RampMapSource source, ReportMapSingleView view, CancellationToken ct) {
        view.Validate(source);
        return Prepare(source.Map.Ppm, source.Map.WidthPpm, source.Axis, source.AxisLowerEdges, source.AxisUpperEdges, source.Map.Weights,
            null, source.Map.Excluded, source.AxisMode, source.Label, view.Representation, view.Field, view.Projection,
            ct, fitViewToSignal: view.Viewport is null, visualThreshold: view.Threshold,
            spectra: AverageSpectrumContext.FromSources(new[] { source }, ct), viewport: view.Viewport,
            references: PrepareReferences(new[] { source }, ct)) with {
                Evidence = view.Representation == "residual" ? null : ProjectionPresentation.From(view.Projection, source.Axis,
                    new DosyProjectionSource(source.Map, source.Axis, source.AxisMode, null, "original").Continuous)
            };
    }

    /// <summary>
    /// Builds the full Prepared view: per-axis maxima and marginals, the ppm projection, the
    /// visible log and ppm range, and the coloured raster. ct is checked per ppm row and during
    /// colouring.
    /// </summary>
    private static Prepared Prepare(double[] ppm, double[] ppmWidths, double[] axis, double[]? lower, double[]? upper, double[] weights,
        double[]? discreteWeights, bool[] excluded, string mode, string label, string representation, DosyGaussianField? field,
        DosyProjectionModel? model, CancellationToken ct, bool fitViewToSignal, double visualThreshold,
        AverageSpectrumContext spectra, DosyViewport? viewport = null, AverageReferenceCoordinate[]? references = null,
        bool averageView = false) {
        ct.ThrowIfCancellationRequested();
        // Only three representations exist; model and residual need a fitted field.
        if (representation is not ("original" or "model" or "residual")) throw new ArgumentException("Invalid field representation.");
        if (representation != "original" && field is null) throw new InvalidOperationException("Fit a Gaussian field first.");
        // The model is dropped for residual views and whenever it was fitted to a different
        // representation.
        if (representation == "residual" || model?.SourceRepresentation != representation) model = null;
        // The threshold must be finite and between 0.0001 and 0.2.
        if (!double.IsFinite(visualThreshold) || visualThreshold is < .0001 or > .2)
            throw new ArgumentOutOfRangeException(nameof(visualThreshold));
        var n = axis.Length;
        // Prime maps do not contractually guarantee that a declared axis can be
        // produced by pow(10, log10(...)). Their own finite cell box is therefore
        // the geometry; the axis remains a finite declared coordinate.
        var widths = lower is not null && upper is not null ? lower.Zip(upper, (a, b) => Math.Log10(b / a)).ToArray() : DosyGaussianField.LogWidths(axis);
        // A usable cell has a finite positive axis value and width, and finite positive edges when
        // edges are given.
        bool domain(int i) => double.IsFinite(axis[i]) && axis[i] > 0 && double.IsFinite(widths[i]) && widths[i] > 0
            && (lower is null || double.IsFinite(lower[i]) && lower[i] > 0)
            && (upper is null || double.IsFinite(upper[i]) && upper[i] > 0);
        // Log edges come from the explicit edges, or from half the log width on each side of the
        // axis value.
        double lowerLog(int i) => lower is not null ? Math.Log10(lower[i]) : Math.Log10(axis[i]) - widths[i] / 2;
        double upperLog(int i) => upper is not null ? Math.Log10(upper[i]) : Math.Log10(axis[i]) + widths[i] / 2;
        var valid = Enumerable.Range(0, n).Where(domain).ToArray();
        // With no usable cell nothing can be framed, so preparation fails.
        if (valid.Length == 0) throw new InvalidDataException("No finite declared axis cells are available for display.");
        var curved = new double[n];
        var curvedError = new double[n];
        double maximumDensity = 0;
        var marginal = new double[n];
        var fittedMarginal = new double[n];
        var activeMarginal = new double[n];
        var projection = new double[ppm.Length];
        // A sampler exists only for model and residual views that have a field.
        var sampler = field is null || representation == "original"
            ? null
            : new DosyGaussianField.Sampler(field, axis);
        var diffusionRow = new double[n];
        // Example: raw 2 with expected 3 gives 3 for model and −1 for residual; original keeps 2.
        double modelValue(double raw, double expected) => representation switch {
            "model" => Math.Max(raw, expected),
            "residual" => raw - expected,
            _ => raw
        };
        // Transformed values are cached only for grids up to 4,194,304 cells; larger grids are
        // resampled row by row in the raster pass.
        var transformed = sampler is not null && weights.Length <= 1024L * 1024L * 4L ? new double[weights.Length] : null;
        // Weights are stored ppm-major, so cell (j, i) is at j × n + i; excluded ppm rows are
        // skipped.
        foreach (var j in Enumerable.Range(0, ppm.Length).Where(j => !excluded[j])) {
            ct.ThrowIfCancellationRequested();
            sampler?.Row(ppm[j], diffusionRow);
            foreach (var i in valid) {
                var offset = j * n + i;
                // Weight per log width gives density. Example: 0.5 over 0.25 decades is 2.
                var raw = weights[offset] / widths[i];
                // Discrete weights are added to the expected density without being sampled.
                var discrete = discreteWeights is null ? 0 : discreteWeights[offset] / widths[i];
                var expected = diffusionRow[i] + discrete;
                var adjusted = modelValue(raw, expected);
                // curved keeps each axis cell's largest raw density across ppm, and maximumDensity
                // the overall largest.
                curved[i] = Math.Max(curved[i], raw);
                maximumDensity = Math.Max(maximumDensity, raw);
                // curvedError tracks the largest absolute adjusted value, so negative residuals
                // also count toward framing.
                curvedError[i] = Math.Max(curvedError[i], Math.Abs(adjusted));
                // Marginals integrate density over ppm cell widths.
                marginal[i] += raw * ppmWidths[j];
                fittedMarginal[i] += expected * ppmWidths[j];
                activeMarginal[i] += adjusted * ppmWidths[j];
                // The ppm projection sums raw weights over all usable axis cells.
                projection[j] += weights[offset];
                if (transformed is not null) transformed[offset] = adjusted;
            }
        }
        var start = 0;
        var end = valid.Length - 1;
        // Auto-fit keeps the valid cells whose curves reach the threshold fraction of their own
        // maximum.
        if (fitViewToSignal) {
            var keep = new bool[n];
            void markValues(double[] values, double maximum) {
                // Curves of the wrong length or without a positive maximum mark nothing.
                if (values.Length != n || !(maximum > 0)) return;
                foreach (var i in valid)
                    if (Math.Abs(values[i]) >= maximum * visualThreshold) keep[i] = true;
            }
            // Both per-cell maxima are compared against maximumDensity.
            foreach (var values in new[] { curved, curvedError })
                markValues(values, maximumDensity);
            // The raw marginal uses its own maximum.
            markValues(marginal, marginal.Max());
            // The active marginal is compared by absolute value, so signed residuals are included.
            markValues(activeMarginal, valid.Max(i => Math.Abs(activeMarginal[i])));
            if (model is not null) {
                // Observed and fitted model curves share a single maximum.
                var observedMaximum = Math.Max(
                    model.Observed.Select(Math.Abs).DefaultIfEmpty(0).Max(),
                    model.Fitted.Select(Math.Abs).DefaultIfEmpty(0).Max());
                markValues(model.Observed, observedMaximum);
                markValues(model.Fitted, observedMaximum);
                var smallest = valid.Min(i => axis[i]);
                var largest = valid.Max(i => axis[i]);
                // The cell nearest in log to each in-range band centre is kept, so every band
                // stays in view.
                foreach (var band in model.Bands.Where(b => double.IsFinite(b.Center) && b.Center >= smallest && b.Center <= largest))
                    keep[valid.MinBy(i => Math.Abs(Math.Log10(axis[i] / band.Center)))] = true;
            }
            // Positions refer to the valid list, not to raw axis indices.
            var kept = Enumerable.Range(0, valid.Length).Where(k => keep[valid[k]]).ToArray();
            if (kept.Length != 0) {
                // Two valid cells of padding on each side. Example: kept positions 3 to 5 of 10
                // give start 1 and end 7. If nothing is kept, the full range remains.
                start = Math.Max(0, kept[0] - 2);
                end = Math.Min(valid.Length - 1, kept[^1] + 2);
            }
        }
        // The log range spans the outer edges of the shown cells.
        var shown = valid.Skip(start).Take(end - start + 1).ToArray();
        var min = shown.Min(i => lowerLog(i));
        var max = shown.Max(i => upperLog(i));
        // Single-ramp auto-fit widens the range so that in-range references stay visible.
        if (fitViewToSignal && viewport is null && !averageView) {
            var fullMin = valid.Min(i => lowerLog(i));
            var fullMax = valid.Max(i => upperLog(i));
            foreach (var reference in references ?? []) {
                if (reference.Coordinate is not > 0) continue;
                var logCoordinate = Math.Log10(reference.Coordinate.Value);
                // References outside the measured range are ignored rather than widening past the
                // support.
                if (logCoordinate < fullMin || logCoordinate > fullMax) continue;
                // Each reference gets ±0.04 decades, capped at the measured limits.
                min = Math.Min(min, Math.Max(fullMin, logCoordinate - .04));
                max = Math.Max(max, Math.Min(fullMax, logCoordinate + .04));
            }
        }
        // The ppm extent runs from the outer cell edges and is widened by the first trace of each
        // source.
        var left = ppm.Select((p, j) => p - ppmWidths[j] / 2).Min();
        var right = ppm.Select((p, j) => p + ppmWidths[j] / 2).Max();
        foreach (var trace in spectra.Traces.GroupBy(t => t.SourceIndex).Select(g => g.First()))
            for (var j = 0; j < trace.Ppm.Length; j++) {
                left = Math.Min(left, trace.Ppm[j] - trace.WidthPpm[j] / 2);
                right = Math.Max(right, trace.Ppm[j] + trace.WidthPpm[j] / 2);
            }
        // An explicit viewport overrides both ranges.
        if (viewport is not null) {
            left = viewport.MinimumPpm;
            right = viewport.MaximumPpm;
            min = viewport.MinimumLogQ;
            max = viewport.MaximumLogQ;
        }
        // Any mode other than "DOSY" is treated as a mass axis.
        bool mass = mode != "DOSY";
        // The raster is always 1100×600 pixels; zooming stretches it instead of rebuilding it.
        const int rasterWidth = 1100;
        const int rasterHeight = 600;
        // MapX puts high ppm at column 0.
        double MapX(double value) => (right - value) / (right - left) * rasterWidth;
        // MapY puts the upper log at row 0 for DOSY and the lower log for mass. Example: DOSY with
        // logs 0 to 2 maps 1.5 to row 150.
        double MapY(double log) => (mass ? log - min : max - log) / (max - min) * rasterHeight;
        var rasterValues = new double[rasterWidth * rasterHeight];
        var hasVisibleRaster = false;
        for (var j = 0; j < ppm.Length; j++) {
            ct.ThrowIfCancellationRequested();
            if (excluded[j]) continue;
            // Without cached values the sampler row is regenerated for this ppm.
            if (transformed == null) sampler?.Row(ppm[j], diffusionRow);
            // Columns run from the high-ppm edge to the low-ppm edge, and every cell covers at
            // least one column.
            var firstColumn = Math.Clamp((int)Math.Floor(MapX(ppm[j] + ppmWidths[j] / 2)), 0, rasterWidth - 1);
            var lastColumn = Math.Clamp((int)Math.Ceiling(MapX(ppm[j] - ppmWidths[j] / 2)), firstColumn + 1, rasterWidth);
            for (var i = 0; i < n; i++) {
                // Skips the same unusable cells that domain rejects.
                if (!double.IsFinite(widths[i]) || widths[i] <= 0 || !double.IsFinite(axis[i]) || axis[i] <= 0 || lower is not null && (!double.IsFinite(lower[i]) || lower[i] <= 0) || upper is not null && (!double.IsFinite(upper[i]) || upper[i] <= 0)) continue;
                var fieldDensity = weights[j * n + i] / widths[i];
                var discreteDensity = discreteWeights is null ? 0 : discreteWeights[j * n + i] / widths[i];
                var expected = (sampler is null ? 0 : diffusionRow[i]) + discreteDensity;
                // Cached adjusted values are used when available, otherwise recomputed with the
                // same rule.
                var value = transformed?[j * n + i] ?? modelValue(fieldDensity, expected);
                // Zero values and cells entirely outside the visible ppm or log window leave
                // pixels transparent.
                if (value == 0 || ppm[j] + ppmWidths[j] / 2 < left || ppm[j] - ppmWidths[j] / 2 > right || upperLog(i) < min || lowerLog(i) > max) continue;
                // Log edges are clamped to the window; taking the minimum and maximum rows handles
                // both axis orientations.
                var upperLimit = MapY(Math.Max(min, lowerLog(i)));
                var lowerLimit = MapY(Math.Min(max, upperLog(i)));
                var firstRow = Math.Clamp((int)Math.Floor(Math.Min(upperLimit, lowerLimit)), 0, rasterHeight - 1);
                // Every cell covers at least one row.
                var lastRow = Math.Clamp((int)Math.Ceiling(Math.Max(upperLimit, lowerLimit)), firstRow + 1, rasterHeight);
                for (var yPixel = firstRow; yPixel < lastRow; yPixel++)
                    for (var xPixel = firstColumn; xPixel < lastColumn; xPixel++) {
                        var offset = yPixel * rasterWidth + xPixel;
                        // Where cells overlap a pixel, the value with the larger magnitude wins.
                        if (Math.Abs(value) > Math.Abs(rasterValues[offset])) rasterValues[offset] = value;
                    }
            }
        }
        var pixels = new byte[rasterWidth * rasterHeight * 4];
        // Without a positive density every pixel stays transparent.
        if (maximumDensity > 0)
            for (var i = 0; i < rasterValues.Length; i++) {
                // Cancellation is checked every 8192 pixels.
                if ((i & 8191) == 0) ct.ThrowIfCancellationRequested();
                var visualDensity = Math.Abs(rasterValues[i]) / maximumDensity;
                if (visualDensity < visualThreshold) continue; // Transparent: values are already exactly zero.
                hasVisibleRaster = true;
                // A square root brightens weak cells. Example: density 0.25 gives magnitude 0.5
                // and alpha 188.
                var magnitude = Math.Sqrt(Math.Clamp(visualDensity, 0, 1));
                // Bgra32 stores blue, green, red and alpha in that order. Negative values get one
                // fixed colour, while positive values shift with magnitude.
                pixels[i * 4] = rasterValues[i] < 0 ? (byte)35 : (byte)(156 + 66 * magnitude);
                pixels[i * 4 + 1] = rasterValues[i] < 0 ? (byte)104 : (byte)(151 - 78 * magnitude);
                pixels[i * 4 + 2] = rasterValues[i] < 0 ? (byte)220 : (byte)(40 + 8 * magnitude);
                // Alpha runs from 122 at the threshold to 255 at the maximum.
                pixels[i * 4 + 3] = (byte)(122 + 133 * magnitude);
            }
        // Freezing makes the bitmap immutable, so it can be built off the UI thread and drawn on
        // it.
        var raster = BitmapSource.Create(rasterWidth, rasterHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, rasterWidth * 4);
        raster.Freeze();
        ct.ThrowIfCancellationRequested();
        // Edge fractions compare the marginal at the smallest and largest axis cells with its
        // peak. Example: 3 against 100 gives 0.03.
        var widestOrigin = marginal.Max();
        var lowEdge = valid.MinBy(i => axis[i]);
        var highEdge = valid.MaxBy(i => axis[i]);
        // The marginal fills Projection, the fitted marginal fills Fitted, and the ppm sums fill
        // SpectralProjection. AutoFitted is set only when the window was actually narrowed, and
        // UnmappedBins counts rejected cells.
        return new Prepared(raster, axis.ToArray(), marginal, fittedMarginal, model?.Bands ?? [], ppm.ToArray(), ppmWidths.ToArray(), projection, min, max, left, right,
            mass, label, representation, fitViewToSignal && (start > 0 || end < valid.Length - 1), n - valid.Length, visualThreshold,
            model, spectra, viewport is not null, references) {
            HasOriginalSignal = widestOrigin > 0,
            HasVisibleRaster = hasVisibleRaster,
            ActiveMarginal = activeMarginal,
            LowEdgeFraction = widestOrigin > 0 ? marginal[lowEdge] / widestOrigin : 0,
            HighEdgeFraction = widestOrigin > 0 ? marginal[highEdge] / widestOrigin : 0,
            MeasuredLowerLog = valid.Min(i => lowerLog(i)),
            MeasuredUpperLog = valid.Max(i => upperLog(i))
        };
    }

    protected override void OnRender(DrawingContext dc) {
        var language = CapturedLanguage ?? ReportLanguage ?? UiText.Language;
        var culture = CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB");
        // Background, text metrics, markers, boundary points, tooltip and every layout rectangle
        // are reset before drawing, so stale geometry does not survive a pass.
        base.OnRender(dc);
        var ink = TryFindResource("InkBrush") as Brush ?? Brushes.DarkSlateGray;
        var muted = TryFindResource("MutedBrush") as Brush ?? Brushes.SlateGray;
        var background = TryFindResource("PanelBrush") as Brush ?? Brushes.White;
        var line = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
        dc.DrawRectangle(background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        displayTextMetrics.Clear();
        referenceMarkers.Clear();
        boundaryPoints.Clear();
        ToolTip = null;
        TitleBounds = SpectrumPanelBounds = SpectrumBounds = SpectrumClipBounds = MapBounds = MapFrameBounds =
            ProfileLabelBounds = ProfileDataBounds = ProjectionBounds = Rect.Empty;
        // The zoomed view, if any, is what gets drawn.
        var p = CurrentZoomView();
        // With no view, or a canvas under 420×240, only the background is drawn.
        if (p is null || ActualWidth < 420 || ActualHeight < 240) return;
        // Interactive mode is used only while no report language is set.
        if (ReportLanguage == null) {
            DrawInteractiveCanvas(dc, p, language, culture, ink, muted, line, background);
            return;
        }
        DrawReportCanvas(dc, p, language, culture, ink, muted, line, background);
    }

    /// <summary>
    /// Immutable prepared view. Zooming and capture copy it with with-expressions instead of
    /// recomputing it.
    /// </summary>
    internal sealed record Prepared(BitmapSource Raster, double[] Axis, double[] Projection, double[] Fitted,
        DosyProjectionBand[] Bands, double[] Ppm, double[] PpmWidths, double[] SpectralProjection, double MinimumLog, double MaximumLog,
        double LeftPpm, double RightPpm, bool Mass, string Label, string Representation,
        bool AutoFitted, int UnmappedBins, double VisualThreshold, DosyProjectionModel? ProjectionModel,
        AverageSpectrumContext Spectra, bool CapturedViewport = false, AverageReferenceCoordinate[]? References = null) {
        internal Average2D? DisplayedAverage { get; init; }
        internal bool RequestedFit { get; init; }
        internal ProjectionPresentation? Evidence { get; init; }
        /// <summary>
        /// Active marginal: model or residual adjusted values integrated over ppm.
        /// </summary>
        internal double[] ActiveMarginal { get; init; } = [];
        internal double LowEdgeFraction { get; init; }
        internal double HighEdgeFraction { get; init; }
        internal double MeasuredLowerLog { get; init; }
        internal double MeasuredUpperLog { get; init; }
        /// <summary>
        /// Extent the raster was built for, set only on zoomed copies so DrawZoomRaster can place
        /// the bitmap.
        /// </summary>
        internal DosyViewport? RasterDomain { get; init; }
        /// <summary>
        /// Spectrum axis state captured with the view and reapplied by SetPrepared; null leaves the
        /// current axis unchanged.
        /// </summary>
        internal AcquiredYMode? CapturedSpectrumMode { get; init; }
        internal AcquiredYBounds CapturedSpectrumLimits { get; init; }
        internal bool HasOriginalSignal { get; init; }
        internal bool HasVisibleRaster { get; init; }
    }
}
