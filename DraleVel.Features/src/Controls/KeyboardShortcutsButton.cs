/*
 * Offers a keyboard-icon button that opens the KeyboardShortcutsView belonging to its overlay,
 * plus a Ctrl+backquote gesture caught on every TopLevel while the key press tunnels. The gesture
 * closes the dialog if the topmost modal scope lies inside an open one; otherwise it clicks the
 * first visible, enabled button whose overlay is that same scope. A click searches the overlay, or
 * else the nearest UserControl ancestor, for the view sharing that overlay. KeyboardShortcutEntry
 * pairs a keys label with a description.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Svg.Skia;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

public class KeyboardShortcutsButton : Button
{
    public const string GestureText = "Ctrl+`";

    // Styled with the Button theme.
    protected override Type StyleKeyOverride => typeof(Button);

    static KeyboardShortcutsButton()
    {
        // Tunnel: fires before focused controls could swallow the gesture.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            OnTopLevelKeyDown, RoutingStrategies.Tunnel);
    }

    public KeyboardShortcutsButton()
    {
        Classes.Add("iconOption");
        Padding = new Thickness(4);
        ToolTip.SetTip(this, "Keyboard Shortcuts (Ctrl+`)");

        Content = new Avalonia.Svg.Skia.Svg(new Uri("avares://DraleVel.Features/"))
        {
            Path = "avares://DraleVel.Features/Assets/Icons/iconmonstr-keyboard-9.svg",
            Width = 24,
            Height = 24
        };
    }

    protected override void OnClick()
    {
        base.OnClick();
        var overlay = KeyboardShortcutsView.OverlayOf(this);
        var scope = overlay ?? this.FindAncestorOfType<UserControl>();
        if (scope == null) return;

        // Reference comparison also matches when both overlays are null, so outside an overlay the
        // view with no overlay under the enclosing UserControl is chosen.
        var dialog = scope.GetVisualDescendants().OfType<KeyboardShortcutsView>()
            .FirstOrDefault(v => ReferenceEquals(v.Overlay, (object?)overlay));
        dialog?.Open();
    }

    private static bool IsGesture(KeyEventArgs e)
    {
        // Exact equality means Ctrl+Shift or Ctrl+Alt with the key does not count as the gesture.
        return e.KeyModifiers == KeyModifiers.Control
            && (e.PhysicalKey == PhysicalKey.Backquote || e.Key == Key.Oem3);
    }

    private static void OnTopLevelKeyDown(TopLevel topLevel, KeyEventArgs e)
    {
        if (!IsGesture(e)) return;

        var scope = ModalFocusScope.GetTopmostScope(topLevel);
        var dialog = scope?.FindAncestorOfType<KeyboardShortcutsView>();

        // Gesture toggles close instead of opening another dialog on top.
        if (dialog is { IsOpen: true })
        {
            dialog.Close();
            e.Handled = true;
            return;
        }

        var button = topLevel.GetVisualDescendants().OfType<KeyboardShortcutsButton>()
            .FirstOrDefault(b => b.IsEffectivelyVisible
                && b.IsEffectivelyEnabled
                && ReferenceEquals(KeyboardShortcutsView.OverlayOf(b), (object?)scope));
        if (button == null) return;

        // Handled is set before clicking so the key press is not routed further to other handlers.
        e.Handled = true;
        button.OnClick();
    }
}

public sealed class KeyboardShortcutEntry
{
    public string Keys { get; set; } = "";
    public string Description { get; set; } = "";
}
