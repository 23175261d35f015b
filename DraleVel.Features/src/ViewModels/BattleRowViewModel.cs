/*
 * Wraps one BattleRecord for editing: every setter writes its value straight back into the record
 * and, where the picture changes, redraws. RefreshGraphics first rebuilds the palette swatches
 * from ROM bytes. It then either renders the whole Fiend/Chaos picture in one pass or renders each
 * of the four slots into cached pixel buffers, and ends by calling RefreshPreviewLayout to compose
 * the preview. Changes that only affect enemy counts (form toggle, view mode) skip slot rendering
 * and recompose from the cached buffers. Slots must exist before the first RefreshGraphics, since
 * rendering and composing read all four.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Services;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Per-row view-model for a single battle entry.
/// </summary>
public partial class BattleRowViewModel : ObservableObject
{
    /// <summary>
    /// ROM bytes used for swatch colours and rendering; this class only reads them.
    /// </summary>
    private readonly byte[] _rom;
    private readonly ProjectData _data;
    // RGBA pixels for the composed preview when BattleType is Fiend or Chaos.
    private byte[]? _fiendChaosPixels;
    /// <summary>
    /// Filled through the renderer's out parameters and only meaningful while _fiendChaosPixels is
    /// non-null.
    /// </summary>
    private int _fiendChaosWidth, _fiendChaosHeight;
    [ObservableProperty]
    private int _battleType;
    [ObservableProperty]
    private int _patternTableIndex;
    /// <summary>When true, slot quantities are shown for Form 2.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsForm1))]
    private bool _isForm2;
    /// <summary>
    /// Setting IsForm1 flips IsForm2, whose NotifyPropertyChangedFor also raises the change for
    /// IsForm1.
    /// </summary>
    public bool IsForm1 { get => !IsForm2; set => IsForm2 = !value; }
    /// <summary>Palette 1. Bound to the UpDown directly.</summary>
    public const int MaxPaletteIndex = 63;
    /// <summary>
    /// Kept within 0..MaxPaletteIndex, and Record.Palette1 mirrors it after every setter call.
    /// </summary>
    private int _palette1Value;
    /// <summary>Palette 2. Bound to the UpDown directly.</summary>
    private int _palette2Value;
    public List<EnemySlotViewModel> Slots { get; }
    public int Palette1Value
    {
        get => _palette1Value;
        set
        {
            // Out-of-range input is pulled into range before anything is stored, e.g. 70 becomes
            // 63 and -5 becomes 0.
            _palette1Value = Math.Clamp(value, 0, MaxPaletteIndex);
            OnPropertyChanged(nameof(Palette1Value));
            // The record is updated before RefreshGraphics because rendering reads
            // Record.Palette1, not this field.
            Record.Palette1 = (byte)_palette1Value;
            RefreshGraphics();
        }
    }
    public int Palette2Value
    {
        get => _palette2Value;
        set
        {
            _palette2Value = Math.Clamp(value, 0, MaxPaletteIndex);
            OnPropertyChanged(nameof(Palette2Value));
            Record.Palette2 = (byte)_palette2Value;
            RefreshGraphics();
        }
    }
    private string _surpriseRateText = "";
    /// <summary>
    /// The text keeps whatever was typed, but the record changes only on a successful parse: "abc"
    /// leaves SurpriseRate as it was.
    /// </summary>
    public string SurpriseRateText
    {
        get => _surpriseRateText;
        set
        {
            _surpriseRateText = value;
            OnPropertyChanged(nameof(SurpriseRateText));
            if (int.TryParse(value, out var n))
            {
                // Clamping before the byte cast stops wrap-around, so "300" stores 255 rather than
                // 44.
                Record.SurpriseRate = (byte)Math.Clamp(n, 0, 0xFF);
            }
        }
    }
    [ObservableProperty]
    private bool _noRun;
    /// <summary>3 SolidColorBrush swatches per palette.</summary>
    public ObservableCollection<IBrush> Palette1Colors { get; }
        = new(new IBrush[] { Brushes.Transparent, Brushes.Transparent, Brushes.Transparent });
    public ObservableCollection<IBrush> Palette2Colors { get; }
        = new(new IBrush[] { Brushes.Transparent, Brushes.Transparent, Brushes.Transparent });
    /// <summary>Composed preview image for the row.</summary>
    [ObservableProperty]
    private IImage? _previewImage;

    // View mode for enemy qty rendering: 0=Min 1=Average 2=Max.
    [ObservableProperty]
    private int _viewMode = 2; // default Max
    // Per-slot RGBA pixels and sizes, reused when the preview is re-composed.
    private readonly byte[]?[] _slotPixels = new byte[]?[4];
    /// <summary>
    /// Both slot caches are filled only by the non-Fiend/Chaos branch of RefreshGraphics.
    /// </summary>
    private readonly int[] _slotSizePx = new int[4];
    public BattleRowViewModel(BattleRecord record, byte[] rom, ProjectData data)
    {
        Record = record;
        _rom = rom;
        _data = data;
        // Backing fields are set directly so the generated change handlers don't run yet; they
        // call RefreshGraphics, which would read Slots before it is created.
        _battleType = record.BattleType;
        _patternTableIndex = record.PatternTableIndex;
        _isForm2 = false; // always start on Form 1
        // Palette bytes above 63 are clamped and written back, so loading a row can change its
        // record.
        _palette1Value = Math.Clamp(record.Palette1, (byte)0, (byte)MaxPaletteIndex);
        _palette2Value = Math.Clamp(record.Palette2, (byte)0, (byte)MaxPaletteIndex);
        record.Palette1 = (byte)_palette1Value;
        record.Palette2 = (byte)_palette2Value;
        _surpriseRateText = record.SurpriseRate.ToString();
        _noRun = record.NoRun;
        Slots = new List<EnemySlotViewModel>();
        for (int i = 0; i < 4; i++)
        {
            // Each slot gets this row, the shared record and its index 0 to 3.
            Slots.Add(new EnemySlotViewModel(this, record, i));
        }
        // First render, done only once all four slots exist.
        RefreshGraphics();
    }
    public BattleRecord Record { get; }
    /// <summary>Direct setter used by the palette picker overlay.</summary>
    public void SetPalette1(byte value)
    {
        Record.Palette1 = value;
        _palette1Value = value;
        OnPropertyChanged(nameof(Palette1Value));
        RefreshGraphics();
    }
    public void SetPalette2(byte value)
    {
        Record.Palette2 = value;
        _palette2Value = value;
        OnPropertyChanged(nameof(Palette2Value));
        RefreshGraphics();
    }
    /// <summary>Re-renders per-slot swatches and the composed preview image.</summary>
    public void RefreshGraphics()
    {
        RefreshPaletteSwatches();
        // BattleTypes 3 (Fiend) and 4 (Chaos) use the dedicated patterned draw pass; all
        // other types composite the four per-slot pictures with the battle-type mask.
        bool isFiendOrChaos = Record.BattleType == 3 || Record.BattleType == 4;
        if (isFiendOrChaos)
        {
            // No per-slot pictures exist in this mode, so stale thumbnails are cleared.
            foreach (var s in Slots) s.Thumbnail = null;
            bool isChaos = Record.BattleType == 4;
            int drawTable, paletteTable;
            if (isChaos)
            {
                drawTable = _data.RomValues.GetOffset("ChaosDrawTable");
                paletteTable = _data.RomValues.GetOffset("ChaosPaletteTable");
            }
            else
            {
                // Slot 0's pic assignment picks the Fiend variant with 1 and 2 swapped, e.g.
                // assignment 1 gives flip 2 and an offset of 2 × FiendDrawShift into both tables;
                // 0 stays at the base tables.
                int flip = Slots[0].PicAssignment;
                if (flip == 2) flip = 1;
                else if (flip == 1) flip = 2;
                int indexOffset = flip * _data.RomValues.GetOffset("FiendDrawShift");
                drawTable = _data.RomValues.GetOffset("FiendDrawTable") + indexOffset;
                paletteTable = _data.RomValues.GetOffset("FiendPaletteTable") + indexOffset;
            }
            _fiendChaosPixels = BattleGraphicsRenderer.RenderFiendOrChaos(
                _rom, _data, PatternTableIndex, drawTable, paletteTable,
                Record.Palette1, Record.Palette2, isChaos,
                out _fiendChaosWidth, out _fiendChaosHeight);
        }
        else
        {
            // Cleared so no stale Fiend/Chaos image is passed to ComposePreview.
            _fiendChaosPixels = null;
            for (int i = 0; i < 4; i++)
            {
                var slot = Slots[i];
                // The slot's palette-B flag selects which of the record's two palettes it is drawn
                // with.
                byte pal = slot.IsPaletteB ? Record.Palette2 : Record.Palette1;
                byte[] pixels = BattleGraphicsRenderer.RenderEnemySlot(
                    _rom, _data, PatternTableIndex, slot.PicAssignment, pal,
                    out int sizePx);
                _slotPixels[i] = pixels;
                _slotSizePx[i] = sizePx;
                // Thumbnails are square, sizePx on each side.
                slot.Thumbnail = BitmapBuilder.CreateBitmap(pixels, sizePx, sizePx);
            }
        }
        // Runs after either branch, so the preview always matches the freshly rendered pixels.
        RefreshPreviewLayout();
    }
    /// <summary>Picks per-slot qty based on ViewMode and re-composes the preview image.</summary>
    private void RefreshPreviewLayout()
    {
        var picAssign = new int[4];
        var viewedQty = new int[4];
        for (int i = 0; i < 4; i++)
        {
            picAssign[i] = Slots[i].PicAssignment;
            // E.g. a slot with min 2 and max 7 contributes 2 in mode 0, 7 in mode 2, and 2 + (5 >>
            // 1) = 4 in mode 1.
            viewedQty[i] = ResolveQtyForView(Slots[i]);
        }
        var (rgba, w, h) = BattleGraphicsRenderer.ComposePreview(
            Record.BattleType, picAssign, _slotPixels, _slotSizePx, viewedQty,
            _fiendChaosPixels, _fiendChaosWidth, _fiendChaosHeight);
        // Cached slot buffers are reused as they are, so callers that skip RefreshGraphics compose
        // the last rendered images.
        PreviewImage = BitmapBuilder.CreateBitmap(rgba, w, h);
    }
    /// <summary>
    /// Resolves the enemy count a slot contributes at the current ViewMode. Mode 0 = slot
    /// min. Mode 2 = slot max. Any other mode = min + (max-min)/2.
    /// </summary>
    private int ResolveQtyForView(EnemySlotViewModel slot) => ViewMode switch
    {
        0 => slot.CurrentQtyMin,
        2 => slot.CurrentQtyMax,
        _ => slot.CurrentQtyMin + ((slot.CurrentQtyMax - slot.CurrentQtyMin) >> 1),
    };
    private void RefreshPaletteSwatches()
    {
        // Each palette is a 4-byte group at BattleEnemyPaletteOffset + index × 4, e.g. palette 5
        // starts 20 bytes in.
        int palOff = _data.RomValues.GetOffset("BattleEnemyPaletteOffset");
        SetSwatchGroup(Palette1Colors, palOff + (Record.Palette1 << 2));
        SetSwatchGroup(Palette2Colors, palOff + (Record.Palette2 << 2));
    }
    private void SetSwatchGroup(ObservableCollection<IBrush> target, int offset)
    {
        for (int i = 0; i < 3; i++)
        {
            // Byte 0 of the group is skipped; bytes 1 to 3 each index NesPalette.Colors to give
            // the three swatches.
            target[i] = ToBrush(NesPalette.Colors[_rom[offset + 1 + i]]);
        }
    }
    /// <summary>
    /// Unpacks a 0xRRGGBB value; bits above bit 23 are ignored.
    /// </summary>
    private static SolidColorBrush ToBrush(uint rgb) => new(Avalonia.Media.Color.FromRgb(
        (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
    /// <summary>
    /// Battle type and pattern table both change what is drawn, so each triggers a full re-render.
    /// </summary>
    partial void OnBattleTypeChanged(int value) { Record.BattleType = value; RefreshGraphics(); }
    partial void OnPatternTableIndexChanged(int value) { Record.PatternTableIndex = value; RefreshGraphics(); }
    /// <summary>
    /// The form only changes counts, so slots recompute quantities and the preview is recomposed
    /// from cached pixels without re-rendering.
    /// </summary>
    partial void OnIsForm2Changed(bool value)
    {
        foreach (var s in Slots) s.RefreshQty();
        RefreshPreviewLayout();
    }
    /// <summary>
    /// NoRun only reaches the record; nothing visible depends on it here.
    /// </summary>
    partial void OnNoRunChanged(bool value) => Record.NoRun = value;
    partial void OnViewModeChanged(int value) => RefreshPreviewLayout();
}
