using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class ViewUsageViewModel : ObservableObject
{
    public const string NotFoundEntry =
        "Not found in any Overworld domain, Local Map battle slot, or Sprite Dialogue routine.";

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _subtitle = "";

    public ObservableCollection<string> Entries { get; } = [];

    /// <summary>
    /// Populates the list from <paramref name="entries"/> and opens the dialog.
    /// An empty source shows the "not found" fallback rather than a blank.
    /// </summary>
    public void Open(string title, string subtitle, System.Collections.Generic.IEnumerable<string> entries)
    {
        Title = title;
        Subtitle = subtitle;
        // Clearing first keeps a reopened dialog from showing the previous item's results.
        Entries.Clear();
        foreach (var entry in entries)
            Entries.Add(entry);
        // Checked after populating, so the dialog never opens with an empty list.
        if (Entries.Count == 0)
            Entries.Add(NotFoundEntry);
        // Set last, so the dialog appears with title and list already filled.
        IsVisible = true;
    }

    [RelayCommand]
    private void Ok() => IsVisible = false;
}
