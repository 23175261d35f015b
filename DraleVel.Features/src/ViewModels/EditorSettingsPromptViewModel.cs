using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;
using DraleVel.Types;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DraleVel.ViewModels;

// The title is passed in rather than hardcoded here, so the overlay can show
// which editor the settings belong to.
public partial class EditorSettingsPromptViewModel : ObservableObject
{
    private EditorSettingsEntry? _entry;
    private Action? _onCommitted;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty]
    private string _title = "Editor Settings";

    public ObservableCollection<EditorSettingRowViewModel> Rows { get; } = new();

    public void Open(string title, EditorSettingsEntry entry, Action onCommitted)
    {
        Title = title;
        _entry = entry;
        _onCommitted = onCommitted;

        // Each setting's own default, so its Reset button needs no editor to
        // know about it - matched by key like everything else in this flow.
        var builtInNow = DefaultEditorSettings.CreateDefaults()
            .FirstOrDefault(e => e.EditorName == entry.EditorName)?.Settings;

        // Clearing first keeps rows from an earlier Open from stacking up when the overlay is
        // reopened for another editor.
        Rows.Clear();
        foreach (var setting in entry.Settings)
            Rows.Add(new EditorSettingRowViewModel(setting,
                builtInNow?.FirstOrDefault(d => d.Key == setting.Key)?.Value));
        IsVisible = true;
    }

    [RelayCommand]
    private void Commit()
    {
        if (_entry != null)
        {
            // _entry.Settings is the live list, so writing these values into it
            // here means a later Open shows what was just entered.
            foreach (var row in Rows)
            {
                // A row whose key is no longer in the live list is skipped, so its value is
                // dropped rather than added back.
                var setting = _entry.Settings.FirstOrDefault(s => s.Key == row.Key);
                if (setting != null)
                    setting.Value = row.ToStoredValue();
            }

            // The callback runs only when an entry was open, and Close then clears it so a second
            // Commit cannot fire it again.
            _onCommitted?.Invoke();
        }

        Close();
    }

    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        IsVisible = false;
        Rows.Clear();
        // Dropping the entry and callback means a late Commit after Cancel writes nothing.
        _entry = null;
        _onCommitted = null;
    }
}
