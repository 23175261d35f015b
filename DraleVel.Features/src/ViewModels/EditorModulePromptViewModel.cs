using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Drives the editor/module prompt that picks which module serves each editor slot of the
/// project. Rebuilt each time it opens.
/// </summary>
public partial class EditorModulePromptViewModel : ObservableObject
{
	/// <summary>
	/// Held only while the prompt is open; Close clears it, so a second Select or Cancel finds
	/// nothing to call.
	/// </summary>
	private Action<IReadOnlyList<(Editor Slot, EditorModuleCandidate Candidate)>>? _onCommit;

	public ObservableCollection<EditorModuleRowViewModel> Rows { get; } = [];

	/// <summary>
	/// The duplicate-id warning, or empty when there is nothing to warn about. The
	/// warning applies to the project rather than to one editor, which is why it lives here
	/// rather than on a row.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasNotice))]
	private string _notice = "";

	public bool HasNotice => Notice.Length > 0;

	[ObservableProperty]
	private bool _isVisible;

	public void Open(IEnumerable<Editor> editors,
		List<EditorModuleSelection> selections,
		IReadOnlyList<EditorModuleCandidate> discovered,
		Func<string, bool> hasBuiltin,
		Action<IReadOnlyList<(Editor Slot, EditorModuleCandidate Candidate)>> onCommit)
	{
		var slots = EditorModuleCatalog.GetSlots(editors, discovered);
		Rows.Clear();
		foreach (Editor editor in slots)
			Rows.Add(new EditorModuleRowViewModel(editor, selections, discovered, hasBuiltin(editor.Name)));

		// Works from every discovered module, not only the ones a row ends up selecting.
		Notice = ModuleSelections.DescribeDuplicateIds(discovered);

		_onCommit = onCommit;
		IsVisible = true;
	}

	[RelayCommand]
	private void Select()
	{
		// The row setter ignores null, so each selection still holds what Resolve gave at
		// construction; the ! depends on that.
		var picked = Rows.Select(r => (r.Slot, r.SelectedCandidate!)).ToList();
		// Copied first because Close clears the field. Invoking after Close lets the callback
		// reopen the prompt without Close then wiping the new rows.
		var commit = _onCommit;
		Close();
		commit?.Invoke(picked);
	}

	[RelayCommand]
	private void Cancel() => Close();

	private void Close()
	{
		IsVisible = false;
		Rows.Clear();
		Notice = "";
		_onCommit = null;
	}
}

/// <summary>
/// One row in the editor/module prompt.
/// </summary>
public sealed class EditorModuleRowViewModel : ObservableObject
{
	private EditorModuleCandidate? _selectedCandidate;

	/// <summary>
	/// The slot's name. Fixed when the prompt opens.
	/// </summary>
	public string Name { get; }

	public IReadOnlyList<EditorModuleCandidate> Candidates { get; }

	public bool HasMultipleCandidates => Candidates.Count > 1;

	public EditorModuleCandidate? SelectedCandidate
	{
		get => _selectedCandidate;
		set
		{
			// The status, name, level and source columns all follow the selection.
			if (value is not null && SetProperty(ref _selectedCandidate, value))
			{
				OnPropertyChanged(nameof(Status));
				OnPropertyChanged(nameof(DisplayName));
				OnPropertyChanged(nameof(Level));
				OnPropertyChanged(nameof(Source));
			}
		}
	}

	public string Status => SelectedCandidate!.Status;
	public string DisplayName => SelectedCandidate!.DisplayName;
	public string Level => SelectedCandidate!.Level;
	public string Source => SelectedCandidate!.Source;

	public Editor Slot { get; }

	public EditorModuleRowViewModel(Editor editor,
		List<EditorModuleSelection> selections,
		IReadOnlyList<EditorModuleCandidate>? discovered = null,
		bool hasBuiltin = true)
	{
		Slot = editor;
		Name = editor.Name;
		Candidates = EditorModuleCatalog.GetCandidates(editor, discovered, hasBuiltin);
		_selectedCandidate = EditorModuleCatalog.Resolve(editor, selections, discovered, hasBuiltin);
	}
}
