/*
 * Small view models for flag chips, graphic frame previews and colour swatches, each exposing
 * bindable state through CommunityToolkit observable properties.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public partial class FlagChipViewModel : ObservableObject
{
    private readonly Action<bool> _onChanged;

    public string Label { get; }

    public string Tooltip { get; }
    
    public FlagChipViewModel(string label, string tooltip, bool isSet, Action<bool> onChanged)
    {
        Label = label;
        Tooltip = tooltip;
        // Assigning the backing field directly keeps onChanged from firing for the initial value;
        // only later changes to IsSet reach it.
        _isSet = isSet;
        _onChanged = onChanged;
        // DisplayLabel starts as the short label; FlagChipGroup.Configure may later swap it for
        // the tooltip.
        _displayLabel = label;
    }

    [ObservableProperty] private bool _isSet;

    [ObservableProperty] private string _displayLabel;

    [ObservableProperty] private double? _chipWidth;

    partial void OnIsSetChanged(bool value) => _onChanged(value);
}

public partial class GraphicFramePreviewViewModel : ObservableObject
{
    public int FrameIndex { get; }

    public Models.GraphicFrame Frame { get; }

    public int TileDisplaySize { get; }

    public GraphicFramePreviewViewModel(int frameIndex, Models.GraphicFrame frame, int zoom)
    {
        FrameIndex = frameIndex;
        Frame = frame;
        // Pixel size of one tile at the given zoom; with zoom 2, a frame four tiles wide gets a
        // DisplayWidth of 4 × 2 × TileSizePx.
        TileDisplaySize = ImageUtilities.TileSizePx * zoom;
    }

    public string Name => Frame.Name;

    public int DisplayWidth => Frame.WidthInTiles * TileDisplaySize;

    public int DisplayHeight => Frame.HeightInTiles * TileDisplaySize;

    /// <summary>
    /// Not set by the constructor; it is assigned after construction.
    /// </summary>
    [ObservableProperty]
    private Avalonia.Media.IImage _image;
}

public partial class GraphicColorSwatchViewModel : ObservableObject
{
    public int SlotIndex { get; }

    public string Label { get; }

    public bool IsEditable { get; }

    public string Tooltip => IsEditable ? $"{Label}\nDouble-click to change the colour." : $"{Label}\nThe game sets this colour elsewhere.";

    public GraphicColorSwatchViewModel(int slotIndex, string label, bool isEditable)
    {
        SlotIndex = slotIndex;
        Label = label;
        IsEditable = isEditable;
    }

    /// <summary>
    /// Starts transparent until a real colour is assigned.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.IBrush _color = Avalonia.Media.Brushes.Transparent;

    [ObservableProperty] private bool _isSelected;
}
