using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Models;

namespace DraleVel.ViewModels;

/// <summary>
/// The teleport records belonging to the current map, listed by name together with their X/Y —
/// the world map editor's and each local map editor's shared "Teleports" panel. Editing an
/// entry rewrites the record immediately.
/// </summary>
public partial class TeleportsPanelViewModel : ObservableObject
{
    /// <summary>
    /// This is the caller's list. Edits change these records in place rather than copies.
    /// </summary>
    private readonly IReadOnlyList<TeleportRecord> _teleports;
    private readonly Action<TeleportRecord>? _onFollowup;
    private int _selectedMapIndex;

    /// <param name="onFollowup">Invoked for the selected teleport by the follow-up command — the hosting
    /// editor switches to the map the teleport leads to.</param>
    public TeleportsPanelViewModel(IReadOnlyList<TeleportRecord> teleports, IReadOnlyList<string> mapNames, Action<TeleportRecord>? onFollowup = null)
    {
        _teleports = teleports;
        _onFollowup = onFollowup;
        // Names are captured once; renaming a record later does not update this list.
        TeleportNames = teleports.Select(t => t.Name).ToList();
        MapNames = mapNames;

        if (teleports.Count > 0)
        {
            // This goes through the property so OnSelectedTeleportIndexChanged fills the fields.
            // With no records, the index stays -1 and the fields keep "00".
            SelectedTeleportIndex = 0; // adopts the first teleport and fills the columns
        }
    }

    public IReadOnlyList<string> TeleportNames { get; }

    public IReadOnlyList<string> MapNames { get; }

    /// <summary>
    /// -1 means nothing is selected, and SelectedTeleport is then null.
    /// </summary>
    [ObservableProperty] private int _selectedTeleportIndex = -1;
    // Placeholders rather than an empty box when the current map has no records — the page stays
    // readable instead of showing two blank inputs at rest.
    private string _xText = "00";
    private string _yText = "00";

    [RelayCommand(CanExecute = nameof(CanFollowup))]
    private void Followup()
    {
        if (SelectedTeleport is { } teleport)
        {
            _onFollowup?.Invoke(teleport);
        }
    }

    /// <summary>
    /// The command re-checks this only when RefreshFromSelection calls NotifyCanExecuteChanged.
    /// </summary>
    private bool CanFollowup() => _onFollowup is not null && SelectedTeleport is not null;

    public TeleportRecord? SelectedTeleport =>
        SelectedTeleportIndex >= 0 && SelectedTeleportIndex < _teleports.Count
            ? _teleports[SelectedTeleportIndex]
            : null;

    public bool HasDestinationMap => SelectedTeleport?.HasDestinationMap ?? false;

    public string XText
    {
        get => _xText;
        set
        {
            // The text is kept even when it is invalid, so the box shows what the user typed. The
            // record changes only for hex 00 to FF: "1F" sets 31, while "100" or "G1" leave it as
            // it was.
            _xText = value;
            OnPropertyChanged();
            if (SelectedTeleport is { } teleport && TryParseHexByte(value, out int x))
            {
                teleport.X = x;
            }
        }
    }

    public string YText
    {
        get => _yText;
        set
        {
            _yText = value;
            OnPropertyChanged();
            if (SelectedTeleport is { } teleport && TryParseHexByte(value, out int y))
            {
                teleport.Y = y;
            }
        }
    }

    public int SelectedMapIndex
    {
        get => _selectedMapIndex;
        set
        {
            _selectedMapIndex = value;
            OnPropertyChanged();
            // Only a record that has a destination map takes the index. A negative index, such as
            // a cleared combo box, is ignored.
            if (SelectedTeleport is { HasDestinationMap: true } teleport && value >= 0)
            {
                teleport.DestinationMapIndex = value;
            }
        }
    }

    /// <summary>
    /// Points the panel at a teleport record by its index in the panel's list, the same index
    /// <see cref="SelectedTeleportIndex"/> reports back as the user browses. A no-op for an index
    /// already selected or out of range.
    /// </summary>
    public void SelectTeleport(int combinedIndex)
    {
        if (combinedIndex >= 0 && combinedIndex < _teleports.Count && combinedIndex != SelectedTeleportIndex)
        {
            SelectedTeleportIndex = combinedIndex; // adopts the teleport and fills the columns
        }
    }

    // The fields track whatever the panel's teleport record says: fill them on adopt…
    partial void OnSelectedTeleportIndexChanged(int value)
    {
        RefreshFromSelection();
    }

    private void RefreshFromSelection()
    {
        TeleportRecord? teleport = SelectedTeleport;
        // Private backing fields, not the parsing setters — adopting a record must not write it back.
        _xText = (teleport?.X ?? 0).ToString("X2", CultureInfo.InvariantCulture);
        _yText = (teleport?.Y ?? 0).ToString("X2", CultureInfo.InvariantCulture);
        _selectedMapIndex = teleport?.DestinationMapIndex ?? 0;
        OnPropertyChanged(nameof(XText));
        OnPropertyChanged(nameof(YText));
        OnPropertyChanged(nameof(SelectedMapIndex));
        OnPropertyChanged(nameof(SelectedTeleport));
        OnPropertyChanged(nameof(HasDestinationMap));
        FollowupCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Surrounding spaces are accepted, but a "0x" prefix is not. The range check keeps the result
    /// to one byte: "FF" gives 255, and "1FF" fails.
    /// </summary>
    private static bool TryParseHexByte(string text, out int value) =>
        int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) && value is >= 0 and <= 0xFF;
}
