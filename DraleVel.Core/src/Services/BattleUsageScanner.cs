/*
 * Lists the places in the ROM and the dialogue data that reference a given battle index, as
 * readable location strings. FindUsage scans in this order: the 64 overworld domain entries, one
 * domain entry per map, map tiles that their tileset marks as fixed fights, and the battle
 * elements of dialogue routines used by sprites. Every helper appends to one shared results list,
 * so the output follows that scan order. Labels fall back to "Map n" or "Sprite n" when the
 * project has fewer names than indexes.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Equivalent of dialog.pas pict_Domain1Click. Scans the 64 overworld battle-domain slots and the
/// per-map minimap battle-domain slots for the current battle, plus each tileset's per-tile Fight
/// data placed on the maps, plus every sprite dialogue script that starts battles.
/// </summary>
public static class BattleUsageScanner
{
    /// <summary>
    /// Each domain entry holds eight one-byte battle slots, so entries are 8 bytes apart.
    /// </summary>
    private const int SlotsPerEntry = 8;

    public static List<string> FindUsage(byte[] rom, ProjectData data, int battleIndex, string dialoguePath)
    {
        var results = new List<string>();

        int overworldBase = Models.RomValueListExtensions.GetOffset(data.RomValues, "BattleDomainOffset");
        for (int level = 0; level < 8; level++)
        {
            for (int col = 0; col < 8; col++)
            {
                // The overworld domains form an 8×8 grid stored row by row. For example, level 2,
                // column 3 is slot 19, at byte 152 from the base. The label prints the column
                // before the level.
                int slot = (level << 3) + col;
                int entry = overworldBase + (slot << 3);
                ScanSlots(rom, entry, battleIndex, $"Overworld domain {col},{level}", results);
            }
        }

        int mapCount = Models.RomValueListExtensions.GetCount(data.RomValues, "MapCount");
        for (int map = 0; map < mapCount; map++)
        {
            // Per-map entries start right after the 64 overworld entries (64 × 8 = 512 bytes), one
            // entry per map.
            int entry = overworldBase + 512 + (map << 3);
            string label = map < data.Labels.Map.Count ? data.Labels.Map[map] : $"Map {map}";
            ScanSlots(rom, entry, battleIndex, label, results);
        }

        ScanFixedBattleTiles(rom, data, battleIndex, results);
        ScanSpriteDialogue(rom, data, battleIndex, dialoguePath, results);

        return results;
    }

    /// <summary>
    /// Each tileset carries its own per-tile Fight bit and battle index. These have no slot a
    /// per-map domain scan can reach, so every map is decompressed and its tiles are checked
    /// against its assigned tileset.
    /// </summary>
    private static void ScanFixedBattleTiles(byte[] rom, ProjectData data, int battleIndex, List<string> results)
    {
        int tilesetCount = Models.RomValueListExtensions.GetCount(data.RomValues, "TilesetCount");
        int mapCount = Models.RomValueListExtensions.GetCount(data.RomValues, "MapCount");

        // Built once per tileset so that each map needs only a lookup. Each dictionary maps a tile
        // number to its zero-based battle index.
        var tileBattles = new Dictionary<int, int>[tilesetCount];
        for (int tileset = 0; tileset < tilesetCount; tileset++)
        {
            var battles = new Dictionary<int, int>();
            for (int tile = 0; tile < 128; tile++)
            {
                var record = LocalTileDataReader.Read(rom, data, tileset, tile);
                // FightIndex is one-based and 0 means no battle, so a stored 5 matches battle
                // index 4.
                if (record.Fight && record.FightIndex > 0)
                {
                    battles[tile] = record.FightIndex - 1;
                }
            }

            tileBattles[tileset] = battles;
        }

        for (int map = 0; map < mapCount; map++)
        {
            int tileset = Services.LocalMapReader.GetAssignedTileset(rom, data, map);
            // Maps whose assigned tileset falls outside the scanned range are skipped rather than
            // indexed.
            if (tileset < 0 || tileset >= tileBattles.Length)
            {
                continue;
            }

            var battles = tileBattles[tileset];
            // Skipping here avoids decompressing maps whose tileset has no fight tiles.
            if (battles.Count == 0)
            {
                continue;
            }

            var map2d = Services.LocalMapReader.Decompress(rom, data, map);
            string label = map < data.Labels.Map.Count ? data.Labels.Map[map] : $"Map {map}";
            // Each decompressed map is read as 64 by 64 tiles indexed [y][x], and every matching
            // tile adds its own result.
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    if (battles.TryGetValue(map2d[y][x], out int assigned) && assigned == battleIndex)
                    {
                        results.Add($"{label} (fixed tile {x},{y}) (F1)");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sprites are grouped by their dialogue handler; each routine's battle and hcbattle elements
    /// are read for the sprites on that handler. Routines no sprite uses are skipped.
    /// </summary>
    private static void ScanSpriteDialogue(byte[] rom, ProjectData data, int battleIndex, string dialoguePath, List<string> results)
    {
        var routines = DialogueFileService.LoadRoutines(dialoguePath);
        // With no routines loaded there is nothing to match, so sprite handlers are not read at
        // all.
        if (routines.Count == 0)
        {
            return;
        }

        int spriteCount = Models.RomValueListExtensions.GetCount(data.RomValues, "SpriteCount");
        var spriteLabels = data.Labels.Sprite;
        // Groups sprite indexes by handler address so each routine finds its sprites with one
        // lookup by BankAddr. Each list created here holds at least one sprite, so
        // spriteIndexes[0] exists.
        var spriteIndexesByHandler = new Dictionary<int, List<int>>();
        for (int sprite = 0; sprite < spriteCount; sprite++)
        {
            int handler = SpriteDialogueRom.GetHandlerAddr(rom, data, sprite);
            if (!spriteIndexesByHandler.TryGetValue(handler, out var indexes))
            {
                spriteIndexesByHandler[handler] = indexes = [];
            }

            indexes.Add(sprite);
        }

        foreach (var routine in routines)
        {
            if (!spriteIndexesByHandler.TryGetValue(routine.BankAddr, out var spriteIndexes))
            {
                continue;
            }

            foreach (var element in routine.Elements)
            {
                if (element.Marker is not ("battle" or "hcbattle"))
                {
                    continue;
                }

                if (element.Marker == "hcbattle")
                {
                    // The hcbattle value is read once, for the first sprite on the handler, and stands for all of them.
                    if (SpriteDialogueRom.GetElementValue(rom, data, element, routine.BankAddr, spriteIndexes[0]) == battleIndex)
                    {
                        foreach (int spriteIndex in spriteIndexes)
                        {
                            results.Add($"Sprite Dialogue: {SpriteLabel(spriteLabels, spriteIndex)} ({routine.Name})");
                        }
                    }
                }
                else
                {
                    // A plain battle element is evaluated for each sprite on the handler, and each
                    // sprite whose value matches is reported.
                    foreach (int spriteIndex in spriteIndexes)
                    {
                        int value = SpriteDialogueRom.GetElementValue(rom, data, element, routine.BankAddr, spriteIndex);
                        if (value == battleIndex)
                        {
                            results.Add($"Sprite Dialogue: {SpriteLabel(spriteLabels, spriteIndex)} ({routine.Name})");
                        }
                    }
                }
            }
        }
    }

    private static string SpriteLabel(IReadOnlyList<string> spriteLabels, int spriteIndex)
        => spriteIndex < spriteLabels.Count ? spriteLabels[spriteIndex] : $"Sprite {spriteIndex}";

    private static void ScanSlots(byte[] rom, int offset, int battleIndex, string locationLabel, List<string> results)
    {
        for (int slot = 0; slot < SlotsPerEntry; slot++)
        {
            // The low 7 bits are the battle index, and bit 7 selects the F2 label over F1. For
            // example, raw 0x85 matches battle 5 as F2. Slot numbers are reported one-based.
            byte raw = rom[offset + slot];
            int index = raw & 0b0111_1111;
            if (index == battleIndex)
            {
                string type = (raw & 0b1000_0000) != 0 ? "F2" : "F1";
                results.Add($"{locationLabel} - slot {slot + 1} ({type})");
            }
        }
    }
}
