using System;
using System.Linq;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Delivers an editor's exit request to whatever handles the named editor,
/// or back to the landing page when there is no such editor.
/// </summary>
public static class EditorNavigator
{
	public static void Dispatch(ShellViewModel shell, EditorExitRequest request)
	{
		// Both an excluded and a missing target come back with a null source; only the flag tells
		// them apart, so it is checked first.
		var (source, excluded) = ResolveTarget(shell, request.Target);

		// A followup aimed at a module the project has turned off is reported, not followed.
		if (excluded)
		{
			shell.ShowToast($"\"{request.Target}\" is turned off for this project, so the followup was skipped.");
			shell.NavigateToLanding();
			return;
		}

		if (source is null)
		{
			shell.ShowToast($"Couldn't open \"{request.Target}\" - no editor by that name is available.");
			shell.NavigateToLanding();
			return;
		}

		Launch(shell, source, request);
	}

	/// <summary>
	/// Opens the editor with the request when the editor supports the requested action.
	/// A request whose action it does not support still opens the editor - the
	/// followup is an offer - but without the position, and says so.
	/// </summary>
	private static void Launch(ShellViewModel shell, IEditorSource source, EditorExitRequest request)
	{
		// "invoke" is always accepted, whether or not the editor lists it. Only a listed action
		// other than invoke passes the request on: "followup" to worldmap keeps its position,
		// while "followup" to armor opens it unpositioned.
		var invoke = string.Equals(request.Action, "invoke", StringComparison.Ordinal);
		var supported = source.SupportedEntryActions.Contains(request.Action, StringComparer.Ordinal);
		if (!invoke && !supported)
			shell.ShowToast($"\"{request.Target}\" doesn't support \"{request.Action}\", so it opened unpositioned.");

		// The request is recorded whether or not it can be honoured.
		shell.RecordExitRequest(request);

		// Invoke jumps to wherever the editor itself goes; anything unsupported falls back to
		// a plain launch rather than failing to open the editor at all.
		source.Launch(shell, invoke || !supported ? null : request);
	}

	/// <summary>
	/// What a followup target resolves to, under the project's current module selection.
	/// <c>Excluded</c> means the selection is what turned the target off, as distinct from it not existing.
	/// </summary>
	private readonly record struct TargetResolution(IEditorSource? Source, bool Excluded);

	/// <summary>
	/// What this target is, under this project's current module selection.
	///
	/// It deliberately does not just ask <see cref="EditorRegistry"/>: a target that has been
	/// turned off must not be launched, and an outside module that redefines a built-in must
	/// contribute the copy on disk. Doing that here means a followup whose target is excluded
	/// says so, rather than opening anyway.
	/// </summary>
	private static TargetResolution ResolveTarget(ShellViewModel shell, string editorName)
	{
		var session = shell.CurrentSession;
		// No session or a blank name counts as missing, not excluded.
		if (session is null || string.IsNullOrWhiteSpace(editorName))
			return new TargetResolution(null, false);

		// Checked before discovery, so a turned-off name is reported as off even if nothing by
		// that name would be found.
		if (EditorModuleCatalog.IsExcluded(session.Data.EditorModules, editorName))
			return new TargetResolution(null, true);

		var hasBuiltin = EditorRegistry.IsRegistered(editorName);
		// Discovery runs on every dispatch, so the result reflects the modules present right now.
		var discovered = EditorModuleCatalog.Discover(session.Project, null);

		var slot = EditorModuleCatalog.GetSlots(session.Data.Editors, discovered)
			.FirstOrDefault(e => e.Name == editorName);
		if (slot is null)
			return new TargetResolution(null, false);

		var candidate = EditorModuleCatalog.Resolve(slot, session.Data.EditorModules, discovered, hasBuiltin);

		// An outside module wins for the slot it names, so the command names what would run.
		if (EditorModuleReference.IsExcluded(candidate.SourcePath))
			return new TargetResolution(null, true);

		// An external candidate with no extension falls through to the registry, which may return
		// null and be reported as missing.
		if (candidate is { IsExternal: true, Extension: { } extension })
			return new TargetResolution(new ExternalEditorSource(extension, candidate.SourcePath!), false);

		var source = EditorRegistry.GetSource(editorName);
		return new TargetResolution(source, false);
	}
}
