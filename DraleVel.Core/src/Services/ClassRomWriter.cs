/*
 * Writes each ClassRecord back to the same record bytes and increase-table entries that
 * ClassRomReader reads. Each record is placed by its ClassIndex rather than by its position in the
 * list.
 */
using System.Collections.Generic;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Writes class records back, along with each class's hit-percent and magic-defense
/// increase entries.
/// </summary>
public static class ClassRomWriter
{
    public static void WriteAll(byte[] rom, IReadOnlyList<ClassRecord> classes, ProjectData data)
    {
        var recordOffset = data.RomValues.GetOffset("ClassOffset");
        var recordBytes = data.RomValues.GetCount("ClassBytes");
        var hitPctOffset = data.RomValues.GetOffset("HitPctIncreaseOffset");
        var magDefOffset = data.RomValues.GetOffset("MagDefIncreaseOffset");

        // Only classes present in the list are written, and record bytes from 11 on are left
        // unchanged.
        foreach (var record in classes)
        {
            var offset = recordOffset + record.ClassIndex * recordBytes;
            // Each byte cast keeps only the low 8 bits, so a value of 300 is stored as 44.
            rom[offset] = (byte)record.ClassId;
            rom[offset + 1] = (byte)record.StartingHp;
            rom[offset + 2] = (byte)record.Str;
            rom[offset + 3] = (byte)record.Agi;
            rom[offset + 4] = (byte)record.Int;
            rom[offset + 5] = (byte)record.Vit;
            rom[offset + 6] = (byte)record.Luck;
            rom[offset + 7] = (byte)record.Damage;
            rom[offset + 8] = (byte)record.Hit;
            rom[offset + 9] = (byte)record.Evade;
            rom[offset + 10] = (byte)record.MagDef;
            rom[hitPctOffset + record.ClassIndex] = (byte)record.HitPctUp;
            rom[magDefOffset + record.ClassIndex] = (byte)record.MagDefUp;
        }
    }
}
