/*
 * Connects the disch target to the host's serialization and extension interfaces by handing each
 * operation to the importer, loader, saver, catalog and build service. Importing creates the
 * project folder and record catalog, but only extracts the archive and synthesizes a ROM when the
 * prototype file exists. Save and SaveDialogueHandlers write ROM bytes back into the asm source
 * for named targets, and Discard rebuilds the ROM from that source. PrepareForRun rebuilds only
 * when the working ROM is missing or older than the last save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// The disch 1.0 disassembly project target.
/// </summary>
public sealed class DischSerializationExtension : ISerializationExtension, IExtensionModule, IAsmRecordsBackfill
{
    public Guid ExtensionId { get; } = new("c2a7d3f1-5b8e-4d06-8a72-1e9c4f6b2d58");
    public string Name => "disch";
    public string DisplayName => "Disch 1.0";
    // The "Type" shown for ASM projects - "ASM", not this serializer's own DisplayName.
    public string TypeDisplayName => "ASM";
    public ProjectType Type => ProjectType.Asm;
    public string Description => DisplayName;
    // .zip first - the disassembly archive itself - then all files.
    public IReadOnlyList<FilePickerFileTypeDto> PrototypeFileTypeFilter { get; } = new[]
    {
        new FilePickerFileTypeDto("FF1 Disassembly Archive (*.zip)") { Patterns = new[] { "*.zip" } },
        new FilePickerFileTypeDto("All files (*.*)") { Patterns = new[] { "*.*" } },
    };

    /// <summary>
    /// The folder is created before the catalog file, and the catalog is created before the
    /// prototype check, so even an import with no usable archive returns a project with a catalog
    /// but no synthesized ROM.
    /// </summary>
    public ProjectDto ImportNew(string prototypePath, ProjectDto dto, List<RomValue> romValues, List<RamValue> ramValues)
    {
        System.IO.Directory.CreateDirectory(dto.ProjectFolder);
        Project project = dto.ToProject();
        EnsureAsmRecordsFileExists(project);

        if (string.IsNullOrWhiteSpace(prototypePath) || !System.IO.File.Exists(prototypePath))
        {
            return project.FromProject();
        }

        // Extraction must come first because SynthesizeRom reads the catalog and asm files from
        // AsmRoot.
        DischProjectImporter.ExtractToAsmRoot(prototypePath, project.AsmRoot);
        return DischProjectLoader.SynthesizeRom(project, romValues, ramValues).FromProject();
    }

    public void Save(Project project, ProjectData data, byte[] rom, IEnumerable<string> targetNames)
    {
        DischProjectSaver.SaveRomTargets(project, data.RomValues, rom, targetNames, data.RamValues);
    }

    /// <summary>
    /// With no project data the project is returned as is; otherwise the ROM is rebuilt from the
    /// asm source on disk, so bytes not saved back into source are not carried over.
    /// </summary>
    public Project Discard(Project project, ProjectData data)
    {
        if (data is null)
        {
            return project;
        }
        return DischProjectLoader.SynthesizeRom(project, data.RomValues, data.RamValues);
    }

    /// <summary>
    /// Builds first unless the working ROM exists and is at least as recent as the last Save.
    /// </summary>
    public bool PrepareForRun(Project project, DateTime lastSaveTimestamp, out string message)
    {
        string workingRomPath = project.WorkingRomPath;
        // The write time is read as UTC and compared directly, so lastSaveTimestamp is expected in
        // UTC; a working ROM written before the last save counts as stale and is rebuilt.
        bool needsBuild = !System.IO.File.Exists(workingRomPath)
            || System.IO.File.GetLastWriteTimeUtc(workingRomPath) < lastSaveTimestamp;
        if (!needsBuild)
        {
            message = "";
            return true;
        }
        // On a rebuild, success and message come entirely from DischBuildService.
        return DischBuildService.TryBuild(project, out message);
    }

    public bool EnsureAsmRecordsFileExists(Project project) =>
        DischDataRecordCatalog.EnsureExists(project);

    public AsmRecordsBackfillReport BackfillAsmRecords(Project project, ProjectData data) =>
        DischProjectLoader.BackfillCatalog(project, data.RomValues, data.RamValues);

    /// <summary>
    /// Saves the dialogue routine table targets together with every dialogue-backed
    /// <see cref="AsmDataRecord"/> through <see cref="Save"/>.
    /// </summary>
    public void SaveDialogueHandlers(Project project, ProjectData data, byte[] rom)
    {
        // Dialogue-backed records are those with a DialogueRoutine; their names join the two
        // routine table rom values as targets, and Save matches each target case-insensitively
        // against a record's RomTarget or Name.
        AsmDataRecord[] dialogueRecords = DischDataRecordCatalog.Load(project)
            .Where(r => r.DialogueRoutine != null)
            .ToArray();
        Save(project, data, rom, ["TalkRoutineDataOffset", "TalkRoutinePtrTableOffset", .. dialogueRecords.Select(r => r.Name)]);
    }
}
