/*
 * Code-behind for an Avalonia user control that loads its XAML markup.
 */
using Avalonia.Controls;

namespace DraleVel.Views;

public partial class ShopsEditorView : UserControl
{
    public ShopsEditorView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
