using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>The pixel editor of a set of 8x8 CHR blocks: pick a block, paint its close-up.</summary>
public partial class ChrBlockPixelEditorView : UserControl
{
    public ChrBlockPixelEditorView()
    {
        InitializeComponent();
    }
}
