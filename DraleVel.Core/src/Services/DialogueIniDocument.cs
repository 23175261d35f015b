/*
 * Parses sectioned key=value text into ordered line records and maps each (section, key) to its
 * entry's line position, ignoring case. SetValue either rewrites one line in place or inserts a
 * line and rebuilds the map. Serialize writes back each line's stored text.
 */
namespace DraleVel.Services;

/// <summary>
/// A line-preserving view of a sectioned key=value text format.
/// Sections, comments, blank lines, spacing and entry order are kept as read, so <see cref="Serialize"/>
/// returns the original lines until an entry is changed or an entry is added.
/// </summary>
public sealed class DialogueIniDocument
{
    private readonly List<Line> _lines = [];
    /// <summary>
    /// These positions point into _lines and go stale whenever a line is inserted, which is why
    /// insertions call RebuildIndex.
    /// </summary>
    private readonly Dictionary<(string Section, string Key), int> _entryIndex =
        new(new EntryKeyComparer());

    private DialogueIniDocument()
    {
    }

    public static DialogueIniDocument Parse(string text)
    {
        DialogueIniDocument document = new();
        // Entries before the first header belong to the empty-named section.
        string currentSection = "";
        using StringReader reader = new(text);
        while (reader.ReadLine() is { } raw)
        {
            string trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith(';'))
            {
                document._lines.Add(new PlainLine(raw));
                continue;
            }

            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                currentSection = trimmed[1..^1].Trim();
                document._lines.Add(new SectionLine(currentSection, raw));
                continue;
            }

            int equals = trimmed.IndexOf('=');
            if (equals < 0)
            {
                document._lines.Add(new PlainLine(raw));
                continue;
            }

            string key = trimmed[..equals].Trim();
            // The value keeps its spacing after '=' as read; GetValue trims it on the way out.
            string value = trimmed[(equals + 1)..];
            int index = document._lines.Count;
            document._lines.Add(new EntryLine(currentSection, key, value, raw));
            // When a key repeats in one section, the index keeps its last occurrence because each
            // later line overwrites the map entry.
            document._entryIndex[(currentSection, key)] = index;
        }

        return document;
    }

    public IReadOnlyList<string> SectionNames
    {
        get
        {
            // A section name that repeats in different letter case is listed once, in its first
            // spelling and in header order.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            List<string> names = new();
            foreach (Line line in _lines)
            {
                if (line is SectionLine section && seen.Add(section.Name))
                    names.Add(section.Name);
            }

            return names;
        }
    }

    public string? GetValue(string section, string key)
        => _entryIndex.TryGetValue((section, key), out int index)
            ? ((EntryLine)_lines[index]).Value.Trim()
            : null;

    public void SetValue(string section, string key, string value)
    {
        if (_entryIndex.TryGetValue((section, key), out int index))
        {
            // Equal trimmed values leave the line as read. Example: raw "Speed = 5" and a new
            // value " 5" both trim to "5", so "Speed = 5" stays.
            if (((EntryLine)_lines[index]).Value.Trim() == value.Trim())
                return;
            // The rewritten line loses its original spacing and takes the caller's key spelling;
            // its position is unchanged, so no rebuild is needed.
            _lines[index] = new EntryLine(section, key, value, $"{key}={value}");
            return;
        }

        // New keys land after the last header or entry of their section.
        int sectionTail = LastLineIndexOfSection(section);
        // Blank lines and comments after a section's last entry stay below the new one. Example:
        // [A], x=1, blank, [B] gives tail 1, so the entry goes in at 2.
        EntryLine entry = new(section, key, value, $"{key}={value}");
        if (sectionTail < 0)
        {
            if (section.Length == 0)
            {
                // Root entries must come before every header to stay in the empty section when the
                // text is parsed again.
                _lines.Insert(0, entry);
            }
            else
            {
                _lines.Add(new SectionLine(section, $"[{section}]"));
                _lines.Add(entry);
            }
        }
        else
            _lines.Insert(sectionTail + 1, entry);
        // Every insertion shifts later positions by one, so all stored indexes are recomputed.
        RebuildIndex();
    }

    /// <summary>Index of the last line that belongs to a section, or -1 when the section does not exist.</summary>
    private int LastLineIndexOfSection(string section)
    {
        int tail = -1;
        for (int i = 0; i < _lines.Count; i++)
        {
            bool belongs = _lines[i] switch
            {
                SectionLine s => string.Equals(s.Name, section, StringComparison.OrdinalIgnoreCase),
                EntryLine e => string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
            if (belongs)
                tail = i;
        }

        return tail;
    }

    private void RebuildIndex()
    {
        _entryIndex.Clear();
        for (int i = 0; i < _lines.Count; i++)
        {
            if (_lines[i] is EntryLine entry)
                _entryIndex[(entry.Section, entry.Key)] = i;
        }
    }

    /// <summary>
    /// Lines are joined with the platform newline and nothing follows the last line, so a final
    /// newline in the parsed text is not written back.
    /// </summary>
    public string Serialize() => string.Join(Environment.NewLine, _lines.Select(LineText));

    private static string LineText(Line line)
        => line switch
        {
            PlainLine p => p.Text,
            SectionLine s => s.Text,
            EntryLine e => e.Text,
            _ => "",
        };

    private abstract record Line;
    private sealed record PlainLine(string Text) : Line;
    private sealed record SectionLine(string Name, string Text) : Line;
    private sealed record EntryLine(string Section, string Key, string Value, string Text) : Line;

    private sealed class EntryKeyComparer : IEqualityComparer<(string Section, string Key)>
    {
        public bool Equals((string Section, string Key) a, (string Section, string Key) b)
            => string.Equals(a.Section, b.Section, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Upper-casing both parts gives keys that differ only in letter case the same hash, in
        /// line with Equals.
        /// </summary>
        public int GetHashCode((string Section, string Key) o)
            => HashCode.Combine(o.Section.ToUpperInvariant(), o.Key.ToUpperInvariant());
    }
}
