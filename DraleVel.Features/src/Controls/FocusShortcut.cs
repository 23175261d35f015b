using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

/// <summary>
/// Activates its target from anywhere in the window when its key gesture is pressed: the target
/// is brought into view and its first tab stop gets focus.
/// </summary>
/// <remarks>
/// While a modal scope is open, only targets inside the topmost scope respond.
/// </remarks>
public static class FocusShortcut
{
	/// <summary>
	/// The key gesture that activates the target.
	/// </summary>
	public static readonly AttachedProperty<KeyGesture?> GestureProperty =
		AvaloniaProperty.RegisterAttached<Control, KeyGesture?>("Gesture", typeof(FocusShortcut));

	/// <summary>A description of the shortcut.</summary>
	public static readonly AttachedProperty<string?> DescriptionProperty =
		AvaloniaProperty.RegisterAttached<Control, string?>("Description", typeof(FocusShortcut));

	/// <summary>
	/// Holds only targets that have a gesture and are in a visual tree, across every window.
	/// </summary>
	private static readonly HashSet<Control> AttachedTargets = [];

	static FocusShortcut()
	{
		GestureProperty.Changed.AddClassHandler<Control>(OnGestureChanged);
		// Tunnel runs before the focused control sees the key, so a shortcut takes priority over
		// that control's own handling.
		InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnTopLevelKeyDown, RoutingStrategies.Tunnel);
	}

	/// <inheritdoc cref="GestureProperty"/>
	public static KeyGesture? GetGesture(Control element) => element.GetValue(GestureProperty);

	/// <inheritdoc cref="GestureProperty"/>
	public static void SetGesture(Control element, KeyGesture? value) => element.SetValue(GestureProperty, value);

	/// <inheritdoc cref="DescriptionProperty"/>
	public static string? GetDescription(Control element) => element.GetValue(DescriptionProperty);

	/// <inheritdoc cref="DescriptionProperty"/>
	public static void SetDescription(Control element, string? value) => element.SetValue(DescriptionProperty, value);

	private static void OnGestureChanged(Control target, AvaloniaPropertyChangedEventArgs e)
	{
		// Only a change from null subscribes, so replacing one gesture with another keeps a single
		// subscription.
		if (e.OldValue is null && e.NewValue is not null)
		{
			target.AttachedToVisualTree += OnTargetAttached;
			target.DetachedFromVisualTree += OnTargetDetached;

			// A target already in the tree raises no attach event, so it is added here.
			if (target.IsAttachedToVisualTree())
			{
				AttachedTargets.Add(target);
			}
		}
		else if (e.NewValue is null)
		{
			target.AttachedToVisualTree -= OnTargetAttached;
			target.DetachedFromVisualTree -= OnTargetDetached;
			AttachedTargets.Remove(target);
		}
	}

	private static void OnTargetAttached(object? sender, VisualTreeAttachmentEventArgs e) =>
		AttachedTargets.Add((Control)sender!);

	private static void OnTargetDetached(object? sender, VisualTreeAttachmentEventArgs e) =>
		AttachedTargets.Remove((Control)sender!);

	private static void OnTopLevelKeyDown(TopLevel topLevel, KeyEventArgs e)
	{
		// Gestures without a modifier never trigger, so plain typing is not intercepted.
		if (e.KeyModifiers == KeyModifiers.None || AttachedTargets.Count == 0)
		{
			return;
		}

		var scope = ModalFocusScope.GetTopmostScope(topLevel);

		// The null-forgiving is backed by the set only holding targets with a gesture. The window
		// check is needed because the set spans all windows.
		var target = AttachedTargets.FirstOrDefault(t =>
			GetGesture(t)!.Matches(e)
			&& t.IsEffectivelyVisible
			&& TopLevel.GetTopLevel(t) == topLevel
			&& (scope is null || scope.IsVisualAncestorOf(t)));

		if (target is null)
		{
			return;
		}

		// The gesture is consumed even if no focusable stop is found.
		e.Handled = true;
		target.BringIntoView();

		// Focus the selected item of a list, else the control itself, else its first tab stop.
		if (FirstStop(target) is { } stop)
		{
			// Tab navigation, so focus visuals show as they would for keyboard focus.
			stop.Focus(NavigationMethod.Tab);

			if (stop is Control control)
			{
				// The stop may be a descendant outside the area already brought into view.
				control.BringIntoView();
			}
		}
	}

	private static IInputElement? FirstStop(Control target)
	{
		// The selected item is used only when it has a focusable container.
		if (target is SelectingItemsControl { SelectedIndex: >= 0 } list &&
			list.ContainerFromIndex(list.SelectedIndex) is { Focusable: true } container)
		{
			return container;
		}

		if (target.Focusable && target.IsEffectivelyEnabled &&
			KeyboardNavigation.GetIsTabStop(target))
		{
			return target;
		}

		return ModalFocusScope.GetTabStops(target).FirstOrDefault();
	}
}
