/*
 * Loads the party-setup values from the current session's ROM bytes into bindable properties,
 * validates the typed class count, and writes the values back on commit. The constructor resolves
 * three named offsets through the session's ROM value table and reads one byte each for the
 * fixed-party flag and the class count, plus four class bytes. OnCommit resolves the same offsets
 * again, writes the bytes, and hands the ROM to the session's serializer. Validation errors sit in
 * a per-property dictionary exposed through INotifyDataErrorInfo, and saving is refused while it
 * holds any entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;

namespace DraleVel.ViewModels;

public partial class PartySetupEditorViewModel : EditorPageViewModelBase, INotifyDataErrorInfo
{
    /// <summary>
    /// Holds at most one message per property name, and only while that property is invalid.
    /// </summary>
    private readonly Dictionary<string, string> _errorsByProperty = [];
    private readonly int _classCount;

    [ObservableProperty]
    private bool _fixedPartyEnabled;

    [ObservableProperty]
    private int _selectedClass1Index;

    [ObservableProperty]
    private int _selectedClass2Index;

    [ObservableProperty]
    private int _selectedClass3Index;

    [ObservableProperty]
    private int _selectedClass4Index;

    private string _newPartyClassCountText = "0";

    public PartySetupEditorViewModel(ShellViewModel shell)
        : base(shell)
    {
        // On an early return ClassNames stays empty, _classCount stays 0 and HasError is set, so
        // OnCommit skips all ROM writes.
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null ? "No project is currently loaded." : "Project has no ROM data loaded.";
            return;
        }

        var data = Shell.CurrentSession!.Data;
        ClassNames = RomText.GetClassNames(rom, data, 0);
        _classCount = data.RomValues.GetCount("ClassCount");

        var incOffset = data.RomValues.GetOffset("NewPartyClassIncOffset");
        var countOffset = data.RomValues.GetOffset("NewPartyClassCountOffset");
        var dataOffset = data.RomValues.GetOffset("PtyGenOffset");

        // Stored inverted: a non-zero byte means the fixed party is disabled.
        _fixedPartyEnabled = rom[incOffset] == 0;
        _newPartyClassCountText = rom[countOffset].ToString();
        // The four class bytes sit 16 bytes apart starting at the PtyGenOffset position.
        _selectedClass1Index = ClampClassIndex(rom[dataOffset]);
        _selectedClass2Index = ClampClassIndex(rom[dataOffset + 16]);
        _selectedClass3Index = ClampClassIndex(rom[dataOffset + 32]);
        _selectedClass4Index = ClampClassIndex(rom[dataOffset + 48]);
    }

    public override string DisplayName => "Party Setup";
    public override string BackgroundColorHex => Color.FromArgb(64, Color.Red).ToHex();

    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;
    public IReadOnlyList<string> ClassNames { get; } = [];

    public string NewPartyClassCountText
    {
        get => _newPartyClassCountText;
        set => SetCountText(value);
    }

    /// <summary>
    /// Maps an index outside ClassNames to 0, so a selector never gets a position it cannot show;
    /// with 8 names, a stored byte of 12 becomes 0.
    /// </summary>
    private int ClampClassIndex(int value) => value >= 0 && value < ClassNames.Count ? value : 0;

    private void SetCountText(string value)
    {
        // The raw text is stored and announced even when invalid, so the field keeps what the user
        // typed while the error is attached to it.
        _newPartyClassCountText = value;
        OnPropertyChanged(nameof(NewPartyClassCountText));
        // With _classCount 6: "abc" or "-1" gives the whole-number message, "7" gives the exceed
        // message, and "6" clears the error.
        if (!int.TryParse(value, out var count) || count < 0)
        {
            SetError(nameof(NewPartyClassCountText), "Must be a whole number.");
        }
        else if (count > _classCount)
        {
            SetError(nameof(NewPartyClassCountText), $"The class count cannot exceed {_classCount}.");
        }
        else
        {
            SetError(nameof(NewPartyClassCountText), null);
        }
    }

    private void SetError(string propertyName, string? error)
    {
        if (error is null)
        {
            // Clearing raises ErrorsChanged only when an entry was actually removed, while setting
            // always raises it, even when the message is unchanged.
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

    public bool HasErrors => _errorsByProperty.Count > 0;
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
    public IEnumerable GetErrors(string? propertyName) => propertyName is not null && _errorsByProperty.TryGetValue(propertyName, out var error) ? new[] { error } : Array.Empty<string>();

    protected override void OnCommit()
    {
        // A load failure means no offsets or data were read, so nothing is written and the base
        // commit runs alone.
        if (HasError)
        {
            base.OnCommit();
            return;
        }

        if (HasErrors)
        {
            Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        var session = Shell.CurrentSession!;
        var rom = session.Project.Rom;
        var data = session.Data;

        var incOffset = data.RomValues.GetOffset("NewPartyClassIncOffset");
        var countOffset = data.RomValues.GetOffset("NewPartyClassCountOffset");
        var dataOffset = data.RomValues.GetOffset("PtyGenOffset");

        rom[incOffset] = (byte)(FixedPartyEnabled ? 0 : 1);
        // int.Parse only runs once HasErrors is false, and the text then holds an integer between
        // 0 and _classCount.
        rom[countOffset] = (byte)int.Parse(NewPartyClassCountText);
        rom[dataOffset] = (byte)SelectedClass1Index;
        rom[dataOffset + 16] = (byte)SelectedClass2Index;
        rom[dataOffset + 32] = (byte)SelectedClass3Index;
        rom[dataOffset + 48] = (byte)SelectedClass4Index;

        // Save receives the project, the data, the modified ROM and the list of names passed here.
        session.Serialization.Save(session.Project, session.Data, rom, ["NewPartyClassIncOffset", "NewPartyClassCountOffset", "PtyGenOffset", "TalkRoutineBank"]);
        MarkSessionSaved();

        base.OnCommit();
    }
}
