namespace DraleVel.Models;

/// <summary>
/// Names of RomValues (see DefaultRomValues) that readers and writers look up through nameof.
/// </summary>
public enum RomOffset
{
    AirshipGraphicOffset,
    BattleBackdropAssignmentOffset,
    BridgeGraphicOffset,
    CanalGraphicOffset,
    CoordAirshipOffset,
    CoordBridgeOffset,
    CoordCanalOffset,
    CoordShipOffset,
    CoordStartingOffset,
    MapmanGraphicOffset,
    MapmanPaletteOffset,
    OverworldMapEnd,
    OverworldMapOffset,
    OverworldMapPtrAdd,
    OverworldMapStart,
    OverworldPaletteAssignment,
    OverworldPaletteOffset,
    OverworldPatternTableAssignment,
    OverworldPatternTableOffset,
    OverworldTileData,
    ShipGraphicOffset,
    TilesetPaletteAssignment,
    TilesetPatternTableAssignment,
    TilesetPatternTableOffset,
}
