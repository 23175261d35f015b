using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace DraleVel.Controls;

/// <summary>
/// Keyboard navigation defaults for the application's screens. Controls without an explicit TabIndex are
/// placed after those that have one. Views enrolled through SelectFirstOnLoad hand focus to their first
/// tabbable content control once they are loaded.
/// </summary>
public static class TabOrder
{
    /// <summary>
    /// Default TabIndex for controls without one, so they follow every explicit index but precede
    /// Trailing, ActionBar and WindowChrome, which sort last in that order.
    /// </summary>
    public const int Unlisted = int.MaxValue - 3;

    public const int Trailing = int.MaxValue - 2;

    public const int ActionBar = int.MaxValue - 1;

    public const int WindowChrome = int.MaxValue;

    public static readonly AttachedProperty<bool> SelectFirstOnLoadProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("SelectFirstOnLoad", typeof(TabOrder));

    /// <summary>
    /// Selects the grid's first row when a SelectFirstOnLoad view focuses it on load and nothing is
    /// selected yet; nothing is selected while the grid has no rows.
    /// </summary>
    public static readonly AttachedProperty<bool> SelectsFirstRowProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>("SelectsFirstRow", typeof(TabOrder));

    static TabOrder()
    {
        // Only affects controls created after this runs, which is why Initialize exists.
        KeyboardNavigation.TabIndexProperty.OverrideDefaultValue<Control>(Unlisted);

        // Tab enters a DataGrid once and leaves it with the next press instead of walking its cells.
        KeyboardNavigation.TabNavigationProperty.OverrideDefaultValue<DataGrid>(KeyboardNavigationMode.Once);

        SelectFirstOnLoadProperty.Changed.AddClassHandler<Control>(OnSelectFirstOnLoadChanged);
        KeyboardNavigation.TabOnceActiveElementProperty.Changed.AddClassHandler<TabControl>(OnTabControlActiveElementChanged);
    }

    /// <summary>Forces the static constructor (tab-order overrides) to run before the first
    /// InitializeComponent call.</summary>
    public static void Initialize() { }

    public static bool GetSelectFirstOnLoad(Control element) =>
        element.GetValue(SelectFirstOnLoadProperty);

    public static void SetSelectFirstOnLoad(Control element, bool value) =>
        element.SetValue(SelectFirstOnLoadProperty, value);

    public static bool GetSelectsFirstRow(DataGrid element) =>
        element.GetValue(SelectsFirstRowProperty);

    public static void SetSelectsFirstRow(DataGrid element, bool value) =>
        element.SetValue(SelectsFirstRowProperty, value);

    private static void OnSelectFirstOnLoadChanged(Control view, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
            view.Loaded += OnViewLoaded;
        else
            view.Loaded -= OnViewLoaded;
    }

    private static void OnViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control view || TopLevel.GetTopLevel(view) is not { } topLevel)
            return;

        // Focus stays where it is while a modal focus scope is open.
        if (ModalFocusScope.GetTopmostScope(topLevel) is not null)
            return;

        // The first tab stop of the whole window, not of the view; if the view's content isn't
        // first in tab order, nothing gets focus.
        var next = KeyboardNavigationHandler.GetNext(topLevel, NavigationDirection.Next);

        // Only content of this view is focused; action bars and banners are left alone.
        if (next is not Visual target
            || !view.IsVisualAncestorOf(target)
            || target.FindAncestorOfType<ActionBar>(includeSelf: true) is not null
            || target.FindAncestorOfType<TopBanner>() is not null)
        {
            return;
        }

        // The row is selected before focusing so the grid receives focus with a current row. An
        // empty or null ItemsSource leaves SelectedIndex at -1.
        if (next is DataGrid { SelectedIndex: < 0 } grid
            && GetSelectsFirstRow(grid)
            && grid.ItemsSource is { } items
            && items.Cast<object?>().Any())
        {
            grid.SelectedIndex = 0;
        }

        // Tab, not Pointer, so focus is treated as keyboard navigation.
        next.Focus(NavigationMethod.Tab);
    }

    /// <summary>
    /// Keeps a TabControl's TabOnceActiveElement on the container of its selected tab: any value that is
    /// not one of its own tab containers is replaced by the selected container.
    /// </summary>
    private static void OnTabControlActiveElementChanged(TabControl tabControl, AvaloniaPropertyChangedEventArgs e)
    {
        // The ownership check rejects TabItems of nested TabControls.
        if (e.NewValue is TabItem item
            && ReferenceEquals(ItemsControl.ItemsControlFromItemContainer(item), tabControl))
        {
            return;
        }

        // Setting the property re-enters this handler; a selected container owned by this control
        // then passes the check above.
        KeyboardNavigation.SetTabOnceActiveElement(tabControl, tabControl.ContainerFromIndex(tabControl.SelectedIndex));
    }
}
