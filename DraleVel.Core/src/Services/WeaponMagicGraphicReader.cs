using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads and writes the weapon/magic effect graphics in ROM — a weapon
/// has four tiles, a spell eight — as 8x8 tiles of palette indices
/// plus a four-entry NES palette.
/// </summary>
public static class WeaponMagicGraphicReader
{
	/// <summary>
	/// 16 bytes per 8x8 two-plane CHR tile.
	/// </summary>
	private const Int32 TileBytes = sizeof(UInt64) * 2;

	public static WeaponMagicGraphicData Read(
		Byte[] rom, ProjectData data, Int32 graphicId, Int32 paletteRef, Boolean isWeapon
	)
	{
		var tileCount = isWeapon ? 4 : 8;
		var graphicOffset = data.RomValues.GetOffset("WeaponMagicGraphicOffset")
			+ (graphicId << 6); // 64 bytes per graphic.
		var tileOffsets = new Byte[tileCount * 64]; // 8x8 palette indices per tile.
		for (var tileId = 0; tileId < tileCount; tileId++)
		{
			Array.Copy(
				ChrTileDecoder.DecodeTile(rom, graphicOffset + tileId * TileBytes),
				0,
				tileOffsets,
				tileId * 64,
				64
			);
		}

		// Entry 0 is always 0x0F; spells fix the last entry at 0x30, and only weapons use
		// paletteRef there.
		var paletteIndex = new Byte[4]
		{
			0x0F,
			(Byte)(0x20 + paletteRef),
			(Byte)(0x10 + paletteRef),
			isWeapon ? (Byte)paletteRef : (Byte)0x30
		};

		return new WeaponMagicGraphicData
		{
			IsWeapon = isWeapon,
			GraphicId = graphicId,
			Palette = paletteIndex,
			Bitmap = tileOffsets
		};
	}

	public static void Write(
		Byte[] rom, ProjectData data, WeaponMagicGraphicData graphic
	)
	{
		var tileCount = graphic.IsWeapon ? 4 : 8;
		var graphicOffset = data.RomValues.GetOffset("WeaponMagicGraphicOffset")
			+ (graphic.GraphicId << 6);
		var tileOffsets = new Byte[64];
		for (var tileId = 0; tileId < tileCount; tileId++)
		{
			Array.Copy(
				graphic.Bitmap, tileId * 64, tileOffsets, 0, 64
			);
			// Each tile is re-encoded from its 64 index bytes; the palette is never written.
			ChrTileDecoder.EncodeTile(rom, graphicOffset + tileId * TileBytes, tileOffsets);
		}
	}
}
