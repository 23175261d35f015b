namespace DraleVel.Types;

// What a tool run reports back to its host: the same outcome an editor gives, with nothing following it past the tool itself - the outcome alone is
// what `Completed` reduces to here, so that's all the tool gets.
public sealed class ToolResult
{
    /// <summary>
    /// Same rule as EditorResult.Completed: a tool that never sets Outcome stays Cancelled and is
    /// not completed.
    /// </summary>
    public bool Completed => Outcome is AcceptedResult.Saved or AcceptedResult.SavedAndApplied;

    // How the tool ended, the same way an editor's does.
    public AcceptedResult Outcome { get; init; } = AcceptedResult.Cancelled;
}
