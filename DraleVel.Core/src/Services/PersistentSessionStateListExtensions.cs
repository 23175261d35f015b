/*
 * Reads and writes boolean settings grouped by owner name in a PersistentSessionStateEntry list.
 * SetBool creates any missing entry or setting and then saves the whole list through
 * PersistentSessionStateService, so every call to it writes the file.
 */
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// List-level Get/Set convenience helpers over raw <see cref="PersistentSessionStateEntry"/>
/// lists - find or create the owner's entry first, then find or create the key within it.
/// </summary>
public static class PersistentSessionStateListExtensions
{
    public static bool GetBool(
        this List<PersistentSessionStateEntry> entries,
        string ownerName,
        string key,
        bool defaultValue = false)
    {
        var entry = FindEntry(entries, ownerName);
        var setting = entry?.Settings.FirstOrDefault(s => s.Key == key);
        // Falls back to defaultValue when the owner or key is missing, the setting is not of Bool
        // kind, or its text does not parse as a bool.
        return setting is { Kind: EditorSettingKind.Bool }
               && bool.TryParse(setting.Value, out var value)
            ? value
            : defaultValue;
    }

    public static void SetBool(
        this List<PersistentSessionStateEntry> entries,
        Project project,
        string ownerName,
        string key,
        bool value)
    {
        var entry = FindEntry(entries, ownerName);
        if (entry == null)
        {
            entry = new PersistentSessionStateEntry { OwnerName = ownerName };
            entries.Add(entry);
        }

        var setting = entry.Settings.FirstOrDefault(s => s.Key == key);
        if (setting == null)
        {
            entry.Settings.Add(new EditorSetting
            {
                Key = key,
                Kind = EditorSettingKind.Bool,
                Value = value ? "true" : "false"
            });
        }
        else
        {
            // An existing setting has only its Value replaced; its Kind is kept.
            setting.Value = value ? "true" : "false";
        }

        PersistentSessionStateService.Save(project, entries);
    }

    /// <summary>
    /// Owner names match by ordinal equality, and only the first matching entry is used.
    /// </summary>
    private static PersistentSessionStateEntry? FindEntry(List<PersistentSessionStateEntry> entries, string ownerName) =>
        entries.FirstOrDefault(e => e.OwnerName == ownerName);
}
