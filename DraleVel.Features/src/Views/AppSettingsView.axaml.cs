using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DraleVel.Views;

/// <summary>
/// Editor for the application settings: the program to run and its
/// parameters, preferred folders, Escape-key behaviour, the focus ring
/// color and maintenance of the most-recently-used list. Save and Cancel
/// are bound to commands on the data context.
/// </summary>
public partial class AppSettingsView : UserControl
{
    public AppSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, leaving the view with no content or bindings.
    /// </summary>
}
