/*
 * Describes the pictures the graphics editor offers as GraphicRegion records that name the ROM
 * values for each picture's tiles, palette colours and screen layout, rather than holding the
 * data. Each record also names the save targets its edits are written back to, and the frames that
 * group tiles into shapes. CreateDefaults builds the nine fixed pictures and
 * CreateOverworldObjects the six vehicles and map objects. CreateShops builds the eight shop
 * pictures plus the title and gold boxes; it is the only method that needs the ROM, because it
 * reads the shopkeeper layout bytes. Every call builds new objects, and CreateFont is also called
 * to supply the orbs' unlit palette and the whole shop box region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleVel.Types;

namespace DraleVel.Models;

/// <summary>
/// The pictures the graphics editor offers by default: where each one's tiles are, which palettes colour it, and how its frames are laid out.
/// </summary>
public static class DefaultGraphicRegions
{
    /// <summary>
    /// Keys identify regions. BridgeKey names both the bridge story screen from CreateDefaults and
    /// the bridge map object from CreateOverworldObjects, which come back in separate lists.
    /// </summary>
    public const string FontKey = "font";
    public const string OrbsKey = "orbs";
    public const string CursorKey = "cursor";
    public const string HitSparksKey = "hitsparks";
    public const string BridgeKey = "bridge";
    public const string EndingKey = "ending";
    public const string MinimapKey = "minimap";
    public const string MinimapMarkersKey = "minimapmarkers";
    public const string MinigameKey = "minigame";

    /// <summary>
    /// The 48 crest tiles and 40 title tiles make the minimap region's 88 tiles: crests are tiles
    /// 0-47 and the title is tiles 48-87.
    /// </summary>
    public const int MinimapCrestTiles = 48;
    public const int MinimapTitleTiles = 40;
    /// <summary>
    /// Sixteen pieces of four tiles each give the minigame region's 64 tiles.
    /// </summary>
    public const int MinigamePieces = 16;

    /// <summary>The orb tiles start at character $60.</summary>
    private const int OrbFirstTile = 0x60;
    /// <summary>The first tile of the battle objects: the cursor, then the hit sparks.</summary>
    private const int BattleObjectFirstTile = 0xF0;

    /// <summary>
    /// Eight shop types of 14 tiles fill tiles 0-111, so Caravan (type 7) starts at 98 ($62).
    /// ShopImageSize 10 gives the 10x10 picture, which is why CreateShops reads 100 layout bytes.
    /// </summary>
    public const string ShopBoxesKey = "shopboxes";
    public const int ShopTilesPerType = 14;
    public const int ShopImageSize = 10;
    /// <summary>
    /// Subtracting this from an overworld tile number gives its ChrTileOffset from
    /// OverworldObjectChrOffset (the ship at $20 becomes 16). It also shifts every overworld sprite
    /// palette ByteOffset by 16.
    /// </summary>
    private const int OverworldObjectFirstTile = 0x10;

    /// <summary>The eight shop types, in the order of their tiles.</summary>
    public static readonly string[] ShopTypeNames =
    [
        "Weapon", "Armor", "White Magic", "Black Magic", "Clinic", "Inn", "Item", "Caravan"
    ];

    /// <summary>
    /// Builds a new list on each call, in the order shown. Overworld objects and shops are left out
    /// and come from their own methods.
    /// </summary>
    public static List<GraphicRegion> CreateDefaults() =>
    [
        CreateFont(),
        CreateOrbs(),
        CreateCursor(),
        CreateHitSparks(),
        CreateBridgeScene(),
        CreateEndingScene(),
        CreateMinimap(),
        CreateMinimapMarkers(),
        CreateMinigame(),
    ];

    /// <summary>
    /// The B+Select map: the crests (tiles 0-47) and the title (48-87), in the minimap's four palettes.
    /// </summary>
    public static GraphicRegion CreateMinimap()
    {
        // One backdrop entry, with no ByteOffset of its own, is shared by all four palette
        // variants.
        var backdrop = new GraphicPaletteEntry("Backdrop - the sea, and the screen around the map", "MinimapPaletteOffset", 0x0F);
        // Colours 1-3 of each palette are read from MinimapPaletteOffset at palette*4+slot, so
        // palette 2's Colour 3 is byte 11. Bytes 0, 4, 8 and 12 get no per-palette entry; the
        // shared backdrop stands in for them.
        GraphicPaletteVariant Palette(int palette) =>
            new($"Palette {palette}", new[] { backdrop }.Concat(Enumerable.Range(1, 3)
                .Select(slot => new GraphicPaletteEntry($"Colour {slot}", "MinimapPaletteOffset", 0x0F) { ByteOffset = palette * 4 + slot })).ToList());

        // The 88 tiles come from two CHR runs: the first 48 from MinimapCrestChrOffset and the 40
        // in MoreChr from MinimapTitleChrOffset. ChrSaveTargets and Placements both list crest
        // before title, matching tile numbers 0-47 then 48-87.
        return new GraphicRegion()
        {
            Key = MinimapKey,
            DisplayName = "B+Select Map",
            Description = "The world map shown by B+Select, drawn from World Map. The crests (tiles 0-47) and title (48-87) are copied over squares of that picture, so each needs a square of open sea - Move Tile to Square picks another.",
            ChrOffsetName = "MinimapCrestChrOffset",
            TileCount = MinimapCrestTiles + MinimapTitleTiles,
            MoreChr = [new GraphicChrRun("MinimapTitleChrOffset", MinimapTitleTiles)],
            SheetColumns = 8,
            ChrSaveTargets = [nameof(InjectSave.MinimapCrestChr), nameof(InjectSave.MinimapTitleChr)],
            PaletteVariants = [Palette(0), Palette(1), Palette(2), Palette(3)],
            ExportName = "B+Select Map",
            Screen = new GraphicScreen
            {
                NametableOffsetName = "MinimapNametableOffset",
                NametableSaveTarget = nameof(InjectSave.MinimapNametable),
                // Crests first, then the title.
                Placements =
                [
                    new("Crest", "MinimapCrestPlacementOffset", MinimapCrestTiles, nameof(InjectSave.MinimapCrestPlacement)),
                    new("Title", "MinimapTitlePlacementOffset", MinimapTitleTiles, nameof(InjectSave.MinimapTitlePlacement))
                ]
            }
        };
    }

    /// <summary>The party marker and the town and dungeon markers, whose colours the game changes as it draws them.</summary>
    static GraphicRegion CreateMinimapMarkers()
    {
        // Entries here carry no offset name, so each palette holds just the values passed in. The
        // two samples differ only in colours 1 and 2.
        GraphicPaletteVariant Sample(string name, byte here, byte marker) => new(name,
        [
            new GraphicPaletteEntry("Transparent - the map shows through", null, 0x0F) { IsTransparent = true },
            new GraphicPaletteEntry("Colour 1 - \"you are here\", flashing black and tan", null, here),
            new GraphicPaletteEntry("Colour 2 - towns and dungeons, cycling grey, white and black", null, marker),
            new GraphicPaletteEntry("Colour 3 - not set by this screen", null, 0x0F)
        ]);

        // FirstTileIndex $80 with two tiles gives exactly tiles $80 and $81, the two markers the
        // description names.
        return new()
        {
            Key = MinimapMarkersKey,
            DisplayName = "B+Select Map Markers",
            Description = "Tile $80 marks where the party is; tile $81 marks each town and dungeon on the map. They flash as the game changes their colours, so these colours are only samples.",
            ChrOffsetName = "MinimapSpriteChrOffset",
            TileCount = 2,
            SheetColumns = 2,
            FirstTileIndex = 0x80,
            ChrSaveTargets = [nameof(InjectSave.MinimapSpriteChr)],
            PaletteVariants =
            [
                Sample("Bright (sample)", 0x37, 0x20),
                Sample("Dark (sample)", 0x0F, 0x00)
            ],
            ExportName = "B+Select Map Markers"
        };
    }

    /// <summary>
    /// The ship minigame's sixteen pieces, four tiles each. Every piece is drawn on the blank piece's back, so painting the blank piece reshapes them all.
    /// </summary>
    public static GraphicRegion CreateMinigame()
    {
        // A piece is tiles piece*4 through piece*4+3 in a frame two wide, so piece 5 is tiles
        // 20-23 in two rows of two.
        GraphicFrame Piece(string name, int piece) =>
            new(name, Enumerable.Range(piece * 4, 4).Select(tile => new GraphicFrameCell(tile)).ToList(), 2);

        // SharedHighPlaneTiles is 4, one piece's worth, matching the blank piece. The frames are
        // the blank piece 0 followed by pieces 1-15 named by number, shown four to a row as the
        // 4x4 puzzle. Only colours 2 and 3 name ROM offsets.
        return new()
        {
            Key = MinigameKey,
            DisplayName = "Ship Minigame",
            Description = "The sliding puzzle (on the ship, hold A and press B 55 times). Every piece is drawn on the blank piece's back, so painting the blank piece reshapes them all; elsewhere colours 2 and 3 go inside the back, transparent and colour 1 outside it.",
            ChrOffsetName = "MinigameChrOffset",
            TileCount = MinigamePieces * 4,
            SharedHighPlaneTiles = 4,
            ChrSaveTargets = [nameof(InjectSave.MinigameChr)],
            PaletteVariants = [new("Sprite palette 0",
            [
                new GraphicPaletteEntry("Transparent - the puzzle box shows through", null, 0x0F) { IsTransparent = true },
                new GraphicPaletteEntry("Colour 1 - not set by this screen; no stock piece uses it", null, 0x0F),
                new GraphicPaletteEntry("Colour 2 - the numbers", "MinigameNumberColorOffset", 0x0F),
                new GraphicPaletteEntry("Colour 3 - the backs, which flash once the puzzle is solved", "MinigameBackColorOffset", 0x0F)
            ])],
            Frames = [Piece("Blank (the back)", 0), .. Enumerable.Range(1, MinigamePieces - 1).Select(piece => Piece($"{piece}", piece))],
            FrameColumns = 4,
            ExportName = "Ship Minigame"
        };
    }

    /// <summary>
    /// The prefix "Bridge" makes CreateStoryScreen use BridgeChrOffset, BridgeNametableOffset and
    /// BridgePaletteOffset, and the save targets BridgeChr and BridgeNametable.
    /// </summary>
    static GraphicRegion CreateBridgeScene() => CreateStoryScreen(BridgeKey, "Bridge Scene", "Bridge",
        "Shown after the bridge is built, behind the prologue and the credits, and behind the ship minigame.");

    /// <summary>
    /// Same as the bridge scene with the prefix "Ending", giving EndingChrOffset,
    /// EndingNametableOffset, EndingPaletteOffset, EndingChr and EndingNametable.
    /// </summary>
    static GraphicRegion CreateEndingScene() => CreateStoryScreen(EndingKey, "Ending Scene", "Ending",
        "Shown after Chaos is defeated, behind the epilogue.");

    /// <summary>
    /// Most offset names and save targets here are built by joining the prefix to a fixed suffix,
    /// so unlike nameof targets they are not checked at compile time. Both screens name the same
    /// MenuChrOffset font and the same StorySecondaryAttribOffset. The Palette local function is
    /// declared after the return, which C# allows; it captures backdrop and prefix.
    /// </summary>
    static GraphicRegion CreateStoryScreen(string key, string displayName, string prefix, string shownWhen)
    {
        // One backdrop entry with no offset name is shared by all four palettes.
        var backdrop = new GraphicPaletteEntry("Backdrop (screen colour)", null, 0x0F);
        // The screen's 128 tiles start at tile 0.
        return new GraphicRegion()
        {
            Key = key,
            DisplayName = displayName,
            Description = shownWhen + " The story box is drawn in palette 3, and in palette 0 while its shutters close. The top half's palette areas are shared by both story screens.",
            ChrOffsetName = prefix + "ChrOffset",
            TileCount = 128,
            FirstTileIndex = 0,
            ChrSaveTargets = [prefix + "Chr"],
            PaletteVariants = [Palette(0), Palette(1), Palette(2), Palette(3)],
            ExportName = displayName,
            Screen = new GraphicScreen
            {
                NametableOffsetName = prefix + "NametableOffset",
                NametableSaveTarget = prefix + "Nametable",
                FontChrOffsetName = "MenuChrOffset",
                StoryAttributeOffsetName = "StorySecondaryAttribOffset",
                StoryAttributeSaveTarget = nameof(InjectSave.StorySecondaryAttrib)
            }
        };

        // Uses the minimap's layout: byte palette*4+slot from the prefix's palette offset. Ending
        // palette 3's Colour 1, for example, is byte 13 of EndingPaletteOffset.
        GraphicPaletteVariant Palette(int palette) =>
            new($"Palette {palette}", new[] { backdrop }.Concat(Enumerable.Range(1, 3)
                .Select(slot => new GraphicPaletteEntry($"Colour {slot}", prefix + "PaletteOffset", 0x0F) { ByteOffset = palette * 4 + slot })).ToList());
    }

    /// <summary>
    /// The orb box: the four lit orbs share one palette, and the unlit orb (tile $76) is drawn in the window colours.
    /// </summary>
    static GraphicRegion CreateOrbs()
    {
        // Lit() uses a slot number directly as its ByteOffset from LitOrbPaletteOffset, so grey,
        // tan and white are bytes 1, 2 and 3.
        const int Grey = 1, Tan = 2, White = 3; // The palette's slots 1-3; slot 0 is the backdrop.

        // An orb is four tiles two wide. The variant indexes PaletteVariants below: 0 is Lit and 1
        // is Unlit.
        GraphicFrame Orb(string name, int firstTile, int variant) =>
            Tiles(name, firstTile, 4, 2) with { PaletteVariant = variant };

        // Unused(0x7A, 6, 3) is named "Unused $7A-$7F" and laid out three wide in two rows. Unused
        // frames always take the Lit palette.
        GraphicFrame Unused(int firstTile, int count, int width) =>
            Tiles($"Unused ${firstTile:X2}-${firstTile + count - 1:X2}", firstTile, count, width) with { PaletteVariant = 0 };

        // Takes absolute tile numbers and subtracts OrbFirstTile to get region cells, so Fire at
        // $64 becomes cells 4-7.
        GraphicFrame Tiles(string name, int firstTile, int count, int width) =>
            new(name, Enumerable.Range(firstTile - OrbFirstTile, count).Select(tile => new GraphicFrameCell(tile)).ToList(), width);

        GraphicPaletteEntry Lit(int slot) =>
            new($"Colour {slot}", "LitOrbPaletteOffset", 0x0F) { ByteOffset = slot };

        // The 32 tiles cover $60-$7F, and the frames use each tile once: 4 unused, four lit orbs
        // of 4, 2 unused, the unlit orb's 4, then 6 unused. The Unlit variant is the font's Menus
        // palette renamed, so it follows the menu window colours.
        return new()
        {
            Key = OrbsKey,
            DisplayName = "Status Screen Orbs",
            Description = "The orb box on the main menu. All four lit orbs share one palette; an unlit orb is drawn in the window colours. The unused frames are tiles the orb box doesn't draw.",
            ChrOffsetName = "OrbChrOffset",
            TileCount = 32,
            SheetColumns = 8,
            FirstTileIndex = OrbFirstTile,
            ChrSaveTargets = [nameof(InjectSave.OrbChr)],
            PaletteVariants =
            [
                new("Lit", new[] { new GraphicPaletteEntry("Backdrop (screen colour)", null, 0x0F), Lit(Grey), Lit(Tan), Lit(White) }),
                CreateFont().PaletteVariants[0] with { Name = "Unlit" }
            ],
            Frames =
            [
                Unused(0x60, 4, 2), Orb("Fire", 0x64, 0), Orb("Water", 0x68, 0), Orb("Air", 0x6C, 0),
                Orb("Earth", 0x70, 0), Unused(0x74, 2, 2), Orb("Unlit", 0x76, 1), Unused(0x7A, 6, 3)
            ],
            ExportName = "Status Screen Orbs"
        };
    }

    /// <summary>
    /// The pointing finger: the four battle object tiles from $F0.
    /// </summary>
    public static GraphicRegion CreateCursor()
    {
        // 12 + slot selects the fourth four-byte group at BattlePaletteOffset, matching the
        // variant's name: Colour 1 is byte 13 and Colour 3 is byte 15.
        GraphicPaletteEntry Slot(int slot) =>
            new($"Colour {slot}", "BattlePaletteOffset", 0x0F) { ByteOffset = 12 + slot };

        // Four tiles from FingerGraphicOffset, numbered $F0-$F3. The hit sparks share this offset
        // and save target and start four tiles later.
        return new()
        {
            Key = CursorKey,
            DisplayName = "Cursor",
            Description = "The pointing finger, in every menu and in battle. Its colours are also Classes' battle palette group 4.",
            ChrOffsetName = "FingerGraphicOffset",
            TileCount = 4,
            SheetColumns = 2,
            FirstTileIndex = BattleObjectFirstTile,
            ChrSaveTargets = [nameof(InjectSave.Bank09ChrData2)],
            PaletteVariants = [new("Sprite palette 3",
            [
                new GraphicPaletteEntry("Transparent - the screen shows through", null, 0x0F) { IsTransparent = true },
                Slot(1), Slot(2), Slot(3)
            ])]
        };
    }

    /// <summary>
    /// Hit effects, drawn over a target when it's attacked: three sprites of four tiles from $F4.
    /// </summary>
    static GraphicRegion CreateHitSparks()
    {
        // Cells are region-relative, so Spark 2 from 4 covers tiles $F8-$FB as two rows of two.
        GraphicFrame Spark(string name, int first) => new(name,
        [
            new GraphicFrameCell(first), new GraphicFrameCell(first + 1),
            new GraphicFrameCell(first + 2), new GraphicFrameCell(first + 3)
        ], 2);

        // Only shade 3 differs between samples. The value 0x30 both sets the colour and selects
        // the spell label; any other value gets the darker-step label.
        GraphicPaletteVariant Sample(string name, byte shade3) => new(name,
        [
            new GraphicPaletteEntry("Transparent - the enemy shows through", null, 0x0F) { IsTransparent = true },
            new GraphicPaletteEntry("Shade 1 - the attack's colour", null, 0x28),
            new GraphicPaletteEntry("Shade 2 - one step darker", null, 0x18),
            new GraphicPaletteEntry(shade3 == 0x30 ? "Shade 3 - always white for a spell" : "Shade 3 - two steps darker", null, shade3)
        ]);

        // ChrTileOffset 4 skips the cursor's four tiles at FingerGraphicOffset, so the 12 tiles
        // here are $F4-$FF, the rest of the battle object tiles.
        return new GraphicRegion()
        {
            Key = HitSparksKey,
            DisplayName = "Hit Sparks",
            Description = "Drawn over an enemy when it's attacked, picked at random. They take the colour of the weapon or spell used, so these colours are only samples.",
            ChrOffsetName = "FingerGraphicOffset",
            ChrTileOffset = 4,
            TileCount = 12,
            SheetColumns = 4,
            FirstTileIndex = 0xF4,
            ChrSaveTargets = [nameof(InjectSave.Bank09ChrData2)],
            PaletteVariants = [Sample("Weapon (sample)", 0x08), Sample("Spell (sample)", 0x30)],
            Frames =
            [
                Spark("Spark 1", 0),
                Spark("Spark 2", 4),
                Spark("Spark 3", 8)
            ],
            ExportName = "Hit Sparks"
        };
    }

    /// <summary>
    /// The overworld's vehicles and the objects drawn over the map.
    /// </summary>
    public static List<GraphicRegion> CreateOverworldObjects() =>
    [
        CreateVehicle("ship", "Ship", 0x20, "The docked ship, and the ship while sailing."),
        CreateVehicle("airship", "Airship", 0x38, "The landed airship, and the airship while flying."),
        CreateOverworldObject("airshipshadow", "Airship Shadow", 0x10, "Drawn under the airship while it flies."),
        CreateVehicle("canoe", "Canoe", 0x50, "Drawn while the party paddles a river; there's no docked canoe."),
        CreateOverworldObject(BridgeKey, "Bridge", 0x14, "Drawn over the map once the bridge is built."),
        CreateOverworldObject("canal", "Canal", 0x18, "Drawn over the map once the canal is opened."),
    ];

    /// <summary>
    /// The eight shop types, each laid out by the shopkeeper picture read from the ROM, and then the title and gold boxes.
    /// </summary>
    public static List<GraphicRegion> CreateShops(byte[] rom, ProjectData data)
    {
        // Resolves the named ROM value to the position of the shopkeeper layout.
        int layoutOffset = data.RomValues.GetOffset("ShopkeeperImageOffset");
        // AsSpan throws ArgumentOutOfRangeException if the ROM ends before offset + 100. The 100
        // bytes are the 10x10 layout every shop shares.
        byte[] layout = rom.AsSpan(layoutOffset, 100).ToArray();

        var shops = new List<GraphicRegion>();
        // One region per ShopTypeNames entry, whose index fixes each shop's tiles and palette
        // bytes. The boxes come last, giving nine regions.
        for (int type = 0; type < ShopTypeNames.Length; type++)
            shops.Add(CreateShop(type, layout));
        shops.Add(CreateShopBoxes());
        return shops;
    }

    /// <summary>
    /// A vehicle: 24 tiles, drawn facing up, down, left and right.
    /// </summary>
    static GraphicRegion CreateVehicle(string key, string displayName, int firstTile, string description)
    {
        // A frame is four consecutive tiles two wide. Mirrored takes the same tiles with each
        // row's two cells swapped and flagged, so Right 1 uses cells 17, 16, 19, 18.
        GraphicFrame Frame(string name, int first) =>
            new(name, [new GraphicFrameCell(first), new GraphicFrameCell(first + 1),
                       new GraphicFrameCell(first + 2), new GraphicFrameCell(first + 3)], 2);

        // The right-facing frames reuse the left-facing tiles mirrored, so an edit either way shows both ways.
        GraphicFrame Mirrored(string name, int first) =>
            new(name, [new GraphicFrameCell(first + 1, true), new GraphicFrameCell(first, true),
                       new GraphicFrameCell(first + 3, true), new GraphicFrameCell(first + 2, true)], 2);

        // ChrTileOffset is 16 for the ship ($20), 40 for the airship ($38) and 64 for the canoe
        // ($50). With 24 tiles each, the vehicles fill $20-$67 without overlap. Frames use tiles
        // 0-7 for up, 8-15 for down and 16-23 for left; right reuses left. All three name the same
        // sprite palette 2 bytes.
        return new()
        {
            Key = key,
            DisplayName = displayName,
            Description = description + " Right-facing frames are the left-facing tiles mirrored, so an edit to one shows in both. Ship, airship and canoe share one palette, edited here or in Overworld Palettes.",
            ChrOffsetName = "OverworldObjectChrOffset",
            ChrTileOffset = firstTile - OverworldObjectFirstTile,
            TileCount = 24,
            SheetColumns = 8,
            FirstTileIndex = firstTile,
            ChrSaveTargets = [nameof(InjectSave.OverworldPatternTableOffset)],
            PaletteVariants = [OverworldSpritePalette(2)],
            Frames = [Frame("Up 1", 0), Frame("Up 2", 4), Frame("Down 1", 8), Frame("Down 2", 12),
                      Frame("Left 1", 16), Frame("Left 2", 20), Mirrored("Right 1", 16), Mirrored("Right 2", 20)]
        };
    }

    /// <summary>
    /// One overworld object of four tiles.
    /// </summary>
    static GraphicRegion CreateOverworldObject(string key, string displayName, int firstTile, string description) => new()
    {
        Key = key,
        DisplayName = displayName,
        Description = description + " The shadow, bridge and canal share one palette, edited here or in Overworld Palettes.",
        ChrOffsetName = "OverworldObjectChrOffset",
        ChrTileOffset = firstTile - OverworldObjectFirstTile,
        TileCount = 4,
        SheetColumns = 2,
        FirstTileIndex = firstTile,
        ChrSaveTargets = [nameof(InjectSave.OverworldPatternTableOffset)],
        PaletteVariants = [OverworldSpritePalette(3)]
    };

    /// <summary>
    /// An overworld sprite palette: transparent, then this palette's three colours from the overworld palette.
    /// </summary>
    static GraphicPaletteVariant OverworldSpritePalette(int palette)
    {
        // ByteOffset is 16 + palette*4 + slot, so palette 2's Colour 1 is byte 25 and palette 3's
        // Colour 3 is byte 31.
        GraphicPaletteEntry Slot(int slot, string label) =>
            new(label, "OverworldPaletteOffset", 0x0F)
            {
                ByteOffset = OverworldObjectFirstTile + palette * 4 + slot,
                SaveTarget = nameof(InjectSave.Bank00BaseOffset)
            };

        // Slot 0 is transparent with no offset, so only colours 1-3 are editable.
        return new($"Sprite palette {palette}",
        [
            new GraphicPaletteEntry("Transparent - the map shows through", null, 0x0F) { IsTransparent = true },
            Slot(1, "Colour 1"), Slot(2, "Colour 2"), Slot(3, "Colour 3")
        ]);
    }

    /// <summary>
    /// The font and the window frames, tiles $80-$FF. A tile's number is the text byte it draws.
    /// </summary>
    static GraphicRegion CreateFont()
    {
        // Backdrop, grey and white are shared by both variants. Only the Window colour differs,
        // read from MenuWindowColorOffset or BattleWindowColorOffset.
        var backdrop = new GraphicPaletteEntry("Backdrop (screen colour)", null, 0x0F);
        var grey = new GraphicPaletteEntry("Grey", "WindowGreyColorOffset", 0x0F);
        var white = new GraphicPaletteEntry("White", "WindowWhiteColorOffset", 0x0F);

        // 128 tiles from $80 cover $80-$FF. CreateOrbs takes variant 0 as its unlit palette, so
        // reordering these variants changes the orbs. CreateShopBoxes copies this whole region.
        return new()
        {
            Key = FontKey,
            DisplayName = "Font and Window Frames",
            Description = "Shared by every screen. Tile numbers are text bytes, so a glyph change shows up wherever that byte is drawn. The frame is tiles $F7-$FE; window colours are shared by all menus or all battles.",
            ChrOffsetName = "MenuChrOffset",
            TileCount = 128,
            FirstTileIndex = 0x80,
            TilesAreTextBytes = true,
            ChrSaveTargets = [nameof(InjectSave.Bank09ChrData)],
            PaletteVariants =
            [
                new GraphicPaletteVariant("Menus", new[] { backdrop, grey, new GraphicPaletteEntry("Window", "MenuWindowColorOffset", 0x0F), white }),
                new GraphicPaletteVariant("Battle", new[] { backdrop, grey, new GraphicPaletteEntry("Window", "BattleWindowColorOffset", 0x0F), white })
            ],
            WindowPreviewLines = ["DRALEVEL", "0123456789", "The quick fox!"]
        };
    }

    /// <summary>
    /// One shop type's 14 tiles, in the shop screen's 10x10 layout.
    /// </summary>
    static GraphicRegion CreateShop(int type, byte[] layout)
    {
        // Tile numbers start at type*14: Armor (1) at 14 ($0E) and Caravan (7) at 98 ($62). This
        // value is both the CHR offset and the first tile number, and the description's tile-0
        // sentence uses it for every type but Weapon.
        int first = type * ShopTilesPerType;
        // Colours come from BattleBackdropPaletteOffset at 0x40 + type*4 + slot, so Weapon uses
        // bytes 65-67 and Caravan 93-95. In the frame, a layout byte is kept only if it is below
        // 14 and either nonzero or the shop is type 0; anything else is an empty cell (-1). So
        // byte 0 is Weapon's tile 0 but empty for Armor, and byte 20 is empty everywhere.
        return new GraphicRegion()
        {
            Key = $"shop{type}",
            DisplayName = ShopTypeNames[type],
            Description = "Every shop draws the same 10x10 picture from its own 14 tiles - counter (tiles 1-3), wares (4-7) and shopkeeper (8-13) - so all eight share one outline. " +
                          (type == 0 ? "Tile 0 ($00) also fills the rest of every shop screen." : $"Tile 0 (${first:X2}) is never drawn - the space around the picture is the Weapon shop's tile 0."),
            ChrOffsetName = "ShopChrOffset",
            ChrTileOffset = first,
            TileCount = ShopTilesPerType,
            SheetColumns = 7,
            FirstTileIndex = first,
            ChrSaveTargets = [nameof(InjectSave.Bank09ChrData)],
            PaletteVariants = [new GraphicPaletteVariant("Shop palette",
            [
                new GraphicPaletteEntry("Backdrop (screen colour)", null, 0x0F),
                new GraphicPaletteEntry("Colour 1", "BattleBackdropPaletteOffset", 0x0F) { ByteOffset = 0x40 + type * 4 + 1, SaveTarget = nameof(InjectSave.Bank00BaseOffset) },
                new GraphicPaletteEntry("Colour 2", "BattleBackdropPaletteOffset", 0x0F) { ByteOffset = 0x40 + type * 4 + 2, SaveTarget = nameof(InjectSave.Bank00BaseOffset) },
                new GraphicPaletteEntry("Colour 3", "BattleBackdropPaletteOffset", 0x0F) { ByteOffset = 0x40 + type * 4 + 3, SaveTarget = nameof(InjectSave.Bank00BaseOffset) }
            ])],
            // The picture as the shop screen lays it out; cells that aren't this shop's tiles are left empty.
            Frames = [new GraphicFrame("On screen",
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(layout, value =>
                    new GraphicFrameCell((value != 0 || type == 0) && value < ShopTilesPerType ? value : -1))),
                ShopImageSize)]
        };
    }

    /// <summary>
    /// The shop's title and gold boxes: the font and frame tiles, in the boxes' own palettes.
    /// </summary>
    static GraphicRegion CreateShopBoxes()
    {
        // One backdrop entry is shared by both box palettes.
        var outside = new GraphicPaletteEntry("Backdrop (screen colour)", null, 0x0F);
        // Colours come from ShopBoxPaletteOffset at palette*4 + 1..3, so the title box uses bytes
        // 1-3 and the gold box bytes 5-7.
        GraphicPaletteVariant Box(string name, int palette) => new(name,
        [
            outside,
            new GraphicPaletteEntry("Grey", "ShopBoxPaletteOffset", 0x0F) { ByteOffset = palette * 4 + 1 },
            new GraphicPaletteEntry("Box", "ShopBoxPaletteOffset", 0x0F) { ByteOffset = palette * 4 + 2 },
            new GraphicPaletteEntry("White", "ShopBoxPaletteOffset", 0x0F) { ByteOffset = palette * 4 + 3 }
        ]);

        // Keeps the font region's CHR offset, its 128 tiles from $80, the text-byte flag and the
        // Bank09ChrData save target. It replaces only the key, names, description, palettes and
        // preview lines, so tile edits here write the font's data.
        return CreateFont() with
        {
            Key = ShopBoxesKey,
            DisplayName = "Title and Gold Boxes",
            Description = "The shop's title box and gold box colours. The tiles are the font and frame shared by every screen, so a tile edit here shows everywhere text is drawn.",
            PaletteVariants =
            [
                Box("Title box", 0),
                Box("Gold box", 1)
            ],
            WindowPreviewLines = ["WEAPON", "400 G"]
        };
    }
}
