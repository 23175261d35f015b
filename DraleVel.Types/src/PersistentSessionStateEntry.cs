using System.Collections.Generic;

namespace DraleVel.Types;

// One project's persistent PC-Section session state, inside that project's entry in the session-state file.
public class PersistentSessionStateEntry
{
    // What owns these settings. The owner and its settings are bound together, in one project entry, under the project name the
    // session-state file is keyed on, so nothing stored carries a name without the project alongside it.
    public string OwnerName { get; init; } = string.Empty;
    /// <summary>
    /// Uses the same EditorSetting shape as editors: each value is a string, read according to its
    /// Kind.
    /// </summary>
    public List<EditorSetting> Settings { get; init; } = new();
}
