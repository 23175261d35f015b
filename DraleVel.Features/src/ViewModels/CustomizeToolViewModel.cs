/*
 * Edits a byte grid of tile ids for a custom tool, using a list of tile images. Each source tile
 * and each grid slot gets an item view model. Choosing a source tile writes its id into the
 * selected slot. The slot's image changes to match, and selection moves on to the next slot. The
 * edited grid is exposed through Grid.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;

namespace DraleVel.ViewModels;

/// <summary>1x1 tile picker paired with a toolbar grid; clicking assigns to the selected slot.</summary>
public partial class CustomizeToolViewModel : ObservableObject
{
    private readonly IReadOnlyList<IImage> _tileImages;
    /// <summary>
    /// This is a private copy of the initial grid, so edits never reach the caller's list until it
    /// reads Grid.
    /// </summary>
    private readonly byte[] _grid;

    [ObservableProperty]
    private int _selectedSlotIndex;

    public IReadOnlyList<byte> Grid => _grid;

    public ObservableCollection<OverworldTilePickerItemViewModel> SourceTiles { get; } = new();

    public ObservableCollection<CustomToolSlotViewModel> ToolSlots { get; } = new();

    public CustomizeToolViewModel(IReadOnlyList<IImage> tileImages, IReadOnlyList<byte> initialGrid)
    {
        _tileImages = tileImages;
        _grid = initialGrid.ToArray();

        for (int i = 0; i < tileImages.Count; i++)
        {
            SourceTiles.Add(new OverworldTilePickerItemViewModel(i, tileImages[i]));
        }

        // Each grid byte must be a valid index into tileImages, because it picks the slot's
        // starting image.
        for (int i = 0; i < _grid.Length; i++)
        {
            ToolSlots.Add(new CustomToolSlotViewModel(i, tileImages[_grid[i]]));
        }

        // Slot 0 is marked selected to match SelectedSlotIndex, which starts at 0.
        if (ToolSlots.Count > 0)
        {
            ToolSlots[0].IsSelected = true;
        }
    }

    [RelayCommand]
    private void SelectSlot(int slotIndex)
    {
        // Out-of-range indexes are ignored and leave the current selection as it is.
        if (slotIndex < 0 || slotIndex >= ToolSlots.Count)
        {
            return;
        }

        foreach (CustomToolSlotViewModel slot in ToolSlots)
        {
            slot.IsSelected = slot.SlotIndex == slotIndex;
        }

        SelectedSlotIndex = slotIndex;
    }

    [RelayCommand]
    private void SelectSourceTile(int tileId)
    {
        // An empty toolbar is rejected here, because the modulo below would divide by zero.
        if (tileId < 0 || tileId >= _tileImages.Count || ToolSlots.Count == 0)
        {
            return;
        }

        _grid[SelectedSlotIndex] = (byte)tileId;
        ToolSlots[SelectedSlotIndex].Image = _tileImages[tileId];
        // The selection wraps around. For example, with 4 slots and slot 3 selected, the next
        // selection is slot 0.
        SelectSlot((SelectedSlotIndex + 1) % ToolSlots.Count);
    }
}
