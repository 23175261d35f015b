/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace DraleVel.Controls;

public partial class InfoPromptView : UserControl
{
    public InfoPromptView()
    {
        InitializeComponent();
    }
}
