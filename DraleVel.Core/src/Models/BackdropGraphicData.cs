namespace DraleVel.Models;

/// <summary>
/// One battle backdrop (one of sixteen in the SHPDATA).
///
/// Bitmap: 16 tiles × 64 bytes per tile (8×8 tile × 1 byte per pixel).
/// Each byte stores the palette line in the high nibble and the color in the low nibble.
///
/// Tiles are stored contiguously: tile 0 occupies bytes 0–63,
/// tile 1 bytes 64–127, etc.
///
/// Palette: 4 palette bytes. Each is $0F or the game's literal color-0 NSC (TDNSCData.ASM).
/// </summary>
public class BackdropGraphicData
{
    /// <summary>
    /// Together these fix the default Bitmap length: 16 tiles × 64 bytes = 1024. Changing either
    /// one changes that length and the tile offsets (tile n starts at n × 64).
    /// </summary>
    public const int TileCount = 16;
    /// <summary>
    /// 8×8 pixels at one byte per pixel.
    /// </summary>
    public const int BytesPerTile = 64;

    /// <summary>4 palette bytes ($0F or literal color-0 NSC each).</summary>
    public byte[] Palette { get; set; } = [0x0F, 0x00, 0x00, 0x00];

    /// <summary>
    /// 1024 bytes total: 16 tiles × 64 bytes per tile.
    /// Each byte stores palette line in the high nibble and color index in the low nibble.
    /// </summary>
    public byte[] Bitmap { get; set; } = new byte[TileCount * BytesPerTile];
}
