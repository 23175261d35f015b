using System.Collections.Generic;
using System.IO;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads the level-up tables referenced by the LevelUp* offsets in RomValues.json. All
/// layout numbers (level count, record width, pointer base) come from that file rather
/// than from constants. Each class reaches its level-up group through a pointer map,
/// and a pointer that does not land on a group is rejected.
/// </summary>
public static class ClassLevelUpReader
{
    /// <summary>
    /// Per-group layout values supplied by RomValues.json.
    /// </summary>
    /// <param name="LevelCount">Levels in one group.</param>
    /// <param name="RecordWidth">Bytes per level record.</param>
    public readonly record struct Layout(int LevelCount, int RecordWidth)
    {
        /// <summary>
        /// For example, 50 levels of 2 bytes give a 100-byte stride.
        /// </summary>
        public int GroupStride => LevelCount * RecordWidth;
    }

    public static Layout GetLayout(ProjectData data) =>
        new(data.RomValues.GetCount("LevelUpLevelCount"),
            data.RomValues.GetCount("LevelUpRecordWidth"));

    /// <summary>
    /// Class index -> level-up group index, decoded from the class pointer map.
    /// </summary>
    public static List<int> ReadClassGroupMap(byte[] rom, ProjectData data)
    {
        var mapOffset = data.RomValues.GetOffset("LevelUpClassMapOffset");
        var bankAddress = data.RomValues.GetOffset("LevelUpBankAddress");
        var classCount = data.RomValues.GetCount("ClassCount");
        var groupCount = data.RomValues.GetCount("LevelUpGroupCount");
        var stride = GetLayout(data).GroupStride;

        var map = new List<int>(classCount);
        for (var cls = 0; cls < classCount; cls++)
        {
            // Each class has one 2-byte little-endian pointer, counted from LevelUpBankAddress.
            var pointer = RomBinary.GetLittleEndianWord(rom, mapOffset + cls * 2);
            var delta = pointer - bankAddress;
            // For example, with a stride of 100, a pointer 200 past the bank address is group 2.
            var group = delta / stride;
            // The delta < 0 test is needed because C# division truncates toward zero. A delta of
            // -100 would give group -1 with no remainder and pass the other two checks.
            if (delta < 0 || delta % stride != 0 || group >= groupCount)
            {
                throw new InvalidDataException(
                    $"Level-up pointer for class {cls} (${pointer:X4}) doesn't point at one of the " +
                    $"{groupCount} level-up groups starting at ${bankAddress:X4} - check " +
                    $"LevelUpClassMapOffset/LevelUpBankAddress/LevelUpGroupCount/" +
                    $"LevelUpLevelCount/LevelUpRecordWidth.");
            }
            map.Add(group);
        }
        return map;
    }

    /// <summary>Every group, bit-decoded via <see cref="RomBinary.GetByteFlags"/>.</summary>
    public static List<ClassLevelUpGroup> ReadGroups(byte[] rom, ProjectData data)
    {
        var offset = data.RomValues.GetOffset("LevelUpOffset");
        var groupCount = data.RomValues.GetCount("LevelUpGroupCount");
        var layout = GetLayout(data);

        var groups = new List<ClassLevelUpGroup>(groupCount);
        for (var group = 0; group < groupCount; group++)
        {
            var result = new ClassLevelUpGroup
            {
                GroupId = group,
                Levels = new List<ClassLevelUpEntry>(layout.LevelCount),
            };
            for (var level = 0; level < layout.LevelCount; level++)
            {
                var recordOffset = offset + group * layout.GroupStride + level * layout.RecordWidth;
                // The first record byte holds the SAIVL flags and the second the spell flags. Any
                // further bytes of a wider record are not read.
                var saivlByte = RomBinary.GetByteFlags(rom[recordOffset]);
                var spellBytes = RomBinary.GetByteFlags(rom[recordOffset + 1]);
                result.Levels.Add(new ClassLevelUpEntry
                {
                    // GetByteFlags returns eight flags; SAIVL is only six.
                    SaivlFlags =
                    [
                        saivlByte[0], saivlByte[1], saivlByte[2],
                        saivlByte[3], saivlByte[4], saivlByte[5],
                    ],
                    SpellFlags = spellBytes,
                });
            }
            groups.Add(result);
        }
        return groups;
    }

    /// <summary>
    /// The shared 24-bit little-endian EXP table, one three-byte entry per level.
    /// </summary>
    public static List<int> ReadExpTable(byte[] rom, ProjectData data)
    {
        var offset = data.RomValues.GetOffset("ExpOffset");
        // The table has one entry per level, using the same level count as the groups.
        var levels = GetLayout(data).LevelCount;

        var table = new List<int>(levels);
        for (var i = 0; i < levels; i++)
        {
            var pos = offset + i * 3;
            // For example, bytes 0x10 0x27 0x00 read as 10000.
            table.Add(rom[pos] | (rom[pos + 1] << 8) | (rom[pos + 2] << 16));
        }
        return table;
    }
}
