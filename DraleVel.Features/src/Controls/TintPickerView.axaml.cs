/*
 * Avalonia code-behind whose constructor builds the user control from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace DraleVel.Controls;

public partial class TintPickerView : UserControl
{
    public TintPickerView()
    {
        InitializeComponent();
    }
}
