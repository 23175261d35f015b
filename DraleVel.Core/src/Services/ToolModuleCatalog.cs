using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>One tool slot as offered to the module selector: the
/// extension, or the builtin sentinel (whose SourcePath is empty).</summary>
public sealed record ToolModuleCandidate(
	String SourcePath,
	String DisplayName,
	IToolExtension? Extension = null
) : IModuleCandidate
{
	/// <inheritdoc/>
	public Guid ExtensionId => Extension?.ExtensionId ?? Guid.Empty;

	IExtensionModule? IModuleCandidate.Module => Extension;

	/// <summary>
	/// Both sentinels carry no extension, so they report false here and Guid.Empty as ExtensionId.
	/// </summary>
	public Boolean IsExternal => Extension != null;

	public Boolean HasUi => Extension?.HasUi ?? false;

	public String Level =>
		EditorModuleReference.DescribeLevel(SourcePath);

	public String Source =>
		EditorModuleReference.DescribeSource(SourcePath);

	public String Status =>
		EditorModuleReference.IsExcluded(SourcePath) ? "hide" : "show";

	public String ComboLabel => $"{Status} as '{DisplayName}' ({Level})";

	/// <inheritdoc/>
	public Boolean Matches(String sourcePath, Guid extensionId)
	{
		return ModuleSelections.Matches(this, sourcePath, extensionId);
	}
}

/// <summary>Tool module candidates and resolution.</summary>
public static class ToolModuleCatalog
{
	/// <summary>The currently-unselected sentinel.</summary>
	public static ToolModuleCandidate BuildExcludedCandidate(
		String toolName
	)
	{
		// The "--" prefix marks the none entry in the selector; its SourcePath is what a selection
		// stores for none.
		return new(
			"*EXCLUDED*",
			$"--{toolName}",
			null
		);
	}

	/// <summary>The tool's module candidates in selector order: the
	/// builtin slot, this tool's discovered extensions, then EXCLUDED.</summary>
	public static IReadOnlyList<ToolModuleCandidate> GetCandidates(
		Tool tool,
		IReadOnlyList<ToolModuleCandidate> discovered,
		Boolean hasBuiltin
	)
	{
		// The builtin slot has an empty SourcePath and no extension; without a builtin it is left
		// out.
		return ModuleSelections.BuildCandidates<ToolModuleCandidate>(
			tool.Name,
			hasBuiltin
				? new(String.Empty, tool.DisplayName)
				: null,
			discovered,
			BuildExcludedCandidate(tool.Name)
		);
	}

	/// <summary>The tools side of the sidebar: the project's existing
	/// tool instances — which also carry each tool's position, so
	/// introducing a new tool doesn't reshuffle the ones above it —
	/// followed by the discovered tool extensions not yet among them.</summary>
	public static IReadOnlyList<Tool> GetSlots(
		IEnumerable<Tool> projectTools,
		IReadOnlyList<ToolModuleCandidate>? discovered = null
	)
	{
		var slots = projectTools.ToList();
		// Ordinal comparison, so names differing only in case count as different tools.
		var knownNames = slots.Select(t => t.Name).ToHashSet(
			StringComparer.Ordinal
		);
		foreach (var candidate in discovered
			?? Array.Empty<ToolModuleCandidate>())
		{
			var extension = candidate.Extension;
			// Add returns false for a name already present, so an extension sharing a project
			// tool's name, or an earlier extension's, gets no second slot.
			if (extension == null || !knownNames.Add(extension.Name))
				continue;

			slots.Add(BuildIntroducedSlot(extension));
		}

		return slots;
	}

	/// <summary>An extension-only tool's stand-in Tool item, appended
	/// below the project's existing ones.</summary>
	public static Tool BuildIntroducedSlot(IToolExtension extension)
	{
		return new Tool
		{
			Name = extension.Name,
			DisplayName = extension.DisplayName,
			IconPath =
				"avares://DraleVel.Features/Assets/Icons/"
				+ "iconmonstr-wrench-7.svg",
			Tooltip = String.IsNullOrWhiteSpace(extension.Description)
				? extension.DisplayName
				: extension.Description
		};
	}

	/// <summary>Adds tool extensions shown in the selector: the
	/// application folder's, then the project folder's — every tool
	/// in each file rather than only project-enabled ones.</summary>
	public static IReadOnlyList<ToolModuleCandidate> Discover(
		Project? project,
		String? extensionsFolder = null
	)
	{
		var discovered = new List<ToolModuleCandidate>();
		// App-folder candidates come first, so they precede project ones in every selector.
		discovered.AddRange(ToolModuleCatalog.DiscoverIn(
			extensionsFolder ?? SerializerReference.AppExtensionsFolder
		));
		if (project != null)
		{
			// Only project-folder files are formatted against the project folder.
			discovered.AddRange(ToolModuleCatalog.DiscoverIn(
				ExtensionScanner.GetProjectExtensionsFolder(project),
				project.ProjectFolder
			));
		}

		return discovered;
	}

	private static IEnumerable<ToolModuleCandidate> DiscoverIn(
		String folder, String? projectFolder = null
	)
	{
		foreach (var path in ExtensionScanner.EnumerateExtensionFiles(
			folder
		))
		{
			// A file that fails to load is skipped without any report.
			if (!ExtensionLoader.TryLoadTools(
				path, out var tools, out _
			))
				continue;

			// SourcePath is the File Reference the project would
			// record for this file — the key the project's
			// selections reference it by.
			var sourcePath = SerializerReference.Format(
				path, projectFolder
			);
			// All tools in one file share a SourcePath; ExtensionId tells them apart.
			foreach (var tool in tools)
			{
				yield return new(
					sourcePath, tool.DisplayName, tool
				);
			}
		}
	}

	/// <summary>The tool's candidate matching the project's selection,
	/// or (absent a selection or a match) the first candidate; with no
	/// selection and no builtin, the excluded sentinel.</summary>
	public static ToolModuleCandidate Resolve(
		Tool tool,
		List<ToolModuleSelection> selections,
		IReadOnlyList<ToolModuleCandidate> discovered,
		Boolean hasBuiltin
	)
	{
		var candidates = GetCandidates(tool, discovered, hasBuiltin);
		// Only the first selection for a tool name counts.
		var selection = selections.FirstOrDefault(
			s => s.ToolName == tool.Name
		);
		if (selection == null)
		{
			if (!hasBuiltin)
			{
				// First throws if the excluded sentinel is missing from the candidates.
				return candidates.First(
					c => EditorModuleReference.IsExcluded(c.SourcePath)
				);
			}

			// With a builtin, index 0 is the builtin slot.
			return candidates[0];
		}

		// A selection whose file or extension is no longer discovered falls back to the first
		// candidate rather than failing.
		return ModuleSelections.FindCandidate<ToolModuleCandidate>(
			candidates, selection.SourcePath, selection.ExtensionId
		) ?? candidates[0];
	}

	/// <summary>Records a module selection for a tool, replacing any
	/// existing one (keyed by tool name). SourcePath is the File
	/// Reference — empty for the builtin slot, "*EXCLUDED*" for none.</summary>
	public static void SetSourcePath(
		this List<ToolModuleSelection> selections,
		String toolName,
		String sourcePath,
		Guid extensionId = default
	)
	{
		// extensionId defaults to Guid.Empty, which is what the builtin and excluded slots carry.
		ModuleSelections.SetSourcePath(
			selections,
			toolName,
			sourcePath,
			extensionId,
			static name => new ToolModuleSelection { ToolName = name }
		);
	}

	/// <summary>Records the given candidate as the selection for a tool.</summary>
	public static void SetSelection(
		this List<ToolModuleSelection> selections,
		String toolName,
		ToolModuleCandidate candidate
	)
	{
		selections.SetSourcePath(
			toolName, candidate.SourcePath, candidate.ExtensionId
		);
	}
}
