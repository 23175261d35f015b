/*
 * Shared base for editor pages that paint tiles onto a byte grid and mirror each change into a
 * bitmap. Pointer input flows through BeginPaint, ContinuePaint and EndPaint: the pen tool writes
 * each visited cell at once, while the block and custom tools only track an anchor and a current
 * cell, show a scaled preview rectangle, and fill it in EndPaint. Every bitmap-backed write goes
 * through PaintCell, which updates Map and copies the tile's pixels into the locked bitmap.
 * Subclasses supply the map, tile pixels, active tile and custom tool rows, and hook in through
 * the protected virtual On methods; Scale drives every overlay's pixel position.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Core;

namespace DraleVel.ViewModels;

public abstract partial class TileMapPaintingViewModelBase : EditorPageViewModelBase
{
    public abstract bool TrySaveAll();
    /// <summary>
    /// Indexed as Map[tileY][tileX], one byte tile id per cell.
    /// </summary>
    protected abstract byte[][] Map { get; }
    /// <summary>
    /// One entry per tile id, each holding TilePixelSize rows of 4-byte pixels copied verbatim into
    /// the bitmap.
    /// </summary>
    protected abstract IReadOnlyList<byte[]> TilePixelData { get; }
    protected abstract int ActivePaintTileId { get; }
    /// <summary>
    /// Returns a 3x3 row-major tile layout: index 4 is the fill, 1, 3, 5 and 7 are the top, left,
    /// right and bottom edges, and 0, 2, 6 and 8 are the corners.
    /// </summary>
    protected abstract IReadOnlyList<byte> ResolveSmartToolRow(int customToolIndex);

    public event EventHandler? MapImageChanged;
    protected void RaiseMapImageChanged() => MapImageChanged?.Invoke(this, EventArgs.Empty);

    public int GridWidth { get; }
    public int GridHeight { get; }
    public int TilePixelSize { get; }
    public int MapPixelSize => GridWidth * TilePixelSize;
    public WriteableBitmap? MapImage { get; protected set; }
    public double ScaledSize => MapPixelSize * Scale;

    [ObservableProperty] private double _scale = 1.0;
    [ObservableProperty] private string _hoverInfo = "";
    [ObservableProperty] private string _lastClickInfo = "";
    [ObservableProperty] private bool _showLastClick;
    public IReadOnlyList<double> ScaleOptions { get; } = [0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 3, 4];
    // Moves the Scale one step up or down the ScaleOptions list, clamped
    // to the available range. Returns whether the Scale actually changed.
    public bool StepScale(int steps)
    {
        // Finds the option nearest the current Scale, so a value not in the list still steps
        // sensibly: Scale 1.1 is nearest 1 (index 3), and steps = 1 gives index 4, which is 1.25.
        var currentIndex = ScaleOptions
            .Select((option, index) => (option, index))
            .MinBy(o => Math.Abs(o.option - Scale)).index;
        var nextIndex = Math.Clamp(currentIndex + steps, 0, ScaleOptions.Count - 1);
        // At either end of the list the clamp returns the same option, so the call reports no
        // change.
        if (ScaleOptions[nextIndex] == Scale) return false;
        Scale = ScaleOptions[nextIndex];
        return true;
    }

    private int _lastClickTileX;
    private int _lastClickTileY;

    [ObservableProperty] private int _selectedToolIndex;
    [ObservableProperty] private bool _previewVisible;
    [ObservableProperty] private double _previewLeft;
    [ObservableProperty] private double _previewTop;
    [ObservableProperty] private double _previewWidth;
    [ObservableProperty] private double _previewHeight;
    [ObservableProperty] private double _lastClickHighlightLeft;
    [ObservableProperty] private double _lastClickHighlightTop;
    [ObservableProperty] private double _lastClickHighlightSize;

    /// <summary>
    /// Set by BeginPaint and cleared by EndPaint; a null anchor means no drag is in progress, which
    /// makes ContinuePaint ignore input.
    /// </summary>
    private (int X, int Y)? _paintAnchor;
    private (int X, int Y)? _paintCurrent;

    protected TileMapPaintingViewModelBase(ShellViewModel shell, int gridWidth, int gridHeight, int tilePixelSize)
        : base(shell)
    {
        GridWidth = gridWidth;
        GridHeight = gridHeight;
        TilePixelSize = tilePixelSize;
    }

    /// <summary>
    /// Clamped so an out-of-range index still yields a name instead of throwing.
    /// </summary>
    public string SelectedToolName => ToolNames[Math.Clamp(SelectedToolIndex, 0, ToolNames.Length - 1)];
    /// <summary>
    /// Index 0 is Pen and 1 is Block; only indices 2 to 4 map to custom tool rows, as index 2
    /// becomes customToolIndex 0 in EndPaint.
    /// </summary>
    public bool CanCustomizeTool => SelectedToolIndex >= 2;

    private static readonly string[] ToolNames =
        ["Pen", "Block", "Custom Tool 1", "Custom Tool 2", "Custom Tool 3"];

    public void ResetCustomToolAfterInspect()
    {
        // Pen and Block are left as they are; any custom tool falls back to Block.
        if (SelectedToolIndex <= 1) return;
        SelectedToolIndex = 1;
    }

    public virtual void UpdateHover(int tileX, int tileY)
    {
        if (!IsInBounds(tileX, tileY)) return;
        HoverInfo = FormatTileInfo(tileX, tileY);
    }

    public void BeginPaint(int tileX, int tileY)
    {
        // A press outside the grid sets no anchor, so the whole drag that follows is ignored.
        if (!IsInBounds(tileX, tileY)) return;
        UpdateClick(tileX, tileY);
        _paintAnchor = (tileX, tileY);
        _paintCurrent = _paintAnchor;

        // The pen paints on press and on every move; other tools only change the preview until
        // EndPaint.
        if (SelectedToolIndex == 0)
        {
            PaintSingleCell(tileX, tileY, ActivePaintTileId);
        }
        else
        {
            UpdatePreviewBounds();
        }

        OnPaintPositionChanged(tileX, tileY);
        OnMapMutated();
    }

    protected void UpdateClick(int tileX, int tileY)
    {
        LastClickInfo = FormatTileInfo(tileX, tileY);
        _lastClickTileX = tileX;
        _lastClickTileY = tileY;
        UpdateLastClickHighlightBounds();
        OnClickAt(tileX, tileY);
    }

    public void ContinuePaint(int tileX, int tileY)
    {
        if (_paintAnchor is null || !IsInBounds(tileX, tileY)) return;
        _paintCurrent = (tileX, tileY);

        if (SelectedToolIndex == 0)
        {
            PaintSingleCell(tileX, tileY, ActivePaintTileId);
        }
        else
        {
            UpdatePreviewBounds();
        }

        OnPaintPositionChanged(tileX, tileY);
        OnMapMutated();
    }

    public void EndPaint()
    {
        // The pen is excluded because its cells were already painted during the drag; without a
        // bitmap the rectangle tools paint nothing.
        if (_paintAnchor is { } anchor && _paintCurrent is { } current
            && SelectedToolIndex >= 1 && MapImage != null)
        {
            ApplyRectTool(anchor.X, anchor.Y, current.X, current.Y);
        }

        _paintAnchor = null;
        _paintCurrent = null;
        PreviewVisible = false;
        OnPaintEnded();
        OnMapMutated();

        void ApplyRectTool(int x1, int y1, int x2, int y2)
        {
            var left = Math.Min(x1, x2);
            var right = Math.Max(x1, x2);
            var top = Math.Min(y1, y2);
            var bottom = Math.Max(y1, y2);

            // The framebuffer is locked once for the whole rectangle and released when
            // ApplyRectTool returns.
            using var frameBuffer = MapImage!.Lock();
            if (SelectedToolIndex == 1)
            {
                ApplyBlock(frameBuffer, left, top, right, bottom);
            }
            else
            {
                ApplySmartTool(frameBuffer, left, top, right, bottom, SelectedToolIndex - 2);
            }
        }
    }

    private void UpdatePreviewBounds()
    {
        // Hides the overlay when no drag is active.
        if (_paintAnchor is not { } anchor || _paintCurrent is not { } current)
        {
            PreviewVisible = false;
            return;
        }

        var left = Math.Min(anchor.X, current.X);
        var right = Math.Max(anchor.X, current.X);
        var top = Math.Min(anchor.Y, current.Y);
        var bottom = Math.Max(anchor.Y, current.Y);

        // Bounds are inclusive tiles converted to scaled pixels: anchor (5,2) and current (3,4)
        // with 16-pixel tiles at Scale 2 give cellPixels 32, left 96, top 64, and width and height
        // 3 * 32 = 96.
        var cellPixels = TilePixelSize * Scale;
        PreviewLeft = left * cellPixels;
        PreviewTop = top * cellPixels;
        PreviewWidth = (right - left + 1) * cellPixels;
        PreviewHeight = (bottom - top + 1) * cellPixels;
        PreviewVisible = true;
    }

    private void UpdateLastClickHighlightBounds()
    {
        var cellPixels = TilePixelSize * Scale;
        LastClickHighlightLeft = _lastClickTileX * cellPixels;
        LastClickHighlightTop = _lastClickTileY * cellPixels;
        LastClickHighlightSize = cellPixels;
    }

    // Locks the bitmap only for the single write; without a bitmap only the map is updated.
    private void PaintSingleCell(int tileX, int tileY, int tileId)
    {
        if (MapImage == null)
        {
            Map[tileY][tileX] = (byte)tileId;
            return;
        }
        using var frameBuffer = MapImage.Lock();
        PaintCell(frameBuffer, tileX, tileY, tileId);
    }

    // No-op if the cell already holds the target tile.
    protected void PaintCell(ILockedFramebuffer frameBuffer, int tileX, int tileY, int tileId)
    {
        // Map holds a byte while tileId is an int, so an id above 255 never compares equal and is
        // truncated on store.
        if (Map[tileY][tileX] == tileId) return;
        Map[tileY][tileX] = (byte)tileId;
        PatchMapTile(frameBuffer, tileX, tileY, tileId);
    }

    protected void PatchMapTile(ILockedFramebuffer frameBuffer, int tileX, int tileY, int tileId)
    {
        // An id with no pixel data leaves the bitmap untouched even though Map has already been
        // updated by the caller.
        if (tileId < 0 || tileId >= TilePixelData.Count) return;

        var tilePixelData = TilePixelData[tileId];
        var destX = tileX * TilePixelSize;
        var destY = tileY * TilePixelSize;
        for (var row = 0; row < TilePixelSize; row++)
        {
            // Each tile row is TilePixelSize * 4 bytes; for a 16-pixel tile at (2,3), row 0 copies
            // 64 bytes from offset 0 to 48 * RowBytes + 128 in the framebuffer.
            var sourceOffset = row * TilePixelSize * 4;
            // RowBytes is used rather than the width times 4 because bitmap rows may be padded.
            var destOffset = (destY + row) * frameBuffer.RowBytes + destX * 4;
            Marshal.Copy(tilePixelData, sourceOffset,
                frameBuffer.Address + destOffset, TilePixelSize * 4);
        }
    }

    private void ApplyBlock(ILockedFramebuffer frameBuffer, int left, int top, int right, int bottom)
    {
        for (var tileY = top; tileY <= bottom; tileY++)
            for (var tileX = left; tileX <= right; tileX++)
                PaintCell(frameBuffer, tileX, tileY, ActivePaintTileId);
    }

    private void ApplySmartTool(ILockedFramebuffer frameBuffer, int left, int top, int right, int bottom,
        int customToolIndex)
    {
        var tool = ResolveSmartToolRow(customToolIndex);
        // Fewer than nine entries cannot describe the 3x3 layout, so nothing is painted.
        if (tool == null || tool.Count < 9) return;

        for (var tileY = top; tileY <= bottom; tileY++)
            for (var tileX = left; tileX <= right; tileX++)
                PaintCell(frameBuffer, tileX, tileY, tool[4]);

        // Edges keep the fill tile where the neighbour outside already belongs to the tool.
        for (var tileX = left; tileX <= right; tileX++)
            if (top <= 0 || !MatchesTopRows(Map[top - 1][tileX], tool))
                PaintCell(frameBuffer, tileX, top, tool[1]);

        for (var tileX = left; tileX <= right; tileX++)
            if (bottom >= GridHeight - 1 || !MatchesBottomRows(Map[bottom + 1][tileX], tool))
                PaintCell(frameBuffer, tileX, bottom, tool[7]);

        for (var tileY = top; tileY <= bottom; tileY++)
            if (left <= 0 || !MatchesLeftColumns(Map[tileY][left - 1], tool))
                PaintCell(frameBuffer, left, tileY, tool[3]);

        for (var tileY = top; tileY <= bottom; tileY++)
            if (right >= GridWidth - 1 || !MatchesRightColumns(Map[tileY][right + 1], tool))
                PaintCell(frameBuffer, right, tileY, tool[5]);

        // Corners are painted last and overwrite the edge passes; each corner looks at its side
        // neighbour and its vertical neighbour outside the rectangle.
        var topLeftSide = left > 0 && MatchesLeftColumns(Map[top][left - 1], tool);
        var topLeftAbove = top > 0 && MatchesTopRows(Map[top - 1][left], tool);
        // For a one-cell rectangle all four corner calls hit the same cell, so the bottom-right
        // choice is what remains.
        PaintCell(frameBuffer, left, top, PickCornerTile(topLeftSide, topLeftAbove, tool[0], tool[1], tool[3], tool[4]));

        var bottomLeftSide = left > 0 && MatchesLeftColumns(Map[bottom][left - 1], tool);
        var bottomLeftBelow = bottom < GridHeight - 1 && MatchesBottomRows(Map[bottom + 1][left], tool);
        PaintCell(frameBuffer, left, bottom, PickCornerTile(bottomLeftSide, bottomLeftBelow, tool[6], tool[7], tool[3], tool[4]));

        var topRightSide = right < GridWidth - 1 && MatchesRightColumns(Map[top][right + 1], tool);
        var topRightAbove = top > 0 && MatchesTopRows(Map[top - 1][right], tool);
        PaintCell(frameBuffer, right, top, PickCornerTile(topRightSide, topRightAbove, tool[2], tool[1], tool[5], tool[4]));

        var bottomRightSide = right < GridWidth - 1 && MatchesRightColumns(Map[bottom][right + 1], tool);
        var bottomRightBelow = bottom < GridHeight - 1 && MatchesBottomRows(Map[bottom + 1][right], tool);
        PaintCell(frameBuffer, right, bottom, PickCornerTile(bottomRightSide, bottomRightBelow, tool[8], tool[7], tool[5], tool[4]));
    }

    /// <summary>
    /// With both neighbours matching the corner merges into the fill; with one matching it becomes
    /// the edge that continues along that neighbour, e.g. top-left with only the left side matching
    /// becomes tool[1], the top edge.
    /// </summary>
    private static byte PickCornerTile(bool aMatches, bool bMatches, byte cornerTile,
        byte resultIfAAloneMatches, byte resultIfBAloneMatches, byte centerTile)
    {
        if (aMatches && bMatches) return centerTile;
        if (aMatches) return resultIfAAloneMatches;
        if (bMatches) return resultIfBAloneMatches;
        return cornerTile;
    }

    /// <summary>
    /// True when the value sits in the top or middle row of the layout, meaning the cell above can
    /// join onto this rectangle's top.
    /// </summary>
    private static bool MatchesTopRows(byte value, IReadOnlyList<byte> tool) =>
        value == tool[0] || value == tool[1] || value == tool[2]
        || value == tool[3] || value == tool[4] || value == tool[5];

    private static bool MatchesBottomRows(byte value, IReadOnlyList<byte> tool) =>
        value == tool[3] || value == tool[4] || value == tool[5]
        || value == tool[6] || value == tool[7] || value == tool[8];

    /// <summary>
    /// Left and middle columns of the layout; the right and middle columns are tested for
    /// neighbours to the right.
    /// </summary>
    private static bool MatchesLeftColumns(byte value, IReadOnlyList<byte> tool) =>
        value == tool[0] || value == tool[1] || value == tool[3]
        || value == tool[4] || value == tool[6] || value == tool[7];

    private static bool MatchesRightColumns(byte value, IReadOnlyList<byte> tool) =>
        value == tool[1] || value == tool[2] || value == tool[4]
        || value == tool[5] || value == tool[7] || value == tool[8];

    protected bool IsInBounds(int tileX, int tileY) =>
        tileX >= 0 && tileX < GridWidth && tileY >= 0 && tileY < GridHeight;

    partial void OnScaleChanged(double value)
    {
        // Preview and click highlight are stored in scaled pixels, so both are recomputed whenever
        // Scale changes.
        OnPropertyChanged(nameof(ScaledSize));
        if (PreviewVisible) UpdatePreviewBounds();
        UpdateLastClickHighlightBounds();
        OnScaleChangedExtra();
    }

    partial void OnShowLastClickChanged(bool value) => OnShowLastClickChangedExtra();

    partial void OnSelectedToolIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedToolName));
        OnPropertyChanged(nameof(CanCustomizeTool));
    }

    protected virtual void OnMapMutated() { }
    protected virtual void OnPaintPositionChanged(int tileX, int tileY) { }
    protected virtual void OnPaintEnded() { }
    protected virtual void OnClickAt(int tileX, int tileY) { }
    protected virtual void OnScaleChangedExtra() { }
    protected virtual void OnShowLastClickChangedExtra() { }
    protected virtual string FormatTileInfo(int tileX, int tileY) =>
        $"{tileX}, {tileY} ({tileX * TilePixelSize}, {tileY * TilePixelSize})";

    public event Action? ScrollToTileRequested;

    // Stores the tile as a pending request and signals the view, which fetches it via TakePendingScrollTile.
    public void RequestScrollToTile(int tileX, int tileY)
    {
        _pendingScrollTile = (tileX, tileY);
        ScrollToTileRequested?.Invoke();
    }

    /// <summary>
    /// Clears the request as it is read, so a second call returns null until RequestScrollToTile
    /// runs again.
    /// </summary>
    public (int tileX, int tileY)? TakePendingScrollTile()
    {
        var pending = _pendingScrollTile;
        _pendingScrollTile = null;
        return pending;
    }

    private (int tileX, int tileY)? _pendingScrollTile;
}
