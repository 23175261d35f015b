/*
 * An Avalonia user control whose constructor only loads its matching XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DraleVel.Services;
using DraleVel.Types;
using DraleVel.ViewModels;

namespace DraleVel.Controls;

public partial class ToolModulePromptView : UserControl
{
    public ToolModulePromptView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
