/*
 * Wraps one magic record from the ROM as an editable row. Text and combo properties parse input
 * and write it into the MagicRecord, while the out-of-battle range and cure-potion fields write
 * bytes straight into the shared ROM array. The constructor seeds every backing field from the
 * record and ROM without going through the setters, so building a row changes nothing. Changing
 * the effect type, graphic or out-of-battle selection rebuilds the flag chips, the sprite preview
 * or the range texts. Invalid hex input is reported through INotifyDataErrorInfo rather than
 * reverted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class MagicRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    /// <summary>
    /// The ROM image is shared with the caller; the out-of-battle range and cure potion setters
    /// write into it directly at offsets looked up by name.
    /// </summary>
    private readonly byte[] _rom;
    private readonly ProjectData _data;
    private readonly string[] _classNames;
    private readonly IReadOnlyList<string> _ailmentLabels;
    /// <summary>
    /// Holds at most one message per property name; HasErrors stays true while any entry remains.
    /// </summary>
    private readonly Dictionary<string, string> _errorsByProperty = new();
    private string _accuracyText = "";
    private string _damageText = "";

    public MagicRecord Record { get; }
    public string Name => Record.Name;
    public int MagicId => Record.MagicId;
    public bool IsPotion => Record.IsPotion;
    public bool IsCurePotionEntry { get; }

    [ObservableProperty] private int _selectedEffectTypeIndex;
    [ObservableProperty] private int _selectedTargetIndex;

    public string AccuracyText { get => _accuracyText; set => SetHexByteField(ref _accuracyText, value, parsed => Record.Accuracy = parsed); }

    /// <summary>
    /// Computed from Record.EffectType, so it and ShowEffectFlags are re-raised whenever the effect
    /// type selection changes.
    /// </summary>
    public bool ShowDamage => MagicEffectTypes.UsesChecks(Record.EffectType) == 0;
    public bool ShowEffectFlags => !ShowDamage;

    public string DamageText
    {
        get => _damageText;
        // Text that isn't an integer is kept for display but leaves Record.Damage unchanged;
        // numbers are clamped, so 300 stores 255 and -5 stores 0.
        set { _damageText = value; OnPropertyChanged(); if (int.TryParse(value, out var n)) Record.Damage = Math.Clamp(n, 0, 255); }
    }

    [ObservableProperty] private int _selectedGraphicIndex;
    private int _paletteIndexValue;
    [ObservableProperty] private IImage? _graphicImage;

    public ObservableCollection<IBrush> PaletteColors { get; } = new(
        new IBrush[] { Brushes.Transparent, Brushes.Transparent, Brushes.Transparent });

    /// <summary>NES palette index spread across the weapon sprite, exactly as the native tool's palette buttons.</summary>
    public int PaletteIndexValue
    {
        get => _paletteIndexValue;
        set
        {
            // Values outside 0..15 are clamped before reaching the record, so setting 20 stores
            // 15.
            _paletteIndexValue = Math.Clamp(value, 0, 15);
            OnPropertyChanged();
            Record.PaletteIndex = _paletteIndexValue;
            RefreshGraphic();
        }
    }

    /// <summary>For views that rebuild their item template, which resets bound props to defaults.</summary>
    public void RefreshGraphicImage() => RefreshGraphic();

    private void RefreshGraphic()
    {
        // When Decode returns null, the preview image is cleared instead of built.
        var bitmap = WeaponGraphicReader.Decode(_rom, _data, Record.GraphicIndex - 1, Record.PaletteIndex);
        GraphicImage = bitmap == null ? null : BitmapBuilder.CreateBitmap(bitmap, 16, 16);
        // Addition binds tighter than the mask, so the index is (32 + PaletteIndex) & 0x3F; with
        // PaletteIndex 5 the three swatches read entries 37, 21 and 5.
        PaletteColors[0] = ToBrush(NesPalette.Colors[32 + Record.PaletteIndex & 0x3F]);
        PaletteColors[1] = ToBrush(NesPalette.Colors[16 + Record.PaletteIndex & 0x3F]);
        PaletteColors[2] = ToBrush(NesPalette.Colors[Record.PaletteIndex & 0x3F]);
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB value; bits above the low 24 are ignored.
    /// </summary>
    private static Avalonia.Media.SolidColorBrush ToBrush(uint rgb)
        => new(Avalonia.Media.Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)));

    [ObservableProperty] private int _selectedBattleMessageIndex;

    public ObservableCollection<FlagChipViewModel> EffectFlags { get; } = new();
    public ObservableCollection<FlagChipViewModel> ElementFlags { get; } = new();

    public ObservableCollection<ClassEquipChipViewModel> LearnedByFlags { get; } = new();

    private string _byte7Text = "";
    public string Byte7Text { get => _byte7Text; set => SetHexByteField(ref _byte7Text, value, parsed => Record.Byte7 = parsed); }

    /// <summary>
    /// Shared parse-validate-commit for the two hex fields. Unparseable or out-of-range text
    /// drives <see cref="HasErrors"/> instead of silently reverting.
    /// </summary>
    private void SetHexByteField(ref string field, string value, Action<int> apply, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // The raw text is stored and announced even when invalid, so the box keeps what was typed
        // while the error shows.
        field = value;
        OnPropertyChanged(propertyName);
        // Only values 0..255 reach the record; anything else leaves it at its last valid value.
        if (HexNumber.TryParse(value, out var parsed) && parsed >= 0 && parsed <= 0xFF)
        {
            apply(parsed);
            SetError(propertyName!, null);
        }
        else
        {
            SetError(propertyName!, "Must be a hex value ($0-$FF).");
        }
    }

    private void SetError(string propertyName, string? error)
    {
        if (error == null)
        {
            // ErrorsChanged fires only when an error was actually removed, so clearing an already
            // valid field raises nothing.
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
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
    public System.Collections.IEnumerable GetErrors(string? propertyName)
        => propertyName != null && _errorsByProperty.TryGetValue(propertyName, out var e) ? new[] { e } : Array.Empty<string>();

    private string _priceText = "";
    /// <summary>
    /// Same parse-and-clamp rule as DamageText, with an upper bound of 65535.
    /// </summary>
    public string PriceText { get => _priceText; set { _priceText = value; OnPropertyChanged(); if (int.TryParse(value, out var n)) Record.Price = Math.Clamp(n, 0, 65535); } }

    /// <summary>OOB learning combo: 0 = none, 1..20 = slot. -1 = no assignment present in ROM.</summary>
    [ObservableProperty] private int _oobSelectedIndex = -1;
    public int OobComboIndex
    {
        // The combo is shifted by one so combo entry 0 maps to OobSelectedIndex -1; combo entry 3
        // selects slot 2.
        get => OobSelectedIndex + 1;
        set => OobSelectedIndex = value - 1;
    }

    /// <summary>True for slots that have range offsets to edit.</summary>
    public bool OobRangeEditable => OobSelectedIndex >= 0 && MagicOutOfBattleService.Slots[OobSelectedIndex].RangeMinName != null;
    public bool OobRangeMaxEditable => OobRangeEditable;

    /// <summary>
    /// The preset combo applies only to the first three slots (indices 0..2), and only when they
    /// have range offsets.
    /// </summary>
    public bool OobRangeUsesPresetCombo => OobRangeEditable && OobSelectedIndex <= 2;

    private string _oobRangeMinText = "";
    public string OobRangeMinText
    {
        get => _oobRangeMinText;
        set
        {
            _oobRangeMinText = value; OnPropertyChanged();
            // byte.TryParse rejects negatives and values above 255, so such text leaves the ROM
            // byte untouched; nothing is written when the selected slot has no range.
            if (OobRangeEditable && byte.TryParse(value, out var v))
                _rom[_data.RomValues.GetOffset(MagicOutOfBattleService.Slots[OobSelectedIndex].RangeMinName!)] = v;
        }
    }

    private string _oobRangeMaxText = "";
    public string OobRangeMaxText
    {
        get => _oobRangeMaxText;
        set
        {
            _oobRangeMaxText = value; OnPropertyChanged();
            // Mirrors OobRangeMinText but writes the slot's maximum offset.
            if (OobRangeEditable && byte.TryParse(value, out var v))
                _rom[_data.RomValues.GetOffset(MagicOutOfBattleService.Slots[OobSelectedIndex].RangeMaxName!)] = v;
        }
    }

    private void RefreshOobRangeText()
    {
        if (OobRangeEditable)
        {
            var slot = MagicOutOfBattleService.Slots[OobSelectedIndex];
            // Backing fields are set directly rather than through the setters, so refreshing the
            // display never writes back into the ROM.
            _oobRangeMinText = _rom[_data.RomValues.GetOffset(slot.RangeMinName!)].ToString();
            _oobRangeMaxText = _rom[_data.RomValues.GetOffset(slot.RangeMaxName!)].ToString();
        }
        else { _oobRangeMinText = ""; _oobRangeMaxText = ""; }
        OnPropertyChanged(nameof(OobRangeMinText));
        OnPropertyChanged(nameof(OobRangeMaxText));
    }

    private string _curePotionMinText = "";
    public string CurePotionMinText
    {
        get => _curePotionMinText;
        set
        {
            _curePotionMinText = value; OnPropertyChanged();
            // A parsable byte goes straight into the ROM at the MgRangeMinCurep offset; other text
            // is kept only for display.
            if (byte.TryParse(value, out var v)) _rom[_data.RomValues.GetOffset("MgRangeMinCurep")] = v;
        }
    }

    public MagicRowViewModel(MagicRecord record, byte[] rom, ProjectData data, string[] classNames,
        IReadOnlyList<string> ailmentLabels, IReadOnlyList<ClassSprite> classSprites)
    {
        Record = record;
        _rom = rom;
        _data = data;
        _classNames = classNames;
        _ailmentLabels = ailmentLabels;
        // Marks the entry whose MagicId equals the MagicCount value from the ROM values as the
        // cure potion entry.
        IsCurePotionEntry = record.MagicId == data.RomValues.GetCount("MagicCount");

        // Backing fields are assigned instead of properties so the change handlers, which write
        // into the record and ROM, don't run during construction.
        _accuracyText = HexNumber.Format(record.Accuracy);
        _damageText = record.Damage.ToString();
        _byte7Text = HexNumber.Format(record.Byte7);
        _priceText = record.Price.ToString();
        _paletteIndexValue = record.PaletteIndex;
        _selectedGraphicIndex = record.GraphicIndex;
        _selectedBattleMessageIndex = record.BattleMessageIndex;
        // An effect type or target missing from the tables makes FindIndex return -1, which
        // Math.Max turns into the first entry.
        _selectedEffectTypeIndex = Math.Max(0, Array.FindIndex(MagicEffectTypes.All, e => e.Value == record.EffectType));
        _selectedTargetIndex = Math.Max(0, Array.FindIndex(MagicEffectTypes.Targets, t => t.Value == record.Target));

        for (int i = 0; i < MagicEffectTypes.ElementLabels.Length; i++)
        {
            // The loop variable is copied so each chip's callback writes its own element index
            // rather than the value i holds after the loop ends.
            var index = i;
            ElementFlags.Add(new FlagChipViewModel(Abbreviate(MagicEffectTypes.ElementLabels[i]),
                MagicEffectTypes.ElementLabels[i], record.Elements[i], isSet => record.Elements[index] = isSet));
        }

        for (int c = 0; c < classNames.Length; c++)
        {
            var index = c;
            // When there are fewer sprites than class names, the remaining classes reuse the last
            // sprite.
            var sprite = c < classSprites.Count ? classSprites[c] : classSprites[^1];
            LearnedByFlags.Add(new ClassEquipChipViewModel(sprite, record.LearnedBy[c], isSet => record.LearnedBy[index] = isSet));
        }

        RebuildEffectFlags();
        RefreshGraphic();
        // Set through the backing field so Assign isn't called; potions never get an out-of-battle
        // slot and show -1.
        _oobSelectedIndex = record.IsPotion ? -1 : MagicOutOfBattleService.FindAssignedSlot(rom, data, record.MagicId);
        RefreshOobRangeText();
        // Only the cure potion row loads its extra range byte.
        if (IsCurePotionEntry)
            _curePotionMinText = rom[_data.RomValues.GetOffset("MgRangeMinCurep")].ToString();
    }

    private void RebuildEffectFlags()
    {
        EffectFlags.Clear();
        // The UsesChecks result picks the grid: 0 hides it, 2 prefixes labels with "Cures ", 3
        // uses element labels, and any other value uses ailment labels.
        var checks = MagicEffectTypes.UsesChecks(Record.EffectType);
        if (checks == 0) return;  // Damage mode: no flag grid

        var cure = checks == 2 ? "Cures " : "";
        var pool = checks == 3 ? MagicEffectTypes.ElementLabels : _ailmentLabels.ToArray();
        // Always eight chips; positions beyond the label pool are named by index, from "Effect 0"
        // to "Effect 7".
        for (int i = 0; i < 8; i++)
        {
            var index = i;
            var label = i < pool.Length ? pool[i] : $"Effect {i}";
            var full = cure + label;
            EffectFlags.Add(new FlagChipViewModel(Abbreviate(full), full, Record.EffectFlags[i], isSet => Record.EffectFlags[index] = isSet));
        }
        FlagChipGroup.Configure(EffectFlags);
    }

    /// <summary>
    /// Chip captions keep the first six characters, so an eight-letter name shows only its first
    /// six letters.
    /// </summary>
    private static string Abbreviate(string name) => name.Length > 6 ? name[..6] : name;

    partial void OnSelectedEffectTypeIndexChanged(int value)
    {
        // The record is updated first because ShowDamage and RebuildEffectFlags both read
        // Record.EffectType.
        Record.EffectType = MagicEffectTypes.All[value].Value;
        OnPropertyChanged(nameof(ShowDamage));
        OnPropertyChanged(nameof(ShowEffectFlags));
        RebuildEffectFlags();
    }

    partial void OnSelectedTargetIndexChanged(int value) => Record.Target = MagicEffectTypes.Targets[value].Value;
    partial void OnSelectedGraphicIndexChanged(int value) { Record.GraphicIndex = value; RefreshGraphic(); }
    partial void OnSelectedBattleMessageIndexChanged(int value) => Record.BattleMessageIndex = value;

    partial void OnOobSelectedIndexChanged(int value)
    {
        // Writes the slot assignment into the ROM, then re-raises the combo and range properties
        // derived from OobSelectedIndex and reloads the range texts for the new slot.
        MagicOutOfBattleService.Assign(_rom, _data, MagicId, value);
        OnPropertyChanged(nameof(OobComboIndex));
        OnPropertyChanged(nameof(OobRangeEditable));
        OnPropertyChanged(nameof(OobRangeMaxEditable));
        OnPropertyChanged(nameof(OobRangeUsesPresetCombo));
        RefreshOobRangeText();
    }
}
