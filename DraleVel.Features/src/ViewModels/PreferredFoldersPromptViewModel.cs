/*
 * Edits the fixed set of preferred-folder rows in a dialog and writes them back to the application
 * settings. The constructor builds one row per Entries item, in that order, and fills each from
 * the settings dictionary keyed by the kind's name. Open snapshots the row values, Cancel restores
 * them, and Save keeps the live edits; both then close and refresh the active-count properties.
 * ApplyTo is a separate step that copies rows into a settings object.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class PreferredFoldersPromptViewModel : ObservableObject
{
    /// <summary>
    /// The order here fixes the order of Rows and of the snapshot, which Cancel pairs with the rows
    /// by index.
    /// </summary>
    private static readonly (PreferredFolderKind Kind, string Label)[] Entries =
    [
        (PreferredFolderKind.Archive, "Archive Folder"),
        (PreferredFolderKind.ImageImportExport, "Image Import/Export Folder"),
        (PreferredFolderKind.MapImportExport, "Map Import/Export Folder"),
        (PreferredFolderKind.ProjectParent, "Project Parent Folder"),
        (PreferredFolderKind.Extensions, "Extensions Folder"),
        (PreferredFolderKind.CleanPrototype, "New Project Clean/Prototype Folder"),
    ];

    // (IsEnabled, Path) captured at open time: Save keeps the edits already made on the rows;
    // Cancel restores this snapshot.
    private (bool IsEnabled, string? Path)[] _snapshot = [];

    public PreferredFoldersPromptViewModel(AppSettings settings)
    {
        var rows = new List<PreferredFolderRowViewModel>();
        rows.AddRange(Entries.Select(e => new PreferredFolderRowViewModel(e.Kind, e.Label)));
        Rows = rows;

        foreach (var row in Rows)
        {
            // A kind with no saved entry starts disabled with a null path.
            var existing = settings.PreferredFolders.GetValueOrDefault(row.Kind.ToString());
            row.IsEnabled = existing?.IsEnabled ?? false;
            row.Path = existing?.Path;
        }
    }

    public IReadOnlyList<PreferredFolderRowViewModel> Rows { get; }
    public int ActiveCount => Rows.Count(r => r.IsActive);
    public bool HasActive => ActiveCount > 0;
    public string ActiveCountText => $"{ActiveCount} active";

    [ObservableProperty]
    private bool _isVisible;

    [RelayCommand]
    private void Open()
    {
        _snapshot = Rows.Select(r => (r.IsEnabled, r.Path)).ToArray();
        IsVisible = true;
    }

    [RelayCommand]
    private void Save() => Close();

    [RelayCommand]
    private void Cancel()
    {
        // Cancel relies on Open having filled the snapshot with one entry per row; it is empty
        // until then.
        for (var i = 0; i < Rows.Count; i++)
        {
            Rows[i].IsEnabled = _snapshot[i].IsEnabled;
            Rows[i].Path = _snapshot[i].Path;
        }

        Close();
    }

    private void Close()
    {
        IsVisible = false;
        // The counts come from rows that do not notify this object, so they are re-raised on every
        // close.
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(ActiveCountText));
    }

    /// <summary>
    /// Writes the rows back into the settings model. A disabled row with no path isn't stored at all, so
    /// the dictionary doesn't accumulate empty placeholders.
    /// </summary>
    public void ApplyTo(AppSettings settings)
    {
        foreach (var row in Rows)
        {
            var key = row.Kind.ToString();
            // A disabled row that still has a path is kept, and an enabled row with an empty path
            // is also stored.
            if (!row.IsEnabled && string.IsNullOrWhiteSpace(row.Path))
            {
                settings.PreferredFolders.Remove(key);
            }
            else
            {
                settings.PreferredFolders[key] = new PreferredFolder { IsEnabled = row.IsEnabled, Path = row.Path };
            }
        }
    }
}
