using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// Persisted app preferences. The escape flags start false and the colour strings start null (no
/// initializer), so readers must handle null colours until settings are loaded.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Whether escape closes the entire application.
    /// </summary>
    public bool EscapeExitsApp { get; set; }

    /// <summary>
    /// Whether editors show a confirmation prompt before exiting the app.
    /// </summary>
    public bool EscapeExitPrompts { get; set; }

    /// <summary>
    /// Whether escape cancels the current selection context and returns to the grid.
    /// </summary>
    public bool EscapeCancelsEditors { get; set; }

    /// <summary>
    /// Whether editors show a confirmation prompt before canceling the current selection.
    /// </summary>
    public bool EscapeCancelPrompts { get; set; }

    /// <summary>
    /// Color used to display the indexed-0 color of graphics.
    /// </summary>
    public string GraphicsBgDisplay { get; set; }

    /// <summary>
    /// Hex color used when <see cref="GraphicsBgDisplay"/> is <c>"custom"</c>.
    /// </summary>
    public string GraphicsBgCustomColor { get; set; }

    /// <summary>
    /// Color for the keyboard focus ring.
    /// </summary>
    public string FocusRingColor { get; set; }

    /// <summary>
    /// Hex color string used when <see cref="FocusRingColor"/> is set to <c>"custom"</c>.
    /// </summary>
    public string FocusRingCustomColor { get; set; }

    /// <summary>
    /// Preferred local folders used when opening or saving rom buffers.
    /// Keys are <see cref="PreferredFolderKind"/> values stored as strings.
    /// </summary>
    public Dictionary<string, PreferredFolder> PreferredFolders {
        get => field;
        // A null assigned by a deserializer or an initializer becomes an empty dictionary, so
        // GetActivePreferredFolder can look up keys without a null check.
        init => field = value ?? [];
    } = [];

    /// <summary>
    /// Returns the configured preferred folder for the requested kind, or <c>null</c>
    /// when one has not been set.
    /// </summary>
    public string? GetActivePreferredFolder(PreferredFolderKind kind)
    {
        // Keys are the enum member's name as text, so renaming a PreferredFolderKind member leaves
        // any stored entry under the old name unreachable.
        PreferredFolder? folder = PreferredFolders.GetValueOrDefault(kind.ToString());
        // A missing key, a null entry and a disabled entry all give null.
        if (folder is not { IsEnabled: true })
        {
            return null;
        }

        string? path = folder.Path;
        // A blank or whitespace-only path counts as unset, even when the entry is enabled.
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// Most-recently-used rom buffer paths (most recent first). Defaults to an empty list.
    /// Callers reading this value should copy it (e.g. <c>new List&lt;string&gt;(settings.Mru)</c>)
    /// before mutating, since the loaded list is reused across reads while the rom remains
    /// open and would otherwise be aliased by the caller. Writers go through
    /// <see cref="MruService.Add"/>, which always assigns a fresh list before persisting.
    /// </summary>
    public List<string> Mru { get; init; } = [];

    /// <summary>
    /// Path to the FF1 standalone game executable used by F5 to run the current rom buffer.
    /// </summary>
    public string RunExePath { get; set; } = "";

    /// <summary>
    /// Template for extra FF1 standalone command-line parameters used by F5. Supports
    /// numbered placeholders as described in <see cref="FF1StandaloneLauncher"/>.
    /// </summary>
    public string RunParamString { get; set; } = "";
}
