/*
 * Builds a picker over the default NES palette, with one swatch per palette colour created at
 * construction. Choosing an index looks that colour up in the same palette, turns it into a brush
 * for SelectedColor, and marks only the matching swatch as selected. Save and Cancel only raise
 * events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Core;

namespace DraleVel.ViewModels;

/// <summary>
/// Colour picker over the default NES palette: one swatch per palette index. Picking a swatch
/// sets <see cref="SelectedColor"/> and marks that swatch as selected.
/// </summary>
public sealed partial class NesPalettePickerViewModel : ObservableObject
{
    public NesPalettePickerViewModel()
    {
        var pal = NesPalette.Default;
        var swatches = new List<NesColorSwatchViewModel>(pal.Colors.Count);
        // Swatches are added in palette order, so position i in Swatches holds palette index i,
        // which SelectColor relies on.
        for (int i = 0; i < pal.Colors.Count; i++)
            swatches.Add(new NesColorSwatchViewModel(i, Brush(pal[i].R, pal[i].G, pal[i].B)));
        Swatches = new ObservableCollection<NesColorSwatchViewModel>(swatches);
    }

    [ObservableProperty] private IBrush _selectedColor = new SolidColorBrush(Color.FromRgb(0, 0, 0));
    [ObservableProperty] private bool _isOpen;

    /// <summary>
    /// Starts at -1, which lies outside the index range SelectColor accepts.
    /// </summary>
    [ObservableProperty] private int _hoveredNesIndex = -1;

    [ObservableProperty] private int _sampledNesIndex = -1;

    public ObservableCollection<NesColorSwatchViewModel> Swatches { get; }

    [RelayCommand]
    private void SelectColor(int nesIndex)
    {
        var pal = NesPalette.Default;
        // Out-of-range indices are ignored, leaving SelectedColor and every swatch flag unchanged.
        if (nesIndex < 0 || nesIndex >= pal.Colors.Count) return;
        var (r, g, b) = pal[nesIndex];
        SelectedColor = Brush(r, g, b);
        // Clears every other swatch, so picking index 5 leaves only Swatches[5] selected.
        for (int i = 0; i < Swatches.Count; i++)
            Swatches[i].IsSelected = i == nesIndex;
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    public event EventHandler? SaveRequested;
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Neither command changes IsOpen or SelectedColor; subscribers decide what happens next.
    /// </summary>
    [RelayCommand] private void Save() => SaveRequested?.Invoke(this, EventArgs.Empty);
    [RelayCommand] private void Cancel() => CancelRequested?.Invoke(this, EventArgs.Empty);
}

public sealed partial class NesColorSwatchViewModel(int nesIndex, IBrush color) : ObservableObject
{
    public int NesIndex { get; } = nesIndex;

    [ObservableProperty] private IBrush _color = color;
    [ObservableProperty] private bool _isSelected;
}
