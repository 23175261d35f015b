using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DraleVel.Controls;

public static class KeyboardFocusVisual
{
    // How many navigation key presses are currently being routed.
    private static int _navigationKeysInProgress;

    static KeyboardFocusVisual()
    {
        // Tunnel counts the key before any control sees it, and Bubble with handledEventsToo
        // uncounts it even when a control handled it. This brings the count back to zero after
        // each press.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            OnKeyDownStarted, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            OnKeyDownFinished, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        InputElement.GotFocusEvent.AddClassHandler<TopLevel>(OnGotFocus);
    }

    /// <summary>
    /// Forces the static constructor to run so the global KeyDown/GotFocus
    /// handlers registered above are wired up.
    /// </summary>
    public static void Initialize() { }

    private static bool IsNavigationKey(Key key) =>
        key is Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down;

    private static void OnKeyDownStarted(TopLevel topLevel, KeyEventArgs e)
    {
        if (IsNavigationKey(e.Key)) _navigationKeysInProgress++;
    }

    private static void OnKeyDownFinished(TopLevel topLevel, KeyEventArgs e)
    {
        if (IsNavigationKey(e.Key) && _navigationKeysInProgress > 0)
            _navigationKeysInProgress--;
    }

    private static void OnGotFocus(TopLevel topLevel, GotFocusEventArgs e)
    {
        // Redo focus only when it changed while a navigation key was being routed and Tab or
        // Directional navigation did not move it.
        if (_navigationKeysInProgress == 0
            || e.NavigationMethod is (NavigationMethod.Tab or NavigationMethod.Directional)
            || e.Source is not Control control
            || control is TextBox  // native caret/selection is its own focus cue
            || !KeyboardNavigation.GetIsTabStop(control))
            return;

        // Focus moved by a navigation key without keyboard navigation: once the
        // key has been handled, focus the control again as keyboard navigation
        // so it shows its focus visual.
        Dispatcher.UIThread.Post(() =>
        {
            // Runs at Input priority, after the key is handled. Stops if focus has moved on or the
            // focus visual already shows.
            var focusManager = topLevel.FocusManager;
            if (focusManager is null
                || focusManager.GetFocusedElement() != control
                || control.Classes.Contains(":focus-visible"))
                return;

            focusManager.ClearFocus();
            control.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Input);
    }
}
