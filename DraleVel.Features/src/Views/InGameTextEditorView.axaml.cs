/*
 * Makes the Find button search backwards when Shift is held and forwards otherwise. Tunneling
 * handlers record the Shift state from the pressing pointer or key, and the click handler reads it
 * afterwards, because the click's own arguments carry no modifier keys.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace DraleVel.Views;

public partial class InGameTextEditorView : UserControl
{
    private bool _findShiftPressed;

    public InGameTextEditorView()
    {
        InitializeComponent();

        // Tunnel routing runs this before the button handles the press itself.
        FindButton.AddHandler(PointerPressedEvent, (_, e) =>
        {
            _findShiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        FindButton.AddHandler(KeyDownEvent, (_, e) =>
        {
            _findShiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        FindButton.Click += FindButton_OnClick;
    }

    private void FindButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without the expected view model, the click does nothing.
        if (DataContext is not ViewModels.InGameTextEditorViewModel vm)
        {
            return;
        }

        if (_findShiftPressed)
        {
            vm.FindPreviousCommand.Execute(null);
        }
        else
        {
            vm.FindNextCommand.Execute(null);
        }
    }
}
