/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DraleVel.Controls;

public partial class ViewUsageView : UserControl
{
    public ViewUsageView()
    {
        // Loads that XAML into this instance; without it the control has no content.
        InitializeComponent();
    }
}
