/*
 * Walks EnemyCount fixed-size records laid back to back from EnemyOffset, each EnemyBytes long,
 * and decodes each one through Read. It then stamps each record with its index as EnemyId and with
 * a name from the ROM's enemy name list.
 */
using System.Collections.Generic;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services
{
    /// <summary>
    /// Reads every enemy's stat record out of the ROM, naming each from the ROM's enemy
    /// name text.
    /// </summary>
    public static class EnemyRomReader
    {
        public static List<EnemyRecord> ReadAll(byte[] rom, ProjectData data)
        {
            int enemyOffset = RomValueListExtensions.GetOffset(data.RomValues, "EnemyOffset");
            int enemyBytes = RomValueListExtensions.GetCount(data.RomValues, "EnemyBytes");
            int enemyCount = RomValueListExtensions.GetCount(data.RomValues, "EnemyCount");
            List<string> names = RomText.GetEnemyNames(rom, data, 0);
            var enemies = new List<EnemyRecord>(enemyCount);

            for (int i = 0; i < enemyCount; i++)
            {
                // Record i starts i * enemyBytes past the table start; with enemyBytes 20, record
                // 3 starts at enemyOffset + 60.
                EnemyRecord enemy = Read(rom, enemyOffset + i * enemyBytes);
                enemy.EnemyId = i;
                // When the name list is shorter than enemyCount, the remaining enemies are named
                // "Enemy i" instead.
                enemy.Name = i < names.Count ? names[i] : $"Enemy {i}";
                enemies.Add(enemy);
            }

            return enemies;
        }

        /// <summary>
        /// Field offsets are fixed: three little-endian words at 0, 2 and 4, then single bytes
        /// through offset 19, so each record must span at least 20 bytes. An AI byte of 0xFF is
        /// read as -1.
        /// </summary>
        private static EnemyRecord Read(byte[] rom, int offset) => new()
        {
            Name = string.Empty,
            Exp = RomBinary.GetLittleEndianWord(rom, offset),
            Gold = RomBinary.GetLittleEndianWord(rom, offset + 2),
            Hp = RomBinary.GetLittleEndianWord(rom, offset + 4),
            Morale = rom[offset + 6],
            AiIndex = rom[offset + 7] != 0xFF ? rom[offset + 7] : -1,
            Agility = rom[offset + 8],
            Defense = rom[offset + 9],
            Hits = rom[offset + 10],
            HitPercent = rom[offset + 11],
            Strength = rom[offset + 12],
            Critical = rom[offset + 13],
            Byte15 = rom[offset + 14],
            EffectivenessFlags = RomBinary.GetByteFlags(rom[offset + 15]),
            CategoryFlags = RomBinary.GetByteFlags(rom[offset + 16]),
            MagicDefense = rom[offset + 17],
            WeaknessFlags = RomBinary.GetByteFlags(rom[offset + 18]),
            ResistFlags = RomBinary.GetByteFlags(rom[offset + 19]),
        };
    }
}
