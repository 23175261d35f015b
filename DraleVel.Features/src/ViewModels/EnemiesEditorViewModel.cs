/*
 * Builds the enemy editor page from the open project's ROM by reading enemy names, AI labels and
 * records, spell and attack names, and making one row view model per enemy record. The constructor
 * either records an error and stops, or fills these lists and selects the first enemy. Commands
 * act on the selected enemy: renaming its AI label, scanning where it is used, and opening the
 * pattern table editor on its graphic. Committing writes the rows and AI records back into the ROM
 * array, saves it, and then saves the project data, while a settings change pushes the byte 15
 * options to every row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DraleVel.ViewModels;

public partial class EnemiesEditorViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Enemies";

    /// <summary>
    /// Red at alpha 64 out of 255, a faint tint.
    /// </summary>
    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    /// <summary>
    /// With no session the usage button stays shown; otherwise the "ViewUsage" setting decides,
    /// defaulting to true.
    /// </summary>
    public bool ShowViewUsage => Shell.CurrentSession == null
        || Shell.CurrentSession.Data.EditorSettings.GetBool(SettingsEditorName, "ViewUsage", true);

    public IReadOnlyList<string> EnemyNames { get; } = Array.Empty<string>();
    /// <summary>
    /// The "--none--" placeholder sits at index 0, so combo index i maps to Labels.AI[i - 1];
    /// RenameAiLabel relies on this offset.
    /// </summary>
    public ObservableCollection<string> AiComboLabels { get; } = new() { "--none--" };
    public ObservableCollection<EnemyRowViewModel> Enemies { get; } = new();
    private List<AiRecord> AiRecords { get; set; } = new();

    public RenamePromptViewModel RenamePrompt { get; } = new();
    public BattlePatternTableEditorViewModel BattlePatternTableEditor { get; } = new();
    public ViewUsageViewModel ViewUsage { get; } = new();

    /// <summary>
    /// SelectedEnemy and HasSelectedEnemy are computed from this index, so they are re-announced
    /// whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedEnemy)),
     NotifyPropertyChangedFor(nameof(HasSelectedEnemy))]
    private int _selectedEnemyIndex = -1;

    /// <summary>
    /// Any index outside the list, including the initial -1, gives null.
    /// </summary>
    public EnemyRowViewModel? SelectedEnemy =>
        SelectedEnemyIndex < 0 || SelectedEnemyIndex >= Enemies.Count ? null : Enemies[SelectedEnemyIndex];

    public bool HasSelectedEnemy => SelectedEnemy != null;

    public EnemiesEditorViewModel(ShellViewModel shell) : base(shell)
    {
        byte[]? rom = Shell.CurrentSession?.Project.Rom;
        // On this path every list stays empty and OnCommit skips all ROM writing.
        if (rom == null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession == null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        ProjectData data = Shell.CurrentSession!.Data;
        EnemyNames = RomText.GetEnemyNames(rom, data);

        foreach (string name in data.Labels.AI)
            AiComboLabels.Add(name);

        AiRecords = AiRomReader.ReadAll(rom, data);
        var enemyCategories = data.Labels.EnemyCategories;
        var ailments = data.Labels.Ailments;

        var spells = new List<string> { "--none--" };
        spells.AddRange(RomText.GetSpellNames(rom, data));
        var attacks = new List<string> { "--none--" };
        attacks.AddRange(RomText.GetAttackNames(rom, data));

        // Byte 15 settings apply uniformly to every enemy shown - read once up
        // front and handed to each row rather than letting every row re-open the
        // settings list separately.
        var (byte15AsFlags, byte15Name) = ReadByte15Settings(data);

        // Every row gets the same AiRecords list instance that OnCommit later writes back.
        foreach (EnemyRecord rec in EnemyRomReader.ReadAll(rom, data))
            Enemies.Add(new EnemyRowViewModel(rec, AiRecords, enemyCategories, ailments,
                spells, attacks, byte15AsFlags, byte15Name));

        if (Enemies.Count > 0)
            SelectedEnemyIndex = 0;
    }

    /// <summary>
    /// When no byte 15 name is stored, "Attack Elm" is used.
    /// </summary>
    private static (bool byte15AsFlags, string byte15Name) ReadByte15Settings(ProjectData data) =>
        (data.EditorSettings.GetBool("enemies", "Byte15AsFlags"),
         data.EditorSettings.GetString("enemies", "Byte15Name", "Attack Elm"));

    protected override string SettingsEditorName => "enemies";

    protected override void OnEditorSettingsChanged()
    {
        OnPropertyChanged(nameof(ShowViewUsage));
        // Turning the setting off also hides a usage overlay that is already open.
        if (!ShowViewUsage)
            ViewUsage.IsVisible = false;

        // The settings list is passed by reference, so this reads the same
        // values the overlay just wrote back rather than a copy.
        var session = Shell.CurrentSession;
        if (session == null) return;
        // Rows are updated in place, so the enemy list and selection are kept.
        var (byte15AsFlags, byte15Name) = ReadByte15Settings(session.Data);
        foreach (EnemyRowViewModel enemy in Enemies)
            enemy.ApplyByte15Settings(byte15AsFlags, byte15Name);
    }

    // Renaming updates both the label shown in the combo and the matching
    // entry in the session's Labels.AI.
    [RelayCommand]
    private void RenameAiLabel()
    {
        EnemyRowViewModel? enemy = SelectedEnemy;
        if (enemy == null || !enemy.HasAi)
            return;

        int comboIndex = enemy.SelectedAiComboIndex;
        // Index 0 is the "--none--" placeholder and has no label to rename.
        if (comboIndex <= 0 || comboIndex >= AiComboLabels.Count)
            return;

        RenamePrompt.Open("Rename AI", AiComboLabels[comboIndex], 20, newName =>
        {
            AiComboLabels[comboIndex] = newName;
            // For example, combo index 3 renames Labels.AI[2].
            Shell.CurrentSession!.Data.Labels.AI[comboIndex - 1] = newName;
        });
    }

    [RelayCommand]
    private void OpenViewUsage()
    {
        if (SelectedEnemy == null)
            return;
        byte[]? rom = Shell.CurrentSession?.Project.Rom;
        if (rom == null)
            return;

        // The selected index is passed as the enemy number to scan for.
        List<string> sites = EnemyUsageScanner.FindUsage(rom, Shell.CurrentSession!.Data, SelectedEnemyIndex,
            Shell.CurrentSession.Project.DialoguePath);
        // An index past the end of the name list gives an empty name.
        string name = EnemyNames.ElementAtOrDefault(SelectedEnemyIndex) ?? "";
        ViewUsage.Open($"Where is Enemy {SelectedEnemyIndex} used?", name, sites);
    }

    // The first battle record (in ROM order) any formation references this
    // enemy from, along with which slot of that formation holds it.
    [RelayCommand]
    private void EditGraphic()
    {
        if (SelectedEnemy == null)
            return;
        byte[]? rom = Shell.CurrentSession?.Project.Rom;
        if (rom == null)
            return;

        ProjectData data = Shell.CurrentSession!.Data;
        var battles = BattleRomReader.ReadAll(rom, data);

        int battleIdx = -1, slot = -1;
        // Takes the first battle whose enemy slots contain this enemy; slot is its position in
        // that battle.
        for (int b = 0; b < battles.Count; b++)
        {
            int s = Array.IndexOf(battles[b].EnemyIndex, (byte)SelectedEnemyIndex);
            if (s >= 0) { battleIdx = b; slot = s; break; }
        }
        if (battleIdx < 0)
        {
            Shell.ShowToast("Enemy is not placed in any battles. Could not find enemy pic.");
            return;
        }
        BattleRecord battle = battles[battleIdx];

        // Battle types below 3 use overlay 0, type 4 uses overlay 5, and any other type uses the
        // slot's pic assignment plus one, so an assignment of 1 gives overlay 2.
        int overlay;
        if (battle.BattleType < 3) overlay = 0;
        else if (battle.BattleType == 4) overlay = 5;
        else overlay = battle.PicAssignment[slot] + 1;

        // Palette 2 is chosen only for overlay 0 when this slot's palette flag is set.
        int palette = (overlay == 0 && battle.PaletteAssignment[slot]) ? 2 : 1;
        BattlePatternTableEditorViewModel.FiendChaosLayout layout =
            BattlePatternTableEditorViewModel.ResolveLayout(overlay, data);

        // A pattern table index with no label falls back to hex, so index 10 reads "Pattern Table
        // 0A".
        string title = battle.PatternTableIndex < data.Labels.BattlePatternTable.Count
            ? data.Labels.BattlePatternTable[battle.PatternTableIndex]
            : $"Pattern Table {battle.PatternTableIndex:X2}";

        BattlePatternTableEditor.Open(rom, data, battle.PatternTableIndex,
            battle.Palette1, battle.Palette2, palette, $"Edit Graphic - {title}", layout);
    }

    protected override void OnCommit()
    {
        if (HasError)
        {
            // In the error state there is no ROM, so only the base commit runs.
            base.OnCommit();
            return;
        }

        // One invalid row blocks the whole save, so nothing is written partially.
        if (Enemies.Any(row => row.HasErrors))
        {
            Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        ProjectSession session = Shell.CurrentSession!;
        byte[] rom = session.Project.Rom;
        // Both writers change the session's ROM array in place before it is saved.
        EnemyRomWriter.WriteAll(rom, Enemies.Select(row => row.Record).ToList(), session.Data);
        AiRomWriter.WriteAll(rom, AiRecords, session.Data);
        // The record names passed here are the enemy and AI offsets plus whatever records the
        // pattern table editor reports as edited.
        session.Serialization.Save(session.Project, session.Data, rom,
            ["EnemyOffset", "AiOffset", .. BattlePatternTableEditorViewModel.EditedRecordNames]);
        // Project data is saved after the ROM, so renamed AI labels are stored too.
        ProjectFileService.SaveData(session.Project, session.Data);
        MarkSessionSaved();
        base.OnCommit();
    }
}
