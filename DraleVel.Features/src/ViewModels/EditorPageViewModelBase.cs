using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Shared base for editor view models that carry the per-editor Settings prompt and the
/// in-place save path the prompt rides on. A &quot;save&quot; from the prompt saves the
/// editor without taking the commit branch, so the editor stays open; Cancel restores the
/// snapshot taken when the editor opened (or at its last settings save) and returns to the
/// landing page. Subclasses mark their project session saved after their own writes through
/// <see cref="MarkSessionSaved"/>.
/// </summary>
public abstract partial class EditorPageViewModelBase : CommitCancelPageViewModelBase
{
	private bool _isSavingInPlace;
	private bool _savedInPlace;

	private byte[]? _romSnapshot;
	private ProjectData? _dataSnapshot;

	public abstract string DisplayName { get; }

	/// <summary>
	/// The editor name the project's settings entries are keyed by, or <see langword="null"/>
	/// when this editor has no configurable settings.
	/// </summary>
	protected virtual string? SettingsEditorName => null;

	public string EditorSettingsTooltip
		=> DisplayName + " Settings...\nSaving settings also saves and reloads this editor.";

	public EditorSettingsPromptViewModel EditorSettingsPrompt { get; } = new();

	protected EditorPageViewModelBase(ShellViewModel shell) : base(shell)
	{
		// Cancel restores the state from when the editor opened until a settings save replaces
		// these snapshots.
		TakeSnapshots();
	}

	private void TakeSnapshots()
	{
		var session = Shell.CurrentSession;
		if (session is null) return;
		// ToArray makes a separate array, so later edits to the live ROM do not reach the
		// snapshot.
		_romSnapshot = session.Project.Rom?.ToArray();
		_dataSnapshot = ProjectFileService.CloneData(session.Data);
	}

	protected override void OnCommit()
	{
		// Only true while SaveInPlace runs, so a real commit still takes the base branch and
		// leaves the editor.
		if (_isSavingInPlace)
		{
			// In-place save from the Settings prompt: run the existing save path but stay put.
			_savedInPlace = true;
			return;
		}

		base.OnCommit();
	}

	/// <summary>
	/// Runs <see cref="OnCommit"/> in place (without invoking the base commit branch) so the
	/// Settings prompt can save the editor without navigating away.
	/// Returns <see langword="true"/> when the underlying save ran to completion.
	/// </summary>
	private bool SaveInPlace()
	{
		_isSavingInPlace = true;
		_savedInPlace = false;
		try
		{
			// A subclass override saves first and then calls down to here. _savedInPlace turns
			// true only if the save gets that far, so a save that stops earlier reports false.
			Guard(OnCommit, CommitOperationDescription);
		}
		finally
		{
			// Reset even if the save throws, so later real commits are not stuck in in-place mode.
			_isSavingInPlace = false;
		}

		return _savedInPlace;
	}

	/// <summary>
	/// Discards in-editor changes by restoring the editor state captured in the snapshots,
	/// then returns to the landing page.
	/// </summary>
	protected override void OnCancel()
	{
		var session = Shell.CurrentSession;
		if (session is not null)
		{
			// The ROM is copied back into the existing array so holders of that array see the
			// restore. A ROM whose length has changed is left as it is.
			if (_romSnapshot is { } romSnap && session.Project.Rom is { } romLive
				&& romLive.Length == romSnap.Length)
			{
				Array.Copy(romSnap, romLive, romSnap.Length);
			}

			if (_dataSnapshot is not null)
			{
				// The snapshot is cloned again so it stays unchanged. The Project object and the
				// last save time carry over.
				Shell.CurrentSession = new ProjectSession
				{
					Project = session.Project,
					Data = ProjectFileService.CloneData(_dataSnapshot),
					LastSaveTimestamp = session.LastSaveTimestamp,
				};
			}
		}

		Shell.NavigateToLanding();
	}

	/// <summary>
	/// Opens the Settings modal for this editor, but only when the project's data carries
	/// declared settings for this editor. A <see langword="null"/> <see cref="SettingsEditorName"/>
	/// (editor with no configurable settings) or an empty entry both keep the modal closed.
	/// </summary>
	[RelayCommand]
	private void OpenEditorSettings()
	{
		var session = Shell.CurrentSession;
		var entry = session?.Data.EditorSettings
			.FirstOrDefault(e => e.EditorName == SettingsEditorName && e.Settings.Count > 0);
		if (SettingsEditorName is null || entry is null)
			return;

		OnEditorSettingsOpening();
		EditorSettingsPrompt.Open($"{DisplayName} Settings", entry, () =>
		{
			// Settings are only written, and the snapshots only retaken, when the editor's own
			// save completed. After that, Cancel returns to this saved state.
			if (SaveInPlace())
			{
				var currentSession = Shell.CurrentSession;
				if (currentSession is not null)
				{
					ProjectFileService.SaveData(currentSession.Project, currentSession.Data);
					TakeSnapshots();
				}
			}

			// Runs even when the save failed.
			OnEditorSettingsChanged();
		});
	}

	/// <summary>
	/// Lets an editor settle transient preview UI before its settings modal opens. The base
	/// editor has no such state, so keep that responsibility in the editor that owns it.
	/// </summary>
	protected virtual void OnEditorSettingsOpening()
	{
	}

	/// <summary>
	/// Lets subclasses refresh preview-only state after a settings save.
	/// </summary>
	protected virtual void OnEditorSettingsChanged()
	{
	}


	/// <summary>
	/// Stamps the session as saved now and writes the project file.
	/// </summary>
	protected void MarkSessionSaved()
	{
		var session = Shell.CurrentSession;
		if (session is not null)
		{
			session.LastSaveTimestamp = DateTime.UtcNow;
			// "o" gives the round-trip ISO 8601 form in UTC.
			session.Project.LastEditedDate = session.LastSaveTimestamp.ToString("o");
			ProjectFileService.Save(session.Project);
		}
	}

}
