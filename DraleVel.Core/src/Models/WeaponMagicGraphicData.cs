/*
 * Holds the palette and bitmap for one weapon or magic graphic, with its grid width.
 */
using System;
using DraleVel.Types;

namespace DraleVel.Models
{
    public class WeaponMagicGraphicData
    {
        /// <summary>
        /// Each formation has one index per tile, four for weapons and eight for magic, matching
        /// the tile counts below.
        /// </summary>
        public static readonly byte[] WeaponPicFormation = [0x00, 1, 2, 3];
        public static readonly byte[] MagicPicFormation = [0x00, 1, 4, 5, 2, 3, 6, 7];

        public required bool IsWeapon { get; init; }
        /// <summary>
        /// Weapons use a 2-wide grid for their 4 tiles; magic uses a 4-wide grid for its 8.
        /// </summary>
        public int GridWidth => IsWeapon ? 2 : 4;
        public required int GraphicId { get; init; }
        public required byte[] Palette { get; init; }
        public byte[] Bitmap { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// One tile is 64 bytes, so 4 weapon tiles make 256 bytes and 8 magic tiles make 512.
        /// </summary>
        public const int BytesPerTile = 64;
        public const int WeaponTileCount = 4;
        public const int MagicTileCount = 8;
    }
}
