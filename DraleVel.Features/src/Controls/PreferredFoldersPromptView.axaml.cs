/*
 * Code-behind for a user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public partial class PreferredFoldersPromptView : UserControl
{
    public PreferredFoldersPromptView()
    {
        InitializeComponent();
    }
}
