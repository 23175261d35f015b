using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        // Tunnel phase runs before the TextBox's own key handling, which would otherwise act on
        // Page Up/Down first.
        NoticesText.AddHandler(InputElement.KeyDownEvent, OnDocumentKeyDown, RoutingStrategies.Tunnel);
        LicenseText.AddHandler(InputElement.KeyDownEvent, OnDocumentKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnNoticeSectionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DocumentSection section })
        {
            ScrollTo(NoticesText, section);
        }
    }

    private void OnLicenseSectionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DocumentSection section })
        {
            ScrollTo(LicenseText, section);
        }
    }

    // TextBox is read-only for reading, but selectable for copying; the heading buttons jump the caret
    // to a section and scroll it to the top explicitly.
    public static void ScrollTo(TextBox text, DocumentSection section)
    {
        text.Focus();
        MoveCaret(text, section.Offset, false);
        // Forces layout so the hit test and extent reflect the current text.
        text.UpdateLayout();
        if (TryGetParts(text, out var scroller, out var presenter))
        {
            // Set after the caret moves, so the section's first line lands at the top of the view.
            scroller.Offset = new Vector(0, presenter.TextLayout.HitTestTextPosition(section.Offset).Top);
        }
    }

    // Page Up/Down are handled here rather than left to TextBox's own behaviour. They move by a full
    // page; holding shift extends a selection from wherever the caret was.
    private static void OnDocumentKeyDown(object? sender, KeyEventArgs e)
    {
        // Only bare or Shift-modified Page keys are taken; anything else keeps the default
        // behaviour.
        if (sender is not TextBox text || e.Key is not (Key.PageDown or Key.PageUp) || (e.KeyModifiers & ~KeyModifiers.Shift) != 0
            || !TryGetParts(text, out var scroller, out var presenter))
        {
            return;
        }

        var offset = e.Key == Key.PageDown ? scroller.Viewport.Height : -scroller.Viewport.Height;

        // Jump the scroller itself; the caret just follows to wherever it now sits
        // (same column as the last one, clamped).
        var textLayout = presenter.TextLayout;
        var rect = textLayout.HitTestTextPosition(text.CaretIndex);
        // Hit-testing the caret's line centre one viewport away keeps its column; a 400px viewport
        // moves it 400px.
        var caretIndex = textLayout.HitTestPoint(new Point(rect.X, rect.Center.Y + offset)).TextPosition;
        MoveCaret(text, caretIndex, extendSelection: (e.KeyModifiers & KeyModifiers.Shift) != 0);
        // Extent 1000 and viewport 400 allow offsets 0 to 600; shorter content pins it at 0.
        var maximum = System.Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
        scroller.Offset = new Vector(0, System.Math.Clamp(scroller.Offset.Y + offset, 0, maximum));

        e.Handled = true;
    }

    private static void MoveCaret(TextBox text, int index, bool extendSelection)
    {
        // Anchor is read before the caret moves; without Shift the selection collapses onto the
        // index.
        var anchor = extendSelection ? text.SelectionStart : index;
        text.CaretIndex = index;
        text.SelectionStart = anchor;
        text.SelectionEnd = index;
    }

    private static bool TryGetParts(TextBox text, out ScrollViewer scroller, out TextPresenter presenter)
    {
        var descendants = text.GetVisualDescendants().ToList();
        scroller = descendants.OfType<ScrollViewer>().FirstOrDefault();
        presenter = descendants.OfType<TextPresenter>().FirstOrDefault();
        return scroller != null && presenter != null;
    }
}
