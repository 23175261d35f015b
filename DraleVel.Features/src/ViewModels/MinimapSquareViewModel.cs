/*
 * Holds one minimap square's position, size, land flag and fill brush as observable properties,
 * with the square number fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

namespace DraleVel.ViewModels;

public partial class MinimapSquareViewModel : ObservableObject
{
    public MinimapSquareViewModel(int square) => Square = square;

    public int Square { get; }

    [ObservableProperty] private double _left;
    [ObservableProperty] private double _top;
    [ObservableProperty] private double _size;
    [ObservableProperty] private bool _hasLand;
    [ObservableProperty] private IBrush _fill = Brushes.Transparent;
}
