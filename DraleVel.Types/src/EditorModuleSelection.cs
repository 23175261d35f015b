using System;
using System.Text.Json.Serialization;

namespace DraleVel.Types;

// A per-project editor choice, read from the JSON `editor-modules` object: editor name -> chosen extension.
public class EditorModuleSelection : IModuleSelection
{
    // The editor (or editor group) being chosen — the JSON key. E.g. "MapEditor" (a direct mod action's editor)
    // or "DungeonEditor" (a named menu group). SlotName only repeats EditorName, so it is JSON-ignored.
    [JsonIgnore]
    public string SlotName => EditorName;
    /// <summary>
    /// This is the serialized key. Nothing here checks that it names a known editor.
    /// </summary>
    public required string EditorName { get; set; }

    /// <summary>
    /// This stays Guid.Empty when the JSON lacks it; no check is made here.
    /// </summary>
    public Guid ExtensionId { get; set; }

    // The chosen extension's root folder, as discovery scanned it, so an edit can be saved back without re-walking every source to find which one declared the id again.
    public string SourcePath { get; set; } = "";
}
