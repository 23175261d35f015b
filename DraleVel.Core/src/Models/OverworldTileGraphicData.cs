/*
 * Holds one overworld tile's graphic data: palette assignment, four sub-tile assignments and a
 * pattern table bitmap, with sizing constants of 64 bytes per sub-tile.
 */
using System;
using DraleVel.Types;

namespace DraleVel.Models
{
    public class OverworldTileGraphicData
    {
        public const int SubTileCount = 4;
        public const int BytesPerSubTile = 64;

        public int TileId { get; set; }
        public int? Tileset { get; set; }
        /// <summary>
        /// A null Tileset gives 256 blocks; any tileset value gives 128.
        /// </summary>
        public int PatternTableBlockCount => Tileset != null ? 128 : 256;
        public byte PaletteAssign { get; set; }
        public byte[] SubTileAssignment { get; set; } = new byte[SubTileCount];
        public byte[] PatternTableBitmap { get; set; } = Array.Empty<byte>();
    }
}
