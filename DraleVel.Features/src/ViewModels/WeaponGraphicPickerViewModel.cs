/*
 * Lists the available weapon/magic graphics as selectable 16x16 tiles and reports the chosen index
 * through the constructor's callback. Open rebuilds the tile list each time and stages the current
 * index. Clicking a tile only re-stages it. The callback fires solely on Save, so Cancel leaves
 * the caller's value untouched.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class WeaponGraphicPickerViewModel : ObservableObject
{
    private readonly Action<int> _onGraphicSelected;

    private int _selectedGraphicIndex;

    [ObservableProperty]
    private bool _isVisible;

    public ObservableCollection<WeaponGraphicTileViewModel> Tiles { get; } = [];

    public WeaponGraphicPickerViewModel(Action<int> onGraphicSelected)
    {
        _onGraphicSelected = onGraphicSelected;
    }

    public void Open(byte[] rom, ProjectData data, int currentGraphicIndex, int paletteId)
    {
        Tiles.Clear();
        // A leading "None" entry carries index -1, so the callback can report -1 for no graphic.
        Tiles.Add(new WeaponGraphicTileViewModel(-1, "None", null));

        int count = data.RomValues.GetCount("WeaponMagicGraphicCount");
        for (int i = 0; i < count; i++)
        {
            // Indexes past the end of the WepMag label list fall back to a generated name, e.g.
            // index 7 becomes "Graphic 7".
            string label = i < data.Labels.WepMag.Count ? data.Labels.WepMag[i] : $"Graphic {i}";
            byte[]? rgba = WeaponGraphicReader.Decode(rom, data, i, paletteId);
            // A graphic that fails to decode still gets a tile, just without an image.
            WriteableBitmap? image = rgba == null ? null : BitmapBuilder.CreateBitmap(rgba, 16, 16);
            Tiles.Add(new WeaponGraphicTileViewModel(i, label, image));
        }

        Stage(currentGraphicIndex);
        IsVisible = true;
    }

    [RelayCommand]
    private void SelectTile(int graphicIndex)
    {
        Stage(graphicIndex);
    }

    [RelayCommand]
    private void Save()
    {
        IsVisible = false;
        _onGraphicSelected(_selectedGraphicIndex);
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
    }

    /// <summary>
    /// An index that matches no tile is still stored and later saved, but it leaves every tile
    /// unhighlighted.
    /// </summary>
    private void Stage(int graphicIndex)
    {
        _selectedGraphicIndex = graphicIndex;
        foreach (var tile in Tiles)
            tile.IsSelected = tile.GraphicIndex == graphicIndex;
    }
}

public partial class WeaponGraphicTileViewModel : ObservableObject
{
    public int GraphicIndex { get; }
    public string Label { get; }
    public IImage? Image { get; }

    [ObservableProperty]
    private bool _isSelected;

    public WeaponGraphicTileViewModel(int graphicIndex, string label, IImage? image)
    {
        GraphicIndex = graphicIndex;
        Label = label;
        Image = image;
    }
}
