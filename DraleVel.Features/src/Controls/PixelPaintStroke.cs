using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.ViewModels;
using System;

namespace DraleVel.Controls
{
    /// <summary>
    /// Shared mouse-painting handling for a grid whose cells are each painted as a tile: a press
    /// starts a stroke that paints with the selected colour (left button) or the background colour
    /// (right button).
    /// </summary>
    public sealed partial class PixelPaintStroke : AvaloniaObject
    {
        /// <summary>
        /// What the grid paints with.
        /// </summary>
        public static readonly AttachedProperty<IPixelPainter> PainterProperty =
            AvaloniaProperty.RegisterAttached<PixelPaintStroke, Control, IPixelPainter>("Painter");

        /// <summary>
        /// The number of columns in the grid, so the arrow keys can move the pixel cursor within it.
        /// </summary>
        public static readonly AttachedProperty<int> ColumnsProperty =
            AvaloniaProperty.RegisterAttached<PixelPaintStroke, Control, int>("Columns", 8);

        /// <summary>
        /// The number of rows in the grid.
        /// </summary>
        public static readonly AttachedProperty<int> RowsProperty =
            AvaloniaProperty.RegisterAttached<PixelPaintStroke, Control, int>("Rows", 8);

        /// <summary>
        /// Its presence marks a grid as set up: IsCloseup tests it, and every handler leaves a grid
        /// without it alone.
        /// </summary>
        private static readonly AttachedProperty<StrokeState?> StateProperty =
            AvaloniaProperty.RegisterAttached<PixelPaintStroke, Control, StrokeState?>("State");

        /// <summary>
        /// The keyboard shortcuts of a painting grid (cursor movement and drawing).
        /// </summary>
        public static readonly KeyboardShortcutEntry[] Entries =
        [
            new()
            {
                Keys = "Arrows",
                Description = "Closeup: move the current pixel"
            },
            new()
            {
                Keys = "Space, [ or Insert",
                Description = "Closeup: draw the current pixel in the selected colour (as a left-click)"
            },
            new()
            {
                Keys = "/, ] or Delete",
                Description = "Closeup: draw the current pixel in the background colour (as a right-click)"
            }
        ];

        static PixelPaintStroke()
        {
            // This runs for any Control whose Painter is set, so attaching Painter alone is enough
            // to enable painting.
            PainterProperty.Changed.AddClassHandler<Control>(OnPainterChanged);
        }

        /// <summary>
        /// Only the static attached-property members are used, so no instance is ever made.
        /// </summary>
        private PixelPaintStroke() { }

        public static IPixelPainter? GetPainter(Control control)
            => control.GetValue(PainterProperty);

        public static void SetPainter(Control control, IPixelPainter? value)
            => control.SetValue(PainterProperty, value);

        public static int GetColumns(Control control)
            => control.GetValue(ColumnsProperty);

        public static void SetColumns(Control control, int value)
            => control.SetValue(ColumnsProperty, value);

        public static int GetRows(Control control)
            => control.GetValue(RowsProperty);

        public static void SetRows(Control control, int value)
            => control.SetValue(RowsProperty, value);

        /// <summary>
        /// -1 means painting was never set up on this grid.
        /// </summary>
        public static int GetCurrentPixel(Control grid)
            => grid.GetValue(StateProperty)?.Current ?? -1;

        /// <summary>
        /// Whether painting has been set up on the control.
        /// </summary>
        public static bool IsCloseup(Control control)
            => control.GetValue(StateProperty) != null;

        private static void OnPainterChanged(Control grid, AvaloniaPropertyChangedEventArgs _)
        {
            // Setup runs once per grid. Setting Painter again adds no second set of handlers, and
            // the handlers look the painter up on each use.
            if (grid.GetValue(StateProperty) != null) return;

            grid.SetValue(StateProperty, new StrokeState());

            // For the keyboard cursor, while the grid has the focus.
            grid.Focusable = true;

            // Bubble lets presses on child tiles reach the grid. Direct covers events raised on
            // the grid itself.
            grid.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.AddHandler(InputElement.KeyDownEvent, OnKeyDown,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The cursor shape is drawn only while the grid has the focus, so that only the one
            // grid with the focus shows its current-pixel cursor.
            grid.GotFocus += (_, _) => ShowCursor(grid, true);
            grid.LostFocus += (_, _) => ShowCursor(grid, false);
        }

        private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control grid ||
                grid.GetValue(StateProperty) is not { } state) return;

            var properties = e.GetCurrentPoint(grid).Properties;
            // With neither the left nor the right button down (for example the middle button
            // alone), no stroke starts.
            if (!properties.IsLeftButtonPressed && !properties.IsRightButtonPressed) return;

            // If both buttons are down, the right button wins and the stroke erases.
            state.Erases = properties.IsRightButtonPressed;
            // This stops the new stroke from carrying over the pixel where the last stroke ended.
            state.LastPixel = null;
            // Capture keeps moves and the release coming to the grid after the pointer leaves it.
            e.Pointer.Capture(grid);
            Continue(grid, state, e.GetPosition(grid));
        }

        private static void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (sender is not Control grid ||
                grid.GetValue(StateProperty) is not { Erases: not null } state) return;

            Continue(grid, state, e.GetPosition(grid));
        }

        private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Control grid &&
                grid.GetValue(StateProperty) is { } state)
                state.Erases = null;
            // Capture is released even on a grid that was never set up.
            e.Pointer.Capture(null);
        }

        private static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // If another element takes the capture, the stroke ends, so later moves don't paint.
            if (sender is Control grid &&
                grid.GetValue(StateProperty) is { } state)
                state.Erases = null;
        }

        private static void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not Control grid ||
                !ReferenceEquals(e.Source, grid) ||
                e.KeyModifiers != KeyModifiers.None ||
                grid.GetValue(StateProperty) is not { } state) return;

            int columns = GetColumns(grid), rows = GetRows(grid);
            // This guards the % and / below, and in PlaceCursor, against division by zero.
            if (columns <= 0 || rows <= 0) return;

            switch (e.Key)
            {
                case Key.Up or Key.Down or Key.Left or Key.Right:
                {
                    // With 8 columns, Current 19 is column 3, row 2. Right gives column 4, so
                    // Current becomes 20. Moves clamp at the edges and never wrap to the next row.
                    int column = state.Current % columns, row = state.Current / columns;
                    (column, row) = e.Key switch
                    {
                        Key.Left => (Math.Max(column - 1, 0), row),
                        Key.Right => (Math.Min(column + 1, columns - 1), row),
                        Key.Up => (column, Math.Max(row - 1, 0)),
                        _ => (column, Math.Min(row + 1, rows - 1)),
                    };
                    state.Current = row * columns + column;
                    PlaceCursor(grid, state);
                    e.Handled = true;
                    break;
                }
                // The key is marked handled even when no painter is set, so nothing else acts on
                // it.
                case var _ when IsDrawKey(e, erase: false) || IsDrawKey(e, erase: true):
                    GetPainter(grid)?.PaintPixel(state.Current, IsDrawKey(e, erase: true));
                    e.Handled = true;
                    break;
            }
        }

        // Keys that draw the current pixel: Space, '[' or Insert in the selected colour,
        // '/', ']' or Delete in the background colour.
        private static bool IsDrawKey(KeyEventArgs e, bool erase) => erase
            ? e.Key is Key.Delete or Key.OemQuestion or Key.OemCloseBrackets || e.KeySymbol is "/" or "]"
            : e.Key is Key.Space or Key.Insert or Key.OemOpenBrackets || e.KeySymbol is "[";

        private static void ShowCursor(Control grid, bool show)
        {
            if (grid.GetValue(StateProperty) is not { } state) return;

            // The cursor is created only once, so repeated focus events don't stack adorners.
            if (show && state.Cursor == null)
            {
                // A highlight only, with no fill of its own, so that the pixel's own colour stays
                // visible under it.
                state.Cursor = new Rectangle
                {
                    StrokeThickness = 1,
                    Classes = { "tileHighlight" }
                };
                var adorner = new Canvas
                {
                    // Transparent to the mouse, so that it reaches the grid under it.
                    IsHitTestVisible = false,
                    Children = { state.Cursor }
                };
                // The adorner is drawn over the grid without changing the grid's layout.
                AdornerLayer.SetAdorner(grid, adorner);
                PlaceCursor(grid, state);
            }
            else if (!show && state.Cursor != null)
            {
                AdornerLayer.SetAdorner(grid, null);
                state.Cursor = null;
            }
        }

        private static void PlaceCursor(Control grid, StrokeState state)
        {
            int columns = GetColumns(grid), rows = GetRows(grid);
            if (state.Cursor is not { } cursor || columns <= 0 || rows <= 0) return;

            // With a grid 64 wide and 8 columns, cells are 8 wide, and Current 19 sits at left 24.
            double cellWidth = grid.Bounds.Width / columns,
                cellHeight = grid.Bounds.Height / rows;
            cursor.Width = cellWidth;
            cursor.Height = cellHeight;
            Canvas.SetLeft(cursor, state.Current % columns * cellWidth);
            Canvas.SetTop(cursor, state.Current / columns * cellHeight);
        }

        private sealed class StrokeState
        {
            /// <summary>
            /// Whether the stroke is erasing (painting the background colour rather than the
            /// selected colour), or null when no stroke is in progress.
            /// </summary>
            public bool? Erases { get; set; }
            /// <summary>
            /// The pixel last painted in this stroke, as column and row; it is cleared at each
            /// press.
            /// </summary>
            public (int column, int row)? LastPixel { get; set; }

            /// <summary>
            /// The current pixel, moved by the arrow keys.
            /// </summary>
            public int Current { get; set; }

            /// <summary>
            /// The shape showing the current pixel; shown while the grid has the focus, so that
            /// only one grid shows one at a time.
            /// </summary>
            public Rectangle? Cursor { get; set; }
        }
    }
}
