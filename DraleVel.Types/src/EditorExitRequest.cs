namespace DraleVel.Types;

// What an editor asks the host to do when it leaves. Travels inside [EditorResult][DraleVel.Types.EditorResult].
public sealed class EditorExitRequest
{
    // The action, as its name string: "OpenEditorModule".
    public required string Action { get; init; }

    // The target: the module's name (for OpenEditorModule).
    public required string Target { get; init; }

    // Followup params: a JSON string the requesting editor and the target editor agree on. Only the editor that produced the
    // result and the editor that receives the request ever look inside; the host carries the string and nothing more.
    public string Params { get; init; } = "";
}
