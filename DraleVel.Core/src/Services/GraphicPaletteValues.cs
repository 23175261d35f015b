using System.Linq;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// One open form's pending variable-palette values: the ROM bytes at open, the working
/// values, and which bytes actually change.
/// </summary>
public sealed class GraphicPaletteValues
{
    private readonly ProjectData _data;
    private readonly Dictionary<string, GraphicPaletteEntry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured only at construction and never updated by Apply. IsDirty therefore keeps comparing
    /// against the ROM as it was when the form opened.
    /// </summary>
    private readonly Dictionary<string, byte> _originals = new(StringComparer.Ordinal);

    public GraphicPaletteValues(
        byte[] rom,
        ProjectData data,
        IEnumerable<GraphicRegion> regions)
    {
        _data = data;

        // A referenced variable entry appears once even when several variants name it;
        // later encounters are ignored in favor of the first registration.
        foreach (var entry in regions.SelectMany(region => region.PaletteVariants)
                                     .SelectMany(variant => variant.Entries))
        {
            var key = entry.Key;
            if (key is not null && !_entries.ContainsKey(key))
            {
                // Apply writes through this first-registered entry, not the caller's, so every
                // entry sharing a key writes to the first one's location.
                _entries[key] = entry;
                // The working value and the original start as the same byte read from the ROM.
                _values[key] = _originals[key] = GraphicRegionReader.ReadEntry(rom, data, entry);
            }
        }
    }

    public event Action? Changed;

    /// <summary>
    /// The entry's current working byte. Fixed entries (no key) resolve to their
    /// fixed byte.
    /// </summary>
    public byte Get(GraphicPaletteEntry entry)
        => entry.Key is not null && _values.TryGetValue(entry.Key, out var value)
            ? value
            : entry.FixedNesIndex;

    /// <summary>
    /// Sets one variable entry's working byte, raising <see cref="Changed"/> only when the
    /// working value actually changes.
    /// </summary>
    public void Set(GraphicPaletteEntry entry, byte nesIndex)
    {
        // Fixed entries and keys not registered at construction are ignored.
        if (entry.Key is null || !_values.ContainsKey(entry.Key)
            || _values[entry.Key] == nesIndex)
        {
            return;
        }

        _values[entry.Key] = nesIndex;
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets several entries' working values at once, raising <see cref="Changed"/> at most
    /// once, and only if at least one value actually changed.
    /// </summary>
    public void SetMany(IEnumerable<(GraphicPaletteEntry Entry, byte NesIndex)> values)
    {
        bool any = false;
        // If the same key appears more than once, the last value wins, and Changed still fires at
        // most once.
        foreach (var (entry, nesIndex) in values)
        {
            if (entry.Key is null || !_values.TryGetValue(entry.Key, out var current)
                || current == nesIndex)
            {
                continue;
            }

            _values[entry.Key] = nesIndex;
            any = true;
        }

        if (any)
            Changed?.Invoke();
    }

    /// <summary>True when any of the given entries has a working value that differs from
    /// the ROM value read when this instance was created.</summary>
    public bool IsDirty(IEnumerable<GraphicPaletteEntry> entries)
        => entries.Any(e => e.Key is { } key && _values.TryGetValue(key, out var value)
            && value != _originals[key]);

    /// <summary>Writes the given entries' working values into <paramref name="rom"/>.</summary>
    public void Apply(byte[] rom, IEnumerable<GraphicPaletteEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Writes every registered value, changed or not.
            if (entry.Key is not null && _values.TryGetValue(entry.Key, out var value))
                GraphicRegionWriter.WriteEntry(rom, _data, _entries[entry.Key], value);
        }
    }
}
