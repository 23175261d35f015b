using System.Text.Json.Serialization;

namespace DraleVel.Types;

/// <summary>
/// Only Name goes into the project JSON. The other three are JSON-ignored, and their empty defaults
/// stand in when the side file gives nothing.
/// </summary>
public class Editor
{
    // The name an editor module is selected by in the JSON `editor-modules` list, and the key its settings are stored under
    // (`editor-settings`).
    public required string Name { get; init; }

    // The human-readable name the user sees (the button label, the project-setup checkbox). Supplied by the extension's
    // optional `editor` section, or defaulted to `name`. JSON-ignored: it comes from the side file, not the project JSON.
    [JsonIgnore]
    public string DisplayName { get; init; } = "";

    // The project dialog's checkbox tooltip. From the `editor` section `tooltip`; empty when absent. JSON-ignored.
    [JsonIgnore]
    public string Tooltip { get; init; } = "";

    // The path, relative to the extension folder, of the editor's icon image; the host resolves it to a Bitmap. Empty when the
    // extension has no icon.
    [JsonIgnore]
    public string IconPath { get; init; } = "";
}
