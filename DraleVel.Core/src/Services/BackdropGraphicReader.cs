using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads one battle backdrop's 16 tiles and 4-byte palette for editing, from the same places
/// OverworldBackdropReader draws its preview from: the tiles one tile into the backdrop's
/// 2048-byte pattern table, the palette at BattleBackdropPaletteOffset + index * 4.
/// </summary>
public static class BackdropGraphicReader
{
    internal const int BackdropStride = 2048;
    internal const int ChrBytesPerTile = 16;

    /// <summary>
    /// The backdrop's cell arrangement as the game draws it (see OverworldBackdropReader), 8 columns by 4 rows: each
    /// value is the tile drawn at that cell. Tile columns 0-1 repeat 48 px to the right and columns 2-3 16 px.
    /// </summary>
    public static readonly byte[] PicFormation =
    [
         0,  1,  2,  3,  2,  3,  0,  1,
         4,  5,  6,  7,  6,  7,  4,  5,
         8,  9, 10, 11, 10, 11,  8,  9,
        12, 13, 14, 15, 14, 15, 12, 13,
    ];

    internal static int TileOffset(ProjectData data, int backdropIndex) =>
        data.RomValues.GetOffset("BattlePatternTableOffset") + ChrBytesPerTile + backdropIndex * BackdropStride;

    internal static int PaletteOffset(ProjectData data, int backdropIndex) =>
        data.RomValues.GetOffset("BattleBackdropPaletteOffset") + backdropIndex * 4;

    public static BackdropGraphicData Read(byte[] rom, ProjectData data, int backdropIndex)
    {
        var graphic = new BackdropGraphicData();
        int tileOffset = TileOffset(data, backdropIndex);
        for (int tile = 0; tile < BackdropGraphicData.TileCount; tile++)
        {
            // One palette line, so each byte is just the colour slot 0-3.
            ChrTileDecoder.DecodeTile(rom, tileOffset + tile * ChrBytesPerTile)
                .CopyTo(graphic.Bitmap, tile * BackdropGraphicData.BytesPerTile);
        }
        Array.Copy(rom, PaletteOffset(data, backdropIndex), graphic.Palette, 0, 4);
        return graphic;
    }
}
