/*
 * Wraps one EnemyRecord so each stat, flag and AI choice can be edited and is written straight
 * back to the record. Text boxes keep their own strings and are parsed on every set; valid input
 * goes to the record and invalid input only raises a notice through INotifyDataErrorInfo. Flag
 * chips write into the record's bool arrays through callbacks. The AI card maps a combo index,
 * where 0 means none, onto the shared AI list and rebuilds its slot collections whenever that
 * choice changes. The constructor seeds the text fields, then the chips, then the AI panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DraleVel.ViewModels;

/// <summary>One enemy as a cell: name shown once above, all its stats editable.</summary>
public partial class EnemyRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    /// <summary>
    /// Shared with other rows. Rate and slot edits change these AiRecord objects in place, so every
    /// row whose AiIndex points at the same entry sees the change.
    /// </summary>
    private readonly List<AiRecord> _aiRecords;
    private readonly IReadOnlyList<string> _spellOptions;
    private readonly IReadOnlyList<string> _abilityOptions;

    public EnemyRecord Record { get; }

    public string Name => Record.Name;

    /// <summary>Whether the byte-15 chart reads as eight ailment flags (FF1) or a hex value (FF2).</summary>
    public bool Byte15AsFlags { get; private set; }

    /// <summary>The normalized Attributes name for byte 15. Empty when no Attributes data has the game,
    /// which collapses the column out of the view.</summary>
    public string Byte15Name { get; private set; }

    /// <summary>
    /// Backing text is kept apart from the record so an invalid entry stays on screen while the
    /// record keeps its last valid value.
    /// </summary>
    private string _expText = "";
    private string _goldText = "";
    private string _hpText = "";
    private string _moraleText = "";
    private string _agilityText = "";
    private string _defenseText = "";
    private string _hitsText = "";
    private string _hitPercentText = "";
    private string _strengthText = "";
    private string _criticalText = "";
    private string _magicDefenseText = "";
    private string _byte15HexText = "";

    /// <summary>
    /// Word-sized stats clamp to 0-65535: typing "70000" stores 65535 but leaves "70000" in the
    /// box.
    /// </summary>
    public string ExpText { get => _expText; set => SetTextField(ref _expText, value, ushort.MaxValue, x => Record.Exp = x); }
    public string GoldText { get => _goldText; set => SetTextField(ref _goldText, value, ushort.MaxValue, x => Record.Gold = x); }
    public string HpText { get => _hpText; set => SetTextField(ref _hpText, value, ushort.MaxValue, x => Record.Hp = x); }
    public string MoraleText { get => _moraleText; set => SetTextField(ref _moraleText, value, byte.MaxValue, x => Record.Morale = x); }
    public string AgilityText { get => _agilityText; set => SetTextField(ref _agilityText, value, byte.MaxValue, x => Record.Agility = x); }
    public string DefenseText { get => _defenseText; set => SetTextField(ref _defenseText, value, byte.MaxValue, x => Record.Defense = x); }
    public string HitsText { get => _hitsText; set => SetTextField(ref _hitsText, value, byte.MaxValue, x => Record.Hits = x); }
    public string HitPercentText { get => _hitPercentText; set => SetTextField(ref _hitPercentText, value, byte.MaxValue, x => Record.HitPercent = x); }
    public string StrengthText { get => _strengthText; set => SetTextField(ref _strengthText, value, byte.MaxValue, x => Record.Strength = x); }
    public string CriticalText { get => _criticalText; set => SetTextField(ref _criticalText, value, byte.MaxValue, x => Record.Critical = x); }
    public string MagicDefenseText { get => _magicDefenseText; set => SetTextField(ref _magicDefenseText, value, byte.MaxValue, x => Record.MagicDefense = x); }
    /// <summary>
    /// The cast cannot truncate, because SetHexField only applies values from 0 to 0xFF.
    /// </summary>
    public string Byte15HexText { get => _byte15HexText; set => SetHexField(ref _byte15HexText, value, x => Record.Byte15 = (byte)x); }

    /// <summary>
    /// Only Byte15Flags is ever rebuilt, by BuildByte15. The other groups are filled once in the
    /// constructor.
    /// </summary>
    public ObservableCollection<FlagChipViewModel> Byte15Flags { get; } = [];
    public ObservableCollection<FlagChipViewModel> EffFlags { get; } = [];
    public ObservableCollection<FlagChipViewModel> CategoryFlags { get; } = [];
    public ObservableCollection<FlagChipViewModel> WeaknessFlags { get; } = [];
    public ObservableCollection<FlagChipViewModel> ResistFlags { get; } = [];

    public EnemyRowViewModel(
        EnemyRecord record,
        List<AiRecord> aiRecords,
        IReadOnlyList<string> categoryLabels,
        IReadOnlyList<string> ailmentLabels,
        IReadOnlyList<string> spellOptions,
        IReadOnlyList<string> abilityOptions,
        bool byte15AsFlags,
        string byte15Name)
    {
        Record = record;
        _aiRecords = aiRecords;
        _spellOptions = spellOptions;
        _abilityOptions = abilityOptions;
        Byte15AsFlags = byte15AsFlags;
        Byte15Name = byte15Name;

        // The backing fields are assigned directly rather than through the setters, so
        // construction does no parsing, raises no change events and sets no errors.
        _expText = record.Exp.ToString();
        _goldText = record.Gold.ToString();
        _hpText = record.Hp.ToString();
        _moraleText = record.Morale.ToString();
        _agilityText = record.Agility.ToString();
        _defenseText = record.Defense.ToString();
        _hitsText = record.Hits.ToString();
        _hitPercentText = record.HitPercent.ToString();
        _strengthText = record.Strength.ToString();
        _criticalText = record.Critical.ToString();
        _magicDefenseText = record.MagicDefense.ToString();
        // The combo puts "none" first, so AiIndex -1 maps to 0 and AiIndex 3 maps to 4. Setting
        // the field directly skips OnSelectedAiComboIndexChanged; RebuildAiPanel is called
        // explicitly at the end instead.
        _selectedAiComboIndex = record.AiIndex < 0 ? 0 : record.AiIndex + 1;

        BuildByte15();
        BuildFlagGroup(EffFlags, ailmentLabels, record.EffectivenessFlags);
        BuildFlagGroup(CategoryFlags, categoryLabels, record.CategoryFlags);
        // Weakness and resist share the element labels. The number of chips follows each backing
        // array's length, not the label count.
        BuildFlagGroup(WeaknessFlags, FF1Elements.DefaultElements, record.WeaknessFlags);
        BuildFlagGroup(ResistFlags, FF1Elements.DefaultElements, record.ResistFlags);

        RebuildAiPanel();
    }

    /// <summary>
    /// Re-reads the byte-15 column settings: the eight-flag chips or a hex value, and the column name.
    /// Cells rebuild when this changes, so a cell compiled before the game loaded reads correctly.
    /// </summary>
    public void ApplyByte15Settings(bool asFlags, string name)
    {
        // The chips are rebuilt only when the mode actually flips. A rebuild also resets the hex
        // text from the record.
        if (asFlags != Byte15AsFlags)
        {
            Byte15AsFlags = asFlags;
            BuildByte15();
            OnPropertyChanged(nameof(Byte15AsFlags));
        }
        if (name != Byte15Name)
        {
            Byte15Name = name;
            OnPropertyChanged(nameof(Byte15Name));
        }
    }

    private void BuildByte15()
    {
        // In hex mode the collection is left empty. The hex text is always regenerated, for
        // example Byte15 = 10 gives "$0A", and any error is cleared because the text now matches
        // the record again.
        Byte15Flags.Clear();
        _byte15HexText = $"${Record.Byte15:X2}";
        OnPropertyChanged(nameof(Byte15HexText));
        SetError(nameof(Byte15HexText), null);

        if (!Byte15AsFlags)
            return;

        bool[] flags = RomBinary.GetByteFlags(Record.Byte15);
        // C# for-loops capture one shared variable, so index is copied each iteration. Without the
        // copy, every chip would toggle the bit at the final loop value.
        for (int i = 0; i < FF1Elements.DefaultElements.Length; i++)
        {
            int index = i;
            string element = FF1Elements.DefaultElements[i];
            Byte15Flags.Add(new FlagChipViewModel(Abbreviate(element), element, flags[index], isSet =>
            {
                // Re-reads Byte15 at toggle time instead of reusing the flags snapshot, so toggles
                // made on other chips since the build are kept.
                bool[] current = RomBinary.GetByteFlags(Record.Byte15);
                current[index] = isSet;
                Record.Byte15 = RomBinary.SetByteFlags(current);
            }));
        }
    }

    /// <summary>
    /// Each chip writes into the record's array itself. Extra flags beyond the labels get a generic
    /// name: with 8 flags and 6 labels, the last two read "Flag 6" and "Flag 7".
    /// </summary>
    private static void BuildFlagGroup(ObservableCollection<FlagChipViewModel> target, IReadOnlyList<string> labels, bool[] backing)
    {
        for (int i = 0; i < backing.Length; i++)
        {
            int index = i;
            string name = i < labels.Count ? labels[i] : $"Flag {i}";
            target.Add(new FlagChipViewModel(Abbreviate(name), name, backing[index], isSet => backing[index] = isSet));
        }
    }

    /// <summary>
    /// Keeps the first four characters for the chip face, so "Lightning" becomes "Ligh". The full
    /// name is passed to the chip separately.
    /// </summary>
    private static string Abbreviate(string name) => name.Length > 4 ? name[..4] : name;

    // --- AI card ---

    private AiRecord _currentAi;
    [ObservableProperty] private int _selectedAiComboIndex;

    public bool HasAi => SelectedAiComboIndex > 0;
    /// <summary>
    /// Upper bound enforced by SetRateField. Rates outside 0-128 are rejected, not clamped.
    /// </summary>
    public const int MaxRate = 128;

    public ObservableCollection<AiSlotViewModel> MagicSlots { get; } = [];
    public ObservableCollection<AiSlotViewModel> AbilitySlots { get; } = [];

    private string _magicRateText = "";
    private string _abilityRateText = "";
    /// <summary>
    /// The target AI is whatever _currentAi holds when the value is set, and it changes on every
    /// RebuildAiPanel.
    /// </summary>
    public string MagicRateText { get => _magicRateText; set => SetRateField(ref _magicRateText, value, x => _currentAi.MagicRate = x); }
    public string AbilityRateText { get => _abilityRateText; set => SetRateField(ref _abilityRateText, value, x => _currentAi.AbilityRate = x); }

    partial void OnSelectedAiComboIndexChanged(int value)
    {
        // Inverse of the constructor's mapping: 0 becomes -1 and 5 becomes 4.
        Record.AiIndex = value <= 0 ? -1 : value - 1;
        RebuildAiPanel();
    }

    private void RebuildAiPanel()
    {
        // Combo index minus one selects the entry in the shared list.
        _currentAi = HasAi ? _aiRecords[SelectedAiComboIndex - 1] : null;

        // With no AI the rate boxes show empty text. Their errors are cleared so a notice left
        // over from the previous AI does not linger.
        _magicRateText = _currentAi?.MagicRate.ToString() ?? "";
        _abilityRateText = _currentAi?.AbilityRate.ToString() ?? "";
        OnPropertyChanged(nameof(MagicRateText));
        OnPropertyChanged(nameof(AbilityRateText));
        SetError(nameof(MagicRateText), null);
        SetError(nameof(AbilityRateText), null);

        MagicSlots.Clear();
        // Eight magic slots and four ability slots are always created, holding -1 when there is no
        // AI. Their callbacks check _currentAi when they run, not when they are built.
        for (int i = 0; i < 8; i++)
        {
            int index = i;
            int value = _currentAi?.Magic[index] ?? -1;
            MagicSlots.Add(new AiSlotViewModel(_spellOptions, value, v => { if (_currentAi != null) _currentAi.Magic[index] = v; }));
        }

        AbilitySlots.Clear();
        for (int i = 0; i < 4; i++)
        {
            int index = i;
            int value = _currentAi?.Ability[index] ?? -1;
            AbilitySlots.Add(new AiSlotViewModel(_abilityOptions, value, v => { if (_currentAi != null) _currentAi.Ability[index] = v; }));
        }

        // HasAi is derived from the combo index and raises no event of its own, so it is notified
        // by hand after the collections are rebuilt.
        OnPropertyChanged(nameof(HasAi));
    }

    // --- Validation ---

    private readonly Dictionary<string, string> _errorsByProperty = [];

    /// <summary>
    /// Tracks an edited text field, re-pushed on every keystroke. A blank or non-number field is not
    /// committed to the record; it shows the notice instead until the text becomes valid.
    /// </summary>
    private void SetTextField(ref string field, string value, int max, Action<int> apply, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // The text is stored and announced before parsing, so the box keeps exactly what was typed
        // even when it is not a number.
        field = value;
        OnPropertyChanged(propertyName);

        if (int.TryParse(value, out int parsed))
        {
            // Out-of-range numbers clamp instead of erroring, so "-5" stores 0 and "300" stores
            // 255 on a byte field. The text itself is not rewritten.
            apply(Math.Clamp(parsed, 0, max));
            SetError(propertyName, null);
        }
        else
        {
            // The record keeps its previous value until the text parses again.
            SetError(propertyName, "Must be a whole number.");
        }
    }

    // Same re-bind-and-validate shape as SetTextField, plus one extra gate: hex values are 8-bit (0-FF).
    private void SetHexField(ref string field, string value, Action<int> apply, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        field = value;
        OnPropertyChanged(propertyName);

        // Parsing goes through HexNumber. Any result outside 0 to 0xFF is treated like unparsable
        // input.
        if (HexNumber.TryParse(value, out int parsed) && parsed >= 0 && parsed <= 0xFF)
        {
            apply(parsed);
            SetError(propertyName, null);
        }
        else
        {
            SetError(propertyName, "Must be a hex value, $00-$FF.");
        }
    }

    private void SetRateField(ref string field, string value, Action<int> apply, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        field = value;
        OnPropertyChanged(propertyName);

        // Unlike SetTextField, this rejects out-of-range input: "200" sets the notice and leaves
        // the AI's rate unchanged.
        if (int.TryParse(value, out int parsed) && parsed is >= 0 and <= MaxRate)
        {
            if (_currentAi != null) apply(parsed);
            SetError(propertyName, null);
        }
        else
        {
            SetError(propertyName, $"Must be a whole number, 0-{MaxRate}.");
        }
    }

    /// <summary>
    /// Clearing raises ErrorsChanged only if a notice was actually present. Setting a notice always
    /// raises it, even when the message is the same.
    /// </summary>
    private void SetError(string propertyName, string error)
    {
        if (error == null)
        {
            if (_errorsByProperty.Remove(propertyName))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        else
        {
            _errorsByProperty[propertyName] = error;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }

    public bool HasErrors => _errorsByProperty.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    public System.Collections.IEnumerable GetErrors(string propertyName)
    {
        // Each property holds at most one message. A null or unknown name yields an empty list.
        if (propertyName != null && _errorsByProperty.TryGetValue(propertyName, out string error))
            return new[] { error };
        return Array.Empty<string>();
    }
}
