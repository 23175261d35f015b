/*
 * Edits the list of RAM value records taken from the current session. Rows are always rebuilt from
 * that list, sorted by name, with hidden records left out unless ShowHidden is on. Adding,
 * single-row deletion and multi-select deletion change the list itself and then rebuild the rows.
 * Row edits write into the same records. Commit only saves session data to disk, and only when no
 * row has a validation error.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// RAM Values editor page: an editable grid of the project's
/// name/display/description/address/reserved/hidden rows, backed directly by
/// the session's <see cref="ProjectData.RamValues"/> records.
/// </summary>
public partial class RamValuesEditorViewModel : EditorPageViewModelBase
{
    /// <summary>
    /// Stays an empty list when no session exists; otherwise it holds the session's RamValues list,
    /// which every add and remove changes.
    /// </summary>
    private readonly List<RamValue> _ramValues = [];

    public override string DisplayName => "RAM Values";
    public override string BackgroundColorHex => Color.FromArgb(64, Color.DarkSlateGray).ToHex();

    #region Error handling state

    /// <summary>
    /// Set only by the constructor when no session is loaded, and then no rows are built.
    /// </summary>
    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    #endregion

    #region Collections

    public ObservableCollection<RamValueRowViewModel> Values { get; } = [];

    #endregion
    #region Inline prompts state

    public RenamePromptViewModel RenamePrompt { get; } = new();
    public ConfirmPromptViewModel ConfirmPrompt { get; } = new();

    #endregion

    /// <summary>
    /// The row currently armed for deletion: shown with red glyph pending confirmation on click.
    /// </summary>
    public object? ArmedDeleteRow { get; private set; }

    public RamValuesEditorViewModel(ShellViewModel shell) : base(shell)
    {
        if (Shell.CurrentSession is null)
        {
            HasError = true;
            ErrorMessage = "No project is currently loaded.";
            return;
        }

        _ramValues = Shell.CurrentSession.Data.RamValues;
        LoadValues();
    }

    #region Private methods/commands

    /// <summary>
    /// Every call builds fresh row objects, so text that a row held but never wrote to its record
    /// is lost and the row shows the record's last valid values again.
    /// </summary>
    private void LoadValues()
    {
        // Drop any armed state: the rows it points to are about to be
        // replaced, and the toggles may hide them entirely.
        CancelArmedDelete();
        Values.Clear();
        foreach (var ramValue in _ramValues.OrderBy(v => v.Name))
        {
            // ShowHidden is false during construction, so the first load always leaves out hidden
            // records.
            if (ramValue.Hidden && !ShowHidden)
                continue;

            Values.Add(new RamValueRowViewModel(
                ramValue, IsNameTaken, RequestDelete, ArmDelete));
        }
    }

    [RelayCommand]
    private void Add()
    {
        RenamePrompt.Open("New RAM Value", "", 40,
            name => CommitAdd(name));
    }

    private void CommitAdd(string name)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            Shell.ShowToast("Enter a name for the new RAM value.");
            return;
        }
        // The check uses ordinal equality on the trimmed name, so a name that differs only in case
        // is allowed; this matches IsNameTaken.
        if (_ramValues.Any(v => v.Name == name))
        {
            Shell.ShowToast($"A RAM value named '{name}' already exists.");
            return;
        }

        // Only Name and DisplayName are set; the other record fields keep their defaults.
        _ramValues.Add(new RamValue { Name = name, DisplayName = name });
        LoadValues();
    }

    /// <summary>
    /// Compares record references so a row retyping its own current name is not a conflict.
    /// </summary>
    private bool IsNameTaken(RamValueRowViewModel row, string candidate) =>
        _ramValues.Any(v => v != row.Record && v.Name == candidate);

    /// <summary>
    /// Cancels any earlier arming first, so at most one row is armed at a time.
    /// </summary>
    private void ArmDelete(RamValueRowViewModel row)
    {
        CancelArmedDelete();
        ArmedDeleteRow = row;
    }

    public void CancelArmedDelete()
    {
        if (ArmedDeleteRow is RamValueRowViewModel row)
            row.IsPendingDelete = false;
        ArmedDeleteRow = null;
    }

    private void RequestDelete(RamValueRowViewModel row)
    {
        // A reserved row is disarmed and kept, and a toast explains why.
        if (row.Reserved)
        {
            ArmedDeleteRow = null;
            row.IsPendingDelete = false;
            Shell.ShowToast($"Can't delete reserved value '{row.Name}'.");
        }
        else
        {
            // Cleared before LoadValues so its cancel step does not touch the row being removed.
            ArmedDeleteRow = null;
            _ramValues.Remove(row.Record);
            LoadValues();
        }
    }

    [RelayCommand]
    private void DeleteSelectedValues(IList? selectedValues)
    {
        // Only row view models are used from the selection; a null selection is treated as empty.
        var selected = selectedValues?.OfType<RamValueRowViewModel>().ToList()
            ?? [];

        if (selected.Count == 0)
            return;

        // Reserved values are left out of the deletion and the confirmation
        // says how many are kept. A reserved-only selection is blocked
        // outright with a toast, the same way RequestDelete blocks a single row.
        var deletable = selected.Where(r => !r.Reserved).ToList();
        if (deletable.Count == 0)
        {
            Shell.ShowToast(
                selected.Count == 1
                    ? $"Can't delete reserved value '{selected[0].Name}'."
                    : "Every selected value is reserved.");
            return;
        }

        // For example, 5 selected with 2 reserved gives "Remove 3 selected RAM value(s)? (2
        // reserved value(s) will be kept.)".
        int reservedCount = selected.Count - deletable.Count;
        string message = reservedCount > 0
            ? $"Remove {deletable.Count} selected RAM value(s)? "
              + $"({reservedCount} reserved value(s) will be kept.)"
            : $"Remove {deletable.Count} selected RAM value(s)?";

        // Confirmed through the in-app ConfirmPrompt.
        ConfirmPrompt.Open("Remove RAM Values", message,
            () =>
            {
                // Runs only when the prompt is confirmed, so the armed state and the list are left
                // alone if it is dismissed.
                CancelArmedDelete();
                foreach (var row in deletable)
                    _ramValues.Remove(row.Record);
                LoadValues();
            });
    }

    #endregion

    protected override void OnCommit()
    {
        // With no session there is nothing to save, so the page commits straight through to the
        // base class.
        if (HasError)
        {
            base.OnCommit();
            return;
        }

        // Returns without calling base.OnCommit, so the page stays open until every highlighted
        // field is fixed.
        if (Values.Any(row => row.HasErrors))
        {
            Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        // HasError is false here, so the constructor found a session.
        var api = Shell.CurrentSession!;

        ProjectFileService.SaveData(api.Project, api.Data);
        MarkSessionSaved();

        base.OnCommit();
    }

    [ObservableProperty]
    private bool _showHidden;

    /// <summary>
    /// Toggling rebuilds the rows at once so hidden records appear or disappear, and any armed row
    /// is disarmed.
    /// </summary>
    partial void OnShowHiddenChanged(bool value) => LoadValues();
}
