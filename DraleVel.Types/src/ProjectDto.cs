using System;
using System.IO;

namespace DraleVel.Types;

/// <summary>
/// Nothing here is JSON-ignored, so serializing a ProjectDto includes Rom (as base64) and the
/// derived paths.
/// </summary>
public class ProjectDto
{
    public string Name { get; set; } = string.Empty;
    public string ParentFolder { get; set; } = string.Empty;
    public string ProjectFolder { get; set; } = string.Empty;
    public ProjectType Type { get; set; }
    public string SerializerName { get; set; } = string.Empty;
    public string SerializerPath { get; set; } = string.Empty;
    public string SerializerDisplayName { get; set; } = string.Empty;
    public Guid SerializerId { get; set; }
    /// <summary>
    /// 0x40000 is 262,144 bytes, the same value as Project.DefaultRomSize but written as a literal,
    /// so the two are kept in step by hand.
    /// </summary>
    public int RomSize { get; set; } = 0x40000;
    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string CreatedDate { get; set; } = string.Empty;
    public string? LastEditedDate { get; set; }
    public string Link { get; set; } = string.Empty;
    public byte[]? Rom { get; set; }

    // Where the game currently being edited lives, alongside the original ROM the project was created from (see workrom.md).  As long as you
    // have one, the other can be recovered rather than lost.
    public string WorkingRomPath => Path.Combine(ProjectFolder, "workrom.nes");
    /// <summary>
    /// The file names come from Name, so a different Name points these paths at different files.
    /// </summary>
    public string DialoguePath => Path.Combine(ProjectFolder, Name + ".dialogue");

    // The project's own Assembly Data Records file, and the root its Asm Root-rel:-relative `path:` edges resolve against - the disassembly's
    // directory, alongside the other per-project files, as distinct from the PC Section's standard catalog. Every host derives these the
    // same way, so a record file can't end up somewhere only one of them will find.
    public string AsmRoot => Path.Combine(ProjectFolder, "asm");
    /// <summary>
    /// For example, Name "Quest" gives &lt;ProjectFolder&gt;/Quest.asmrecs.
    /// </summary>
    public string AsmRecordsPath => Path.Combine(ProjectFolder, Name + ".asmrecs");
}
