/*
 * Arranges visible children in a grid of equal cells whose column count comes from the available
 * width divided by MinItemWidth. MeasureOverride computes the column and row counts and stores
 * them in fields. ArrangeOverride then reuses those counts, so it relies on a preceding measure
 * pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DraleVel.Controls;

/// <summary>
/// A custom panel that arranges its children in a wrapping grid of equal-width columns whose
/// count is chosen to fit <see cref="MinItemWidth"/>, so the layout re-wraps as the width
/// changes.
/// </summary>
public class FlowUniformGrid : Panel
{
	public static readonly StyledProperty<double> MinItemWidthProperty = AvaloniaProperty.Register<FlowUniformGrid, double>(nameof(MinItemWidth), 100);

	static FlowUniformGrid() => AffectsMeasure<FlowUniformGrid>(MinItemWidthProperty);

	public double MinItemWidth
	{
		get => GetValue(MinItemWidthProperty);
		set => SetValue(MinItemWidthProperty, value);
	}

	private int _columns = 1;
	private int _rows;

	protected override Size MeasureOverride(Size availableSize)
	{
		var count = CountVisibleChildren();

		// Example: width 450 with MinItemWidth 100 gives 4 columns. With infinite width or a
		// non-positive minimum, each visible child gets its own column, with at least one column.
		_columns = double.IsInfinity(availableSize.Width) || MinItemWidth <= 0
			? Math.Max(1, count)
			: Math.Max(1, (int)(availableSize.Width / MinItemWidth));

		// Ceiling division: 10 children in 4 columns gives 3 rows, and zero children gives 0 rows.
		_rows = (count + _columns - 1) / _columns;

		var childWidth = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / _columns;
		var childAvailable = new Size(childWidth, double.PositiveInfinity);

		var maxChildWidth = 0.0;
		var maxChildHeight = 0.0;

		foreach (var child in Children)
		{
			if (child.IsVisible)
			{
				child.Measure(childAvailable);
				maxChildWidth = Math.Max(maxChildWidth, child.DesiredSize.Width);
				maxChildHeight = Math.Max(maxChildHeight, child.DesiredSize.Height);
			}
		}

		// When the width is unbounded, the desired width is the widest child times the column
		// count.
		var width = double.IsInfinity(availableSize.Width) ? (double)(maxChildWidth * _columns) : availableSize.Width;
		var height = maxChildHeight * _rows;

		return new Size(width, height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		// Zero rows means no visible children, and returning here avoids dividing by zero.
		if (_rows == 0)
		{
			return finalSize;
		}

		var childWidth = finalSize.Width / _columns;
		// Cells split the final size evenly, so every child gets the same rectangle whatever its
		// desired size.
		var childHeight = finalSize.Height / _rows;

		var currentChild = 0;
		foreach (var child in Children)
		{
			if (child.IsVisible)
			{
				// Only visible children advance the index, so hidden children leave no gaps.
				var col = currentChild % _columns;
				var row = currentChild / _columns;
				var rect = new Rect(col * childWidth, row * childHeight, childWidth, childHeight);
				child.Arrange(rect);
				currentChild++;
			}
		}
		return finalSize;
	}

	private int CountVisibleChildren()
	{
		var count = 0;
		foreach (var child in Children)
		{
			if (child.IsVisible)
			{
				count++;
			}
		}
		return count;
	}
}
