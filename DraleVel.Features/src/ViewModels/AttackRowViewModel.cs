/*
 * Wraps one AttackRecord as an editable grid row and writes each edit straight back into that
 * record. Accuracy (hex) and damage (decimal) are kept as the raw text the user typed. Each set
 * parses that text: on success the value is clamped to 0–255 and stored, and on failure an error
 * is raised through INotifyDataErrorInfo. Element and ailment chips write into the record's
 * boolean arrays through callbacks that capture each index. IsDamageEffect has no field of its own
 * and is always the inverse of IsAilmentEffect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using DraleVel.Models;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels;

public partial class AttackRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    private readonly AttackRecord _attack;

    /// <summary>
    /// These hold exactly what was typed, which may not parse; the record keeps the last value that
    /// did.
    /// </summary>
    private string _accuracyText;
    private string _damageText;

    public AttackRecord Record => _attack;
    public string Name => _attack.Name;

    public ObservableCollection<FlagChipViewModel> ElementFlags { get; } = new();
    public ObservableCollection<FlagChipViewModel> AilmentFlags { get; } = new();

    [ObservableProperty]
    private bool _targetsWholeParty;

    /// <summary>
    /// NotifyPropertyChangedFor raises IsDamageEffect's change as well, so controls bound to either
    /// flag stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDamageEffect))]
    private bool _isAilmentEffect;

    public string AccuracyText
    {
        get => _accuracyText;
        set => SetHexField(ref _accuracyText, value, parsed => _attack.Accuracy = parsed);
    }

    public bool IsDamageEffect
    {
        get => !IsAilmentEffect;
        set => IsAilmentEffect = !value;
    }

    public string DamageText
    {
        get => _damageText;
        set => SetTextField(ref _damageText, value, parsed => _attack.Damage = parsed);
    }

    public AttackRowViewModel(AttackRecord attack, IReadOnlyList<string> ailmentLabels)
    {
        _attack = attack;
        // "X2" gives two uppercase hex digits, e.g. 10 shows as "0A".
        _accuracyText = attack.Accuracy.ToString("X2");
        _damageText = attack.Damage.ToString();
        // Backing fields are set directly so the generated change handlers do not run during
        // construction.
        _targetsWholeParty = attack.TargetsWholeParty;
        _isAilmentEffect = attack.IsAilmentEffect;

        // The loop length comes from FF1Elements.DefaultElements, so attack.Elements must have at
        // least that many entries.
        for (var i = 0; i < FF1Elements.DefaultElements.Length; i++)
        {
            // A for loop shares one variable across iterations, so each closure needs its own copy
            // or every chip would write the last slot.
            var index = i;
            var element = FF1Elements.DefaultElements[i];
            ElementFlags.Add(new FlagChipViewModel(Abbreviate(element), element, attack.Elements[i],
                isSet => attack.Elements[index] = isSet));
        }

        for (var i = 0; i < attack.Ailments.Length; i++)
        {
            var index = i;
            // Ailments without a supplied label get a fallback such as "Ailment 5".
            var label = i < ailmentLabels.Count ? ailmentLabels[i] : $"Ailment {i}";
            AilmentFlags.Add(new FlagChipViewModel(Abbreviate(label), label, attack.Ailments[i],
                isSet => attack.Ailments[index] = isSet));
        }
    }

    partial void OnTargetsWholePartyChanged(bool value) => _attack.TargetsWholeParty = value;

    partial void OnIsAilmentEffectChanged(bool value) => _attack.IsAilmentEffect = value;

    /// <summary>
    /// Shortens long names to four characters, e.g. "Lightning" becomes "Ligh"; shorter names pass
    /// unchanged.
    /// </summary>
    private static string Abbreviate(string name) => name.Length <= 4 ? name : name.Substring(0, 4);

    private void SetHexField(ref string field, string value, Action<int> apply,
        [CallerMemberName] string? propertyName = null)
    {
        // The text is stored and announced before parsing so invalid input stays visible with its
        // error.
        field = value;
        OnPropertyChanged(propertyName);

        if (int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
        {
            // Out-of-range input is clamped but the text is left as typed, e.g. "1FF" parses to
            // 511 and stores 255.
            apply(Math.Clamp(parsed, 0, 0xFF));
            SetError(propertyName!, null);
        }
        else
        {
            SetError(propertyName!, "Must be a hex value (0-FF).");
        }
    }

    private void SetTextField(ref string field, string value, Action<int> apply,
        [CallerMemberName] string? propertyName = null)
    {
        field = value;
        OnPropertyChanged(propertyName);

        // Parses decimal in the current culture; "-5" stores 0 and "300" stores 255.
        if (int.TryParse(value, out var parsed))
        {
            apply(Math.Clamp(parsed, 0, 0xFF));
            SetError(propertyName!, null);
        }
        else
        {
            SetError(propertyName!, "Must be a whole number.");
        }
    }

    /// <summary>
    /// Holds at most one message per property; a new error replaces the old one.
    /// </summary>
    private readonly Dictionary<string, string> _errorsByProperty = new();

    public bool HasErrors => _errorsByProperty.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public System.Collections.IEnumerable GetErrors(string? propertyName) =>
        propertyName is not null && _errorsByProperty.TryGetValue(propertyName, out var error)
            ? new[] { error }
            : Array.Empty<string>();

    private void SetError(string propertyName, string? error)
    {
        if (error is null)
        {
            // ErrorsChanged is raised only when an error was actually cleared.
            if (_errorsByProperty.Remove(propertyName))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }
        else
        {
            _errorsByProperty[propertyName] = error;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
