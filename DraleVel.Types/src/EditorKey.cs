/*
 * Describes a tool's module selection, whose slot name mirrors the tool name and is kept out of
 * JSON, and names two editor entry-action strings.
 */
namespace DraleVel.Types;

public class ToolModuleSelection : IModuleSelection
{
    public required string ToolName { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public string SlotName => ToolName;
    public string SourcePath { get; set; } = "";
    public Guid ExtensionId { get; set; }
}

public static class EditorEntryActions
{
    public const string Invoke = "invoke";
    public const string Followup = "followup";
}
