using System;
using System.Collections.Generic;
using System.Linq;
using DraleVel.Types;

namespace DraleVel.Services
{
    public sealed record EditorModuleCandidate(
        string SourcePath,
        string DisplayName,
        IEditorExtension? Extension = null) : IModuleCandidate
    {
        /// <summary>
        /// A candidate without an extension, whether built-in or not-applicable, reports
        /// Guid.Empty.
        /// </summary>
        public Guid ExtensionId =>
            ((IExtensionModule?)Extension)?.ExtensionId ?? Guid.Empty;

        IExtensionModule? IModuleCandidate.Module => Extension;

        public bool IsExternal => Extension != null;

        public string Level => EditorModuleReference.DescribeLevel(SourcePath);

        public string Source => EditorModuleReference.DescribeSource(SourcePath);

        /// <summary>
        /// Only the excluded token shows as "hide". Every other source shows as "show".
        /// </summary>
        public string Status => EditorModuleReference.IsExcluded(SourcePath) ? "hide" : "show";

        /// <summary>
        /// The not-applicable candidate for editor "Foo" reads "hide as '--Foo' (Excluded)".
        /// </summary>
        public string ComboLabel => $"{Status} as '{DisplayName}' ({Level})";

        public bool Matches(string? sourcePath, Guid extensionId) =>
            ModuleSelections.Matches(this, sourcePath, extensionId);
    }

    /// <summary>
    /// Resolves the editors a project should offer: the project's own declared editors plus
    /// any editors a discovered extension introduces. Choosing a version stores the
    /// candidate's source path (or the not-applicable token) and extension id in the
    /// project's <see cref="EditorModuleSelection"/> list.
    /// </summary>
    public static class EditorModuleCatalog
    {
        /// <summary>The synthetic "not applicable" candidate for an editor's slot.</summary>
        public static EditorModuleCandidate BuildExcludedCandidate(string editorName) =>
            new(EditorModuleReference.ExcludedToken, "--" + editorName);

        /// <summary>
        /// Every version an editor slot is offered: the editor's own project declaration
        /// (as the built-in version, when present), the discovered extensions, and the
        /// not-applicable candidate.
        /// </summary>
        public static IReadOnlyList<EditorModuleCandidate> GetCandidates(Editor editor,
            IReadOnlyList<EditorModuleCandidate> discovered, bool hasBuiltin)
            => ModuleSelections.BuildCandidates(editor.Name,
                hasBuiltin ? new EditorModuleCandidate("", editor.DisplayName) : null,
                discovered, BuildExcludedCandidate(editor.Name));

        /// <summary>
        /// Every editor slot the window should offer: the project's own declared editors,
        /// followed by one new slot for each discovered extension whose name isn't already
        /// taken by a declared editor or an earlier extension.
        /// </summary>
        public static IReadOnlyList<Editor> GetSlots(
            IEnumerable<Editor> projectEditors,
            IReadOnlyList<EditorModuleCandidate>? discovered = null)
        {
            // The declared editors are copied first, so they keep their order ahead of any
            // introduced slots.
            var slots = projectEditors.ToList();
            // Names are seeded from the declared editors and compared ordinally. Add returns false
            // for a taken name, so the first extension with a given name wins.
            var known = new HashSet<string>(slots.Select(e => e.Name), StringComparer.Ordinal);

            foreach (EditorModuleCandidate candidate in discovered ?? [])
            {
                // Candidates without an extension never introduce a slot.
                if (candidate.Extension is { } extension && known.Add(extension.Name))
                {
                    slots.Add(BuildIntroducedSlot(extension));
                }
            }

            return slots;
        }

        /// <summary>
        /// Every introduced slot gets the same icon. A blank description falls back to the display
        /// name for the tooltip.
        /// </summary>
        public static Editor BuildIntroducedSlot(IEditorExtension extension) => new()
        {
            Name = extension.Name,
            DisplayName = extension.DisplayName,
            IconPath = "avares://DraleVel.Features/Assets/Icons/iconmonstr-pencil-filled.svg",
            Tooltip = string.IsNullOrWhiteSpace(extension.Description)
                ? extension.DisplayName
                : extension.Description,
        };

        /// <summary>
        /// Scans the app extensions folder (or <paramref name="extensionsFolder"/> when given),
        /// then the project's own extensions folder when a project is open.
        /// </summary>
        public static IReadOnlyList<EditorModuleCandidate> Discover(
            Project? project, string? extensionsFolder = null)
        {
            var candidates = new List<EditorModuleCandidate>();
            // The app folder is scanned before the project folder. That order sets the candidate
            // order and decides which extension wins a name in GetSlots.
            candidates.AddRange(DiscoverIn(extensionsFolder
                ?? SerializerReference.AppExtensionsFolder));
            if (project != null)
            {
                // Only the project scan passes the project folder to Format. App paths are
                // formatted with null.
                candidates.AddRange(DiscoverIn(ExtensionScanner.GetProjectExtensionsFolder(project),
                    project.ProjectFolder));
            }
            return candidates;
        }

        /// <summary>
        /// This iterator is lazy. Files that fail to load are skipped, and their error is
        /// discarded.
        /// </summary>
        private static IEnumerable<EditorModuleCandidate> DiscoverIn(string folder,
            string? projectFolder = null)
        {
            foreach (string path in ExtensionScanner.EnumerateExtensionFiles(folder))
            {
                if (ExtensionLoader.TryLoadEditors(path, out IReadOnlyList<IEditorExtension> editors, out _))
                {
                    string sourcePath = SerializerReference.Format(path, projectFolder);
                    foreach (IEditorExtension editor in editors)
                    {
                        // Every editor from one file shares that file's source path.
                        yield return new EditorModuleCandidate(sourcePath, editor.DisplayName, editor);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the candidate recorded in a saved project for <paramref name="editor"/>.
        /// With nothing saved, this is the built-in candidate when there is one, else the
        /// not-applicable candidate; a saved choice that no longer matches any candidate
        /// falls back to the first candidate.
        /// </summary>
        public static EditorModuleCandidate Resolve(Editor editor,
            System.Collections.Generic.List<EditorModuleSelection> selections,
            IReadOnlyList<EditorModuleCandidate> discovered, bool hasBuiltin)
        {
            IReadOnlyList<EditorModuleCandidate> candidates = GetCandidates(editor, discovered, hasBuiltin);
            // Only the first saved selection for an editor name is used.
            EditorModuleSelection? selection = selections.FirstOrDefault(s => s.EditorName == editor.Name);
            if (selection == null)
            {
                // No saved choice: the built-in version when one is provided, else the
                // not-applicable selection.
                return hasBuiltin ? candidates[0] : candidates.First(c => EditorModuleReference.IsExcluded(c.SourcePath));
            }
            // A stale choice falls back to candidates[0], which is the built-in candidate whenever
            // hasBuiltin is true.
            return FindCandidate(candidates, selection.SourcePath, selection.ExtensionId) ?? candidates[0];
        }

        public static EditorModuleCandidate? FindCandidate(IReadOnlyList<EditorModuleCandidate> candidates,
            string? sourcePath, Guid extensionId) =>
            ModuleSelections.FindCandidate<EditorModuleCandidate>(candidates, sourcePath, extensionId);

        public static string GetSourcePath(this List<EditorModuleSelection> selections, string editorName) =>
            ModuleSelections.GetSourcePath<EditorModuleSelection>(selections, editorName);

        public static Guid GetExtensionId(this List<EditorModuleSelection> selections, string editorName) =>
            ModuleSelections.GetExtensionId<EditorModuleSelection>(selections, editorName);

        public static bool IsExcluded(this List<EditorModuleSelection> selections, string editorName) =>
            ModuleSelections.IsExcluded<EditorModuleSelection>(selections, editorName);

        /// <summary>
        /// Both the source path and the extension id are stored, so the same candidate can be
        /// matched later.
        /// </summary>
        public static void SetSelection(this List<EditorModuleSelection> selections, string editorName,
            EditorModuleCandidate candidate) =>
            SetSourcePath(selections, editorName, candidate.SourcePath, candidate.ExtensionId);

        /// <summary>
        /// The factory creates the editor's selection entry when none exists yet.
        /// </summary>
        public static void SetSourcePath(this List<EditorModuleSelection> selections, string editorName,
            string? sourcePath, Guid extensionId = default) =>
            ModuleSelections.SetSourcePath<EditorModuleSelection>(selections, editorName, sourcePath, extensionId,
                name => new EditorModuleSelection { EditorName = name });
    }
}
