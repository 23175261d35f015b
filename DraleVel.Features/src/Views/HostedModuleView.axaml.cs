/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace DraleVel.Views;

public partial class HostedModuleView : UserControl
{
	public HostedModuleView()
	{
		InitializeComponent();
	}
}
