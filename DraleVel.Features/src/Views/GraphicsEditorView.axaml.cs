/*
 * Avalonia user control whose constructor loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DraleVel.Views;

public partial class GraphicsEditorView : UserControl
{
    public GraphicsEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Without this call, the markup-defined content never appears.
    /// </summary>
    public void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
