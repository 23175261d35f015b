/*
 * Tracks which swatch in a color strip row is selected and adapts a row to TileGridSelection so
 * the arrow keys move that choice. Both selection paths go through Select, which rewrites
 * IsSelected on every swatch rather than only the new one.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>
/// One selectable swatch in a row of the Overworld color strip.
/// </summary>
public partial class OverworldPaletteSwatchViewModel : ObservableObject
{
    public int SlotIndex { get; }

    [ObservableProperty]
    private IBrush _color = Brushes.Transparent;

    [ObservableProperty]
    private bool _isSelected;

    public OverworldPaletteSwatchViewModel(int slotIndex)
    {
        SlotIndex = slotIndex;
    }

    /// <summary>Ensures one strip row has a selected color and is controlled by the arrow keys.</summary>
    public static TileGridSelection RowSelection(IList<OverworldPaletteSwatchViewModel> row,
        Action<int> open)
    {
        // A non-empty row with nothing selected gets its first swatch selected, so the
        // current-index getter has a swatch to find. An empty row is left alone.
        if (row.Count > 0 && !row.Any(s => s.IsSelected))
            row[0].IsSelected = true;
        // The lambdas read the row on each call, so later changes to the list show up. The open
        // callback receives the swatch's SlotIndex, not its position in the row.
        return new TileGridSelection(
            () => row.Count,
            () => row.IndexOf(row.FirstOrDefault(s => s.IsSelected)),
            index => Select(row, candidate => ReferenceEquals(candidate, row[index])),
            index => open(row[index].SlotIndex));
    }

    public static void SelectSlot(IEnumerable<OverworldPaletteSwatchViewModel> row, int slotIndex)
    {
        // An unknown slot index leaves the current selection as it is instead of clearing every
        // swatch.
        if (row.Any(s => s.SlotIndex == slotIndex))
            Select(row, s => s.SlotIndex == slotIndex);
    }

    private static void Select(IEnumerable<OverworldPaletteSwatchViewModel> row,
        Func<OverworldPaletteSwatchViewModel, bool> isSelected)
    {
        foreach (var swatch in row)
            swatch.IsSelected = isSelected(swatch);
    }
}
