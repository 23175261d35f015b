/*
 * Avalonia user control whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DraleVel.Controls;

public partial class ConfirmPromptView : UserControl
{
    public ConfirmPromptView()
    {
        this.InitializeComponent();
    }
}
