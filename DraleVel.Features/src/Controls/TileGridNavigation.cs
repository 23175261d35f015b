using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Gives a <see cref="TileGrid"/> keyboard movement: arrow keys move the
/// selection and Space activates the selected tile.
///
/// Focus is taken on pointer press, so a host only takes keys once it has
/// been clicked or otherwise focused.
/// </summary>
public sealed class TileGridNavigation : AvaloniaObject
{
    /// <summary>The selection this host moves.</summary>
    public static readonly AttachedProperty<ITileGridSelection?> SelectionProperty =
      AvaloniaProperty.RegisterAttached<TileGridNavigation, Control, ITileGridSelection?>("Selection");

    /// <summary>
    /// The grid's width in tiles, used for vertical movement. The default is
    /// sixteen columns.
    /// </summary>
    public static readonly AttachedProperty<int> ColumnsProperty =
      AvaloniaProperty.RegisterAttached<TileGridNavigation, Control, int>("Columns", 16);

    /// <summary>
    /// What Space does to the selected tile. Optional: selections implementing
    /// <see cref="ITileGridActivation"/> activate themselves.
    /// </summary>
    public static readonly AttachedProperty<System.Windows.Input.ICommand?> ActivateCommandProperty =
      AvaloniaProperty.RegisterAttached<TileGridNavigation, Control, System.Windows.Input.ICommand?>(
        "ActivateCommand");

    /// <summary>
    /// Per-host flag so repeated selection changes never add duplicate handlers.
    /// </summary>
    private static readonly AttachedProperty<bool> IsHookedProperty =
      AvaloniaProperty.RegisterAttached<TileGridNavigation, Control, bool>("IsHooked");

    /// <summary>
    /// The class a host carries while navigation is wired. The class is a
    /// <b>contract with XAML</b>: surfaces style their focus ring by it.
    /// </summary>
    public const string HostClass = "tileGrid";

    static TileGridNavigation()
    {
      // Hook exactly once, when a host takes a selection — the whole lifetime
      // of a grid's host, so these stay simple subscriptions rather than an
      // attached to unhook.
      SelectionProperty.Changed.AddClassHandler<Control>(OnSelectionChanged);
    }

    private TileGridNavigation()
    {
    }

    /// <summary>Gets <see cref="SelectionProperty"/>.</summary>
    public static ITileGridSelection? GetSelection(Control control)
      => control.GetValue(SelectionProperty);

    /// <summary>Sets <see cref="SelectionProperty"/>.</summary>
    public static void SetSelection(Control control, ITileGridSelection? value)
      => control.SetValue(SelectionProperty, value);

    /// <summary>Gets <see cref="ColumnsProperty"/>.</summary>
    public static int GetColumns(Control control)
      => control.GetValue(ColumnsProperty);

    /// <summary>Sets <see cref="ColumnsProperty"/>.</summary>
    public static void SetColumns(Control control, int value)
      => control.SetValue(ColumnsProperty, value);

    /// <summary>Gets <see cref="ActivateCommandProperty"/>.</summary>
    public static System.Windows.Input.ICommand? GetActivateCommand(Control control)
      => control.GetValue(ActivateCommandProperty);

    /// <summary>Sets <see cref="ActivateCommandProperty"/>.</summary>
    public static void SetActivateCommand(Control control, System.Windows.Input.ICommand? value)
      => control.SetValue(ActivateCommandProperty, value);

    /// <summary>
    /// What a key does to a selection of <paramref name="count"/> tiles that
    /// currently has <paramref name="current"/> selected, laid out in grids
    /// <paramref name="columns"/> wide — or <paramref name="current"/> when the
    /// key does nothing.
    ///
    /// Up/down move one row and stop at the first and last rows; there is no
    /// wrap, because a grid is not a ring.
    /// </summary>
    public static int Step(Key key, int current, int count, int columns)
    {
      // Left and Right move through indices, so Right from the end of one row lands on the start
      // of the next.
      var next = key switch
      {
        Key.Left  => current - 1,
        Key.Right => current + 1,
        Key.Up    => current - columns,
        Key.Down  => current + columns,
        _         => current,
      };

      // A move off either end keeps the current index. With 40 tiles and 16 columns, Down from 35
      // gives 51 and stays at 35, and Up from 3 gives -13 and stays at 3.
      return next < 0 || next >= count ? current : next;
    }

    private static void OnSelectionChanged(
      Control host,
      AvaloniaPropertyChangedEventArgs e)
    {
      // Later selection changes, including back to null, keep the hooks and the class, since
      // handlers read the selection on each key.
      if (host.GetValue(IsHookedProperty))
      {
        return;
      }

      host.SetValue(IsHookedProperty, true);

      // Focusable so arrow keys and Space reach the host at all.
      host.Focusable = true;
      host.Classes.Add(HostClass);

      // The tunnel pass lets the host see keys before its tiles do; once it marks a key handled,
      // the bubble pass does not run it again.
      host.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

      // Focus is taken even when a tile already handled the press, so a click
      // on any tile hands navigation back to the keys.
      host.AddHandler(
        InputElement.PointerPressedEvent,
        OnPointerPressed,
        RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
        handledEventsToo: true);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
      // Space is accepted bare only.
      if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None)
      {
        Activate(sender, e);
        return;
      }

      // Arrows with any modifier pass through untouched.
      if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)
        || e.KeyModifiers != KeyModifiers.None)
      {
        return;
      }

      if (sender is not Control control || GetSelection(control) is not { } selection)
      {
        return;
      }

      // The arrow is consumed even when nothing moves, so presses at an edge do not travel on to
      // other handlers.
      e.Handled = true;

      // A width below one still steps a single cell.
      var columns = Math.Max(1, GetColumns(control));
      // Success is judged against the starting index, because SelectTile on a tile that refuses
      // the selection leaves the index as it was.
      var before = selection.SelectedTileIndex;

      // Walk the selection's own steps until the movement lands on a tile the
      // selection accepts. Step's result either equals `current` (movement
      // exhausted) or is a candidate for selection.
      var cursor = before;
      // Each rejected candidate becomes the new cursor, so the walk skips over it and stops only
      // when Step returns the cursor unchanged at an edge. If no tile in that direction is
      // accepted, the selection stays where it started.
      while (Step(e.Key, cursor, selection.TileCount, columns) is var next && next != cursor)
      {
        selection.SelectTile(next);

        // Selection moved; no need to walk further.
        if (selection.SelectedTileIndex != before)
        {
          return;
        }

        cursor = next;
      }
    }

    /// <summary>
    /// Space's meaning, by how the host's selection activates: a command the
    /// host supplies wins, otherwise the selection activates itself. Neither
    /// means Space does nothing.
    /// </summary>
    private static void Activate(object? sender, KeyEventArgs e)
    {
      if (sender is not Control control || GetSelection(control) is not { } selection)
      {
        return;
      }

      // The same index goes to CanExecute, Execute and Activate.
      var index = selection.SelectedTileIndex;

      // The command wins outright, and is what decides Handled: a host that
      // supplied one has claimed the gesture whether or not it could run.
      if (GetActivateCommand(control) is { } command)
      {
        e.Handled = true;
        if (command.CanExecute(index))
        {
          command.Execute(index);
        }
      }
      else if (selection is ITileGridActivation activation)
      {
        e.Handled = true;
        activation.Activate(index);
      }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
      if (sender is Control control)
      {
        control.Focus(NavigationMethod.Pointer);
      }
    }
}
