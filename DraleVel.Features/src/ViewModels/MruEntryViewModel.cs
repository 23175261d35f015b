/*
 * Represents one recent-file entry and shows its file name without folder or extension. The Select
 * and Remove commands simply pass the entry to callbacks supplied by its owner.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public partial class MruEntryViewModel : ViewModelBase
{
    private readonly Action<MruEntryViewModel> _onSelect;
    private readonly Action<MruEntryViewModel> _onRemove;

    public string FullPath { get; }
    /// <summary>
    /// For a path ending in "world.nes" this shows "world".
    /// </summary>
    public string DisplayName => Path.GetFileNameWithoutExtension(FullPath);

    public MruEntryViewModel(string fullPath, Action<MruEntryViewModel> onSelect, Action<MruEntryViewModel> onRemove)
    {
        FullPath = fullPath;
        _onSelect = onSelect;
        _onRemove = onRemove;
    }

    [RelayCommand]
    private void Select() => _onSelect(this);

    [RelayCommand]
    private void Remove() => _onRemove(this);
}
