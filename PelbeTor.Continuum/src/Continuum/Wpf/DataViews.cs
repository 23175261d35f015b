/*
 * Renders a WPF chart of named X/Y series and tracks whether edited TTMS fields still match the
 * proposal they came from. ScientificPlot stores series through SetSeries, which asks for a
 * redraw; OnRender keeps the finite points, derives the axis ranges from them and from optional
 * bounds, scales Y by its largest magnitude, then draws the grid, ticks, markers, curves and
 * legend. TtmsProposalDraft remembers the member id and evidence hash given to Bind, plus a dirty
 * flag that Bind and Reset clear and MarkEdited sets; CanConfirm checks all three against the
 * current proposal and field text.
 */
using PelbeTor.Continuum.Batch;
using PelbeTor.Continuum.Contracts;
using PelbeTor.Continuum.Maps;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;

namespace PelbeTor.Continuum.Wpf;

/// <summary>
/// X and Y are paired by index through Zip, so extra elements in the longer array are ignored;
/// Points draws circles instead of a connected line.
/// </summary>
public sealed record PlotSeries(string Name, double[] X, double[] Y, Color Color, bool Points = false, bool Dashed = false);

public sealed class ScientificPlot : FrameworkElement
{
    public string XLabel { get; set; } = "";
    public string YLabel { get; set; } = "";
    public string EmptyMessage { get; set; } = "";
    /// <summary>
    /// Used for tick labels and text shaping; with the default culture 2.5 prints as "2,5".
    /// </summary>
    public CultureInfo Culture { get; set; } = CultureInfo.GetCultureInfo("es-ES");
    public bool LogarithmicX { get; set; }
    public bool ReverseX { get; set; }
    public double? MinimumX { get; set; }
    public double? MaximumX { get; set; }
    public bool IncludeZeroY { get; set; } = true;
    /// <summary>
    /// When set, this replaces the computed Y range and scale, and its ppm lists are drawn as
    /// chevron markers.
    /// </summary>
    public SignedRegionDiagnostic.YView? SpectrumY { get; set; }
    private IReadOnlyList<PlotSeries> _series = Array.Empty<PlotSeries>();
    public void SetSeries(params PlotSeries[] series) { _series = series; InvalidateVisual(); }
    /// <summary>
    /// Width falls back to 600 when unbounded; an explicit Height is used only if positive and
    /// finite, otherwise 280.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsFinite(availableSize.Width) ? availableSize.Width : 600, Height is > 0 and < double.PositiveInfinity ? Height : 280);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 180 by 140 nothing is drawn, not even the white background.
        if (width < 180 || height < 140) return;

        var axis = new SolidColorBrush(Color.FromRgb(53, 77, 97));
        var small = new SolidColorBrush(Color.FromRgb(105, 124, 140));
        var grid = new Pen(new SolidColorBrush(Color.FromRgb(224, 233, 240)), 1);
        var frame = new Pen(new SolidColorBrush(Color.FromRgb(145, 164, 180)), 1);
        // Margins leave 83 px on the left for Y tick labels and 56 px on top for the Y label and
        // legend.
        var rect = new Rect(83, 56, Math.Max(20, width - 110), Math.Max(20, height - 116));
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

        // Only this filtered set decides the ranges; on a log axis points with x at or below zero
        // are dropped.
        var finite = _series.SelectMany(s => s.X.Zip(s.Y, (x, y) => (x, y)))
            .Where(p => double.IsFinite(p.x) && double.IsFinite(p.y) && (!LogarithmicX || p.x > 0)).ToArray();
        if (finite.Length == 0)
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(248, 251, 253)), grid, rect, 5, 5);
            Text(dc, EmptyMessage, rect.Left + 12, rect.Top + rect.Height / 2 - 12, small, 13, rect.Width - 24); Text(dc, XLabel, rect.Left, height - 29, axis, 12, rect.Width);
            return;
        }
        // Maps data x into axis space, so log ranges are in decades: 1000 becomes 3.
        double X(double value) => LogarithmicX ? Math.Log10(value) : value;
        double minX = finite.Min(p => X(p.x)), maxX = finite.Max(p => X(p.x));
        // The optional bounds can only widen the data range, never narrow it.
        if (MinimumX is double minimum && double.IsFinite(minimum) && (!LogarithmicX || minimum > 0)) minX = Math.Min(minX, X(minimum));
        if (MaximumX is double maximum && double.IsFinite(maximum) && (!LogarithmicX || maximum > 0)) maxX = Math.Max(maxX, X(maximum));
        // A single x of 20 gives pad 2 and range 18 to 22; x of 0 gets the 0.5 minimum pad.
        if (maxX == minX) { var pad = Math.Max(.5, Math.Abs(minX) * .1); minX -= pad; maxX += pad; }
        // Y is divided by its largest magnitude so the range sits near [-1, 1]; for y values 3 and
        // -6, yScale is 6, range -1 to 0.5, padded by 0.15 to -1.15 to 0.65.
        var yScale = finite.Max(p => Math.Abs(p.y)); if (yScale == 0) yScale = 1;
        double minY = finite.Min(p => p.y / yScale), maxY = finite.Max(p => p.y / yScale);
        if (IncludeZeroY) { minY = Math.Min(0, minY); maxY = Math.Max(0, maxY); }
        if (maxY == minY) { minY -= .5; maxY += .5; }
        var yPad = (maxY - minY) * .1; minY -= yPad; maxY += yPad;
        // This range is used as given, with no padding and no forced zero.
        if (SpectrumY is { } spectrumRange)
        {
            yScale = Math.Max(Math.Abs(spectrumRange.Low), Math.Abs(spectrumRange.High));
            minY = spectrumRange.Low / yScale;
            maxY = spectrumRange.High / yScale;
        }

        for (var i = 0; i <= 4; i++)
        {
            // Five equally spaced lines; labels convert the normalized value back through yScale.
            var value = minY + i / 4d * (maxY - minY);
            var y = rect.Bottom - (value - minY) / (maxY - minY) * rect.Height;
            dc.DrawLine(grid, new(rect.Left, y), new(rect.Right, y));
            Text(dc, TickProduct(value, yScale), 1, y - 8, small, 11, 74, TextAlignment.Right);
        }
        // Narrow plots get three x ticks instead of five so labels don't collide.
        var xTicks = rect.Width < 420 ? 2 : 4;
        for (var i = 0; i <= xTicks; i++)
        {
            // With ReverseX the leftmost tick carries maxX; on a log axis labels are converted
            // back with 10 to the power of the value.
            var value = minX + (ReverseX ? 1 - (double)i / xTicks : (double)i / xTicks) * (maxX - minX);
            var label = LogarithmicX ? Math.Pow(10, value) : value;
            var x = rect.Left + (double)i / xTicks * rect.Width;
            dc.DrawLine(grid, new(x, rect.Top), new(x, rect.Bottom));
            Text(dc, Tick(label), Math.Max(0, x - 44), rect.Bottom + 11, small, 11, 88, TextAlignment.Center);
        }
        dc.DrawRectangle(null, frame, rect);
        // Drawn only when zero lies strictly inside the Y range; only the Y of the mapped point
        // matters here.
        if (minY < 0 && maxY > 0)
        {
            var zero = true_point(LogarithmicX ? Math.Pow(10, minX) : minX, 0).Y;
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(161, 179, 191)), 1), new(rect.Left, zero), new(rect.Right, zero));
        }

        // Maps a data pair to pixels: x goes through X() and is mirrored when ReverseX is set, y
        // is divided by yScale and placed within minY to maxY.
        System.Windows.Point true_point(double value, double yValue) => new(
            rect.Left + ((ReverseX ? 1 - (X(value) - minX) / (maxX - minX) : (X(value) - minX) / (maxX - minX)) * rect.Width),
            rect.Bottom - ((yValue / yScale - minY) / (maxY - minY)) * rect.Height);
        // Clips to the plot area so data outside a SpectrumY range can't spill into the margins;
        // popped after the series.
        dc.PushClip(new RectangleGeometry(rect));
        // High markers point upward with their tip at the High level, low markers point downward
        // at Low, one chevron per ppm value.
        if (SpectrumY is { } range)
            foreach (var marker in new[] {
                (range.HighPpm, range.High, 1), (range.LowPpm, range.Low, -1) })
            {
                var pen = new Pen(Brushes.Chocolate, 2);
                foreach (var value in marker.Item1)
                {
                    var center = true_point(value, marker.Item2);
                    dc.DrawLine(pen, new(center.X - 4, center.Y + marker.Item3 * 5), center);
                    dc.DrawLine(pen, center, new(center.X + 4, center.Y + marker.Item3 * 5));
                }
            }
        foreach (var s in _series)
        {
            var pen = new Pen(new SolidColorBrush(s.Color), s.Points ? 1.4 : 1.8);
            if (s.Dashed) pen.DashStyle = DashStyles.Dash;
            var data = s.X.Zip(s.Y, (x, y) => (x, y)).Where(p => double.IsFinite(p.x) && double.IsFinite(p.y) && (!LogarithmicX || p.x > 0)).ToArray();
            if (s.Points)
                foreach (var p in data)
                    dc.DrawEllipse(Brushes.White, pen, true_point(p.x, p.y), 3, 3);
            else if (data.Length > 1)
            {
                // Sorting by x makes the line run left to right whatever the input order; a line
                // series with one point draws nothing.
                var ordered = data.OrderBy(p => p.x).ToArray();
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(true_point(ordered[0].x, ordered[0].y), false, false);
                    context.PolyLineTo(ordered.Skip(1).Select(p => true_point(p.x, p.y)).ToArray(), true, false);
                }
                geometry.Freeze();
                dc.DrawGeometry(null, pen, geometry);
            }
        }
        dc.Pop();
        Text(dc, YLabel, 5, 8, axis, 12, rect.Width);
        Text(dc, XLabel, rect.Left, height - 27, axis, 12, rect.Width, TextAlignment.Center);
        // The legend is laid out left to right above the plot, each entry sized from its name and
        // capped at 200 px, stopping at the first entry that would pass the right edge.
        var x2 = rect.Left;
        foreach (var s in _series)
        {
            var label = s.Name;
            var w = Math.Min(200, 28 + label.Length * 6.1);
            if (x2 + w > rect.Right) break;
            dc.DrawLine(new Pen(new SolidColorBrush(s.Color), 2), new(x2, 38), new(x2 + 16, 38)); Text(dc, label, x2 + 22, 29, small, 11, w - 22); x2 += w;
        }
    }
    /// <summary>
    /// Zero prints as "0"; magnitudes of at least 100000 or below 0.001 use exponent form, so
    /// 250000 gives "2,5E+5" in es-ES, otherwise up to three decimals.
    /// </summary>
    private string Tick(double value) => value == 0 ? "0" : Math.Abs(value) is >= 100000 or < .001 ? value.ToString("0.##E+0", Culture) : value.ToString("0.###", Culture);
    /// <summary>
    /// When normalized times scale overflows, the label is built from logarithms instead:
    /// normalized 1.1 and scale 1e308 give log 308.041, exponent 308 and mantissa 1.1, printed
    /// "1,1E+308".
    /// </summary>
    private string TickProduct(double normalized, double scale)
    {
        var value = normalized * scale;
        if (double.IsFinite(value)) return Tick(value);
        var log = Math.Log10(Math.Abs(normalized)) + Math.Log10(scale);
        var exponent = (int)Math.Floor(log);
        return Math.CopySign(Math.Pow(10, log - exponent), normalized).ToString("0.##", Culture)
            + "E+" + exponent.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Draws one line of text trimmed with an ellipsis at maxWidth, using this element's DPI.
    /// </summary>
    private void Text(DrawingContext dc, string text, double x, double y, Brush brush, double size, double maxWidth, TextAlignment alignment = TextAlignment.Left)
        => dc.DrawText(new FormattedText(text, Culture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, maxWidth), MaxLineCount = 1, TextAlignment = alignment, Trimming = TextTrimming.CharacterEllipsis }, new Point(x, y));
}
/// <summary>
/// Tracks which member and which TTMS proposal (by evidence hash) the edited fields
/// were filled from, and whether they have been edited since.
/// </summary>
public sealed class TtmsProposalDraft
{
    private string? memberId;
    private string? evidenceHash;
    public bool IsDirty { get; private set; }
    /// <summary>
    /// After Bind(id, null) the stored hash is null, so IsBoundTo(id, null) is true.
    /// </summary>
    public bool IsBoundTo(string id, TtmsProposal? proposal) =>
        memberId == id && evidenceHash == proposal?.EvidenceHash;
    public void Bind(string id, TtmsProposal? proposal)
    {
        memberId = id; evidenceHash = proposal?.EvidenceHash; IsDirty = false;
    }
    public void Reset() { memberId = null; evidenceHash = null; IsDirty = false; }
    public void MarkEdited() => IsDirty = true;
    /// <summary>
    /// True only when the fields are clean, bound to this accepted proposal, and the
    /// centre, half width and used rows exactly equal the proposal's.
    /// </summary>
    public bool CanConfirm(string id, TtmsProposal? proposal, string? centre, string? halfWidth, string? rows)
    {
        // Centre and half width must parse and compare exactly equal to the proposal, so text that
        // rounds the value differently fails.
        if (IsDirty || !IsBoundTo(id, proposal) || proposal is not { Accepted: true }
            || !BatchUiDraft.TryNumber(centre, out var c) || c != proposal.CenterPpm
            || !BatchUiDraft.TryNumber(halfWidth, out var w) || w != proposal.HalfWidthPpm) return false;
        try
        {
            // The parsed rows must equal, in the same order, the indices where Used is true: Used
            // true, false, true requires 0 then 2; parse errors count as not confirmable.
            var mask = BatchUiDraft.ParseRows(rows, proposal.Experiments.Length);
            return mask.SequenceEqual(proposal.Used.Select((take, i) => (take, i)).Where(x => x.take).Select(x => x.i));
        }
        catch (ArgumentException) { return false; }
        catch (FormatException) { return false; }
    }
}
