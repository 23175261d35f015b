namespace DraleVel.ViewModels;

using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>One per-character AI selector: a <c>None</c> entry (raw value -1) followed by the valid handlers in ID order.</summary>
public partial class AiSlotViewModel : ObservableObject
{
    private readonly Action<int> _apply;

    public IReadOnlyList<string> Options { get; }

    [ObservableProperty]
    private int _selectedIndex;

    public AiSlotViewModel(IReadOnlyList<string> options, int rawValue, Action<int> apply)
    {
        Options = options;
        _apply = apply;
        // Index 0 is None, and raw value r sits at index r + 1. Setting the field does not call
        // _apply.
        _selectedIndex = rawValue < 0 ? 0 : rawValue + 1;
    }

    /// <summary>
    /// Index 0, or -1 with no selection, writes -1.
    /// </summary>
    partial void OnSelectedIndexChanged(int value) => _apply(value <= 0 ? -1 : value - 1);
}
