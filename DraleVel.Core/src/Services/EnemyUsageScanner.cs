/*
 * Builds a list of readable locations where one enemy can be met. Battle definitions are read
 * once. A local predicate then decides whether a raw battle byte names a battle whose chosen
 * formation holds the enemy. That predicate is run over the 64 overworld domain entries, one entry
 * per map, the tiles that trigger fixed fights, and battle markers in sprite dialogue routines.
 * Each scan appends labelled strings to one shared result list in that order.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class EnemyUsageScanner
{
    /// <summary>
    /// Each battle-table entry holds 8 raw battle bytes, so consecutive entries are 8 bytes apart.
    /// </summary>
    private const int SlotsPerEntry = 8;
    /// <summary>
    /// Formation 1 checks four enemy slots, while formation 2 checks only the first two.
    /// </summary>
    private static readonly int[] Form1Slots = [0, 1, 2, 3];
    private static readonly int[] Form2Slots = [0, 1];

    /// <summary>
    /// Every place where a specific enemy can be encountered: battles (overworld,
    /// maps, and fixed battles on map tiles) plus sprite-dialogue fight markers.
    /// </summary>
    public static List<string> FindUsage(byte[] rom, ProjectData data, int enemyIndex, string dialoguePath)
    {
        var results = new List<string>();
        var battles = BattleRomReader.ReadAll(rom, data);
        var domainOffset = data.RomValues.GetOffset("BattleDomainOffset");

        bool Includes(int rawBattleByte)
        {
            // The low 7 bits pick the battle and the top bit picks formation 2. For example, raw
            // 0x85 is battle 5 in formation 2, and raw 0x05 is battle 5 in formation 1. An index
            // past the battles read from the ROM counts as no match.
            var battleIndex = rawBattleByte & 0x7F;
            if (battleIndex < 0 || battleIndex >= battles.Count)
            {
                return false;
            }
            var battle = battles[battleIndex];
            var form2 = (rawBattleByte & 0x80) != 0;
            foreach (var slot in form2 ? Form2Slots : Form1Slots)
            {
                // A slot matches only when it holds the enemy and that formation's maximum
                // quantity for the slot is above zero. A slot naming the enemy with a zero maximum
                // is not reported.
                if (battle.EnemyIndex[slot] == enemyIndex && (form2 ? battle.Form2QtyMax[slot] : battle.Form1QtyMax[slot]) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Overworld (battle domains) + maps.
        for (var domain = 0; domain < 8; domain++)
        {
            for (var battleTile = 0; battleTile < 8; battleTile++)
            {
                // Overworld entries are numbered domain*8 + tile. For example, domain 2, tile 3 is
                // entry 19, which sits 152 bytes past the domain table. The label prints the tile
                // first, then the domain.
                var entry = (domain << 3) + battleTile;
                var entryOffset = domainOffset + (entry << 3);
                ScanSlots(rom, entryOffset, Includes, $"Overworld domain {battleTile},{domain}", results);
            }
        }

        var mapCount = data.RomValues.GetCount("MapCount");
        for (var mapId = 0; mapId < mapCount; mapId++)
        {
            // Map entries follow the 64 overworld entries, which fill the first 512 bytes at 8
            // bytes each. So map 5 is read from byte 552 of the table.
            var entryOffset = domainOffset + (512 + (mapId << 3));
            // Maps without a label fall back to "Map N".
            var label = mapId < data.Labels.Map.Count ? data.Labels.Map[mapId] : $"Map {mapId}";
            ScanSlots(rom, entryOffset, Includes, label, results);
        }

        // Fixed battles on map tiles (tileset local-tile-data "Fight" flag).
        ScanFixedBattleTiles(rom, data, Includes, results);

        // Sprite dialogue markers.
        ScanSpriteDialogue(rom, data, Includes, dialoguePath, results);
        return results;
    }

    private static void ScanFixedBattleTiles(byte[] rom, ProjectData data, Func<int, bool> includes, List<string> results)
    {
        var tilesetCount = data.RomValues.GetCount("TilesetCount");
        var mapCount = data.RomValues.GetCount("MapCount");

        // Pre-index tiles per tileset that fight when walked on.
        var fightingTiles = new Dictionary<int, int>[tilesetCount]; // rom tile index -> battle index
        for (var ts = 0; ts < tilesetCount; ts++)
        {
            var dict = new Dictionary<int, int>();
            for (var tile = 0; tile < 128; tile++)
            {
                var local = LocalTileDataReader.Read(rom, data, ts, tile);
                // A FightIndex of 0 means no battle. Stored values are one-based, so FightIndex 4
                // becomes battle 3.
                if (local.Fight && local.FightIndex > 0)
                {
                    dict[tile] = local.FightIndex - 1;
                }
            }
            fightingTiles[ts] = dict;
        }

        for (var mapId = 0; mapId < mapCount; mapId++)
        {
            var tileset = LocalMapReader.GetAssignedTileset(rom, data, mapId);
            // Maps with an out-of-range tileset are skipped. So are maps whose tileset has no
            // fighting tiles, which also avoids decompressing their layouts.
            if (tileset < 0 || tileset >= fightingTiles.Length)
            {
                continue;
            }
            var dict = fightingTiles[tileset];
            if (dict.Count == 0)
            {
                continue;
            }
            var layout = LocalMapReader.Decompress(rom, data, mapId);
            var label = mapId < data.Labels.Map.Count ? data.Labels.Map[mapId] : $"Map {mapId}";
            // The decompressed layout is read as 64 rows of 64 tile ids, indexed row first. Each
            // matching tile adds its own entry.
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    // Tile battle indexes never carry the top bit, so includes checks them against
                    // formation 1 only, which is why the result says F1.
                    if (dict.TryGetValue(layout[y][x], out var battleIndex) && includes(battleIndex))
                    {
                        results.Add($"{label} (fixed tile {x},{y}) - Battle {battleIndex:X2} (F1)");
                    }
                }
            }
        }
    }

    private static void ScanSpriteDialogue(byte[] rom, ProjectData data, Func<int, bool> includes, string dialoguePath, List<string> results)
    {
        // Without any dialogue routines there is nothing to scan.
        var routines = DialogueFileService.LoadRoutines(dialoguePath);
        if (routines.Count == 0)
        {
            return;
        }
        var spriteCount = data.RomValues.GetCount("SpriteCount");
        var spriteLabels = data.Labels.Sprite;
        // Groups sprites by their handler address, so a routine found at that address applies to
        // every sprite that shares it.
        var handlerMap = new Dictionary<int, List<int>>();
        for (var sprite = 0; sprite < spriteCount; sprite++)
        {
            var handler = SpriteDialogueRom.GetHandlerAddr(rom, data, sprite);
            if (!handlerMap.TryGetValue(handler, out var list))
            {
                handlerMap[handler] = list = [];
            }
            list.Add(sprite);
        }
        foreach (var routine in routines)
        {
            // Routines that no sprite uses as a handler are skipped.
            if (!handlerMap.TryGetValue(routine.BankAddr, out var sprites))
            {
                continue;
            }
            foreach (var element in routine.Elements)
            {
                if (element.Marker != "battle" && element.Marker != "hcbattle")
                {
                    continue;
                }
                // An "hcbattle" value is read once using the group's first sprite and reported for
                // every sprite in the group. A "battle" value is read again for each sprite.
                if (element.Marker == "hcbattle")
                {
                    var battle = SpriteDialogueRom.GetElementValue(rom, data, element, routine.BankAddr, sprites[0]);
                    if (includes(battle))
                    {
                        foreach (var sprite in sprites)
                        {
                            results.Add($"Sprite Dialogue: {SpriteLabel(spriteLabels, sprite)} ({routine.Name})");
                        }
                    }
                    continue;
                }
                foreach (var sprite in sprites)
                {
                    var battle = SpriteDialogueRom.GetElementValue(rom, data, element, routine.BankAddr, sprite);
                    if (includes(battle))
                    {
                        results.Add($"Sprite Dialogue: {SpriteLabel(spriteLabels, sprite)} ({routine.Name})");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sprites past the label list fall back to "Sprite N".
    /// </summary>
    private static string SpriteLabel(IReadOnlyList<string> spriteLabels, int spriteIndex)
    {
        return spriteIndex < spriteLabels.Count ? spriteLabels[spriteIndex] : $"Sprite {spriteIndex}";
    }

    private static void ScanSlots(byte[] rom, int offset, Func<int, bool> includes, string locationLabel, List<string> results)
    {
        for (var slot = 0; slot < SlotsPerEntry; slot++)
        {
            // Each of the eight slots is checked on its own, so a battle listed in two slots
            // yields two results. Slot numbers are shown one-based.
            var raw = rom[offset + slot];
            if (includes(raw))
            {
                var index = raw & 0x7F;
                var form = (raw & 0x80) != 0 ? "F2" : "F1";
                results.Add($"{locationLabel} - Battle {index:X2} slot {slot + 1} ({form})");
            }
        }
    }
}
