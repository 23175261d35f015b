/*
 * Builds the battles editor view, loading its controls from the paired Avalonia markup when
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DraleVel.Controls;
using DraleVel.Types.Offsets;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class BattlesEditorView : UserControl
{
	public BattlesEditorView()
	{
		InitializeComponent();
	}
}
