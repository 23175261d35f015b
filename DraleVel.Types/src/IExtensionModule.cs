/*
 * Declares the extension contracts: every module has an id and three names, a serialization
 * extension adds a project type and file filter plus import, save, discard, run-preparation and
 * asm-records operations, and asm-records backfill is a separate interface that returns a report.
 */
namespace DraleVel.Types;

public interface IExtensionModule
{
    Guid ExtensionId { get; }
    string Name { get; }
    string DisplayName { get; }
    string Description { get; }
}

public interface ISerializationExtension : IExtensionModule
{
    string TypeDisplayName { get; }
    ProjectType Type { get; }
    IReadOnlyList<FilePickerFileTypeDto> PrototypeFileTypeFilter { get; }
    ProjectDto ImportNew(string prototypePath, ProjectDto dto, List<RomValue> romValues, List<RamValue> ramValues);
    void Save(Project project, ProjectData data, byte[] rom, IEnumerable<string> targetNames);
    Project Discard(Project project, ProjectData data);
    bool PrepareForRun(Project project, DateTime lastSaveTimestamp, out string message);
    bool EnsureAsmRecordsFileExists(Project project);
    void SaveDialogueHandlers(Project project, ProjectData data, byte[] rom);
}

public interface IAsmRecordsBackfill
{
    AsmRecordsBackfillReport BackfillAsmRecords(Project project, ProjectData data);
}
