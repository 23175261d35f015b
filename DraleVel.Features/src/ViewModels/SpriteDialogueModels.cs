/*
 * Holds the display state for a sprite dialogue editor: a roster of sprites, a list of dialogue
 * routines to pick from, and the elements of a routine with their option lists. Each row type
 * takes its values through a primary constructor or getters. Most of those values stay fixed after
 * construction. Only names, descriptions, error state and selections can be set later.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

public sealed partial class SpriteDialogueEditorViewModel
{
    public IRelayCommand Reload { get; }

    public IRelayCommand CreateFromText { get; }

    public IRelayCommand RevertSlot { get; }

    public IRelayCommand AddElement { get; }

    public string DisplayName { get; }

    public string BackgroundColorHex { get; }

    public bool CanEditSettings { get; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool HasError { get; set; }

    public ObservableCollection<SpriteRosterRowViewModel> Sprites { get; }

    public SpriteRosterRowViewModel? SelectedSprite { get; set; }

    public bool IsSelectedSpriteMapped { get; }

    public string UnmappedMessage { get; }

    public ObservableCollection<DialogueRoutineOptionViewModel> RoutineOptions { get; }

    public int SelectedRoutineIndex { get; set; }

    public ObservableCollection<DialogueElementRowViewModel> Elements { get; }

    public DialogueElementRowViewModel? SelectedElement { get; set; }
}

/// <summary>
/// Optional arguments default to an unmodified row with empty status text and no mapped sprite.
/// </summary>
public sealed class SpriteRosterRowViewModel(
    int index,
    string label,
    string detail,
    int dialoguePointers,
    bool isModified = false,
    string statusText = "",
    GameSpriteAssignment? mappedSprite = null) : ObservableObject
{
    public int Index { get; } = index;

    public string Label { get; } = label;

    /// <summary>
    /// Starts true exactly when a mapped sprite is passed in, but can be set afterwards without
    /// changing MappedSprite.
    /// </summary>
    public bool IsMapped { get; set; } = mappedSprite is not null;

    public string Detail { get; } = detail;

    /// <summary>
    /// Built once at construction. It is empty for an unmapped row; otherwise it shows two Yes/No
    /// flags, taken from IsPaladin and then IsNinja.
    /// </summary>
    public string AssetSummary { get; } = mappedSprite is null
        ? string.Empty
        : $"Robed: {(mappedSprite.IsPaladin ? "Yes" : "No")}  Paladin|Bikini|Ninja: {(mappedSprite.IsNinja ? "Yes" : "No")}";

    public bool IsModified { get; } = isModified;

    public string StatusText { get; } = statusText;

    public GameSpriteAssignment? MappedSprite { get; } = mappedSprite;
}

public sealed class DialogueRoutineOptionViewModel(
    string name,
    string description,
    DialogueRoutine routine)
{
    /// <summary>
    /// Name and Description can be rewritten, while the routine the option stands for stays fixed.
    /// </summary>
    public string Name { get; set; } = name;

    public string Description { get; set; } = description;

    public DialogueRoutine Routine { get; } = routine;
}

public sealed class DialogueElementRowViewModel : ObservableObject
{
    public string Marker { get; }

    public bool IsShared { get; }

    public string ValueText { get; }

    public bool IsRawValue { get; }

    public IReadOnlyList<DialogueOptionViewModel> Options { get; }

    public DialogueOptionViewModel? SelectedOption { get; set; }
}

/// <summary>
/// Name is the only member that can change after construction; Value, Role and Scope are fixed, and
/// Scope is empty unless given.
/// </summary>
public sealed class DialogueOptionViewModel(
    string name,
    int value,
    string role,
    string scope = "")
{
    public string Name { get; set; } = name;

    public int Value { get; } = value;

    public string Role { get; } = role;

    public string Scope { get; } = scope;
}
