/*
 * Draws either echo-time profiles (Mode 0 for magnitude, Mode 2 for inversion residual) or a D–T₂
 * distribution (Mode 1, and Modes 3 and 4 taken from the Gaussian field) as a colour map, with
 * projection curves along the top and right edges in distribution views. Before any density is
 * read, EnsureDensity checks Fit and drops a Gaussian field or display that no longer matches it.
 * It also caches the amplitudes divided by their log-cell widths, keyed by the Fit reference plus
 * a content hash. The map is resampled bilinearly on logarithmic axes and each cell is coloured by
 * the square root of its magnitude.
 */
using System;
using System.IO;
using System.Linq;
using PelbeTor.Core;
using System.Windows;
using System.Windows.Media;
using ScientificMath = PelbeTor.Core.ScientificReliability;

namespace PelbeTor.DesktopUi;

public sealed class UfNotebookPlot : FrameworkElement
{
    /// <summary>
    /// Brush for text, the frame and the projection curves; the constructor binds it to the
    /// InkBrush resource.
    /// </summary>
    public static readonly DependencyProperty InkProperty = DependencyProperty.Register(
        "Ink",
        typeof(Brush),
        typeof(UfNotebookPlot),
        new FrameworkPropertyMetadata(Brushes.Navy, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Fills the background and is the starting colour of both colour ramps when it is a
    /// SolidColorBrush; other brushes fall back to white for the ramps.
    /// </summary>
    public static readonly DependencyProperty SurfaceProperty = DependencyProperty.Register(
        "Surface",
        typeof(Brush),
        typeof(UfNotebookPlot),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public UfNotebookProfiles? Profiles { get; set; }
    public UfSeparableResult? Fit { get; set; }
    public UfGaussianField? GaussianField { get; set; }

    public UfGaussianDisplay? GaussianDisplay { get; set; }
    /// <summary>
    /// 0 is profile magnitude, 1 is D–T₂ density, 2 is the inversion residual by position, 3 is the
    /// Gaussian residual and 4 is the Gaussian model; 3 and above need GaussianField.
    /// </summary>
    public int Mode { get; set; }
    /// <summary>
    /// Raised when a Gaussian field is discarded because it no longer fits the current result, so
    /// its owner can rebuild it.
    /// </summary>
    public event EventHandler? GaussianFieldInvalidated;
    /// <summary>
    /// Together with densityFingerprint, this is the cache key: the cached arrays below are reused
    /// only for this exact object with an unchanged content hash.
    /// </summary>
    private UfSeparableResult? densitySource;
    private string? densityFingerprint;
    /// <summary>
    /// Indexed [D][T₂]: amplitude per unit log D per unit log T₂.
    /// </summary>
    private double[][]? originalDensity;
    private double[]? originalDProjection;
    private double[]? originalT2Projection;
    /// <summary>
    /// Set to a message when Fit cannot be shown, to an empty string when there is no Fit, and to
    /// null when the density is valid.
    /// </summary>
    public string? DensityError { get; private set; }

    /// <summary>
    /// Runs before every density read and again on each render, so Gaussian consistency checks
    /// happen even when the density cache itself is still current.
    /// </summary>
    private void EnsureDensity()
    {
        // Requires at least two finite positive values that are strictly monotone in log; {1e-9,
        // 2e-9, 4e-9} passes, while {1, 2, 2} fails on its zero step.
        static bool AxisValid(double[]? axis)
        {
            if (axis is null || axis.Length < 2 || axis.Any(v => !double.IsFinite(v) || v <= 0)) return false;
            var logs = axis.Select(Math.Log10).ToArray();
            var steps = logs.Zip(logs.Skip(1), (a, b) => b - a).ToArray();
            return steps.All(v => v > 0) || steps.All(v => v < 0);
        }

        var source = Fit;
        if (source is null)
        {
            ClearDensityCache(string.Empty);
            return;
        }
        // Each row must match the T₂ axis length and hold finite non-negative amplitudes;
        // otherwise the cache and any Gaussian field are cleared rather than left stale.
        if (!AxisValid(source.DSi) || !AxisValid(source.EffectiveT2Seconds)
            || source.AmplitudesDByT2 is null
            || source.AmplitudesDByT2.Length != source.DSi.Length
            || source.AmplitudesDByT2.Any(row => row is null
                || row.Length != source.EffectiveT2Seconds.Length
                || row.Any(v => !double.IsFinite(v) || v < 0)))
        { ClearDensityCache("Resultado no representable: revise ejes monótonos positivos, dimensiones y amplitudes finitas no negativas. No se muestra un campo obsoleto."); return; }
        DensityError = null;
        // Hashing the contents as well as comparing references means an in-place change to the
        // same result object still forces a recompute.
        var fingerprint = ScientificMath.Hash(new
        {
            source.InputHash,
            source.Method,
            source.DSi,
            source.EffectiveT2Seconds,
            source.AmplitudesDByT2
        });
        var cachedField = GaussianField;
        if (cachedField is not null)
        {
            // Only argument or data-format failures count as a mismatched field; any other
            // exception propagates out of rendering.
            try { cachedField.Validate(source); }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            {
                GaussianField = null;
                GaussianDisplay = null;
                GaussianFieldInvalidated?.Invoke(this, EventArgs.Empty);
            }
        }
        // A display built from an earlier field or source is dropped even when the field itself
        // remains valid.
        var cachedDisplay = GaussianDisplay;
        if (cachedField is not null && cachedDisplay is not null
            && (cachedDisplay.SourceFingerprint != cachedField.SourceFingerprint
                || cachedDisplay.FieldFingerprint != cachedField.FieldFingerprint))
            GaussianDisplay = null;
        if (ReferenceEquals(densitySource, source) && densityFingerprint == fingerprint) return;
        // Each amplitude is divided by its log-cell area: 0.6 in a cell with widths 0.2 and 0.3
        // gives 0.6 / 0.06 = 10.
        var dw = LogWidths(source.DSi);
        var tw = LogWidths(source.EffectiveT2Seconds);
        originalDensity = source.AmplitudesDByT2.Select((row, i) => row.Select((v, j) => v / (dw[i] * tw[j])).ToArray())
            .ToArray();
        // Each row summed across T₂ and divided only by its D width, giving density per unit log
        // D.
        originalDProjection = source.AmplitudesDByT2.Select((row, i) => row.Sum() / dw[i]).ToArray();
        originalT2Projection = Enumerable.Range(0, tw.Length).Select(j => source.AmplitudesDByT2.Sum(row => row[j]) / tw[j]).ToArray();
        // Very narrow cells can push the division past double range; such results are rejected
        // instead of being drawn.
        if (originalDensity.SelectMany(row => row).Concat(originalDProjection).Concat(originalT2Projection).Any(v => !double.IsFinite(v)))
        { ClearDensityCache("Densidad fuera de rango numérico: revise los ejes y amplitudes originales. No se representan valores desbordados."); return; }
        densitySource = source;
        densityFingerprint = fingerprint;
    }

    /// <summary>
    /// Resets every cached array along with the Gaussian field and display; the event fires only if
    /// a field existed before the reset.
    /// </summary>
    private void ClearDensityCache(string? error)
    {
        var hadField = GaussianField is not null;
        densitySource = null; densityFingerprint = null; originalDensity = null;
        originalDProjection = originalT2Projection = null; GaussianField = null; GaussianDisplay = null;
        DensityError = error;
        if (hadField) GaussianFieldInvalidated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the Gaussian display density when UseGaussianField is set and a field exists,
    /// otherwise the cached original density.
    /// </summary>
    public double[][] ActiveDistributionDensity
    {
        get { EnsureDensity(); return UseGaussianField && GaussianField is { } gaussian ? gaussian.DisplayDensity : originalDensity!; }
    }
    public double[] ActiveDProjectionDensity
    { get { EnsureDensity(); return UseGaussianField && GaussianField is { } f ? f.DisplayDProjectionDensity : originalDProjection!; } }
    public double[] ActiveT2ProjectionDensity
    { get { EnsureDensity(); return UseGaussianField && GaussianField is { } f ? f.DisplayT2ProjectionDensity : originalT2Projection!; } }

    public bool UseGaussianField { get; set; } = true;

    public UfNotebookPlot()
    {
        SetResourceReference(InkProperty, "InkBrush");
        SetResourceReference(SurfaceProperty, "PanelBrush");
    }

    /// <summary>
    /// Paints the background, then returns early with a message when profiles, Fit, a valid density
    /// or a needed Gaussian field is missing.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var ink = (Brush)GetValue(InkProperty);
        dc.DrawRectangle((Brush)GetValue(SurfaceProperty), null, new Rect(RenderSize));
        var profiles = Profiles;
        // Parsed as profiles missing, or a non-zero Mode without Fit; Mode 0 needs only profiles.
        if (profiles is null || Mode != 0 && Fit is null)
        {
            Label(dc, "Prepare perfiles o calcule el mapa exploratorio.", 25, 30, ink);
            return;
        }
        EnsureDensity();
        // Mode 0 is still drawn while the distribution is invalid.
        if (Mode != 0 && DensityError is not null)
        {
            Label(dc, DensityError, 25, 30, ink);
            return;
        }
        if (Mode >= 3 && GaussianField is null)
        {
            Label(dc, "Campo gaussiano no disponible. La inversión original sigue en Mapa D–T₂.", 25, 30, ink);
            return;
        }
        var distribution = Mode == 1 || Mode >= 3;
        // The cached display is used only when a field exists and either the Gaussian view is
        // enabled or Mode is 3 or above.
        var display = GaussianField is not null && (UseGaussianField || Mode >= 3)
            ? GaussianDisplay
            : null;
        var values = Mode == 3
            ? display?.ResidualDensity ?? GaussianField!.ResidualDensity
            : Mode == 4
                ? display?.ModelDensity ?? GaussianField!.ModelDensity
            : !distribution ? (Mode == 2 ? Fit!.ResidualByPosition : profiles.MagnitudeByPosition)
                : display?.DisplayDensity ?? ActiveDistributionDensity;
        var echoes = distribution ? (display?.EffectiveT2Seconds ?? Fit!.EffectiveT2Seconds) : profiles.EchoTimesSeconds;
        var frequencies = distribution ? (display?.DSi ?? Fit!.DSi) : profiles.FrequencyHz;
        var ny = values.Length;
        var nx = values[0].Length;
        // Profile views have no log axes; their samples are placed by evenly spaced index.
        var xlogs = distribution ? echoes.Select(Math.Log10).ToArray() : Array.Empty<double>();
        var ylogs = distribution ? frequencies.Select(Math.Log10).ToArray() : Array.Empty<double>();
        var xLimits = distribution ? AxisLimits(xlogs) : (0, 1);
        var yLimits = distribution ? AxisLimits(ylogs) : (0, 1);
        const double left = 90;
        double top = distribution ? 100 : 45;
        // Distribution views reserve 105 px on the right for the D projection, compared with 45 px
        // for profiles.
        var w = Math.Max(1, ActualWidth - (distribution ? 195 : 135));
        var h = Math.Max(1, ActualHeight - top - 70);
        // Modes 1 and 4 are scaled to the original density's peak, so model and original share one
        // colour scale; Mode 3 and profile modes use their own peak.
        var maximum = distribution && Mode != 3 ? originalDensity!.SelectMany(r => r).Select(Math.Abs).Max() : values.SelectMany(r => r).Select(Math.Abs).Max();
        var baseColor = GetValue(SurfaceProperty) is SolidColorBrush s ? s.Color : Colors.White;
        var positive = Color.FromRgb(45, 139, 233);
        var negative = Color.FromRgb(238, 131, 54);
        // Blends from the surface colour at level 0 to the target at 255; white moving toward 45
        // at level 128 gives 255 − 210·128/255 ≈ 149.6, stored as 149.
        SolidColorBrush Level(Color target, int i) => new(Color.FromRgb(
            (byte)(baseColor.R + (target.R - baseColor.R) * i / 255.0),
            (byte)(baseColor.G + (target.G - baseColor.G) * i / 255.0),
            (byte)(baseColor.B + (target.B - baseColor.B) * i / 255.0)));
        var positiveLevels = Enumerable.Range(0, 256).Select(i => Level(positive, i)).ToArray();
        var negativeLevels = Enumerable.Range(0, 256).Select(i => Level(negative, i)).ToArray();
        // Bilinear interpolation at fractional indices clamped to the grid; (1.5, 2.25) mixes rows
        // 1 and 2 equally, with columns 2 and 3 weighted 0.75 and 0.25.
        double Value(double yy, double xx)
        {
            xx = Math.Clamp(xx, 0, nx - 1);
            yy = Math.Clamp(yy, 0, ny - 1);
            var i = (int)xx;
            var j = (int)yy;
            var right = Math.Min(i + 1, nx - 1);
            var lower = Math.Min(j + 1, ny - 1);
            var x = xx - i;
            var y = yy - j;
            return ((1 - y) * ((1 - x) * values[j][i] + x * values[j][right]) + y * ((1 - x) * values[lower][i] + x * values[lower][right]));
        }
        // Fractional horizontal position of a sample: its log value within the padded limits, or
        // its cell centre for profiles.
        double XFraction(int index) => distribution
            ? (xlogs[index] - xLimits.Item1) / (xLimits.Item2 - xLimits.Item1)
            : (index + 0.5) / nx;
        double YFraction(int index) => distribution
            ? (ylogs[index] - yLimits.Item1) / (yLimits.Item2 - yLimits.Item1)
            : (index + 0.5) / ny;
        // Curves are normalised to their peak absolute value; an all-zero or NaN peak draws
        // nothing, because !(peak > 0) also catches NaN.
        void DrawProjection(double[] series, Func<int, double, Point> point)
        {
            var peak = series.Select(Math.Abs).Max();
            if (!(peak > 0)) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(point(0, series[0] / peak), false, false);
                for (var index = 1; index < series.Length; index++) context.LineTo(point(index, series[index] / peak), true, false);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(ink, 1.5), geometry);
        }

        // No se funde un degradado a cada rectángulo: eso construía miles de pinceles y frenaba el panel.
        // Los niveles se precalculan una vez.
        foreach (var brush in positiveLevels.Concat(negativeLevels)) brush.Freeze();
        // Distribution maps are supersampled to at least 160×128 cells so the log-axis resampling
        // looks smooth; profiles draw one rectangle per sample.
        var sx = distribution ? Math.Max(nx, 160) : nx;
        var sy = distribution ? Math.Max(ny, 128) : ny;
        for (var j = 0; j < sy; j++) for (var i = 0; i < sx; i++)
            {
                var xu = (i + 0.5) / sx;
                var yu = (j + 0.5) / sy;
                // BLogAxis turns a log coordinate into a fractional sample index; for profiles,
                // yu·ny − 0.5 maps a cell centre back to its sample index.
                var value = Value(distribution ? BLogAxis(ylogs, yLimits.Item1 + yu * (yLimits.Item2 - yLimits.Item1)) : yu * ny - 0.5,
                    distribution ? BLogAxis(xlogs, xLimits.Item1 + xu * (xLimits.Item2 - xLimits.Item1)) : xu * nx - 0.5);
                // Square-root scaling: a value at a quarter of the maximum gives √0.25 = 0.5,
                // which is level 127.
                var level = maximum > 0
                    ? Math.Clamp((int)(255 * Math.Sqrt(Math.Abs(value) / maximum)), 0, 255)
                    : 0;
                // Row 0 is drawn at the bottom, and the 0.1 px overlap hides seams between
                // neighbouring rectangles.
                dc.DrawRectangle(value < 0 ? negativeLevels[level] : positiveLevels[level], null,
                    new Rect(left + w * i / sx, top + h * (sy - 1 - j) / sy, w / sx + 0.1, h / sy + 0.1));
            }
        dc.DrawRectangle(null, new Pen(ink, 0.6), new Rect(left, top, w, h));
        var version = UseGaussianField && GaussianField is not null ? "MODELO + SEÑAL CONSERVADA" : "ORIGINAL";
        Label(dc, Mode == 3 ? "D–T₂ · original − modelo · residuo descriptivo firmado"
            : Mode == 4 ? "D–T₂ · MODELO GAUSSIANO PURO · señal no ajustada excluida"
            : distribution ? UiText.F($"D–T₂ efectivo · {UiText.T(version)} · densidad / Δlog D Δlog T₂ · √I visual")
            : Mode == 2 ? "Residuo de inversión firmado · azul + / naranja −"
            : "Magnitud seleccionada · escala común · √I visual", left, 8, ink);
        // Five ticks at integer quarter indices; with nx = 33 they fall on samples 0, 8, 16, 24
        // and 32.
        for (var n = 0; n <= 4; n++)
        {
            var i = n * (nx - 1) / 4;
            var j = n * (ny - 1) / 4;
            Label(dc, echoes[i].ToString("G3", UiText.Culture), left + w * XFraction(i) - 15, top + h + 6, ink);
            // D is scaled by 1e9 to match the 10⁻⁹ m²/s axis label.
            Label(dc, (distribution ? frequencies[j] * 1e9 : frequencies[j]).ToString("G3", UiText.Culture), 18,
                top + h * (1 - YFraction(j)) - 7, ink);
        }
        Label(dc, distribution ? "T₂ efectivo / s · log" : "Tiempo de eco / s", left + 0.3 * w, top + h + 31, ink);
        Label(dc, distribution ? "D / 10⁻⁹ m²/s · log" : "Imagen / Hz", 6, top - 20, ink);

        if (distribution)
        {
            // Without a display, the Mode 3 residual projection is rebuilt as the field's original
            // projection minus its model projection.
            var t2 = Mode == 3 ? display?.ResidualT2ProjectionDensity ?? Enumerable.Range(0, nx).Select(j => GaussianField!.OriginalT2ProjectionDensity[j]
                - GaussianField.ModelT2ProjectionDensity[j]).ToArray() : Mode == 4 ? display?.ModelT2ProjectionDensity ?? GaussianField!.ModelT2ProjectionDensity : display?.DisplayT2ProjectionDensity ?? ActiveT2ProjectionDensity;
            var d = Mode == 3 ? display?.ResidualDProjectionDensity ?? Enumerable.Range(0, ny).Select(i => GaussianField!.OriginalDProjectionDensity[i]
                - GaussianField.ModelDProjectionDensity[i]).ToArray() : Mode == 4 ? display?.ModelDProjectionDensity ?? GaussianField!.ModelDProjectionDensity : display?.DisplayDProjectionDensity ?? ActiveDProjectionDensity;
            // The T₂ projection rises above the map, and the D projection extends to the right of
            // it.
            DrawProjection(t2, (index, v) => new Point(left + w * XFraction(index), top - 8 - 50 * v));
            DrawProjection(d, (index, v) => new Point(left + w + 10 + 60 * v, top + h * (1 - YFraction(index))));
            Label(dc, "Proyecciones de esta vista · integradas en log · sin umbral", left, 30, ink);
        }
    }

    /// <summary>
    /// Cell widths in log10 use one-sided differences at both ends and central half-differences
    /// inside; logs 0, 1, 3 give widths 1, 1.5 and 2.
    /// </summary>
    internal static double[] LogWidths(double[] axis)
    {
        var values = axis.Select(Math.Log10).ToArray();
        return Enumerable.Range(0, axis.Length).Select(i =>
        {
            var d = i == 0 ? values[1] - values[0]
                : i == axis.Length - 1 ? values[^1] - values[^2]
                : (values[i + 1] - values[i - 1]) / 2;
            return Math.Abs(d);
        }).ToArray();
    }

    /// <summary>
    /// Pads each end outward by half its end step and works in either direction: logs 0, 1, 3 give
    /// (−0.5, 4), and logs 3, 1, 0 give (4, −0.5).
    /// </summary>
    internal static (double Low, double High) AxisLimits(double[] logs)
    {
        var direction = Math.Sign(logs[^1] - logs[0]);
        return (logs[0] - direction * Math.Abs(logs[1] - logs[0]) / 2,
            logs[^1] + direction * Math.Abs(logs[^1] - logs[^2]) / 2);
    }

    /// <summary>
    /// Inverse of the log axis: a binary search brackets q, then linear interpolation gives a
    /// fractional index, clamped at both ends. With logs 0, 1, 3 and q = 2, the bracket is [1, 2]
    /// and the result is 1.5.
    /// </summary>
    internal static double BLogAxis(double[] logs, double q)
    {
        var ascending = logs[^1] > logs[0];
        if (ascending ? q <= logs[0] : q >= logs[0]) return 0;
        if (ascending ? q >= logs[^1] : q <= logs[^1]) return logs.Length - 1;
        var L = 0;
        var R = logs.Length - 1;
        while (R - L > 1)
        {
            var m = (R + L) / 2;
            if (ascending ? logs[m] <= q : logs[m] >= q) L = m; else R = m;
        }
        return L + (q - logs[L]) / (logs[R] - logs[L]);
    }

    /// <summary>
    /// Translates the text for display and draws it in 11 pt Segoe UI at the element's current DPI
    /// scale.
    /// </summary>
    private void Label(DrawingContext c, string text, double x, double y, Brush b, double size = 11) => c.DrawText(new FormattedText(UiText.TranslateDisplay(text), UiText.Culture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
}
