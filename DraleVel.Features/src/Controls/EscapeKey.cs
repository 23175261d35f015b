using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

/// <summary>
/// Adds Escape-key support for any <see cref="Button"/> marked with <see cref="IsCancelProperty"/>.
/// When a modal scope is open, Escape invokes its visible cancel button; otherwise the window's
/// <see cref="FallbackProperty"/> gets the press. Key repeats are swallowed until the key is released.
/// </summary>
public static class EscapeKey
{
	/// <summary>
	/// Whether this button cancels its dialog when Escape is pressed anywhere in the window.
	/// </summary>
	public static readonly AttachedProperty<bool> IsCancelProperty =
		AvaloniaProperty.RegisterAttached<Button, bool>("IsCancel", typeof(EscapeKey));

	/// <summary>
	/// Something for Escape to do when no modal scope is open.
	/// Returning <c>true</c> marks the press as handled.
	/// </summary>
	public static readonly AttachedProperty<Func<bool>?> FallbackProperty =
		AvaloniaProperty.RegisterAttached<TopLevel, Func<bool>?>("Fallback", typeof(EscapeKey));

	/// <summary>
	/// Set while a handled Escape press waits for its key-up, so that key repeats are swallowed.
	/// </summary>
	private static bool _awaitingRelease;

	/// <summary>
	/// True from PreparingCellForEdit until CellEditEnded; while set, the grid's own Escape
	/// handling is left alone.
	/// </summary>
	private static readonly AttachedProperty<bool> IsCellEditingProperty =
		AvaloniaProperty.RegisterAttached<DataGrid, bool>("IsCellEditing", typeof(EscapeKey));

	static EscapeKey()
	{
		// Not registered for handled events, so an Escape press already handled by the focused
		// control never reaches the dialog or the fallback.
		InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		// Runs for handled key-ups too, so the repeat guard is always cleared on release.
		InputElement.KeyUpEvent.AddClassHandler<TopLevel>(OnKeyUp, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

		// A row still in edit mode without an editing cell is committed when Escape is pressed.
		InputElement.KeyDownEvent.AddClassHandler<DataGrid>(OnDataGridKeyDown, RoutingStrategies.Tunnel);

		// Loaded and Unloaded can fire more than once; TrackCellEdits unsubscribes first, so a
		// grid never holds duplicate handlers.
		Control.LoadedEvent.AddClassHandler<DataGrid>((grid, _) => TrackCellEdits(grid, true));
		Control.UnloadedEvent.AddClassHandler<DataGrid>((grid, _) => TrackCellEdits(grid, false));
	}

	/// <summary>
	/// Ensures the key handlers are registered.
	/// </summary>
	public static void Initialize() { }

	/// <summary>
	/// Whether this button cancels its dialog when Escape is pressed anywhere in the window.
	/// </summary>
	public static bool GetIsCancel(Button element) => element.GetValue(IsCancelProperty);

	/// <inheritdoc cref="GetIsCancel"/>
	public static void SetIsCancel(Button element, bool value) => element.SetValue(IsCancelProperty, value);

	/// <summary>Something for Escape to do when no modal scope is open.</summary>
	public static Func<bool>? GetFallback(TopLevel element) => element.GetValue(FallbackProperty);

	/// <inheritdoc cref="GetFallback"/>
	public static void SetFallback(TopLevel element, Func<bool>? value) => element.SetValue(FallbackProperty, value);

	private static void OnKeyDown(TopLevel topLevel, KeyEventArgs e)
	{
		// Escape with any modifier is ignored here.
		if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
		{
			return;
		}

		// A repeat: the close fired on the first press, and its key-up has not come yet.
		if (_awaitingRelease)
		{
			e.Handled = true;
			return;
		}

		// Only the topmost scope is searched, so a nested dialog cancels before the dialog beneath
		// it.
		if (ModalFocusScope.GetTopmostScope(topLevel) is { } scope)
		{
			var cancel = scope.GetVisualDescendants()
				.OfType<Button>()
				.FirstOrDefault(b => GetIsCancel(b) && b.IsEffectivelyVisible);

			// Invoking through the automation peer activates the button as an accessibility client
			// would.
			if (cancel is { IsEffectivelyEnabled: true } &&
				ControlAutomationPeer.CreatePeerForElement(cancel) is IInvokeProvider provider)
			{
				provider.Invoke();
			}

			// Handled even when no enabled cancel button exists, so Escape never reaches the
			// fallback while a modal scope is open.
			e.Handled = true;
		}
		else
		{
			if (GetFallback(topLevel)?.Invoke() == true)
			{
				e.Handled = true;
			}
		}

		// One flag serves every window. Only a handled press arms it, so an unhandled press lets
		// repeats through.
		_awaitingRelease = e.Handled;
	}

	private static void OnDataGridKeyDown(DataGrid grid, KeyEventArgs e)
	{
		if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
		{
			return;
		}

		// A cell in edit mode gets the grid's normal Escape handling; this commit only covers a
		// row left editing with no cell open.
		if (!grid.GetValue(IsCellEditingProperty) &&
			grid.GetVisualDescendants().OfType<DataGridRow>().Any(r => r.Classes.Contains(":editing")))
		{
			grid.CommitEdit(DataGridEditingUnit.Row, true);
		}
	}

	private static void TrackCellEdits(DataGrid grid, bool track)
	{
		grid.PreparingCellForEdit -= OnPreparingCellForEdit;
		grid.CellEditEnded -= OnCellEditEnded;
		// Cleared so that a grid unloaded mid-edit does not return thinking a cell is still
		// editing.
		grid.SetValue(IsCellEditingProperty, false);

		if (!track)
		{
			return;
		}

		grid.PreparingCellForEdit += OnPreparingCellForEdit;
		grid.CellEditEnded += OnCellEditEnded;
	}

	private static void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e) =>
		(sender as DataGrid)?.SetValue(IsCellEditingProperty, true);

	private static void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e) =>
		(sender as DataGrid)?.SetValue(IsCellEditingProperty, false);

	private static void OnKeyUp(TopLevel _, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			_awaitingRelease = false;
		}
	}
}
