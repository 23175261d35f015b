using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

// Shows the focus indicator for controls the user clicks.
// Avalonia only draws the indicator for keyboard-initiated focus, so a pointer click
// moves focus to the clicked control as if it had been reached by keyboard.
public static class ClickFocusVisual
{
    static ClickFocusVisual()
    {
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            OnPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Empty on purpose: calling it runs the static constructor, which registers the pointer
    /// handler once for every TopLevel.
    /// </summary>
    public static void Initialize() { }

    // Mouse and pen only, left button only.
    public static bool AppliesTo(PointerType pointer, PointerUpdateKind kind) =>
        pointer != PointerType.Touch && kind == PointerUpdateKind.LeftButtonPressed;

    private static void OnPointerPressed(TopLevel topLevel, PointerPressedEventArgs e)
    {
        if (!AppliesTo(e.Pointer.Type, e.GetCurrentPoint(topLevel).Properties.PointerUpdateKind)
            || e.Source is not Visual source)
        {
            return;
        }

        // The nearest focusable, enabled and visible control under the pointer.
        Control? focusTarget = source.GetSelfAndVisualAncestors()
            .OfType<InputElement>()
            .FirstOrDefault(element => element.Focusable
                && element.IsEffectivelyEnabled
                && element.IsEffectivelyVisible) as Control;

        // TextBoxes handle their own click focus, non-tab-stops stay out of focus, and an already
        // focused control needs no second focus call.
        if (focusTarget is null
            || focusTarget is TextBox
            || !KeyboardNavigation.GetIsTabStop(focusTarget)
            || focusTarget.IsFocused)
        {
            return;
        }

        // Tab as the method makes Avalonia treat this as keyboard focus, which is what shows the
        // indicator.
        focusTarget.Focus(NavigationMethod.Tab, e.KeyModifiers);
    }
}
