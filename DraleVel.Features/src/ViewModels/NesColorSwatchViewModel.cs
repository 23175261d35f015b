/*
 * Pairs a fixed NES palette index with a display brush and a selection flag that bindings can
 * observe.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

namespace DraleVel.ViewModels;

public partial class NesColorSwatchViewModel : ObservableObject
{
    public int NesIndex { get; }

    [ObservableProperty]
    private IBrush _color = Brushes.Transparent;

    [ObservableProperty]
    private bool _isSelected;

    public NesColorSwatchViewModel(int nesIndex)
    {
        NesIndex = nesIndex;
    }
}
