/*
 * Exposes one OverworldTileRecord's fields as observable controls. The constructor assigns the
 * backing fields directly, so no change notifications or hooks fire while loading. After that,
 * each generated On...Changed hook writes the new value back into the record. The record therefore
 * stays the single copy, which other code reaches through Record.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels;

/// <summary>One tile row with its Special Action / Dock / Forest / Movement / Teleport / Fight Type controls.</summary>
public partial class OverworldTileRowViewModel : ObservableObject
{
    private readonly OverworldTileRecord _tile;

    [ObservableProperty]
    private int _selectedSpecialActionIndex;

    [ObservableProperty]
    private bool _dock;

    [ObservableProperty]
    private bool _forest;

    // Movement is four walk/canoe/ship/airship flags.
    [ObservableProperty]
    private bool _moveWalk;

    [ObservableProperty]
    private bool _moveCanoe;

    [ObservableProperty]
    private bool _moveShip;

    [ObservableProperty]
    private bool _moveAirship;

    [ObservableProperty]
    private bool _teleport;

    /// <summary>
    /// The destination is written regardless of Teleport, so it stays in the record even when the
    /// teleport flag is cleared.
    /// </summary>
    [ObservableProperty]
    private int _selectedTeleportDestinationIndex;

    [ObservableProperty]
    private int _selectedFightTypeIndex;

    /// <summary>The underlying <see cref="OverworldTileRecord"/> that the controls edit.</summary>
    public OverworldTileRecord Record => _tile;

    /// <summary>The tile's id.</summary>
    public int TileId => _tile.TileId;

    /// <summary>The tile's thumbnail.</summary>
    public IImage? TileImage { get; }

    public OverworldTileRowViewModel(OverworldTileRecord tile, IImage? tileImage)
    {
        _tile = tile;
        TileImage = tileImage;
        _selectedSpecialActionIndex = tile.SpecialAction;
        _dock = tile.Dock;
        _forest = tile.Forest;
        // Movement positions 0 to 3 map to walk, canoe, ship and airship, in the same order as the
        // four hooks below. The record's Movement must have at least four entries.
        _moveWalk = tile.Movement[0];
        _moveCanoe = tile.Movement[1];
        _moveShip = tile.Movement[2];
        _moveAirship = tile.Movement[3];
        _teleport = tile.Teleport;
        _selectedTeleportDestinationIndex = tile.TeleportDestination;
        _selectedFightTypeIndex = tile.FightType;
    }

    /// <summary>
    /// The toolkit calls these hooks only when the generated setter receives a different value, so
    /// assigning the current value again writes nothing to the record.
    /// </summary>
    partial void OnSelectedSpecialActionIndexChanged(int value) => _tile.SpecialAction = value;
    partial void OnDockChanged(bool value) => _tile.Dock = value;
    partial void OnForestChanged(bool value) => _tile.Forest = value;
    partial void OnMoveWalkChanged(bool value) => _tile.Movement[0] = value;
    partial void OnMoveCanoeChanged(bool value) => _tile.Movement[1] = value;
    partial void OnMoveShipChanged(bool value) => _tile.Movement[2] = value;
    /// <summary>
    /// Each movement hook changes only its own position, so the other three flags keep their
    /// values.
    /// </summary>
    partial void OnMoveAirshipChanged(bool value) => _tile.Movement[3] = value;
    partial void OnTeleportChanged(bool value) => _tile.Teleport = value;
    partial void OnSelectedTeleportDestinationIndexChanged(int value) => _tile.TeleportDestination = value;
    partial void OnSelectedFightTypeIndexChanged(int value) => _tile.FightType = value;
}
