namespace DraleVel.ViewModels;

/// <summary>Arrow-key adapter for the paint editor's three color strip cells.</summary>
public sealed class PaintColorNavigation(ChrBlockPixelEditorViewModel editor) : ITileGridSelection
{
    public int TileCount => 3;
    /// <summary>
    /// Color slots are numbered 1 to 3 and grid indexes 0 to 2, so slot 2 is index 1.
    /// </summary>
    public int SelectedTileIndex => editor.SelectedColorSlot - 1;
    public void SelectTile(int index) => editor.SelectedColorSlot = index + 1;
}
