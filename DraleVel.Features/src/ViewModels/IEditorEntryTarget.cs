namespace DraleVel.ViewModels;

/// <summary>
/// An editor page that can be opened positioned by an entry action (an <see cref="DraleVel.Types.EditorExitRequest"/>
/// followup).
/// </summary>
public interface IEditorEntryTarget
{
    /// <summary>
    /// Applies <paramref name="action"/> with its JSON <paramref name="parameters"/>; false with the reason in
    /// <paramref name="failure"/> when it can't.
    /// </summary>
    bool TryApplyEntryAction(string action, string parameters, out string failure);
}
