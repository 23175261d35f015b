using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the sprite graphic assignment stored in the ROM.
/// </summary>
public static class SpriteGraphicAssignmentReader
{
	public static Byte Read(
		Byte[] rom, ProjectData data, Int32 spriteValue
	)
	{
		// One assignment byte per sprite value, indexed directly from the table start.
		var offset = data.RomValues.GetOffset("MapSpritePicAssignment")
			+ spriteValue;
		return rom[offset];
	}
}
