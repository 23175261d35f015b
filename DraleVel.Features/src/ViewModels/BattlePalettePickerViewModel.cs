/*
 * Shows a picker of 64 battle palettes read from the ROM, each as three brushes, beside a decoded
 * 16x16 finger bitmap. Open fills the colors, selects the current index, stores a callback and
 * shows the picker. The commands move the selection. Ok reports the choice only if it differs from
 * the one selected at open, then Close hides the picker and drops the callback.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class BattlePalettePickerViewModel : ObservableObject
{
    private Action<byte>? _onSelected;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private BattlePaletteSwatchViewModel? _originalSwatch;

    [ObservableProperty]
    private BattlePaletteSwatchViewModel? _selectedSwatch;

    [ObservableProperty]
    private Bitmap? _finger;

    public ObservableCollection<BattlePaletteSwatchViewModel> Swatches { get; } = [];

    public BattlePalettePickerViewModel()
    {
        // Each palette index 0–63 gets one swatch, created once and reused by every Open.
        for (int i = 0; i < 64; i++)
            Swatches.Add(new BattlePaletteSwatchViewModel(i));
    }

    public void Open(byte[] rom, ProjectData data, byte currentIndex, Action<byte> onSelected)
    {
        int offset = data.RomValues.GetOffset("BattleEnemyPaletteOffset");
        foreach (var s in Swatches)
        {
            // Each palette takes four bytes, and the first is skipped; palette 5 reads bytes
            // offset+21 to offset+23.
            int o = offset + s.PaletteIndex * 4;
            s.Color1 = ToBrush(NesPalette.Colors[rom[o + 1]]);
            s.Color2 = ToBrush(NesPalette.Colors[rom[o + 2]]);
            s.Color3 = ToBrush(NesPalette.Colors[rom[o + 3]]);
        }

        byte[] frame = FingerGraphicReader.Decode(rom, data);
        Finger = BitmapBuilder.CreateBitmap(frame, 16, 16);

        // An index above 63 is clamped to the last swatch, so 200 opens on palette 63.
        OriginalSwatch = Swatches[Math.Clamp(currentIndex, 0, Swatches.Count - 1)];
        Select(OriginalSwatch);
        _onSelected = onSelected;
        IsVisible = true;
    }

    [RelayCommand]
    private void SelectPalette(int paletteIndex)
    {
        if (paletteIndex >= 0 && paletteIndex < Swatches.Count)
            Select(Swatches[paletteIndex]);
    }

    [RelayCommand]
    private void Ok()
    {
        var selected = SelectedSwatch;
        // Keeping the opened palette closes without calling back.
        if (selected is not null && selected != OriginalSwatch)
            _onSelected?.Invoke((byte)selected.PaletteIndex);
        Close();
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Select(BattlePaletteSwatchViewModel target)
    {
        // Afterwards exactly one swatch has IsSelected set.
        foreach (var s in Swatches)
            s.IsSelected = s == target;
        SelectedSwatch = target;
    }

    private void Close()
    {
        IsVisible = false;
        // Clearing the callback keeps a later Ok from reaching an earlier caller.
        _onSelected = null;
    }

    private static SolidColorBrush ToBrush(uint rgb) =>
        new(Color.FromRgb((byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF)));
}

public partial class BattlePaletteSwatchViewModel : ObservableObject
{
    [ObservableProperty]
    private IBrush _color1 = Brushes.Transparent;

    [ObservableProperty]
    private IBrush _color2 = Brushes.Transparent;

    [ObservableProperty]
    private IBrush _color3 = Brushes.Transparent;

    [ObservableProperty]
    private bool _isSelected;

    public int PaletteIndex { get; }

    public BattlePaletteSwatchViewModel(int paletteIndex) => PaletteIndex = paletteIndex;
}
