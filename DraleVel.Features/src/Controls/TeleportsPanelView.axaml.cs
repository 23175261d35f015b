/*
 * Builds the panel's user control by loading its markup-defined content on construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DraleVel.Controls;

public partial class TeleportsPanelView : UserControl
{
    public TeleportsPanelView()
    {
        InitializeComponent();
    }
}
