/*
 * Checks each editor's ROM readers and writers on a blank image from TestGame. A test reads a
 * table, changes a few fields, writes it, reads it again and compares. xUnit builds a fresh
 * instance per test, so every test starts from an unmodified ROM. The compressed map and shared
 * text block tests also check that data after the edited entry is moved and re-pointed.
 */
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Tests.Core;

/// <summary>Each editor's records read from, written to and read back from a made ROM.</summary>
public class RomRecordTests
{
    private readonly ProjectData _data = TestGame.NewData();
    private readonly byte[] _rom;

    /// <summary>
    /// Built in the constructor because a field initializer cannot read the instance field _data.
    /// </summary>
    public RomRecordTests() => _rom = TestGame.MakeRom(_data);

    [Fact]
    public void Magic()
    {
        var magic = MagicRomReader.ReadAll(_rom, _data);
        Assert.Equal(66, magic.Count); // 64 spells, then the potions
        magic[1].EffectType = 0x01;   // damage: byte 1 is the damage
        magic[1].Damage = 40;
        magic[2].EffectType = 0x03;   // inflict status: byte 1 holds the ailments
        magic[2].EffectFlags[6] = true;
        magic[2].LearnedBy[0] = false;
        MagicRomWriter.WriteAll(_rom, magic, _data);

        var back = MagicRomReader.ReadAll(_rom, _data);
        Assert.Equal(40, back[1].Damage);
        Assert.True(back[2].EffectFlags[6]);
        // Damage reads 0 here even with an ailment flag set, since for this effect type byte 1 is
        // taken as ailments.
        Assert.Equal(0, back[2].Damage);
        Assert.False(back[2].LearnedBy[0]);
        // Clearing one LearnedBy flag leaves the next class's flag as it was.
        Assert.True(back[2].LearnedBy[1]);
    }

    [Fact]
    public void Attacks()
    {
        var attacks = AttackRomReader.ReadAll(_rom, _data);
        attacks[0].Damage = 50;
        attacks[0].TargetsWholeParty = true;
        attacks[1].IsAilmentEffect = true;
        attacks[1].Ailments[3] = true;
        AttackRomWriter.WriteAll(_rom, attacks, _data);

        var back = AttackRomReader.ReadAll(_rom, _data);
        Assert.Equal((50, true, false), (back[0].Damage, back[0].TargetsWholeParty, back[0].IsAilmentEffect));
        Assert.True(back[1].IsAilmentEffect);
        Assert.True(back[1].Ailments[3]);
    }

    [Fact]
    public void Shops()
    {
        var o = ShopRomService.GetOffsets(_data);
        int pointer = ShopRomService.GetPointerTableOffset(0, 0, o);
        // Stores ShopStart less ShopPtrAdd, so the pointer resolves to ShopStart once ShopPtrAdd
        // is added back on reading.
        RomBinary.SetLittleEndianWord(_rom, pointer, o.ShopStart - o.ShopPtrAdd);
        _rom[o.ShopStart] = 3;   // item 2, then the $00 that ends the list

        int dataOffset = ShopRomService.ReadDataOffset(_rom, pointer, o);
        var slot = ShopRomService.LoadValues(_rom, o, dataOffset, hasPrice: false);
        slot.ItemPrices[0] = 1500;
        ShopRomService.StoreValues(_rom, o, dataOffset, slot);
        ShopRomService.WriteStartingGold(_rom, o, 400);

        var back = ShopRomService.LoadValues(_rom, o, dataOffset, hasPrice: false);
        // One item, index 2 (stored as 3), with the price 1500 stored through the slot.
        Assert.Equal((1, 2, 1500), (back.NumItems, back.ItemIndices[0], back.ItemPrices[0]));
        Assert.Equal(400, ShopRomService.ReadStartingGold(_rom, o));
    }

    [Fact]
    public void Battles()
    {
        var battles = BattleRomReader.ReadAll(_rom, _data);
        battles[9].EnemyIndex[1] = 42;
        battles[9].Form1QtyMax[1] = 5;
        battles[9].NoRun = true;
        BattleRomWriter.WriteAll(_rom, battles, _data);

        var back = BattleRomReader.ReadAll(_rom, _data)[9];
        Assert.Equal((42, 5, true), ((int)back.EnemyIndex[1], back.Form1QtyMax[1], back.NoRun));
    }

    [Fact]
    public void EnemiesAndTheirAi()
    {
        var enemies = EnemyRomReader.ReadAll(_rom, _data);
        enemies[20].Hp = 900;
        // Enemy 20 is pointed at AI script 3, and the check follows that index back from the
        // reread enemy.
        enemies[20].AiIndex = 3;
        EnemyRomWriter.WriteAll(_rom, enemies, _data);
        var ai = AiRomReader.ReadAll(_rom, _data);
        ai[3].MagicRate = 64;
        ai[3].Magic[7] = 0x2A;
        ai[3].Ability[0] = 5;
        AiRomWriter.WriteAll(_rom, ai, _data);

        var enemy = EnemyRomReader.ReadAll(_rom, _data)[20];
        var script = AiRomReader.ReadAll(_rom, _data)[enemy.AiIndex];
        Assert.Equal((900, 64, 0x2A, 5), (enemy.Hp, script.MagicRate, script.Magic[7], script.Ability[0]));
    }

    [Fact]
    public void InGameText()
    {
        var contexts = InGameTextContextDefinition.BuildAll(_data);
        var weapons = contexts.Single(c => c.Context == InGameTextContext.Weapons);
        var armor = contexts.Single(c => c.Context == InGameTextContext.Armor);
        int freeBefore = InGameTextEngine.FindKab(_rom, weapons);

        // Growing a weapon name shifts the shared block and repairs the armor pointers after it.
        Assert.Equal(InGameTextResultKind.Ok, InGameTextEngine.StoreText(_rom, weapons, 2, "Rapier", _data.TextTables, viewDte: false).Kind);
        // Every entry starts as a single NUL. With DTE view off, Rapier (6 letters) grows its
        // entry by 6 bytes and Cloth by 5, 11 in all.
        Assert.Equal(InGameTextResultKind.Ok, InGameTextEngine.StoreText(_rom, armor, 0, "Cloth", _data.TextTables, viewDte: false).Kind);

        Assert.Equal("Rapier", InGameTextEngine.ReadRawText(_rom, InGameTextEngine.ResolveOffset(_rom, weapons, 2), _data.TextTables, false));
        Assert.Equal("Cloth", InGameTextEngine.ReadRawText(_rom, InGameTextEngine.ResolveOffset(_rom, armor, 0), _data.TextTables, false));
        Assert.Equal("Rapier", RomText.GetWeaponNames(_rom, _data)[2]);
        Assert.Equal(freeBefore - 11, InGameTextEngine.FindKab(_rom, weapons));

        // A text longer than the block's free space is refused with the engine's message.
        var refused = InGameTextEngine.StoreText(_rom, weapons, 3, new string('A', freeBefore + 1), _data.TextTables, false);
        // freeBefore + 1 letters exceed even the original free space, let alone the space left
        // after the 11 bytes used above.
        Assert.Equal(InGameTextResultKind.Failed, refused.Kind);
        Assert.StartsWith("Not enough free space in ROM", refused.Message);
    }

    [Fact]
    public void WorldMap()
    {
        var map = new byte[256][];
        for (int y = 0; y < 256; y++)
        {
            map[y] = new byte[256];
            // Values step every 16 columns and 64 rows, giving runs of 16 equal tiles, and stay
            // below 0x7F by the modulo.
            for (int x = 0; x < 256; x++)
                map[y][x] = (byte)((x / 16 + y / 64) % 0x7F);
        }
        map[100][100] = 127;   // never run-encoded
        var palette = OverworldMapReader.LoadPalette(_rom, _data);
        // Compress writes the map with the palette just read from the ROM; Decompress must then
        // give every tile unchanged.
        OverworldMapWriter.Compress(_rom, map, palette, _data);

        var back = OverworldMapReader.Decompress(_rom, _data);
        Assert.Equal(map.SelectMany(row => row), back.SelectMany(row => row));
    }

    [Fact]
    public void LocalMaps()
    {
        var map = LocalMapReader.Decompress(_rom, _data, 5);
        // The first ten rows are all 0x31, then a repeating 0, 1, 2 pattern. This makes the stream
        // grow well past its single 0xFF byte into the space of the maps after it.
        for (int y = 0; y < map.Length; y++)
            for (int x = 0; x < map[y].Length; x++)
                map[y][x] = (byte)(y < 10 ? 0x31 : x % 3);
        // The rewritten stream is longer, yet map 6, read through its table pointer, must still
        // find its own 0xFF terminator.
        LocalMapWriter.Compress(_rom, _data, 5, map);
        LocalMapWriter.WriteTilesetAssignment(_rom, _data, 5, 4);

        Assert.Equal(map.SelectMany(row => row), LocalMapReader.Decompress(_rom, _data, 5).SelectMany(row => row));
        Assert.Equal(4, LocalMapReader.GetAssignedTileset(_rom, _data, 5));
        // The map after it moved with the growth and still reads as it was.
        Assert.Equal(0xFF, _rom[LocalMapPointer(6)]);
    }

    /// <summary>
    /// The table word plus MapPtrAdd, the same form MakeRom wrote.
    /// </summary>
    private int LocalMapPointer(int index) =>
        RomBinary.GetLittleEndianWord(_rom, _data.RomValues.GetOffset("MapOffset") + index * 2) + _data.RomValues.GetOffset("MapPtrAdd");
}
