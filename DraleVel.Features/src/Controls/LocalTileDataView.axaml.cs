using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>The properties of the selected local-map tile.</summary>
public partial class LocalTileDataView : UserControl
{
    public LocalTileDataView()
    {
        InitializeComponent();
    }
}
