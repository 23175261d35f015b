/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace DraleVel.Views;
public partial class EnemiesEditorView : UserControl
{
    public EnemiesEditorView()
    {
        // Builds the child controls declared in the paired .axaml markup.
        InitializeComponent();
    }
}
