using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

/// <summary>
/// Shows the three colours of a battle palette; clicking it picks that palette in the
/// <see cref="BattlePalettePickerViewModel"/> above it.
/// </summary>
public partial class RadialColorPicker : UserControl
{
    public static readonly StyledProperty<BattlePaletteSwatchViewModel?> PaletteSourceProperty =
        AvaloniaProperty.Register<RadialColorPicker, BattlePaletteSwatchViewModel?>(nameof(PaletteSource));

    public BattlePaletteSwatchViewModel? PaletteSource
    {
        get => GetValue(PaletteSourceProperty);
        set => SetValue(PaletteSourceProperty, value);
    }

    public RadialColorPicker()
    {
        InitializeComponent();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The picker that owns the swatches is the nearest data context above this control.
        for (StyledElement? element = Parent; element != null; element = element.Parent)
        {
            if (element.DataContext is BattlePalettePickerViewModel picker && PaletteSource is { } swatch)
            {
                picker.SelectPaletteCommand.Execute(swatch.PaletteIndex);
                e.Handled = true;
                return;
            }
        }
    }
}
