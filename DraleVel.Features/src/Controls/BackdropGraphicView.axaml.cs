using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>The editor of a battle backdrop graphic: its cells, palette and pixels.</summary>
public partial class BackdropGraphicView : UserControl
{
    public BackdropGraphicView()
    {
        InitializeComponent();
    }
}
