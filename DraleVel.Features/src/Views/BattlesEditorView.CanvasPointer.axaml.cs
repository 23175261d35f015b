/*
 * Forwards pointer presses that land directly on a Canvas in the battles editor view to the view
 * model, as canvas coordinates plus a button code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using DraleVel.Features.BattlesEditor.ViewModels;

namespace DraleVel.Views;

public partial class BattlesEditorView : UserControl
{
    private static readonly FuncTemplate<Panel?> TwoColumnPanelTemplate =
        new(() => new UniformGrid { Columns = 2 });

    public BattlesEditorView()
    {
        InitializeComponent();
        // Tunnel routing lets this handler see each press before the element under the pointer
        // handles it.
        AddHandler(Control.PointerPressedEvent, CanvasPointerPressed, RoutingStrategies.Tunnel);
    }

    private void CanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not BattlesEditorViewModel vm) return;
        // Presses on a canvas's child elements have that child as source and are ignored.
        if (e.Source is Canvas canvas)
        {
            var point = e.GetCurrentPoint(canvas);
            // A left press gives 0; any other button gives 1.
            vm.HandleCanvasPointerPressed(
                (float)point.Position.X,
                (float)point.Position.Y,
                point.Properties.IsLeftButtonPressed ? 0 : 1);
        }

    }
}
