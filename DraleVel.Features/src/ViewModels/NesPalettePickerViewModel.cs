/*
 * Drives a picker over 64 palette colors, one swatch brush each. Open records the slot being
 * edited and stages its current color. SelectColor restages on each click, and Save reports the
 * slot and staged index through the constructor callback. Cancel only hides the picker. Calling
 * Save before any Open reports slot 0 with index 0.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class NesPalettePickerViewModel : ObservableObject
{
    private readonly Action<int, byte> _onColorSelected;
    private int _editingSlotIndex;
    private byte _selectedNesIndex;

    [ObservableProperty]
    private bool _isVisible;

    public ObservableCollection<NesColorSwatchViewModel> Swatches { get; } = new();
    [ObservableProperty]
    private IBrush _selectedColor = Brushes.Transparent;

    public NesPalettePickerViewModel(Action<int, byte> onColorSelected)
    {
        _onColorSelected = onColorSelected;
        for (int i = 0; i < 64; i++)
            Swatches.Add(new NesColorSwatchViewModel(i) { Color = ToBrush(NesPalette.Colors[i]) });
    }

    public void Open(int slotIndex, byte currentNesIndex)
    {
        _editingSlotIndex = slotIndex;
        Stage(currentNesIndex);
        IsVisible = true;
    }

    [RelayCommand]
    private void SelectColor(int nesIndex)
    {
        // Out-of-range indices are dropped here, so the byte cast in Stage never wraps.
        if (nesIndex < 0 || nesIndex >= Swatches.Count)
            return;
        Stage((byte)nesIndex);
    }

    [RelayCommand]
    private void Save()
    {
        IsVisible = false;
        _onColorSelected(_editingSlotIndex, _selectedNesIndex);
    }

    [RelayCommand]
    private void Cancel() => IsVisible = false;

    /// <summary>
    /// Updates the preview brush and marks only the swatch whose NesIndex matches.
    /// </summary>
    private void Stage(byte nesIndex)
    {
        _selectedNesIndex = nesIndex;
        SelectedColor = ToBrush(NesPalette.Colors[nesIndex]);
        foreach (var s in Swatches)
            s.IsSelected = s.NesIndex == nesIndex;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB, e.g. 0x123456 gives R 0x12, G 0x34, B 0x56; higher bits are ignored.
    /// </summary>
    private static SolidColorBrush ToBrush(uint rgb) => new SolidColorBrush(Avalonia.Media.Color.FromRgb(
        (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
}
