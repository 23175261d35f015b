/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace DraleVel.Controls;

public partial class WeaponGraphicPickerView : UserControl
{
    public WeaponGraphicPickerView()
    {
        // Must run before any named child controls are accessed.
        InitializeComponent();
    }
}
