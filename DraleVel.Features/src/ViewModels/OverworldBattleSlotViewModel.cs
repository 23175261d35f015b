/*
 * Edits one slot of an OverworldDomainBattleRecord. The constructor copies the slot's probability,
 * battle id and formation flag out of the record's parallel arrays, and each later change writes
 * back to the same index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;

namespace DraleVel.ViewModels;

public partial class OverworldBattleSlotViewModel : ObservableObject
{
    private readonly OverworldDomainBattleRecord _domain;
    private readonly int _slotIndex;
    private string _probabilityText;

    [ObservableProperty]
    private int _selectedBattleIndex;

    [ObservableProperty]
    private bool _formationFlag;

    public int SlotNumber => _slotIndex + 1;

    public string ProbabilityText
    {
        get => _probabilityText;
        set
        {
            _probabilityText = value;
            OnPropertyChanged();
            // Any text is kept and shown, but only an integer from 0 to 64 reaches the record.
            // Input such as "70" or "abc" leaves the stored probability as it was.
            if (int.TryParse(value, out var parsed) && parsed >= 0 && parsed <= 64)
                _domain.Probabilities[_slotIndex] = parsed;
        }
    }

    public OverworldBattleSlotViewModel(OverworldDomainBattleRecord domain, int slotIndex)
    {
        _domain = domain;
        _slotIndex = slotIndex;
        _probabilityText = domain.Probabilities[slotIndex].ToString();
        _selectedBattleIndex = domain.BattleIds[slotIndex];
        _formationFlag = domain.FormationFlags[slotIndex];
    }

    partial void OnSelectedBattleIndexChanged(int value) => _domain.BattleIds[_slotIndex] = value;
    partial void OnFormationFlagChanged(bool value) => _domain.FormationFlags[_slotIndex] = value;
}
