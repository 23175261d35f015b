/*
 * Loads the overworld from the project's ROM and serves it to an Avalonia editor view: a
 * decompressed 256x256 tile grid, per-tile pixel buffers, palettes, tile properties, teleports,
 * battle domains, fixed coordinates and the B+Select minimap squares. The constructor reads these
 * in a fixed order, since tile pixels need the palette and the composed map needs both the grid
 * and the tile pixels. Painting goes through the base class on the shared `_map` array;
 * `OnMapMutated` then refreshes the derived views. Palette, tint and graphics edits write straight
 * into the ROM bytes and rebuild tile pixels, images and the map image from them. `TrySaveAll`
 * writes every edited region back and saves the project.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.ViewModels;
using DraleVel.Extensions;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class WorldMapEditorViewModel : TileMapPaintingViewModelBase, IEditorEntryTarget
{
    /// <summary>
    /// Decompressed tile grid, indexed `[y][x]`; each byte is a tile id that indexes
    /// `_tilePixelData`, `_tileImages` and `_tileRecords`. The base class paints into this same
    /// array through `Map`.
    /// </summary>
    private byte[][] _map = Array.Empty<byte[]>();
    /// <summary>Map squares the B+Select minimap sets aside, read from the ROM once when the editor loads.</summary>
    private readonly IReadOnlySet<int> _minimapReservedSquares = new HashSet<int>();
    /// <summary>The tileset the minimap reads. Kept so the squares it holds can be recounted after a paint,
    /// which changes the map but cannot change the tileset.</summary>
    private readonly byte[] _minimapTileset = Array.Empty<byte>();
    /// <summary>The reserved squares that currently hold land.</summary>
    private HashSet<int> _minimapSquaresWithLand = new();
    /// <summary>
    /// Overworld palette as NES color indices: slots 0-15 back `PaletteStd` and 16-31 back
    /// `PaletteCtrl`. Reloaded from the ROM after every palette edit.
    /// </summary>
    private byte[] _paletteIndices = Array.Empty<byte>();
    /// <summary>
    /// Property rows, one per tile id; the count is the valid tile-id range that `SelectTile` and
    /// `OpenSourceTileEditor` check against.
    /// </summary>
    private List<OverworldTileRecord> _tileRecords = new();
    private List<TeleportRecord> _teleportRecords = new();
    /// <summary>
    /// One 16x16 bitmap per entry of `_tilePixelData`, rebuilt together with it.
    /// </summary>
    private IReadOnlyList<IImage> _tileImages = new List<IImage>();
    /// <summary>
    /// Per-tile pixel buffers, 4 bytes per pixel, tinted and colored with `_paletteIndices`; the
    /// map image, the minimap and the tile bitmaps are all built from these.
    /// </summary>
    private List<byte[]> _tilePixelData = new();
    /// <summary>
    /// Domains read so far, keyed by domain column and row. Filled lazily by `SelectDomain`; every
    /// entry is written back on save.
    /// </summary>
    private readonly Dictionary<(int X, int Y), OverworldDomainBattleRecord> _domainRecords = new();
    private List<PersistentSessionStateEntry> _sessionState = new();
    /// <summary>
    /// The domain last shown in the battle panel; only its probabilities are written on save.
    /// </summary>
    private OverworldDomainBattleRecord? _currentDomain;
    private ProjectData? _data;
    private int _landBattleRate;
    private int _seaBattleRate;
    /// <summary>
    /// The one domain cell whose label is hidden during a paint, or null.
    /// </summary>
    private DomainGridCellViewModel? _obscuredDomainCell;
    /// <summary>
    /// Smart-tool table row being edited in the customize overlay, captured on open so commit
    /// writes to the same row.
    /// </summary>
    private int _activeCustomizeToolIndex;

    /// <summary>ROM value names whose regions a save of this editor writes out.</summary>
    public static readonly IReadOnlyList<string> SaveTargets = new[] {
        "Bank00BaseOffset",
        "OverworldMapOffset",
        "OverworldMapDataOffset2",
        "OverworldPatternTableOffset",
        "BattleDomainOffset",
        "BattleProbabilityOffset",
        "OwBattleRateLandOffset",
        "OwBattleRateSeaOffset",
        "BattlePatternTableOffset"
    };

    public override string DisplayName => "World Map";
    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();
    /// <summary>
    /// Set only by the constructor when no ROM is available; every other member is then left at its
    /// default.
    /// </summary>
    public string ErrorMessage { get; } = string.Empty;
    public bool HasError { get; }

    /// <summary>
    /// Section name under which this editor's settings and session state are stored.
    /// </summary>
    protected override string SettingsEditorName => "worldmap";

    /// <summary>Recolors the minimap squares when the editor settings change.</summary>
    protected override void OnEditorSettingsChanged()
    {
        RefreshMinimapSquareTints();
    }

    /// <summary>Saves the cursor readout option to the project's session state.</summary>
    protected override void OnShowLastClickChangedExtra()
    {
        // Without a loaded project the option still changes on screen but isn't stored.
        var project = Shell.CurrentSession?.Project;
        if (project is not null)
            _sessionState.SetBool(project, "worldmap", "ShowLastClick", ShowLastClick);
    }

    /// <summary>
    /// One overlay cell per reserved minimap square, in ascending square order.
    /// </summary>
    public ObservableCollection<MinimapSquareViewModel> MinimapSquares { get; } = new();
    /// <summary>Fills for reserved squares without and with land, read from the editor settings; see
    /// <see cref="RefreshMinimapSquareTints"/>.</summary>
    private IBrush _minimapSquareTint = Brushes.Transparent;
    private IBrush _minimapLandTint = Brushes.Transparent;
    /// <summary>
    /// This flag and the next are persisted through the partial change handlers further down.
    /// </summary>
    [ObservableProperty] private bool _showDomainGrid;
    [ObservableProperty] private bool _showMinimapSquares;
    [ObservableProperty] private string _hoverDomain = "";
    [ObservableProperty] private string _lastClickDomain = "";

    public ObservableCollection<OverworldTilePickerItemViewModel> TilePickerItems { get; } = new();

    private ITileGridSelection? _tilePickerSelection;
    /// <summary>
    /// Created on first use; its delegates read the picker count and the selected id live, so they
    /// follow later rebuilds.
    /// </summary>
    public ITileGridSelection TilePickerSelection =>
        _tilePickerSelection ??= new TileGridSelection(
            () => TilePickerItems.Count, () => SelectedTileId, SelectTile, OpenSourceTileEditor);

    [RelayCommand]
    private void SelectTile(int tileId)
    {
        // Ids outside the property rows are ignored, including ids from a map byte that has no
        // record.
        if (tileId < 0 || tileId >= _tileRecords.Count)
            return;
        SelectedTileId = tileId;
        // Unhooks the old row before it is replaced, so its property changes no longer reach the
        // teleport panel.
        if (SelectedTileProperties is not null)
            SelectedTileProperties.PropertyChanged -= SelectedTileProperties_PropertyChanged;
        SelectedTileProperties = new OverworldTileRowViewModel(_tileRecords[tileId], _tileImages[tileId]);
        SelectedTileProperties.PropertyChanged += SelectedTileProperties_PropertyChanged;
        SyncTeleportsPanelToSelectedTile();
        foreach (var item in TilePickerItems)
            item.IsSelected = item.TileId == tileId;
        // Makes the backdrop selector follow the tile; the change handler writes the same value
        // back to this record.
        SelectedBackdropIndex = _tileRecords[tileId].BackdropIndex;
    }

    [ObservableProperty] private int _selectedTileId;
    [ObservableProperty] private OverworldTileRowViewModel? _selectedTileProperties;
    [ObservableProperty] private TeleportsPanelViewModel? _teleports;
    [ObservableProperty] private bool _isTeleportsPanelVisible;
    /// <summary>Shows the whole world at one pixel per tile.</summary>
    [ObservableProperty] private bool _isMinimapVisible;

    public IReadOnlyList<string> TeleportDestinationNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Starting position of the floating minimap panel.
    /// </summary>
    [ObservableProperty] private double _minimapLeft = 900;
    [ObservableProperty] private double _minimapTop = 120;
    public WriteableBitmap? MinimapImage { get; private set; }

    public List<OverworldMiscCoordinate> MiscCoordinates { get; private set; } = new();
    /// <summary>
    /// Parallel to `MiscCoordinates`, item for item.
    /// </summary>
    public ObservableCollection<OverworldMiscCoordinateMarkerViewModel> MiscCoordinateMarkers { get; } = new();
    [ObservableProperty] private int _selectedMiscCoordinateIndex;

    private string _coordXText = "00";
    private string _coordYText = "00";
    public string CoordXText
    {
        get => _coordXText;
        set
        {
            _coordXText = value;
            // The raw text is always kept and raised, so a half-typed value stays visible; the
            // coordinate changes only when the text parses as hex 00-FF.
            OnPropertyChanged();
            if (TryParseHexByte(value, out var x))
            {
                MiscCoordinates[SelectedMiscCoordinateIndex].X = x;
                UpdateMiscCoordinateMarkerBounds();
            }
        }
    }
    public string CoordYText
    {
        get => _coordYText;
        set
        {
            _coordYText = value;
            // Same rule as `CoordXText`, for the Y value.
            OnPropertyChanged();
            if (TryParseHexByte(value, out var y))
            {
                MiscCoordinates[SelectedMiscCoordinateIndex].Y = y;
                UpdateMiscCoordinateMarkerBounds();
            }
        }
    }

    public ObservableCollection<OverworldPaletteSwatchViewModel> PaletteStd { get; } = new();
    public ObservableCollection<OverworldPaletteSwatchViewModel> PaletteCtrl { get; } = new();

    private ITileGridSelection? _paletteStdSelection;
    /// <summary>
    /// Built lazily on first binding; clicking a swatch opens the palette picker for that slot.
    /// </summary>
    public ITileGridSelection PaletteStdSelection =>
        _paletteStdSelection ??= OverworldPaletteSwatchViewModel.RowSelection(PaletteStd, OpenOverworldPalettePicker);

    private ITileGridSelection? _paletteCtrlSelection;
    public ITileGridSelection PaletteCtrlSelection =>
        _paletteCtrlSelection ??= OverworldPaletteSwatchViewModel.RowSelection(PaletteCtrl, OpenOverworldPalettePicker);

    public NesPalettePickerViewModel OverworldPalettePicker { get; }

    /// <summary>
    /// Initial text until `SelectDomain` replaces it.
    /// </summary>
    [ObservableProperty] private string _battleDomainLabel = "Domain 0, 0 N";
    public IReadOnlyList<string> BattleNames { get; private set; } = Array.Empty<string>();
    public ObservableCollection<OverworldBattleSlotViewModel> BattleSlots { get; } = new();

    private string _landBattleRateText = "0";
    public string LandBattleRateText
    {
        get => _landBattleRateText;
        set
        {
            _landBattleRateText = value;
            // The text always updates, but the stored rate only changes for a decimal value 0-255;
            // typing "300" shows "300" and keeps the previous rate, which is what a save writes.
            OnPropertyChanged();
            if (int.TryParse(value, out var r) && r is >= 0 and <= 0xFF)
                _landBattleRate = r;
        }
    }

    private string _seaBattleRateText = "0";
    public string SeaBattleRateText
    {
        get => _seaBattleRateText;
        set
        {
            _seaBattleRateText = value;
            // Same rule as the land rate.
            OnPropertyChanged();
            if (int.TryParse(value, out var r) && r is >= 0 and <= 0xFF)
                _seaBattleRate = r;
        }
    }

    public IReadOnlyList<string> BackdropNames { get; private set; } = Array.Empty<string>();
    public WriteableBitmap? BackdropPreviewImage { get; private set; }

    public TintPickerViewModel TintPicker { get; } = new();

    public ObservableCollection<DomainGridCellViewModel> DomainGridCells { get; } = new();

    /// <summary>
    /// File dialog filters used for map import and export.
    /// </summary>
    public IReadOnlyList<FilePickerFileType> MapFileTypeFilter { get; } = new[]
    {
        new FilePickerFileType("FFHackster Overworld Map (*.ffm, *.ffomap)") { Patterns = new[] { "*.ffm", "*.ffomap" } },
        new FilePickerFileType("All files (*.*)") { Patterns = new[] { "*.*" } }
    };

    public IReadOnlyList<IImage> TileImages => _tileImages;

    /// <summary>Opens the overworld graphics in the pattern-table Image Editor window.</summary>
    public ChrImageTransfer SourceTilesImageTransfer { get; }

    [ObservableProperty] private int _selectedBackdropIndex;
    [ObservableProperty] private int _kabValue;
    [ObservableProperty] private bool _isCustomizeToolOverlayVisible;
    [ObservableProperty] private CustomizeToolViewModel? _activeCustomizeTool;
    [ObservableProperty] private bool _isBackdropGraphicOverlayVisible;
    [ObservableProperty] private BackdropGraphicViewModel? _activeBackdropGraphic;
    [ObservableProperty] private bool _isSourceTileEditorOverlayVisible;
    [ObservableProperty] private SourceTileEditorViewModel? _activeSourceTileEditor;
    [ObservableProperty] private GraphicRegionSetViewModel? _activeVehicleGraphics;
    private int _activeBackdropGraphicIndex;

    /// <summary>
    /// The base grid is 256x256 tiles at 16 pixels per tile. Without a ROM it records the error,
    /// gives the palette picker a no-op callback and returns, leaving the editor empty;
    /// `TrySaveAll` then writes nothing.
    /// </summary>
    public WorldMapEditorViewModel(ShellViewModel shell)
        : base(shell, 256, 256, 16)
    {
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null ? "No project is currently loaded." : "Project has no ROM data loaded.";
            OverworldPalettePicker = new NesPalettePickerViewModel((_, _) => { });
            return;
        }

        var data = Shell.CurrentSession!.Data;
        _data = data;
        // Session-state flags are written to the backing fields directly so their change handlers
        // don't store them straight back.
        _sessionState = PersistentSessionStateService.Load(Shell.CurrentSession.Project);
        _showDomainGrid = _sessionState.GetBool("worldmap", "ShowDomainGrid", false);
        _showMinimapSquares = _sessionState.GetBool("worldmap", "ShowMinimapSquares", false);
        ShowLastClick = _sessionState.GetBool("worldmap", "ShowLastClick", false);
        // The map must be decompressed before the land check below, which inspects `_map`.
        _map = OverworldMapReader.Decompress(rom, data);
        _minimapReservedSquares = MinimapPicture.ReadReservedSquares(rom, data, DefaultGraphicRegions.CreateMinimap().Screen);
        _minimapTileset = MinimapPicture.ReadTileset(rom, data);
        _minimapSquaresWithLand = MinimapSquaresWithLand();
        // The palette must be loaded before the tile pixels, because `BuildTilePixelData` colors
        // tiles with `_paletteIndices`.
        _paletteIndices = OverworldMapReader.LoadPalette(rom, data);
        _tilePixelData = BuildTilePixelData(rom, data);
        var pixels = OverworldMapReader.ComposeMapPixels(_map, _tilePixelData);
        // The full map image is composed once here; later changes repaint the same bitmap in
        // place.
        MapImage = BitmapBuilder.CreateBitmap(pixels, MapPixelSize, MapPixelSize);

        var minimapPixels = BuildMinimapPixels();
        // Minimap bitmap: one pixel per tile, 256x256.
        MinimapImage = BitmapBuilder.CreateBitmap(minimapPixels, GridWidth, GridHeight);

        // The delegates capture this ROM array and project data; each read goes back to the ROM,
        // so the transfer sees the current tiles.
        SourceTilesImageTransfer = new ChrImageTransfer(
            suggestedName: static () => "Overworld Tiles",
            getBitmap: () => SourceTileSheet.Read(rom, data, null).PatternTableBitmap,
            getLayout: () => SourceTileSheet.Read(rom, data, null).Layout,
            getPalette: () => ChrImageTransfer.ResolveNesPalette(_paletteIndices.AsSpan(0, 16)),
            apply: bitmap =>
            {
                SourceTileSheet.Write(rom, data, null, bitmap);
                // After the sheet is written into the ROM, tile pixels, bitmaps and the map image
                // are rebuilt from it.
                RebuildTileGraphicsAndImages();
            })
        {
            ExtensionPrefix = "ffsmap"
        };

        _tileImages = _tilePixelData.Select(pixels => BitmapBuilder.CreateBitmap(pixels, 16, 16)).ToList();

        _tileRecords = OverworldTilePropertyReader.ReadAll(rom, data);
        // One picker item per property row; `_tileImages` is indexed by the same id.
        for (int i = 0; i < _tileRecords.Count; i++)
            TilePickerItems.Add(new OverworldTilePickerItemViewModel(i, _tileImages[i]));

        TeleportDestinationNames = data.Labels.ONTeleport;
        BattleNames = data.Labels.Battle;
        BackdropNames = data.Labels.Backdrop;

        _teleportRecords = TeleportReader.ReadAll(rom, data);
        // Following a teleport goes through the shell's navigator with this editor as the source.
        Teleports = new TeleportsPanelViewModel(_teleportRecords, data.Labels.Map, teleport =>
            TeleportNavigator.Follow(Shell, this, teleport));

        PaletteStd.Clear();
        PaletteCtrl.Clear();
        // Slots 0-15 go to the standard row and 16-31 to the other row, each colored from the NES
        // master palette.
        for (int i = 0; i < 16; i++)
            PaletteStd.Add(new OverworldPaletteSwatchViewModel(i) { Color = ToAvaloniaBrush(NesPalette.Colors[_paletteIndices[i]]) });
        for (int i = 16; i < 32; i++)
            PaletteCtrl.Add(new OverworldPaletteSwatchViewModel(i) { Color = ToAvaloniaBrush(NesPalette.Colors[_paletteIndices[i]]) });
        PaletteStd[0].IsSelected = true;
        PaletteCtrl[0].IsSelected = true;
        // Resolved once; the picker callback below writes relative to this offset.
        var paletteOffset = RomValueListExtensions.GetOffset(data.RomValues, "OverworldPaletteOffset");
        OverworldPalettePicker = new NesPalettePickerViewModel((slot, nesIndex) =>
        {
            var currentRom = Shell.CurrentSession?.Project.Rom;
            if (currentRom is null)
                return;

            // Slot numbers that are multiples of four all write one shared ROM byte at offset +
            // 16: slot 0, 4 or 20 each writes there, while slot 5 writes offset + 5. The palette
            // is then reloaded, so every swatch of that shared byte repaints.
            var paletteSlot = slot % 4 == 0 ? 16 : slot;
            currentRom[paletteOffset + paletteSlot] = nesIndex;
            RebuildAfterPaletteEdit();
        });

        MiscCoordinates = OverworldMiscCoordinateReader.ReadAll(rom, data);
        foreach (var coordinate in MiscCoordinates)
            MiscCoordinateMarkers.Add(new OverworldMiscCoordinateMarkerViewModel(coordinate.Name));
        RefreshMiscCoordinateMarkerThumbnails();
        UpdateMiscCoordinateMarkerBounds();

        // Each battle rate is a single ROM byte, shown as decimal text.
        _landBattleRate = rom[RomValueListExtensions.GetOffset(data.RomValues, "OwBattleRateLandOffset")];
        _seaBattleRate = rom[RomValueListExtensions.GetOffset(data.RomValues, "OwBattleRateSeaOffset")];
        _landBattleRateText = _landBattleRate.ToString();
        _seaBattleRateText = _seaBattleRate.ToString();

        KabValue = OverworldKabCalculator.Calculate(_map, data);

        // 8x8 domains of 32x32 tiles each, added row by row so a cell's index is `gy * 8 + gx`,
        // the formula `UpdateObscuredDomainLabel` uses.
        for (int gy = 0; gy < 8; gy++)
        {
            for (int gx = 0; gx < 8; gx++)
                DomainGridCells.Add(new DomainGridCellViewModel(gx, gy));
        }
        UpdateDomainGridBounds();

        foreach (var square in _minimapReservedSquares.Order())
            MinimapSquares.Add(new MinimapSquareViewModel(square) { HasLand = _minimapSquaresWithLand.Contains(square) });
        UpdateMinimapSquareBounds();
        RefreshMinimapSquareTints();

        // `SelectTile(0)` sets the backdrop index, but when that index is already 0 its change
        // handler doesn't run, so the preview is built explicitly at the end.
        SelectTile(0);
        UpdateClick(0, 0);
        RefreshCoordDisplay();
        RefreshBackdropPreview(SelectedBackdropIndex);
    }

    /// <summary>
    /// The base painter reads and writes this grid and builds its pixels from these tile buffers.
    /// </summary>
    protected override byte[][] Map => _map;

    protected override IReadOnlyList<byte[]> TilePixelData => _tilePixelData;

    protected override int ActivePaintTileId => SelectedTileId;

    /// <summary>
    /// Runs after the base class changes the grid: it recalculates `KabValue`, refreshes the
    /// minimap pixels and updates the reserved-square warnings.
    /// </summary>
    protected override void OnMapMutated()
    {
        RefreshKab();
        RefreshMinimap();
        WarnOfMinimapLand();
    }

    /// <summary>Updates the reserved squares' land state after a map change and warns about squares that newly
    /// hold land.</summary>
    private void WarnOfMinimapLand()
    {
        // A square number is a column (low four bits) and a row (high four bits) of 16-tile
        // blocks; square $23 (35) covers X 48-63 and Y 32-47.
        static string Square(int square) => $"${square:X2} (X {(square % 16) * 16}-{(square % 16) * 16 + 15}, " +
                                            $"Y {(square / 16) * 16}-{(square / 16) * 16 + 15})";

        var current = MinimapSquaresWithLand();
        // Only squares that newly gained land are reported; squares that became clear update their
        // fill quietly.
        var changed = current.Except(_minimapSquaresWithLand).Order().ToList();
        _minimapSquaresWithLand = current;

        // Flips each cell whose stored state differs from the new scan and recolors it with the
        // matching tint.
        foreach (var cell in MinimapSquares.Where(cell => cell.HasLand != current.Contains(cell.Square)))
        {
            cell.HasLand = !cell.HasLand;
            cell.Fill = cell.HasLand ? _minimapLandTint : _minimapSquareTint;
        }

        if (changed.Count == 0)
            return;

        // Square 0 gets its own message because it behaves differently; the others share one
        // sentence.
        var others = changed.Where(square => square != 0).ToList();
        var detail = others.Count > 0
            ? "The B+Select map copies a crest or title tile over map square " +
              $"{string.Join(", ", others.Select(Square))}, so land there won't show. " +
              "Graphics > B+Select Map > Move Tiles Off Land moves the tiles."
            : "";

        // `changed` is sorted, so square 0, if present, comes first. For {0, 5} the toast opens
        // with the square-0 sentence followed by the text for square 5; for {0} alone the trailing
        // empty part is trimmed away.
        if (changed[0] == 0)
        {
            detail = "Map square " + Square(0) + " also fills the B+Select map's screen around the map, so land there " +
                     "shows all around it. " + detail;
        }

        Shell.ShowToast(detail.Trim());
    }

    /// <summary>The reserved squares whose map area is not clear.</summary>
    private HashSet<int> MinimapSquaresWithLand()
    {
        // A reserved square counts as having land when the minimap reader does not see its map
        // area as clear under the minimap tileset.
        return _minimapReservedSquares
            .Where(square => !MinimapPicture.IsSquareClear(_map, _minimapTileset, square))
            .ToHashSet();
    }

    /// <summary>
    /// During a paint stroke the label under the brush is hidden; it comes back when the stroke
    /// ends.
    /// </summary>
    protected override void OnPaintPositionChanged(int tileX, int tileY)
        => UpdateObscuredDomainLabel(tileX, tileY);

    protected override void OnPaintEnded() => ClearObscuredDomainLabel();

    protected override void OnClickAt(int tileX, int tileY)
    {
        // Both the click readout and the battle panel move to the domain of the clicked tile, 32
        // tiles per domain.
        LastClickDomain = FormatDomain(tileX, tileY);
        SelectDomain(tileX / 32, tileY / 32);
    }

    /// <summary>
    /// Every overlay is laid out in pixels, so each is recomputed when the zoom changes.
    /// </summary>
    protected override void OnScaleChangedExtra()
    {
        UpdateDomainGridBounds();
        UpdateMiscCoordinateMarkerBounds();
        UpdateMinimapSquareBounds();
    }

    /// <summary>Places each reserved square over its 16x16-tile area of the map.</summary>
    private void UpdateMinimapSquareBounds()
    {
        // A square spans 16 tiles of 16 pixels, 256 pixels before scaling; square 35 lands at
        // column 3 and row 2 of that size.
        var cellSize = 256.0 * Scale;
        foreach (var square in MinimapSquares)
        {
            square.Left = square.Square % 16 * cellSize;
            square.Top = square.Square / 16 * cellSize;
            square.Size = cellSize;
        }
    }

    /// <summary>Reads the two square fills from the editor settings as color strings. Malformed or missing values
    /// fall back to the defaults rather than failing the whole overlay.</summary>
    private void RefreshMinimapSquareTints()
    {
        _minimapSquareTint = ReadTint("BSelectSquareTint", "#40FF0000");
        _minimapLandTint = ReadTint("BSelectLandTint", "#B0FF0000");
        foreach (var square in MinimapSquares)
            square.Fill = square.HasLand ? _minimapLandTint : _minimapSquareTint;
    }

    private IBrush ReadTint(string key, string fallback)
    {
        var value = Shell.CurrentSession?.Data.EditorSettings.GetString("worldmap", key, fallback) ?? fallback;
        // The trimmed setting is tried first; a malformed value uses the fallback string, which is
        // expected to parse.
        return new ImmutableSolidColorBrush(Color.TryParse(value.Trim(), out var color) ? color : Color.Parse(fallback));
    }

    public override void UpdateHover(int tileX, int tileY)
    {
        base.UpdateHover(tileX, tileY);
        // Outside the grid the domain readout keeps its last value.
        if (IsInBounds(tileX, tileY))
            HoverDomain = FormatDomain(tileX, tileY);
    }

    /// <summary>A tool's row of the smart-tool table; a missing table or an out-of-range tool resolves null rather
    /// than throwing.</summary>
    protected override IReadOnlyList<byte>? ResolveSmartToolRow(int toolIndex)
    {
        var rows = _data?.SmartTools;
        // The row is returned by reference, not copied.
        return rows is null || toolIndex < 0 || toolIndex >= rows.Count ? null : rows[toolIndex];
    }

    private void RefreshBackdropPreview(int backdropIndex)
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        var pixels = OverworldBackdropReader.DecodePreview(rom, _data, backdropIndex);
        // The preview is a 128x32 bitmap; a new one is created per call, so the property is raised
        // by hand.
        BackdropPreviewImage = BitmapBuilder.CreateBitmap(pixels, 128, 32);
        OnPropertyChanged(nameof(BackdropPreviewImage));
    }

    public void HandleInspect(int tileX, int tileY)
    {
        if (!IsInBounds(tileX, tileY))
            return;

        UpdateClick(tileX, tileY);
        // Selects the tile id stored at that cell, so its properties and backdrop come up.
        SelectTile(_map[tileY][tileX]);
    }

    /// <summary>Selects the cell's tile and scrolls to it.</summary>
    public void GoToCell(int tileX, int tileY)
    {
        HandleInspect(tileX, tileY);
        RequestScrollToTile(tileX, tileY);
    }

    /// <summary>The world map holds one overworld, so only <c>x</c> and <c>y</c> are used; any map index other than
    /// 0 is rejected.</summary>
    public bool TryApplyEntryAction(string action, string parameters, out string failure)
    {
        failure = "";
        // Only the exact, case-sensitive action "followup" is accepted.
        if (!string.Equals(action, "followup", StringComparison.Ordinal))
        {
            failure = $"the world map editor doesn't understand \"{action}\".";
            return false;
        }

        // The parser supplies its own failure text.
        if (!MapFollowupParams.TryParse(parameters, out var target, out failure))
            return false;
        if (target.Index != 0)
        {
            failure = $"this build has only one overworld, so map index {target.Index} doesn't exist.";
            return false;
        }

        GoToCell(target.X, target.Y);
        return true;
    }

    /// <summary>Hides the domain label that covers the paint position, so the tiles beneath it stay visible.</summary>
    private void UpdateObscuredDomainLabel(int tileX, int tileY)
    {
        // Each domain is 32 tiles square.
        var domainX = tileX / 32;
        var domainY = tileY / 32;

        DomainGridCellViewModel? cell = null;

        // The label sits at the domain's top-left corner, two tiles wide and one tall, so only
        // those two tiles hide it. Tile (33, 32) is in domain (1, 1) at offset 1 on the domain's
        // top row, so cell 9 is hidden.
        if (tileY == domainY * 32 && tileX - domainX * 32 < 2)
            cell = DomainGridCells[domainY * 8 + domainX];
        // Staying over the same label, or over none, needs no update.
        if (_obscuredDomainCell == cell)
            return;

        // The previously hidden label is restored before another one is hidden, so at most one
        // stays hidden.
        if (_obscuredDomainCell is not null)
            _obscuredDomainCell.IsLabelSuppressed = false;

        _obscuredDomainCell = cell;
        if (_obscuredDomainCell is not null)
            _obscuredDomainCell.IsLabelSuppressed = true;
    }

    private void ClearObscuredDomainLabel()
    {
        if (_obscuredDomainCell is null)
            return;

        _obscuredDomainCell.IsLabelSuppressed = false;
        _obscuredDomainCell = null;
    }

    private void UpdateDomainGridBounds()
    {
        // Sizes are in scaled pixels: a domain is 32 tiles and its label two tiles by one,
        // matching the hit test in `UpdateObscuredDomainLabel`.
        var tileSize = 16.0 * Scale;
        var domainSize = 32.0 * tileSize;
        var labelWidth = 2.0 * tileSize;
        var labelHeight = tileSize;

        for (int i = 0; i < DomainGridCells.Count; i++)
        {
            var cell = DomainGridCells[i];
            var gx = i % 8;
            var gy = i / 8;

            cell.Left = gx * domainSize;
            cell.Top = gy * domainSize;
            cell.BorderSize = domainSize;
            cell.LabelWidth = labelWidth;
            cell.LabelHeight = labelHeight;
        }
    }

    private void UpdateMiscCoordinateMarkerBounds()
    {
        var tileSize = 16.0 * Scale;
        // Bounded by both lists, so a count mismatch lays out only the pairs present.
        for (int i = 0; i < MiscCoordinateMarkers.Count && i < MiscCoordinates.Count; i++)
        {
            var marker = MiscCoordinateMarkers[i];
            var coordinate = MiscCoordinates[i];
            marker.Left = coordinate.X * tileSize;
            marker.Top = coordinate.Y * tileSize;
            marker.Size = tileSize;
        }
    }

    private void RefreshMiscCoordinateMarkerThumbnails()
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // Thumbnails are colored with the current palette; it runs again after every palette edit.
        var thumbnails = OverworldMiscCoordinateMarkerReader.BuildAll(rom, _data, _paletteIndices);
        for (int i = 0; i < MiscCoordinateMarkers.Count && i < thumbnails.Length; i++)
            MiscCoordinateMarkers[i].Thumbnail = BitmapBuilder.CreateBitmap(thumbnails[i], 16, 16);
    }

    [RelayCommand]
    private void FindKab() => RefreshKab();

    private void RefreshKab()
    {
        if (_data is not null)
            KabValue = OverworldKabCalculator.Calculate(_map, _data);
    }

    /// <summary>Writes the 256x256 tile grid to <paramref name="path"/>. Returns false on failure.</summary>
    public bool ExportMapToFile(string path)
    {
        // Failures are reported through the toast callback rather than thrown.
        return RawMapDumpIO.Export(path, _map, 256, 256, Shell.ShowToast);
    }

    /// <summary>Loads a 256x256 tile grid from <paramref name="path"/> and repaints the visible image. Returns false when the file can't be imported.</summary>
    public bool ImportMapFromFile(string path)
    {
        // The import fills `_map`; on success the image, `KabValue`, minimap and land warnings are
        // refreshed just as after a paint.
        if (!RawMapDumpIO.Import(path, _map, 256, 256, Shell.ShowToast))
            return false;

        RecomposeMapImage();
        RefreshKab();
        RefreshMinimap();
        WarnOfMinimapLand();
        return true;
    }

    /// <summary>Repaints the map image from the current tile grid.</summary>
    private void RecomposeMapImage()
    {
        if (MapImage is null)
            return;

        var pixels = OverworldMapReader.ComposeMapPixels(_map, _tilePixelData);
        // The bitmap is locked and filled row by row, because the framebuffer's row length can
        // exceed 4 bytes per pixel; disposing the lock releases it before the change is raised.
        using var fb = MapImage.Lock();
        var stride = MapPixelSize * 4;
        for (int y = 0; y < MapPixelSize; y++)
            System.Runtime.InteropServices.Marshal.Copy(pixels, y * stride, fb.Address + y * fb.RowBytes, stride);
        RaiseMapImageChanged();
    }

    private byte[] BuildMinimapPixels()
    {
        // 4 bytes per tile; each minimap pixel is the first 4 bytes of that tile's pixel buffer,
        // its top-left pixel.
        var buffer = new byte[GridWidth * GridHeight * 4];
        for (int y = 0; y < GridHeight; y++)
        {
            for (int x = 0; x < GridWidth; x++)
            {
                var tileId = _map[y][x];
                var tileBuffer = _tilePixelData[tileId];
                var p = (y * GridWidth + x) * 4;
                Array.Copy(tileBuffer, 0, buffer, p, 4);
            }
        }

        return buffer;
    }

    private void RefreshMinimap()
    {
        // No-op before the bitmap exists, as in the error path.
        if (MinimapImage is null)
            return;

        var pixels = BuildMinimapPixels();
        using var fb = MinimapImage.Lock();
        var stride = GridWidth * 4;
        for (int y = 0; y < GridHeight; y++)
            System.Runtime.InteropServices.Marshal.Copy(pixels, y * stride, fb.Address + y * fb.RowBytes, stride);
    }

    [RelayCommand]
    private void ViewTeleports() => IsTeleportsPanelVisible = !IsTeleportsPanelVisible;

    [RelayCommand]
    private void ViewMinimap() => IsMinimapVisible = !IsMinimapVisible;

    /// <summary>Gets a tool's 9-tile custom grid (3x3, row-major) for the editor, or nine zero tiles when the table is missing or the index is out of range.</summary>
    public List<byte> GetCustomToolGrid(int toolIndex)
    {
        var rows = _data?.SmartTools;
        // Returns a copy, so edits in the customize overlay don't touch the table until
        // `SetCustomToolGrid`.
        return rows is null || toolIndex < 0 || toolIndex >= rows.Count
            ? Enumerable.Repeat((byte)0, 9).ToList()
            : new List<byte>(rows[toolIndex]);
    }

    /// <summary>Writes an edited 9-tile grid back to the in-memory smart-tool table, matching the map editors' own
    /// in-memory-then-save flow; an out-of-range index is a no-op.</summary>
    public void SetCustomToolGrid(int toolIndex, IReadOnlyList<byte> tiles)
    {
        var rows = _data?.SmartTools;
        if (rows is null || toolIndex < 0 || toolIndex >= rows.Count)
            return;

        // The row is replaced with a copy, so the caller's list can change later without affecting
        // the table.
        rows[toolIndex] = new List<byte>(tiles);
    }

    /// <summary>Opens the grid editor for whichever custom tool is currently selected; a no-op when the selected tool can't be customized.</summary>
    [RelayCommand]
    private void OpenCustomizeTool()
    {
        if (!CanCustomizeTool)
            return;

        // The smart-tool table row is the selected tool index minus 2.
        _activeCustomizeToolIndex = SelectedToolIndex - 2;
        ActiveCustomizeTool = new CustomizeToolViewModel(TileImages, GetCustomToolGrid(_activeCustomizeToolIndex));
        IsCustomizeToolOverlayVisible = true;
    }

    [RelayCommand]
    private void CommitCustomizeTool()
    {
        // Commit writes the overlay's grid to the row captured when it opened; cancel discards it.
        // Both close the overlay.
        if (ActiveCustomizeTool is not null)
            SetCustomToolGrid(_activeCustomizeToolIndex, ActiveCustomizeTool.Grid);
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
    private void OpenBackdropGraphicEditor()
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // The index is captured so commit writes to the backdrop that was opened, even if the
        // selection changes meanwhile.
        _activeBackdropGraphicIndex = SelectedBackdropIndex;
        var graphic = BackdropGraphicReader.Read(rom, _data, _activeBackdropGraphicIndex);
        ActiveBackdropGraphic = new BackdropGraphicViewModel(graphic);
        IsBackdropGraphicOverlayVisible = true;
    }

    [RelayCommand]
    private void CommitBackdropGraphicEditor()
    {
        if (ActiveBackdropGraphic is not null && _data is not null)
        {
            var rom = Shell.CurrentSession?.Project.Rom;
            if (rom is not null)
            {
                // Writes into the ROM bytes, then refreshes the preview of that same backdrop.
                BackdropGraphicWriter.Write(rom, _data, _activeBackdropGraphicIndex, ActiveBackdropGraphic.Graphic);
                RefreshBackdropPreview(_activeBackdropGraphicIndex);
            }
        }

        CloseBackdropGraphicOverlay();
    }

    [RelayCommand]
    private void CancelBackdropGraphicEditor() => CloseBackdropGraphicOverlay();

    private void CloseBackdropGraphicOverlay()
    {
        IsBackdropGraphicOverlayVisible = false;
        ActiveBackdropGraphic = null;
    }

    [RelayCommand]
    private void OpenVehicleGraphics()
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // Setting this view model is what shows the vehicle graphics editor; clearing it closes
        // the editor.
        ActiveVehicleGraphics = new GraphicRegionSetViewModel(DefaultGraphicRegions.CreateOverworldObjects(), rom, _data);
    }

    /// <summary>Applies the vehicle graphics to the ROM when they changed, then rebuilds the palette-dependent
    /// images.</summary>
    [RelayCommand]
    private void SaveVehicleGraphics()
    {
        var viewModel = ActiveVehicleGraphics;
        // An unchanged set is not applied, but the editor closes either way.
        if (viewModel is not null && viewModel.IsDirty)
        {
            var rom = Shell.CurrentSession?.Project.Rom;
            if (rom is not null)
            {
                viewModel.Apply(rom);
                // Rebuilds everything that depends on the palette, as a palette edit does.
                RebuildAfterPaletteEdit();
            }
        }

        ActiveVehicleGraphics = null;
    }

    [RelayCommand]
    private void CancelVehicleGraphics() => ActiveVehicleGraphics = null;

    [RelayCommand]
    private void OpenSourceTileEditor(int tileId)
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || tileId < 0 || tileId >= _tileRecords.Count)
            return;

        // Selects the tile first so the properties panel matches the graphic being edited.
        SelectTile(tileId);
        ActiveSourceTileEditor = new SourceTileEditorViewModel(OverworldTileGraphicReader.Read(rom, _data, tileId), _paletteIndices, "Overworld Pattern Tables", OpenOverworldPalettePicker);
        IsSourceTileEditorOverlayVisible = true;
    }

    [RelayCommand]
    private void CommitSourceTileEditor()
    {
        if (ActiveSourceTileEditor is not null && _data is not null)
        {
            var rom = Shell.CurrentSession?.Project.Rom;
            if (rom is not null)
            {
                // The graphic carries its own position, so the tile id isn't passed again.
                OverworldTileGraphicWriter.Write(rom, _data, ActiveSourceTileEditor.Graphic);
                RebuildTileGraphicsAndImages();
            }
        }

        CloseSourceTileEditorOverlay();
    }

    [RelayCommand]
    private void CancelSourceTileEditor() => CloseSourceTileEditorOverlay();

    /// <summary>Picks the tint and variant for one tile. Only tiles <c>TintAssignment.CanEdit</c> allows qualify,
    /// so other tiles open nothing.</summary>
    [RelayCommand]
    private void OpenTintPicker(int tileId)
    {
        var data = _data;
        // `data` is captured in a local so the callback below uses the same project data.
        if (data is null || tileId < 0 || tileId >= TilePickerItems.Count)
            return;
        // The 0 passed here matches the first tint table that `BuildTilePixelData` reads.
        if (!TintAssignment.CanEdit(data, 0, tileId))
            return;

        SelectTile(tileId);
        TintPicker.Open(
            data.TintTiles[0][tileId], NesTintPalette.GetTintVariant(data, 0), data.TintVariant, "Overworld",
            (tint, tintVariant) =>
            {
                // Runs when the picker confirms; the new tint only shows after the tiles are
                // rebuilt.
                TintAssignment.Apply(data, 0, tileId, tint, tintVariant);
                RebuildTileGraphicsAndImages();
            });
    }

    private void CloseSourceTileEditorOverlay()
    {
        IsSourceTileEditorOverlayVisible = false;
        ActiveSourceTileEditor = null;
    }

    [RelayCommand]
    private void OpenOverworldPalettePicker(int slotIndex)
    {
        // Slots outside the loaded palette are ignored; 0-15 select in the standard row, the rest
        // in the other row.
        if (slotIndex < 0 || slotIndex >= _paletteIndices.Length)
            return;

        OverworldPaletteSwatchViewModel.SelectSlot(slotIndex < 16 ? PaletteStd : PaletteCtrl, slotIndex);
        OverworldPalettePicker.Open(slotIndex, _paletteIndices[slotIndex]);
    }

    private void RebuildAfterPaletteEdit()
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // Reloading from the ROM picks up writes to shared slots; it must come before the rebuild,
        // which colors tiles with `_paletteIndices`.
        _paletteIndices = OverworldMapReader.LoadPalette(rom, _data);
        RebuildTileGraphicsAndImages();

        foreach (var swatch in PaletteStd)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_paletteIndices[swatch.SlotIndex]]);
        foreach (var swatch in PaletteCtrl)
            swatch.Color = ToAvaloniaBrush(NesPalette.Colors[_paletteIndices[swatch.SlotIndex]]);

        // An open source tile editor is recolored in place instead of being closed.
        ActiveSourceTileEditor?.RefreshPaletteColors(_paletteIndices);

        RefreshMiscCoordinateMarkerThumbnails();
    }

    /// <summary>Builds the overworld tiles' pixels with the tile tints applied. The tint variant is reread here
    /// because a palette edit can change which one a rebuilt tint resolves.</summary>
    private List<byte[]> BuildTilePixelData(byte[] rom, ProjectData data)
    {
        // Without tint tables no tile tint is passed.
        var bodyTint = 0 < data.TintTiles.Count ? data.TintTiles[0] : null;
        var overrides = NesTintPalette.Build(NesTintPalette.GetTintVariant(data, 0));
        return OverworldMapReader.BuildTiles(rom, data, _paletteIndices, overrides, bodyTint).ToList();
    }

    private void RebuildTileGraphicsAndImages()
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // Pixels first, then bitmaps, then the map image, since each step reads the one before it.
        _tilePixelData = BuildTilePixelData(rom, _data);
        _tileImages = _tilePixelData.Select(pixels => BitmapBuilder.CreateBitmap(pixels, 16, 16)).ToList();
        RecomposeMapImage();

        // Picker items keep their identity and only get new images.
        for (int i = 0; i < TilePickerItems.Count && i < _tileImages.Count; i++)
            TilePickerItems[i].Image = _tileImages[i];

        // Reselecting rebuilds the properties row with the new image of the selected tile.
        SelectTile(SelectedTileId);
    }

    protected override void OnCommit()
    {
        // The base commit runs only when the save succeeded.
        if (!TrySaveAll())
            return;

        base.OnCommit();
    }

    /// <summary>Writes the editor's data into the ROM (<see cref="SaveTargets"/>) and saves the project; refuses
    /// when the map is too complex to compress.</summary>
    public override bool TrySaveAll()
    {
        // Nothing is loaded in the error state, so nothing is written and the commit may go ahead.
        if (HasError || _data is null)
            return true;

        var session = Shell.CurrentSession!;
        var rom = session.Project.Rom;

        TeleportWriter.WriteAll(rom, _teleportRecords, session.Data);
        // A negative result means the map can't be compressed into the ROM; returning false stops
        // the save before the other regions are written.
        if (OverworldKabCalculator.Calculate(_map, session.Data) < 0)
        {
            Shell.ShowToast("Map is too complex to save. Did not save to ROM.");
            return false;
        }

        OverworldTilePropertyWriter.WriteAll(rom, _tileRecords, session.Data);

        // Every domain opened this session is written, but only the current domain's
        // probabilities.
        foreach (var record in _domainRecords.Values)
            OverworldDomainBattleWriter.Write(rom, record, session.Data);
        if (_currentDomain is not null)
            OverworldDomainBattleWriter.WriteProbabilities(rom, _currentDomain, session.Data);

        OverworldMiscCoordinateWriter.WriteAll(rom, MiscCoordinates, session.Data);

        // The rates hold only values 0-255, so the byte casts keep them whole.
        rom[RomValueListExtensions.GetOffset(session.Data.RomValues, "OwBattleRateLandOffset")] = (byte)_landBattleRate;
        rom[RomValueListExtensions.GetOffset(session.Data.RomValues, "OwBattleRateSeaOffset")] = (byte)_seaBattleRate;

        // The map goes in last of the ROM writes and uses the palette as well.
        OverworldMapWriter.Compress(rom, _map, _paletteIndices, session.Data);

        // The listed ROM regions are saved first, then the project data, and only then is the
        // session marked saved.
        session.Serialization.Save(session.Project, session.Data, rom, SaveTargets);
        ProjectFileService.SaveData(session.Project, session.Data);

        MarkSessionSaved();
        return true;
    }

    private void RefreshCoordDisplay()
    {
        // An index outside the list leaves the text boxes unchanged.
        if (SelectedMiscCoordinateIndex < 0 || SelectedMiscCoordinateIndex >= MiscCoordinates.Count)
            return;
        var c = MiscCoordinates[SelectedMiscCoordinateIndex];
        // Two-digit hex, e.g. 10 shows as "0A". The backing fields are set directly so the setters
        // don't write the value straight back to the coordinate.
        _coordXText = c.X.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        _coordYText = c.Y.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(CoordXText));
        OnPropertyChanged(nameof(CoordYText));
    }

    partial void OnShowDomainGridChanged(bool value)
    {
        var project = Shell.CurrentSession?.Project;
        if (project is not null)
            _sessionState.SetBool(project, "worldmap", "ShowDomainGrid", value);
    }

    partial void OnShowMinimapSquaresChanged(bool value)
    {
        var project = Shell.CurrentSession?.Project;
        if (project is not null)
            _sessionState.SetBool(project, "worldmap", "ShowMinimapSquares", value);
    }

    partial void OnSelectedMiscCoordinateIndexChanged(int value) => RefreshCoordDisplay();
    partial void OnSelectedBackdropIndexChanged(int value)
    {
        // The backdrop chosen in the selector is stored on the selected tile's record, and the
        // preview follows.
        if (SelectedTileId >= 0 && SelectedTileId < _tileRecords.Count)
            _tileRecords[SelectedTileId].BackdropIndex = value;
        RefreshBackdropPreview(value);
    }

    private static bool TryParseHexByte(string text, out int value)
    {
        // Hex without a prefix: "FF" gives 255, while "1FF" parses as 511 and is rejected.
        if (int.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
            return value is >= 0 and <= 0xFF;
        return false;
    }

    private void SelectedTileProperties_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The teleport panel follows the selected tile when its destination or its teleport flag
        // changes.
        if (e.PropertyName is nameof(OverworldTileRowViewModel.SelectedTeleportDestinationIndex) or nameof(OverworldTileRowViewModel.Teleport))
            SyncTeleportsPanelToSelectedTile();
    }

    private void SyncTeleportsPanelToSelectedTile()
    {
        // Tiles that aren't teleports leave the panel's selection as it was.
        if (Teleports is null || SelectedTileProperties is not { Teleport: true } tile)
            return;

        Teleports.SelectTeleport(tile.SelectedTeleportDestinationIndex);
    }

    private void SelectDomain(int domainX, int domainY)
    {
        if (_data is null)
            return;

        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null)
            return;

        // Each domain is read from the ROM once and then edited in the cache until save.
        if (!_domainRecords.TryGetValue((domainX, domainY), out var record))
        {
            record = OverworldDomainBattleReader.Read(rom, domainX, domainY, _data);
            _domainRecords[(domainX, domainY)] = record;
        }

        _currentDomain = record;
        // The label is formatted from the domain's top-left tile.
        BattleDomainLabel = FormatDomain(domainX * 32, domainY * 32);

        BattleSlots.Clear();
        // One slot per battle id in the record; the slots edit the cached record directly.
        for (int i = 0; i < record.BattleIds.Length; i++)
            BattleSlots.Add(new OverworldBattleSlotViewModel(record, i));
    }

    private static SolidColorBrush ToAvaloniaBrush(uint rgb)
    {
        // The color is packed as 0xRRGGBB; 0x1E90FF gives R 30, G 144, B 255.
        var r = (byte)((rgb >> 16) & 0xFF);
        var g = (byte)((rgb >> 8) & 0xFF);
        var b = (byte)(rgb & 0xFF);
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    private static string FormatDomain(int tileX, int tileY)
    {
        var domainX = tileX / 32;
        var domainY = tileY / 32;
        // Domain rows 0-3 are labeled N and 4-7 S; tile (100, 140) gives "Domain 3, 4 S".
        var hemisphere = domainY < 4 ? "N" : "S";
        return $"Domain {domainX}, {domainY} {hemisphere}";
    }
}
