/*
 * Editor page that builds one BattleRowViewModel for each battle read from the session's ROM, with
 * SelectedBattleIndex deciding which row the commands act on. Commands open shared overlay
 * view-models (rename prompt, palette picker, usage viewer, pattern table editor) and pass
 * callbacks that write results back into the selected row or into the label lists. Edits build up
 * in each row's BattleRecord until OnCommit writes every record back into the ROM bytes and saves
 * the project. With no session or an empty ROM at construction, the page stays in an error state
 * and OnCommit only runs the base behaviour.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Services;
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class BattlesEditorViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Battles";
    public override string BackgroundColorHex
        => global::System.Drawing.Color.FromArgb(0x40, global::System.Drawing.Color.Red).ToHex();
    /// <summary>
    /// Set only by the constructor when no ROM is available; Battles then stays empty.
    /// </summary>
    public bool HasError { get; }

    /// <summary>
    /// Having no session counts as showing the option; otherwise the setting defaults to true.
    /// </summary>
    public bool ShowViewUsage => Shell.CurrentSession == null ||
        Shell.CurrentSession.Data.EditorSettings.GetBool("battles", "ViewUsage", true);
    protected override string SettingsEditorName => "battles";
    protected override void OnEditorSettingsChanged()
    {
        OnPropertyChanged(nameof(ShowViewUsage));
        // Turning the setting off also hides an open usage overlay.
        if (!ShowViewUsage) ViewUsage.IsVisible = false;
    }

    public ObservableCollection<string> BattleLabels { get; } = [];
    public ObservableCollection<string> PatternTableLabels { get; } = [];
    public IReadOnlyList<string> EnemyNames { get; } = [];
    public ObservableCollection<BattleRowViewModel> Battles { get; } = [];

    /// <summary>
    /// NotifyPropertyChangedFor keeps SelectedBattle and HasSelectedBattle in step with the index.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedBattle), nameof(HasSelectedBattle))]
    private int _selectedBattleIndex = -1;

    /// <summary>
    /// Any out-of-range index, including the initial -1, gives null, which every command checks
    /// first.
    /// </summary>
    public BattleRowViewModel? SelectedBattle
        => SelectedBattleIndex >= 0 && SelectedBattleIndex < Battles.Count ? Battles[SelectedBattleIndex] : null;
    public bool HasSelectedBattle => SelectedBattle is not null;
    public string ErrorMessage { get; } = string.Empty;

    public RenamePromptViewModel RenamePrompt { get; } = new();
    public BattlePalettePickerViewModel BattlePalettePicker { get; } = new();
    public BattlePatternTableEditorViewModel BattlePatternTableEditor { get; } = new();
    public ViewUsageViewModel ViewUsage { get; } = new();

    public BattlesEditorViewModel(ShellViewModel shell) : base(shell)
    {
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            // The message tells a missing session apart from a session whose ROM is null or empty.
            ErrorMessage = Shell.CurrentSession is null ? "No project is currently loaded." : "Project has no ROM data loaded.";
            return;
        }
        var data = Shell.CurrentSession!.Data;
        // Labels are seeded from the project's label lists; renames write back into them.
        foreach (var l in data.Labels.Battle) BattleLabels.Add(l);
        foreach (var l in data.Labels.BattlePatternTable) PatternTableLabels.Add(l);
        EnemyNames = RomText.GetEnemyNames(rom, data);
        // Rows follow record order, so a row's position in Battles is the battle index used for
        // labels and usage.
        var records = BattleRomReader.ReadAll(rom, data);
        foreach (var r in records)
        {
            Battles.Add(new BattleRowViewModel(r, rom, data));
        }
        if (Battles.Count > 0)
        {
            SelectedBattleIndex = 0;
        }
    }

    [RelayCommand] private void RenameBattleLabel()
    {
        // The index is captured now so the callback renames the battle that was selected when the
        // prompt opened, even if the selection changes.
        int i = SelectedBattleIndex;
        // Checked against the label count, which may differ from the number of battles.
        if (i < 0 || i >= BattleLabels.Count) return;
        RenamePrompt.Open("Rename Battle", BattleLabels[i], maxLength: 30, newName =>
        {
            BattleLabels[i] = newName;
            Shell.CurrentSession!.Data.Labels.Battle[i] = newName;
        });
    }
    [RelayCommand] private void RenamePatternTableLabel()
    {
        var row = SelectedBattle;
        if (row is null) return;
        int i = row.PatternTableIndex;
        if (i < 0 || i >= PatternTableLabels.Count) return;
        RenamePrompt.Open("Rename Pattern Table", PatternTableLabels[i], maxLength: 40, newName =>
        {
            PatternTableLabels[i] = newName;
            Shell.CurrentSession!.Data.Labels.BattlePatternTable[i] = newName;
        });
    }
    [RelayCommand] private void OpenPalette1Picker()
    {
        var row = SelectedBattle;
        if (row is null) return;
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null) return;
        // Going through SetPalette1 updates the record, the bound value and the graphics together.
        BattlePalettePicker.Open(rom, Shell.CurrentSession!.Data,
            row.Record.Palette1, c => row.SetPalette1(c));
    }
    [RelayCommand] private void OpenPalette2Picker()
    {
        var row = SelectedBattle;
        if (row is null) return;
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null) return;
        BattlePalettePicker.Open(rom, Shell.CurrentSession!.Data,
            row.Record.Palette2, c => row.SetPalette2(c));
    }

    [RelayCommand] private void OpenViewUsage()
    {
        if (SelectedBattle is null) return;
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null) return;
        // The search is keyed by the selected battle's index and also uses the project's dialogue
        // path.
        var matches = BattleUsageScanner.FindUsage(rom, Shell.CurrentSession!.Data, SelectedBattleIndex,
            Shell.CurrentSession.Project.DialoguePath);
        ViewUsage.Open($"Where is Battle {SelectedBattleIndex} used?",
            BattleLabels.ElementAtOrDefault(SelectedBattleIndex) ?? "",
            matches);
    }
    [RelayCommand] private void EditGraphic()
    {
        var row = SelectedBattle;
        if (row is null) return;
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null) return;
        var data = Shell.CurrentSession!.Data;
        // The fallback uses two hex digits, e.g. index 10 gives "Pattern Table 0A".
        string ptLabel = row.PatternTableIndex < PatternTableLabels.Count
            ? PatternTableLabels[row.PatternTableIndex]
            : $"Pattern Table {row.PatternTableIndex:X2}";
        // BattleType 0-2: four slots grid. Type 4 (Chaos) uses a single layout; every
        // other type picks its layout from slot 1's pic assignment.
        int layoutMode = row.Record.BattleType switch
        {
            < 3 => 0,                                        // FourSlotsGrid
            4 => 5,                                          // SingleLayout
            _ => new[] { 1, 3, 2, 4 }[row.Record.PicAssignment[0]],  // slot 1's ComposeMode
        };
        // E.g. type 1 gives mode 0, type 4 gives mode 5, and type 3 with PicAssignment[0] = 2
        // takes entry 2 of the table, mode 2.
        var layout = BattlePatternTableEditorViewModel.ResolveLayout(layoutMode, data);
        BattlePatternTableEditor.Open(rom, data, row.PatternTableIndex,
            row.Record.Palette1, row.Record.Palette2, 1,
            title: $"Edit Graphic - {ptLabel}", layout);
    }

    protected override void OnCommit()
    {
        // An errored page has no ROM to write, so only the base commit runs.
        if (HasError)
        {
            base.OnCommit();
            return;
        }
        var session = Shell.CurrentSession!;
        var rom = session.Project.Rom;
        // Records are written in display order.
        var rows = Battles.Select(b => b.Record).ToList();
        BattleRomWriter.WriteAll(rom, rows, session.Data);
        // The name list passed to Save is "BattleOffset" plus the pattern table editor's
        // EditedRecordNames.
        session.Serialization.Save(session.Project, session.Data, rom, [
            "BattleOffset",
            .. BattlePatternTableEditorViewModel.EditedRecordNames,
        ]);
        ProjectFileService.SaveData(session.Project, session.Data);
        // Marked saved only after both the serialization save and the data file save have run.
        MarkSessionSaved();
        base.OnCommit();
    }
}
