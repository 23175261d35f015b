/*
 * Turns mouse-wheel, drag-box and Backspace input on a WPF element into changes of a viewport that
 * holds a ppm range and a log-Q range. The class never keeps the viewport itself. It reads the
 * current state, the panel layout and the zoom limits through the delegates it is given, and it
 * pushes each new state out through apply. The wheel zooms about the cursor. A Shift-drag, or any
 * drag while BoxTool is on, draws an adorner rectangle and zooms to it on release. Every committed
 * change stores the previous state in a bounded undo history, which Backspace or Undo pops.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.DesktopUi;

public sealed class MapViewportGestures
{
    /// <summary>
    /// The rectangles are in element coordinates. MassDown true puts the minimum log-Q at the top
    /// of the map, so log-Q grows downward.
    /// </summary>
    public sealed record Layout(Rect Map, Rect Spectrum, Rect Side, bool MassDown);

    public sealed record State(DosyViewport View, bool Automatic = false);

    public sealed record Support(DosyViewport Bounds, double MinPpmSpan, double MinLogSpan);

    private readonly FrameworkElement element;
    private readonly Func<MapViewportGestures.Layout> geometry;
    private readonly Func<MapViewportGestures.State> read;
    private readonly Func<MapViewportGestures.Support> support;
    private readonly Action<MapViewportGestures.State> apply;

    /// <summary>
    /// Holds the states that came before each commit, oldest first. Commit caps the list at 64
    /// entries.
    /// </summary>
    private readonly List<State> history = [];

    public bool CanUndo => history.Count != 0;

    public event Action? HistoryChanged;

    public bool BoxTool { get; set; }

    /// <summary>
    /// A non-null start means a drag is in progress. While it is set, Wheel does nothing and the
    /// move and up handlers act.
    /// </summary>
    private State? start;
    private Layout? startLayout;
    private Point first;
    private Rect dragArea;
    private bool dragX, dragY;
    private Selection? overlay;
    private AdornerLayer? layer;

    public MapViewportGestures(
        FrameworkElement element,
        Func<MapViewportGestures.Layout> geometry,
        Func<MapViewportGestures.State> read,
        Func<MapViewportGestures.Support> support,
        Action<MapViewportGestures.State> apply)
    {
        this.element = element;
        this.geometry = geometry;
        this.read = read;
        this.support = support;
        this.apply = apply;

        element.Focusable = true;
        element.PreviewMouseWheel += (_, e) =>
        {
            if (!e.Handled && Wheel(e.GetPosition(element), e.Delta, Keyboard.Modifiers))
            {
                e.Handled = true;
            }
        };
        element.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only a single click starts a drag, so double-clicks are ignored. A drag also needs
            // the box tool or Shift.
            if (e.Handled || !(BoxTool || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) || e.ClickCount != 1 || read() is not { } current) return;
            var layout = geometry();
            var point = e.GetPosition(element);
            // The axes are picked with no modifiers here. Otherwise the Shift that started the
            // drag would turn off the Y axis inside the map.
            var axes = Axes(layout, point, ModifierKeys.None);
            // Capturing the mouse makes the button-up arrive even when it is released outside the
            // element.
            if ((!axes.X && !axes.Y) || !element.CaptureMouse()) return;
            element.Focus();
            start = current;
            startLayout = layout;
            first = point;
            dragX = axes.X;
            dragY = axes.Y;
            dragArea = axes.Area;
            layer = AdornerLayer.GetAdornerLayer(element);
            if (layer is not null)
            {
                overlay = new Selection(element) { IsHitTestVisible = false };
                layer.Add(overlay);
            }

            e.Handled = true;
        };
        element.PreviewMouseMove += (_, e) =>
        {
            if (start is null) return;
            if (overlay is not null)
            {
                overlay.Box = Box(e.GetPosition(element));
                overlay.InvalidateVisual();
            }

            e.Handled = true;
        };
        element.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // The box and the axis flags are taken before Finish tears down the drag.
            if (start is not { } origin || startLayout is not { } layout) return;
            var box = Box(e.GetPosition(element));
            var x = dragX;
            var y = dragY;
            Finish();
            // The box is applied only if the state has not changed since the drag began. A wheel
            // zoom or an outside apply in the meantime discards it.
            if (read() is { } current && current == origin)
            {
                CommitBox(origin, layout, box, x, y);
            }

            e.Handled = true;
        };
        // The capture is already gone at this point, so Finish is told not to release it again.
        // This event also fires after Finish releases capture, when start is already null.
        element.LostMouseCapture += (_, _) => Finish(false);
        element.Unloaded += (_, _) => Finish();
        element.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && start is not null)
            {
                Finish();
                e.Handled = true;
                return;
            }

            // Backspace with no modifiers undoes one step. The key counts as handled only if a
            // step was actually undone.
            if (e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = Undo();
            }
        };
    }

    /// <summary>
    /// Draws a translucent blue rectangle over the element. Hit testing is switched off where it is
    /// created, so it does not block the mouse.
    /// </summary>
    private sealed class Selection(UIElement child) : Adorner(child)
    {
        public Rect Box = Rect.Empty;

        protected override void OnRender(DrawingContext dc)
        {
            if (!Box.IsEmpty)
            {
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)),
                    new Pen(Brushes.DodgerBlue, 1.5),
                    Box);
            }
        }
    }

    /// <summary>
    /// The rectangles are checked in order, so the map wins where they overlap. Inside the map,
    /// Ctrl turns off the X axis and Shift turns off the Y axis. The spectrum zooms only X and the
    /// side strip zooms only Y.
    /// </summary>
    private static (bool X, bool Y, Rect Area) Axes(Layout l, Point p, ModifierKeys m)
    {
        if (l.Map.Contains(p)) return (!m.HasFlag(ModifierKeys.Control), !m.HasFlag(ModifierKeys.Shift), l.Map);
        if (l.Spectrum.Contains(p)) return (true, false, l.Spectrum);
        if (l.Side.Contains(p)) return (false, true, l.Side);
        return (false, false, Rect.Empty);
    }

    /// <summary>
    /// Any axis that is not being dragged spans the whole drag area. The moving corner is clamped
    /// into that area, and the two-point Rect normalizes the corners. For example, a spectrum drag
    /// from x=100 to x=40 gives x 40..100 at the spectrum's full height.
    /// </summary>
    private Rect Box(Point p) => new(
        new Point(dragX ? first.X : dragArea.Left, dragY ? first.Y : dragArea.Top),
        new Point(
            dragX ? Math.Clamp(p.X, dragArea.Left, dragArea.Right) : dragArea.Right,
            dragY ? Math.Clamp(p.Y, dragArea.Top, dragArea.Bottom) : dragArea.Bottom));

    /// <summary>
    /// Pass release false when the capture is already lost.
    /// </summary>
    private void Finish(bool release = true)
    {
        var active = start is not null;
        start = null;
        startLayout = null;
        if (overlay is not null)
        {
            layer?.Remove(overlay);
            overlay = null;
            layer = null;
        }

        if (release && active && element.IsMouseCaptured)
        {
            element.ReleaseMouseCapture();
        }
    }

    public void Clear()
    {
        Finish();
        if (history.Count != 0)
        {
            history.Clear();
            HistoryChanged?.Invoke();
        }
    }

    /// <summary>
    /// The popped state is applied directly rather than through Commit, so the undo itself is not
    /// recorded.
    /// </summary>
    public bool Undo()
    {
        if (history.Count == 0) return false;
        Finish();
        var value = history[^1];
        history.RemoveAt(history.Count - 1);
        apply(value);
        HistoryChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Scales the span by factor and keeps the value at the relative position fraction in place.
    /// The span stays within the bounds and is at least min, unless the bounds are narrower than
    /// min. Example: lo=0, hi=10, fraction 0.5, factor 0.8, bounds 0..10 gives span 8 and next =
    /// clamp(1, 0, 2) = 1, so the result is (1, 9).
    /// </summary>
    private static (double Lower, double Upper) Scale(
        double lo, double hi, double fraction, double factor,
        double lower, double upper, double min)
    {
        var required = upper - lower;
        var span = Math.Clamp((hi - lo) * factor, Math.Min(min, required), required);
        var next = Math.Clamp(lo + (hi - lo) * fraction - fraction * span, lower, Math.Max(lower, upper - span));
        return (next, next + span);
    }

    public bool Wheel(Point p, int delta, ModifierKeys modifiers)
    {
        if (start is null && delta != 0 && read() is { } current && support() is { } limits)
        {
            var layout = geometry();
            var axes = Axes(layout, p, modifiers);
            if (layout.Map.Width > 0 && layout.Map.Height > 0 && (axes.X || axes.Y))
            {
            var view = current.View;
            var bounds = limits.Bounds;
            // One wheel notch is 120 units. A positive delta gives 0.8 and zooms in. The clamp
            // limits one event to eight notches.
            var factor = Math.Pow(0.8, Math.Clamp(delta / 120.0, -8, 8));
            // The fraction is measured from the right edge because ppm runs from high on the left
            // to low on the right.
            var ppm = axes.X
                ? Scale(view.MinimumPpm, view.MaximumPpm,
                    Math.Clamp((layout.Map.Right - p.X) / layout.Map.Width, 0, 1),
                    factor, bounds.MinimumPpm, bounds.MaximumPpm, limits.MinPpmSpan)
                : (Lower: view.MinimumPpm, Upper: view.MaximumPpm);
            var vertical = Math.Clamp((p.Y - layout.Map.Top) / layout.Map.Height, 0, 1);
            var distribution = axes.Y
                ? Scale(view.MinimumLogQ, view.MaximumLogQ,
                    layout.MassDown ? vertical : 1 - vertical,
                    factor, bounds.MinimumLogQ, bounds.MaximumLogQ, limits.MinLogSpan)
                : (Lower: view.MinimumLogQ, Upper: view.MaximumLogQ);
            Commit(current, view with
            {
                MinimumPpm = ppm.Lower,
                MaximumPpm = ppm.Upper,
                MinimumLogQ = distribution.Lower,
                MaximumLogQ = distribution.Upper,
            });
            return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Zooms to a box between two points. The axes come from the panel that contains from, and the
    /// box is clipped to that panel.
    /// </summary>
    public bool Select(Point from, Point to)
    {
        if (read() is not { } current) return false;
        var layout = geometry();
        var axis = Axes(layout, from, ModifierKeys.None);
        if (!axis.X && !axis.Y) return false;
        var box = Rect.Intersect(new Rect(from, to), axis.Area);
        return !box.IsEmpty && CommitBox(current, layout, box, axis.X, axis.Y);
    }

    private bool CommitBox(State current, Layout l, Rect box, bool x, bool y)
    {
        // A box under 5 pixels on an active axis is treated as a click and ignored.
        if ((x && box.Width < 5) || (y && box.Height < 5) || support() is not { } limits) return false;
        var view = current.View;
        double Magnitude(double g) => view.MinimumLogQ + (l.MassDown ? g : 1 - g) * (view.MaximumLogQ - view.MinimumLogQ);
        // The left edge maps to MaximumPpm. With the map at left 0, width 100 and a view of 0..10,
        // px 25 gives 7.5. That is why box.Right gives the new minimum.
        double Ppm(double px) => view.MaximumPpm - (px - l.Map.Left) / l.Map.Width * (view.MaximumPpm - view.MinimumPpm);
        var magnitudeA = Magnitude(Math.Clamp((box.Top - l.Map.Top) / l.Map.Height, 0, 1));
        var magnitudeB = Magnitude(Math.Clamp((box.Bottom - l.Map.Top) / l.Map.Height, 0, 1));
        var next = view with
        {
            MinimumPpm = x ? Ppm(box.Right) : view.MinimumPpm,
            MaximumPpm = x ? Ppm(box.Left) : view.MaximumPpm,
            MinimumLogQ = y ? Math.Min(magnitudeA, magnitudeB) : view.MinimumLogQ,
            MaximumLogQ = y ? Math.Max(magnitudeA, magnitudeB) : view.MaximumLogQ,
        };
        // A box tighter than the minimum span is rejected instead of being widened.
        if ((x && next.MaximumPpm - next.MinimumPpm < limits.MinPpmSpan) || (y && next.MaximumLogQ - next.MinimumLogQ < limits.MinLogSpan)) return false;
        return Commit(current, next);
    }

    /// <summary>
    /// An unchanged view is not recorded. When the history reaches 64 entries, the oldest is
    /// dropped first.
    /// </summary>
    private bool Commit(State previous, DosyViewport next)
    {
        if (next == previous.View) return false;
        if (history.Count == 64) history.RemoveAt(0);
        history.Add(previous);
        apply(new(next));
        HistoryChanged?.Invoke();
        return true;
    }
}
