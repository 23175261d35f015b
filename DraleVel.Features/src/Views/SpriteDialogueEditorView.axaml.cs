/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DraleVel.Views;

public partial class SpriteDialogueEditorView : UserControl
{
    public SpriteDialogueEditorView()
    {
        InitializeComponent();
    }
}
