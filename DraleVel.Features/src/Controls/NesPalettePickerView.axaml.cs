using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace DraleVel.Controls;

/// <summary>Modal overlay with the 64 NES colours; shown while its NesPalettePickerViewModel is visible.</summary>
public partial class NesPalettePickerView : UserControl
{
    /// <summary>The selected swatch gets a thick accent border.</summary>
    public static readonly IValueConverter SelectedThickness =
        new FuncValueConverter<bool, Thickness>(selected => new Thickness(selected ? 3 : 0));

    public NesPalettePickerView()
    {
        InitializeComponent();
    }
}
