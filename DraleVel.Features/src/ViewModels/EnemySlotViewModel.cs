using System;
using DraleVel.Models;
using DraleVel.Types;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

/// <summary>
/// One of a battle formation's enemy slots, with its enemy and group size editable.
/// The battle form lives on the row, so editing these follows it and falls back to form 1.
/// </summary>
public partial class EnemySlotViewModel : ObservableObject
{
    private readonly BattleRowViewModel _owner;
    private readonly BattleRecord _battle;
    private readonly int _slot;

    /// <summary>
    /// Shown 1-based: slot index 0 is slot 1.
    /// </summary>
    public int SlotNumber => _slot + 1;

    /// <summary>
    /// Slots past the first two; under form 2 they store no group size.
    /// </summary>
    public bool IsExtraSlot => _slot >= 2;

    /// <summary>
    /// Form 2 group sizes exist only for the first two slots.
    /// </summary>
    private bool UsesForm2Data => _owner.IsForm2 && !IsExtraSlot;

    [ObservableProperty] private int _selectedEnemyIndex;
    [ObservableProperty] private int _picAssignment;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaletteA))]
    private bool _isPaletteB;
    [ObservableProperty] private Avalonia.Media.IImage _thumbnail;

    /// <summary>
    /// False only for an extra slot under form 2.
    /// </summary>
    public bool QtyEditable => !IsExtraSlot || !_owner.IsForm2;

    public bool IsPaletteA
    {
        get => !IsPaletteB;
        set => IsPaletteB = !value;
    }

    private string _qtyMinText = "";
    public string QtyMinText
    {
        get => _qtyMinText;
        set
        {
            _qtyMinText = value;
            OnPropertyChanged();
            // Clamped to 0-15, so "20" stores 15. Text that is not a number leaves the record
            // unchanged, and no notice is shown.
            if (int.TryParse(value, out int parsed)) SetQtyMin(Math.Clamp(parsed, 0, 15));
        }
    }

    private string _qtyMaxText = "";
    public string QtyMaxText
    {
        get => _qtyMaxText;
        set
        {
            _qtyMaxText = value;
            OnPropertyChanged();
            if (int.TryParse(value, out int parsed)) SetQtyMax(Math.Clamp(parsed, 0, 15));
        }
    }

    /// <summary>The encounter's lower bound for this slot in the selected form, as currently entered.</summary>
    public int CurrentQtyMin => int.TryParse(QtyMinText, out int n) ? n : 0;

    /// <summary>The encounter's upper bound for this slot in the selected form, as currently entered.</summary>
    public int CurrentQtyMax => int.TryParse(QtyMaxText, out int n) ? n : 0;

    public EnemySlotViewModel(BattleRowViewModel owner, BattleRecord battle, int slot)
    {
        _owner = owner;
        _battle = battle;
        _slot = slot;

        // Fields are set directly so the change handlers below don't fire. That means no
        // write-back and no RefreshGraphics on the owner during construction.
        _selectedEnemyIndex = battle.EnemyIndex[slot];
        _picAssignment = battle.PicAssignment[slot];
        _isPaletteB = battle.PaletteAssignment[slot];

        RefreshQty();
    }

    /// <summary>Reloads this slot's group-size fields from whichever form is selected.</summary>
    public void RefreshQty()
    {
        // The form 2 branch is checked first, because QtyEditable is also true for the first two
        // slots under form 2.
        if (UsesForm2Data)
        {
            _qtyMinText = _battle.Form2QtyMin[_slot].ToString();
            _qtyMaxText = _battle.Form2QtyMax[_slot].ToString();
        }
        else if (QtyEditable)
        {
            _qtyMinText = _battle.Form1QtyMin[_slot].ToString();
            _qtyMaxText = _battle.Form1QtyMax[_slot].ToString();
        }
        else
        {
            // Extra slots have no stored group size; clear the boxes so nothing reads as live.
            _qtyMinText = "";
            _qtyMaxText = "";
        }
        OnPropertyChanged(nameof(QtyMinText));
        OnPropertyChanged(nameof(QtyMaxText));
        // Switching forms changes QtyEditable, so it is raised with the text fields.
        OnPropertyChanged(nameof(QtyEditable));
    }

    private void SetQtyMin(int value)
    {
        // For an extra slot under form 2 neither branch runs, and the value is dropped.
        if (UsesForm2Data) _battle.Form2QtyMin[_slot] = value;
        else if (QtyEditable) _battle.Form1QtyMin[_slot] = value;
    }

    private void SetQtyMax(int value)
    {
        if (UsesForm2Data) _battle.Form2QtyMax[_slot] = value;
        else if (QtyEditable) _battle.Form1QtyMax[_slot] = value;
    }

    /// <summary>
    /// Writes straight through to the record so GetSaveData needs no UI walk. PIC and palette changes
    /// also refresh the row's graphics.
    /// </summary>
    partial void OnSelectedEnemyIndexChanged(int value) => _battle.EnemyIndex[_slot] = (byte)value;
    partial void OnPicAssignmentChanged(int value)
    {
        _battle.PicAssignment[_slot] = value;
        _owner.RefreshGraphics();
    }
    partial void OnIsPaletteBChanged(bool value)
    {
        _battle.PaletteAssignment[_slot] = value;
        _owner.RefreshGraphics();
    }
}

/// <summary>
/// Calls into an extension's interfaces, which are code the host does not ship or vet. Every extension
/// boundary that shapes the shell goes through here and falls back to a safe value.
/// </summary>
internal static class ExtensionSafety
{
    public static string SlotName(IExtensionModule module)
    {
        try
        {
            // A null name or a throwing getter both give an empty name.
            return module.Name ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static string DisplayName(IExtensionModule module, string fallback)
    {
        try
        {
            string n = module.DisplayName;
            // A blank or whitespace name also falls back.
            return string.IsNullOrWhiteSpace(n) ? fallback : n;
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}
