/*
 * Wraps one shared RamValue record as an editable grid row. Most setters write straight through to
 * the record, but Name and ValueText are validated first and reach the record only when valid, so
 * the row can hold bad text while the record keeps its last good value. Validation messages, one
 * per property, are kept in a dictionary and exposed through INotifyDataErrorInfo. The owning
 * editor supplies three callbacks: a name-uniqueness check, a delete request and an arm
 * notification. Delete is a two-step arm-then-confirm command.
 */
using System.Collections;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Types;

namespace DraleVel.ViewModels;

/// <summary>
/// Row backing the RAM values editor grid: the shared <see cref="RamValue"/>
/// record plus its display address, with validation of the name (non-empty and
/// unique) and value (valid 6502 address) fields. All other properties write
/// straight through to the backing record.
/// </summary>
public partial class RamValueRowViewModel : ObservableObject, INotifyDataErrorInfo
{
    private readonly RamValue _ramValue;
    /// <summary>
    /// Asked with this row and a trimmed candidate name; returns true when another record already
    /// uses that name.
    /// </summary>
    private readonly Func<RamValueRowViewModel, string, bool> _isNameTaken;
    private readonly Action<RamValueRowViewModel> _onDeleteRequested;
    private readonly Action<RamValueRowViewModel> _onArmed;

    #region Record Properties

    public RamValue Record => _ramValue;

    /// <summary>
    /// May hold untrimmed or invalid text; the record only receives the trimmed name once it passes
    /// ValidateName.
    /// </summary>
    private string _name;
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
            // Runs after the change notification so the new text is shown even when it is
            // rejected.
            ValidateName(value);
        }
    }

    [ObservableProperty]
    private bool _isPendingDelete;

    /// <summary>
    /// DeleteIconCss is computed from IsPendingDelete, so it must be re-announced whenever the flag
    /// flips.
    /// </summary>
    partial void OnIsPendingDeleteChanged(bool value) => OnPropertyChanged(nameof(DeleteIconCss));

    /// <summary>Armed rows show a red delete glyph until confirmed or disarmed.</summary>
    public string DeleteIconCss => IsPendingDelete ? "path { fill: red; }" : "";

    private string _displayNameText;
    public string DisplayNameText
    {
        get => _displayNameText;
        set { _displayNameText = value; OnPropertyChanged(); _ramValue.DisplayName = value; }
    }

    private string _descriptionText;
    public string DescriptionText
    {
        get => _descriptionText;
        set { _descriptionText = value; OnPropertyChanged(); _ramValue.Description = value; }
    }

    private bool _reserved;
    public bool Reserved
    {
        get => _reserved;
        set { _reserved = value; OnPropertyChanged(); _ramValue.Reserved = value; }
    }

    private bool _hidden;
    public bool Hidden
    {
        get => _hidden;
        set { _hidden = value; OnPropertyChanged(); _ramValue.Hidden = value; }
    }

    private string _valueText;
    public string ValueText
    {
        get => _valueText;
        set => SetValueText(value);
    }

    #endregion

    /// <summary>
    /// Copies the record's fields into the row without validating them, so a new row starts with no
    /// errors.
    /// </summary>
    public RamValueRowViewModel(
        RamValue ramValue,
        Func<RamValueRowViewModel, string, bool> isNameTaken,
        Action<RamValueRowViewModel> onDeleteRequested,
        Action<RamValueRowViewModel> onArmed)
    {
        _ramValue = ramValue;
        _isNameTaken = isNameTaken;
        _onDeleteRequested = onDeleteRequested;
        _onArmed = onArmed;
        _name = ramValue.Name;
        _displayNameText = ramValue.DisplayName;
        _descriptionText = ramValue.Description;
        _reserved = ramValue.Reserved;
        _hidden = ramValue.Hidden;
        _valueText = FormatAddress(ramValue.Value);
    }

    #region Validation

    /// <summary>
    /// Trims before checking, so "  Foo " is stored as "Foo"; a blank or duplicate name sets an
    /// error and leaves the record's name unchanged.
    /// </summary>
    private void ValidateName(string value)
    {
        string name = value.Trim();

        if (string.IsNullOrEmpty(name))
            SetError(nameof(Name), "Name can't be empty.");
        else if (_isNameTaken(this, name))
            SetError(nameof(Name), $"A RAM value named '{name}' already exists.");
        else
        {
            SetError(nameof(Name), null);
            _ramValue.Name = name;
        }
    }

    /// <summary>
    /// The first call arms the row and the second call deletes it.
    /// </summary>
    [RelayCommand]
    private void Delete()
    {
        if (IsPendingDelete)
            _onDeleteRequested(this);
        else
        {
            // The callback runs before the flag is set, so the owner can disarm any previously
            // armed row before this one turns red.
            _onArmed(this);
            IsPendingDelete = true;
        }
    }

    private void SetValueText(string value)
    {
        // Raise at once, validate separately, so a failed parse still reaches
        // the ErrorTemplate binding.
        _valueText = value;
        OnPropertyChanged(nameof(ValueText));

        // On failure the record keeps its previous address; only the error entry changes.
        if (TryParseAddress(value, out int address))
        {
            _ramValue.Value = address;
            SetError(nameof(ValueText), null);
        }
        else
            SetError(nameof(ValueText), "Must be a 6502 address, e.g. $602A (0000-FFFF).");
    }

    private static bool TryParseAddress(string text, out int value)
    {
        // Accepts only the 16-bit range 0 to 0xFFFF; any other result is reported as a failure
        // with value reset to 0.
        if (HexNumber.TryParse(text, out value) && value is >= 0 and <= 0xFFFF)
            return true;

        value = 0;
        return false;
    }

    /// <summary>
    /// Always uses at least four uppercase hex digits after '$'; for example 42 becomes "$002A" and
    /// 0x602A becomes "$602A".
    /// </summary>
    public static string FormatAddress(int value) => $"${value:X4}";

    #endregion

    #region INotifyDataErrorInfo implementation

    private readonly Dictionary<string, string> _errorsByProperty = new();

    private void SetError(string propertyName, string? error)
    {
        // Clearing raises ErrorsChanged only when an error was actually removed; setting always
        // raises it, even if the message is unchanged.
        if (error is null)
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

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// A null property name returns an empty set, so there are no row-level errors, only
    /// per-property ones.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName) => propertyName is not null
        && _errorsByProperty.TryGetValue(propertyName, out string? error) ? [error] : Array.Empty<string>();

    #endregion
}
