/*
 * Builds one ClassRecord per supplied class name by reading consecutive fixed-width records from
 * the ROM, each starting with an id byte followed by ten stat bytes. Each record is paired with
 * one byte from each of two separate per-class tables, holding its hit-percent and magic-defense
 * increases. All offsets and the record width come from RomValues by key.
 */
using System.Collections.Generic;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Reads one fixed-size class record per class name, plus each class's entries in the
/// hit-percent and magic-defense increase tables.
/// </summary>
public static class ClassRomReader
{
    public static List<ClassRecord> ReadAll(byte[] rom, ProjectData data,
        IReadOnlyList<string> classNames)
    {
        var recordOffset = data.RomValues.GetOffset("ClassOffset");
        var recordBytes = data.RomValues.GetCount("ClassBytes");
        var hitPctOffset = data.RomValues.GetOffset("HitPctIncreaseOffset");
        var magDefOffset = data.RomValues.GetOffset("MagDefIncreaseOffset");

        var records = new List<ClassRecord>(classNames.Count);
        // The class count comes from the names list, not from the ROM, so an empty list gives an
        // empty result.
        for (var i = 0; i < classNames.Count; i++)
        {
            // For example, if ClassBytes were 16, class 2 would start 32 bytes past ClassOffset.
            var offset = recordOffset + i * recordBytes;
            // Record bytes from 11 on are not read into the model; the increase tables hold one
            // byte per class, indexed directly by class index.
            records.Add(new ClassRecord
            {
                Name = classNames[i],
                ClassIndex = i,
                ClassId = rom[offset],
                StartingHp = rom[offset + 1],
                Str = rom[offset + 2],
                Agi = rom[offset + 3],
                Int = rom[offset + 4],
                Vit = rom[offset + 5],
                Luck = rom[offset + 6],
                Damage = rom[offset + 7],
                Hit = rom[offset + 8],
                Evade = rom[offset + 9],
                MagDef = rom[offset + 10],
                HitPctUp = rom[hitPctOffset + i],
                MagDefUp = rom[magDefOffset + i],
            });
        }
        return records;
    }
}
