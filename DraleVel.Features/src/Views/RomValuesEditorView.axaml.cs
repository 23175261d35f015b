namespace DraleVel.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.ViewModels;

/// <summary>
/// ROM Values editor: left-hand group list plus a value grid showing Group, Name,
/// Display Name, Kind, Value and Description.
/// </summary>
public partial class RomValuesEditorView : UserControl
{
    public RomValuesEditorView()
    {
        InitializeComponent();
        FindNextButton.Click += (_, _) => FindNext();
        FindPreviousButton.Click += (_, _) => FindPrevious();
        HighlightAllButton.Click += (_, _) => HighlightAll();
        // Bubble catches F3 and Enter raised inside child controls such as the search box and
        // grid; Direct covers events raised on the view itself.
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// F3 finds the next match and shift+F3 the previous one; Enter in the search box does
    /// the same. Any other modifier keeps its usual meaning.
    /// </summary>
    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter only finds when typed in the search box, so Enter in grid cells keeps its editing
        // behaviour.
        var isFind = e.Key == Key.F3 || (e.Key == Key.Enter && ReferenceEquals(e.Source, SearchBox));
        // Ctrl, Alt, Cmd and the rest keep their usual meaning.
        if (!isFind || (e.KeyModifiers & ~KeyModifiers.Shift) != 0)
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            FindPrevious();
        else
            FindNext();
        e.Handled = true;
    }

    public void FindNext() => Find(forward: true);

    public void FindPrevious() => Find(forward: false);

    private void Find(bool forward)
    {
        if (DataContext is not RomValuesEditorViewModel vm)
        {
            return;
        }
        // Rows are passed in displayed order, so Next and Prev follow the user's column sort,
        // starting from the selected row if any.
        var next = vm.FindMatch(DisplayedRows(vm), ValuesGrid.SelectedItem as RomValueRowViewModel, forward);
        if (next == null)
        {
            return;
        }
        ValuesGrid.SelectedItem = next;
        ValuesGrid.ScrollIntoView(next, null);
    }

    public void HighlightAll()
    {
        if (DataContext is not RomValuesEditorViewModel vm)
        {
            return;
        }
        var matches = vm.FindAllMatches(DisplayedRows(vm));
        // No matches keeps the current selection instead of clearing it.
        if (matches.Count == 0)
        {
            return;
        }
        ValuesGrid.SelectedItems.Clear();
        foreach (var match in matches)
        {
            ValuesGrid.SelectedItems.Add(match);
        }
        ValuesGrid.ScrollIntoView(matches[0], null);
    }

    /// <summary>Rows in the order and subset the grid is showing them.</summary>
    private List<RomValueRowViewModel> DisplayedRows(RomValuesEditorViewModel vm) =>
        ValuesGrid.CollectionView?.Cast<RomValueRowViewModel>().ToList() ?? vm.Values.ToList();
}
