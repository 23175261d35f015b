using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of the serializer picker — its name plus its source, shown together in <see cref="DisplayName"/>.
/// </summary>
public sealed partial class SerializerPickerRow : ObservableObject
{
    public SerializerPickerRow(string name, string source)
    {
        Name = name;
        // Built once at construction; a name "Json" with source "built-in" shows as "Json
        // (built-in)".
        DisplayName = $"{name} ({source})";
        Source = source;
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string Source { get; }
}

/// <summary>
/// Modal for choosing a serializer: one row per serializer. <see cref="SelectCommand"/> raises
/// <see cref="Done"/> with the selected row, cancelling raises it with <c>null</c>.
/// </summary>
public sealed partial class SerializerPickerViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _subtitle = string.Empty;

    public ObservableCollection<SerializerPickerRow> Rows { get; } = new();

    [ObservableProperty] private SerializerPickerRow? _selectedRow;

    [RelayCommand]
    private void Select()
    {
        // SelectedRow may be null when nothing is chosen. In that case Select raises Done with
        // null, just as Cancel does.
        var row = SelectedRow;
        IsVisible = false;
        Done?.Invoke(row);
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
        Done?.Invoke(null);
    }

    /// <summary>Raised once with the chosen row or <c>null</c> when cancelled.</summary>
    public event Action<SerializerPickerRow?>? Done;
}
