/*
 * Offers 16 palette slots as swatches and hands the chosen slot to the constructor's callback on
 * Save. Selecting a swatch only stages it, and Cancel closes without calling back. The swatches
 * are built once in the constructor, so each Open just restages the current slot.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using DraleVel.Models;

namespace DraleVel.ViewModels;

// A small picker of the 16 palette slots; each swatch shows three NES colours taken from
// successive rows of the master palette at the slot's column.
public partial class WeaponPalettePickerViewModel : ObservableObject
{
    private readonly Action<int> _onSlotSelected;

    private int _selectedSlot;

    [ObservableProperty]
    private bool _isVisible;

    public ObservableCollection<WeaponPaletteSwatchViewModel> Swatches { get; } = [];

    public WeaponPalettePickerViewModel(Action<int> onSlotSelected)
    {
        _onSlotSelected = onSlotSelected;

        for (int slotIndex = 0; slotIndex < 16; slotIndex++)
        {
            var swatch = new WeaponPaletteSwatchViewModel(slotIndex)
            {
                Color1 = ToBrush(NesPalette.Colors[32 + slotIndex & 63]),
                Color2 = ToBrush(NesPalette.Colors[16 + slotIndex & 63]),
                Color3 = ToBrush(NesPalette.Colors[slotIndex & 63]),
            };
            Swatches.Add(swatch);
        }
    }

    public void Open(int currentSlot)
    {
        // Unlike SelectSlot, Open does no range check, so an out-of-range slot is stored with no
        // swatch highlighted.
        Stage(currentSlot);
        IsVisible = true;
    }

    [RelayCommand]
    private void SelectSlot(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= Swatches.Count)
            return;

        Stage(slotIndex);
    }

    [RelayCommand]
    private void Save()
    {
        IsVisible = false;
        _onSlotSelected(_selectedSlot);
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
    }

    private void Stage(int slotIndex)
    {
        _selectedSlot = slotIndex;
        foreach (var swatch in Swatches)
            swatch.IsSelected = swatch.SlotIndex == slotIndex;
    }

    private static IBrush ToBrush(uint rgb) =>
        new SolidColorBrush(Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
}
