using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>The custom tool editor: the slots of the tool and the source tile each one paints.</summary>
public partial class CustomizeToolView : UserControl
{
    public CustomizeToolView()
    {
        InitializeComponent();
    }
}
