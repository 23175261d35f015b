using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Core;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Teleports panel: a teleport picker, its destination map and the x/y coordinates as raw text.
/// </summary>
public sealed partial class TeleportsPanelViewModel : ObservableObject
{
    /// <summary>
    /// The names are copied into a new list when the panel is created, so later changes to
    /// Teleport.List do not show here.
    /// </summary>
    public IReadOnlyList<string> TeleportNames { get; } =
        [.. Teleport.List.Select(t => t.Name)];

    [ObservableProperty] private int _selectedTeleportIndex;

    /// <summary>
    /// The coordinates are kept as raw text and are not parsed or checked here.
    /// </summary>
    [ObservableProperty] private string _xText = "00";
    [ObservableProperty] private string _yText = "00";

    /// <summary>
    /// Both are computed on every read and raise no change notification of their own.
    /// </summary>
    public bool HasDestinationMap => MapNames.Count > 0;
    public IReadOnlyList<string> MapNames => SixCellEditor.MapNames;

    /// <summary>
    /// Absolute index into <see cref="MapNames"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHiddenDestination))]
    private int _selectedMapIndex;

    /// <summary>
    /// Whether the chosen destination map is the hidden placeholder entry
    /// (<see cref="EncounterMaps.HiddenMapNameIndex"/>).
    /// </summary>
    public bool IsHiddenDestination => SelectedMapIndex == EncounterMaps.HiddenMapNameIndex;
}
