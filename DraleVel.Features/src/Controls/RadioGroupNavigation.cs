/*
 * Adds arrow-key movement among radio buttons sharing a group name, wrapping around at either end.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Linq;

namespace DraleVel.Controls;

public static class RadioGroupNavigation
{
    static RadioGroupNavigation()
    {
        InputElement.KeyDownEvent.AddClassHandler<RadioButton>((radioButton, e) =>
        {
            if (e.Key is not (Key.Up or Key.Left or Key.Down or Key.Right)) return;
            if (string.IsNullOrEmpty(radioButton.GroupName)) return;
            if (radioButton.GetVisualRoot() is not Avalonia.Visual root) return;
            // Group members are gathered in visual-tree order from the whole visual root, not just
            // the parent panel.
            var radios = root.GetVisualDescendants().OfType<RadioButton>()
                .Where(r => r.GroupName == radioButton.GroupName).ToList();
            var i = radios.IndexOf(radioButton);
            if (i < 0 || radios.Count < 2) return;
            var step = e.Key is Key.Up or Key.Left ? -1 : 1;
            // Adding Count keeps the index non-negative: three radios, Up at 0 gives (0-1+3)%3 =
            // 2.
            var next = radios[(i + step + radios.Count) % radios.Count];
            next.IsChecked = true;
            next.Focus();
            e.Handled = true;
        });
    }

    /// <summary>
    /// Calling this runs the static constructor, installing the handler.
    /// </summary>
    public static void Initialize()
    {
    }
}
