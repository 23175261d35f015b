using Avalonia.Controls;

namespace DraleVel.Controls;

/// <summary>
/// Modal overlay choosing the module (built-in or extension) each editor slot uses; hidden unless
/// its EditorModulePromptViewModel is visible.
/// </summary>
public partial class EditorModulePromptView : UserControl
{
    public EditorModulePromptView()
    {
        InitializeComponent();
    }
}
