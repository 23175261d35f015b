/*
 * Holds one color slot of a sprite graphic's palette swatch: a fixed slot index, the brush it
 * shows, and whether it is selected, with change notifications.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public partial class SpriteGraphicColorSwatchViewModel : ObservableObject
{
	public int SlotIndex { get; }
	[ObservableProperty] private IBrush _color = Brushes.Transparent;
	[ObservableProperty] private bool _isSelected;

	public SpriteGraphicColorSwatchViewModel(int slotIndex) => SlotIndex = slotIndex;
}
