/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace DraleVel.Views;

public partial class AttacksEditorView : UserControl
{
    public AttacksEditorView()
    {
        InitializeComponent();
    }
}
