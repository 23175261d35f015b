using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>The editor of one overworld or local-map source tile: its quadrants, pattern blocks, pixels and palette.</summary>
public partial class SourceTileEditorView : UserControl
{
    public SourceTileEditorView()
    {
        InitializeComponent();
    }
}
