using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Builds one list with spells first and potions after, in the same order as the formula table, so
/// a record's list position is also its MagicId.
/// </summary>
public static class MagicRomReader
{
    public static List<MagicRecord> ReadAll(byte[] rom, ProjectData data)
    {
        var spellNames = RomText.GetSpellNames(rom, data);
        var potionNames = RomText.GetPotionNames(rom, data);

        int magicCount = data.RomValues.GetCount("MagicCount");
        int potionCount = data.RomValues.GetCount("PotionCount");

        int total = magicCount + potionCount;
        var result = new List<MagicRecord>(total);

        for (int i = 0; i < total; i++)
        {
            MagicRecord record = Read(rom, i, data);
            // Potions take their names from index i - magicCount; with magicCount 4, record 6 gets
            // potion name 2. A missing name becomes "<error>" instead of throwing.
            record.Name = i < magicCount
                ? (i < spellNames.Count ? spellNames[i] : "<error>")
                : (i - magicCount < potionNames.Count ? potionNames[i - magicCount] : "<error>");

            result.Add(record);
        }

        return result;
    }

    /// <summary>
    /// Reads a single magic record. <paramref name="index"/> is the magic's position in the unified list
    /// (spells first, then items), since that's the order the magic formula table is in.
    /// </summary>
    public static MagicRecord Read(byte[] rom, int index, ProjectData data)
    {
        int magicCount = data.RomValues.GetCount("MagicCount");
        int recordSize = data.RomValues.GetCount("MagicBytes");
        int offset = data.RomValues.GetOffset("MagicOffset") + index * recordSize;
        byte effectType = rom[offset + 4];
        byte effectByte = rom[offset + 1];
        byte graphicByte = rom[offset + 5];

        var record = new MagicRecord
        {
            Name = string.Empty,
            MagicId = index,
            IsPotion = index >= magicCount,
            Accuracy = rom[offset + 0],
            EffectType = effectType,
            Target = rom[offset + 3],
            Elements = RomBinary.GetByteFlags(rom[offset + 2]),
            GraphicIndex = graphicByte > 0 ? ((graphicByte - 128) >> 2) + 1 : 0,
            PaletteIndex = rom[offset + 6] - 32,
            Byte7 = rom[offset + 7]
        };

        // The effect type decides whether byte 1 holds flags or a damage value, so only one of
        // EffectFlags and Damage is filled.
        if (MagicEffectTypes.UsesChecks(effectType) != 0)
        {
            record.EffectFlags = RomBinary.GetByteFlags(effectByte);
        }
        else
        {
            record.Damage = effectByte;
        }

        // Only spells have price and battle-message entries, and both are indexed by MagicId.
        if (!record.IsPotion)
        {
            int priceOffset = data.RomValues.GetOffset("MagicPriceOffset") + index * 2;
            record.Price = RomBinary.GetLittleEndianWord(rom, priceOffset);
            record.BattleMessageIndex = rom[data.RomValues.GetOffset("BattleMessageOffset") + index];
        }

        record.LearnedBy = ReadLearnedBy(rom, index, data);

        return record;
    }

    public static bool[] ReadLearnedBy(byte[] rom, int magicId, ProjectData data)
    {
        // One bit per magic, eight magics per byte, highest bit first. Each of the 12 rows is 8
        // bytes apart. For magicId 10 that is byte +1 with mask 0x20.
        int permissionOffset = data.RomValues.GetOffset("MagicPermissionsOffset") + (magicId >> 3);
        int bitMask = 1 << (7 - (magicId & 7));

        var learnedBy = new bool[12];
        for (int i = 0; i < 12; i++)
        {
            // A cleared bit means the magic can be learned.
            learnedBy[i] = (rom[permissionOffset + (i * 8)] & bitMask) == 0;
        }

        return learnedBy;
    }
}
