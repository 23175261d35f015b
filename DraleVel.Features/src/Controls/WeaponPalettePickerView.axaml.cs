/*
 * Avalonia user control code-behind; its constructor builds the control from the paired markup.
 */
using Avalonia.Controls;

namespace DraleVel.Controls;

public partial class WeaponPalettePickerView : UserControl
{
    public WeaponPalettePickerView()
    {
        InitializeComponent();
    }
}
