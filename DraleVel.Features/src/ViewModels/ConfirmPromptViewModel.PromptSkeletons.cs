/*
 * Declares bindable state for three modal prompts: a yes/no confirmation, a module chooser whose
 * rows each offer a list of candidates, and a settings editor whose rows are flagged as holding a
 * boolean or a text value. Each prompt has an IsVisible flag and its own commands. Properties
 * marked ObservableProperty get change notification from code the toolkit generates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public sealed partial class ConfirmPromptViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsVisible { get; set; }
    /// <summary>
    /// Title and Message start as empty strings, never null.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; set; } = "";
    [ObservableProperty]
    public partial string Message { get; set; } = "";
    /// <summary>
    /// The setter is private, so only this class can assign the command, and it may stay null.
    /// </summary>
    public IRelayCommand? YesCommand { get; private set; }
    [ObservableProperty]
    public partial bool DefaultsToNo { get; set; } = true;
    public IRelayCommand? NoCommand { get; private set; }
}

public sealed partial class EditorModulePromptViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsVisible { get; set; }
    [ObservableProperty]
    public partial string Notice { get; set; } = "";
    /// <summary>
    /// The property is get-only, so it keeps its value from construction even when Notice later
    /// changes.
    /// </summary>
    public bool HasNotice { get; }
    public ObservableCollection<EditorModuleRowViewModel> Rows { get; }
    public IRelayCommand SelectCommand { get; }
    public IRelayCommand CancelCommand { get; }
}

public sealed partial class EditorSettingsPromptViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool IsVisible { get; set; }
    [ObservableProperty]
    public partial string Title { get; set; } = "";
    public ObservableCollection<EditorSettingRowViewModel> Rows { get; }
    public IRelayCommand CommitCommand { get; }
    public IRelayCommand CancelCommand { get; }
}

public sealed partial class EditorSettingRowViewModel : ObservableObject
{
    public string Key { get; }
    /// <summary>
    /// Both type flags are fixed at construction, but every row still carries a BoolValue and a
    /// TextValue slot.
    /// </summary>
    public bool IsBool { get; }
    [ObservableProperty]
    public partial bool BoolValue { get; set; }
    public bool IsText { get; }
    [ObservableProperty]
    public partial string TextValue { get; set; } = "";
    public bool CanReset { get; }
    /// <summary>
    /// The command is nullable and get-only, so a row may be built without one.
    /// </summary>
    public IRelayCommand? ResetCommand { get; }
    public string ResetTooltip { get; }
}

public sealed partial class EditorModuleRowViewModel : ObservableObject
{
    public string Name { get; }
    public string Status { get; }
    public string DisplayName { get; }
    public string Level { get; }
    public string Source { get; }
    public IReadOnlyList<EditorModuleCandidate> Candidates { get; }
    /// <summary>
    /// This is fixed at construction, while SelectedCandidate can change and may be null.
    /// </summary>
    public bool HasMultipleCandidates { get; }
    [ObservableProperty]
    public partial EditorModuleCandidate? SelectedCandidate { get; set; }
}
