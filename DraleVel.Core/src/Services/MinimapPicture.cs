using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The minimap is 16x16 squares of 8x8 pixels, where each pixel stands for 2x2 world-map tiles.
/// </summary>
public static class MinimapPicture
{
    public const int Squares = 256;
    public const int SquaresPerRow = 16;
    public const int SquareSize = 16;

    public const int MapLeft = 8;
    public const int MapTop = 6;

    /// <summary>
    /// Builds the minimap pattern table from the decompressed world map and the minimap tileset.
    /// </summary>
    public static byte[] BuildPatternTable(byte[] rom, ProjectData data)
    {
        return BuildPatternTable(
            OverworldMapReader.Decompress(rom, data), ReadTileset(rom, data));
    }

    /// <summary>
    /// The decompressed-map form of the above: each pixel combines the colours of a 2x2 group of
    /// world-map tiles, and each square holds 8x8 of those pixels.
    /// </summary>
    public static byte[] BuildPatternTable(byte[][] map, ReadOnlySpan<byte> tileset)
    {
        byte[] image = new byte[Squares * 64];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Colours are combined with bitwise OR, so tiles of colour 1 and 2 in one group
                // give 3 rather than the larger of the two.
                int colour = Colour(tileset, map[y * 2][x * 2])
                    | Colour(tileset, map[y * 2][x * 2 + 1])
                    | Colour(tileset, map[y * 2 + 1][x * 2])
                    | Colour(tileset, map[y * 2 + 1][x * 2 + 1]);

                // For pixel x 20, y 9: square = 1 * 16 + 2 = 18, and the byte is 18 * 64 + 1 * 8 +
                // 4.
                int square = (y / 8) * SquaresPerRow + (x / 8);
                image[square * 64 + (y % 8) * 8 + (x % 8)] = (byte)colour;
            }
        }
        return image;
    }

    public static byte[] ReadTileset(byte[] rom, ProjectData data)
    {
        int offset = data.RomValues.GetOffset("MinimapTilesetOffset");
        // One byte per tile picture (128). AsSpan throws if the tileset runs past the end of the
        // ROM.
        return rom.AsSpan(offset, 128).ToArray();
    }

    /// <summary>
    /// Whether every world-map tile in a 16x16-tile square has colour 0.
    /// </summary>
    public static bool IsSquareClear(byte[][] map, ReadOnlySpan<byte> tileset, int square)
    {
        // Each square covers 16x16 tiles: 8 pixels times 2 tiles per pixel.
        int startX = (square % SquaresPerRow) * 16;
        int startY = (square / SquaresPerRow) * 16;
        for (int y = startY; y < startY + 16; y++)
        {
            for (int x = startX; x < startX + 16; x++)
            {
                if (Colour(tileset, map[y][x]) != 0)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Tile (40, 70) falls in square 4 * 16 + 2 = 66.
    /// </summary>
    public static int SquareAt(int tileX, int tileY) => (tileY / 16) * 16 + (tileX / 16);

    /// <summary>
    /// The tile a placement address stands for, or null when the address is out of range or not
    /// on a 16-byte boundary.
    /// </summary>
    public static int? TileOfAddress(int address) =>
        address < 0 || address >= 4096 || address % 16 != 0
            ? null
            : address / 16;

    /// <summary>
    /// The squares a screen's graphic regions are placed on, plus square 0, which is always reserved.
    /// </summary>
    public static IReadOnlySet<int> ReadReservedSquares(byte[] rom, ProjectData data, GraphicScreen screen)
    {
        var squares = new HashSet<int> { 0 };
        // With no placements, only square 0 is reserved.
        foreach (int address in GraphicRegionReader.ReadPlacements(rom, data, screen) ?? [])
        {
            int? tile = TileOfAddress(address);
            if (tile is { } value)
            {
                squares.Add(value);
            }
        }
        return squares;
    }

    /// <summary>
    /// The clear square closest to the given one, so placement lands as close as the map allows.
    /// Can fail - on a map with no clear square at all - which is why placing is guarded on the
    /// result rather than assuming there is one.
    /// </summary>
    public static int? NearestClearSquare(byte[][] map, ReadOnlySpan<byte> tileset, int from,
        IReadOnlySet<int> taken)
    {
        int fromRow = from / SquaresPerRow;
        int fromColumn = from % SquaresPerRow;

        int? best = null;
        int bestDistance = int.MaxValue;
        // Starting at 1 keeps square 0 out of the result even when it is not in taken. Distance
        // counts squares as rows plus columns. Because the test is strict, ties go to the
        // lowest-numbered square.
        for (int square = 1; square < Squares; square++)
        {
            if (taken.Contains(square) || !IsSquareClear(map, tileset, square))
            {
                continue;
            }
            int distance = Math.Abs(square / SquaresPerRow - fromRow)
                + Math.Abs(square % SquaresPerRow - fromColumn);
            if (distance < bestDistance)
            {
                best = square;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Tile indices wrap around the tileset length, and only the low two bits count as colour.
    /// </summary>
    private static int Colour(ReadOnlySpan<byte> tileset, byte tile) => tileset[tile % tileset.Length] & 3;
}
