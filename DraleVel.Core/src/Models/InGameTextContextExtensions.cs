namespace DraleVel.Models;

/// <summary>
/// Per-context settings of the text editor: the editor-settings key that stores whether the
/// context is viewed through the DTE table, and that setting's factory default.
/// </summary>
public static class InGameTextContextExtensions
{
    public static string DteSettingKey(this InGameTextContext context) => $"ViewDte{context}";

    /// <summary>Credits draw with their own tile table, so only they are not viewed through DTE.</summary>
    public static bool DefaultViewDte(this InGameTextContext context) => context != InGameTextContext.Credits;
}
