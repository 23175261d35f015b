using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DraleVel.Controls;

namespace DraleVel.Views;

/// <summary>
/// The armor editor's view: a TopBanner over the armor grid and its ActionBar, with a
/// KeyboardShortcutsView listing the grid's shortcuts.
/// </summary>
public partial class ArmorEditorView : UserControl {
	/// <summary>
	/// Loads the XAML; cell ComboBoxes reach SpellNames and TypeNames through its Root name.
	/// </summary>
	public ArmorEditorView() => InitializeComponent();
}
