/*
 * Lets the user reorder the view model's items by dragging a row vertically. Pressing a row
 * records its index and pointer Y and captures the pointer. Each move turns the vertical distance
 * into a whole number of rows and has the view model move the item from its current slot to that
 * target. Release or capture loss clears the drag state. Separately, the content's maximum height
 * follows 90% of the top-level height.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Modal prompt for reordering a list by drag-and-drop.
/// </summary>
public partial class ReorderPromptView : UserControl
{
    public const double RowHeight = 36d;
    private const double MaxHeightFraction = 0.9;

    private ReorderPromptViewModel? ViewModel => DataContext as ReorderPromptViewModel;

    /// <summary>
    /// A value of -1 means no drag is in progress; the move handler checks this before doing
    /// anything.
    /// </summary>
    private int _dragStartIndex = -1;
    private int _dragCurrentIndex = -1;
    private double _dragStartY;
    private ReorderItemViewModel? _draggingItem;

    private void TrackTopLevelHeight()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        ContentBorder.MaxHeight = topLevel.Bounds.Height * MaxHeightFraction;
        // Recomputes the limit whenever the top level's bounds change, so resizing the window
        // keeps the content within it.
        topLevel.PropertyChanged += (_, args) =>
        {
            if (args.Property == Avalonia.Visual.BoundsProperty)
            {
                ContentBorder.MaxHeight = topLevel.Bounds.Height * MaxHeightFraction;
            }
        };
    }

    private void Row_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control ||
            control.DataContext is not ReorderItemViewModel item ||
            ViewModel is not { } viewModel)
        {
            return;
        }

        _dragStartIndex = viewModel.Items.IndexOf(item);
        // A row whose item is not in Items starts no drag.
        if (_dragStartIndex < 0)
        {
            return;
        }

        _dragCurrentIndex = _dragStartIndex;
        _dragStartY = e.GetPosition(this).Y;
        _draggingItem = item;
        item.IsDragging = true;
        e.Pointer.Capture(this);
    }

    private void Root_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragStartIndex < 0 || ViewModel is not { } viewModel)
        {
            return;
        }

        double deltaY = e.GetPosition(this).Y - _dragStartY;
        // For example, dragging down 60 pixels gives 60 / 36 ≈ 1.67, which rounds to 2 rows below
        // the start.
        int targetIndex = (int)Math.Round(deltaY / RowHeight);
        int clampedTarget = Math.Clamp(
            _dragStartIndex + targetIndex, 0, viewModel.Items.Count - 1);
        if (clampedTarget == _dragCurrentIndex)
        {
            return;
        }

        // Moves from the current index, not the start index, because earlier moves have already
        // relocated the item.
        viewModel.MoveItem(_dragCurrentIndex, clampedTarget);
        _dragCurrentIndex = clampedTarget;
    }

    private void Root_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        EndDrag(e.Pointer);
    }

    private void Root_OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // No pointer is passed here because capture is already gone.
        EndDrag(null);
    }

    private void EndDrag(IPointer? pointer)
    {
        _dragStartIndex = -1;
        _dragCurrentIndex = -1;
        if (_draggingItem is not null)
        {
            _draggingItem.IsDragging = false;
        }

        _draggingItem = null;

        if (pointer is not null)
        {
            pointer.Capture(null);
        }
    }
}
