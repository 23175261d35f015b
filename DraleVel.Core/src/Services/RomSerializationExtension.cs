/*
 * Opens and saves projects whose only data is a raw ROM file. ImportNew puts a byte image on the
 * transfer object: either a copy of the chosen prototype file, which also becomes the working ROM
 * on disk, or a blank buffer. Discard rebuilds the project from the working ROM on disk. Save and
 * SaveDialogueHandlers both go through ProjectFileService.SaveRom.
 */
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The serialization extension for Final Fantasy for the NES, working
/// directly on the ROM file.
/// </summary>
public sealed class RomSerializationExtension : ISerializationExtension
{
    /// <summary>
    /// The factory matches projects against this fixed id, so changing it stops existing projects
    /// from finding this serializer.
    /// </summary>
    public Guid ExtensionId { get; } = new("b8f4a1e2-3c7d-4a95-9e61-0f2d5c8a7b34");
    public string Name => "rom";
    public string DisplayName => "ROM";
    public string TypeDisplayName => "ROM";

    public IReadOnlyList<FilePickerFileTypeDto> PrototypeFileTypeFilter { get; } =
        [
            new("FF1 NES ROM (*.nes)") { Patterns = ["*.nes"]},
            new("All files (*.*)") { Patterns = ["*.*"] }
        ];

    public ProjectType Type => ProjectType.Rom;
    public string Description => DisplayName;

    public ProjectDto ImportNew(string? prototypePath, ProjectDto dto,
                 List<RomValue> romValues, List<RamValue> ramValues)
    {
        // Creating the project folder first lets the copy into the working ROM path proceed; it
        // does nothing when the folder already exists.
        Directory.CreateDirectory(dto.ProjectFolder);
        if (!string.IsNullOrWhiteSpace(prototypePath) && File.Exists(prototypePath))
        {
            dto.Rom = File.ReadAllBytes(prototypePath);
            dto.RomSize = dto.Rom.Length;

            File.Copy(prototypePath, dto.WorkingRomPath, overwrite: true);
            // A read-only prototype passes that flag on to its copy, so the flag is cleared here
            // to let later saves overwrite the working ROM.
            FileAttributes attributes = File.GetAttributes(dto.WorkingRomPath);
            if (attributes.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(dto.WorkingRomPath, attributes & ~FileAttributes.ReadOnly);
        }
        else
        {
            // With no usable prototype, the ROM is 256 * 1024 = 262,144 zero bytes and no working
            // file is written.
            dto.RomSize = 256 * 1024;
            dto.Rom = new byte[dto.RomSize];
        }
        return dto;
    }

    /// <summary>
    /// Only the project reaches SaveRom; the data, rom and targetNames arguments are not passed on.
    /// </summary>
    public void Save(Project project, ProjectData data, byte[] rom, IEnumerable<string> targetNames) =>
        ProjectFileService.SaveRom(project);

    public Project Discard(Project project, ProjectData data)
    {
        // With no working ROM on disk there is nothing to reload, and the caller gets the same
        // instance back.
        if (!File.Exists(project.WorkingRomPath))
            return project;

        byte[] rom = File.ReadAllBytes(project.WorkingRomPath);

        // A fresh project copies the metadata but takes Rom and RomSize from the file, so any
        // edits that only exist in memory are dropped.
        Project discarded = new()
        {
            Name = project.Name,
            ParentFolder = project.ParentFolder,
            ProjectFolder = project.ProjectFolder,

            Type = project.Type,
            SerializerId = project.SerializerId,
            SerializerName = project.SerializerName,
            SerializerPath = project.SerializerPath,
            SerializerDisplayName = project.SerializerDisplayName,
            RomSize = rom.Length,
            Rom = rom,

            Description = project.Description,
            Author = project.Author,
            CreatedDate = project.CreatedDate,
            LastEditedDate = project.LastEditedDate,
            Link = project.Link,
        };

        return discarded;
    }

    public bool PrepareForRun(Project project, DateTime lastSaveTimestamp, out string message)
    {
        message = "";
        return true;
    }

    public bool EnsureAsmRecordsFileExists(Project project) => false;
    /// <summary>
    /// Goes through Save, which passes only the project on, so these two target names have no
    /// effect there.
    /// </summary>
    public void SaveDialogueHandlers(Project project, ProjectData data, byte[] rom) => 
        Save(project, data, rom, ["TalkRoutineDataOffset", "TalkRoutinePtrTableOffset"]);
}
