using System;
using System.Collections.Generic;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Maps editor names on the project to the view model that handles them.
/// Each entry is the editor's factory for a <see cref="ShellViewModel"/>.
/// </summary>
public static class EditorRegistry
{
	/// <summary>
	/// Entries whose contract carries more than a name: the actions a followup may ask for.
	/// An editor absent here advertises no entry actions beyond a plain invoke.
	/// </summary>
	private static readonly Dictionary<string, string[]> EntryActions = new()
	{
		["worldmap"] = ["followup"],
		["localmaps"] = ["followup"],
	};

	/// <summary>
	/// The default string comparer is ordinal and case-sensitive, so "WorldMap" would not match
	/// "worldmap".
	/// </summary>
	private static readonly Dictionary<string, Func<ShellViewModel, ViewModelBase>> Factories = new()
	{
		["classes"] = shell => new ClassesEditorViewModel(shell),
		["armor"] = shell => new ArmorEditorViewModel(shell),
		["weapons"] = shell => new WeaponsEditorViewModel(shell),
		["magic"] = shell => new MagicEditorViewModel(shell),
		["attacks"] = shell => new AttacksEditorViewModel(shell),
		["shops"] = shell => new ShopsEditorViewModel(shell),
		["battles"] = shell => new BattlesEditorViewModel(shell),
		["enemies"] = shell => new EnemiesEditorViewModel(shell),
		["text"] = shell => new InGameTextEditorViewModel(shell),
		["spritedialogue"] = shell => new SpriteDialogueEditorViewModel(shell),
		["startingitems"] = shell => new StartingItemsEditorViewModel(shell),
		["partysetup"] = shell => new PartySetupEditorViewModel(shell),
		["graphics"] = shell => new GraphicsEditorViewModel(shell),
		["worldmap"] = shell => new WorldMapEditorViewModel(shell),
		["localmaps"] = shell => new LocalMapsEditorViewModel(shell),
	};

	public static bool IsRegistered(string editorName)
		=> Factories.ContainsKey(editorName);

	/// <summary>
	/// The built-in editor of this name as a launchable source, with the actions it
	/// advertises. <see langword="null"/> when no such editor exists.
	/// </summary>
	public static IEditorSource? GetSource(string editorName)
	{
		if (!Factories.TryGetValue(editorName, out var factory))
			return null;

		// A missing entry yields an empty list, so the editor accepts only a plain invoke.
		return new InternalEditorSource(factory,
			EntryActions.GetValueOrDefault(editorName, []));
	}

	public static bool TryCreate(string editorName, ShellViewModel shell, out ViewModelBase? viewModel)
	{
		if (Factories.TryGetValue(editorName, out var factory))
		{
			// Each call builds a new view model; nothing is cached.
			viewModel = factory(shell);
			return true;
		}

		viewModel = null;
		return false;
	}
}
