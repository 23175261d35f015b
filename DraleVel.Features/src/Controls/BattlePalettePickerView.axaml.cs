using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>Modal overlay picking one of the 64 battle palettes; shown while its view model is visible.</summary>
public partial class BattlePalettePickerView : UserControl
{
    public BattlePalettePickerView()
    {
        InitializeComponent();
    }
}
