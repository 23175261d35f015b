/*
 * Describes one file-picker filter by display name, glob patterns, MIME types and Apple type
 * identifiers, with ToString giving just the name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraleVel.Types;

public class FilePickerFileTypeDto
{
    public FilePickerFileTypeDto(string name)
    {
        Name = name;
    }
    public string Name { get; }
    public IReadOnlyList<string>? Patterns { get; set; }
    public IReadOnlyList<string>? MimeTypes { get; set; }
    public IReadOnlyList<string>? AppleUniformTypeIdentifiers { get; set; }

    public override string ToString() => Name;

    /// <summary>
    /// Reduces patterns to bare extensions, so "*.nes" gives "nes", while "*.*" or a pattern
    /// without an extension is dropped; returns null when Patterns is null.
    /// </summary>
    internal IReadOnlyList<string>? TryGetExtensions()
    {
        if (Patterns is not { } patterns)
            return null;

        return patterns
            .Select(Path.GetExtension)
            .Where(ext => !string.IsNullOrEmpty(ext) &&
                          !ext!.Contains('*') &&
                          ext!.StartsWith("."))
            .Select(ext => ext!.TrimStart('.'))
            .ToArray();
    }
}
