using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

// The pattern table as the tile editor shows it: the 128 overworld tiles, each a 2x2
// block of sub-tiles, laid out 16 tiles wide.
//
// Deliberately a thin wrapper: the reading lives in OverworldTileGraphicReader. This class
// only re-lays the tiles' sub-tiles out as one sheet.
public static class SourceTileSheet
{
    public const int TileCount = 128;
    public const int TilesPerRow = 16;

    public sealed record Sheet(byte[] PatternTableBitmap, ChrImageLayout Layout);

    public static Sheet Read(byte[] rom, ProjectData data, int? tileset)
    {
        // 128 tiles at 16 per row and 2x2 sub-tiles each give 32 sub-tile columns by 16 rows.
        int columns = TilesPerRow * 2;
        int rows = TileCount / TilesPerRow * 2;

        var subTileAssignment = new int[columns * rows];
        var paletteAssignment = new byte[subTileAssignment.Length];
        byte[] pattern = [];

        for (int tile = 0; tile < TileCount; tile++)
        {
            var graphic = OverworldTileGraphicReader.Read(rom, data, tile, tileset);

            if (tile == 0)
                pattern = graphic.PatternTableBitmap;

            int column = tile % TilesPerRow * 2;
            int row = tile / TilesPerRow * 2;

            // Sub-tiles in order - 0 upper-left, 1 upper-right, 2 lower-left, 3 lower-right,
            // which is also the order they sit in the sheet.
            for (int subTile = 0; subTile < 4; subTile++)
            {
                // e.g. tile 17, sub-tile 3: column 2, row 2, so the index is (2 + 1) × 32 + 2 + 1
                // = 99.
                int index = (row + subTile / 2) * columns + column + subTile % 2;

                // A sub-tile that points past the pattern table's blocks is marked -1.
                subTileAssignment[index] = graphic.SubTileAssignment[subTile] < graphic.PatternTableBlockCount
                    ? graphic.SubTileAssignment[subTile]
                    : -1;

                paletteAssignment[index] = graphic.PaletteAssign;
            }
        }

        return new Sheet(pattern, new ChrImageLayout(columns, TilesPerRow, subTileAssignment, paletteAssignment));
    }

    // The whole pattern table is written back, through tile 0's graphic data.
    public static void Write(byte[] rom, ProjectData data, int? tileset, byte[] patternTableBitmap)
    {
        // Tile 0 is read only to get a graphic record to carry the bitmap. Its pattern table is
        // replaced before writing.
        var graphic = OverworldTileGraphicReader.Read(rom, data, 0, tileset);

        graphic.PatternTableBitmap = patternTableBitmap;
        OverworldTileGraphicWriter.Write(rom, data, graphic);
    }
}
