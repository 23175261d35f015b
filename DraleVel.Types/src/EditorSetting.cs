using System.Text.Json.Serialization;

namespace DraleVel.Types;

/// <summary>
/// Key and Kind are fixed at creation; only Value changes afterwards.
/// </summary>
public class EditorSetting
{
    public string Key { get; init; } = string.Empty; // where it's stored
    public string Value { get; set; } = string.Empty; // what the editor wants it to be. Has to be a string here so it can be tweaked live in Project Preferences
    public EditorSettingKind Kind { get; init; } // How to interpret the value
}
