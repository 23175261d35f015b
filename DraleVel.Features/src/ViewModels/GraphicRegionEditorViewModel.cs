using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>An editor for one <see cref="GraphicRegion"/>: its pixels, its palettes, and the
/// windows it appears in drawn in those palettes.</summary>
public partial class GraphicRegionEditorViewModel : ObservableObject, IPixelPainter
{
	public GraphicRegion Region { get; }

	/// <summary>Pixels each sheet tile is drawn at.</summary>
	public const int SheetTileSize = 24;

	private readonly ProjectData _data;
	private readonly byte[] _bitmap;
	private readonly byte[] _originalBitmap;
	private readonly GraphicPaletteValues _palette;
	private readonly GraphicScreenAttributes? _attributes;
	private readonly byte[] _screenTiles = [];
	private readonly byte[] _originalScreenTiles = [];
	private readonly int[]? _placements;
	private readonly int[]? _originalPlacements;

	/// <summary>The rest of pattern table 0 (the font, or the map's tiles), empty where the region
	/// has no screen.</summary>
	private readonly byte[] _otherBitmap = [];

	/// <summary>The world map and the minimap's tileset, kept for Move Tiles Off Land - the map is
	/// null where the screen draws the font instead.</summary>
	private readonly byte[][]? _worldMap;
	private readonly byte[] _minimapTileset = [];

	/// <summary>How much to scale the CHR block when displaying it.</summary>
	public const int PreviewZoom = 2;

	/// <summary>How much to scale each frame's tiles when displaying them.</summary>
	public const int FrameZoom = 3;

	/// <summary>How much to scale the tileset screen, 32 cells across and 30 down.</summary>
	public const int ScreenZoom = 2;

	/// <summary>Beyond this many frames, the frame previews are laid out in two rows.</summary>
	public const int MaxFramesInOneRow = 5;

	/// <summary>The names of the region's palette variants.</summary>
	public IReadOnlyList<string> PaletteVariantNames { get; }

	public bool HasPaletteVariants => PaletteVariantNames.Count > 1;

	/// <summary>"Palette" where the one below it chooses areas, but "Colors For" where there are
	/// none and it chooses which set of colours the frames draw in.</summary>
	public string PaletteVariantLabel => Region.Screen == null ? (HasFramePalettes ? "Edit Colors For" : "Colors For") : "Palette";

	/// <summary>True where every frame's colours are sample art - the selector only switches what
	/// a preview shows, so the ROM has nothing to save.</summary>
	public bool HasOnlySampleColors => Region.PaletteVariants.All(v => v.Entries.All(e => !e.IsEditable));

	/// <summary>The entries this editor writes back, read once.</summary>
	private readonly IReadOnlyList<GraphicPaletteEntry> _regionEntries;

	/// <summary>Text tables, for the preview of window contents.</summary>
	private readonly TextTables _textTables;

	/// <summary>"Show BG As": the color that pixel value 0 is shown in, where one is set.</summary>
	public GraphicBgDisplayViewModel BgDisplay { get; }

	public ChrBlockPixelEditorViewModel ChrEditor { get; }

	public ObservableCollection<GraphicColorSwatchViewModel> PaintSwatches { get; } = [];

	public ITileGridSelection PaintColorSelection { get; }

	public NesPalettePickerViewModel NesPicker { get; }

	public ChrImageTransfer ImageTransfer { get; }
	public RawGraphicTransfer RawTransfer { get; }

	/// <summary>Pixel width of the tile sheet.</summary>
	public int SheetWidth => Region.SheetColumns * SheetTileSize;
	public bool HasWindowPreview => Region.WindowPreviewLines.Count > 0;

	/// <summary>The previewed window's text, drawn in the current colours, published by
	/// <see cref="RefreshWindowPreview"/>.</summary>
	[ObservableProperty]
	private IImage? _windowPreview;

	[ObservableProperty]
	private int _windowPreviewWidth;

	[ObservableProperty]
	private int _windowPreviewHeight;

	public ObservableCollection<GraphicFramePreviewViewModel> FramePreviews { get; } = [];
	public bool HasFrames => FramePreviews.Count > 0;
	/// <summary>An image transfer that has no frames, window text or screen to sit beside.</summary>
	public bool HasHeaderImageTransfer => !HasFrames && !HasWindowPreview && !HasScreen;

	/// <summary>The tileset screen to the right of the CHR table, null where this region doesn't
	/// have one.</summary>
	[ObservableProperty]
	private IImage? _screenImage;

	/// <summary>Whether clicks on the screen set the palette of the area clicked.</summary>
	[ObservableProperty]
	private bool _isPaintingPaletteAreas;

	/// <summary>Whether a click on the screen moves the selected tile to the square clicked.</summary>
	[ObservableProperty]
	private bool _isMovingTiles;

	public bool HasScreen => Region.Screen != null;
	public int ScreenDisplayWidth => 32 * ScreenTileDisplaySize;
	public int ScreenDisplayHeight => 30 * ScreenTileDisplaySize;
	/// <summary>Displayed pixels per screen cell.</summary>
	public int ScreenTileDisplaySize => ScreenZoom * 8;

	/// <summary>For each pattern-table-0 slot, which of this region's tiles sits there, or -1.</summary>
	private readonly int[] _ownSlot = Enumerable.Repeat(-1, 256).ToArray();

	public bool HasPlacements => _placements != null;

	public bool HasSeveralFrames => FramePreviews.Count > 1;

	/// <summary>How many columns FramePreviews is laid out in - the region's own count, or
	/// where there are many frames, half of them.</summary>
	public int FrameColumns => Region.FrameColumns
		?? (FramePreviews.Count > MaxFramesInOneRow ? (FramePreviews.Count + 1) / 2 : Math.Max(1, FramePreviews.Count));

	public GraphicRegionEditorViewModel(GraphicRegion region, byte[] rom, ProjectData data,
		GraphicPaletteValues? palette = null, GraphicBgDisplayViewModel? bgDisplay = null,
		GraphicScreenAttributes? attributes = null)
	{
		Region = region;
		_data = data;
		_textTables = data.TextTables;
		_bitmap = GraphicRegionReader.ReadBitmap(rom, data, region);
		// The copy the edits are compared with for IsDirty.
		_originalBitmap = (byte[])_bitmap.Clone();

		_palette = palette ?? new GraphicPaletteValues(rom, data, [region]);
		// Any change to the values, from here or elsewhere, redraws this editor.
		_palette.Changed += RefreshColors;

		BgDisplay = bgDisplay ?? GraphicBgDisplayViewModel.FromAppSettings();
		BgDisplay.Changed += RefreshColors;

		_regionEntries = region.PaletteVariants.SelectMany(v => v.Entries).ToList();

		// The tileset screen on the right, for the regions that show one.
		if (region.Screen is { } screen)
		{
			_attributes = attributes ?? new GraphicScreenAttributes(rom, data, [region]);
			_attributes.Changed += RefreshScreen;
			// A nametable is 32 x 30 cells, one byte each, so 960 bytes.
			_screenTiles = rom.AsSpan(data.RomValues.GetOffset(screen.NametableOffsetName!), 960).ToArray();
			_originalScreenTiles = (byte[])_screenTiles.Clone();
			_placements = GraphicRegionReader.ReadPlacements(rom, data, screen);
			_originalPlacements = (int[]?)_placements?.Clone();
			if (screen.FontChrOffsetName is { } fontOffset)
			{
				_otherBitmap = ReadFontBitmap(rom, data, fontOffset);
			}
			else
			{
				// The rest of pattern table 0: the minimap's tiles, shaped by the world map.
				_worldMap = OverworldMapReader.Decompress(rom, data);
				_minimapTileset = MinimapPicture.ReadTileset(rom, data);
				_otherBitmap = MinimapPicture.BuildPatternTable(_worldMap, _minimapTileset);
			}
			RebuildOwnSlots();
		}

		PaletteVariantNames = region.PaletteVariants.Select(v => v.Name).ToList();

		// The colour cache must be filled before ChrEditor gets BuildTileImage and the brush
		// callback, which both read it.
		UpdateRgbCache();

		ChrEditor = new ChrBlockPixelEditorViewModel(_bitmap, region.TileCount, BuildTileImage,
			val => ToBrush(ResolveRgb(val)));
		ChrEditor.PropertyChanged += OnChrEditorPropertyChanged;

		NesPicker = new NesPalettePickerViewModel(CommitColor);

		PaintColorSelection = new PaintColorNavigation(ChrEditor);

		// The image's name carries the selected palette variant where there are several.
		ImageTransfer = new ChrImageTransfer(
			() => region.ExportName
				?? (HasPaletteVariants ? $"{region.DisplayName} ({PaletteVariantNames[SelectedVariantIndex]})" : (string?) region.DisplayName),
			ImageBitmap,
			BuildImageLayout,
			BuildImagePalette,
			ApplyImportedBitmap)
		{
			// Where tiles share one back plane, whatever an import makes of it is corrected afterwards.
			FixImport = region.SharedHighPlaneTiles is { } backTiles
				? bitmap => FixSharedBack(bitmap, backTiles)
				: null
		};

		// The raw formats: tiles and palettes, plus the whole screen - nametable and
		// attributes - for a region that has one.
		RawTransfer = new RawGraphicTransfer(
			() => region.ExportName ?? region.DisplayName,
			region.Screen == null ? RawGraphicTransfer.TilesAndPalettes : RawGraphicTransfer.AllKinds,
			ExportRaw, AnalyzeRaw);

		// Built before RefreshPreviews runs, which draws each frame's image.
		if (region.Frames is { } frames)
		{
			for (var i = 0; i < frames.Count; i++)
			{
				FramePreviews.Add(new GraphicFramePreviewViewModel(i, frames[i], FrameZoom));
			}
		}

		// Swatches and tile text read ChrEditor, so they come after it is built.
		RebuildSwatches();
		RefreshSelectedTileText();
		RefreshPreviews();
	}

	/// <summary>The selected tile's number and a listing of it - the text it draws, for a text
	/// region's CHRs, and where it is placed for a screen's.</summary>
	[ObservableProperty]
	private string _selectedTileText = "";

	/// <summary>What the last tile move did, for the status line.</summary>
	[ObservableProperty]
	private string _moveStatus = "";

	/// <summary>Whether this region has been altered and not yet written back - picture,
	/// palettes, screen tiles or placements.</summary>
	public bool IsDirty =>
		!_bitmap.AsSpan().SequenceEqual(_originalBitmap) ||
		_palette.IsDirty(_regionEntries) ||
		!_screenTiles.AsSpan().SequenceEqual(_originalScreenTiles) || (_placements != null && !_placements.AsSpan().SequenceEqual(_originalPlacements));

	/// <summary>Writes this region's edits back to the ROM buffer, in place.</summary>
	public void Apply(byte[] rom)
	{
		GraphicRegionWriter.WriteBitmap(rom, _data, Region, _bitmap);
		_palette.Apply(rom, _regionEntries);
		if (Region.Screen is { } screen)
		{
			// Written back to the offset it was read from.
			_screenTiles.CopyTo(rom, _data.RomValues.GetOffset(screen.NametableOffsetName!));
			if (_placements != null)
			{
				GraphicRegionWriter.WritePlacements(rom, _data, screen, _placements);
			}
		}
	}

	/// <summary>Paints one pixel of the picture onto <see cref="ChrEditor"/>.</summary>
	public void PaintPixel(int pixelIndex, bool erase)
	{
		ChrEditor.PaintPixel(pixelIndex, erase);
		// Where the edit broke the shared back plane, it is flattened again and every block redrawn.
		if (Region.SharedHighPlaneTiles is { } backTiles &&
			SharedHighPlaneChr.Enforce(_bitmap, backTiles).Item1 > 0)
		{
			ChrEditor.RefreshAllBlockImages();
			ChrEditor.RefreshCloseup();
		}
		RefreshPreviews();
	}

	/// <summary>Selects the CHR block a frame's cell sits on, so its colours can be changed.</summary>
	public void SelectFrameCell(int frameIndex, int cellIndex)
	{
		if (frameIndex < 0 || frameIndex >= FramePreviews.Count)
		{
			return;
		}

		var cells = FramePreviews[frameIndex].Frame.Cells;
		if (cellIndex < 0 || cellIndex >= cells.Count)
		{
			return;
		}

		var tile = cells[cellIndex].Tile;
		// Cells whose tile is negative or beyond the region have no block to select.
		if (tile >= 0 && tile < Region.TileCount)
		{
			ChrEditor.SelectBlockCommand.Execute(tile);
		}
	}

	/// <summary>A click or drag on the screen: paints the area's palette, moves the selected tile,
	/// or selects the tile and palette of the cell clicked.</summary>
	public void PointScreen(int column, int row, bool isDrag)
	{
		if (Region.Screen is not { } screen || _attributes == null || column is < 0 or >= 32 || row is < 0 or >= 30)
		{
			return;
		}

		if (IsPaintingPaletteAreas)
		{
			_attributes.SetPalette(screen, column, row, SelectedVariantIndex);
		}
		else if (IsMovingTiles)
		{
			// Drags are ignored so one press moves the tile only once.
			if (!isDrag)
			{
				MoveStatus = MoveSelectedTileTo(column, row);
			}
		}
		else if (!isDrag)
		{
			// The cell's byte is a slot. Selection happens only where one of this region's tiles
			// sits there.
			var own = _ownSlot[_screenTiles[row * 32 + column]];
			if (own >= 0)
			{
				ChrEditor.SelectBlockCommand.Execute(own);
			}
			SelectedVariantIndex = _attributes.GetPalette(screen, column, row);
		}
		// Refreshed in every mode, so the text follows painting too.
		RefreshScreenCellText(column, row);
	}

	/// <summary>
	/// Painting areas and moving tiles are exclusive: turning one on turns the other off.
	/// </summary>
	partial void OnIsPaintingPaletteAreasChanged(bool value)
	{
		if (value)
		{
			IsMovingTiles = false;
		}
	}

	partial void OnIsMovingTilesChanged(bool value)
	{
		if (value)
		{
			IsPaintingPaletteAreas = false;
		}
	}

	[RelayCommand]
	private void MoveTilesOffLand()
	{
		if (_placements == null || _worldMap == null)
		{
			return;
		}

		// The taken squares are gathered afresh for each tile, so no two tiles are moved onto
		// the same square.
		var moved = 0;
		var noRoom = 0;
		for (var tile = 0; tile < _placements.Length; tile++)
		{
			var square = MinimapPicture.TileOfAddress(_placements[tile]);
			// Square 0 counts as not clear, so a tile on it is moved. A null square is a placement
			// outside the map's tiles, which falls through and is moved as well.
			if (square is > 0 && MinimapPicture.IsSquareClear(_worldMap, _minimapTileset, square.Value))
			{
				continue;
			}

			// OccupiedSquares is rebuilt on every pass because MoveTile refreshes _ownSlot, so a
			// square taken earlier in this loop is excluded. A placement with no square starts the
			// search from square 0.
			if (MinimapPicture.NearestClearSquare(_worldMap, _minimapTileset, square ?? 0, OccupiedSquares()) is { } to)
			{
				MoveTile(tile, to);
				moved++;
			}
			else
			{
				noRoom++;
			}
		}

		MoveStatus = moved == 0 && noRoom == 0
			? "Every tile already sits on open sea."
			: noRoom == 0
				? $"Moved {Plural(moved, "tile")} to open sea."
				: $"Moved {Plural(moved, "tile")}; {Plural(noRoom, "tile")} found no free square of open sea.";
	}

	/// <summary>Puts the selected tile's square wherever the picture was clicked,
	/// and reports why it couldn't where it can't.</summary>
	private string MoveSelectedTileTo(int column, int row)
	{
		if (_placements == null || _worldMap == null)
		{
			return "";
		}

		// The map starts 8 columns and 6 rows into the screen and is 16 squares each way.
		var mapColumn = column - 8;
		var mapRow = row - 6;
		if (mapColumn is < 0 or >= 16 || mapRow is < 0 or >= 16)
		{
			return "Click a square of the map itself.";
		}

		var tile = ChrEditor.SelectedBlockIndex;
		// For example, a click on screen column 10, row 7 gives map column 2, row 1, which is
		// square 1 * 16 + 2 = $12.
		var to = mapRow * 16 + mapColumn;
		// The order of checks sets which message is shown: a tile already on the clicked square is
		// reported before square $00 or an occupant is.
		if (MinimapPicture.TileOfAddress(_placements[tile]) == to)
		{
			return $"{OwnTileName(tile)} is already on square ${to:X2}.";
		}
		// Square $00 is the fill around the map, so no tile may take it.
		if (to == 0)
		{
			return "Square $00 fills the screen around the map, so no tile can go there.";
		}
		// One tile per square.
		if (_ownSlot[to] >= 0)
		{
			return $"Square ${to:X2} already holds {OwnTileName(_ownSlot[to]).ToLowerInvariant()}.";
		}
		if (!MinimapPicture.IsSquareClear(_worldMap, _minimapTileset, to))
		{
			return $"Square ${to:X2} has land on it - pick a square of open sea.";
		}

		MoveTile(tile, to);
		return $"Moved {OwnTileName(tile).ToLowerInvariant()} to square ${to:X2}.";
	}

	/// <summary>Puts one tile's placement on another square, and redraws every picture of it: the
	/// square it left shows its own map square again, the square it moves to is blanked on the
	/// map, and every cell outside the map that drew it draws it from the new square.</summary>
	private void MoveTile(int index, int square)
	{
		var fromSquare = MinimapPicture.TileOfAddress(_placements![index]);
		// Placements hold square * 16, the square's byte offset in the pattern table: square $12
		// is stored as $0120. fromSquare is read before the overwrite, since the redraw below
		// needs both the old square and the new one.
		_placements![index] = square * 16;

		for (var position = 0; position < 32 * 30; position++)
		{
			var column = position % 32 - 8;
			var row = position / 32 - 6;
			var onMap = column is >= 0 and < 16 && row is >= 0 and < 16;
			// Only meaningful when onMap. Off the map, column and row can be negative.
			var shows = row * 16 + column;

			// A map cell normally shows the tile numbered like its own square. Only a cell that
			// was blanked to 0 is restored, so other edits to the map cells are left alone.
			if (onMap && shows == fromSquare && _screenTiles[position] == 0)
			{
				// The square the tile left shows its own map square again.
				_screenTiles[position] = (byte)shows;
				continue;
			}
			// Only blanks the cell while it still shows its own square.
			if (onMap && shows == square && _screenTiles[position] == square)
			{
				// The square the tile moves to is blanked on the map.
				_screenTiles[position] = 0;
				continue;
			}
			// Cells around the map that drew the tile from its old slot now draw it from the new
			// one. Cells inside the map are left to the two cases above.
			if (!onMap && fromSquare is { } f && _screenTiles[position] == f)
			{
				// Outside the map, every cell that drew the tile draws it from its new square.
				_screenTiles[position] = (byte)square;
			}
		}

		// _ownSlot has to be rebuilt before RefreshScreen, which reads it to decide which bitmap
		// each cell draws from.
		RebuildOwnSlots();
		RefreshScreen();
		RefreshSelectedTileText();
	}

	/// <summary>Every square some tile already stands on, and square $00, which no tile may take.</summary>
	private HashSet<int> OccupiedSquares()
	{
		// Square 0 is always taken, whether or not a tile stands on it.
		var taken = new HashSet<int> { 0 };
		for (var slot = 0; slot < _ownSlot.Length; slot++)
		{
			if (_ownSlot[slot] >= 0)
			{
				taken.Add(slot);
			}
		}
		return taken;
	}

	/// <summary>Which pattern-table-0 slot each of this region's tiles sits on.</summary>
	private void RebuildOwnSlots()
	{
		Array.Fill(_ownSlot, -1);
		if (_placements == null)
		{
			// Without placements, tile n sits in slot n, capped at the table's 256 slots.
			for (var tile = 0; tile < Math.Min(Region.TileCount, _ownSlot.Length); tile++)
			{
				_ownSlot[tile] = tile;
			}
			return;
		}
		for (var tile = 0; tile < _placements.Length; tile++)
		{
			if (MinimapPicture.TileOfAddress(_placements[tile]) is { } slot)
			{
				// Where two placements share a slot, the later tile wins it.
				_ownSlot[slot] = tile;
			}
		}
	}

	private string OwnTileName(int index)
	{
		foreach (var placement in Region.Screen?.Placements ?? [])
		{
			if (index < placement.Count)
			{
				return $"{placement.Name} tile {index}";
			}
			index -= placement.Count;
		}
		return $"Tile {index}";
	}

	/// <summary>Selects which of the four colours painting uses.</summary>
	[RelayCommand]
	private void SelectColorSlot(int slotIndex)
	{
		if (slotIndex is >= 0 and <= 3)
		{
			ChrEditor.SelectedColorSlot = slotIndex;
		}
	}

	private DraleVel.Models.GraphicPaletteVariant CurrentVariant =>
		Region.PaletteVariants[Math.Clamp(SelectedVariantIndex, 0, Region.PaletteVariants.Count - 1)];

	private byte[] CurrentNesColors() => [.. CurrentVariant.Entries.Select(_palette.Get)];

	/// <summary>Opens the NES color picker on one of the current palette's four entries.</summary>
	[RelayCommand]
	private void OpenNesPicker(int slotIndex)
	{
		if (slotIndex is >= 0 and <= 3)
		{
			var entry = CurrentVariant.Entries[slotIndex];
			if (entry != null && entry.IsEditable)
			{
				NesPicker.Open(slotIndex, CurrentNesColors()[slotIndex]);
			}
		}
	}

	/// <summary>Opens the picker for the currently selected color slot, via the button beneath
	/// the bar that shows it.</summary>
	[RelayCommand]
	private void EditSelectedColor() => OpenNesPicker(ChrEditor.SelectedColorSlot);

	/// <summary>Whether any frame draws in a palette variant of its own choosing.</summary>
	private bool HasFramePalettes => Region.Frames?.Any(f => f.PaletteVariant != null) == true;

	/// <summary>What the image transfer shows: the region's own blocks, followed, for a region
	/// with a screen, by the rest of pattern table 0.</summary>
	private byte[] ImageBitmap()
	{
		if (Region.Screen == null)
		{
			return _bitmap;
		}
		// The blocks and the table side by side.
		var both = new byte[_bitmap.Length + _otherBitmap!.Length];
		_bitmap.CopyTo(both, 0);
		_otherBitmap.CopyTo(both, _bitmap.Length);
		return both;
	}

	/// <summary>Pattern table 0 as the game loads it: the other tiles, with this region's tiles
	/// over the slots they sit in.</summary>
	private byte[] PatternTableBitmap()
	{
		var bitmap = (byte[])_otherBitmap!.Clone();
		for (var slot = 0; slot < _ownSlot.Length; slot++)
		{
			if (_ownSlot[slot] >= 0)
			{
				// 64 bytes per tile, one per pixel.
				_bitmap.AsSpan(_ownSlot[slot] * 64, 64).CopyTo(bitmap.AsSpan(slot * 64));
			}
		}
		return bitmap;
	}

	/// <summary>How the image is laid out: the screen with its attributes, the frames as a strip,
	/// or a plain sheet of the region's tiles.</summary>
	private ChrImageLayout BuildImageLayout()
	{
		if (Region.Screen is { } screen && _attributes != null)
		{
			return GraphicScreenLayout.ImageLayout(_screenTiles, _attributes.Get(screen), _ownSlot, Region.TileCount);
		}
		// A frame strip where there are frames, otherwise a plain sheet of the tiles.
		return Region.Frames.Count == 0
			? ChrImageLayout.Sequential(Region.SheetColumns, (Region.TileCount + Region.SheetColumns - 1) / Region.SheetColumns)
			: HasFramePalettes
				? ChrImageLayout.FrameStrip(Region.Frames, f => (byte)(f.PaletteVariant ?? SelectedVariantIndex))
				: ChrImageLayout.FrameStrip(Region.Frames);
	}

	/// <summary>The palettes the image is drawn in: only the selected variant for plain tiles, and
	/// every variant for a screen or for frames that choose their own.</summary>
	private ChrImagePalette BuildImagePalette()
	{
		var variants = !HasFramePalettes && !HasScreen
			? (IReadOnlyList<GraphicPaletteVariant>) [CurrentVariant]
			: Region.PaletteVariants;
		var entries = variants.SelectMany(v => v.Entries).ToList();
		// Slots number every entry of the chosen variants in order, so slot 5 is the second
		// variant's entry 1.
		return ChrImageTransfer.ResolveNesPalette(entries.Select(_palette.Get).ToArray(), slot => entries[slot].IsTransparent);
	}

	private void CommitColor(int slotIndex, byte nesIndex) =>
		_palette.Set(CurrentVariant.Entries[slotIndex], nesIndex);

	/// <summary>Replaces this region's blocks with an imported image's, then redraws everything.</summary>
	private void ApplyImportedBitmap(byte[] bitmap)
	{
		// The rest of the sheet is the other tiles of pattern table 0 - editing it isn't offered.
		ChrEditor.ReplaceBitmap(bitmap[.._bitmap.Length]);
		RefreshPreviews();
	}

	/// <summary>The raw file of one kind: the tiles (pattern table 0 as shown, for a screen), every
	/// palette variant's colours, or the nametable with its attribute table after it.</summary>
	private byte[] ExportRaw(RawGraphicKind kind) => kind switch
	{
		RawGraphicKind.Chr => RawGraphicFile.EncodeChr(Region.Screen == null ? _bitmap : PatternTableBitmap()),
		RawGraphicKind.Palette => RawGraphicFile.EncodePalette(Region.PaletteVariants.SelectMany(v => v.Entries).Select(_palette.Get)),
		_ when Region.Screen is { } screen && _attributes != null => [.. _screenTiles, .. _attributes.Get(screen)],
		_ => []
	};

	private RawImportResult AnalyzeRaw(RawGraphicKind kind, byte[] file) => kind switch
	{
		RawGraphicKind.Chr => AnalyzeChr(file),
		RawGraphicKind.Palette => AnalyzePalette(file),
		_ => AnalyzeNametable(file)
	};

	/// <summary>Reads a raw tile file: the region's own tiles, or for a screen a whole pattern
	/// table, from which this region's tiles are taken from the slots they sit in and the rest is
	/// compared with the tiles kept as they are.</summary>
	private RawImportResult AnalyzeChr(byte[] file)
	{
		if (Region.SharedHighPlaneTiles is { } backTiles)
		{
			return AnalyzeSharedBackChr(file, backTiles);
		}
		if (Region.Screen == null)
		{
			return RawGraphicTransfer.AnalyzeChr(file, _bitmap, Region.DisplayName, ApplyImportedBitmap);
		}
		if (_placements == null)
		{
			return RawGraphicTransfer.AnalyzeChr(file, _bitmap, Region.DisplayName, ApplyImportedBitmap,
				_otherBitmap![(Region.TileCount * 64)..], "font tile", "edit the font under Font and Window Frames");
		}
		// A whole pattern table of the screen: this region's tiles taken from where each one
		// sits, then the kept ones in the slots they had.
		if (file.Length / 16 < _ownSlot.Length)
		{
			return RawImportResult.Failed($"The file holds {Plural(file.Length / 16, "tile")}; {Region.DisplayName}'s tiles are " +
				$"spread over a whole pattern table of {_ownSlot.Length}.");
		}
		var current = RawGraphicFile.EncodeChr(_bitmap);
		var tiles = new List<byte>();
		for (var tile = 0; tile < Region.TileCount; tile++)
		{
			// A tile whose placement has no square, or whose slot lies past the end of the file,
			// keeps its current 16 bytes.
			tiles.AddRange(MinimapPicture.TileOfAddress(_placements[tile]) is { } slot && file.Length >= (slot + 1) * 16
				? file[(slot * 16)..((slot + 1) * 16)]
				: current[(tile * 16)..((tile + 1) * 16)]);
		}
		// The slots holding no tile of this region keep their tiles. The combined file is this
		// region's tiles first, then those kept tiles, then anything past the table, the same
		// order ImageBitmap uses.
		var kept = Enumerable.Range(0, _ownSlot.Length).Where(tile => _ownSlot[tile] < 0).ToList();
		var combined = tiles.Concat(kept.SelectMany(tile => file[(tile * 16)..((tile + 1) * 16)]))
			.Concat(file.Skip(_ownSlot.Length * 16)).ToArray();
		var keptBitmap = kept.SelectMany(tile => _otherBitmap![(tile * 64)..((tile + 1) * 64)]).ToArray();
		return RawGraphicTransfer.AnalyzeChr(combined, _bitmap, Region.DisplayName, ApplyImportedBitmap,
			keptBitmap, "map tile", "the map is drawn from World Map");
	}

	/// <summary>A file of 8 bytes per tile is the stored form, with the back plane shared; a file
	/// of ordinary tiles has its backs fixed first, and says so.</summary>
	private RawImportResult AnalyzeSharedBackChr(byte[] file, int backTiles)
	{
		// The stored form is 8 bytes a tile, half of an ordinary tile's 16, because the back plane
		// is shared.
		if (file.Length == Region.TileCount * 8)
		{
			var stored = SharedHighPlaneChr.Decode(file, Region.TileCount, backTiles);
			return stored.SequenceEqual(_bitmap) ? RawImportResult.NoChange("The file matches the current tiles - nothing changed.")
				: new RawImportResult { ApplyChanges = () => ApplyImportedBitmap(stored) };
		}
		// Anything else that isn't at least this region's tiles is left to the usual checks.
		if (file.Length % 16 != 0 || file.Length / 16 < Region.TileCount)
		{
			return RawGraphicTransfer.AnalyzeChr(file, _bitmap, Region.DisplayName, ApplyImportedBitmap);
		}
		var whole = RawGraphicFile.DecodeChr(file, Region.TileCount);
		var message = FixSharedBack(whole, backTiles);
		// Only the region's own tiles get their backs fixed. Any bytes after them are passed on
		// unchanged.
		var result = RawGraphicTransfer.AnalyzeChr((byte[])[.. RawGraphicFile.EncodeChr(whole), .. file[(Region.TileCount * 16)..]],
			_bitmap, Region.DisplayName, ApplyImportedBitmap);
		// The fix message is added only when the import would change something.
		return message == null || !result.HasChanges
			? result
			: result with { Problems = [message, .. result.Problems] };
	}

	/// <summary>Reports and flattens the pixels the part's boundary is there to hide - nothing is
	/// done where every tile already fits, the common case for an unedited import.</summary>
	private static string? FixSharedBack(byte[] bitmap, int backTiles)
	{
		var (pixels, tiles) = SharedHighPlaneChr.Enforce(bitmap, backTiles);
		return pixels == 0
			? null
			: $"{Plural(pixels, "pixel")} in {Plural(tiles, "tile")} {(pixels == 1 ? "doesn't" : "don't")} fit the blank piece's back, " +
				"which every piece is drawn on, and will be colour 3 inside it and transparent outside it.";
	}

	/// <summary>Each of the region's <see cref="GraphicPaletteVariant"/>s holds four NES values,
	/// one per slot, in order. An entry several variants share is one value, so only the first
	/// of its bytes in the file is used.</summary>
	private RawImportResult AnalyzePalette(byte[] file)
	{
		var needed = Region.PaletteVariants.Count * 4;
		if (file.Length < needed)
		{
			return RawImportResult.Failed($"The file holds {Plural(file.Length, "byte")}; {Region.DisplayName}'s palettes need {needed}.");
		}
		// Only the bytes that will be used are checked. Anything past them is ignored.
		var bad = Array.FindIndex(file, 0, needed, b => b > 0x3F);
		if (bad >= 0)
		{
			return RawImportResult.Failed($"That isn't an NES palette file - byte {bad} is ${file[bad]:X2}, past the last NES colour ($3F).");
		}

		var changes = new Dictionary<string, (GraphicPaletteEntry Entry, byte Value)>(StringComparer.Ordinal);
		var alreadyChanged = 0;
		var notPending = 0;

		for (var i = 0; i < needed; i++)
		{
			// Four entries per variant, in order: byte 6, for example, is variant 1, slot 2.
			var entry = Region.PaletteVariants[i / 4].Entries[i % 4];
			// An entry with no key isn't stored in the ROM. It is only counted where the file
			// disagrees with it.
			if (entry.Key == null)
			{
				notPending += file[i] != entry.FixedNesIndex ? 1 : 0;
				continue;
			}
			if (changes.TryGetValue(entry.Key, out var existing))
			{
				// A repeat of a shared entry is counted only where it disagrees with the first
				// value, which is the one kept.
				alreadyChanged += existing.Value != file[i] ? 1 : 0;
			}
			else
			{
				changes[entry.Key] = (entry, file[i]);
			}
		}

		var problems = new List<string>();
		if (alreadyChanged > 0)
		{
			problems.Add($"{Plural(alreadyChanged, "colour")} shared by several palettes here {(alreadyChanged == 1 ? "was" : "were")} given different values; the first of each is used.");
		}
		if (notPending > 0)
		{
			problems.Add($"{Plural(notPending, "colour")} not stored in the ROM (such as the backdrop) {Differ(notPending)} and will be left as they are.");
		}

		// Only entries whose value actually changes are written.
		var changed = changes.Values.Where(p => _palette.Get(p.Entry) != p.Value).ToList();
		return changed.Count == 0
			? RawImportResult.NoChange(notPending > 0 ? "Only colours not stored in the ROM differ from the file - nothing changed." : "The file matches the current palettes - nothing changed.")
			: new RawImportResult { Problems = problems, ApplyChanges = () => _palette.SetMany(changed) };
	}

	private RawImportResult AnalyzeNametable(byte[] file)
	{
		if (Region.Screen is not { } screen || _attributes == null)
		{
			return RawImportResult.Failed($"{Region.DisplayName} has no nametable.");
		}

		// A file without the 64-byte attribute table imports just the nametable.
		if (file.Length is not (960 or 1024))
		{
			return RawImportResult.Failed($"A nametable file is 1024 bytes, or 960 without attributes; this one is {Plural(file.Length, "byte")}.");
		}

		var tiles = file[..960];
		// The last 64 bytes, where present, are the attribute table.
		var attributes = file.Length == 1024 ? file[960..] : null;
		// A snapshot of the current attributes, to compare against the file's.
		var old = _attributes.Get(screen).ToArray();
		// Areas whose palette is changing, as (x, y).
		var paletteChanges = attributes == null
			? []
			: GraphicScreenLayout.Areas().Where(a =>
				GraphicScreenLayout.PaletteAt(attributes, a.Item1, a.Item2) != GraphicScreenLayout.PaletteAt(old, a.Item1, a.Item2)).ToList();

		if (tiles.AsSpan().SequenceEqual(_screenTiles) && paletteChanges.Count == 0)
		{
			return RawImportResult.NoChange("The file matches the current screen - nothing changed.");
		}

		var problems = new List<string>();
		// A swapped palette on the top half's areas is also the other screen's, where that set
		// of attributes is shared - reported once rather than per area.
		if (paletteChanges.Any(a => a.Item2 < 16) && _attributes.SharesTopHalf(screen))
		{
			problems.Add("The top half's palette areas are shared by both story screens, so this also changes the other screen's.");
		}

		return new RawImportResult
		{
			Problems = problems,
			ApplyChanges = () =>
			{
				// This runs only when the import is confirmed. tiles and attributes are the copies
				// sliced from the file above.
				tiles.CopyTo(_screenTiles, 0);
				if (attributes != null)
				{
					_attributes.SetAll(screen, attributes);
				}
				RefreshScreen();
			}
		};
	}

	private static string Plural(int count, string noun) => RawGraphicTransfer.Plural(count, noun);

	/// <summary>Pixel values are 2 bits, so each maps to one of 4 colors, cached so pixel
	/// access is a lookup.</summary>
	private readonly uint[] _currentRgb = new uint[4];

	private static string Differ(int count) => RawGraphicTransfer.Differ(count);

	/// <summary>Redraws every color-dependent display: the colour cache, swatches, CHR blocks,
	/// and the previews.</summary>
	private void RefreshColors()
	{
		UpdateRgbCache();
		RebuildSwatches();
		ChrEditor.RefreshAllBlockImages();
		ChrEditor.RefreshCloseup();
		RefreshPreviews();
	}

	/// <summary>Rebuilds everything drawn from the tile CHR bytes at <see cref="_bitmap"/> -
	/// the window preview, the screen and each frame.</summary>
	private void RefreshPreviews()
	{
		RefreshWindowPreview();
		RefreshScreen();
		foreach (var framePreview in FramePreviews)
		{
			framePreview.Image = BuildFrameImage(framePreview.Frame);
		}
	}

	/// <summary>Redraws the tileset screen from the tile CHR bytes at <see cref="_bitmap"/>, its
	/// nametable and its current attributes.</summary>
	private void RefreshScreen()
	{
		if (Region.Screen is not { } screen || _attributes == null)
		{
			return;
		}

		var paletteRgbs = Region.PaletteVariants.Select(v =>
			v.Entries.Select(e => NesPalette.Colors[_palette.Get(e)]).ToArray()).ToArray();
		var attributes = _attributes.Get(screen);

		// 32 * 30 cells of 64 pixels at 4 bytes each is 245,760 bytes, one 256 x 240 BGRA image.
		var pixels = new byte[32 * 30 * 64 * 4];
		for (var position = 0; position < 960; position++)
		{
			var column = position % 32;
			var row = position / 32;
			var tile = _screenTiles[position];
			// A slot holding one of this region's tiles draws it; any other draws the rest of
			// pattern table 0.
			byte[] chrBytes;
			int chrIndex;
			// The cell's byte is a pattern-table slot. A slot holding a region tile is drawn from
			// _bitmap at that tile's index.
			if (_ownSlot[tile] < 0)
			{
				chrBytes = _otherBitmap!;
				chrIndex = tile;
			}
			else
			{
				chrBytes = _bitmap;
				chrIndex = _ownSlot[tile];
			}
			// The modulo keeps an attribute palette number past the variant count inside
			// paletteRgbs.
			var palette = paletteRgbs[GraphicScreenLayout.PaletteAt(attributes, column, row) % paletteRgbs.Length];

			for (var p = 0; p < 64; p++)
			{
				var pixelX = column * 8 + p % 8;
				var pixelY = row * 8 + p / 8;
				var offset = (pixelY * 256 + pixelX) * 4;
				WriteBgra(pixels, offset, ResolveRgb(chrBytes[chrIndex * 64 + p], palette));
			}
		}

		ScreenImage = BitmapBuilder.CreateBitmap(pixels, 256, 240);
	}

	/// <summary>Which tile and palette the clicked screen cell uses, and what that means for it.</summary>
	[ObservableProperty]
	private string _screenCellText = "";

	private void RefreshScreenCellText(int column, int row)
	{
		if (Region.Screen is not { } screen || _attributes == null)
		{
			return;
		}
		var tile = _screenTiles[row * 32 + column];
		var own = _ownSlot[tile];
		var meaning = own >= 0
			? screen.Placements == null ? "" : " (" + OwnTileName(own).ToLowerInvariant() + ")"
			: screen.FontChrOffsetName != null ? " (font - edit it under Font and Window Frames)" : " (map - drawn from World Map)";
		ScreenCellText = $"Column {column}, row {row}: tile ${tile:X2}{meaning}, palette {_attributes.GetPalette(screen, column, row)}";
	}

	private static byte[] ReadFontBitmap(byte[] rom, ProjectData data, string fontOffsetName)
	{
		var start = data.RomValues.GetOffset(fontOffsetName);
		// 256 tiles of 64 one-byte pixels. Only slots 128 to 255 are read from the ROM; slots 0 to
		// 127 stay 0.
		var bitmap = new byte[256 * 64];
		for (var tile = 0; tile < 128; tile++)
		{
			// Each ROM tile is 16 bytes, decoded to 64 pixel values.
			ChrTileDecoder.DecodeTile(rom, start + tile * 16).CopyTo(bitmap, (128 + tile) * 64);
		}
		return bitmap;
	}

	private IImage BuildFrameImage(GraphicFrame frame)
	{
		// A frame with a variant of its own is drawn in that variant's colours.
		var colors = frame.PaletteVariant is { } variant
			? Region.PaletteVariants[variant].Entries.Select(e => NesPalette.Colors[_palette.Get(e)]).ToArray()
			: _currentRgb;
		var width = frame.WidthInTiles * 8;
		var pixels = new byte[width * frame.HeightInTiles * 8 * 4];
		for (var i = 0; i < frame.Cells.Count; i++)
		{
			var (tile, flip) = frame.Cells[i];
			// A negative or out-of-range tile is an empty cell, drawn in pixel value 0.
			var blank = tile < 0 || tile >= Region.TileCount;
			var tileX = i % frame.WidthInTiles * 8;
			var tileY = i / frame.WidthInTiles * 8;
			for (var p = 0; p < 64; p++)
			{
				// A flip mirrors each row: p = 1, which is row 0, x 1, reads x 6.
				var source = flip ? p / 8 * 8 + 7 - p % 8 : p;
				var offset = ((tileY + p / 8) * width + tileX + p % 8) * 4;
				WriteBgra(pixels, offset, ResolveRgb(blank ? 0 : _bitmap[tile * 64 + source], colors));
			}
		}
		return BitmapBuilder.CreateBitmap(pixels, width, frame.HeightInTiles * 8);
	}

	/// <summary>The four swatches, one per pixel value, rebuilt whenever the colors change.
	/// Slot 0's swatch is <see cref="BackgroundSwatch"/>; the other three are
	/// <see cref="PaintSwatches"/>.</summary>
	private void RebuildSwatches()
	{
		GraphicColorSwatchViewModel Build(int slot)
		{
			var entry = CurrentVariant.Entries[slot];
			// Backdrop color 0 notes the "Show BG As" color it is shown in.
			string description;
			if (slot == 0 && BgDisplay.OverrideRgb is { } rgb)
			{
				description = $"{entry.Label}\nShown here as #{rgb:X6} (Show BG As).";
			}
			else
			{
				description = entry.Label;
			}
			return new GraphicColorSwatchViewModel(slot, description, entry.IsEditable)
			{
				Color = ToBrush(ResolveRgb(slot)),
				IsSelected = slot == ChrEditor.SelectedColorSlot
			};
		}

		BackgroundSwatch = Build(0);
		PaintSwatches.Clear();
		for (var slot = 1; slot < 4; slot++)
		{
			PaintSwatches.Add(Build(slot));
		}
	}

	/// <summary>The region's backdrop (color 0) swatch, shown apart from the other three.</summary>
	[ObservableProperty] private GraphicColorSwatchViewModel? _backgroundSwatch;

	/// <summary>The palette variant, from <see cref="PaletteVariantNames"/>, that the editor
	/// draws and edits in.</summary>
	[ObservableProperty] private int _selectedVariantIndex;

	/// <summary>
	/// A variant switch changes every colour, so everything is redrawn.
	/// </summary>
	partial void OnSelectedVariantIndexChanged(int value) => RefreshColors();

	private IEnumerable<GraphicColorSwatchViewModel> AllSwatches =>
		BackgroundSwatch == null ? PaintSwatches : PaintSwatches.Prepend(BackgroundSwatch);

	/// <summary>Keeps the swatches' selected border in sync with the editor's selected color slot,
	/// and the tile text with its selected block.</summary>
	private void OnChrEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ChrBlockPixelEditorViewModel.SelectedColorSlot))
		{
			foreach (var swatch in AllSwatches)
			{
				swatch.IsSelected = swatch.SlotIndex == ChrEditor.SelectedColorSlot;
			}
		}
		else if (e.PropertyName == nameof(ChrBlockPixelEditorViewModel.SelectedBlockIndex))
		{
			RefreshSelectedTileText();
		}
	}

	private void RefreshSelectedTileText()
	{
		if (_placements != null)
		{
			SelectedTileText = PlacedTileText(ChrEditor.SelectedBlockIndex);
			return;
		}
		// The block index is relative to the region, so FirstTileIndex turns it into the table
		// slot.
		var slot = Region.FirstTileIndex + ChrEditor.SelectedBlockIndex;
		var text = $"Tile ${slot:X2}";
		if (Region.TilesAreTextBytes)
		{
			// A slot past the table, or with an empty entry, is reported as unmapped.
			var entry = slot < _textTables.StdTable.Count ? _textTables.StdTable[slot] : "";
			text += entry.Length > 0 ? "  -  text \"" + entry + "\"" : "  -  not mapped in the standard text table";
		}
		SelectedTileText = text;
	}

	private string PlacedTileText(int index)
	{
		// A tile placed outside the map's tiles has no square.
		if (MinimapPicture.TileOfAddress(_placements![index]) is not { } square)
		{
			return $"{OwnTileName(index)} - placed at ${_placements![index]:X4}, outside the map's tiles";
		}
		// Square 0 is reported as not open sea, the same as MoveTilesOffLand treats it.
		var onLand = _worldMap != null && (square == 0 || !MinimapPicture.IsSquareClear(_worldMap, _minimapTileset, square))
			? " - not open sea; Move Tiles Off Land fixes it" : "";
		return $"{OwnTileName(index)} - over map square ${square:X2}{onLand}";
	}

	private void RefreshWindowPreview()
	{
		if (Region.WindowPreviewLines is not { } lines)
		{
			return;
		}

		const int scale = 2;
		var (windowWidthTiles, windowHeightTiles, tileIndices) =
			WindowPreviewBuilder.Build(_textTables, lines);

		// Tiles outside this region are left blank.
		var windowWidthPixels = windowWidthTiles * 8;
		var pixels = new byte[windowWidthPixels * windowHeightTiles * 8 * 4];
		for (var i = 0; i < tileIndices.Length; i++)
		{
			// Window tile numbers are pattern-table numbers. Subtracting FirstTileIndex gives this
			// region's tile.
			var tile = tileIndices[i] - Region.FirstTileIndex;
			if (tile < 0 || tile >= Region.TileCount)
			{
				continue;
			}
			var tileX = i % windowWidthTiles * 8;
			var tileY = i / windowWidthTiles * 8;
			for (var p = 0; p < 64; p++)
			{
				var rgb = ResolveRgb(_bitmap[tile * 64 + p]);
				var pixelX = tileX + p % 8;
				var pixelY = tileY + p / 8;
				var offset = (pixelY * windowWidthPixels + pixelX) * 4;
				WriteBgra(pixels, offset, rgb);
			}
		}

		WindowPreview = BitmapBuilder.CreateBitmap(pixels, windowWidthPixels, windowHeightTiles * 8);
		WindowPreviewWidth = windowWidthPixels * scale;
		WindowPreviewHeight = windowHeightTiles * 8 * scale;
	}

	private IImage BuildTileImage(int blockIndex)
	{
		var pixels = new byte[8 * 8 * 4];
		for (var pixel = 0; pixel < 64; pixel++)
		{
			var value = _bitmap[blockIndex * 64 + pixel];
			WriteBgra(pixels, pixel * 4, ResolveRgb(value));
		}

		return BitmapBuilder.CreateBitmap(pixels, 8, 8);
	}

	private void UpdateRgbCache()
	{
		var nesColors = CurrentNesColors();
		for (var i = 0; i < 4; i++)
		{
			_currentRgb[i] = NesPalette.Colors[nesColors[i]];
		}
	}

	/// <summary>The color one pixel value is shown in: the "Show BG As" color for value 0 where
	/// one is set, otherwise the value's color in <c>rgb</c>, or in the current colors where
	/// that is null.</summary>
	private uint ResolveRgb(int pixelValue, uint[]? rgb = null) =>
		(pixelValue & 0b11) == 0 && BgDisplay.OverrideRgb is { } overrideRgb
			? overrideRgb
			: (rgb ?? _currentRgb)[pixelValue & 0b11];

	/// <summary>
	/// Colours are 0xRRGGBB. 0x123456 is written as the bytes $56 $34 $12 $FF.
	/// </summary>
	private static void WriteBgra(byte[] pixels, int offset, uint rgb)
	{
		pixels[offset] = (byte)(rgb & 0xff);
		pixels[offset + 1] = (byte)(rgb >> 8 & 0xff);
		pixels[offset + 2] = (byte)(rgb >> 16 & 0xff);
		pixels[offset + 3] = 255;
	}

	private static SolidColorBrush ToBrush(uint rgb) => new(Color.FromRgb(
		(byte)(rgb >> 16 & 0xff),
		(byte)(rgb >> 8 & 0xff),
		(byte)(rgb & 0xff)));
}
