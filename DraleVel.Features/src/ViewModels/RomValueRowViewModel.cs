using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Types;
using System.CodeDom.Compiler;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of the ROM values grid. A Value cell that won't parse keeps the typed
/// text and hands the error to the grid instead of storing it.
/// </summary>
public class RomValueRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    private readonly RomValue _romValue;
    private string _displayNameText;
    private string _descriptionText;
    private string _valueText;

    /// <summary>The record this row edits.</summary>
    public RomValue Record => _romValue;

    public string Name => _romValue.Name;
    public string GroupDisplay => _romValue.Group;
    public string KindDisplay => _romValue.Kind.ToString();

    public string DisplayNameText
    {
        get => _displayNameText;
        set
        {
            _displayNameText = value;
            OnPropertyChanged();
            // The record is updated on every keystroke with no validation; any text is accepted.
            _romValue.DisplayName = value;
        }
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set
        {
            _descriptionText = value;
            OnPropertyChanged();
            _romValue.Description = value;
        }
    }

    public string ValueText
    {
        get => _valueText;
        // Unparseable text stays in the cell, while the record keeps the last value that parsed.
        set => SetTextField(ref _valueText, value, parsed => _romValue.Value = parsed);
    }

    private bool IsHex => _romValue.Kind == RomValueKind.Offset;

    /// <summary>Parses to an <see cref="int"/> under this row's radix - a hex field takes a signed "-3FF0" as well as a bare "20010".</summary>
    private bool TryParseValue(string text, out int value)
    {
        if (!IsHex)
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        return HexNumber.TryParse(text, out value);
    }

    /// <summary>
    /// Formats a value the same way its cell binds - a hex value goes through <see cref="HexNumber.Format"/> so a
    /// negative like -1 doesn't come out as "FFFFFFFF" (which wouldn't round-trip through
    /// <see cref="HexNumber.TryParse"/>).
    /// </summary>
    public static string FormatValue(int value, RomValueKind kind) => kind == RomValueKind.Offset
        ? HexNumber.Format(value)
        : value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes the cell's own text back first - the caret keeps whatever was typed -
    /// and stores it only when it reads as a number. One that doesn't is reported
    /// as an error.
    /// </summary>
    private void SetTextField(ref string? field, string value, Action<int> apply,
        [CallerMemberName] string? propertyName = null)
    {
        field = value;
        // Change is raised before parsing so the binding shows the typed text even when it fails.
        OnPropertyChanged(propertyName);
        if (TryParseValue(value, out var parsed))
        {
            apply(parsed);
            // A successful parse clears any earlier error for this property.
            SetError(propertyName, null);
        }
        else
            SetError(propertyName,
                IsHex
                    ? "Must be a hex number, e.g. 20010 or -3FF0."
                    : "Must be a whole number.");
    }

    // ----- INotifyDataErrorInfo -------------------------------------------

    private readonly Dictionary<string, string> _errorsByProperty = new();

    public RomValueRowViewModel(RomValue romValue)
    {
        _romValue = romValue;
        _displayNameText = romValue.DisplayName;
        _descriptionText = romValue.Description;
        // The starting text uses the same formatter as the cell, so an untouched cell always
        // parses back to the stored value.
        _valueText = FormatValue(romValue.Value, romValue.Kind);
    }

    private void SetError(string? propertyName, string? error)
    {
        if (error == null)
        {
            // ErrorsChanged fires only if an error was actually removed, so valid edits on a clean
            // row raise no event.
            if (_errorsByProperty.Remove(propertyName!))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName!));
        }
        else
        {
            // Only the latest error per property is kept; a new one replaces the old.
            _errorsByProperty[propertyName!] = error;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName!));
        }
    }

    public bool HasErrors => _errorsByProperty.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Row-level (null) queries always get an empty list. Errors are reported only per property.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName) =>
        propertyName == null || !_errorsByProperty.TryGetValue(propertyName, out var error)
            ? []
            : new[] { error };
}
