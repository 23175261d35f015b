/*
 * Builds the default table of named ROM settings that the rest of the program starts from, each
 * entry either a byte position (Offset kind) or a size or quantity (Count kind), tagged with a
 * group label for display. CreateDefaults fills a preallocated list through a span, one fixed slot
 * per entry, using two small factory helpers that differ only in the Kind they set. The class
 * holds no state, so every call builds a fresh list of fresh RomValue objects that the caller may
 * change without touching later calls. Entries sharing a group sit next to each other in the list.
 */
using System.Runtime.InteropServices;
using DraleVel.Types;

namespace DraleVel.Models;

public static class DefaultRomValues
{
    /// <summary>
    /// Builds a reserved Offset entry whose DisplayName starts equal to Name, so any later renaming
    /// for display leaves the lookup name unchanged.
    /// </summary>
    private static RomValue Offset(string name, int value, string group) => new() { Name = name, DisplayName = name, Kind = RomValueKind.Offset, Value = value, Group = group, Reserved = true };
    /// <summary>
    /// Same shape as Offset but with Kind set to Count; the group string is stored as given and
    /// never checked against a fixed set.
    /// </summary>
    private static RomValue Count(string name, int value, string group) => new() { Name = name, DisplayName = name, Kind = RomValueKind.Count, Value = value, Group = group, Reserved = true };

    /// <summary>
    /// Returns a new, fully filled list in a fixed order, with each index holding one setting;
    /// callers that read entries by position depend on this order, since neighbouring names are not
    /// sorted by offset.
    /// </summary>
    public static List<RomValue> CreateDefaults()
    {
        // Must equal the number of assigned slots: the highest index written is 293, so 294 slots.
        // Adding an entry means raising this constant, or the span write past the end throws
        // IndexOutOfRangeException; raising it without filling the new slot leaves a default
        // element in the returned list.
        const int Capacity = 294;
        var result = new List<RomValue>(Capacity);
        // SetCount makes the list report 294 elements at once without 294 Add calls; the new slots
        // hold default values until the assignments below overwrite each one.
        CollectionsMarshal.SetCount(result, Capacity);
        // The span views the list's backing array directly and stays valid only while the list is
        // not resized, which holds here because nothing is added or removed before the method
        // returns.
        var values = CollectionsMarshal.AsSpan(result);
        // Equals 16 × BankSize + Bank00BaseOffset, that is 16 × 16384 + 16 = 262160.
        values[0] = Count("RomSize", 262160, "System");
        values[1] = Count("BankSize", 16384, "System");
        // Several PtrAdd values follow the pattern n × BankSize + Bank00BaseOffset: here 8 × 16384
        // + 16 = 131088, and the same number is reused by DialoguePtrAdd and AttackTextPtrAdd.
        values[2] = Offset("BasicTextPtrAdd", 131088, "Text");
        values[3] = Offset("BasicTextOffset", 177938, "Text");
        values[4] = Count("BasicTextCount", 251, "Text");
        values[5] = Offset("BasicTextStart", 178448, "Text");
        values[6] = Offset("BasicTextEnd", 180147, "Text");
        values[7] = Count("ClassCount", 12, "Text");
        values[8] = Offset("ClassTextOffset", 178416, "Text");
        values[9] = Offset("EnemyTextStart", 185840, "Text");
        values[10] = Offset("EnemyTextEnd", 186711, "Text");
        // DialogueStart minus DialogueOffset is 164368 − 163856 = 512, twice DialogueCount; the
        // shop, status menu, story, credit and attack text sets show the same two-per-entry gap,
        // e.g. 229392 + 38 × 2 = 229468.
        values[11] = Offset("DialogueOffset", 163856, "Text");
        values[12] = Offset("DialoguePtrAdd", 131088, "Text");
        values[13] = Count("DialogueCount", 256, "Text");
        values[14] = Offset("DialogueStart", 164368, "Text");
        values[15] = Offset("DialogueEnd", 177680, "Text");
        values[16] = Offset("BattleMessageTextOffset", 184160, "Text");
        values[17] = Offset("BattleMessageTextPtrAdd", 147472, "Text");
        values[18] = Count("BattleMessageCount", 78, "Text");
        values[19] = Offset("BattleMessageTextStart", 183376, "Text");
        // This end value equals BattleMessageTextOffset (184160), and the start lies below that
        // offset, unlike the other text sets where the offset comes first.
        values[20] = Offset("BattleMessageTextEnd", 184160, "Text");
        values[21] = Offset("IntroTextOffset", 229168, "Text");
        // IntroTextOffset and IntroTextStart share 229168, and IntroTextEnd (229392) equals
        // ShopTextOffset, so the two ranges touch.
        values[22] = Offset("IntroTextStart", 229168, "Text");
        values[23] = Offset("IntroTextEnd", 229392, "Text");
        values[24] = Offset("ShopTextOffset", 229392, "Text");
        values[25] = Offset("ShopTextPtrAdd", 196624, "Text");
        values[26] = Count("ShopTextCount", 38, "Text");
        values[27] = Offset("ShopTextStart", 229468, "Text");
        values[28] = Offset("ShopTextEnd", 230160, "Text");
        values[29] = Offset("StatusMenuTextOffset", 230672, "Text");
        values[30] = Offset("StatusMenuTextPtrAdd", 196624, "Text");
        values[31] = Count("StatusMenuTextCount", 64, "Text");
        values[32] = Offset("StatusMenuTextStart", 230800, "Text");
        values[33] = Offset("StatusMenuTextEnd", 232832, "Text");
        values[34] = Offset("StoryTextOffset", 223248, "Text");
        values[35] = Offset("StoryTextPtrAdd", 180240, "Text");
        values[36] = Count("StoryTextCount", 25, "Text");
        values[37] = Offset("StoryTextStart", 223298, "Text");
        values[38] = Offset("StoryTextEnd", 224784, "Text");
        // PrologueLastPageOffset equals StoryTextEnd (224784), and EpilogueLastPageOffset is the
        // byte right after it.
        values[39] = Offset("PrologueLastPageOffset", 224784, "Text");
        values[40] = Offset("EpilogueLastPageOffset", 224785, "Text");
        values[41] = Offset("CreditTextPtrOffset", 228112, "Text");
        values[42] = Offset("CreditTextPtrAdd", 180240, "Text");
        values[43] = Count("CreditTextCount", 4, "Text");
        values[44] = Offset("CreditTextStart", 228120, "Text");
        values[45] = Offset("CreditTextEnd", 228254, "Text");
        values[46] = Offset("NasirCrcOffset", 249840, "Text");
        values[47] = Offset("NewPartyClassIncOffset", 236874, "Party Setup");
        values[48] = Offset("NewPartyClassCountOffset", 236876, "Party Setup");
        values[49] = Offset("PtyGenOffset", 237758, "Party Setup");
        values[50] = Offset("ClassOffset", 12368, "Classes");
        values[51] = Count("ClassBytes", 16, "Classes");
        values[52] = Offset("Bank00BaseOffset", 16, "Classes");
        values[53] = Offset("HitPctIncreaseOffset", 187884, "Classes");
        values[54] = Offset("MagDefIncreaseOffset", 187896, "Classes");
        values[55] = Offset("LevelUpOffset", 184484, "Classes");
        values[56] = Offset("LevelUpBankAddress", 37012, "Classes");
        // LevelUpGroupCount × LevelUpLevelCount × LevelUpRecordWidth = 6 × 49 × 2 = 588, and
        // 184484 + 588 = 185072, which is the FiendDrawTable value further down.
        values[57] = Count("LevelUpGroupCount", 6, "Classes");
        values[58] = Count("LevelUpLevelCount", 49, "Classes");
        values[59] = Count("LevelUpRecordWidth", 2, "Classes");
        values[60] = Offset("LevelUpClassMapOffset", 187908, "Classes");
        values[61] = Offset("ExpOffset", 184336, "Classes");
        values[62] = Offset("MapmanGraphicOffset", 36880, "Classes");
        values[63] = Offset("MapmanPaletteOffset", 944, "Classes");
        values[64] = Offset("CharBattlePaletteAssignment2", 257204, "Classes");
        values[65] = Offset("StartingMpOffset", 247782, "Classes");
        values[66] = Offset("MpCapOffset", 187558, "Classes");
        values[67] = Offset("InitialMpClassesRangeMinOffset", 247774, "Classes");
        values[68] = Offset("InitialMpClassesRangeMaxOffset", 247778, "Classes");
        values[69] = Offset("HpMaxOffset", 186806, "Classes");
        values[70] = Offset("StrongHpBonusRangeMinOffset", 187608, "Classes");
        values[71] = Offset("StrongHpBonusRangeMaxOffset", 187610, "Classes");
        values[72] = Offset("BbmaClass1StatsOffset", 186747, "Classes");
        values[73] = Offset("BbmaClass1UnadjOffset", 257747, "Classes");
        values[74] = Offset("BbmaClass1ReadjOffset", 257777, "Classes");
        values[75] = Offset("BbmaClass1HitsOffset", 208336, "Classes");
        values[76] = Offset("BbmaClass2StatsOffset", 186751, "Classes");
        values[77] = Offset("BbmaClass2UnadjOffset", 257751, "Classes");
        values[78] = Offset("BbmaClass2ReadjOffset", 257781, "Classes");
        values[79] = Offset("BbmaClass2HitsOffset", 208340, "Classes");
        values[80] = Offset("HoldMpCodeOffset", 187517, "Classes");
        // Each ship, airship, bridge and canal coordinate entry further down is one byte past the
        // matching visibility entry here, e.g. ShipVisOffset 12304 and CoordShipOffset 12305.
        values[81] = Offset("HoldMpClass1Offset", 187517, "Classes");
        values[82] = Offset("HoldMpClassId2Offset", 187520, "Classes");
        values[83] = Offset("HoldMpClass2Offset", 187521, "Classes");
        values[84] = Offset("CapMpCodeOffset", 187549, "Classes");
        values[85] = Offset("CapMpClassId1Offset", 187550, "Classes");
        values[86] = Offset("CapMpClass1Offset", 187551, "Classes");
        values[87] = Offset("CapMpClassId2Offset", 187554, "Classes");
        values[88] = Offset("CapMpClass2Offset", 187555, "Classes");
        values[89] = Offset("CapMpLimitOffset", 187562, "Classes");
        values[90] = Offset("HasCanoeOffset", 12322, "Starting");
        values[91] = Offset("ShipVisOffset", 12304, "Starting");
        values[92] = Offset("AirshipVisOffset", 12308, "Starting");
        values[93] = Offset("BridgeVisOffset", 12312, "Starting");
        values[94] = Offset("CanalVisOffset", 12316, "Starting");
        values[95] = Offset("BridgeSceneOffset", 12326, "Starting");
        values[96] = Offset("StartingItemsOffset", 12337, "Starting");
        values[97] = Count("StartingItemsCount", 17, "Starting");
        values[98] = Offset("StartingConsumablesOffset", 12358, "Starting");
        values[99] = Count("StartingConsumablesCount", 6, "Starting");
        values[100] = Count("ArmorCount", 40, "Armor");
        values[101] = Offset("ArmorTextOffset", 178072, "Armor");
        values[102] = Offset("ArmorDataOffset", 196944, "Armor");
        values[103] = Count("ArmorDataBytes", 4, "Armor");
        values[104] = Offset("ArmorPermsOffset", 245680, "Armor");
        values[105] = Offset("ArmorPriceOffset", 228504, "Armor");
        values[106] = Offset("ArmorTypeOffset", 244961, "Armor");
        values[107] = Count("WeaponCount", 40, "Weapon");
        values[108] = Offset("WeaponTextOffset", 177992, "Weapon");
        values[109] = Offset("WeaponDataOffset", 196624, "Weapon");
        values[110] = Offset("WeaponPermsOffset", 245600, "Weapon");
        values[111] = Offset("WeaponPriceOffset", 228424, "Weapon");
        // WeaponDataOffset + WeaponCount × WeaponDataBytes = 196624 + 40 × 8 = 196944, which
        // equals ArmorDataOffset; the armor block runs the same way, 196944 + 40 × 4 = 197104,
        // equal to MagicOffset.
        values[112] = Count("WeaponDataBytes", 8, "Weapon");
        values[113] = Offset("WeaponMagicGraphicOffset", 157712, "Weapon");
        values[114] = Count("WeaponMagicGraphicCount", 28, "Weapon");
        values[115] = Count("ItemCount", 27, "Items");
        values[116] = Offset("ItemTextOffset", 177938, "Items");
        values[117] = Count("GoldItemCount", 68, "Items");
        values[118] = Offset("GoldItemTextOffset", 178152, "Items");
        values[119] = Count("PotionCount", 2, "Magic");
        values[120] = Count("MagicCount", 64, "Magic");
        values[121] = Offset("MagicOffset", 197104, "Magic");
        values[122] = Count("MagicBytes", 8, "Magic");
        values[123] = Offset("MagicPriceOffset", 228720, "Magic");
        values[124] = Offset("MagicPermissionsOffset", 240936, "Magic");
        values[125] = Count("OobMagicCount", 13, "Magic");
        values[126] = Count("MgStart", 176, "Magic");
        // The thirteen Mg entries from index 127 to 139 match OobMagicCount and step by 7 bytes
        // from 241418 to 241502; MgHel3 sits before MgHel2 in index order although its offset is
        // the larger, so list position and offset order differ here.
        values[127] = Offset("MgCure", 241418, "Magic");
        values[128] = Offset("MgCur2", 241425, "Magic");
        values[129] = Offset("MgCur3", 241432, "Magic");
        values[130] = Offset("MgCur4", 241439, "Magic");
        values[131] = Offset("MgHeal", 241446, "Magic");
        values[132] = Offset("MgHel3", 241460, "Magic");
        values[133] = Offset("MgHel2", 241453, "Magic");
        values[134] = Offset("MgPure", 241467, "Magic");
        values[135] = Offset("MgLife", 241474, "Magic");
        values[136] = Offset("MgLif2", 241481, "Magic");
        values[137] = Offset("MgWarp", 241488, "Magic");
        values[138] = Offset("MgSoft", 241495, "Magic");
        values[139] = Offset("MgExit", 241502, "Magic");
        // The fourteen MgRange entries that follow form seven Min/Max pairs, matching
        // OobMagicRangeCount; in most pairs the Min value is numerically above the Max value.
        values[140] = Count("OobMagicRangeCount", 7, "Magic");
        values[141] = Offset("MgRangeMinCure", 241521, "Magic");
        values[142] = Offset("MgRangeMaxCure", 241519, "Magic");
        values[143] = Offset("MgRangeMinCur2", 241529, "Magic");
        values[144] = Offset("MgRangeMaxCur2", 241527, "Magic");
        values[145] = Offset("MgRangeMinCur3", 241537, "Magic");
        values[146] = Offset("MgRangeMaxCur3", 241535, "Magic");
        values[147] = Offset("MgRangeMinCurep", 242482, "Magic");
        // Both Curep entries hold the same offset, 242482, so a change meant for one end of this
        // range affects both settings unless one is edited on its own.
        values[148] = Offset("MgRangeMaxCurep", 242482, "Magic");
        values[149] = Offset("MgRangeMinHeal", 241650, "Magic");
        values[150] = Offset("MgRangeMaxHeal", 241647, "Magic");
        values[151] = Offset("MgRangeMinHel2", 241659, "Magic");
        values[152] = Offset("MgRangeMaxHel2", 241656, "Magic");
        values[153] = Offset("MgRangeMinHel3", 241668, "Magic");
        values[154] = Offset("MgRangeMaxHel3", 241665, "Magic");
        values[155] = Offset("MagicTextOffset", 178288, "Magic");
        // Filed under Magic, though AttackOffset + AttackCount × AttackBytes = 197632 + 26 × 8 =
        // 197840 gives exactly this value.
        values[156] = Offset("BattleMessageOffset", 197840, "Magic");
        values[157] = Offset("BattleChrOffset", 151568, "Battle");
        values[158] = Offset("Bank09Data2Offset", 155664, "Battle");
        values[159] = Offset("BattlePaletteOffset", 256949, "Battle");
        values[160] = Offset("FingerGraphicOffset", 159504, "Battle");
        values[161] = Offset("BattleFormationOffset", 184317, "Battle");
        values[162] = Offset("BattlePaletteAssignment", 204876, "Battle");
        values[163] = Count("AttackCount", 26, "Battle");
        values[164] = Offset("AttackOffset", 197632, "Battle");
        values[165] = Count("AttackBytes", 8, "Battle");
        values[166] = Offset("AttackTextOffset", 177680, "Battle");
        values[167] = Offset("AttackTextPtrAdd", 131088, "Battle");
        values[168] = Offset("AttackTextStart", 177732, "Battle");
        values[169] = Offset("AttackTextEnd", 177909, "Battle");
        values[170] = Offset("BinBattleFormationsOffset", 181264, "Battle");
        values[171] = Offset("BinEnemyNamesOffset", 185584, "Battle");
        values[172] = Offset("BattleDomainOffset", 180240, "Battle");
        values[173] = Offset("BattleProbabilityOffset", 247196, "Battle");
        values[174] = Offset("MapBattleRateOffset", 183312, "Battle");
        values[175] = Count("BattlePatternTableCount", 16, "Battle");
        values[176] = Offset("BattleBackdropAssignmentOffset", 13072, "Battle");
        values[177] = Offset("BattleBackdropPaletteOffset", 12816, "Battle");
        values[178] = Count("BattleBackdropCount", 16, "Battle");
        values[179] = Offset("BattlePatternTableOffset", 114704, "Battle");
        // BattleOffset equals BinBattleFormationsOffset (181264); adding BattleCount ×
        // BattleBytes, 128 × 16 = 2048, gives 183312, the MapBattleRateOffset value.
        values[180] = Offset("BattleOffset", 181264, "Battle");
        values[181] = Count("BattleBytes", 16, "Battle");
        values[182] = Count("BattleCount", 128, "Battle");
        values[183] = Offset("BattleEnemyPaletteOffset", 200496, "Battle");
        values[184] = Offset("FiendDrawTable", 185072, "Battle");
        values[185] = Offset("FiendPaletteTable", 185136, "Battle");
        values[186] = Offset("FiendDrawShift", 80, "Battle");
        values[187] = Offset("ChaosDrawTable", 185392, "Battle");
        values[188] = Offset("ChaosPaletteTable", 185560, "Battle");
        values[189] = Count("EnemyCount", 128, "Enemies");
        // EnemyTextOffset equals BinEnemyNamesOffset (185584), and EnemyTextPtrAdd shares 147472
        // with BattleMessageTextPtrAdd and ShopChrOffset.
        values[190] = Offset("EnemyTextOffset", 185584, "Enemies");
        values[191] = Offset("EnemyTextPtrAdd", 147472, "Enemies");
        // EnemyOffset + EnemyCount × EnemyBytes = 197936 + 128 × 20 = 200496, which equals
        // BattleEnemyPaletteOffset.
        values[192] = Offset("EnemyOffset", 197936, "Enemies");
        values[193] = Count("EnemyBytes", 20, "Enemies");
        values[194] = Offset("AiOffset", 200752, "Enemies");
        values[195] = Count("AiBytes", 16, "Enemies");
        values[196] = Count("AiCount", 44, "Enemies");
        values[197] = Offset("MapPaletteOffset", 8208, "Map/Tileset/Overworld");
        values[198] = Offset("MapTilesetAssignment", 11472, "Map/Tileset/Overworld");
        values[199] = Offset("TilesetPatternTableOffset", 49168, "Map/Tileset/Overworld");
        values[200] = Offset("TilesetPatternTableAssignment", 4112, "Map/Tileset/Overworld");
        values[201] = Offset("TilesetPaletteAssignment", 1040, "Map/Tileset/Overworld");
        values[202] = Offset("TilesetTileData", 2064, "Map/Tileset/Overworld");
        values[203] = Offset("OverworldPaletteOffset", 912, "Map/Tileset/Overworld");
        values[204] = Offset("OverworldPaletteAssignment", 784, "Map/Tileset/Overworld");
        values[205] = Offset("ShipGraphicOffset", 40528, "Map/Tileset/Overworld");
        values[206] = Offset("AirshipGraphicOffset", 40848, "Map/Tileset/Overworld");
        values[207] = Offset("BridgeGraphicOffset", 40016, "Map/Tileset/Overworld");
        values[208] = Offset("CanalGraphicOffset", 40080, "Map/Tileset/Overworld");
        values[209] = Offset("OverworldObjectChrOffset", 39952, "Map/Tileset/Overworld");
        values[210] = Offset("OverworldPatternTableOffset", 32784, "Map/Tileset/Overworld");
        values[211] = Offset("OverworldPatternTableAssignment", 272, "Map/Tileset/Overworld");
        values[212] = Offset("OverworldTileData", 16, "Map/Tileset/Overworld");
        values[213] = Offset("MapSpritePatternTableOffset", 41488, "Map/Tileset/Overworld");
        values[214] = Count("MapSpritePatternTableCount", 30, "Map/Tileset/Overworld");
        values[215] = Offset("OverworldMapOffset", 16400, "Map/Tileset/Overworld");
        // The only negative value in the table, matching the n × BankSize + Bank00BaseOffset
        // pattern with n = −1: −16384 + 16 = −16368. Code that reads Offset entries must not
        // assume they are non-negative.
        values[216] = Offset("OverworldMapPtrAdd", -16368, "Map/Tileset/Overworld");
        values[217] = Offset("OverworldMapStart", 16912, "Map/Tileset/Overworld");
        values[218] = Offset("OverworldMapEnd", 32592, "Map/Tileset/Overworld");
        values[219] = Offset("OverworldMapDataOffset2", 24592, "Map/Tileset/Overworld");
        values[220] = Offset("MapOffset", 65552, "Map/Tileset/Overworld");
        // MapOffset and MapPtrAdd share 65552, which is 4 × 16384 + 16; MapEnd (114704) equals
        // BattlePatternTableOffset.
        values[221] = Offset("MapPtrAdd", 65552, "Map/Tileset/Overworld");
        values[222] = Offset("MapStart", 65680, "Map/Tileset/Overworld");
        values[223] = Offset("MapEnd", 114704, "Map/Tileset/Overworld");
        // Bank base entries follow bank number × BankSize + Bank00BaseOffset: 5 × 16384 + 16 =
        // 81936 and 6 × 16384 + 16 = 98320.
        values[224] = Offset("Bank05BaseOffset", 81936, "Map/Tileset/Overworld");
        values[225] = Offset("Bank06BaseOffset", 98320, "Map/Tileset/Overworld");
        values[226] = Count("MapCount", 61, "Map/Tileset/Overworld");
        values[227] = Offset("CoordStartingOffset", 12320, "Coordinates/Misc");
        values[228] = Offset("CoordShipOffset", 12305, "Coordinates/Misc");
        values[229] = Offset("CoordAirshipOffset", 12309, "Coordinates/Misc");
        values[230] = Offset("CoordBridgeOffset", 12313, "Coordinates/Misc");
        values[231] = Offset("CoordCanalOffset", 12317, "Coordinates/Misc");
        // Matches the five Coord entries at indices 227 to 231 directly above; adding or removing
        // one of them without updating this count leaves the two out of step.
        values[232] = Count("MiscCoordOffsetCount", 5, "Coordinates/Misc");
        values[233] = Offset("OwBattleRateLandOffset", 247054, "Coordinates/Misc");
        values[234] = Offset("OwBattleRateSeaOffset", 247062, "Coordinates/Misc");
        values[235] = Count("MapSpriteCount", 16, "Sprites/Teleports/Treasure");
        values[236] = Offset("MapSpritePicAssignment", 11792, "Sprites/Teleports/Treasure");
        values[237] = Offset("MapSpriteOffset", 13328, "Sprites/Teleports/Treasure");
        values[238] = Count("SpriteCount", 208, "Sprites/Teleports/Treasure");
        values[239] = Count("MapSpriteGraphicCount", 30, "Sprites/Teleports/Treasure");
        values[240] = Count("OnTeleportCount", 32, "Sprites/Teleports/Treasure");
        values[241] = Offset("OnTeleportOffset", 11280, "Sprites/Teleports/Treasure");
        values[242] = Count("NoTeleportCount", 16, "Sprites/Teleports/Treasure");
        values[243] = Offset("NoTeleportOffset", 11376, "Sprites/Teleports/Treasure");
        values[244] = Count("NnTeleportCount", 64, "Sprites/Teleports/Treasure");
        values[245] = Offset("NnTeleportOffset", 11536, "Sprites/Teleports/Treasure");
        values[246] = Offset("TreasureOffset", 12560, "Sprites/Teleports/Treasure");
        values[247] = Count("TreasureCount", 256, "Sprites/Teleports/Treasure");
        values[248] = Count("TilesetCount", 8, "Sprites/Teleports/Treasure");
        values[249] = Count("SpecialCount", 13, "Sprites/Teleports/Treasure");
        values[250] = Offset("ItemPriceOffset", 228370, "Sprites/Teleports/Treasure");
        values[251] = Offset("ShopOffset", 230162, "Shop");
        values[252] = Offset("ShopPtrAdd", 196624, "Shop");
        values[253] = Offset("ShopStart", 230302, "Shop");
        values[254] = Offset("ShopEnd", 230544, "Shop");
        values[255] = Offset("ShopMaxDataLength", 65536, "Shop");
        // Equals the 70 labels built by DefaultShopLabels.CreateDefaults, so the label list and
        // this count agree by index.
        values[256] = Count("ShopCount", 70, "Shop");
        values[257] = Offset("StartingGoldOffset", 12332, "Shop");
        values[258] = Offset("GoldItemPriceOffset", 228584, "Shop");
        values[259] = Offset("TalkRoutinePtrTableOffset", 233699, "Sprite Dialogue");
        values[260] = Count("TalkRoutinePtrTableBytes", 2, "Sprite Dialogue");
        values[261] = Offset("TalkRoutinePtrTablePtrAdd", 196624, "Sprite Dialogue");
        values[262] = Offset("TalkRoutineDataOffset", 234981, "Sprite Dialogue");
        values[263] = Count("TalkRoutineDataBytes", 4, "Sprite Dialogue");
        // Both talk entries use the Count kind though their numbers are above the one-byte range,
        // so anything grouping entries by Kind treats them as counts.
        values[264] = Count("TalkFanfareValue", 32230, "Sprite Dialogue");
        values[265] = Count("NoTalkSndValue", 60138, "Sprite Dialogue");
        values[266] = Offset("MenuChrOffset", 149520, "Graphics");
        values[267] = Offset("MenuWindowColorOffset", 256826, "Graphics");
        values[268] = Offset("BattleWindowColorOffset", 256830, "Graphics");
        values[269] = Offset("WindowGreyColorOffset", 256840, "Graphics");
        values[270] = Offset("WindowWhiteColorOffset", 256845, "Graphics");
        values[271] = Offset("ShopChrOffset", 147472, "Graphics");
        values[272] = Offset("ShopkeeperImageOffset", 240812, "Graphics");
        values[273] = Offset("ShopBoxPaletteOffset", 256900, "Graphics");
        values[274] = Offset("OrbChrOffset", 226832, "Graphics");
        values[275] = Offset("LitOrbPaletteOffset", 241032, "Graphics");
        values[276] = Offset("EndingChrOffset", 190480, "Graphics");
        values[277] = Offset("EndingNametableOffset", 192528, "Graphics");
        values[278] = Offset("BridgeChrOffset", 193552, "Graphics");
        values[279] = Offset("BridgeNametableOffset", 195600, "Graphics");
        values[280] = Offset("BridgePaletteOffset", 229136, "Graphics");
        values[281] = Offset("EndingPaletteOffset", 229152, "Graphics");
        values[282] = Offset("StorySecondaryAttribOffset", 227983, "Graphics");
        values[283] = Offset("MinimapNametableOffset", 159760, "Graphics");
        values[284] = Offset("MinimapCrestChrOffset", 160784, "Graphics");
        values[285] = Offset("MinimapTitleChrOffset", 161552, "Graphics");
        values[286] = Offset("MinimapTitlePlacementOffset", 162714, "Graphics");
        values[287] = Offset("MinimapCrestPlacementOffset", 163065, "Graphics");
        values[288] = Offset("MinimapSpriteChrOffset", 163600, "Graphics");
        values[289] = Offset("MinimapPaletteOffset", 163632, "Graphics");
        values[290] = Offset("MinimapTilesetOffset", 163728, "Graphics");
        values[291] = Offset("MinigameChrOffset", 220688, "Graphics");
        values[292] = Offset("MinigameBackColorOffset", 224933, "Graphics");
        values[293] = Offset("MinigameNumberColorOffset", 224938, "Graphics");
        // Every slot from 0 to Capacity − 1 was assigned above, so the returned list holds no
        // default elements.
        return result;
    }
}
