/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DraleVel.Views;

public partial class ProjectSettingsView : UserControl
{
    public ProjectSettingsView()
    {
        InitializeComponent();
    }
}
