/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace DraleVel.Controls;

public partial class SerializerPickerView : UserControl
{
    public SerializerPickerView()
    {
        // Builds the controls declared in the markup; named elements exist only afterwards.
        InitializeComponent();
    }
}
