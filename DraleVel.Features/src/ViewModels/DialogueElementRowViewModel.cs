/*
 * Shows and edits the stored value of one dialogue marker for one sprite. The constructor reads
 * the current value from the ROM through SpriteDialogueRom. It then picks an editor type from the
 * marker's definition. A raw source gets a hex or decimal text box, validated through
 * INotifyDataErrorInfo. Any other source gets a list of options. Each accepted edit, whether a
 * valid text value or a chosen option, is written straight back into the shared ROM byte array.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using static DraleVel.Services.DialogueMarkerRegistry;

namespace DraleVel.ViewModels;

/// <summary>
/// One row of a sprite dialogue table: the value of one dialogue marker.
/// </summary>
public partial class DialogueElementRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    private readonly byte[] _rom;
    private readonly ProjectData _data;
    private readonly DialogueElement _element;
    private readonly int _bankAddr;
    private readonly int _spriteIndex;
    private readonly DialogueMarkerDefinition _definition;
    /// <summary>
    /// Maps a property name to its single error message. Only ValueText ever gets an entry.
    /// </summary>
    private readonly Dictionary<string, string> _errorsByProperty = [];

    private string _comment;
    private string _valueText = "";

    public string Marker => _element.Marker;

    /// <summary>True for a shared marker value.</summary>
    public bool IsShared { get; }

    /// <summary>True for a value edited as free text.</summary>
    public bool IsRawValue { get; }

    /// <summary>The values for the combo box, or empty for a raw value.</summary>
    public IReadOnlyList<DialogueOptionViewModel> Options { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOption))]
    private int _selectedOptionIndex;

    public DialogueOptionViewModel? SelectedOption
    {
        // The result is null when the index is -1, which means the stored value matched no option.
        get => SelectedOptionIndex >= 0 && SelectedOptionIndex < Options.Count
            ? Options[SelectedOptionIndex]
            : null;
        set
        {
            // A null selection from the view is ignored, so the index and the ROM keep their
            // current value.
            if (value == null)
            {
                return;
            }

            for (int i = 0; i < Options.Count; i++)
            {
                // DialogueOptionViewModel is a record, so this comparison uses its Name and Value,
                // not the object's identity.
                if (Options[i] != value)
                {
                    continue;
                }

                SelectedOptionIndex = i;
                break;
            }
        }
    }

    /// <summary>True when the stored value is not among the known values.</summary>
    public bool HasUnrecognizedValue => !IsRawValue && SelectedOptionIndex < 0;

    /// <summary>The stored value, editable as free text for a raw value.</summary>
    public string ValueText
    {
        get => _valueText;
        set => SetValueText(value);
    }

    public string Comment
    {
        get => _comment;
        set
        {
            _comment = value;
            OnPropertyChanged();
            // The comment is written through to the element right away, with no validation.
            _element.Comment = value;
        }
    }

    public DialogueElementRowViewModel(byte[] rom, ProjectData data, DialogueElement element, int bankAddr, int spriteIndex)
    {
        _rom = rom;
        _data = data;
        _element = element;
        _bankAddr = bankAddr;
        _spriteIndex = spriteIndex;
        _comment = element.Comment;

        _definition = DialogueMarkerRegistry.Markers[element.Marker];
        // Only markers whose names begin with a lowercase "hc", compared ordinally, count as
        // shared.
        IsShared = element.Marker.StartsWith("hc", StringComparison.Ordinal);
        IsRawValue = _definition.Source is DialogueOptionSource.RawHex or DialogueOptionSource.RawDecimal;

        int currentValue = SpriteDialogueRom.GetElementValue(rom, data, element, bankAddr, spriteIndex);
        if (IsRawValue)
        {
            Options = [];
            // A RawHex source shows two hex digits (26 becomes "1A"). A RawDecimal source shows
            // decimal ("26"). SetValueText parses each back the same way.
            _valueText = _definition.Source == DialogueOptionSource.RawHex
                ? currentValue.ToString("X2")
                : currentValue.ToString();
            return;
        }

        List<DialogueOptionViewModel> options = [.. GetOptions(element.Marker, rom, data)
            .Select(o => new DialogueOptionViewModel(o.Label, o.Value))];
        Options = options;
        // FindIndex returns -1 when no option holds the stored value, which makes
        // HasUnrecognizedValue true. The field is set directly so the change hook does not run,
        // and nothing is written back to the ROM while the row is being built.
        _selectedOptionIndex = options.FindIndex(o => o.Value == currentValue);
    }

    private void SetValueText(string value)
    {
        // The text is stored and announced even when it is invalid, so the box keeps what the user
        // typed while the error is shown.
        _valueText = value;
        OnPropertyChanged(nameof(ValueText));

        bool hex = _definition.Source == DialogueOptionSource.RawHex;
        NumberStyles styles = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
        // HexNumber accepts no sign or "0x" prefix, and both styles are limited to one byte. For
        // example, hex "1A" is stored as 26, while decimal "256" or "-1" fails.
        if (int.TryParse(value, styles, CultureInfo.InvariantCulture, out int number)
            && number >= 0
            && number <= 0xFF)
        {
            // Only a valid value reaches the ROM. An invalid entry leaves the last valid value in
            // place.
            SpriteDialogueRom.SetElementValue(_rom, _data, _element, _bankAddr, _spriteIndex, number);
            SetError(null);
        }
        else
        {
            SetError(hex ? "Must be a hex byte, 00-FF." : "Must be a whole number, 0-255.");
        }
    }

    private void SetError(string? error)
    {
        if (error == null)
        {
            // ErrorsChanged is raised only when an error was actually removed, so clearing an
            // error that was never set stays silent.
            if (_errorsByProperty.Remove(nameof(ValueText)))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(ValueText)));
            }
        }
        else
        {
            _errorsByProperty[nameof(ValueText)] = error;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(ValueText)));
        }
    }

    public bool HasErrors => _errorsByProperty.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        // A null or unknown property name gets an empty sequence rather than null.
        return propertyName != null && _errorsByProperty.TryGetValue(propertyName, out string? error)
            ? new[] { error }
            : Array.Empty<string>();
    }

    partial void OnSelectedOptionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(HasUnrecognizedValue));

        // An index of -1 or any other out-of-range value writes nothing to the ROM.
        if (value >= 0 && value < Options.Count)
        {
            SpriteDialogueRom.SetElementValue(_rom, _data, _element, _bankAddr, _spriteIndex, Options[value].Value);
        }
    }
}
