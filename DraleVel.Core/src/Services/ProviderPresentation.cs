/*
 * Any tool or editor whose name matches a built-in default, or else an entry in the optional
 * fallback list, is replaced with a new object that keeps its name and takes display name, icon
 * path and tooltip from that match. Items that match neither are left unchanged. Apply runs both
 * passes over one ProjectData.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>
/// Keeps the tools' and editors' display name, tooltip and icon correct by backfilling them
/// from the built-in defaults, or else from <paramref name="fallback"/>.
/// </summary>
public static class ProviderPresentation
{
    public static void Apply(ProjectData data, ProjectData? fallback = null)
    {
        ApplyToTools(data.Tools, fallback?.Tools);
        ApplyToEditors(data.Editors, fallback?.Editors);
    }

    public static void ApplyToTools(List<Tool> tools, List<Tool>? fallback = null)
    {
        Dictionary<string, Tool> defaults = BuildLookup(DefaultTools.CreateDefaults(), t => t.Name);
        Dictionary<string, Tool> armed = BuildLookup(fallback ?? new List<Tool>(), t => t.Name);

        for (int i = 0; i < tools.Count; i++)
        {
            // The defaults are checked first, so a fallback entry never overrides a built-in one.
            if (!defaults.TryGetValue(tools[i].Name, out Tool? source) &&
                !armed.TryGetValue(tools[i].Name, out source)) continue;

            // The element is swapped for a new Tool rather than edited in place, and only these
            // four members are set on it.
            tools[i] = new Tool
            {
                Name = tools[i].Name,
                DisplayName = source.DisplayName,
                IconPath = source.IconPath,
                Tooltip = source.Tooltip,
            };
        }
    }

    public static void ApplyToEditors(List<Editor> editors, List<Editor>? fallback = null)
    {
        Dictionary<string, Editor> defaults = BuildLookup(DefaultEditors.CreateDefaults(), e => e.Name);
        Dictionary<string, Editor> armed = BuildLookup(fallback ?? new List<Editor>(), e => e.Name);

        for (int i = 0; i < editors.Count; i++)
        {
            if (!defaults.TryGetValue(editors[i].Name, out Editor? source) &&
                !armed.TryGetValue(editors[i].Name, out source)) continue;

            editors[i] = new Editor
            {
                Name = editors[i].Name,
                DisplayName = source.DisplayName,
                IconPath = source.IconPath,
                Tooltip = source.Tooltip,
            };
        }
    }

    /// <summary>
    /// When a name repeats, the later provider overwrites the earlier one; names compare ordinally
    /// and case-sensitively.
    /// </summary>
    private static Dictionary<string, T> BuildLookup<T>(List<T> providers, Func<T, string> getName)
    {
        var lookup = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (T provider in providers) lookup[getName(provider)] = provider;
        return lookup;
    }
}
