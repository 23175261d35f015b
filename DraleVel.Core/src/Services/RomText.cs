/*
 * Decodes strings that are reached through tables of 16-bit little-endian pointers in a ROM
 * buffer. GetBasicTexts does all the reading: for each entry it finds the pointer slot, adds a
 * base to get the string address, then maps bytes through a text table up to a zero terminator.
 * Every named getter looks up a table offset, a pointer base and an entry count by name in the
 * project's ROM values and passes them straight through. Item names additionally get placeholders
 * for empty entries, and potion names are a window into the item table.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads text tables out of a ROM buffer. Everything takes the rom bytes as a
/// parameter, so callers that already have a buffer don't need to re-read the
/// file.
///
/// A dteIndex of 0 decodes through the standard (std) table, anything else
/// through the DTE table.
/// </summary>
public static class RomText
{
    public static List<string> GetBasicTexts(
        byte[] rom, int offset, int ptrAdd, int start, int count,
        TextTables textTables, int dteIndex = 0)
    {
        var results = new List<string>(count);
        var table = dteIndex == 0 ? textTables.StdTable : textTables.DteTable;

        for (int i = 0; i < count; i++)
        {
            // Each slot is two bytes wide, so with offset 0x1000, start 2 and i 1 the pointer is
            // read from 0x1000 + 3 * 2 = 0x1006.
            int pointerSlotAddress = offset + (start + i) * 2;
            int pointer = RomBinary.GetLittleEndianWord(rom, pointerSlotAddress);

            // Stored pointers are relative; ptrAdd shifts them to a buffer index, so pointer
            // 0x8010 with ptrAdd 0x10 reads from 0x8020.
            int stringAddress = ptrAdd + pointer;

            var textBuilder = new System.Text.StringBuilder();
            int byteIndex = 0;
            do
            {
                byte currentByte = rom[stringAddress + byteIndex];
                // A zero byte ends the string and is never looked up in the table.
                if (currentByte == 0)
                    break;

                string? replacement = table[currentByte];
                // Bytes whose table entry is null or empty add nothing to the text.
                if (!string.IsNullOrEmpty(replacement))
                    textBuilder.Append(replacement);

                byteIndex++;
            } while (byteIndex <= 100); // Safety while loop, never gets this high

            // Trimming removes any leading or trailing whitespace produced by the table entries.
            results.Add(textBuilder.ToString().Trim());
        }

        return results;
    }

    public static string GetBasicText(
        byte[] rom, int offset, int ptrAdd, int index,
        TextTables textTables, int dteIndex = 0)
    {
        var texts = GetBasicTexts(rom, offset, ptrAdd, index, 1, textTables, dteIndex);
        // Reads a single entry by using index as the start with a count of one.
        return texts.Count > 0 ? texts[0] : string.Empty;
    }

    public static List<string> GetArmorNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("ArmorTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("ArmorCount"),
            data.TextTables, dteIndex);

    public static List<string> GetSpellNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("MagicTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("MagicCount"),
            data.TextTables, dteIndex);

    public static List<string> GetClassNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("ClassTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("ClassCount"),
            data.TextTables, dteIndex);

    public static List<string> GetWeaponNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("WeaponTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("WeaponCount"),
            data.TextTables, dteIndex);

    public static List<string> GetItemNames(byte[] rom, ProjectData data, int dteIndex = 0)
    {
        var names = GetBasicTexts(rom,
            data.RomValues.GetOffset("ItemTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("ItemCount"),
            data.TextTables, dteIndex);

        // Empty names become unique placeholders numbered from the "items" RAM value, or from 0
        // when it is missing. With items = 0x20, entry 5 becomes "item_$0025", always padded to
        // four hex digits.
        int bannedItemsCount = data.RamValues.FirstOrDefault(v => v.Name == "items")?.Value ?? 0;
        for (int i = 0; i < names.Count; i++)
            if (names[i].Length == 0)
                names[i] = $"item_${bannedItemsCount + i:X4}";

        return names;
    }

    public static List<string> GetGoldNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("GoldItemTextOffset"),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("GoldItemCount"),
            data.TextTables, dteIndex);

    /// <summary>
    /// Attack, enemy and battle-message names each use their own pointer base rather than
    /// BasicTextPtrAdd.
    /// </summary>
    public static List<string> GetAttackNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("AttackTextOffset"),
            data.RomValues.GetOffset("AttackTextPtrAdd"),
            0,
            data.RomValues.GetCount("AttackCount"),
            data.TextTables, dteIndex);

    public static List<string> GetEnemyNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("EnemyTextOffset"),
            data.RomValues.GetOffset("EnemyTextPtrAdd"),
            0,
            data.RomValues.GetCount("EnemyCount"),
            data.TextTables, dteIndex);

    public static List<string> GetBattleMessageNames(byte[] rom, ProjectData data, int dteIndex = 0) =>
        GetBasicTexts(rom,
            data.RomValues.GetOffset("BattleMessageTextOffset"),
            data.RomValues.GetOffset("BattleMessageTextPtrAdd"),
            0,
            data.RomValues.GetCount("BattleMessageCount"),
            data.TextTables, dteIndex);

    /// <summary>
    /// Pulls the Potion-family names out of the item name table, starting
    /// three entries before its end.
    /// </summary>
    public static List<string> GetPotionNames(byte[] rom, ProjectData data, int dteIndex = 0)
    {
        // Moving the offset forward by startIndex slots lets the read start at 0. With ItemCount
        // 40 the start index is 37, so reading begins 74 bytes into the item pointer table and
        // takes PotionCount entries.
        int startIndex = data.RomValues.GetCount("ItemCount") - 3;
        return GetBasicTexts(rom,
            data.RomValues.GetOffset("ItemTextOffset") + (startIndex * 2),
            data.RomValues.GetOffset("BasicTextPtrAdd"),
            0,
            data.RomValues.GetCount("PotionCount"),
            data.TextTables, dteIndex);
    }
}
