namespace DraleVel.ViewModels;

/// <summary>
/// Something the landing page can launch as a tool: the tool counterpart of <see cref="IEditorSource"/>.
/// </summary>
public interface IToolSource
{
    /// <summary>Identifies where this tool comes from.</summary>
    string Source { get; }

    /// <summary>Runs the tool against <paramref name="shell"/>, navigating it when the tool has a page.</summary>
    void Launch(ShellViewModel shell);
}
