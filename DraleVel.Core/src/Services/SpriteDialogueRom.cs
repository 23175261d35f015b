using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// I/O for sprite dialogue: each NPC's talk handler pointer in the
/// indirect table, plus the per-element values stashed beside it (the
/// parameter region) or hardcoded into the handler's own instructions.
/// See DialogueMarkerRegistry for the marker semantics.
/// </summary>
public static class SpriteDialogueRom
{
	/// <summary>The 16-bit talk-handler address for one NPC.</summary>
	public static int GetHandlerAddr(
		Byte[] rom, ProjectData data, Int32 spriteIndex
	)
	{
		return RomBinary.GetLittleEndianWord(
			rom,
			HandlerOffset(data, spriteIndex)
		);
	}

	public static void SetHandlerAddr(
		Byte[] rom, ProjectData data, Int32 spriteIndex, Int32 bankAddr
	)
	{
		RomBinary.SetLittleEndianWord(
			rom,
			HandlerOffset(data, spriteIndex),
			bankAddr
		);
	}

	private static Int32 HandlerOffset(ProjectData data, Int32 spriteIndex)
	{
		// Entries are TalkRoutinePtrTableBytes apart; with 2-byte entries, sprite 5's pointer sits
		// 10 bytes past the table start.
		return data.RomValues.GetOffset("TalkRoutinePtrTableOffset")
			+ spriteIndex * data.RomValues.GetCount("TalkRoutinePtrTableBytes");
	}

	/// <summary>Reads one element from its actual home: parameter
	/// elements from the per-NPC stash, hardcoded elements contiguously
	/// inside the handler.</summary>
	public static Int32 GetElementValue(
		Byte[] rom, ProjectData data, DialogueElement element,
		Int32 bankAddr, Int32 spriteIndex
	)
	{
		var marker = DialogueMarkerRegistry.Markers[element.Marker];
		// Only hardcoded elements honor the marker's width; parameter elements are always one
		// byte.
		if (IsHardcoded(element.Marker))
		{
			var offset = HardcodedOffset(
				data, bankAddr, element.RoutineOffset
			);
			return marker.Width == DialogueValueWidth.Word
				? RomBinary.GetLittleEndianWord(rom, offset)
				: rom[offset];
		}

		return rom[ParamOffset(data, spriteIndex, element.ParamIndex)];
	}

	public static void SetElementValue(
		Byte[] rom, ProjectData data, DialogueElement element,
		Int32 bankAddr, Int32 spriteIndex, Int32 value
	)
	{
		var marker = DialogueMarkerRegistry.Markers[element.Marker];
		if (IsHardcoded(element.Marker))
		{
			var offset = HardcodedOffset(
				data, bankAddr, element.RoutineOffset
			);
			// A byte-wide element keeps only the low 8 bits of value.
			if (marker.Width == DialogueValueWidth.Word)
				RomBinary.SetLittleEndianWord(rom, offset, value);
			else
				rom[offset] = (Byte)value;
		}
		else
		{
			rom[ParamOffset(data, spriteIndex, element.ParamIndex)] =
				(Byte)value;
		}
	}

	/// <summary>hc-prefixed markers are hardcoded into the handler;
	/// everything else is a shared-routine parameter.</summary>
	private static Boolean IsHardcoded(String marker)
	{
		// Ordinal and case-sensitive, so an "HC" prefix counts as a parameter marker.
		return marker.StartsWith("hc", StringComparison.Ordinal);
	}

	/// <summary>A hardcoded element's ROM offset: TablePtrAdd +
	/// bankAddr + the element's offset within the handler.</summary>
	private static Int32 HardcodedOffset(
		ProjectData data, Int32 bankAddr, Int32 routineOffset
	)
	{
		// TablePtrAdd maps the bank address into the ROM; with an add of 0x10, address 0x8000 and
		// routine offset 3 this gives 0x8013.
		return data.RomValues.GetOffset("TalkRoutinePtrTablePtrAdd")
			+ bankAddr
			+ routineOffset;
	}

	private static Int32 ParamOffset(
		ProjectData data, Int32 spriteIndex, Int32 paramIndex
	)
	{
		// Each NPC owns TalkRoutineDataBytes stash bytes, addressed by parameter index.
		return data.RomValues.GetOffset("TalkRoutineDataOffset")
			+ spriteIndex * data.RomValues.GetCount("TalkRoutineDataBytes")
			+ paramIndex;
	}
}
