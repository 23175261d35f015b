/*
 * Holds one toolbar slot's fixed position and its current tile image, and whether it is selected,
 * both raising change notifications for the view.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>One cell in a custom tool toolbar preview.</summary>
public partial class CustomToolSlotViewModel : ObservableObject
{
    [ObservableProperty]
    private IImage _image;

    [ObservableProperty]
    private bool _isSelected;

    public int SlotIndex { get; }

    public CustomToolSlotViewModel(int slotIndex, IImage image)
    {
        SlotIndex = slotIndex;
        // The constructor sets the backing field directly, so the first image raises no change
        // notification.
        _image = image;
    }
}
