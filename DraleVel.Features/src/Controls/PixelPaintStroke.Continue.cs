using Avalonia;
using Avalonia.Controls;

namespace DraleVel.Controls
{
    public sealed partial class PixelPaintStroke
    {
        /// <summary>
        /// Carries the stroke to the pixel under <paramref name="position"/>: every pixel on the straight line from the
        /// last painted pixel to it is painted, so a fast move leaves no gaps. Positions outside the grid paint nothing.
        /// </summary>
        private static void Continue(Control grid, StrokeState state, Point position)
        {
            int columns = GetColumns(grid), rows = GetRows(grid);
            if (columns <= 0 || rows <= 0 || grid.Bounds.Width <= 0 || grid.Bounds.Height <= 0) return;

            int column = (int)Math.Floor(position.X / (grid.Bounds.Width / columns));
            int row = (int)Math.Floor(position.Y / (grid.Bounds.Height / rows));
            if (column < 0 || column >= columns || row < 0 || row >= rows) return;
            if (state.LastPixel == (column, row)) return;

            var painter = GetPainter(grid);
            bool erase = state.Erases == true;
            var (fromColumn, fromRow) = state.LastPixel ?? (column, row);
            int steps = Math.Max(Math.Abs(column - fromColumn), Math.Abs(row - fromRow));
            // With no last pixel the line is the one pixel itself; otherwise the last pixel is not painted again.
            for (int i = state.LastPixel is null ? 0 : 1; i <= steps; i++)
            {
                int c = steps == 0 ? column : fromColumn + (int)Math.Round((column - fromColumn) * (double)i / steps);
                int r = steps == 0 ? row : fromRow + (int)Math.Round((row - fromRow) * (double)i / steps);
                painter?.PaintPixel(r * columns + c, erase);
            }

            state.LastPixel = (column, row);
            state.Current = row * columns + column;
            PlaceCursor(grid, state);
        }
    }
}
