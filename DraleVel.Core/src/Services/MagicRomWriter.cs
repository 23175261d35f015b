using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

// Writes the same byte layout MagicRomReader reads: a formula record per magic, a two-byte
// price per spell, a one-byte battle-message id per spell, and a learned-by bit per character per
// spell.
public static class MagicRomWriter
{
    public static void WriteAll(byte[] rom, List<MagicRecord> magic, ProjectData data)
    {
        foreach (MagicRecord record in magic)
        {
            Write(rom, record, data);
        }
    }

    /// <summary>
    /// Inverse of MagicRomReader.Read. The graphic index goes back to (index - 1) * 4 + 128, so 2
    /// becomes 132 and 0 stays 0.
    /// </summary>
    public static void Write(byte[] rom, MagicRecord record, ProjectData data)
    {
        int recordSize = data.RomValues.GetCount("MagicBytes");
        int offset = data.RomValues.GetOffset("MagicOffset") + (record.MagicId * recordSize);

        rom[offset + 0] = (byte)record.Accuracy;
        // Byte 1 is written as flags or as damage by the same effect-type test the reader uses.
        // Changing EffectType therefore changes which field survives a round trip.
        rom[offset + 1] = (byte)(MagicEffectTypes.UsesChecks(record.EffectType) != 0
            ? RomBinary.SetByteFlags(record.EffectFlags)
            : record.Damage);
        rom[offset + 2] = RomBinary.SetByteFlags(record.Elements);
        rom[offset + 3] = (byte)record.Target;
        rom[offset + 4] = (byte)record.EffectType;
        int graphicByte = record.GraphicIndex > 0 ? ((record.GraphicIndex - 1) << 2) + 128 : 0;
        rom[offset + 5] = (byte)graphicByte;
        rom[offset + 6] = (byte)(record.PaletteIndex + 32);
        rom[offset + 7] = (byte)record.Byte7;

        // Potions are skipped here, matching the reader.
        if (!record.IsPotion)
        {
            int priceOffset = data.RomValues.GetOffset("MagicPriceOffset") + (record.MagicId * 2);
            RomBinary.SetLittleEndianWord(rom, priceOffset, record.Price);
            rom[data.RomValues.GetOffset("BattleMessageOffset") + record.MagicId] = (byte)record.BattleMessageIndex;
        }

        WriteLearnedBy(rom, record.MagicId, record.LearnedBy, data);
    }

    /// <summary>
    /// Learned clears the bit and not learned sets it, as the reader expects. The other seven
    /// magics' bits in each byte are kept. One row is written per learnedBy entry.
    /// </summary>
    public static void WriteLearnedBy(byte[] rom, int magicId, bool[] learnedBy, ProjectData data)
    {
        int permissionOffset = data.RomValues.GetOffset("MagicPermissionsOffset") + (magicId >> 3);
        int bitMask = 1 << (7 - (magicId & 7));

        for (int i = 0; i < learnedBy.Length; i++)
        {
            int slot = permissionOffset + (i * 8);
            byte current = rom[slot];
            rom[slot] = learnedBy[i]
                ? (byte)(current & ~bitMask)
                : (byte)(current | bitMask);
        }
    }
}
