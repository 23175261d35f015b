/*
 * Avalonia user control whose layout is defined in paired XAML markup.
 */
using Avalonia.Controls;

namespace DraleVel.Views
{
	public partial class PartySetupEditorView : UserControl
	{
		#region ClassCtor
		public PartySetupEditorView()
		{
			// Builds the markup-defined control tree before the view is used.
			InitializeComponent();
		}
		#endregion

	}
}
