/*
 * Edits one local map at a time inside the ROM image of the current project session. LoadMap
 * decompresses the map's 64x64 tile grid and reads its tileset, palettes, sprite record and battle
 * slots into working fields, and TryCompressCurrentMap or TrySaveAll writes them back. A map
 * switch goes through SelectMap, which saves the outgoing map first; if the map is too complex to
 * compress, the wanted index is parked until ConfirmDiscardMap or CancelDiscardMap runs. Palette,
 * tint and graphic edits end in RebuildTileGraphicsAndImages, which renders both palette halves,
 * and ApplyActiveTileSet then feeds the active half to the tile picker and the composed map
 * bitmap. The source tile, sprite graphic and customize tool overlays keep their edits in memory
 * until their commit commands write them. Tile properties are written per tileset at
 * SelectedTileId, so each change of tile or tileset commits the outgoing record first.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;
/// <summary>
/// Editing view model for Local Maps mode: the 64x64 town/interior tile grid, its
/// tileset, its background/control/sprite palettes, sprites, battle slots and teleports.
/// The map picker switches which map's data is loaded and repaints. Both halves of the
/// map's 32-byte background palette are rendered up front so the Show Rooms toggle only
/// picks between already-built tile sets.
/// </summary>
public partial class LocalMapsEditorViewModel : TileMapPaintingViewModelBase, IEditorEntryTarget
{
    public override string DisplayName => "Local Maps";
    /// <summary>
    /// Tab tint: red at alpha 64 of 255, turned into a hex string by the ToHex extension.
    /// </summary>
    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();
    /// <summary>
    /// Set only in the constructor, when there is no session or the ROM is empty. Setup then stops
    /// early, so _data stays null, and most methods below return at once on that null check.
    /// </summary>
    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    /// <summary>
    /// Null exactly when HasError is set. Lambdas built in the constructor capture the local copy
    /// instead, so they do not re-read this field.
    /// </summary>
    private ProjectData? _data;

    /// <summary>Decompressed 64x64 tile indices (0-255 each), row-major.</summary>
    private byte[][] _map = Array.Empty<byte[]>();
    /// <summary>
    /// Teleport records for the whole ROM, read once in the constructor. The same list instance is
    /// handed to the Teleports panel. In this class TeleportWriter writes it only from TrySaveAll,
    /// not on a map switch.
    /// </summary>
    private List<TeleportRecord> _teleportRecords = new();

    /// <summary>
    /// The map a refused switch wanted to load, kept while the discard prompt is open and
    /// loaded by ConfirmDiscardMap; null otherwise.
    /// </summary>
    private int? _pendingMapIndex;

    /// <summary>
    /// The tileset that tile data, tint rows and Smart Tools rows are read and written against. It
    /// is kept apart from SelectedTilesetIndex so that the change hook can commit the outgoing
    /// tile's properties against the old tileset before this value moves.
    /// </summary>
    private int _currentTileset;
    /// <summary>
    /// The custom tool index captured when the customize overlay opens (SelectedToolIndex - 2).
    /// CommitCustomizeTool computes its Smart Tools row from it.
    /// </summary>
    private int _activeCustomizeToolSlot;

    private List<string> _mapLabels = new();
    /// <summary>
    /// Holds the same list object as data.Labels.Map, so RenameMap changes the project's labels in
    /// place, and ProjectFileService.SaveData writes them with the rest of the data.
    /// </summary>
    public List<string> MapLabels
    {
        get => _mapLabels;
        private set => _mapLabels = value;
    }

    /// <summary>
    /// Setting this runs SelectMap through OnSelectedMapIndexChanged. LoadMap and the refusal path
    /// in SelectMap also set it, and they rely on SelectMap's same-index check to stop the
    /// re-entrant call.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentMapName))] private int _selectedMapIndex;

    /// <summary>
    /// True while a pending map-switch is waiting on a discard decision — set by SelectMap
    /// when the current map couldn't be compressed, cleared by either ConfirmDiscardMap or
    /// CancelDiscardMap.
    /// </summary>
    [ObservableProperty] private bool _isDiscardConfirmVisible;

    /// <summary>
    /// Falls back to "Local Map" whenever the index has no label, for example when the label list
    /// is empty.
    /// </summary>
    public string CurrentMapName =>
        SelectedMapIndex >= 0 && SelectedMapIndex < MapLabels.Count
            ? MapLabels[SelectedMapIndex]
            : "Local Map";

    /// <summary>The map's current tileset.</summary>
    [ObservableProperty]
    private int _selectedTilesetIndex;

    /// <summary>
    /// The constructor assigns this backing field directly, so OnShowRoomsChanged does not run
    /// during setup, before any tiles or sprites exist.
    /// </summary>
    [ObservableProperty] private bool _showRooms;

    /// <summary>Switches to the given map if needed, then inspects and scrolls to (x, y).</summary>
    public void GoToCell(int mapIndex, int tileX, int tileY)
    {
        // This goes through SelectMap, so the current map is compressed into the ROM image before
        // it is replaced, or the discard prompt is shown and the jump stops here.
        if (mapIndex >= 0 && mapIndex < MapLabels.Count && mapIndex != _currentMapIndex)
        {
            SelectMap(mapIndex);
            if (_currentMapIndex != mapIndex)
                return;
        }
        HandleInspect(tileX, tileY);
        RequestScrollToTile(tileX, tileY);
    }

    /// <summary>
    /// Only the exact, case-sensitive action "followup" is accepted. Every refusal returns false
    /// with a readable reason in failure.
    /// </summary>
    public bool TryApplyEntryAction(string action, string parameters, out string failure)
    {
        failure = string.Empty;
        if (!string.Equals(action, "followup", StringComparison.Ordinal))
        {
            failure = $"the local maps editor doesn't understand \"{action}\".";
            return false;
        }
        // On a parse failure, failure already holds MapFollowupParams' own message.
        if (!MapFollowupParams.TryParse(parameters, out MapFollowupParams p, out failure)) return false;
        // Checked here so that a bad index gets a message. GoToCell would silently skip the switch
        // and then inspect the current map instead.
        if (p.Index < 0 || p.Index >= MapLabels.Count)
        {
            failure = $"map index {p.Index} is out of range (this project has {MapLabels.Count}).";
            return false;
        }
        GoToCell(p.Index, p.X, p.Y);
        return true;
    }

    /// <summary>
    /// Called when SelectedMapIndex changes. Saves the current map into the ROM image first;
    /// if that fails, the picker is put back and the discard prompt is shown instead.
    /// </summary>
    private void SelectMap(int newIndex)
    {
        // The same-index test also ends the re-entrant call that comes from LoadMap, or from the
        // revert below, setting SelectedMapIndex.
        if (newIndex < 0 || newIndex >= MapLabels.Count || newIndex == _currentMapIndex)
            return;
        // While _currentMapIndex is -1 nothing has been loaded, so there is nothing to save. In
        // the shown code the constructor calls LoadMap directly, so that state is never reached
        // here.
        if (_currentMapIndex >= 0 && !TryCompressCurrentMap())
        {
            // Store the wanted index before reverting the picker. The revert re-enters SelectMap
            // with the current index, which returns immediately, so the prompt state set here is
            // not disturbed.
            _pendingMapIndex = newIndex;
            SelectedMapIndex = _currentMapIndex;
            IsDiscardConfirmVisible = true;
            return;
        }
        LoadMap(newIndex);
    }

    /// <summary>
    /// Hook generated for the SelectedMapIndex property, so every picker change goes through
    /// SelectMap.
    /// </summary>
    partial void OnSelectedMapIndexChanged(int value) => SelectMap(value);

    /// <summary>
    /// The order matters. The outgoing tile's properties are committed while _currentTileset still
    /// names the old tileset, and only then is the new tileset applied, its tiles rendered and its
    /// record for the same SelectedTileId loaded. When LoadMap sets the tileset, this runs before
    /// the new map's palettes are read, and LoadMap rebuilds again afterwards.
    /// </summary>
    partial void OnSelectedTilesetIndexChanged(int value)
    {
        CommitSelectedTileProperties();
        _currentTileset = value;
        RebuildTileGraphicsAndImages();
        LoadSelectedTileProperties();
    }

    /// <summary>
    /// Stores the choice per project in the "localmaps" section. It then only swaps the prebuilt
    /// pixel cache and rechecks each sprite marker, because a marker shows only when the sprite's
    /// InRoom flag matches this value.
    /// </summary>
    partial void OnShowRoomsChanged(bool value)
    {
        if (Shell.CurrentSession?.Project is { } project)
            _sessionState.SetBool(project, "localmaps", "ShowRooms", value);
        ApplyActiveTileSet();
        foreach (LocalSpriteSlotViewModel slot in Sprites)
            RefreshSpriteMarkerVisibility(slot);
    }

    public IReadOnlyList<Avalonia.Media.IImage> TileImages => _tileImages;
    /// <summary>
    /// Built once, on first read. Its delegates read TilePickerItems.Count and SelectedTileId live,
    /// so the selection follows each rebuild of the picker list.
    /// </summary>
    public ITileGridSelection TilePickerSelection => _tilePickerSelection ??=
        new TileGridSelection(
            () => TilePickerItems.Count,
            () => SelectedTileId,
            SwitchToTile,
            OpenSourceTileEditor);
    private ITileGridSelection? _tilePickerSelection;

    public ChrImageTransfer SourceTilesImageTransfer { get; }

    /// <summary>
    /// Source-modification tool lookup for the Smart Tools picker. Local Maps' customized
    /// rows live at data.SmartTools indices 3 + tileset*2 + {0,1}.
    /// </summary>
    protected override IReadOnlyList<byte>? ResolveSmartToolRow(int customToolIndex)
    {
        // Without project data, or when the row is out of range, there is no row and the caller
        // gets null.
        List<List<byte>>? tools = _data?.SmartTools;
        if (tools == null)
            return null;
        // For example, tileset 2 with custom tool 1 gives row 3 + 2 * 2 + 1 = 8.
        int index = 3 + _currentTileset * 2 + customToolIndex;
        return index >= 0 && index < tools.Count ? tools[index] : null;
    }

    /// <summary>
    /// Each swatch selection is created once, on first read, over a swatch collection that the
    /// constructor has already filled. A click opens the matching palette group in the shared
    /// picker.
    /// </summary>
    public ITileGridSelection BackgroundPaletteNormalSelection => _backgroundPaletteNormalSelection ??=
        OverworldPaletteSwatchViewModel.RowSelection(BackgroundPaletteNormal, OpenBackgroundPaletteSwatch);
    public ITileGridSelection BackgroundPaletteRoomsSelection => _backgroundPaletteRoomsSelection ??=
        OverworldPaletteSwatchViewModel.RowSelection(BackgroundPaletteRooms, OpenBackgroundPaletteSwatch);
    private ITileGridSelection? _backgroundPaletteNormalSelection;
    private ITileGridSelection? _backgroundPaletteRoomsSelection;

    public ITileGridSelection SpritePaletteSelection => _spritePaletteSelection ??=
        OverworldPaletteSwatchViewModel.RowSelection(SpritePaletteSwatches, OpenSpritePaletteSwatch);
    private ITileGridSelection? _spritePaletteSelection;

    public ITileGridSelection ControlPaletteSelection => _controlPaletteSelection ??=
        OverworldPaletteSwatchViewModel.RowSelection(ControlPaletteSwatches, OpenControlPaletteSwatch);
    private ITileGridSelection? _controlPaletteSelection;

    /// <summary>
    /// Not a separate buffer: ApplyActiveTileSet points this at either the normal or the rooms
    /// cache. The base class reads it through TilePixelData for painting and composition.
    /// </summary>
    private List<byte[]> _tilePixelData = new();

    /// <summary>
    /// The two palette halves' pixel caches, both always fully built up front (see
    /// RebuildTileGraphicsAndImages) so toggling Show Rooms only picks between
    /// already-rendered sets and never has to re-run BuildTiles.
    /// </summary>
    private List<byte[]> _tilePixelDataNormal = new();
    /// <summary>
    /// Same tile count and order as the normal cache. Only the background palette half differs.
    /// </summary>
    private List<byte[]> _tilePixelDataRooms = new();
    /// <summary>
    /// 16x16 bitmaps of the active cache, replaced as a new list on every ApplyActiveTileSet.
    /// Anything holding the old list, such as an open customize tool, keeps the old images.
    /// </summary>
    private List<IImage> _tileImages = new();

    /// <summary>
    /// Persistent session state, loaded once in the constructor. Local Maps keeps its
    /// "localmaps" section here: Show Rooms and Show last click.
    /// </summary>
    private List<PersistentSessionStateEntry> _sessionState = new();

    /// <summary>
    /// Which map's data is currently loaded, or -1 before the first LoadMap call.
    /// </summary>
    private int _currentMapIndex = -1;

    /// <summary>
    /// Working copies of the current map's palettes: the 32-byte background palette in
    /// [normal 0–15 | rooms 16–31] order, plus the control and sprite palettes.
    /// </summary>
    private byte[] _backgroundPalette = new byte[32];
    /// <summary>
    /// Control slot 0 and every fourth background slot (0, 4, ..., 28) are kept equal by
    /// SetSharedBackgroundByte whenever either is picked.
    /// </summary>
    private byte[] _controlPalette = new byte[8];
    /// <summary>
    /// Two halves of four: the top half uses slots 1-3 and the bottom half slots 5-7. Slots 0 and 4
    /// are never looked up for a colour, because pixel 0 is transparent.
    /// </summary>
    private byte[] _spritePalette = new byte[8];

    /// <summary>
    /// Replaced in LoadSprites and passed to all 16 sprite slot view models. LocalMapSpriteWriter
    /// writes it back on a map switch or save.
    /// </summary>
    private LocalMapSpriteRecord _spriteRecord = new();
    /// <summary>
    /// Read by LoadBattleSlots, shared by the battle slot view models, and written back by
    /// WriteBattleSlots.
    /// </summary>
    private OverworldDomainBattleRecord _battleRecord = new();

    /// <summary>
    /// Same list object as data.Labels.Tileset, so RenameTileset edits the project labels directly.
    /// </summary>
    public List<string> TilesetNames
    {
        get => _tilesetNames;
        private set => _tilesetNames = value;
    }
    private List<string> _tilesetNames = new();

    public ObservableCollection<OverworldTilePickerItemViewModel> TilePickerItems { get; } = new();

    /// <summary>
    /// A fresh list with "--Random Encounters--" at index 0, followed by the battle labels. Battle
    /// label n therefore sits at index n + 1.
    /// </summary>
    public List<string> FightNames
    {
        get => _fightNames;
        private set => _fightNames = value;
    }
    private List<string> _fightNames = new();

    public List<string> ShopNames
    {
        get => _shopNames;
        private set => _shopNames = value;
    }
    private List<string> _shopNames = new();

    /// <summary>
    /// Its Count is the bound for treasure chest indices in LoadTreasureChestFields,
    /// CommitTreasureChestFields and RenameTc.
    /// </summary>
    public List<string> TreasureChestNames
    {
        get => _treasureChestNames;
        private set => _treasureChestNames = value;
    }
    private List<string> _treasureChestNames = new();

    /// <summary>
    /// Built from the ROM and the project data by TreasureItemCatalog, not taken from a label list.
    /// </summary>
    public List<string> TreasureItemNames
    {
        get => _treasureItemNames;
        private set => _treasureItemNames = value;
    }
    private List<string> _treasureItemNames = new();

    public List<string> SpecialTileNames
    {
        get => _specialTileNames;
        private set => _specialTileNames = value;
    }
    private List<string> _specialTileNames = new();

    /// <summary>
    /// A new list holding the NN teleport labels first, then the NO labels. Renaming through it
    /// does not touch either source list.
    /// </summary>
    public List<string> TeleportNames
    {
        get => _teleportNames;
        private set => _teleportNames = value;
    }
    private List<string> _teleportNames = new();

    public List<string> DialogueTextNames
    {
        get => _dialogueTextNames;
        private set => _dialogueTextNames = value;
    }
    private List<string> _dialogueTextNames = new();

    /// <summary>
    /// The first filter matches both map dump extensions; "All files" allows any name.
    /// </summary>
    public IReadOnlyList<FilePickerFileType> MapFileTypeFilter { get; } =
    [
        new("FFHackster Standard Map (*.ffh, *.ffsmap)")
        {
            Patterns = new[] { "*.ffh", "*.ffsmap" }
        },
        new("All files (*.*)")
        {
            Patterns = new[] { "*.*" }
        }
    ];

    /// <summary>
    /// Holds slots 0-15. The rooms collection holds 16-31, so each swatch's SlotIndex indexes
    /// _backgroundPalette directly.
    /// </summary>
    public ObservableCollection<OverworldPaletteSwatchViewModel> BackgroundPaletteNormal { get; } = new();
    public ObservableCollection<OverworldPaletteSwatchViewModel> BackgroundPaletteRooms { get; } = new();
    public ObservableCollection<OverworldPaletteSwatchViewModel> ControlPaletteSwatches { get; } = new();
    /// <summary>
    /// Slots 1, 2, 3, 5, 6 and 7 only, matching the colours that sprite pixels can resolve to.
    /// </summary>
    public ObservableCollection<OverworldPaletteSwatchViewModel> SpritePaletteSwatches { get; } = new();

    /// <summary>
    /// One picker serves all three palette groups. _editingPaletteGroup records which array its
    /// result goes to.
    /// </summary>
    public NesPalettePickerViewModel LocalPalettePicker { get; }

    /// <summary>
    /// Index into TilePickerItems, into the tile data of the current tileset, and the tile the base
    /// class paints with.
    /// </summary>
    [ObservableProperty] private int _selectedTileId;
    /// <summary>
    /// Result of LocalMapKabCalculator for the current grid. A negative value means the map does
    /// not fit once compressed, which is the test TryCompressCurrentMap and TrySaveAll use.
    /// </summary>
    [ObservableProperty] private int _kabValue;
    [ObservableProperty] private bool _isCustomizeToolOverlayVisible;
    [ObservableProperty] private CustomizeToolViewModel? _activeCustomizeTool;

    /// <summary>
    /// A new view model on every LoadSelectedTileProperties. The teleport-sync handler is moved
    /// from the old instance to the new one.
    /// </summary>
    [ObservableProperty] private LocalTileDataViewModel? _selectedTileProperties;

    /// <summary>
    /// Created once in the constructor over the shared teleport records. LoadSelectedTileProperties
    /// keeps its selection in step with the selected tile.
    /// </summary>
    [ObservableProperty] private TeleportsPanelViewModel? _teleports;
    [ObservableProperty] private bool _isTeleportsPanelVisible;

    /// <summary>See OverworldEditorViewModel.TintPicker.</summary>
    public TintPickerViewModel TintPicker { get; } = new();

    public ObservableCollection<LocalSpriteSlotViewModel> Sprites { get; } = new();
    /// <summary>
    /// Index into Sprites (0-15). Several commands bounds-check it before use.
    /// </summary>
    [ObservableProperty] private int _selectedSpriteIndex;
    public List<string> SpriteNames
    {
        get => _spriteNames;
        private set => _spriteNames = value;
    }
    private List<string> _spriteNames = new();
    public List<string> SpriteGraphicNames
    {
        get => _spriteGraphicNames;
        private set => _spriteGraphicNames = value;
    }
    private List<string> _spriteGraphicNames = new();

    [ObservableProperty] private bool _isSpriteGraphicEditorOverlayVisible;
    [ObservableProperty] private ChrBlockPixelEditorViewModel? _activeSpriteGraphicEditor;
    [ObservableProperty] private ChrImageTransfer? _spriteGraphicImageTransfer;
    public ObservableCollection<SpriteGraphicColorSwatchViewModel> SpriteGraphicTopColors { get; } = new();
    public ObservableCollection<SpriteGraphicColorSwatchViewModel> SpriteGraphicBottomColors { get; } = new();

    /// <summary>
    /// Captured when the sprite graphic editor opens, so commit and export use that graphic even if
    /// the selected sprite changes meanwhile.
    /// </summary>
    private int _activeSpriteGraphicIndex;
    private byte[]? _activeSpriteGraphicBitmap;

    [ObservableProperty] private bool _isSourceTileEditorOverlayVisible;
    [ObservableProperty] private SourceTileEditorViewModel? _activeSourceTileEditor;
    /// <summary>
    /// The Show Rooms state captured when the source tile popup opened. It fixes which half that
    /// popup's swatch clicks and palette refreshes use.
    /// </summary>
    private bool _sourceTileEditorShowRooms;

    public List<string> BattleNames
    {
        get => _battleNames;
        private set => _battleNames = value;
    }
    private List<string> _battleNames = new();
    public ObservableCollection<OverworldBattleSlotViewModel> BattleSlots { get; } = new();

    /// <summary>See OverworldEditorViewModel.EncounterRateText.</summary>
    private string _encounterRateText = "0";
    /// <summary>
    /// The text box's raw string. The rate that is written back follows it only for whole numbers
    /// from 0 to 255.
    /// </summary>
    public string EncounterRateText
    {
        get => _encounterRateText;
        set
        {
            _encounterRateText = value;
            OnPropertyChanged();
            // For example, "300" or "abc" is kept as typed, but _encounterRate keeps its last
            // valid value, and that is the value WriteBattleSlots stores.
            if (int.TryParse(value, out int parsed) && parsed >= 0 && parsed <= 255)
                _encounterRate = parsed;
        }
    }
    private int _encounterRate;

    public RenamePromptViewModel RenamePrompt { get; } = new();

    /// <summary>
    /// The 64, 64 and 16 match the grid size used for map import and export and the 16x16 tile
    /// bitmaps built in ApplyActiveTileSet.
    /// </summary>
    public LocalMapsEditorViewModel(ShellViewModel shell)
        : base(shell, 64, 64, 16)
    {
        // Created before the ROM check, so the picker exists even when the editor is in its error
        // state.
        LocalPalettePicker = new NesPalettePickerViewModel(OnLocalPaletteColorPicked);

        // With no session, or an empty ROM, only the error message is set and everything below is
        // skipped, including LoadMap.
        byte[]? rom = Shell.CurrentSession?.Project.Rom;
        if (rom == null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession == null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        // Stored in _data for the methods; the lambdas below capture the local data and rom.
        ProjectData data = Shell.CurrentSession!.Data;
        _data = data;
        _sessionState = PersistentSessionStateService.Load(Shell.CurrentSession.Project);
        // Both toggles are restored from the per-project session state before any map is loaded.
        _showRooms = _sessionState.GetBool("localmaps", "ShowRooms", false);
        ShowLastClick = _sessionState.GetBool("localmaps", "ShowLastClick", false);
        // Label lists shared with the project data, so renames made here are saved with it.
        MapLabels = data.Labels.Map;
        TilesetNames = data.Labels.Tileset;
        FightNames = new List<string> { "--Random Encounters--" };
        FightNames.AddRange(data.Labels.Battle);
        ShopNames = data.Labels.Shop;
        TreasureChestNames = data.Labels.TreasureChest;
        TreasureItemNames = TreasureItemCatalog.BuildNames(rom, data);
        SpecialTileNames = data.Labels.SpecialTile;
        // Copied into a new list, so the NO labels can be appended without changing the NN label
        // list.
        TeleportNames = new List<string>(data.Labels.NNTeleport);
        TeleportNames.AddRange(data.Labels.NOTeleport);
        DialogueTextNames = data.Labels.DialogueText;
        // Reads every teleport once for the session. Following a teleport from the panel hands
        // this editor to TeleportNavigator.
        _teleportRecords = TeleportReader.ReadAll(rom, data);
        Teleports = new TeleportsPanelViewModel(_teleportRecords, data.Labels.Map, teleport =>
        {
            TeleportNavigator.Follow(Shell, this, teleport);
        });
        SpriteNames = data.Labels.Sprite;
        SpriteGraphicNames = data.Labels.SpriteGraphic;

        // Image import/export of the current tileset's source tiles, written back through
        // SourceTileSheet and followed by a full tile rebuild.
        SourceTilesImageTransfer = new ChrImageTransfer(
            () => (_currentTileset < TilesetNames.Count ? TilesetNames[_currentTileset] : $"Tileset {_currentTileset}") + " Tiles",
            () => SourceTileSheet.Read(rom, data, _currentTileset).PatternTableBitmap,
            () => SourceTileSheet.Read(rom, data, _currentTileset).Layout,
            () => ChrImageTransfer.ResolveNesPalette(LocalMapReader.SelectPaletteHalf(_backgroundPalette, ShowRooms).ToArray()),
            bitmap =>
            {
                SourceTileSheet.Write(rom, data, _currentTileset, bitmap);
                RebuildTileGraphicsAndImages();
            })
        {
            // Import and export name files with this prefix for source tile sheets.
            ExtensionPrefix = "ffsmap",
        };

        // The plain battle labels, without the random-encounter entry that FightNames adds.
        BattleNames = data.Labels.Battle;

        // Background palette swatches in [normal 0-15 | rooms 16-31] order, the eight
        // control palette slots, and the visible sprite palette slots.
        for (int i = 0; i < 16; i++)
            BackgroundPaletteNormal.Add(new OverworldPaletteSwatchViewModel(i));
        // Rooms swatches keep their absolute slot numbers 16-31, not 0-15.
        for (int i = 16; i < 32; i++)
            BackgroundPaletteRooms.Add(new OverworldPaletteSwatchViewModel(i));
        for (int i = 0; i < 8; i++)
            ControlPaletteSwatches.Add(new OverworldPaletteSwatchViewModel(i));
        // Sprite slots 0 and 4 get no swatch; see TryResolveSpriteGraphicRgb for why they are
        // never drawn.
        foreach (int paletteSlot in new[] { 1, 2, 3, 5, 6, 7 })
            SpritePaletteSwatches.Add(new OverworldPaletteSwatchViewModel(paletteSlot));

        // A blank RGBA bitmap of the full map size. RecomposeMapImage does nothing until this
        // exists, so it must be created before the first LoadMap.
        MapImage = BitmapBuilder.CreateBitmap(new byte[MapPixelSize * MapPixelSize * 4], MapPixelSize, MapPixelSize);
        // Loads map 0 directly, bypassing SelectMap, so nothing is saved and no prompt can appear
        // during construction.
        LoadMap(0);
    }

    /// <summary>
    /// Hooks that give the base painter the live tile grid, the active palette half's pixels and
    /// the paint tile. After each grid edit the KAB value is recomputed.
    /// </summary>
    protected override byte[][] Map => _map;
    protected override IReadOnlyList<byte[]> TilePixelData => _tilePixelData;
    protected override int ActivePaintTileId => SelectedTileId;
    protected override void OnMapMutated() => RefreshKab();
    protected override void OnShowLastClickChangedExtra()
    {
        if (Shell.CurrentSession?.Project is { } project)
            _sessionState.SetBool(project, "localmaps", "ShowLastClick", ShowLastClick);
    }
    protected override void OnScaleChangedExtra()
    {
        // Marker positions are computed from the zoom, so they move with it.
        foreach (LocalSpriteSlotViewModel slot in Sprites)
            RefreshSpriteMarkerBounds(slot);
    }

    /// <summary>
    /// Click-to-inspect: jumps the tile picker to whatever tileset graphic sits under the click.
    /// </summary>
    public void HandleInspect(int tileX, int tileY)
    {
        // Clicks outside the 64x64 grid change nothing.
        if (!IsInBounds(tileX, tileY))
            return;
        UpdateClick(tileX, tileY);
        // The grid is row-major, so the cell is indexed [y][x]. SwitchToTile commits the old
        // tile's properties before moving the picker.
        SwitchToTile(_map[tileY][tileX]);
    }

    /// <summary>
    /// Starts a sprite drag if a visible marker sits on the given cell, selecting that sprite.
    /// Returns false when there is no marker there.
    /// </summary>
    public bool BeginSpriteDrag(int tileX, int tileY)
    {
        // Only visible markers can be grabbed: a non-empty slot whose InRoom flag matches Show
        // Rooms. When several sprites share a cell, the first slot in list order wins.
        _draggedSprite = Sprites.FirstOrDefault(s => s.IsMarkerVisible && s.X == tileX && s.Y == tileY);
        if (_draggedSprite == null)
            return false;
        // Selecting the dragged sprite points the sprite panel at it for the rest of the drag.
        SelectedSpriteIndex = Sprites.IndexOf(_draggedSprite);
        return true;
    }

    /// <summary>
    /// Moves the dragged sprite to the given cell; does nothing without a drag or outside the grid.
    /// </summary>
    public void ContinueSpriteDrag(int tileX, int tileY)
    {
        // A move to a cell outside the grid is ignored, and the sprite stays at its last valid
        // cell.
        if (_draggedSprite == null || !IsInBounds(tileX, tileY))
            return;
        UpdateClick(tileX, tileY);
        // The slot's X and Y notifications reach OnSpriteSlotPropertyChanged, which moves the
        // marker to the new cell.
        _draggedSprite.X = tileX;
        _draggedSprite.Y = tileY;
    }

    /// <summary>
    /// Ends the drag; later ContinueSpriteDrag calls do nothing until a new BeginSpriteDrag.
    /// </summary>
    public void EndSpriteDrag() => _draggedSprite = null;

    private LocalSpriteSlotViewModel? _draggedSprite;

    /// <summary>
    /// Discards the current map's unsaved state and loads the map SelectMap was asked for.
    /// </summary>
    [RelayCommand]
    private void ConfirmDiscardMap()
    {
        // Only the tile grid is lost here. The failed TryCompressCurrentMap had already written
        // the tileset assignment, palettes, sprites, battle slots and tile properties into the ROM
        // image before its size check.
        IsDiscardConfirmVisible = false;
        // LoadMap overwrites every working copy from the ROM image, and it keeps the picker on the
        // new index without re-entering SelectMap.
        if (_pendingMapIndex is int pending)
            LoadMap(pending);
        _pendingMapIndex = null;
    }

    [RelayCommand]
    private void CancelDiscardMap()
    {
        IsDiscardConfirmVisible = false;
        _pendingMapIndex = null;
    }

    /// <summary>
    /// Writes the current map's tileset, palettes, sprites, battle slots and tile properties
    /// into the ROM image and compresses the map. Returns false only when the map is too
    /// complex to compress.
    /// </summary>
    private bool TryCompressCurrentMap()
    {
        // Without data or a ROM there is nothing to write, so this reports success and the map
        // switch goes ahead.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return true;

        // These writes come before the size check, so they reach the ROM image even when
        // compression is refused.
        CommitSelectedTileProperties();
        LocalMapWriter.WriteTilesetAssignment(rom, _data, _currentMapIndex, _currentTileset);
        LocalMapWriter.WritePalettes(rom, _data, _currentMapIndex, _backgroundPalette, _controlPalette, _spritePalette);
        LocalMapSpriteWriter.Write(rom, _data, _currentMapIndex, _spriteRecord);
        WriteBattleSlots(rom, _data, _currentMapIndex);
        // A negative KAB value is the signal that the grid will not fit once compressed.
        if (LocalMapKabCalculator.Calculate(rom, _data, _currentMapIndex, _map) < 0)
            return false;
        // Compression runs only after the size check has passed.
        LocalMapWriter.Compress(rom, _data, _currentMapIndex, _map);
        return true;
    }

    /// <summary>
    /// Loads everything that belongs to one map — tiles, tileset, palettes, sprites and
    /// battle slots — and repaints.
    /// </summary>
    private void LoadMap(int mapIndex)
    {
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;

        // Must be set before SelectedMapIndex. The property's change hook calls SelectMap, which
        // then sees the same index and returns instead of compressing the map again.
        _currentMapIndex = mapIndex;
        SelectedMapIndex = mapIndex;

        // A new grid array replaces the old one, so the base painter sees it through Map from now
        // on.
        _map = LocalMapReader.Decompress(rom, _data, mapIndex);
        // Runs OnSelectedTilesetIndexChanged only when the index differs from the previous map's.
        // That hook commits the old tile record and rebuilds tiles with the palette still in
        // memory.
        SelectedTilesetIndex = LocalMapReader.GetAssignedTileset(rom, _data, mapIndex);
        // Set directly to cover an unchanged index, when the change hook does not run. The
        // notification on the next line is raised either way.
        _currentTileset = SelectedTilesetIndex;
        OnPropertyChanged(nameof(SelectedTilesetIndex));

        // The palettes are read after the map index is set, and the swatches are refreshed from
        // the new arrays.
        _backgroundPalette = LocalMapReader.LoadPalette(rom, _data, mapIndex);
        _controlPalette = LocalMapReader.LoadControlPalette(rom, _data, mapIndex);
        _spritePalette = LocalMapReader.LoadSpritePalette(rom, _data, mapIndex);
        RefreshPaletteSwatches();

        // Both read at _currentMapIndex, which is why that field is assigned first.
        LoadSprites(rom);
        LoadBattleSlots(rom);

        // This rebuild uses the new map's palette, whatever the tileset hook did earlier with the
        // old one.
        RebuildTileGraphicsAndImages();
        RefreshKab();
        // Resets the last-click marker to the top-left cell of the new map.
        UpdateClick(0, 0);
        LoadSelectedTileProperties();
    }

    /// <summary>
    /// Picks the tile to paint with — marks its card selected and moves the picker.
    /// Unlike SwitchToTile, does not touch the Properties panel.
    /// </summary>
    [RelayCommand]
    private void SelectTile(int tileId)
    {
        // An id outside the current picker list is ignored, leaving the selection unchanged.
        if (tileId < 0 || tileId >= TilePickerItems.Count)
            return;
        SelectedTileId = tileId;
        // Exactly one card ends up marked selected: the one whose TileId matches.
        foreach (OverworldTilePickerItemViewModel item in TilePickerItems)
            item.IsSelected = item.TileId == tileId;
    }

    /// <summary>
    /// Commits the outgoing tile's Properties-panel edits, selects the new tile and loads
    /// its properties.
    /// </summary>
    [RelayCommand]
    private void SwitchToTile(int tileId)
    {
        // Out-of-range ids are ignored, so no commit happens either.
        if (tileId < 0 || tileId >= TilePickerItems.Count)
            return;
        // Must run before SelectTile, because the commit writes at SelectedTileId and SelectTile
        // changes it.
        CommitSelectedTileProperties();
        SelectTile(tileId);
        LoadSelectedTileProperties();
    }

    /// <summary>
    /// Writes the Properties panel's current tile record back for the current tileset.
    /// </summary>
    private void CommitSelectedTileProperties()
    {
        // Nothing is written before the first properties panel exists.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom || SelectedTileProperties == null)
            return;
        // Writes the panel's record to the tile at SelectedTileId in _currentTileset. Callers must
        // commit before changing either of them.
        LocalTileDataWriter.Write(rom, _data, _currentTileset, SelectedTileId, SelectedTileProperties.Record);
    }

    /// <summary>
    /// Rebuilds the Properties panel from the tile SelectedTileId points at in the current
    /// tileset.
    /// </summary>
    private void LoadSelectedTileProperties()
    {
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;

        // Unhook from the outgoing tile's view model before it is replaced.
        if (SelectedTileProperties != null)
            SelectedTileProperties.PropertyChanged -= SelectedTileProperties_PropertyChanged;
        // Read from the ROM image, so edits committed earlier for this tile show again.
        LocalTileDataRecord record = LocalTileDataReader.Read(rom, _data, _currentTileset, SelectedTileId);
        SelectedTileProperties = new LocalTileDataViewModel(record, LoadTreasureChestFields, CommitTreasureChestFields);
        // Teleport field edits in the panel are pushed to the Teleports panel through this
        // handler.
        SelectedTileProperties.PropertyChanged += SelectedTileProperties_PropertyChanged;

        SyncTeleportsPanelToSelectedTile();
    }

    private void SelectedTileProperties_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two teleport fields matter; other property changes are ignored.
        if (e.PropertyName is nameof(LocalTileDataViewModel.TeleportIndex) or nameof(LocalTileDataViewModel.Teleport))
            SyncTeleportsPanelToSelectedTile();
    }

    /// <summary>
    /// Mirrors the Properties panel's 'Teleport' field onto the Teleports panel.
    /// </summary>
    private void SyncTeleportsPanelToSelectedTile()
    {
        // Does nothing unless the selected tile is marked as a teleport.
        if (_data == null || Teleports is not { } panel || SelectedTileProperties is not { Teleport: true } props)
            return;
        // The panel lists the records counted by OnTeleportCount first. For example, with a count
        // of 32 and TeleportIndex 5, panel entry 37 is selected.
        panel.SelectTeleport(_data.RomValues.GetCount("OnTeleportCount") + props.TeleportIndex);
    }

    private (int ItemIndex, int Price) LoadTreasureChestFields(int tcIndex)
    {
        // An out-of-range chest, or missing data, gives item -1 and price 0.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom || tcIndex < 0 || tcIndex >= TreasureChestNames.Count)
            return (-1, 0);
        int itemIndex = LocalTreasureChestReader.ReadItemIndex(rom, _data, tcIndex);
        // The price is read only when the chest's item index is valid.
        int price = itemIndex >= 0 ? LocalTreasureChestReader.ReadItemPrice(rom, _data, itemIndex) : 0;
        return (itemIndex, price);
    }

    private void CommitTreasureChestFields(int tcIndex, int itemIndex, int price)
    {
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom || tcIndex < 0 || tcIndex >= TreasureChestNames.Count)
            return;
        // The price is stored per item, not per chest, so chests that hold the same item share it.
        LocalTreasureChestWriter.WriteItemIndex(rom, _data, tcIndex, itemIndex);
        if (itemIndex >= 0)
            LocalTreasureChestWriter.WriteItemPrice(rom, _data, itemIndex, price);
    }

    [RelayCommand]
    private void ViewTeleports()
    {
        // Toggles the panel; the panel keeps its own state while hidden.
        IsTeleportsPanelVisible = !IsTeleportsPanelVisible;
    }

    [RelayCommand]
    private void FindKab() => RefreshKab();

    private void RefreshKab()
    {
        // Without data or a ROM, KabValue keeps its last value.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;
        // Computed for the grid of _currentMapIndex as it is in memory, including edits not yet
        // compressed.
        KabValue = LocalMapKabCalculator.Calculate(rom, _data, _currentMapIndex, _map);
    }

    /// <summary>
    /// Rebuilds both palette halves' pixel caches from scratch and re-renders whichever one
    /// is currently active.
    /// </summary>
    private void RebuildTileGraphicsAndImages()
    {
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;

        // Half select 0 (normal, slots 0-15) / 1 (rooms, slots 16-31).
        ReadOnlySpan<byte> normalPalette = LocalMapReader.SelectPaletteHalf(_backgroundPalette, showRooms: false);
        ReadOnlySpan<byte> roomsPalette = LocalMapReader.SelectPaletteHalf(_backgroundPalette, showRooms: true);

        // Both halves share the tileset's tint row (tileset + 1) and tint variant.
        uint[][] normalPal = NesTintPalette.Build(NesTintPalette.GetTintVariant(_data, _currentTileset + 1));
        // The tint row index is the tileset index plus one. When that row is missing from
        // TintTiles, null is passed and BuildTiles gets no tint row.
        List<byte>? normalTintRow = _currentTileset + 1 >= 0 && _currentTileset + 1 < _data.TintTiles.Count
            ? _data.TintTiles[_currentTileset + 1] : null;
        // Both halves are rendered in full on every rebuild, so each palette, tint or graphic edit
        // costs two BuildTiles passes.
        _tilePixelDataNormal = LocalMapReader.BuildTiles(rom, _data, _currentTileset, normalPalette, normalPal, normalTintRow).ToList();
        _tilePixelDataRooms = LocalMapReader.BuildTiles(rom, _data, _currentTileset, roomsPalette, normalPal, normalTintRow).ToList();

        // Rebuilding alone changes nothing on screen; ApplyActiveTileSet republishes the active
        // half.
        ApplyActiveTileSet();
    }

    /// <summary>
    /// Picks which of _tilePixelDataNormal/_tilePixelDataRooms the UI reads from (tile
    /// picker thumbnails and map composition) and re-renders everything from it.
    /// </summary>
    private void ApplyActiveTileSet()
    {
        // An alias to one cache, not a copy, so a later rebuild must call this again.
        _tilePixelData = ShowRooms ? _tilePixelDataRooms : _tilePixelDataNormal;
        // One 16x16 bitmap per tile, in tile id order, so the list index equals the tile id.
        _tileImages = _tilePixelData
            .Select(pixels => (IImage)BitmapBuilder.CreateBitmap(pixels, 16, 16))
            .ToList();

        // Saved before Clear, because the picker list is rebuilt from scratch.
        int currentTileId = SelectedTileId;
        TilePickerItems.Clear();
        for (int i = 0; i < _tileImages.Count; i++)
            TilePickerItems.Add(new OverworldTilePickerItemViewModel(i, _tileImages[i]));
        // Keeps the same tile id if it still exists, otherwise falls back to 0. SelectTile leaves
        // the Properties panel alone; with an empty list, SelectTile(0) returns at its bounds
        // check.
        SelectTile(currentTileId >= 0 && currentTileId < TilePickerItems.Count ? currentTileId : 0);

        // The map image is recomposed from the newly active pixel cache.
        RecomposeMapImage();
    }

    /// <summary>
    /// Opens the Tint Picker for a tile of the current tileset, when its tint is editable,
    /// and rebuilds the tiles after a tint is applied.
    /// </summary>
    [RelayCommand]
    private void OpenTintPicker(int tileId)
    {
        // Ignored without data or for an id outside the picker list.
        if (_data == null || tileId < 0 || tileId >= TilePickerItems.Count)
            return;

        // The same tint row, tileset + 1, that RebuildTileGraphicsAndImages renders with.
        int row = _currentTileset + 1;
        if (!TintAssignment.CanEdit(_data, row, tileId))
            return;

        // A blank or missing tileset label falls back to "Tileset n".
        string tilesetName = _currentTileset < TilesetNames.Count && !string.IsNullOrWhiteSpace(TilesetNames[_currentTileset])
            ? TilesetNames[_currentTileset]
            : $"Tileset {_currentTileset}";

        // The picker opens with the tile's current tint, the row's variant and the global variant.
        // Its callback applies the choice and re-renders both halves.
        TintPicker.Open(
            _data.TintTiles[row][tileId], NesTintPalette.GetTintVariant(_data, row), _data.TintVariant,
            tilesetName,
            (tint, tintVariant) =>
            {
                TintAssignment.Apply(_data, row, tileId, tint, tintVariant);
                RebuildTileGraphicsAndImages();
            });
    }

    /// <summary>
    /// Opens the pixel editor for a tile's source graphic, shown with the palette half that
    /// is currently active. Edits stay in memory until CommitSourceTileEditor.
    /// </summary>
    [RelayCommand]
    private void OpenSourceTileEditor(int tileId)
    {
        // Needs data, a ROM and a tile id inside the current picker list.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom || tileId < 0 || tileId >= TilePickerItems.Count)
            return;

        SelectTile(tileId);

        // Captures the half for the popup's whole life, so toggling Show Rooms while it is open
        // changes neither its colours nor where its swatch clicks go.
        _sourceTileEditorShowRooms = ShowRooms;
        byte[] palette = LocalMapReader.SelectPaletteHalf(_backgroundPalette, _sourceTileEditorShowRooms).ToArray();
        string tilesetName = _currentTileset < TilesetNames.Count
            ? TilesetNames[_currentTileset]
            : $"Tileset {_currentTileset}";
        // The graphic is read for this tile in the current tileset. Edits stay in the returned
        // object until CommitSourceTileEditor writes it.
        ActiveSourceTileEditor = new SourceTileEditorViewModel(
            OverworldTileGraphicReader.Read(rom, _data, tileId, _currentTileset),
            palette, $"{tilesetName} Pattern Tables", OpenSourceTilePaletteSwatch);
        IsSourceTileEditorOverlayVisible = true;
    }

    /// <summary>
    /// Writes the edited graphic back and rebuilds the tiles and map image, then closes.
    /// </summary>
    [RelayCommand]
    private void CommitSourceTileEditor()
    {
        // The graphic is written only when the editor, the data and the ROM are all present. The
        // overlay closes in every case.
        if (ActiveSourceTileEditor != null && _data is { } data && Shell.CurrentSession?.Project.Rom is { } rom)
        {
            OverworldTileGraphicWriter.Write(rom, data, ActiveSourceTileEditor.Graphic);
            RebuildTileGraphicsAndImages();
        }
        CloseSourceTileEditorOverlay();
    }

    [RelayCommand]
    private void CancelSourceTileEditor() => CloseSourceTileEditorOverlay();

    private void CloseSourceTileEditorOverlay()
    {
        IsSourceTileEditorOverlayVisible = false;
        ActiveSourceTileEditor = null;
    }

    /// <summary>
    /// Forwards a swatch click from the source tile popup into the background palette
    /// picker, offset by +16 when the popup was opened with Show Rooms on.
    /// </summary>
    [RelayCommand]
    private void OpenSourceTilePaletteSwatch(int relativeSlotIndex)
    {
        // For example, with Show Rooms on, relative slot 3 maps to background slot 19.
        int slotIndex = (_sourceTileEditorShowRooms ? 16 : 0) + relativeSlotIndex;
        OpenBackgroundPaletteSwatch(slotIndex);
    }

    [RelayCommand]
    private void OpenBackgroundPaletteSwatch(int slotIndex)
    {
        // Only slots 0-31 of the background palette are accepted.
        if (slotIndex < 0 || slotIndex >= _backgroundPalette.Length)
            return;
        // Slots below 16 belong to the normal half and the rest to the rooms half, so the
        // highlight lands in the right strip.
        OverworldPaletteSwatchViewModel.SelectSlot(
            slotIndex < 16 ? BackgroundPaletteNormal : BackgroundPaletteRooms, slotIndex);
        // Tells OnLocalPaletteColorPicked which array the picked colour belongs to.
        _editingPaletteGroup = LocalPaletteGroup.Background;
        LocalPalettePicker.Open(slotIndex, _backgroundPalette[slotIndex]);
    }

    [RelayCommand]
    private void OpenControlPaletteSwatch(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= _controlPalette.Length)
            return;
        OverworldPaletteSwatchViewModel.SelectSlot(ControlPaletteSwatches, slotIndex);
        _editingPaletteGroup = LocalPaletteGroup.Control;
        LocalPalettePicker.Open(slotIndex, _controlPalette[slotIndex]);
    }

    [RelayCommand]
    private void OpenSpritePaletteSwatch(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= _spritePalette.Length)
            return;
        OverworldPaletteSwatchViewModel.SelectSlot(SpritePaletteSwatches, slotIndex);
        _editingPaletteGroup = LocalPaletteGroup.Sprite;
        LocalPalettePicker.Open(slotIndex, _spritePalette[slotIndex]);
    }

    private enum LocalPaletteGroup { Background, Control, Sprite }
    private LocalPaletteGroup _editingPaletteGroup;

    private void OnLocalPaletteColorPicked(int slotIndex, byte nesIndex)
    {
        // slotIndex is the one passed to LocalPalettePicker.Open. For example, picking for
        // background slot 20 (20 % 4 == 0) sets all eight shared slots and control slot 0.
        switch (_editingPaletteGroup)
        {
            case LocalPaletteGroup.Background:
                // Every fourth slot is the shared background colour, so all of them
                // update together rather than only the clicked one.
                if (slotIndex % 4 == 0)
                    SetSharedBackgroundByte(nesIndex);
                else
                    _backgroundPalette[slotIndex] = nesIndex;
                break;
            case LocalPaletteGroup.Control:
                // Written before the shared update; for slot 0 the shared update writes the same
                // value again.
                _controlPalette[slotIndex] = nesIndex;
                // Control palette slot 0 is the same shared background colour.
                if (slotIndex == 0)
                    SetSharedBackgroundByte(nesIndex);
                break;
            case LocalPaletteGroup.Sprite:
                _spritePalette[slotIndex] = nesIndex;
                break;
        }

        // Swatches, tiles and sprite thumbnails are all refreshed after any group changes, since
        // tiles and thumbnails read these arrays.
        RefreshPaletteSwatches();
        RebuildTileGraphicsAndImages();
        RefreshAllSpriteThumbnails();
        // Keep an open source tile popup's swatch strip in step with the edit.
        if (ActiveSourceTileEditor != null)
        {
            // Reads the half captured when the popup opened, not the current Show Rooms state.
            byte[] palette = LocalMapReader.SelectPaletteHalf(_backgroundPalette, _sourceTileEditorShowRooms).ToArray();
            ActiveSourceTileEditor.RefreshPaletteColors(palette);
        }
    }

    private void SetSharedBackgroundByte(byte nesIndex)
    {
        // Control slot 0 mirrors the shared colour too, so a change from either side keeps all
        // nine bytes equal.
        _controlPalette[0] = nesIndex;
        // Steps by four over all 32 bytes: slots 0, 4, 8, ..., 28.
        for (int i = 0; i < _backgroundPalette.Length; i += 4)
            _backgroundPalette[i] = nesIndex;
    }

    private void RefreshPaletteSwatches()
    {
        // Each swatch's SlotIndex indexes its own array, and the stored NES index selects the RGB
        // value from NesPalette.Colors.
        foreach (OverworldPaletteSwatchViewModel swatch in BackgroundPaletteNormal)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_backgroundPalette[swatch.SlotIndex]]);
        foreach (OverworldPaletteSwatchViewModel swatch in BackgroundPaletteRooms)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_backgroundPalette[swatch.SlotIndex]]);
        foreach (OverworldPaletteSwatchViewModel swatch in ControlPaletteSwatches)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_controlPalette[swatch.SlotIndex]]);
        foreach (OverworldPaletteSwatchViewModel swatch in SpritePaletteSwatches)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_spritePalette[swatch.SlotIndex]]);
    }

    /// <summary>
    /// Builds an opaque brush from a 0xRRGGBB <see cref="NesPalette"/> colour.
    /// </summary>
    private static SolidColorBrush ToAvaloniaBrush(uint rgb) =>
        new(Color.FromRgb((byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF)));

    private void RecomposeMapImage()
    {
        if (MapImage == null)
            return;
        // Composes the whole map into one tightly packed RGBA buffer from the active pixel cache.
        byte[] pixels = LocalMapReader.ComposeMapPixels(_map, _tilePixelData);
        // Locks the bitmap's framebuffer for direct writes.
        using var fb = MapImage.Lock();
        // A source row is MapPixelSize * 4 bytes. The framebuffer's RowBytes may be larger, so
        // rows are copied one at a time.
        int rowBytes = MapPixelSize * 4;
        // Each row goes to its framebuffer row start, fb.Address + y * fb.RowBytes.
        for (int y = 0; y < MapPixelSize; y++)
            Marshal.Copy(pixels, y * rowBytes, fb.Address + y * fb.RowBytes, rowBytes);
        RaiseMapImageChanged();
    }

    /// <summary>
    /// Export/Import Map — a whole-map raw dump through RawMapDumpIO. A successful import
    /// recomposes the map view and refreshes KAB.
    /// </summary>
    public bool ExportMapToFile(string path) => RawMapDumpIO.Export(path, _map, 64, 64, Shell.ShowToast);

    /// <summary>
    /// The grid array is handed to the import as is, with the same 64x64 size used for export.
    /// </summary>
    public bool ImportMapFromFile(string path)
    {
        // On failure the map view and KAB are left as they were, and the import reports through
        // the shell's toast.
        if (!RawMapDumpIO.Import(path, _map, 64, 64, Shell.ShowToast))
            return false;
        RecomposeMapImage();
        RefreshKab();
        return true;
    }

    private List<byte> GetCustomToolGrid(int customToolIndex)
    {
        // The same row formula as ResolveSmartToolRow, so both read the same Smart Tools entry.
        int row = 3 + _currentTileset * 2 + customToolIndex;
        var tools = _data?.SmartTools;
        // A missing or out-of-range row gives nine zero bytes instead of failing.
        if (tools == null || row < 0 || row >= tools.Count)
            return Enumerable.Repeat((byte)0, 9).ToList();
        // Returns a copy, so edits in the overlay reach SmartTools only through
        // CommitCustomizeTool.
        return new List<byte>(tools[row]);
    }

    [RelayCommand]
    private void OpenCustomizeTool()
    {
        // CanCustomizeTool comes from the base class; when it is false, nothing opens.
        if (!CanCustomizeTool)
            return;

        // For example, tool index 3 gives custom slot 1, which with tileset 2 is row 3 + 4 + 1 =
        // 8.
        _activeCustomizeToolSlot = SelectedToolIndex - 2;
        // The overlay gets the tile image list current at this moment, plus its own copy of the
        // grid.
        ActiveCustomizeTool = new CustomizeToolViewModel(TileImages, GetCustomToolGrid(_activeCustomizeToolSlot));
        IsCustomizeToolOverlayVisible = true;
    }

    [RelayCommand]
    private void CommitCustomizeTool()
    {
        // Replaces the whole row with a copy of the overlay's grid. A row out of range is skipped,
        // and the overlay still closes.
        if (ActiveCustomizeTool != null && _data?.SmartTools is { } tools)
        {
            int row = 3 + _currentTileset * 2 + _activeCustomizeToolSlot;
            if (row >= 0 && row < tools.Count)
                tools[row] = new List<byte>(ActiveCustomizeTool.Grid);
        }
        CloseCustomizeToolOverlay();
    }
    [RelayCommand]
    private void CancelCustomizeTool() => CloseCustomizeToolOverlay();

    private void CloseCustomizeToolOverlay()
    {
        IsCustomizeToolOverlayVisible = false;
        ActiveCustomizeTool = null;
    }

    [RelayCommand]
    private void OpenSpriteGraphicEditor()
    {
        // Needs data and a ROM; otherwise nothing opens.
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;
        if (SelectedSpriteIndex < 0 || SelectedSpriteIndex >= Sprites.Count)
            return;

        LocalSpriteSlotViewModel slot = Sprites[SelectedSpriteIndex];
        // Value 0 marks an empty slot, the same rule that hides its marker, so there is no graphic
        // to edit.
        if (slot.Value == 0)
            return;

        // Index and bitmap are captured together, so commit writes the bitmap back to the graphic
        // it came from.
        _activeSpriteGraphicIndex = slot.SpriteGraphicIndex;
        _activeSpriteGraphicBitmap = LocalSpriteGraphicReader.ReadPixelBitmap(rom, _data, _activeSpriteGraphicIndex);

        // Declared before construction so the colour lambda can refer to the editor. Until the
        // assignment completes, the lambda falls back to block 0.
        ChrBlockPixelEditorViewModel spriteGraphicEditor = null!;
        spriteGraphicEditor = new ChrBlockPixelEditorViewModel(
            _activeSpriteGraphicBitmap, 16,
            BuildSpriteGraphicBlockImage, pixelValue => ResolveSpriteGraphicColor(spriteGraphicEditor?.SelectedBlockIndex ?? 0, pixelValue));
        // Keeps the swatch highlight in step with the editor's colour slot;
        // CloseSpriteGraphicEditorOverlay removes this handler again.
        spriteGraphicEditor.PropertyChanged += OnSpriteGraphicEditorPropertyChanged;
        ActiveSpriteGraphicEditor = spriteGraphicEditor;

        // Image export reads the captured bitmap, and import goes to the editor's ReplaceBitmap,
        // so an import stays in memory until commit. The palette predicate picks slots 0 and 4,
        // the slots no sprite pixel is drawn with.
        SpriteGraphicImageTransfer = new ChrImageTransfer(
            () => _activeSpriteGraphicIndex < SpriteGraphicNames.Count
                ? SpriteGraphicNames[_activeSpriteGraphicIndex]
                : $"Sprite Graphic {_activeSpriteGraphicIndex}",
            () => _activeSpriteGraphicBitmap!,
            () => ChrImageLayout.Sequential(8, 2,
                i => (byte)(LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(i) ? 1 : 0)),
            () => ChrImageTransfer.ResolveNesPalette(_spritePalette, i => i % 4 == 0),
            spriteGraphicEditor.ReplaceBitmap);

        // Shown before the swatches are filled; both happen in this same call.
        IsSpriteGraphicEditorOverlayVisible = true;
        // Filled only once the editor exists, because the selected swatch comes from the editor's
        // SelectedColorSlot.
        RefreshSpriteGraphicPaintColors();
    }

    private void RefreshSpriteGraphicPaintColors()
    {
        SpriteGraphicTopColors.Clear();
        SpriteGraphicBottomColors.Clear();
        // Slot 1 is highlighted when no editor is open.
        int selectedSlot = ActiveSpriteGraphicEditor?.SelectedColorSlot ?? 1;
        // Both strips use SlotIndex 1-3, so one selected colour slot highlights the same position
        // in each strip.
        foreach (int paletteSlot in new[] { 1, 2, 3 })
        {
            SpriteGraphicTopColors.Add(new SpriteGraphicColorSwatchViewModel(paletteSlot)
            {
                Color = ToAvaloniaBrush(NesPalette.Colors[_spritePalette[paletteSlot]]),
                IsSelected = paletteSlot == selectedSlot
            });
        }
        foreach (int paletteSlot in new[] { 1, 2, 3 })
        {
            // The bottom strip reads sprite palette slots 4 + 1 to 4 + 3, that is 5-7.
            SpriteGraphicBottomColors.Add(new SpriteGraphicColorSwatchViewModel(paletteSlot)
            {
                Color = ToAvaloniaBrush(NesPalette.Colors[_spritePalette[4 + paletteSlot]]),
                IsSelected = paletteSlot == selectedSlot
            });
        }
    }

    private void OnSpriteGraphicEditorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only colour slot changes matter, and only while an editor is open.
        if (e.PropertyName != nameof(ChrBlockPixelEditorViewModel.SelectedColorSlot) ||
            ActiveSpriteGraphicEditor is not { } editor)
            return;
        foreach (SpriteGraphicColorSwatchViewModel swatch in SpriteGraphicTopColors)
            swatch.IsSelected = swatch.SlotIndex == editor.SelectedColorSlot;
        foreach (SpriteGraphicColorSwatchViewModel swatch in SpriteGraphicBottomColors)
            swatch.IsSelected = swatch.SlotIndex == editor.SelectedColorSlot;
    }

    [RelayCommand]
    private void SelectSpriteGraphicColor(int slotIndex)
    {
        // Setting the slot raises the editor's change notification, which updates both swatch
        // strips.
        if (ActiveSpriteGraphicEditor is { } editor)
            editor.SelectedColorSlot = slotIndex;
    }

    /// <summary>
    /// Writes the sprite graphic editor's in-memory bitmap back, refreshes the sprite
    /// thumbnails, then closes the overlay.
    /// </summary>
    [RelayCommand]
    private void CommitSpriteGraphicEditor()
    {
        // Nothing is written unless the editor, its bitmap, the data and the ROM are all present.
        // The overlay closes either way.
        if (ActiveSpriteGraphicEditor is { } editor && _activeSpriteGraphicBitmap != null && _data != null &&
            Shell.CurrentSession?.Project.Rom is { } rom)
        {
            // Writes to the graphic index captured at open time.
            LocalSpriteGraphicWriter.WritePixelBitmap(rom, _data, _activeSpriteGraphicIndex, _activeSpriteGraphicBitmap);
            // All slots are refreshed, since several sprites can share the edited graphic.
            RefreshAllSpriteThumbnails();
        }
        CloseSpriteGraphicEditorOverlay();
    }

    [RelayCommand]
    private void CancelSpriteGraphicEditor() => CloseSpriteGraphicEditorOverlay();

    private void CloseSpriteGraphicEditorOverlay()
    {
        // Detached before the editor is dropped, so the closed editor no longer updates these
        // swatches.
        if (ActiveSpriteGraphicEditor != null)
            ActiveSpriteGraphicEditor.PropertyChanged -= OnSpriteGraphicEditorPropertyChanged;
        IsSpriteGraphicEditorOverlayVisible = false;
        ActiveSpriteGraphicEditor = null;
        SpriteGraphicImageTransfer = null;
        _activeSpriteGraphicBitmap = null;
        SpriteGraphicTopColors.Clear();
        SpriteGraphicBottomColors.Clear();
    }

    /// <summary>
    /// Renders one 8x8 block of the sprite graphic being edited.
    /// </summary>
    private IImage BuildSpriteGraphicBlockImage(int blockIndex)
    {
        // Read only while the overlay is open; CloseSpriteGraphicEditorOverlay clears it
        // afterwards.
        byte[] bitmap = _activeSpriteGraphicBitmap!;
        // The block's display position decides the palette half: 0 for the top and 1 for the
        // bottom.
        int half = LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(blockIndex) ? 1 : 0;
        // Each block takes 64 bytes, one per pixel, so block 2 starts at byte 128.
        int blockStart = blockIndex * 64;
        byte[] rgba = new byte[8 * 8 * 4];
        for (int pixelInBlock = 0; pixelInBlock < 64; pixelInBlock++)
        {
            byte pixelValue = bitmap[blockStart + pixelInBlock];
            // Pixel value 0 gives alpha 0, with its colour bytes left at zero.
            byte alpha = TryResolveSpriteGraphicRgb(half, pixelValue, out uint rgb) ? byte.MaxValue : byte.MinValue;
            // The bytes go out in B, G, R, A order from the 0xRRGGBB value.
            rgba[pixelInBlock * 4] = (byte)(rgb & 0xFF);
            rgba[pixelInBlock * 4 + 1] = (byte)(rgb >> 8 & 0xFF);
            rgba[pixelInBlock * 4 + 2] = (byte)(rgb >> 16 & 0xFF);
            rgba[pixelInBlock * 4 + 3] = alpha;
        }
        return BitmapBuilder.CreateBitmap(rgba, 8, 8);
    }

    /// <summary>
    /// Resolves a pixel value through this Local Map's own Sprite Palette half; pixel 0 is
    /// transparent.
    /// </summary>
    private IBrush ResolveSpriteGraphicColor(int blockIndex, int pixelValue)
    {
        int half = LocalSpriteGraphicReader.IsBottomHalfDisplayPosition(blockIndex) ? 1 : 0;
        return TryResolveSpriteGraphicRgb(half, pixelValue, out uint rgb)
            ? ToAvaloniaBrush(rgb)
            : Brushes.Transparent;
    }

    /// <summary>
    /// Pixel 0 is transparent; other values index the sprite palette from the half's base.
    /// </summary>
    private bool TryResolveSpriteGraphicRgb(int half, int pixelValue, out uint rgb)
    {
        // Pixel 0 is transparent, so palette slots 0 and 4 are never used for a colour.
        if (pixelValue == 0)
        {
            rgb = 0;
            return false;
        }
        // For example, half 1 with pixel value 2 reads _spritePalette[6].
        byte nesIndex = _spritePalette[half * 4 + pixelValue];
        rgb = NesPalette.Colors[nesIndex];
        return true;
    }

    [RelayCommand]
    private void RenameSprite()
    {
        // Needs a selected sprite within the 16 slots.
        if (SelectedSpriteIndex < 0 || SelectedSpriteIndex >= Sprites.Count)
            return;
        // The slot's Value indexes the sprite labels, and an empty or out-of-range value has no
        // name to rename.
        int index = Sprites[SelectedSpriteIndex].Value;
        if (index < 0 || index >= SpriteNames.Count)
            return;
        // The numeric argument passed to RenamePrompt differs per label kind. The callback edits
        // the shared label list in place and raises a notification so bindings pick up the new
        // text.
        RenamePrompt.Open("Rename Sprite", SpriteNames[index], 25,
            newName => { SpriteNames[index] = newName; OnPropertyChanged(nameof(SpriteNames)); });
    }

    [RelayCommand]
    private void RenameSpriteGraphic()
    {
        if (SelectedSpriteIndex < 0 || SelectedSpriteIndex >= Sprites.Count)
            return;
        // The slot's graphic index picks the sprite graphic label.
        int index = Sprites[SelectedSpriteIndex].SpriteGraphicIndex;
        if (index < 0 || index >= SpriteGraphicNames.Count)
            return;
        RenamePrompt.Open("Rename Sprite Graphic", SpriteGraphicNames[index], 10,
            newName => { SpriteGraphicNames[index] = newName; OnPropertyChanged(nameof(SpriteGraphicNames)); });
    }

    [RelayCommand]
    private void RenameMap()
    {
        // The index is copied into a local, so the callback renames the map that was selected when
        // the prompt opened.
        if (SelectedMapIndex < 0 || SelectedMapIndex >= MapLabels.Count)
            return;
        int index = SelectedMapIndex;
        RenamePrompt.Open("Rename Map", MapLabels[index], 20,
            newName => { MapLabels[index] = newName; OnPropertyChanged(nameof(MapLabels)); });
    }

    [RelayCommand]
    private void RenameTileset()
    {
        if (SelectedTilesetIndex < 0 || SelectedTilesetIndex >= TilesetNames.Count)
            return;
        int index = SelectedTilesetIndex;
        RenamePrompt.Open("Rename Tileset", TilesetNames[index], 10,
            newName => { TilesetNames[index] = newName; OnPropertyChanged(nameof(TilesetNames)); });
    }

    [RelayCommand]
    private void RenameTc()
    {
        // Only a tile marked as a treasure chest has a chest name to rename.
        if (_data == null || SelectedTileProperties is not { Tc: true } tp)
            return;
        int index = tp.TcIndex;
        if (index < 0 || index >= TreasureChestNames.Count)
            return;
        RenamePrompt.Open("Rename Treasure Chest", TreasureChestNames[index], 20,
            newName => { TreasureChestNames[index] = newName; OnPropertyChanged(nameof(TreasureChestNames)); });
    }

    /// <summary>
    /// The base commit runs only after a successful save, so a map too complex to compress is not
    /// marked as committed.
    /// </summary>
    protected override void OnCommit() { if (TrySaveAll()) base.OnCommit(); }

    /// <summary>See TileMapPaintingViewModelBase.TrySaveAll's override contract.</summary>
    public override bool TrySaveAll()
    {
        // In the error state, or without data, there is nothing to write, and the caller is
        // allowed to go on.
        if (HasError || _data == null)
            return true;
        // Safe to dereference here because HasError is false only when the constructor found a
        // session.
        ProjectSession session = Shell.CurrentSession!;
        byte[] rom = session.Project.Rom;

        // The same writes as TryCompressCurrentMap, done before the size check, so they stay in
        // the ROM image even when the save is refused.
        CommitSelectedTileProperties();
        LocalMapWriter.WriteTilesetAssignment(rom, session.Data, _currentMapIndex, _currentTileset);
        LocalMapWriter.WritePalettes(rom, session.Data, _currentMapIndex, _backgroundPalette, _controlPalette, _spritePalette);
        LocalMapSpriteWriter.Write(rom, session.Data, _currentMapIndex, _spriteRecord);
        WriteBattleSlots(rom, session.Data, _currentMapIndex);
        // Teleports are written here for all maps, since a map switch does not write them.
        TeleportWriter.WriteAll(rom, _teleportRecords, session.Data);
        // The same negative-KAB test that makes SelectMap show the discard prompt.
        if (LocalMapKabCalculator.Calculate(rom, session.Data, _currentMapIndex, _map) < 0)
        {
            // The map doesn't fit once compressed — report it and don't save.
            Shell.ShowToast("Map is too complex to save. Did not save to ROM.");
            return false;
        }
        LocalMapWriter.Compress(rom, session.Data, _currentMapIndex, _map);

        // The project, its data and the ROM image are serialized together with the named offsets
        // listed here.
        session.Serialization.Save(session.Project, session.Data, rom, new[]
        {
            "Bank00BaseOffset",
            "MapOffset",
            "Bank05BaseOffset",
            "Bank06BaseOffset",
            "TilesetPatternTableOffset",
            "OverworldPatternTableOffset",
            "BattleDomainOffset",
            "BattleProbabilityOffset",
            "ItemPriceOffset",
        });
        // Also saves the project data, including the label lists this editor renames in place.
        ProjectFileService.SaveData(session.Project, session.Data);
        MarkSessionSaved();
        return true;
    }

    private void LoadSprites(byte[] rom)
    {
        if (_data == null)
            return;

        // Handlers come off the old slots before they are discarded, so those slots stop reaching
        // this editor.
        foreach (LocalSpriteSlotViewModel slot in Sprites)
            slot.PropertyChanged -= OnSpriteSlotPropertyChanged;
        Sprites.Clear();

        // Read for _currentMapIndex, which LoadMap sets before calling this.
        _spriteRecord = LocalMapSpriteReader.Read(rom, _data, _currentMapIndex);
        for (int i = 0; i < 16; i++)
        {
            // A copy per iteration. Otherwise every lambda would capture the one shared loop
            // variable and refresh Sprites[16].
            int slotIndex = i;
            // Graphic assignment reads and writes go straight to the ROM image by sprite value,
            // not through _spriteRecord.
            LocalSpriteSlotViewModel slot = new(_spriteRecord, slotIndex,
                spriteValue => SpriteGraphicAssignmentReader.Read(rom, _data, spriteValue),
                (spriteValue, graphicIndex) =>
                {
                    // The cast keeps the low byte of graphicIndex.
                    SpriteGraphicAssignmentWriter.Write(rom, _data, spriteValue, (byte)graphicIndex);
                    // Only the changed slot's thumbnail needs redrawing.
                    RefreshSpriteThumbnail(Sprites[slotIndex]);
                });
            slot.PropertyChanged += OnSpriteSlotPropertyChanged;
            Sprites.Add(slot);
        }
        // Markers and thumbnails are set up once here for all 16 slots; after that they are kept
        // current per slot.
        RefreshAllSpriteMarkers();
        RefreshAllSpriteThumbnails();
        // Raised explicitly as well, since assigning an unchanged value raises nothing.
        SelectedSpriteIndex = 0;
        OnPropertyChanged(nameof(SelectedSpriteIndex));
    }

    private void OnSpriteSlotPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not LocalSpriteSlotViewModel slot)
            return;
        // A position change moves the marker; a room or value change can show or hide it.
        switch (e.PropertyName)
        {
            case nameof(LocalSpriteSlotViewModel.X):
            case nameof(LocalSpriteSlotViewModel.Y):
                RefreshSpriteMarkerBounds(slot);
                break;
            case nameof(LocalSpriteSlotViewModel.InRoom):
            case nameof(LocalSpriteSlotViewModel.Value):
                RefreshSpriteMarkerVisibility(slot);
                break;
        }
    }

    private void RefreshSpriteMarkerBounds(LocalSpriteSlotViewModel slot)
    {
        // For example, with 16-pixel tiles at scale 2 the size is 32, so a sprite at (3, 5) sits
        // at left 96, top 160.
        double size = TilePixelSize * Scale;
        slot.MarkerLeft = slot.X * size;
        slot.MarkerTop = slot.Y * size;
        slot.MarkerSize = size;
    }

    private void RefreshSpriteMarkerVisibility(LocalSpriteSlotViewModel slot)
    {
        // Hidden for empty slots (Value 0) and for sprites that belong to the half Show Rooms is
        // not showing.
        slot.IsMarkerVisible = slot.Value != 0 && slot.InRoom == ShowRooms;
    }

    private void RefreshAllSpriteMarkers()
    {
        foreach (LocalSpriteSlotViewModel slot in Sprites)
        {
            RefreshSpriteMarkerBounds(slot);
            RefreshSpriteMarkerVisibility(slot);
        }
    }

    private void RefreshSpriteThumbnail(LocalSpriteSlotViewModel slot)
    {
        if (_data == null || Shell.CurrentSession?.Project.Rom is not { } rom)
            return;
        // Built from the map's own sprite palette, so palette edits need
        // RefreshAllSpriteThumbnails.
        byte[] pixels = LocalSpriteGraphicReader.BuildMarkerThumbnail(rom, _data, slot.SpriteGraphicIndex, _spritePalette);
        slot.Thumbnail = BitmapBuilder.CreateBitmap(pixels, 16, 16);
    }

    private void RefreshAllSpriteThumbnails()
    {
        foreach (LocalSpriteSlotViewModel slot in Sprites)
            RefreshSpriteThumbnail(slot);
    }

    /// <summary>
    /// Reads the map's battle slots (eight bytes per map after the 512-byte overworld
    /// domain block) and its encounter rate byte.
    /// </summary>
    private void LoadBattleSlots(byte[] rom)
    {
        if (_data == null)
            return;
        // Per-map slots start 512 bytes past the domain offset, at eight bytes per map, so map 5
        // is at offset + 512 + 40.
        int offset = _data.RomValues.GetOffset("BattleDomainOffset")
                   + 512 + (_currentMapIndex << 3);
        // Read from an explicit offset, so the last two arguments are passed as 0.
        _battleRecord = OverworldDomainBattleReader.ReadAt(rom, offset, _data, 0, 0);
        BattleSlots.Clear();
        for (int i = 0; i < _battleRecord.BattleIds.Length; i++)
            BattleSlots.Add(new OverworldBattleSlotViewModel(_battleRecord, i));
        // Each map's rate byte sits at its index plus one past MapBattleRateOffset, so map 0 uses
        // the byte at offset + 1.
        int rateOffset = _data.RomValues.GetOffset("MapBattleRateOffset") + _currentMapIndex + 1;
        _encounterRate = rom[rateOffset];
        // Sets the backing field directly, skipping the setter's parse, then raises the
        // notification by hand.
        _encounterRateText = _encounterRate.ToString();
        OnPropertyChanged(nameof(EncounterRateText));
    }

    private void WriteBattleSlots(byte[] rom, ProjectData data, int mapIndex)
    {
        // The same offset formula as LoadBattleSlots, so the record goes back where it was read
        // from.
        int offset = data.RomValues.GetOffset("BattleDomainOffset")
                   + 512 + (mapIndex << 3);
        // The probabilities are written from the same record right after the slots.
        OverworldDomainBattleWriter.WriteAt(rom, offset, _battleRecord);
        OverworldDomainBattleWriter.WriteProbabilities(rom, _battleRecord, data);
        // The same rate-byte formula as LoadBattleSlots. The rate is always in 0-255 because the
        // setter rejects anything else.
        int rateOffset = data.RomValues.GetOffset("MapBattleRateOffset") + mapIndex + 1;
        rom[rateOffset] = (byte)_encounterRate;
    }
}
