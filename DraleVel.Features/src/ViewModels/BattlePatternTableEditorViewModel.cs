using System.Collections.ObjectModel;
using System.ComponentModel;

using Avalonia;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class BattlePatternTableEditorViewModel : ObservableObject, IPixelPainter
{
    public const int DrawMode = 0;

    public const int RepaletteMode = 1;

    public const int ReshapeMode = 2;

    public const int GraphicsZoom = 2;

    public const int GraphicsColumns = 12;

    /// <summary>
    /// 16 backdrops of 4 colors make up the 64-byte backdrop palette region.
    /// </summary>
    public const int BackdropCount = 16;

    /// <summary>The records this editor writes.</summary>
    public static readonly string[] EditedRecordNames =
    {
        "BattlePatternTableData",
        "BattleEnemyPalette",
        "FiendDrawTable",
        "ChaosDrawTable",
        "ClassData",
    };

    private byte[]? _rom;

    private ProjectData? _data;

    private int _patternTableIndex;

    private byte _palette1Index;

    private byte _palette2Index;

    private byte[]? _bitmap;

    private FiendChaosLayout? _layout;

    /// <summary>
    /// Which palette group each formation cell uses, unpacked from the attribute table.
    /// Editor state, like <see cref="_bitmap"/>; written back to the rom on <see cref="Save"/>.
    /// </summary>
    private byte[]? _palFormation;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _title = "";

    public ObservableCollection<SourceTilePaletteSwatchViewModel> Palette1Swatches { get; } = new();

    public ObservableCollection<SourceTilePaletteSwatchViewModel> Palette2Swatches { get; } = new();

    public ObservableCollection<SourceTilePaletteSwatchViewModel> BackgroundSwatches { get; } = new();

    public ObservableCollection<SourceTilePaletteSwatchViewModel> BorderSwatches { get; } = new();

    public NesPalettePickerViewModel NesPicker { get; }

    [ObservableProperty]
    private ChrBlockPixelEditorViewModel? _chrEditor;

    [ObservableProperty]
    private ChrImageTransfer? _imageTransfer;

    [ObservableProperty]
    private IImage? _graphicsPreview;

    public ObservableCollection<SourceTilePatternBlockViewModel> LayoutCells { get; } = new();

    /// <summary>
    /// 8 px × 12 columns × 2 zoom = 192 px; GraphicsHeight likewise gives 8 × 10 × 2 = 160 px.
    /// </summary>
    public int GraphicsWidth => 8 * GraphicsColumns * GraphicsZoom;

    public int GraphicsHeight => 8 * 10 * GraphicsZoom;

    public int GraphicsSelectionSize => 8 * GraphicsZoom;

    [ObservableProperty]
    private double _graphicsSelectionX;

    [ObservableProperty]
    private double _graphicsSelectionY;

    [ObservableProperty]
    private bool _isGraphicsSelectionVisible;

    /// <summary>The graphics sheet's 12×10 block grid.</summary>
    public ITileGridSelection GraphicsSelection { get; }

    /// <summary>The formation grid's cells.</summary>
    public ITileGridSelection LayoutSelection { get; }

    public ITileGridSelection BackgroundSelection { get; }

    public ITileGridSelection Palette1Selection { get; }

    public ITileGridSelection Palette2Selection { get; }

    public ITileGridSelection BorderSelection { get; }

    [ObservableProperty]
    private int _activeGroup = 1;

    [ObservableProperty]
    private IReadOnlyList<string> _backdropNames = Array.Empty<string>();

    [ObservableProperty]
    private int _selectedBackdropIndex;

    [ObservableProperty]
    private bool _isFiendChaos;

    [ObservableProperty]
    private int _layoutWidth;

    [ObservableProperty]
    private int _layoutHeight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRepaletteMode))]
    [NotifyPropertyChangedFor(nameof(IsReshapeMode))]
    private int _layoutMode = DrawMode;

    public bool IsRepaletteMode => LayoutMode == RepaletteMode;

    public bool IsReshapeMode => LayoutMode == ReshapeMode;

    /// <summary>One formation cell — 16×16 px, since every block draws at 2×.</summary>
    public const int LayoutCellSize = 16;

    [ObservableProperty]
    private double _layoutSelectionX;

    [ObservableProperty]
    private double _layoutSelectionY;

    /// <summary>16 in draw mode, 32 in repalette mode — it frames the whole 2×2 group.</summary>
    [ObservableProperty]
    private double _layoutSelectionSize;

    [ObservableProperty]
    private bool _isLayoutSelectionVisible;

    private int _selectedLayoutCellIndex = -1;

    /// <summary>
    /// The cell last picked from the keyboard; <see cref="SelectedLayoutCell"/> prefers it
    /// while it still draws the selected block.
    /// </summary>
    private int _keyboardLayoutCellIndex;

    /// <summary>
    /// The formation layout for a view: none for view 0, Chaos's 14×12 grid for view 5,
    /// else the fiend grid of that view, 8×8.
    /// </summary>
    public static FiendChaosLayout? ResolveLayout(int view, ProjectData data)
    {
        switch (view)
        {
            case 0:
                return null;
            case 5:
                return new FiendChaosLayout(data.RomValues.GetOffset("ChaosDrawTable"), data.RomValues.GetOffset("ChaosPaletteTable"), 14, 12, true);
            default:
                // Views 1-4 are fiends, each offset by one more FiendDrawShift step, and the same
                // shift applies to both tables. For example, view 3 adds 2 × FiendDrawShift.
                int shift = (view - 1) * data.RomValues.GetOffset("FiendDrawShift");
                return new FiendChaosLayout(data.RomValues.GetOffset("FiendDrawTable") + shift, data.RomValues.GetOffset("FiendPaletteTable") + shift, 8, 8, false);
        }
    }

    /// <summary>
    /// The formation cell the selection should land on: the reshape or repalette
    /// selection in those modes, else the keyboard cell if it draws the selected block,
    /// else the first cell that does.
    /// </summary>
    private int SelectedLayoutCell()
    {
        // In reshape and repalette modes the box follows the explicit selection, which is -1 until
        // a cell is picked.
        if (IsReshapeMode || IsRepaletteMode)
        {
            return _selectedLayoutCellIndex;
        }
        if (_layout == null || ChrEditor == null)
        {
            return -1;
        }
        int cellCount = _layout.Width * _layout.Height;
        bool Draws(int cell) => _rom![_layout.DrawTableOffset + cell] == ChrEditor.SelectedBlockIndex;
        // Keeping the keyboard cell while it still draws the block stops keyboard moves between
        // cells with the same block from jumping back to the first such cell.
        if (_keyboardLayoutCellIndex < cellCount && Draws(_keyboardLayoutCellIndex))
        {
            return _keyboardLayoutCellIndex;
        }
        for (int cell = 0; cell < cellCount; cell++)
        {
            if (Draws(cell))
            {
                return cell;
            }
        }
        return -1;
    }

    /// <summary>
    /// Shows the framing box over the selected formation cell; hidden while no
    /// layout is active or no cell is selected.
    /// </summary>
    private void RefreshLayoutSelection()
    {
        IsLayoutSelectionVisible = _layout != null && _selectedLayoutCellIndex >= 0;
        if (_layout == null || _selectedLayoutCellIndex < 0)
        {
            return;
        }
        // For example, cell 19 on a width-8 grid sits at x = 3 × 16 = 48 and y = 2 × 16 = 32.
        LayoutSelectionX = _selectedLayoutCellIndex % _layout.Width * LayoutCellSize;
        LayoutSelectionY = _selectedLayoutCellIndex / _layout.Width * LayoutCellSize;
        LayoutSelectionSize = (IsRepaletteMode ? 2 : 1) * LayoutCellSize;
    }

    /// <summary>
    /// Wires the grid selections and builds the swatch rows; the border row's
    /// colors are fixed.
    /// </summary>
    public BattlePatternTableEditorViewModel()
    {
        NesPicker = new NesPalettePickerViewModel(OnNesColorPicked);
        GraphicsSelection = new TileGridSelection(
            () => GraphicsColumns * 10,
            () =>
            {
                if (ChrEditor == null)
                {
                    return -1;
                }
                (int blockX, int blockY)? cell = BattlePatternTableGraphicReader.LocateBlock(ChrEditor.SelectedBlockIndex);
                // LocateBlock gives pixel coordinates, so dividing by 8 gives grid coordinates.
                // For example, a block at (24, 16) is index 2 × 12 + 3 = 27, and the select
                // callback maps 27 back to (24, 16).
                return cell == null ? -1 : (cell.Value.blockY / 8 * GraphicsColumns) + (cell.Value.blockX / 8);
            },
            index => SelectGraphicsBlock(new Point(index % GraphicsColumns * 8, index / GraphicsColumns * 8)));
        LayoutSelection = new TileGridSelection(() => _layout == null ? 0 : _layout.Width * _layout.Height, SelectedLayoutCell, index =>
        {
            _keyboardLayoutCellIndex = index;
            SelectLayoutCell(index);
        });
        BackgroundSelection = PaletteRowSelection(0);
        Palette1Selection = PaletteRowSelection(1);
        Palette2Selection = PaletteRowSelection(2);
        BorderSelection = new TileGridSelection(
            () => 3,
            () => ActiveGroup == 3 ? 0 : -1,
            _ => SelectBorderGroup());

        uint[] borderColors = ResolveBorderGroupColors();
        for (int column = 1; column <= 3; column++)
        {
            BackgroundSwatches.Add(new SourceTilePaletteSwatchViewModel(0, column));
            Palette1Swatches.Add(new SourceTilePaletteSwatchViewModel(1, column));
            Palette2Swatches.Add(new SourceTilePaletteSwatchViewModel(2, column));
            BorderSwatches.Add(
                new SourceTilePaletteSwatchViewModel(3, column)
                {
                    Color = ToBrush(borderColors[column])
                });
        }
    }

    public void Open(byte[] rom, ProjectData data, int patternTableIndex, byte palette1Index, byte palette2Index, int initialGroup, string title, FiendChaosLayout? layout = null)
    {
        _rom = rom;
        _data = data;
        _patternTableIndex = patternTableIndex;
        _palette1Index = palette1Index;
        _palette2Index = palette2Index;
        Title = title;
        _layout = layout;
        // This capture depends on _data and both palette indices being set first, because
        // BuildDirectWriteRegions resolves offsets through them.
        _directWriteSnapshot = RomRegionSnapshot.Capture(rom, BuildDirectWriteRegions(layout));

        // Only the two enemy palette groups can start active. The backdrop and border groups are
        // reached later by selection.
        ActiveGroup = Math.Clamp(initialGroup, 1, 2);
        _bitmap = BattlePatternTableGraphicReader.ReadBitmap(rom, data, patternTableIndex);
        ChrEditor = new ChrBlockPixelEditorViewModel(_bitmap, 128, BuildBlockImage, ResolvePixelColor);
        ChrEditor.PropertyChanged += OnChrEditorPropertyChanged;
        RefreshPaletteSwatches();
        RefreshGraphicsPreview();
        RefreshGraphicsSelection();

        IsFiendChaos = layout != null;
        LayoutMode = DrawMode;
        _selectedLayoutCellIndex = -1;
        LayoutCells.Clear();
        if (layout != null)
        {
            LayoutWidth = layout.Width;
            LayoutHeight = layout.Height;
            // This runs before the backdrop index is reset, so that change also repaints the
            // formation cells.
            _palFormation = UnpackPalFormation(rom, layout);
            for (int cellIndex = 0; cellIndex < layout.Width * layout.Height; cellIndex++)
            {
                LayoutCells.Add(new SourceTilePatternBlockViewModel(cellIndex) { Image = BuildLayoutCellImage(cellIndex) });
            }
        }
        else
        {
            _palFormation = null;
        }

        // Going through -1 forces a change notification even when the index was already 0, so the
        // swatches, blocks and cells repaint from the newly opened rom. ResolvePaletteOffset
        // clamps the -1 to backdrop 0 in the meantime.
        SelectedBackdropIndex = -1;
        BackdropNames = data.Labels.Backdrop;
        SelectedBackdropIndex = 0;
        ImageTransfer = new ChrImageTransfer(
            () => Title,
            () => _bitmap,
            BuildImageLayout,
            BuildImagePalette,
            ApplyImportedBitmap);

        IsVisible = true;
    }

    /// <summary>
    /// Selects a palette swatch. <paramref name="slotIndex"/> is group × 4 + column,
    /// with groups 0-2 (backdrop, enemy palette 1, enemy palette 2) and columns 1-3.
    /// </summary>
    [RelayCommand]
    private void SelectPaletteSwatch(int slotIndex)
    {
        int group = slotIndex / 4;
        int column = slotIndex % 4;
        // Column 0 has no swatch, so slots 0, 4 and 8 are ignored, along with any group past 2.
        if (group < 0 || group > 2 || column < 1 || column > 3 || ChrEditor == null)
        {
            return;
        }

        ActiveGroup = group;
        ChrEditor.SelectedColorSlot = column;
        // OnActiveGroupChanged only runs when the group actually changes. Picking another column
        // in the same group still needs these explicit refreshes.
        RefreshPaletteSwatches();
        ChrEditor.RefreshAllBlockImages();
        ChrEditor.RefreshCloseup();
    }

    private TileGridSelection PaletteRowSelection(int group)
    {
        return new TileGridSelection(
            () => 3,
            () => ActiveGroup == group && ChrEditor != null ? ChrEditor.SelectedColorSlot - 1 : -1,
            index => SelectPaletteSwatch((group * 4) + index + 1),
            index => OpenNesPicker((group * 4) + index + 1));
    }

    /// <summary>Makes the fixed border row the active group.</summary>
    [RelayCommand]
    private void SelectBorderGroup()
    {
        ActiveGroup = 3;
    }

    /// <summary>Opens the shared NES picker on one battle palette byte.</summary>
    [RelayCommand]
    private void OpenNesPicker(int slotIndex)
    {
        if (_rom == null || _data == null)
        {
            return;
        }
        int group = slotIndex / 4;
        int column = slotIndex % 4;
        if (group < 0 || group > 2 || column < 1 || column > 3)
        {
            return;
        }
        int address = ResolvePaletteOffset(group) + column;
        NesPicker.Open(slotIndex, _rom[address]);
    }

    /// <summary>Writes the picked NES index into the battle palette byte and repaints.</summary>
    private void OnNesColorPicked(int slotIndex, byte nesIndex)
    {
        if (_rom == null)
        {
            return;
        }
        int group = slotIndex / 4;
        int column = slotIndex % 4;
        int address = ResolvePaletteOffset(group) + column;
        // The new color goes straight into the rom; the snapshot restores it on Cancel.
        _rom[address] = nesIndex;
        RefreshPaletteSwatches();
        ChrEditor?.RefreshAllBlockImages();
        ChrEditor?.RefreshCloseup();
        RefreshAllLayoutCellImages();
        RefreshGraphicsPreview();
    }

    /// <summary>
    /// The palette bytes and, with a formation, its draw table — captured up front and
    /// restored if the window closes without <see cref="Save"/>.
    /// </summary>
    private RomRegionSnapshot? _directWriteSnapshot;

    private (int Offset, int Length)[] BuildDirectWriteRegions(FiendChaosLayout? layout)
    {
        (int, int) backdropPalette = (_data!.RomValues.GetOffset("BattleBackdropPaletteOffset"), 64);
        (int, int) enemyPalette1 = (ResolvePaletteOffset(1), 4);
        (int, int) enemyPalette2 = (ResolvePaletteOffset(2), 4);
        // The pattern bitmap and palFormation are left out here because they stay in editor
        // buffers until Save. Only bytes this editor writes straight into the rom need restoring.
        if (layout is not { } resolvedLayout)
        {
            return [backdropPalette, enemyPalette1, enemyPalette2];
        }
        // The draw table is one byte per cell; AssignReshapeBlock writes into it directly.
        return [backdropPalette, enemyPalette1, enemyPalette2, (resolvedLayout.DrawTableOffset, resolvedLayout.Width * resolvedLayout.Height)];
    }

    /// <summary>
    /// The four-entry palette group <paramref name="group"/> draws from: the
    /// selected battle backdrop's for group 0, else one of the two enemy palettes.
    /// </summary>
    private int ResolvePaletteOffset(int group)
    {
        if (group == 0)
        {
            return _data!.RomValues.GetOffset("BattleBackdropPaletteOffset")
                + (Math.Clamp(SelectedBackdropIndex, 0, BackdropCount - 1) * 4);
        }
        byte paletteIndex = group == 1 ? _palette1Index : _palette2Index;
        // Each enemy palette is 4 bytes, so for example palette index 5 starts 20 bytes past the
        // table offset.
        return _data!.RomValues.GetOffset("BattleEnemyPaletteOffset") + (paletteIndex << 2);
    }

    /// <summary>Repaints each row from its real palette — the BG pair included.</summary>
    private void RefreshPaletteSwatches()
    {
        if (_rom == null || _data == null)
        {
            return;
        }
        RefreshPaletteSwatchGroup(BackgroundSwatches, 0);
        RefreshPaletteSwatchGroup(Palette1Swatches, 1);
        RefreshPaletteSwatchGroup(Palette2Swatches, 2);
        foreach (SourceTilePaletteSwatchViewModel swatch in BorderSwatches)
        {
            swatch.IsSelected = ActiveGroup == 3;
        }
    }

    private void RefreshPaletteSwatchGroup(ObservableCollection<SourceTilePaletteSwatchViewModel> swatches, int group)
    {
        foreach (SourceTilePaletteSwatchViewModel swatch in swatches)
        {
            int address = ResolvePaletteOffset(group) + swatch.Column;
            swatch.Color = ToBrush(NesPalette.Colors[_rom![address]]);
            swatch.IsSelected = ActiveGroup == group && ChrEditor != null && swatch.Column == ChrEditor.SelectedColorSlot;
        }
    }

    /// <summary>The block rendered with <see cref="ActiveGroup"/>'s colors.</summary>
    private IImage BuildBlockImage(int blockIndex)
    {
        uint[] colors = ResolveGroupColors(ActiveGroup);
        return RenderBlock(blockIndex, colors);
    }

    /// <summary>One block through an explicit palette — the formation grid colors
    /// each cell with the palette its PalFormation assigns it, not the shared group.</summary>
    private IImage RenderBlock(int tileIndex, uint[] colors)
    {
        byte[] pixels = new byte[8 * 8 * 4];
        // The bitmap holds 64 bytes per block, one per pixel.
        int start = tileIndex * 64;
        for (int pixel = 0; pixel < 64; pixel++)
        {
            uint rgb = colors[_bitmap![start + pixel]];
            // The low byte is written first, so each pixel is stored as B, G, R, A from a 0xRRGGBB
            // value, the layout ToBrush reads. Each _bitmap value 0-3 indexes the four group
            // colors.
            pixels[pixel * 4] = (byte)(rgb & 0xFF);
            pixels[(pixel * 4) + 1] = (byte)((rgb >> 8) & 0xFF);
            pixels[(pixel * 4) + 2] = (byte)((rgb >> 16) & 0xFF);
            pixels[(pixel * 4) + 3] = 0xFF;
        }
        return BitmapBuilder.CreateBitmap(pixels, 8, 8);
    }

    /// <summary>The closeup's pixel color in the active group's palette.</summary>
    private IBrush ResolvePixelColor(int pixelValue) => ToBrush(ResolveGroupColors(ActiveGroup)[pixelValue]);

    /// <summary>
    /// The four NES colors of a group: the fixed border colors for group 3,
    /// else the palette bytes in the rom.
    /// </summary>
    private uint[] ResolveGroupColors(int group)
    {
        return group == 3 ? ResolveBorderGroupColors() : ResolveRealGroupColors(group);
    }

    private uint[] ResolveRealGroupColors(int group)
    {
        int address = ResolvePaletteOffset(group);
        uint[] colors = new uint[4];
        for (int entry = 0; entry < 4; entry++)
        {
            colors[entry] = NesPalette.Colors[_rom![address + entry]];
        }
        return colors;
    }

    /// <summary>The border row's colors: hardcoded, never ROM.</summary>
    private static uint[] ResolveBorderGroupColors()
    {
        return [NesPalette.Colors[0x0F], NesPalette.Colors[0x00], NesPalette.Colors[0x0F], NesPalette.Colors[0x30]];
    }

    [RelayCommand]
    private void SetDrawMode() => LayoutMode = DrawMode;

    [RelayCommand]
    private void SetRepaletteMode() => LayoutMode = RepaletteMode;

    [RelayCommand]
    private void SetReshapeMode() => LayoutMode = ReshapeMode;

    [RelayCommand]
    private void SelectLayoutCell(int cellIndex)
    {
        if (_layout == null || cellIndex < 0 || cellIndex >= _layout.Width * _layout.Height)
        {
            return;
        }
        if (IsRepaletteMode)
        {
            // The cell's 2×2 group anchors at its even coordinates.
            int row = (cellIndex / _layout.Width) & ~1;
            int column = (cellIndex % _layout.Width) & ~1;
            _selectedLayoutCellIndex = (row * _layout.Width) + column;
            // The group's stored palette becomes active, and that palette may be 3, the fixed
            // border group.
            ActiveGroup = _palFormation![_selectedLayoutCellIndex];
            RefreshPaletteSwatches();
        }
        else if (IsReshapeMode)
        {
            _selectedLayoutCellIndex = cellIndex;
        }
        else
        {
            byte currentBlock = _rom![_layout.DrawTableOffset + cellIndex];
            // 255 marks an empty cell, and an empty cell has no block to select.
            if (currentBlock != 255)
            {
                ChrEditor?.SelectBlockCommand.Execute((int)currentBlock);
            }
            // Draw mode never sets _selectedLayoutCellIndex; the framed cell comes from
            // SelectedLayoutCell through LayoutSelection instead.
            return;
        }
        RefreshLayoutSelection();
    }

    /// <summary>Repalette mode gives the selected 2×2 cell group one palette group;
    /// <see cref="_selectedLayoutCellIndex"/> is the group's top-left cell.</summary>
    [RelayCommand]
    private void AssignRepaletteGroup(string group)
    {
        if (!IsRepaletteMode || _layout == null || _palFormation == null || _selectedLayoutCellIndex < 0 ||
            !int.TryParse(group, out int groupIndex))
        {
            return;
        }
        int anchor = _selectedLayoutCellIndex;
        int width = _layout.Width;
        _palFormation[anchor] = (byte)groupIndex;
        // The anchor sits at even coordinates and both layouts have even width and height, so
        // anchor + width + 1 stays on the grid.
        _palFormation[anchor + 1] = (byte)groupIndex;
        _palFormation[anchor + width] = (byte)groupIndex;
        _palFormation[anchor + width + 1] = (byte)groupIndex;
        RefreshLayoutCellImage(anchor);
        RefreshLayoutCellImage(anchor + 1);
        RefreshLayoutCellImage(anchor + width);
        RefreshLayoutCellImage(anchor + width + 1);
    }

    /// <summary>
    /// Reshape mode writes the block into the selected cell's draw-table byte, then
    /// advances to the next cell so a run of picks paints a run of cells, wrapping
    /// off the end of the grid.
    /// </summary>
    [RelayCommand]
    private void AssignReshapeBlock(int blockIndex)
    {
        if (!IsReshapeMode || _rom == null || _layout == null || _selectedLayoutCellIndex < 0)
        {
            return;
        }
        // The draw table is edited in the rom directly; Cancel undoes this through the snapshot.
        _rom[_layout.DrawTableOffset + _selectedLayoutCellIndex] = (byte)blockIndex;
        RefreshLayoutCellImage(_selectedLayoutCellIndex);
        int cellCount = _layout.Width * _layout.Height;
        // The selection wraps from the last cell back to 0; on an 8×8 grid, cell 63 advances to 0.
        _selectedLayoutCellIndex = (_selectedLayoutCellIndex + 1) % cellCount;
        RefreshLayoutSelection();
    }

    private void RefreshAllLayoutCellImages()
    {
        for (int cellIndex = 0; cellIndex < LayoutCells.Count; cellIndex++)
        {
            RefreshLayoutCellImage(cellIndex);
        }
    }

    private void RefreshLayoutCellImage(int cellIndex)
    {
        if (cellIndex < 0 || cellIndex >= LayoutCells.Count)
        {
            return;
        }
        LayoutCells[cellIndex].Image = BuildLayoutCellImage(cellIndex);
    }

    /// <summary>A formation cell in its own palette group; the empty tile (255) draws blank.</summary>
    private IImage BuildLayoutCellImage(int cellIndex)
    {
        byte block = _rom![_layout!.DrawTableOffset + cellIndex];
        if (block == 255)
        {
            // An all-zero buffer has alpha 0, so the empty cell draws transparent.
            return BitmapBuilder.CreateBitmap(new byte[8 * 8 * 4], 8, 8);
        }
        // Each cell uses the palette group its own palFormation entry assigns, independent of
        // ActiveGroup.
        uint[] colors = ResolveGroupColors(_palFormation![cellIndex]);
        return RenderBlock(block, colors);
    }

    /// <summary>
    /// Reads the formation's 16-byte attribute table into one palette group per cell:
    /// each two-bit entry covers a 2×2 cell group, four entries per byte.
    /// </summary>
    private static byte[] UnpackPalFormation(byte[] rom, FiendChaosLayout layout)
    {
        // Each attribute byte holds a 2×2 block of two-bit entries: bits 0-1 top-left, 2-3
        // top-right, 4-5 bottom-left, 6-7 bottom-right. For example, 0xE4 unpacks to top-left 0,
        // top-right 1, bottom-left 2, bottom-right 3. The 16 bytes fill the 8×8 entry grid two
        // rows at a time.
        byte[,] quarters = new byte[8, 8];
        int offset = layout.PaletteTableOffset;
        for (int row = 0; row < 8; row += 2)
        {
            for (int column = 0; column < 8; column += 2)
            {
                byte value = rom[offset];
                quarters[row + 1, column + 1] = (byte)((value >> 6) & 3);
                quarters[row + 1, column] = (byte)((value >> 4) & 3);
                quarters[row, column + 1] = (byte)((value >> 2) & 3);
                quarters[row, column] = (byte)(value & 3);
                offset++;
            }
        }

        int width = layout.Width;
        byte[] palFormation = new byte[width * layout.Height];
        // Only part of the 8×8 entry grid belongs to the formation. A fiend uses entries 2-5 both
        // ways (4×4 entries, 8×8 cells), and Chaos uses rows 1-6 and columns 1-7 (6×7 entries,
        // 12×14 cells). Each entry then fills a 2×2 cell group, so every cell gets a group.
        int originRow = layout.Chaos ? 1 : 2;
        int originColumn = layout.Chaos ? 1 : 2;
        int cellRows = layout.Chaos ? 6 : 4;
        int cellColumns = layout.Chaos ? 7 : 4;
        for (int row = 0; row < cellRows; row++)
        {
            for (int column = 0; column < cellColumns; column++)
            {
                byte group = quarters[originRow + row, originColumn + column];
                int cell = (row * 2 * width) + (column * 2);
                palFormation[cell] = group;
                palFormation[cell + 1] = group;
                palFormation[cell + width] = group;
                palFormation[cell + width + 1] = group;
            }
        }
        return palFormation;
    }

    /// <summary>
    /// Packs <c>palFormation</c> back into the formation's 16-byte attribute table, the
    /// reverse of <see cref="UnpackPalFormation"/>: each 2×2 cell group's top-left cell
    /// gives its two-bit entry, four entries per byte.
    /// </summary>
    private static void PackPalFormation(byte[] rom, FiendChaosLayout layout, byte[] palFormation)
    {
        // The existing bytes are read first so that entries outside the formation's region keep
        // their values when the table is rebuilt.
        byte[,] quarters = new byte[8, 8];
        int offset = layout.PaletteTableOffset;
        for (int row = 0; row < 8; row += 2)
        {
            for (int column = 0; column < 8; column += 2)
            {
                byte value = rom[offset];
                quarters[row + 1, column + 1] = (byte)((value >> 6) & 3);
                quarters[row + 1, column] = (byte)((value >> 4) & 3);
                quarters[row, column + 1] = (byte)((value >> 2) & 3);
                quarters[row, column] = (byte)(value & 3);
                offset++;
            }
        }

        int width = layout.Width;
        int originRow = layout.Chaos ? 1 : 2;
        int originColumn = layout.Chaos ? 1 : 2;
        int cellRows = layout.Chaos ? 6 : 4;
        int cellColumns = layout.Chaos ? 7 : 4;
        for (int row = 0; row < cellRows; row++)
        {
            for (int column = 0; column < cellColumns; column++)
            {
                // Only the top-left cell of each 2×2 group is read. AssignRepaletteGroup writes
                // all four cells alike, which keeps that cell representative of the group.
                int cell = (row * 2 * width) + (column * 2);
                quarters[originRow + row, originColumn + column] = palFormation[cell];
            }
        }

        offset = layout.PaletteTableOffset;
        for (int row = 0; row < 8; row += 2)
        {
            for (int column = 0; column < 8; column += 2)
            {
                // This is the same bit layout UnpackPalFormation reads, so unpacking and then
                // packing an unedited table leaves its bytes unchanged.
                int packed = (quarters[row + 1, column + 1] << 6) | (quarters[row + 1, column] << 4) | (quarters[row, column + 1] << 2) | quarters[row, column];
                rom[offset] = (byte)packed;
                offset++;
            }
        }
    }

    [RelayCommand]
    private void Save()
    {
        if (_rom != null && _data != null && _bitmap != null)
        {
            // The pattern bitmap and the palette groups reach the rom only here. Palette colors
            // and the draw table were already written as they were edited.
            BattlePatternTableGraphicWriter.WriteBitmap(_rom, _data, _patternTableIndex, _bitmap);
        }
        if (_rom != null && _layout != null && _palFormation != null)
        {
            PackPalFormation(_rom, _layout, _palFormation);
        }
        Close();
    }

    [RelayCommand]
    private void Cancel()
    {
        // The restore must happen before Close, because Close drops the snapshot.
        _directWriteSnapshot?.Restore();
        Close();
    }

    private void Close()
    {
        // Dropping the snapshot makes sure a later close cannot restore over a saved rom.
        _directWriteSnapshot = null;
        IsVisible = false;
        if (ChrEditor != null)
        {
            // Unsubscribing keeps a discarded editor from moving this window's selection box.
            ChrEditor.PropertyChanged -= OnChrEditorPropertyChanged;
        }
        ChrEditor = null;
        ImageTransfer = null;
        GraphicsPreview = null;
        IsGraphicsSelectionVisible = false;
        _bitmap = null;
        _layout = null;
        _palFormation = null;
        LayoutCells.Clear();
        IsFiendChaos = false;
        LayoutMode = DrawMode;
        _selectedLayoutCellIndex = -1;
        IsLayoutSelectionVisible = false;
    }

    /// <summary>
    /// The grid an image is exported from or imported into: the formation grid with
    /// each cell's block (-1 where none) and palette group, or else the 12×10 graphics
    /// sheet, all in group 0.
    /// </summary>
    private ChrImageLayout BuildImageLayout()
    {
        if (_layout is { } fiendChaos)
        {
            int cellCount = fiendChaos.Width * fiendChaos.Height;
            int[] blockAtCell = new int[cellCount];
            for (int cell = 0; cell < cellCount; cell++)
            {
                byte block = _rom![fiendChaos.DrawTableOffset + cell];
                // Block values of 128 and up, including the empty 255, export as no block (-1).
                blockAtCell[cell] = block >= 128 ? -1 : block;
            }
            return new ChrImageLayout(fiendChaos.Width, fiendChaos.Height, blockAtCell, (byte[])_palFormation!.Clone(), null);
        }

        int columns = GraphicsColumns;
        int rows = 10;
        int[] blocks = new int[columns * rows];
        for (int index = 0; index < blocks.Length; index++)
        {
            blocks[index] = BattlePatternTableGraphicReader.BlockAt(index % columns * 8, index / columns * 8);
        }
        // All zeros point at the only palette group BuildImagePalette supplies without a
        // formation, the active one.
        return new ChrImageLayout(columns, rows, blocks, new byte[blocks.Length], null);
    }

    /// <summary>Four colors per group: all four groups for a formation, else only the active one.</summary>
    private ChrImagePalette BuildImagePalette()
    {
        // Formation cells can use any of the four groups, so a formation export carries all four;
        // the sheet draws in one.
        int[] groups = _layout != null ? [0, 1, 2, 3] : [ActiveGroup];
        uint[] colors = new uint[groups.Length * 4];
        for (int index = 0; index < groups.Length; index++)
        {
            ResolveGroupColors(groups[index]).CopyTo(colors, index * 4);
        }
        return ChrImagePalette.Opaque(colors);
    }

    /// <summary>Takes an imported bitmap and repaints the previews.</summary>
    private void ApplyImportedBitmap(byte[] bitmap)
    {
        ChrEditor?.ReplaceBitmap(bitmap);
        RefreshGraphicsPreview();
        RefreshAllLayoutCellImages();
    }

    /// <summary>The 96×80 graphics sheet in the active group's colors.</summary>
    private void RefreshGraphicsPreview()
    {
        if (_bitmap is null)
        {
            GraphicsPreview = null;
            return;
        }
        byte[] rgba = BattlePatternTableGraphicReader.RenderPreview(_bitmap, ResolveGroupColors(ActiveGroup));
        // 96×80 is 12 × 8 by 10 × 8 pixels, before GraphicsZoom.
        GraphicsPreview = BitmapBuilder.CreateBitmap(rgba, 96, 80);
    }

    // CHR pixel tools hooked through IPixelPainter.PaintPixel.
    public void PaintPixel(int pixelIndex, bool erase)
    {
        ChrBlockPixelEditorViewModel? editor = ChrEditor;
        if (editor == null)
        {
            return;
        }
        editor.PaintPixel(pixelIndex, erase);
        RefreshGraphicsPreview();
        // Formation cells that draw the painted block repaint too.
        if (_layout is not null)
        {
            for (int cellIndex = 0; cellIndex < LayoutCells.Count; cellIndex++)
            {
                // Only cells whose draw-table byte is the painted block can change, so the others
                // are not re-rendered.
                if (_rom![_layout.DrawTableOffset + cellIndex] == editor.SelectedBlockIndex)
                {
                    RefreshLayoutCellImage(cellIndex);
                }
            }
        }
    }

    /// <summary>Clicking the battle graphic selects whichever tile block contains the point.</summary>
    [RelayCommand]
    private void SelectGraphicsBlock(Point point)
    {
        int blockIndex = BattlePatternTableGraphicReader.BlockAt((int)point.X, (int)point.Y);
        if (blockIndex >= 0)
        {
            ChrEditor?.SelectBlockCommand.Execute(blockIndex);
        }
    }

    private void OnChrEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChrBlockPixelEditorViewModel.SelectedBlockIndex))
        {
            RefreshGraphicsSelection();
        }
    }

    /// <summary>Moves the graphics sheet's selection box to the selected block.</summary>
    private void RefreshGraphicsSelection()
    {
        (int blockX, int blockY)? cell = ChrEditor == null ? null : BattlePatternTableGraphicReader.LocateBlock(ChrEditor.SelectedBlockIndex);
        IsGraphicsSelectionVisible = cell != null;
        if (cell != null)
        {
            GraphicsSelectionX = cell.Value.blockX * GraphicsZoom;
            GraphicsSelectionY = cell.Value.blockY * GraphicsZoom;
        }
    }

    partial void OnActiveGroupChanged(int value)
    {
        RefreshPaletteSwatches();
        ChrEditor?.RefreshAllBlockImages();
        ChrEditor?.RefreshCloseup();
        RefreshGraphicsPreview();
    }

    partial void OnSelectedBackdropIndexChanged(int value)
    {
        RefreshPaletteSwatches();
        ChrEditor?.RefreshAllBlockImages();
        ChrEditor?.RefreshCloseup();
        // Without a formation there are no cells to repaint, and BuildLayoutCellImage would have
        // no layout to read.
        if (_palFormation != null)
        {
            RefreshAllLayoutCellImages();
        }
        RefreshGraphicsPreview();
    }

    partial void OnLayoutModeChanged(int value)
    {
        // A cell index means a plain cell in reshape mode but an even-anchored group in repalette
        // mode, so any selection from the previous mode is discarded.
        _selectedLayoutCellIndex = -1;
        RefreshLayoutSelection();
    }

    private static SolidColorBrush ToBrush(uint rgb)
        => new(Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));

    /// <param name="DrawTableOffset">Offset of the formation's draw table, one block per cell.</param>
    /// <param name="PaletteTableOffset">Offset of the formation's 16-byte attribute table.</param>
    /// <param name="Width">The formation's width in cells.</param>
    /// <param name="Height">The formation's height in cells.</param>
    /// <param name="Chaos">Whether the formation is Chaos's.</param>
    public sealed record FiendChaosLayout(int DrawTableOffset, int PaletteTableOffset, int Width, int Height, bool Chaos);
}
