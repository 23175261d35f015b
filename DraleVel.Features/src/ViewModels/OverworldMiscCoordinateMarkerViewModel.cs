/*
 * Holds a labeled marker's thumbnail, position and size as observable values, so a bound view
 * redraws when Left, Top, Size or Thumbnail change.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

public partial class OverworldMiscCoordinateMarkerViewModel : ObservableObject
{
    public string Label { get; }

    [ObservableProperty]
    private WriteableBitmap? _thumbnail;

    [ObservableProperty]
    private double _left;

    [ObservableProperty]
    private double _top;

    [ObservableProperty]
    private double _size;

    public OverworldMiscCoordinateMarkerViewModel(string label)
    {
        Label = label;
    }
}
