namespace DraleVel.ViewModels;

/// <summary>
/// A <see cref="ViewModels.ITileGridSelection"/> backed by closures: the tile count, the
/// current selection, the setter, and an optional activation callback.
/// </summary>
public sealed class TileGridSelection(
    Func<int> tileCount,
    Func<int> selectedTileIndex,
    Action<int> selectTile,
    Action<int>? activate = null) : ITileGridSelection, ITileGridActivation
{
    public int TileCount => tileCount();

    public int SelectedTileIndex => selectedTileIndex();

    public void SelectTile(int index) => selectTile(index);

    /// <summary>
    /// Without an activation callback this does nothing. Every member calls its closure on each
    /// use, so results follow the owner's current state.
    /// </summary>
    public void Activate(int index) => activate?.Invoke(index);
}
