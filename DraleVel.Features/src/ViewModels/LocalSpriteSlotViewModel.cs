/*
 * Exposes one slot of a LocalMapSpriteRecord's parallel arrays as bindable properties, writing
 * each change back into the record at the slot index. X and Y are clamped to 0–63. The graphic
 * index is looked up from Value through a resolver delegate, and changes to it are reported
 * through a commit delegate.
 */
using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class LocalSpriteSlotViewModel : ObservableObject
{
    private readonly LocalMapSpriteRecord _record;
    private readonly int _slotIndex;

    [ObservableProperty]
    private int _value;

    [ObservableProperty]
    private int _x;

    [ObservableProperty]
    private int _y;

    [ObservableProperty]
    private bool _inRoom;

    [ObservableProperty]
    private bool _standStill;

    [ObservableProperty]
    private int _spriteGraphicIndex;

    [ObservableProperty]
    private WriteableBitmap? _thumbnail;

    [ObservableProperty]
    private double _markerLeft;

    [ObservableProperty]
    private double _markerTop;

    [ObservableProperty]
    private double _markerSize;

    [ObservableProperty]
    private bool _isMarkerVisible;

    private readonly Func<int, int> _resolveSpriteGraphicIndex;
    private readonly Action<int, int> _commitSpriteGraphicIndex;

    /// <summary>
    /// True only while the constructor loads the record, so the initial assignments neither
    /// re-resolve nor commit.
    /// </summary>
    private bool _suppressCommit;

    /// <summary>
    /// One-based number of the zero-based slot index.
    /// </summary>
    public int SlotNumber => _slotIndex + 1;

    public LocalSpriteSlotViewModel(
        LocalMapSpriteRecord record,
        int slotIndex,
        Func<int, int> resolveSpriteGraphicIndex,
        Action<int, int> commitSpriteGraphicIndex)
    {
        _record = record;
        _slotIndex = slotIndex;
        _resolveSpriteGraphicIndex = resolveSpriteGraphicIndex;
        _commitSpriteGraphicIndex = commitSpriteGraphicIndex;

        // Without this flag, loading Value would resolve again, and loading SpriteGraphicIndex
        // would commit the value just read.
        _suppressCommit = true;
        Value = record.Value[slotIndex];
        X = record.X[slotIndex];
        Y = record.Y[slotIndex];
        InRoom = record.InRoom[slotIndex];
        StandStill = record.StandStill[slotIndex];
        SpriteGraphicIndex = resolveSpriteGraphicIndex(Value);
        _suppressCommit = false;
    }

    partial void OnValueChanged(int value)
    {
        _record.Value[_slotIndex] = value;
        if (!_suppressCommit)
        {
            // A new Value picks its graphic; if the resolved index differs,
            // OnSpriteGraphicIndexChanged commits the pair.
            SpriteGraphicIndex = _resolveSpriteGraphicIndex(value);
        }
    }

    partial void OnXChanged(int value)
    {
        // For 70, the record gets 63 and X is reassigned to 63, which re-enters this handler once
        // and stops, since 63 needs no clamping.
        var clamped = Math.Clamp(value, 0, 63);
        _record.X[_slotIndex] = clamped;
        if (value != clamped)
        {
            X = clamped;
        }
    }

    partial void OnYChanged(int value)
    {
        var clamped = Math.Clamp(value, 0, 63);
        _record.Y[_slotIndex] = clamped;
        if (value != clamped)
        {
            Y = clamped;
        }
    }

    partial void OnInRoomChanged(bool value)
    {
        _record.InRoom[_slotIndex] = value;
    }

    partial void OnStandStillChanged(bool value)
    {
        _record.StandStill[_slotIndex] = value;
    }

    partial void OnSpriteGraphicIndexChanged(int value)
    {
        if (!_suppressCommit)
        {
            // Sends the slot's current Value together with the new graphic index.
            _commitSpriteGraphicIndex(Value, value);
        }
    }
}
