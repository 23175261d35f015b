using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes the sprite graphic assignment back to the ROM.
/// </summary>
public static class SpriteGraphicAssignmentWriter
{
	public static void Write(
		Byte[] rom,
		ProjectData data,
		Int32 spriteValue,
		Byte spriteGraphicIndex
	)
	{
		// Same offset as the reader; one byte is written with no range check.
		var offset = data.RomValues.GetOffset("MapSpritePicAssignment")
			+ spriteValue;
		rom[offset] = spriteGraphicIndex;
	}
}
