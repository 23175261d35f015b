/*
 * Drives each built-in editor the way the UI does. Ui.Run hosts the work, a Flow opens a new
 * project's landing page, and an optional prepare step alters the session's ROM or files. The
 * editor's view model is edited through its properties and commands, then Flow saves the page. The
 * project is reloaded from disk, and the ROM readers or data file confirm the edit. Two tests
 * build Disch and Anomiex disassembly zips through the new-project page instead, and one checks a
 * tile view model without a Flow.
 */
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.ViewModels;

namespace DraleVel.Tests.Features;

/// <summary>
/// Each built-in editor opened from the landing page of a new project: one field edited, saved, and read back from the
/// project's ROM (or data file) on disk.
/// </summary>
public class EditorTests
{
    /// <summary>Opens the editor, edits it, saves it, and hands the reloaded project to the check.</summary>
    private static void EditAndSave<T>(string editor, Action<T> edit, Action<byte[], DraleVel.Types.ProjectData> check,
        Action<Flow>? prepare = null)
        where T : CommitCancelPageViewModelBase => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        // Runs before the editor opens, so the editor loads what prepare put into the session's
        // ROM or files.
        prepare?.Invoke(flow);
        var page = flow.OpenEditor<T>(editor);
        edit(page);
        flow.Save(page);
        // The check gets the project reloaded from disk, not the open session.
        var (project, data) = flow.Reload();
        check(project.Rom!, data);
    });

    /// <summary>
    /// Edits go through the text properties, as typed, so the view model's parsing is part of what
    /// is checked.
    /// </summary>
    [Fact]
    public void Classes() => EditAndSave<ClassesEditorViewModel>("classes",
        page => page.Classes[1].StartingHpText = "42",
        (rom, data) => Assert.Equal(42, ClassRomReader.ReadAll(rom, data, RomText.GetClassNames(rom, data))[1].StartingHp));

    [Fact]
    public void Armor() => EditAndSave<ArmorEditorViewModel>("armor",
        page => page.Armors[2].AbsorbText = "17",
        (rom, data) => Assert.Equal(17, ArmorRomReader.ReadAll(rom, data)[2].Absorb));

    [Fact]
    public void Weapons() => EditAndSave<WeaponsEditorViewModel>("weapons",
        page => page.Weapons[3].DamageText = "33",
        (rom, data) => Assert.Equal(33, WeaponRomReader.ReadAll(rom, data)[3].Damage));

    [Fact]
    public void Magic() => EditAndSave<MagicEditorViewModel>("magic",
        page => page.Magic[4].PriceText = "1234",
        (rom, data) => Assert.Equal(1234, MagicRomReader.ReadAll(rom, data)[4].Price));

    /// <summary>A spell learned out of battle as Heal 3: the range typed for it goes into Heal 3's range byte.</summary>
    [Fact]
    public void MagicOutOfBattleRangeInItsOwnSlot() => EditAndSave<MagicEditorViewModel>("magic",
        page =>
        {
            // The combo index is the position of "Heal 3" in the list of out-of-battle slot names.
            page.Magic[4].OobComboIndex = page.OobSlotNames.ToList().IndexOf("Heal 3");
            // The check wants 9 in Heal 3's range byte and 0 in Heal 2's, so the range must follow
            // the chosen slot.
            page.Magic[4].OobRangeMinText = "9";
        },
        (rom, data) => Assert.Equal((9, 0), (rom[data.RomValues.GetOffset("MgRangeMinHel3")], rom[data.RomValues.GetOffset("MgRangeMinHel2")])));

    [Fact]
    public void Attacks() => EditAndSave<AttacksEditorViewModel>("attacks",
        page => page.Attacks[5].DamageText = "60",
        (rom, data) => Assert.Equal(60, AttackRomReader.ReadAll(rom, data)[5].Damage));

    [Fact]
    public void Shops() => EditAndSave<ShopsEditorViewModel>("shops",
        page =>
        {
            // The rename goes through the prompt's commit; the check reads the label from the
            // reloaded data file, not the ROM.
            page.RenameShopLabelCommand.Execute(null);
            page.RenamePrompt.Text = "Bakery";
            page.RenamePrompt.CommitCommand.Execute(null);
        },
        (_, data) => Assert.Equal("Bakery", data.Labels.Shop[0]));

    /// <summary>An item price typed in weapon shop 0 is kept when New Slot then gives the shop a new, empty slot.</summary>
    [Fact]
    public void ShopsPriceKeptOnNewSlot() => EditAndSave<ShopsEditorViewModel>("shops",
        page =>
        {
            // The price is read back by item index, 2, the item prepare puts in this shop. Adding
            // a new slot after typing it must not drop it.
            page.Items[0].PriceText = "1500";
            page.NewSlotCommand.Execute(null);
        },
        (rom, data) => Assert.Equal(1500, ShopRomService.ReadItemPrice(rom, ShopRomService.GetOffsets(data), 2)),
        // Weapon shop 0 sells item 2 (stored as 3, then the $00 that ends the list).
        flow =>
        {
            // Done on the session's ROM before the editor opens, so the shop page loads one item.
            var rom = flow.Shell.CurrentSession!.Project.Rom!;
            var offsets = ShopRomService.GetOffsets(flow.Shell.CurrentSession.Data);
            RomBinary.SetLittleEndianWord(rom, ShopRomService.GetPointerTableOffset(0, 0, offsets), offsets.ShopStart - offsets.ShopPtrAdd);
            rom[offsets.ShopStart] = 3;
        });

    [Fact]
    public void Battles() => EditAndSave<BattlesEditorViewModel>("battles",
        page => page.Battles[6].SurpriseRateText = "9",
        (rom, data) => Assert.Equal(9, BattleRomReader.ReadAll(rom, data)[6].SurpriseRate));

    [Fact]
    public void Enemies() => EditAndSave<EnemiesEditorViewModel>("enemies",
        page => page.Enemies[7].HpText = "999",
        (rom, data) => Assert.Equal(999, EnemyRomReader.ReadAll(rom, data)[7].Hp));

    private static void RenameFirstItem(InGameTextEditorViewModel page) => RenameFirst(page, "Items", "ROPE");

    private static void RenameFirst(InGameTextEditorViewModel page, string context, string name)
    {
        // Picks the context by its position in ContextNames and commits the first entry through
        // UpdateEditCommand.
        page.SelectedContextIndex = page.ContextNames.IndexOf(context);
        page.SelectedTextIndex = 0;
        page.EditText = name;
        page.UpdateEditCommand.Execute(null);
    }

    [Fact]
    public void Text() => EditAndSave<InGameTextEditorViewModel>("text", RenameFirstItem,
        (rom, data) => Assert.Equal("ROPE", RomText.GetItemNames(rom, data)[0]));

    /// <summary>A Disch project made from a disassembly zip: the renamed item goes back into asm/bank_0A.dat, which
    /// the reloaded project's ROM is built from.</summary>
    [Fact]
    public void TextInDischProject() => TextInDisassemblyProject("disch", (asm, rom) =>
    {
        File.WriteAllBytes(Path.Combine(asm, "nesheader.bin"), rom[..16]);
        File.WriteAllText(Path.Combine(asm, "nes.cfg"), "MEMORY {}\n");
        // Banks 1, 9 and 0B to 0F become stub .asm files. The rest are copied from the ROM as
        // 16384-byte .dat slices starting after the 16-byte header.
        for (int bank = 0; bank < 16; bank++)
            if (bank is 1 or 9 or > 10) File.WriteAllText(Path.Combine(asm, $"bank_{bank:X2}.asm"), "\n");
            else File.WriteAllBytes(Path.Combine(asm, $"bank_{bank:X2}.dat"), rom[(16 + bank * 16384)..(16 + (bank + 1) * 16384)]);
    });

    /// <summary>An Anomiex project: the renamed item goes back into the listing asm/b10.txt, a renamed enemy into b11.txt.</summary>
    [Fact]
    public void TextInAnomiexProject() => TextInDisassemblyProject("anomiex", (asm, rom) =>
    {
        // 1024 lines of 16 bytes make a 16384-byte bank. BitConverter.ToString joins bytes with
        // dashes, which are turned into spaces.
        for (int bank = 0; bank < 16; bank++)
            File.WriteAllLines(Path.Combine(asm, $"b{bank}.txt"), Enumerable.Range(0, 1024).Select(line =>
                $"${(bank == 15 ? 0xC000 : 0x8000) + line * 16:X4}: {BitConverter.ToString(rom, 16 + bank * 16384 + line * 16, 16).Replace('-', ' ')}"));
    });

    /// <summary>Makes the game's disassembly with <paramref name="write"/>, zips it into a new project of the format,
    /// renames an item in the text editor and paints a pixel of battle pattern table 9 (bank 08), saves each, and reads
    /// them back from the project reloaded from its disassembly.</summary>
    private static void TextInDisassemblyProject(string format, Action<string, byte[]> write) => Ui.Run(() =>
    {
        using var flow = new Flow();
        var page = flow.StartNewProject();
        // The serializer is chosen by its name on the new-project page.
        page.SelectedSerializerOption = page.SerializerOptions.Single(o => o.Name == format);
        string asm = flow.Temp.File("disassembly");
        Directory.CreateDirectory(asm);
        write(asm, Flow.MakeRom());
        page.PrototypePath = flow.Temp.File("disassembly.zip");
        // The prepared folder is zipped to the prototype path, and committing creates the project
        // from that zip.
        System.IO.Compression.ZipFile.CreateFromDirectory(asm, page.PrototypePath);
        page.CommitCommand.Execute(null);
        flow.NoError();

        var text = flow.OpenEditor<InGameTextEditorViewModel>("text");
        RenameFirstItem(text);
        // Enemy names lie in bank 0B, which an Anomiex listing holds and a Disch disassembly assembles.
        if (format == "anomiex")
            RenameFirst(text, "Enemies", "OGRE");
        flow.Save(text);

        var battles = flow.OpenEditor<BattlesEditorViewModel>("battles");
        battles.SelectedBattleIndex = 0;
        // Battle 0 is set to pattern table 9, whose graphic is then painted in the battle page's
        // own pattern table editor.
        battles.SelectedBattle!.PatternTableIndex = 9;
        battles.EditGraphicCommand.Execute(null);
        battles.BattlePatternTableEditor.PaintPixel(0, erase: false);
        battles.BattlePatternTableEditor.SaveCommand.Execute(null);
        flow.Save(battles);
        // Read from the session's ROM right after saving, so the reloaded project can be compared
        // with exactly what was painted.
        byte[] painted = BattlePatternTableGraphicReader.ReadBitmap(flow.Shell.CurrentSession!.Project.Rom, flow.Shell.CurrentSession.Data, 9);
        Assert.NotEqual(0, painted[0]);

        // Loads the project as the load page does, rebuilding the ROM from the disassembly files
        // the saves rewrote.
        var project = ProjectFileService.LoadMetadata(ProjectFileService.GetProjectFilePath(flow.Shell.CurrentSession!.Project));
        var data = ProjectFileService.LoadData(project);
        byte[] rom = ProjectFileService.ReloadRom(project, data).Rom!;
        Assert.Equal("ROPE", RomText.GetItemNames(rom, data)[0]);
        Assert.Equal(painted, BattlePatternTableGraphicReader.ReadBitmap(rom, data, 9));
        if (format == "anomiex")
            Assert.Equal("OGRE", RomText.GetEnemyNames(rom, data)[0]);
    });

    [Fact]
    public void SpriteDialogue() => EditAndSave<SpriteDialogueEditorViewModel>("spritedialogue",
        page =>
        {
            // Selecting routine 0 for sprite 1 assigns the routine prepare appended. The check
            // reads that routine's bankaddr, 0x9234, back as the handler address.
            page.SelectedSprite = page.Sprites[1];
            page.SelectedRoutineIndex = 0;
        },
        (rom, data) => Assert.Equal(0x9234, SpriteDialogueRom.GetHandlerAddr(rom, data, 1)),
        // The project's dialogue file describes one talk routine to assign.
        flow => File.AppendAllText(flow.Shell.CurrentSession!.Project.DialoguePath, "\n[TalkHello]\ndesc=Says hello\nbankaddr=0x9234\n"));

    /// <summary>
    /// Setting the flag must store 1 in the byte at HasCanoeOffset.
    /// </summary>
    [Fact]
    public void StartingItems() => EditAndSave<StartingItemsEditorViewModel>("startingitems",
        page => page.HasCanoe = true,
        (rom, data) => Assert.Equal(1, rom[data.RomValues.GetOffset("HasCanoeOffset")]));

    /// <summary>
    /// Class index 3 for the second member is read back from 16 bytes past PtyGenOffset.
    /// </summary>
    [Fact]
    public void PartySetup() => EditAndSave<PartySetupEditorViewModel>("partysetup",
        page => page.SelectedClass2Index = 3,
        (rom, data) => Assert.Equal(3, rom[data.RomValues.GetOffset("PtyGenOffset") + 16]));

    /// <summary>
    /// Paints pixel 0 in the active region editor. The check finds some nonzero byte in the first
    /// default region's bitmap, where the blank ROM has only zeros.
    /// </summary>
    [Fact]
    public void Graphics() => EditAndSave<GraphicsEditorViewModel>("graphics",
        page => page.RegionSet!.ActiveEditor!.PaintPixel(0, erase: false),
        (rom, data) => Assert.Contains(GraphicRegionReader.ReadBitmap(rom, data, DefaultGraphicRegions.CreateDefaults()[0]), b => b != 0));

    /// <summary>A region without frames (the cursor) exports its tiles as an image that reads back.</summary>
    [Fact]
    public void FramelessGraphicImageRoundTrips() => Ui.Run(() =>
    {
        using var flow = new Flow();
        flow.OpenLanding();
        var set = flow.OpenEditor<GraphicsEditorViewModel>("graphics").RegionSet!;
        // The cursor region is chosen by key, matching the region
        // DefaultGraphicRegions.CreateCursor describes.
        set.SelectedRegion = set.Regions.Single(r => r.Key == DefaultGraphicRegions.CreateCursor().Key);
        var transfer = set.ActiveEditor!.ImageTransfer;
        using var file = new MemoryStream();
        IndexedImageCodec.Write(file, transfer.BuildImage(), ImageFileFormat.Png);
        // The built image is written as PNG, read back and analyzed; Analyze must report no error.
        Assert.Null(transfer.Analyze(IndexedImageCodec.Read(file.ToArray())).Error);
    });

    [Fact]
    public void WorldMap() => EditAndSave<WorldMapEditorViewModel>("worldmap",
        page =>
        {
            page.TilePickerSelection.SelectTile(5);
            // BeginPaint takes column then row, so painting at (3, 4) shows up as row 4, column 3
            // of the decompressed map.
            page.BeginPaint(3, 4);
            page.EndPaint();
        },
        (rom, data) => Assert.Equal(5, OverworldMapReader.Decompress(rom, data)[4][3]));

    [Fact]
    public void LocalMaps() => EditAndSave<LocalMapsEditorViewModel>("localmaps",
        page =>
        {
            page.TilePickerSelection.SelectTile(5);
            page.BeginPaint(3, 4);
            page.EndPaint();
        },
        (rom, data) => Assert.Equal(5, LocalMapReader.Decompress(rom, data, 0)[4][3]));

    [Fact]
    public void LocalMapsEditKeptOnJumpToOtherMap() => EditAndSave<LocalMapsEditorViewModel>("localmaps",
        page =>
        {
            page.TilePickerSelection.SelectTile(5);
            page.BeginPaint(3, 4);
            page.EndPaint();
            // Moving to another cell with GoToCell before saving must keep the tile painted in map
            // 0.
            page.GoToCell(1, 2, 2);
        },
        (rom, data) => Assert.Equal(5, LocalMapReader.Decompress(rom, data, 0)[4][3]));

    [Fact]
    public void LocalMapsTilePropertiesStayInTheirTileset() => EditAndSave<LocalMapsEditorViewModel>("localmaps",
        page =>
        {
            // Move is turned off for the selected tile while map 0 is shown, then map 1, which
            // prepare gave tileset 1, is selected.
            page.SelectedTileProperties!.Move = false;
            page.SelectedMapIndex = 1;
        },
        (rom, data) =>
        {
            // Read with index 0, tile 0 keeps Move off, while read with index 1 it still allows
            // Move, so the edit stayed with map 0's tileset.
            Assert.False(LocalTileDataReader.Read(rom, data, 0, 0).Move);
            Assert.True(LocalTileDataReader.Read(rom, data, 1, 0).Move);
        },
        flow => LocalMapWriter.WriteTilesetAssignment(flow.Shell.CurrentSession!.Project.Rom!, flow.Shell.CurrentSession.Data, 1, 1));

    [Fact]
    public void TreasureIndexChangeWithoutTcCommitsNothing()
    {
        var commits = new List<(int, int, int)>();
        // The view model gets a lookup that returns (7, 100) for any index and a callback that
        // records each commit.
        var tile = new LocalTileDataViewModel(new LocalTileDataRecord(), _ => (7, 100), (i, item, price) => commits.Add((i, item, price)));

        // Setting TcIndex alone must not call the commit callback.
        tile.TcIndex = 3;

        Assert.Empty(commits);
    }
}
