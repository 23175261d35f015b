using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

// Routes the platform command-modifier + S shortcut (Cmd+S on macOS, Ctrl+S elsewhere,
// from the platform's hotkey config) to the Button tagged with CommitKey.IsCommit inside the
// topmost modal scope, or inside the toplevel when no modal scope is open, invoking it through
// its UI automation peer.
//
// Press/release-paired, so a held key doesn't keep re-firing the commit.
public static class CommitKey
{
    public static readonly AttachedProperty<bool> IsCommitProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("IsCommit", typeof(CommitKey), false);

    /// <summary>
    /// Static, so one pending release is shared across all windows.
    /// </summary>
    private static bool _awaitingRelease;

    static CommitKey()
    {
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
            OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Also sees handled key-ups, so the release always clears the flag; otherwise a handler
        // marking it handled would block every later commit.
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>(
            OnKeyUp, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Empty on purpose: calling it runs the static constructor that registers the key handlers.
    /// </summary>
    public static void Initialize() { }

    public static bool GetIsCommit(Button element) =>
        element.GetValue(IsCommitProperty);

    public static void SetIsCommit(Button element, bool value) =>
        element.SetValue(IsCommitProperty, value);

    public static KeyGesture Gesture(TopLevel? topLevel) => new(Key.S,
        topLevel?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control);

    // GetVisualDescendants walks pre-order, so the first match is the topmost (tree-order
    // first) tagged, visible button in the scope — predictable if more than one is tagged.
    private static Button? FindCommit(Visual host) =>
        host.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => GetIsCommit(b) && b.IsEffectivelyVisible);

    private static void OnKeyDown(TopLevel topLevel, KeyEventArgs e)
    {
        if (!Gesture(topLevel).Matches(e)) return;

        // Hold off on re-processing until the matching key-up — only accept
        // once per physical gesture.
        if (_awaitingRelease)
        {
            e.Handled = true;
            return;
        }

        var modal = ModalFocusScope.GetTopmostScope(topLevel);
        var host = modal ?? (Visual)topLevel;
        var commit = FindCommit(host);
        // With no modal scope and no tagged button, the key is left unhandled for other handlers.
        if (modal is null && commit is null) return;

        // A disabled or peerless button still swallows the shortcut, so it never leaks to the
        // window behind a modal.
        if (commit is not null && commit.IsEffectivelyEnabled)
        {
            if (ControlAutomationPeer
                    .CreatePeerForElement(commit) is IInvokeProvider invoker)
            {
                invoker.Invoke();
            }
        }

        e.Handled = true;
        // Set even when nothing was invoked, so repeats are swallowed until S is released.
        _awaitingRelease = true;
    }

    private static void OnKeyUp(TopLevel topLevel, KeyEventArgs e)
    {
        // Only releasing S clears the flag; letting go of the modifier first keeps it set until S
        // comes up.
        if (e.Key != Key.S) return;

        _awaitingRelease = false;
    }
}
