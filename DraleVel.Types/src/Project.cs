using System;
using System.IO;
using System.Text.Json.Serialization;

namespace DraleVel.Types;

/// <summary>
/// Folders and the ROM are JSON-ignored, so they are set when the project is opened. Until
/// ProjectFolder is set, derived paths are relative; AsmRoot is then just "asm".
/// </summary>
public class Project
{
    public const int DefaultRomSize = 0x40000;  // 256 KB - size of the loaded ROM. RomSize starts at it, so
                                                // `new Project {...}` with no explicit RomSize still gets a sensible default instead of 0.
    public string Name { get; init; } = string.Empty;
    [JsonIgnore]
    public string ParentFolder { get; init; } = string.Empty;
    [JsonIgnore]
    public string ProjectFolder { get; init; } = string.Empty;
    public ProjectType Type { get; init; }
    public string SerializerName { get; init; } = string.Empty;
    public string SerializerPath { get; init; } = string.Empty;
    public string SerializerDisplayName { get; init; } = string.Empty;
    public Guid SerializerId { get; init; }
    /// <summary>
    /// Init-only like the identity fields above; only Description, Author, Link and LastEditedDate
    /// can change after construction.
    /// </summary>
    public int RomSize { get; init; } = DefaultRomSize;

    // Where the game currently being edited lives, alongside the original ROM the project was created from (see workrom.md).  As long as you
    // have one, the other can be recovered rather than lost.
    [JsonIgnore]
    public string WorkingRomPath => Path.Combine(ProjectFolder, "workrom.nes");
    [JsonIgnore]
    public string DialoguePath => Path.Combine(ProjectFolder, Name + ".dialogue");

    // The project's own Assembly Data Records file, and the root its Asm Root-rel:-relative `path:` edges resolve against - the disassembly's
    // directory, alongside the other per-project files, as distinct from the PC Section's standard catalog. Every host derives these the
    // same way, so a record file can't end up somewhere only one of them will find.
    [JsonIgnore]
    public string AsmRoot => Path.Combine(ProjectFolder, "asm");
    [JsonIgnore]
    public string AsmRecordsPath => Path.Combine(ProjectFolder, Name + ".asmrecs");

    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string CreatedDate { get; init; } = string.Empty;
    public string? LastEditedDate { get; set; }
    public string Link { get; set; } = string.Empty;

    /// <summary>
    /// The ROM bytes never go into the project JSON; they travel only in memory.
    /// </summary>
    [JsonIgnore]
    public byte[]? Rom { get; init; }
}
