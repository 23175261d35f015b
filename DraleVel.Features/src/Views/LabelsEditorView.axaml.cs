/*
 * Code-behind for a labels editor that has a grid of entry rows and a delete action which must
 * first be armed. Pointer presses anywhere except a button bound to the armed row, and a plain
 * Escape at the root, cancel the armed delete through the view model. Grid edit events are
 * forwarded to the row view model as begin, commit or cancel. A flag records whether a cell is
 * being edited, so Escape in the grid cancels only an active edit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class LabelsEditorView : UserControl
{
  /// <summary>
  /// Set when a cell enters edit mode and cleared when the edit ends; the grid's Escape handler
  /// checks it.
  /// </summary>
  private bool _isEditingEntry;

  public LabelsEditorView()
  {
    InitializeComponent();
    // The final true also delivers presses that child controls have already marked handled, so
    // clicking a cell or another button still cancels the armed delete.
    AddHandler(InputElement.PointerPressedEvent, OnRootPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    AddHandler(InputElement.KeyDownEvent, OnRootKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    // Also passing handled events lets Escape reach this handler even if the grid or its editing
    // TextBox has already consumed it.
    EntriesGrid.AddHandler(InputElement.KeyDownEvent, OnEntriesGridKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
  }

  private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
  {
    if (DataContext is not LabelsEditorViewModel viewModel || viewModel.ArmedDeleteRow == null)
      return;
    // Clicks inside a button bound to the armed row are ignored, so that row's own buttons keep
    // the delete armed.
    if ((e.Source as Visual)?.FindAncestorOfType<Button>(true)?.DataContext == viewModel.ArmedDeleteRow)
      return;
    viewModel.CancelArmedDelete();
  }

  private void OnRootKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.Escape &&
        e.KeyModifiers == KeyModifiers.None &&
        DataContext is LabelsEditorViewModel viewModel &&
        viewModel.ArmedDeleteRow != null)
    {
      viewModel.CancelArmedDelete();
      e.Handled = true;
    }
  }

  private void OnEntriesGridPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
  {
    _isEditingEntry = true;
    if (e.Row.DataContext is LabelEntryRowViewModel row)
      row.BeginEdit();
    // Reloading FilterText between edits leaves the TextBox's undo history holding
    // states from a previous row, so Ctrl+Z would un-show a different row's text.
    if (e.EditingElement is TextBox textBox)
    {
      textBox.IsUndoEnabled = false;
      textBox.IsUndoEnabled = true;
    }
  }

  private void OnEntriesGridCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
  {
    _isEditingEntry = false;
    if (e.Row.DataContext is not LabelEntryRowViewModel row)
      return;
    // Any edit action other than Commit is treated as a cancel.
    if (e.EditAction == DataGridEditAction.Commit)
      row.CommitEdit();
    else
      row.CancelEdit();
  }

  private void OnEntriesGridKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.Escape && _isEditingEntry && sender is DataGrid grid)
    {
      grid.CancelEdit();
      e.Handled = true;
    }
  }
}
