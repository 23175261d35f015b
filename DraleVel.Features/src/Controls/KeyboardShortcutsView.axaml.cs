/*
 * Builds and shows a list of keyboard shortcuts for the controls in the same modal layer as this
 * view. Open finds the nearest modal overlay above this view, falling back to the enclosing
 * UserControl or the view itself as host. It then gathers the host's descendants that share that
 * overlay and lists their focus gestures, paint-stroke entries when a closeup is present, the
 * extra Entries and a commit-button entry. Making Scope visible shows the list, and Close or the
 * OK button hides it.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

public partial class KeyboardShortcutsView : UserControl
{
    public List<KeyboardShortcutEntry> Entries { get; } = [];

    public KeyboardShortcutsView() => InitializeComponent();

    public bool IsOpen => Scope.IsVisible;

    /// <summary>
    /// Returns the nearest self-or-ancestor control flagged modal, or null when there is none, so
    /// controls can be grouped by overlay.
    /// </summary>
    internal static Control? OverlayOf(Visual? visual) =>
        visual?.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(ModalFocusScope.GetIsModal);

    /// <summary>
    /// Starts from the parent, so a modal flag on this view itself is not used.
    /// </summary>
    internal Control? Overlay => OverlayOf(this.GetVisualParent());

    public void Open()
    {
        var overlay = Overlay;
        var host = (Control?)overlay ?? this.FindAncestorOfType<UserControl>() ?? this;
        // Keeps only descendants whose nearest overlay matches this view's, which leaves out
        // controls inside nested overlays.
        var inHost = host.GetVisualDescendants().OfType<Control>()
                                                .Where(c => OverlayOf(c) == overlay).ToList();
        ShortcutList.ItemsSource = inHost.Where(c => FocusShortcut.GetGesture(c) is not null)
                                         .Select(t => new KeyboardShortcutEntry {
                                             Keys        = Format(FocusShortcut.GetGesture(t)!),
                                             Description = FocusShortcut.GetDescription(t) ?? "",
                                         })
                             .Concat(inHost.Any(PixelPaintStroke.IsCloseup) ? PixelPaintStroke.Entries : [])
                             .Concat(Entries)
                             .Concat(CommitEntry(inHost))
                             .ToList();
        Scope.IsVisible = true;
    }

    public void Close() => Scope.IsVisible = false;

    private IEnumerable<KeyboardShortcutEntry> CommitEntry(List<Control> inHost)
    {
        var commit = inHost.OfType<Button>().FirstOrDefault(CommitKey.GetIsCommit);
        if (commit is null)
            return [];
        return [new() {
            // The label is the button's content only when that content is a string, otherwise
            // empty.
            Keys        = Format(CommitKey.Gesture(TopLevel.GetTopLevel(this))),
            Description = (commit.Content as string) ?? "",
        }];
    }

    private static string Format(KeyGesture gesture)
    {
        // For digit keys, the last two characters of the text are replaced by the digit taken from
        // the key's offset from D0, so D7 gives 7.
        if (gesture.Key is >= Key.D0 and <= Key.D9)
        {
            var text = gesture.ToString()!;
            return text[..^2] + ((int)gesture.Key - (int)Key.D0);
        }
        return gesture.ToString()!;
    }

    private void OkButton_OnClick(object? sender, RoutedEventArgs e) => Close();
}
