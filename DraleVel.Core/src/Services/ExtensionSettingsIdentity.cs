using System.IO;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Realigns existing settings sections with the modules that currently occupy their slots.
/// Run on project open, before <c>ExtensionSettings</c> is handed to a module.
/// </summary>
public static class ExtensionSettingsIdentity
{
    /// <summary>
    /// Returns false only when rewriting a file fails, with message holding that write error.
    /// </summary>
    public static bool TrySync(Project project, ProjectData data, out string? message)
    {
        message = "";

        // Neither settings file existing yet means there's nothing to align.
        if (!File.Exists(ExtensionSettings.PathFor(project, ExtensionSettings.SharedFileName))
            && !File.Exists(ExtensionSettings.PathFor(project, ExtensionSettings.PrivateFileName)))
        {
            return true;
        }

        // Built in memory from the catalogs every current module already resolves against.
        var occupants = new List<(SlotRef Slot, Guid ExtensionId)>();
        // Only slots whose stored extension id is non-empty and among the discovered modules
        // become occupants.
        occupants.AddRange(OccupantsFor(
            "editor",
            data.Editors.Select(e => e.Name),
            slot => EditorModuleCatalog.GetSourcePath(data.EditorModules, slot),
            slot => EditorModuleCatalog.GetExtensionId(data.EditorModules, slot),
            EditorModuleCatalog.Discover(project).Select(c => c.ExtensionId).ToHashSet()));
        occupants.AddRange(OccupantsFor(
            "tool",
            data.Tools.Select(t => t.Name),
            slot => ModuleSelections.GetSourcePath(data.ToolModules, slot),
            slot => ModuleSelections.GetExtensionId(data.ToolModules, slot),
            ToolModuleCatalog.Discover(project).Select(c => c.ExtensionId).ToHashSet()));

        // The shared file is handled first, and a failure there skips the private file.
        return TrySyncFile(project, ExtensionSettings.SharedFileName, occupants, out message)
            && TrySyncFile(project, ExtensionSettings.PrivateFileName, occupants, out message);
    }

    private static IEnumerable<(SlotRef Slot, Guid ExtensionId)> OccupantsFor(
        string kind,
        IEnumerable<string> slotNames,
        Func<string, string> storedPathOf,
        Func<string, Guid> storedIdOf,
        HashSet<Guid> discoveredIds)
    {
        foreach (var slotName in slotNames)
        {
            var storedPath = storedPathOf(slotName);
            // Builtin and excluded slots aren't discovered modules.
            if (EditorModuleReference.IsBuiltin(storedPath) || EditorModuleReference.IsExcluded(storedPath))
                continue;

            var storedId = storedIdOf(slotName);
            // A module that is no longer discovered is skipped, so its section keeps its data
            // untouched.
            if (storedId == Guid.Empty || !discoveredIds.Contains(storedId))
                continue;

            yield return (new SlotRef(kind, slotName), storedId);
        }
    }

    private static bool TrySyncFile(
        Project project,
        string fileName,
        List<(SlotRef Slot, Guid ExtensionId)> occupants,
        out string? message)
    {
        message = "";
        var path = ExtensionSettings.PathFor(project, fileName);
        // Loaded fresh from disk, independently of any ExtensionSettings instance.
        var document = ExtensionSettingsDocument.Load(path);

        // An unusable file is left entirely alone; writing anything would destroy its data.
        if (!document.IsUsable)
            return true;

        bool changed = false;
        foreach (var (slot, extensionId) in occupants)
        {
            // A slot without a section has nothing to realign, and none is created here.
            if (!document.HasSection(slot) || document.GetSectionId(slot) == extensionId)
                continue;

            // A section whose `id` differs is wiped, including one whose `id` is missing and so
            // reads as Guid.Empty.
            document.ResetSection(slot, extensionId);
            changed = true;
        }

        // The file is rewritten only when at least one section was reset.
        return !changed || AtomicFile.TryWriteAllText(path, document.ToJson(), out message);
    }
}
