using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;
public partial class MagicEditorViewModel : EditorPageViewModelBase
{
    public override string DisplayName => "Magic";

    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    public ObservableCollection<MagicRowViewModel> Magic { get; } = [];
    public ObservableCollection<string> GraphicNames { get; } = ["--None--"];
    public ObservableCollection<string> BattleMessageNames { get; } = ["--None--"];
    /// <summary>
    /// Entry 0 is the "--none--" choice, so slot labels start at 1.
    /// </summary>
    public IReadOnlyList<string> OobSlotNames { get; } =
        new[] { "--none--" }.Concat(MagicOutOfBattleService.Slots.Select(s => s.Label)).ToList();
    public string Byte7Caption => Shell.CurrentSession?.Data.EditorSettings.GetString("magic", "Byte7Name", "Byte 7") ?? "Byte 7";
    protected override string SettingsEditorName => "magic";
    /// <summary>
    /// The caption is re-read whenever editor settings change.
    /// </summary>
    protected override void OnEditorSettingsChanged() => OnPropertyChanged(nameof(Byte7Caption));
    public RenamePromptViewModel RenamePrompt { get; } = new();
    public WeaponGraphicPickerViewModel WeaponGraphicPicker { get; }
    public WeaponPalettePickerViewModel WeaponPalettePicker { get; }
    [ObservableProperty]
    private bool _isWeaponMagicGraphicOverlayVisible;
    [ObservableProperty]
    private WeaponMagicGraphicViewModel? _activeWeaponMagicGraphic;
    /// <summary>
    /// The derived selection properties are raised whenever the index changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedMagic))]
    [NotifyPropertyChangedFor(nameof(HasSelectedMagic))]
    private int _selectedMagicIndex = -1;

    /// <summary>
    /// An out-of-range index yields null instead of throwing.
    /// </summary>
    public MagicRowViewModel? SelectedMagic => this.SelectedMagicIndex >= 0 && this.SelectedMagicIndex < this.Magic.Count
            ? this.Magic[this.SelectedMagicIndex]
            : null;
    public bool HasSelectedMagic => this.SelectedMagic is not null;

    public MagicEditorViewModel(ShellViewModel shell)
        : base(shell)
    {
        WeaponGraphicPicker = new WeaponGraphicPickerViewModel(OnWeaponGraphicSelected);
        WeaponPalettePicker = new WeaponPalettePickerViewModel(OnWeaponPaletteSlotSelected);
        byte[]? rom = this.Shell.CurrentSession?.Project.Rom;
        // On error the page keeps only the placeholder entries and no rows, and OnCommit skips
        // writing.
        if (rom is null || rom.Length == 0)
        {
            this.HasError = true;
            this.ErrorMessage = this.Shell.CurrentSession is null ? "No project is currently loaded." : "Project has no ROM data loaded.";
            return;
        }

        // The session is non-null here because the ROM came from it.
        ProjectData data = this.Shell.CurrentSession!.Data;

        // Graphic labels follow the prepended "--None--".
        foreach (string label in data.Labels.WepMag)
        {
            this.GraphicNames.Add(label);
        }

        foreach (string message in RomText.GetBattleMessageNames(rom, data))
        {
            this.BattleMessageNames.Add(message);
        }

        List<string> classNames = RomText.GetClassNames(rom, data).ToList();

        List<string> ailmentNames = data.Labels.Ailments;
        List<ClassSprite> classSprites = ClassSpriteBuilder.BuildAll(rom, data, classNames);
        string[] classSpriteNames = classNames.ToArray();

        foreach (MagicRecord record in MagicRomReader.ReadAll(rom, data))
        {
            this.Magic.Add(new MagicRowViewModel(record, rom, data, classSpriteNames, ailmentNames, classSprites));
        }

        // This selects the first spell so the detail pane has a row. Otherwise the index stays -1
        // and SelectedMagic is null.
        if (this.Magic.Count > 0)
        {
            this.SelectedMagicIndex = 0;
        }
    }

    [RelayCommand]
    private void RenameGraphicLabel()
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null || row.SelectedGraphicIndex <= 0) // "--None--" has no label
        {
            return;
        }

        int labelIndex = row.SelectedGraphicIndex - 1; // graphic slot k -> WepMag[k - 1]

        // Count - 1 is the number of WepMag labels, because entry 0 is the placeholder.
        if (labelIndex < 0 || labelIndex >= this.GraphicNames.Count - 1)
        {
            return;
        }

        // A rename updates the shown list and the project labels together, so they stay aligned.
        // Names are capped at 20 characters.
        this.RenamePrompt.Open("Rename Graphic", this.GraphicNames[labelIndex + 1], 20, newName =>
        {
            this.GraphicNames[labelIndex + 1] = newName;
            this.Shell.CurrentSession!.Data.Labels.WepMag[labelIndex] = newName;
        });
    }

    protected override void OnCommit()
    {
        // No ROM was loaded, so there is nothing to write.
        if (this.HasError)
        {
            base.OnCommit();
            return;
        }

        // Returning before base.OnCommit leaves the page uncommitted until every row validates.
        if (this.Magic.Any(row => row.HasErrors))
        {
            this.Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        ProjectSession session = this.Shell.CurrentSession!;
        byte[] rom = session.Project.Rom;

        // The rows' records are written into the ROM array first, so the save below stores the
        // changed bytes.
        MagicRomWriter.WriteAll(rom, this.Magic.Select(row => row.Record).ToList(), session.Data);

        session.Serialization.Save(session.Project, session.Data, rom, ["MagicOffset", "MagicPriceOffset", "MagicPermissionsOffset",
            "BattleMessageOffset", "MgCure", "MgCur2", "MgCur3", "MgCur4", "MgHeal", "MgHel3", "MgHel2", "MgPure",
            "MgLife", "MgLif2", "MgWarp", "MgSoft", "MgExit", "MgRangeMinCure", "MgRangeMaxCure", "MgRangeMinCur2",
            "MgRangeMaxCur2", "MgRangeMinCur3", "MgRangeMaxCur3", "MgRangeMinCurep", "MgRangeMaxCurep", "MgRangeMinHeal",
            "MgRangeMaxHeal", "MgRangeMinHel2", "MgRangeMaxHel2", "MgRangeMinHel3", "MgRangeMaxHel3"]);
        ProjectFileService.SaveData(session.Project, session.Data);
        this.MarkSessionSaved();

        base.OnCommit();
    }

    [RelayCommand]
    private void OpenWeaponMagicGraphicEditor()
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null || row.SelectedGraphicIndex <= 0)
        {
            return;
        }

        byte[]? rom = this.Shell.CurrentSession?.Project.Rom;

        if (rom is null)
        {
            return;
        }

        ProjectData data = this.Shell.CurrentSession!.Data;

        // The reader takes the label index, one less than the row entry, together with the row's
        // current palette.
        WeaponMagicGraphicData graphic = WeaponMagicGraphicReader.Read(rom, data, row.SelectedGraphicIndex - 1, row.Record.PaletteIndex, false);
        this.ActiveWeaponMagicGraphic = new WeaponMagicGraphicViewModel(graphic, this.CommitWeaponMagicGraphicEditor, this.CloseWeaponMagicGraphicOverlay);
        this.IsWeaponMagicGraphicOverlayVisible = true;
    }

    private void CommitWeaponMagicGraphicEditor()
    {
        if (this.ActiveWeaponMagicGraphic is not null)
        {
            MagicRowViewModel? row = this.SelectedMagic;

            if (row is not null)
            {
                byte[]? rom = this.Shell.CurrentSession?.Project.Rom;

                if (rom is not null)
                {
                    // This writes the edited pixels into the session's ROM array as soon as the
                    // overlay commits, apart from OnCommit, and then redraws the row's preview.
                    WeaponMagicGraphicReader.Write(rom, this.Shell.CurrentSession!.Data, this.ActiveWeaponMagicGraphic.Graphic);
                    row.RefreshGraphicImage();
                }
            }
        }

        // The overlay closes whether or not anything was written.
        this.CloseWeaponMagicGraphicOverlay();
    }

    private void CloseWeaponMagicGraphicOverlay()
    {
        this.IsWeaponMagicGraphicOverlayVisible = false;
        this.ActiveWeaponMagicGraphic = null;
    }

    [RelayCommand]
    private void OpenWeaponGraphicPicker()
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null)
        {
            return;
        }

        byte[]? rom = this.Shell.CurrentSession?.Project.Rom;

        if (rom is null)
        {
            return;
        }

        // Converts the row's entry to a picker index, so "--None--" is passed as -1.
        this.WeaponGraphicPicker.Open(rom, this.Shell.CurrentSession!.Data, row.SelectedGraphicIndex - 1, row.Record.PaletteIndex);
    }

    private void OnWeaponGraphicSelected(int graphicIndex)
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null)
        {
            return;
        }

        // The picker reports -1 for no graphic, which maps to the "--None--" row entry 0. Any
        // other picker index shifts up by one, so picker 3 becomes entry 4.
        row.SelectedGraphicIndex = graphicIndex < 0 ? 0 : graphicIndex + 1;
    }

    [RelayCommand]
    private void OpenWeaponPalettePicker()
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null)
        {
            return;
        }

        // Palette slots need no offset, unlike graphic entries.
        this.WeaponPalettePicker.Open(row.PaletteIndexValue);
    }

    private void OnWeaponPaletteSlotSelected(int slotIndex)
    {
        MagicRowViewModel? row = this.SelectedMagic;

        if (row is null)
        {
            return;
        }

        row.PaletteIndexValue = slotIndex;
    }
}
