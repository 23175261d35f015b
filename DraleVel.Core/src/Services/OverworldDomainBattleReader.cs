using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the overworld's encounter domains (BattleDomainOffset) and the shared probability table
/// (BattleProbabilityOffset).
/// </summary>
public static class OverworldDomainBattleReader
{
    public const int DomainGridSize = 8; // 8x8 domains.
    public const int SlotsPerDomain = 8;
    public const int ProbabilityTableSize = 64;

    public static OverworldDomainBattleRecord Read(byte[] rom, int domainX, int domainY, ProjectData data)
    {
        // Domains are stored row by row. Domain (3, 2) is index 19, at offset +152.
        int domainIndex = domainY * DomainGridSize + domainX;
        int offset = data.RomValues.GetOffset("BattleDomainOffset") + (domainIndex * SlotsPerDomain);
        return ReadAt(rom, offset, data, domainX, domainY);
    }

    /// <summary>
    /// Eight battle IDs, each with a formation flag in its top bit, from <paramref name="offset"/>,
    /// plus each slot's count of entries in the probability table.
    /// </summary>
    public static OverworldDomainBattleRecord ReadAt(byte[] rom, int offset, ProjectData data,
        int domainX = 0, int domainY = 0)
    {
        var record = new OverworldDomainBattleRecord { DomainX = domainX, DomainY = domainY };

        for (int i = 0; i < SlotsPerDomain; i++)
        {
            byte entry = rom[offset + i];
            // The low seven bits are the battle id; the top bit is the formation flag.
            record.BattleIds[i] = entry & 0x7F;
            record.FormationFlags[i] = (entry & 0x80) != 0;
        }

        int probabilityOffset = data.RomValues.GetOffset("BattleProbabilityOffset");
        // Every domain shares this table, so every record gets the same counts. Each count is the
        // number of table bytes naming that slot. Bytes of 8 or more are ignored.
        for (int i = 0; i < ProbabilityTableSize; i++)
        {
            byte slot = rom[probabilityOffset + i];
            if (slot < SlotsPerDomain)
            {
                record.Probabilities[slot]++;
            }
        }

        return record;
    }
}
