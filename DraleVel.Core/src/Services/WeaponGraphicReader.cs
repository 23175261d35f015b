using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Renders a small weapon graphic to a 16x16 RGBA buffer (straight
/// alpha).
/// 
/// A graphic is four 8x8 CHR tiles of 16 bytes each in a 2x2
/// arrangement. Pixel value 0 stays opaque black; values 1-3 take
/// the NES colors $20 + palette, $10 + palette and palette.
/// </summary>
public static class WeaponGraphicReader
{
	private const Int32 TileSize = 8, GridTiles = 2;
	public const Int32 FrameSize = GridTiles * TileSize;

	private const Int32 GraphicBytes = 64; // 4 tiles x 16 bytes

	/// <summary>Decodes a graphic's RGBA pixels with the given
	/// palette id, or null for an invalid id.</summary>
	public static Byte[]? Decode(
		Byte[] rom, ProjectData data, Int32 graphicId, Int32 paletteId
	)
	{
		var count = data.RomValues.GetCount("WeaponMagicGraphicCount");
		// Out-of-range ids return null before any ROM read.
		if (graphicId < 0 || graphicId >= count)
			return null;

		var offset = data.RomValues.GetOffset("WeaponMagicGraphicOffset")
			+ graphicId * GraphicBytes;

		// NES colors for pixel values 0-3.
		var pal = new UInt32[4];
		pal[0] = NesPalette.Colors[0x0f];
		// The mask keeps each NES color index within 0-63, so a large palette id wraps instead of
		// running past the range.
		pal[1] = NesPalette.Colors[0x20 + paletteId & 0x3f];
		pal[2] = NesPalette.Colors[0x10 + paletteId & 0x3f];
		pal[3] = NesPalette.Colors[paletteId & 0x3f];

		var pixels = new Byte[FrameSize * FrameSize * 4];
		WeaponGraphicReader.FillBlack(pixels);
		for (var gy = 0; gy < GridTiles; gy++)
		{
			for (var gx = 0; gx < GridTiles; gx++)
			{
				// Tiles are 16 bytes each in row-major order: top-left, top-right, bottom-left,
				// bottom-right.
				var tileOffset = offset + (gy * GridTiles + gx) * 0x10;
				var planes = ChrTileDecoder.DecodeTile(rom, tileOffset);
				for (var py = 0; py < 8; py++)
				{
					for (var px = 0; px < 8; px++)
					{
						var color = planes[py * 8 + px];
						if (color == 0)
							continue; // black → stays opaque black

						var c = pal[color];
						var x = gx * 8 + px;
						var y = gy * 8 + py;
						var i = (y * WeaponGraphicReader.FrameSize + x) * 4;
						// Bytes go R, G, B from the low bits of the packed color up, then full
						// alpha.
						pixels[i] = (Byte)(c & 0xff);
						pixels[i + 1] = (Byte)((c >> 8) & 0xff);
						pixels[i + 2] = (Byte)((c >> 16) & 0xff);
						pixels[i + 3] = 0xff;
					}
				}
			}
		}

		return pixels;
	}

	private static void FillBlack(Byte[] pixels)
	{
		// Only alpha is set; RGB stay zero from allocation, giving opaque black.
		for (var i = 3; i < pixels.Length; i += 4)
			pixels[i] = 0xff;
	}
}
