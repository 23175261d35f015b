using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class OverworldDomainBattleWriter
{
    /// <summary>
    /// Writes only the domain's eight battle bytes at BattleDomainOffset, not the probability
    /// table, which has its own method.
    /// </summary>
    public static void Write(byte[] rom, OverworldDomainBattleRecord record, ProjectData data)
    {
        int domainIndex = record.DomainY * OverworldDomainBattleReader.DomainGridSize + record.DomainX;
        int offset = data.RomValues.GetOffset("BattleDomainOffset")
            + (domainIndex * OverworldDomainBattleReader.SlotsPerDomain);

        WriteAt(rom, offset, record);
    }

    /// <summary>The write's counterpart of <see cref="OverworldDomainBattleReader.ReadAt"/> - eight
    /// bytes at <paramref name="offset"/>.</summary>
    public static void WriteAt(byte[] rom, int offset, OverworldDomainBattleRecord record)
    {
        for (int i = 0; i < OverworldDomainBattleReader.SlotsPerDomain; i++)
        {
            // Ids above 127 lose their top bit so they cannot overwrite the formation flag.
            int entry = record.BattleIds[i] & 0x7F;
            if (record.FormationFlags[i])
            {
                entry |= 0x80;
            }
            rom[offset + i] = (byte)entry;
        }
    }

    /// <summary>
    /// The probability table's 64 bytes. <paramref name="record"/>'s probabilities are counts:
    /// written out in slot order 0-7 and zero-padded to 64.
    /// </summary>
    public static void WriteProbabilities(byte[] rom, OverworldDomainBattleRecord record, ProjectData data)
    {
        int probabilityOffset = data.RomValues.GetOffset("BattleProbabilityOffset");
        int area = probabilityOffset + OverworldDomainBattleReader.ProbabilityTableSize;
        int cursor = probabilityOffset;
        // Counts [32, 16, 8, 8] write 32 zeros, then 16 ones, then 8 twos and 8 threes. Entries
        // beyond 64 in total are cut from the later slots.
        for (int slot = 0; slot < record.Probabilities.Length; slot++)
        {
            for (int i = 0; i < record.Probabilities[slot] && cursor < area; i++, cursor++)
            {
                rom[cursor] = (byte)slot;
            }
        }
        // The padding bytes are 0, so reading back adds them to slot 0's count.
        for (; cursor < area; cursor++)
        {
            rom[cursor] = 0;
        }
    }
}
