namespace DraleVel.ViewModels;

/// <summary>
/// A grid of tiles with one selected tile, as <see cref="Controls.TileGridNavigation"/> moves it with the arrow keys.
/// </summary>
public interface ITileGridSelection
{
    /// <summary>How many tiles the grid holds.</summary>
    int TileCount { get; }

    /// <summary>The index of the selected tile.</summary>
    int SelectedTileIndex { get; }

    /// <summary>Selects the tile at <paramref name="index"/>; a tile that refuses the selection leaves it as it was.</summary>
    void SelectTile(int index);
}

/// <summary>
/// A tile-grid selection that acts on Space by itself, when its host supplies no activate command.
/// </summary>
public interface ITileGridActivation
{
    /// <summary>Activates the tile at <paramref name="index"/>.</summary>
    void Activate(int index);
}
