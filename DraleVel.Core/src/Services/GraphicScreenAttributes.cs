using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The 64 bytes of attribute data every 32x30 screen in the project carries.
///
/// One NES attribute byte colours a 4x4-tile area, packing a 2-bit palette index for each of its
/// four 2x2-tile quadrants: TL = low bits, TR = +2, BL = +4, BR = +6.
/// </summary>
public sealed class GraphicScreenAttributes
{
    public GraphicScreenAttributes(byte[] rom, ProjectData data,
        IEnumerable<GraphicRegion> regions)
    {
        _data = data;
        // Each screen once - several regions may share one.
        foreach (var screen in regions.Select(r => r.Screen).OfType<GraphicScreen>())
        {
            // Screens are keyed by nametable offset name, and the first screen object seen under a
            // name is the one kept.
            if (_screens.ContainsKey(screen.NametableOffsetName)) continue;

            var offset = AttributeOffset(screen);
            var values = rom.AsSpan(offset, GraphicScreenLayout.AttributeBytes).ToArray();
            // A separate copy keeps Original as loaded, so IsDirty compares edits against it.
            _screens[screen.NametableOffsetName] = new(screen, values, (byte[])values.Clone());
        }
    }

    private readonly ProjectData _data;
    private readonly Dictionary<string, Entry> _screens = new(StringComparer.Ordinal);

    /// Fires once per edit that changed something.
    public event Action? Changed;

    /// <summary>
    /// An edit that is undone back to the loaded bytes leaves the screen clean.
    /// </summary>
    public bool IsDirty => _screens.Values.Any(e => e.IsDirty);

    /// The 64 attribute bytes for this screen.
    public ReadOnlySpan<byte> Get(GraphicScreen screen) => Find(screen).Values;

    /// One tile's palette, 0-3 - just the value its 16px area holds.
    public int GetPalette(GraphicScreen screen, int column, int row) =>
        GraphicScreenLayout.PaletteAt(Get(screen), column, row);

    /// Recolours one tile - its whole 2x2-tile area - for every
    /// screen that shares the byte.
    public void SetPalette(GraphicScreen screen, int column, int row, int palette)
    {
        var changed = false;
        foreach (var e in SharingArea(screen, row))
            changed |= GraphicScreenLayout.SetPalette(e.Values, column, row, palette);

        if (changed) Changed?.Invoke();
    }

    /// True when another screen shares this one's story attribute table.
    public bool SharesTopHalf(GraphicScreen screen)
    {
        var story = screen.StoryAttributeOffsetName;
        // The screen itself is counted, so sharing needs more than one match.
        return story is not null && _screens.Values.Count(e =>
            e.Screen.StoryAttributeOffsetName == story) > 1;
    }

    /// Replaces all 64 bytes, area by area, for every screen that shares each area.
    public void SetAll(GraphicScreen screen, ReadOnlySpan<byte> attributes)
    {
        var changed = false;
        // Copying palette by palette lets edits to the top-row areas reach the sharing screens.
        // Areas stops at row 28, so the bottom quadrants of the last byte row stay as they are.
        foreach (var (column, row) in GraphicScreenLayout.Areas())
        {
            var palette = GraphicScreenLayout.PaletteAt(attributes, column, row);
            foreach (var e in SharingArea(screen, row))
                changed |= GraphicScreenLayout.SetPalette(e.Values, column, row, palette);
        }

        if (changed) Changed?.Invoke();
    }

    /// Writes every changed table back into the ROM, plus its story table where it has one, and
    /// returns the save targets touched.
    public IReadOnlyList<string> Apply(byte[] rom)
    {
        var targets = new List<string>();
        foreach (var (screen, values, _) in _screens.Values.Where(e => e.IsDirty))
        {
            values.CopyTo(rom, AttributeOffset(screen));
            targets.Add(screen.NametableSaveTarget);

            if (screen.StoryAttributeOffsetName is { } secondary)
            {
                // The story copy gets the first 32 bytes, rows 0-15, with the story box cleared.
                GraphicScreenLayout.StorySecondaryAttributes(values)
                    .CopyTo(rom, _data.RomValues.GetOffset(secondary));
                targets.Add(screen.StoryAttributeSaveTarget ?? secondary);
            }
        }
        // Screens sharing a story table would each add its target.
        return targets.Distinct().ToList();
    }

    /// Every entry an edit on this row reaches: on the top rows of a screen with a story table,
    /// every screen sharing that table; otherwise just the screen itself.
    private IEnumerable<Entry> SharingArea(GraphicScreen screen, int row)
    {
        var own = Find(screen);
        Entry[] one = [own];
        // Only the first StoryTopRows rows are in the story copy, so lower rows stay per screen.
        if (row >= GraphicScreenLayout.StoryTopRows
            || screen.StoryAttributeOffsetName is not { } story) return one;

        return _screens.Values.Where(e => e.Screen.StoryAttributeOffsetName == story);
    }

    private Entry Find(GraphicScreen screen) =>
        _screens.TryGetValue(screen.NametableOffsetName, out var entry) ? entry
            : throw new ArgumentException(
                $"Screen '{screen.NametableOffsetName}' isn't in this set.", nameof(screen));

    private int AttributeOffset(GraphicScreen screen) =>
        _data.RomValues.GetOffset(screen.NametableOffsetName) + GraphicScreenLayout.TileBytes;

    /// <param name="Original">The bytes as loaded.</param>
    private sealed record Entry(GraphicScreen Screen, byte[] Values, byte[] Original)
    {
        public bool IsDirty => !Values.AsSpan().SequenceEqual(Original);
    }
}
