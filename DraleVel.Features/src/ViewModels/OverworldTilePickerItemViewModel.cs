using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>A single tile cell in the Overworld tile picker, holding its thumbnail.</summary>
public partial class OverworldTilePickerItemViewModel : ObservableObject
{
    public int TileId { get; }

    [ObservableProperty]
    private IImage? _image;

    [ObservableProperty]
    private bool _isSelected;

    public OverworldTilePickerItemViewModel(int tileId, IImage? image)
    {
        TileId = tileId;
        // The field is set directly, so no change notification is raised during construction.
        // IsSelected starts false.
        _image = image;
    }
}
