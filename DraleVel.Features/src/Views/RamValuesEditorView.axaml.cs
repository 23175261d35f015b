/*
 * Cancels a pending row deletion in the RAM values editor when the user clicks anywhere except
 * that row's button, or presses Escape with no modifiers. The constructor attaches both handlers
 * at the view root, and they act through the view model's ArmedDeleteRow and CancelArmedDelete.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DraleVel.Controls;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class RamValuesEditorView : UserControl
{
    public RamValuesEditorView()
    {
        InitializeComponent();

        // handledEventsToo lets clicks that child controls have already handled still reach this
        // handler and cancel the armed delete.
        AddHandler(
            InputElement.PointerPressedEvent,
            OnRootPointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);

        AddHandler(
            KeyDownEvent,
            OnRootKeyDown,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

    }

    private void OnRootPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is not RamValuesEditorViewModel viewModel || viewModel.ArmedDeleteRow is null)
        {
            return;
        }

        // Walks up from the clicked visual to the nearest Button, including the visual itself, and
        // takes that button's DataContext. A click on the armed row's own button leaves it armed.
        var sourceRow = (e.Source as Visual)?.FindAncestorOfType<Button>(true)?.DataContext;
        if (ReferenceEquals(sourceRow, viewModel.ArmedDeleteRow))
        {
            return;
        }

        viewModel.CancelArmedDelete();
    }

    private void OnRootKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || DataContext is not RamValuesEditorViewModel viewModel || viewModel.ArmedDeleteRow is null)
        {
            return;
        }

        viewModel.CancelArmedDelete();
        // Escape is marked handled only when something was cancelled; otherwise it keeps bubbling.
        e.Handled = true;
    }
}
