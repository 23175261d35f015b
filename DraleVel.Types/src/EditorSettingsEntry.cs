using System.Collections.Generic;

namespace DraleVel.Types;

// One editor's stored settings inside a project's JSON node: the editor's name, and its values.
public class EditorSettingsEntry
{
    /// <summary>
    /// Both default to empty, never null, when absent from the JSON.
    /// </summary>
    public string EditorName { get; init; } = string.Empty;
    public List<EditorSetting> Settings { get; init; } = new();
}
