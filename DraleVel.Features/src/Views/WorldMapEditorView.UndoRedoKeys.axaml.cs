/*
 * Routes Ctrl+Z and Ctrl+Y on the editor view to the view model's Undo and Redo, marking the key
 * handled only when that call returns true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using DraleVel.ViewModels;

namespace DraleVel.Views;

public partial class WorldMapEditorView : UserControl
{
	public WorldMapEditorView()
	{
		InitializeComponent();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (DataContext is not WorldMapEditorViewModel vm) return;
		switch (e.Key)
		{
			case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control):
				// When Undo returns false, the key stays unhandled so other handlers can still
				// receive it.
				if (vm.Undo()) e.Handled = true;
				break;
			case Key.Y when e.KeyModifiers.HasFlag(KeyModifiers.Control):
				if (vm.Redo()) e.Handled = true;
				break;
		}
	}
}
