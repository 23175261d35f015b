using DraleVel.Extensions;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>The Anomiex disasm extension's registration: a project format built from a third-party <c>.zip</c>
/// disassembly (<see cref="AnomiexProjectImporter"/>) whose <c>asm/</c> source is edited in place.</summary>
public sealed class AnomiexSerializationExtension : ISerializationExtension, IExtensionModule, IAsmRecordsBackfill
{
    /// <summary>
    /// A constant value, so the extension's identity stays the same across runs.
    /// </summary>
    public Guid ExtensionId { get; } = new("e5c9b204-7a1f-4e83-b6d4-2c8a0f3e9157");

    public string Name => "anomiex";

    /// <summary>The serializer's own display name.</summary>
    public string DisplayName => "Anomiex";

    /// <summary>«ASM» — this serializer's projects present as ASM.</summary>
    public string TypeDisplayName => "ASM";

    public ProjectType Type => ProjectType.Asm;

    public string Description => DisplayName;

    /// <summary>«FF1 Disassembly Archive (*.zip)» plus «All files (*.*)».</summary>
    public IReadOnlyList<FilePickerFileTypeDto> PrototypeFileTypeFilter { get; } =
    [
        new("FF1 Disassembly Archive (*.zip)") { Patterns = ["*.zip"] },
        new("All files (*.*)") { Patterns = ["*.*"] }
    ];

    /// <summary>Ensures the data-record catalog exists in the freshly created Project Folder, extracts the chosen
    /// <c>.zip</c> (<see cref="AnomiexProjectImporter"/>) into <c>asm/</c>, then synthesizes the initial ROM from
    /// that disassembly (<see cref="AnomiexProjectLoader.SynthesizeRom"/>). No Prototype → only the catalog is
    /// ensured.</summary>
    public ProjectDto ImportNew(string? prototypePath, ProjectDto dto, List<RomValue> romValues, List<RamValue> ramValues)
    {
        // The project folder must exist before the catalog file is written into it.
        Directory.CreateDirectory(dto.ProjectFolder);
        Project project = dto.ToProject();
        // The catalog is written before extraction, so it remains even if extraction later throws.
        EnsureAsmRecordsFileExists(project);

        // A blank or missing path is not an error. The project comes back with only the catalog
        // and no synthesized ROM.
        if (string.IsNullOrWhiteSpace(prototypePath) || !File.Exists(prototypePath))
            return project.FromProject();

        // Throws InvalidDataException when the archive holds no bank file.
        AnomiexProjectImporter.ExtractToAsmRoot(prototypePath, project.AsmRoot);
        // The initial ROM is built from the freshly extracted source.
        return AnomiexProjectLoader.SynthesizeRom(project, romValues).FromProject();
    }

    /// <summary>Writes the bytes of the data records named by <paramref name="targetNames"/> back into
    /// <c>asm/</c> (<see cref="AnomiexProjectSaver"/>).</summary>
    public void Save(Project project, ProjectData data, byte[] rom, IEnumerable<string> targetNames) =>
        AnomiexProjectSaver.SaveRomTargets(project, data.RomValues, rom, targetNames);

    /// <summary>Re-synthesizes from the on-disk disassembly, discarding whatever's in memory. Null
    /// <paramref name="data"/> returns the project unchanged.</summary>
    public Project Discard(Project project, ProjectData? data) =>
        data is null ? project : AnomiexProjectLoader.SynthesizeRom(project, data.RomValues);

    /// <summary>Writes <paramref name="project"/>'s synthesized <c>Rom</c> to the working ROM path as is — no byte
    /// patching at all.</summary>
    public bool PrepareForRun(Project project, DateTime lastSaveTimestamp, out string message)
    {
        // A null Rom writes an empty file, and any existing file is overwritten. lastSaveTimestamp
        // is unused, and the method always returns true.
        File.WriteAllBytes(project.WorkingRomPath, project.Rom ?? []);
        message = string.Empty;
        return true;
    }

    public bool EnsureAsmRecordsFileExists(Project project) => AnomiexDataRecordCatalog.EnsureExists(project);

    /// <summary>Reconciles the data-record catalog against the project's current source
    /// (<see cref="AnomiexProjectLoader.BackfillCatalog"/>).</summary>
    public AsmRecordsBackfillReport BackfillAsmRecords(Project project, ProjectData data) =>
        AnomiexProjectLoader.BackfillCatalog(project, data.RomValues, null);

    /// <summary>Saves the records whose <see cref="AnomiexDataRecord.RomTarget"/> or name is
    /// <c>TalkRoutineDataOffset</c>, <c>TalkRoutinePtrTableOffset</c>, or <c>TalkRoutineBank</c>.</summary>
    public void SaveDialogueHandlers(Project project, ProjectData data, byte[] rom) =>
        Save(project, data, rom, ["TalkRoutineDataOffset", "TalkRoutinePtrTableOffset", "TalkRoutineBank"]);
}
