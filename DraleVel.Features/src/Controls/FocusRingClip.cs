using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

/// <summary>
/// Keeps a focus ring inside the clipping ancestors of the control it adorns, so the ring does not
/// bleed over content drawn outside the visible area. While the ring is in the visual tree, it is
/// updated after every layout pass.
/// </summary>
public static partial class FocusRingClip
{
	/// <summary>
	/// Turns on clipping of this focus ring to the clipping ancestors of its adorned control.
	/// </summary>
	public static readonly AttachedProperty<bool> ToAncestorsProperty =
		AvaloniaProperty.RegisterAttached<Control, bool>("ToAncestors", typeof(FocusRingClip));

	static FocusRingClip()
	{
		ToAncestorsProperty.Changed.AddClassHandler<Control>(OnToAncestorsChanged);
	}

	public static bool GetToAncestors(Control element) => element.GetValue(ToAncestorsProperty);

	public static void SetToAncestors(Control element, bool value) => element.SetValue(ToAncestorsProperty, value);

	private static void OnToAncestorsChanged(Control ring, AvaloniaPropertyChangedEventArgs e)
	{
		// Only a true value wires the handlers.
		if (e.NewValue is not true)
		{
			return;
		}

		// A named local function, so the same delegate can be removed on detach.
		void OnLayoutUpdated(object? sender, EventArgs args) => Update(ring);

		ring.AttachedToVisualTree += (_, _) =>
		{
			ring.LayoutUpdated += OnLayoutUpdated;
			// Applied at once on attach, without waiting for the next layout pass.
			Update(ring);
		};
		ring.DetachedFromVisualTree += (_, _) => ring.LayoutUpdated -= OnLayoutUpdated;
	}

	/// <summary>
	/// The area left visible by the clips of the adorned control's ancestors, in the adorned
	/// control's space and offset by the ring's margin, or <c>null</c> when the ring adorns nothing
	/// or no ancestor clips.
	/// </summary>
	internal static Rect? VisibleArea(Control ring)
	{
		if (AdornerLayer.GetAdornedElement(ring) is not { } adorned)
		{
			return null;
		}

		Rect? clip = null;

		foreach (var ancestor in adorned.GetVisualAncestors())
		{
			// ClipToBounds clips to the ancestor's own size at its origin.
			var ancestorClipToBounds = ancestor.ClipToBounds ? (Rect?)new Rect(ancestor.Bounds.Size) : null;
			var ancestorClip = ancestor.Clip;
			Rect? current;

			// When an ancestor has both a clip geometry and ClipToBounds, only their overlap stays
			// visible.
			if (ancestorClipToBounds is { } viewport && ancestorClip is { } geometry)
			{
				current = viewport.Intersect(geometry.Bounds);
			}
			else
			{
				current = ancestorClipToBounds ?? ancestorClip?.Bounds;
			}

			if (current is not { } ancestorArea)
			{
				continue;
			}

			// An ancestor that cannot be mapped into the adorned control's space is skipped, not
			// treated as clipping everything.
			if (ancestor.TransformToVisual(adorned) is not { } toAdorned)
			{
				continue;
			}

			// A rotated or skewed clip becomes its axis-aligned bounding box, so the area can be
			// larger than the true visible shape.
			var inAdorned = ancestorArea.TransformToAABB(toAdorned);

			// Each clipping ancestor can only shrink the result.
			clip = clip is { } result ? result.Intersect(inAdorned) : inAdorned;
		}

		// Moves the area into the ring's own space: a left margin of -2 shifts it right by 2.
		return clip?.Translate(new Vector(-ring.Margin.Left, -ring.Margin.Top));
	}
}

public static partial class FocusRingClip
{
	/// <summary>
	/// Clips the ring to the area its adorned control's clipping ancestors leave visible; no clip when nothing clips.
	/// </summary>
	private static void Update(Control ring)
		=> ring.Clip = VisibleArea(ring) is { } area ? new Avalonia.Media.RectangleGeometry(area) : null;
}
