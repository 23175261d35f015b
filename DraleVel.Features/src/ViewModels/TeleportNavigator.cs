using DraleVel.Models;

namespace DraleVel.ViewModels;

/// <summary>
/// Switches the shell over to the map editor a teleport's destination points to — the world map
/// (caves/entrances) or one of the local maps — and frames the destination so the user can see
/// where the two ends of a teleport actually are.
/// </summary>
public static class TeleportNavigator
{
    public static void Follow(ShellViewModel shell, TileMapPaintingViewModelBase currentEditor, TeleportRecord teleport)
    {
        // Leaving for the teleport's destination shouldn't drop the work done on the current map —
        // an untouched project stays untouched. Stays on the current page when a save fails.
        if (!currentEditor.TrySaveAll())
        {
            return;
        }

        // The same X/Y pair serves both cases. A destination map index sends the user to that
        // local map; otherwise the coordinates are on the world map.
        if (teleport.HasDestinationMap)
        {
            GoToLocalMap(shell, currentEditor, teleport.DestinationMapIndex, teleport.X, teleport.Y);
        }
        else
        {
            GoToOverworld(shell, currentEditor, teleport.X, teleport.Y);
        }
    }

    private static void GoToOverworld(ShellViewModel shell, TileMapPaintingViewModelBase currentEditor, int tileX, int tileY)
    {
        // If that editor is already open, it moves to the cell instead of opening a second page.
        if (currentEditor is WorldMapEditorViewModel already)
        {
            already.GoToCell(tileX, tileY);
            return;
        }

        var overworldEditor = new WorldMapEditorViewModel(shell);
        // The destination is framed before NavigateTo, so the new page first appears already
        // showing it.
        overworldEditor.GoToCell(tileX, tileY);
        shell.NavigateTo(overworldEditor);
    }

    private static void GoToLocalMap(ShellViewModel shell, TileMapPaintingViewModelBase currentEditor, int mapIndex, int tileX, int tileY)
    {
        if (currentEditor is LocalMapsEditorViewModel already)
        {
            already.GoToCell(mapIndex, tileX, tileY);
            return;
        }

        var localMapEditor = new LocalMapsEditorViewModel(shell);
        localMapEditor.GoToCell(mapIndex, tileX, tileY);
        shell.NavigateTo(localMapEditor);
    }
}
