/*
 * Builds the editor control by loading the layout from its paired XAML file.
 */
using Avalonia.Controls;

namespace DraleVel.Views;

public partial class MagicEditorView : UserControl
{
    public MagicEditorView()
    {
        InitializeComponent();
    }
}
