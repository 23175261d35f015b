/*
 * Builds an editor page that lists each sprite with the dialogue handler address read from the
 * ROM, matches that address against routines loaded from the project's dialogue file, and shows
 * the matched routine's elements. The constructor loads the routines into a list and an address
 * lookup, builds one roster row per sprite, then runs the bad-handler policy. Depending on the
 * ThrowOnBadSpriteAddr setting, that policy either shows a warning toast or blocks the page with
 * an error message. Selecting a sprite rebuilds its element rows and thumbnail, and picking a
 * routine writes that routine's address into the ROM for the sprite. Commit refuses to save while
 * any element row has errors.
 */
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Types;
using DraleVel.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DraleVel.ViewModels;

public partial class SpriteDialogueEditorViewModel : EditorPageViewModelBase
{
	public override string DisplayName => "Sprite Dialogue";

	public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

	public bool HasError { get; private set; }
	private bool _hasBadHandlerError;
	/// <summary>
	/// Settings stay editable when the error comes from the bad-handler policy, because turning
	/// that setting off is how the user clears it; the missing-project and missing-ROM errors leave
	/// them locked.
	/// </summary>
	public bool CanEditSettings => !HasError || _hasBadHandlerError;
	public bool IsSelectedSpriteMapped => SelectedSprite?.IsMapped == true;

	public string UnmappedMessage
	{
		get
		{
			if (SelectedSprite == null)
				return "";
			var fileName = Path.GetFileName(_dialoguePath);
			// The address is shown as four hex digits after a dollar sign, so 0x8A1 appears as
			// $08A1.
			return $"Sprite {SelectedSprite.Index} (\"{SelectedSprite.Label}\") uses a dialogue handler at ${SelectedSprite.HandlerAddr:X4} that isn't defined in {fileName}.\n\nAssign it a routine below to edit it, or fix the handler elsewhere first.";
		}
	}
	public string ErrorMessage { get; private set; } = "";

	public ObservableCollection<SpriteRosterRowViewModel> Sprites { get; } = new();
	public ObservableCollection<DialogueRoutineOptionViewModel> RoutineOptions { get; } = new();
	public ObservableCollection<DialogueElementRowViewModel> Elements { get; } = new();

	[ObservableProperty] private DialogueElementRowViewModel? _selectedElement;
	[ObservableProperty] private SpriteRosterRowViewModel? _selectedSprite;
	/// <summary>
	/// -1 means no routine is chosen, and OnSelectedRoutineIndexChanged ignores any value outside
	/// RoutineOptions.
	/// </summary>
	[ObservableProperty] private int _selectedRoutineIndex = -1;
	/// <summary>The selected sprite's graphic, drawn as Local Maps draws a sprite slot, in map 0's sprite palette.</summary>
	[ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _spritePicture;

	/// <summary>
	/// Set around code-driven changes to SelectedRoutineIndex so the change handler does not write
	/// a handler address into the ROM while the dropdown is only mirroring the current mapping.
	/// </summary>
	private bool _suppressRoutineSelection;

	private readonly List<DialogueRoutine> _routines = new();
	/// <summary>
	/// When two routines share an address, TryAdd keeps the first, which matches
	/// FindUnreachableRoutines treating the later ones as unreachable.
	/// </summary>
	private readonly Dictionary<int, DialogueRoutine> _routinesByBankAddr = new();
	private readonly string _dialoguePath = "";
	/// <summary>
	/// Problem descriptions that feed the text of the bad-handler policy's toast or blocking error.
	/// </summary>
	private readonly List<string> _unreachableRoutines = new();

	/// <summary>
	/// Caps how many entries each list in the blocking error shows before the rest are summarized
	/// as a count.
	/// </summary>
	private const int BadHandlerListLimit = 20;

	public SpriteDialogueEditorViewModel(ShellViewModel shell) : base(shell)
	{
		var rom = Shell.CurrentSession?.Project.Rom;
		// Returning here leaves Sprites and RoutineOptions empty and no sprite selected, so no
		// element rows are ever built.
		if (rom == null || rom.Length == 0)
		{
			HasError = true;
			ErrorMessage = Shell.CurrentSession == null
				? "No project is currently loaded."
				: "Project has no ROM data loaded.";
			return;
		}

		var session = Shell.CurrentSession!;
		var project = session.Project;
		var data = session.Data;

		_dialoguePath = project.DialoguePath;
		_routines = DialogueFileService.LoadRoutines(_dialoguePath);
		foreach (var routine in _routines)
		{
			_routinesByBankAddr.TryAdd(routine.BankAddr, routine);
			// Every routine gets an option, including duplicates and ones without an address, so
			// option indices follow the order of _routines rather than the lookup.
			RoutineOptions.Add(new DialogueRoutineOptionViewModel(routine.Name, routine.Description, routine.BankAddr));
		}

		_unreachableRoutines = FindUnreachableRoutines(_routines);

		var labels = data.Labels.Sprite;
		int spriteCount = data.RomValues.GetCount("SpriteCount");
		for (int i = 0; i < spriteCount; i++)
		{
			int handlerAddr = SpriteDialogueRom.GetHandlerAddr(rom, data, i);
			// The label list can be shorter than the sprite count; a missing label falls back to
			// "Sprite 3" and so on.
			var label = i < labels.Count ? labels[i]! : $"Sprite {i}";
			int graphic = SpriteGraphicAssignmentReader.Read(rom, data, i);
			var graphicName = graphic < data.Labels.SpriteGraphic.Count ? data.Labels.SpriteGraphic[graphic] : $"Graphic {graphic}";
			Sprites.Add(new SpriteRosterRowViewModel(i, label, new GameSpriteAssignment(graphic, graphicName))
			{
				IsMapped = _routinesByBankAddr.ContainsKey(handlerAddr),
				HandlerAddr = handlerAddr,
			});
		}

		// The constructor toasts even when the policy tolerates the problems; if the policy
		// blocks, no sprite is selected and no elements are built.
		ApplyBadHandlerPolicy(toastWhenTolerated: true);
		if (HasError) return;

		SelectedSprite = Sprites.Count > 0 ? Sprites[0] : null;
	}

	/// <summary>
	/// Routines no sprite can point at: ones with no bankaddr= (nothing to match against) or one whose
	/// bankaddr= another routine already owns (so only the first wins).
	/// </summary>
	private static List<string> FindUnreachableRoutines(IEnumerable<DialogueRoutine> routines)
	{
		var problems = new List<string>();
		var seenAddrs = new Dictionary<int, string>();
		foreach (var routine in routines)
		{
			// An address of 0 counts as having no bankaddr=, and a duplicate names the first
			// owner: if routines A and B both use $1234, B is reported as "bankaddr $1234 is
			// already A's".
			if (routine.BankAddr == 0)
				problems.Add($"{routine.Name}: no bankaddr=");
			else if (!seenAddrs.TryAdd(routine.BankAddr, routine.Name))
				problems.Add($"{routine.Name}: bankaddr ${routine.BankAddr:X4} is already {seenAddrs[routine.BankAddr]}'s");
		}
		return problems;
	}

	private void ApplyBadHandlerPolicy(bool toastWhenTolerated)
	{
		var unmappedSprites = Sprites.Where(sprite => !sprite.IsMapped).ToList();
		bool hasUnmappedSprites = unmappedSprites.Count > 0;
		bool hasUnreachableRoutines = _unreachableRoutines.Count > 0;
		bool throwEnabled = Shell.CurrentSession!.Data.EditorSettings.GetBool("spritedialogue", "ThrowOnBadSpriteAddr", false);
		string fileName = Path.GetFileName(_dialoguePath);

		// The page passes when there are no problems or the setting is off; in that case any
		// earlier blocking error is cleared and a toast is forced so the user still hears about
		// the problems.
		if ((!hasUnmappedSprites && !hasUnreachableRoutines) || !throwEnabled)
		{
			if (_hasBadHandlerError)
			{
				SetBadHandlerError(null);
				toastWhenTolerated = true;
			}
			if (toastWhenTolerated)
			{
				var parts = new List<string>();
				if (hasUnreachableRoutines)
					parts.Add($"{_unreachableRoutines.Count} routine(s) in {fileName} have a missing or duplicate bankaddr= and can't be assigned - be careful editing.");
				if (hasUnmappedSprites)
					parts.Add($"{unmappedSprites.Count} sprite(s) use a dialogue handler this project doesn't recognize and can't be edited here.");
				if (parts.Count > 0)
					Shell.ShowToast(string.Join("\n", parts));
			}
			return;
		}

		// Otherwise both problem lists go into one blocking message that tells the user how to
		// bypass it.
		var raw = new List<string>();
		if (hasUnreachableRoutines)
			raw.Add($"Found {_unreachableRoutines.Count} routine(s) in {fileName} that no sprite can be assigned:\n{ListWithLimit(_unreachableRoutines)}");
		if (hasUnmappedSprites)
			raw.Add($"Found {unmappedSprites.Count} sprite(s) whose dialogue handler isn't defined in {fileName}:\n{ListWithLimit(unmappedSprites.Select(sprite => $"Sprite {sprite.Index} (\"{sprite.Label}\"): handler ${sprite.HandlerAddr:X4}").ToList())}");
		SetBadHandlerError(string.Join("\n\n", raw) + "\n\nTurn off ThrowOnBadSpriteAddr in this editor's settings (the wrench below) to open the editor anyway.");
	}

	/// <summary>
	/// With 25 lines, this shows the first 20 and then "...and 5 more."
	/// </summary>
	private static string ListWithLimit(IReadOnlyList<string> lines) =>
		string.Join("\n", lines.Take(BadHandlerListLimit)) +
		(lines.Count > BadHandlerListLimit ? $"\n...and {lines.Count - BadHandlerListLimit} more." : "");

	private void SetBadHandlerError(string? message)
	{
		_hasBadHandlerError = message != null;
		HasError = _hasBadHandlerError;
		ErrorMessage = message ?? "";
		// HasError and ErrorMessage are plain properties, so their change notifications are raised
		// by hand, along with CanEditSettings, which depends on both.
		OnPropertyChanged(nameof(HasError));
		OnPropertyChanged(nameof(ErrorMessage));
		OnPropertyChanged(nameof(CanEditSettings));
	}

	protected override string SettingsEditorName => "spritedialogue";

	protected override void OnEditorSettingsChanged()
	{
		// No toast here, unless the call clears an earlier blocking error, which forces one.
		ApplyBadHandlerPolicy(toastWhenTolerated: false);
		if (HasError) return;

		// Setting SelectedSprite goes through OnSelectedSpriteChanged, which rebuilds the
		// elements, so each branch rebuilds only once.
		if (SelectedSprite == null)
			SelectedSprite = Sprites.Count > 0 ? Sprites[0] : null;
		else
			RebuildElements();
	}

	private void RebuildElements()
	{
		// Rows are cleared before the mapping check so an unmapped sprite shows no stale elements;
		// the two notifications refresh the properties that depend on the selected sprite.
		Elements.Clear();
		OnPropertyChanged(nameof(IsSelectedSpriteMapped));
		OnPropertyChanged(nameof(UnmappedMessage));

		if (SelectedSprite == null || !SelectedSprite.IsMapped)
		{
			_suppressRoutineSelection = true;
			SelectedRoutineIndex = -1;
			_suppressRoutineSelection = false;
			return;
		}

		var rom = Shell.CurrentSession!.Project.Rom;
		var data = Shell.CurrentSession.Data;
		// This relies on IsMapped being true only when HandlerAddr is a key in the lookup.
		var routine = _routinesByBankAddr[SelectedSprite.HandlerAddr];

		int routineOptionIndex = -1;
		// Searching by address finds the first option with that address, and that option is the
		// same routine the lookup holds, since both follow the order of _routines.
		for (int i = 0; i < RoutineOptions.Count; i++)
			if (RoutineOptions[i].BankAddr == routine.BankAddr) { routineOptionIndex = i; break; }
		_suppressRoutineSelection = true;
		SelectedRoutineIndex = routineOptionIndex;
		_suppressRoutineSelection = false;

		foreach (var element in routine.Elements)
			Elements.Add(new DialogueElementRowViewModel(rom, data, element, routine.BankAddr, SelectedSprite.Index));

		SelectedElement = Elements.FirstOrDefault();
	}

	protected override void OnCommit()
	{
		// A blocked page skips validation and saving and only runs the base commit.
		if (HasError)
		{
			base.OnCommit();
			return;
		}

		if (Elements.Any(e => e.HasErrors))
		{
			Shell.ShowToast("Fix the highlighted field(s) before saving.");
			return;
		}

		var session = Shell.CurrentSession!;
		// Handler addresses that routine selection already wrote into the ROM bytes are persisted
		// at this point.
		session.Serialization.SaveDialogueHandlers(session.Project, session.Data, session.Project.Rom);
		DialogueFileService.SaveComments(_dialoguePath, _routines);
		ProjectFileService.SaveData(session.Project, session.Data);

		MarkSessionSaved();
		base.OnCommit();
	}

	partial void OnSelectedSpriteChanged(SpriteRosterRowViewModel? value)
	{
		RebuildElements();
		var rom = Shell.CurrentSession!.Project.Rom!;
		var data = Shell.CurrentSession.Data;
		// The thumbnail is a 16x16 bitmap in map 0's sprite palette, and it is null when no sprite
		// is selected or the sprite has no graphic assignment.
		SpritePicture = value?.MappedSprite is { } sprite
			? BitmapBuilder.CreateBitmap(LocalSpriteGraphicReader.BuildMarkerThumbnail(rom, data, sprite.NonMonsterBackgroundId,
				LocalMapReader.LoadSpritePalette(rom, data, 0)), 16, 16)
			: null;
	}

	partial void OnSelectedRoutineIndexChanged(int value)
	{
		// Ignores changes made by RebuildElements, changes with no sprite selected, and changes
		// while the page is blocked.
		if (_suppressRoutineSelection || SelectedSprite == null || HasError) return;

		if (value < 0 || value >= RoutineOptions.Count) return;
		var option = RoutineOptions[value];

		var rom = Shell.CurrentSession!.Project.Rom!;
		var data = Shell.CurrentSession.Data;
		// The ROM changes immediately, not at commit, and the row is updated to match so the
		// rebuild shows the newly assigned routine's elements.
		SpriteDialogueRom.SetHandlerAddr(rom, data, SelectedSprite.Index, option.BankAddr);
		SelectedSprite.HandlerAddr = option.BankAddr;
		SelectedSprite.IsMapped = true;
		RebuildElements();
	}
}
