/*
 * Reads the party's starting state out of the loaded ROM and writes it back on commit. The
 * constructor copies five transport flags, a bridge scene byte, one checkbox row per starting item
 * and one count row per starting consumable from offsets looked up by name in the project's ROM
 * values. OnCommit writes the same bytes at the same offsets, then saves the project. When there
 * is no session or no ROM bytes, the page is left in an error state with empty rows, and
 * committing writes nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.ViewModels;

public partial class StartingItemsEditorViewModel : EditorPageViewModelBase
{
    /// <summary>
    /// The order of this table is the order of BridgeSceneLabels, so the selected index picks both
    /// the label shown and the byte that is stored.
    /// </summary>
    private static readonly (string Label, byte Value)[] BridgeSceneChoices =
    {
        ("Upon stepping on the bridge (normal setting)", 0x00),
        ("When overworld first displays", 0x01),
        ("Never", 0x80)
    };

    [ObservableProperty] private int _selectedBridgeSceneIndex;
    [ObservableProperty] private bool _hasCanoe;
    [ObservableProperty] private bool _hasShip;
    [ObservableProperty] private bool _hasAirship;
    [ObservableProperty] private bool _hasBridge;
    [ObservableProperty] private bool _hasCanal;

    public override string DisplayName => "Starting Items";
    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

    public bool HasError { get; }
    public string ErrorMessage { get; } = string.Empty;

    public IReadOnlyList<string> BridgeSceneLabels { get; } =
        BridgeSceneChoices.Select(c => c.Label).ToList();

    public ObservableCollection<StartingItemRowViewModel> StartingItems { get; } = new();
    public ObservableCollection<StartingConsumableRowViewModel> StartingConsumables { get; } = new();

    public StartingItemsEditorViewModel(ShellViewModel shell) : base(shell)
    {
        byte[]? rom = Shell.CurrentSession?.Project.Rom;
        // A missing session and an empty ROM lead to the same early return. Only the error message
        // differs.
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        ProjectData data = Shell.CurrentSession!.Data;
        List<string> itemNames = RomText.GetItemNames(rom, data);

        int hasCanoeOffset = data.RomValues.GetOffset("HasCanoeOffset");
        int shipVisOffset = data.RomValues.GetOffset("ShipVisOffset");
        int airshipVisOffset = data.RomValues.GetOffset("AirshipVisOffset");
        int bridgeVisOffset = data.RomValues.GetOffset("BridgeVisOffset");
        int canalVisOffset = data.RomValues.GetOffset("CanalVisOffset");
        int bridgeSceneOffset = data.RomValues.GetOffset("BridgeSceneOffset");
        int startingItemsOffset = data.RomValues.GetOffset("StartingItemsOffset");
        int startingItemsCount = data.RomValues.GetCount("StartingItemsCount");
        int startingConsumablesOffset = data.RomValues.GetOffset("StartingConsumablesOffset");
        int startingConsumablesCount = data.RomValues.GetCount("StartingConsumablesCount");

        // Backing fields are set here rather than the generated properties, so loading raises no
        // change notifications. Only a byte of exactly 1 reads as true.
        _hasCanoe = rom[hasCanoeOffset] == 1;
        _hasShip = rom[shipVisOffset] == 1;
        _hasAirship = rom[airshipVisOffset] == 1;
        _hasBridge = rom[bridgeVisOffset] == 1;
        _hasCanal = rom[canalVisOffset] == 1;

        byte bridgeSceneValue = rom[bridgeSceneOffset];
        int index = Array.FindIndex(BridgeSceneChoices, c => c.Value == bridgeSceneValue);
        // A byte that matches no choice is shown as the first choice, so committing afterwards
        // writes 0x00 in its place.
        _selectedBridgeSceneIndex = index >= 0 ? index : 0;

        for (int i = 0; i < startingItemsCount; i++)
        {
            // Any nonzero byte shows as checked. Each row takes the item name at the same index as
            // its byte.
            StartingItems.Add(new StartingItemRowViewModel(GetItemName(itemNames, i), rom[startingItemsOffset + i] > 0));
        }

        // Consumable names come from the end of the name list. With 40 names and 8 consumables,
        // the rows use names 32 through 39.
        int consumableNameBase = itemNames.Count - startingConsumablesCount;
        for (int i = 0; i < startingConsumablesCount; i++)
        {
            StartingConsumables.Add(new StartingConsumableRowViewModel(GetItemName(itemNames, consumableNameBase + i), rom[startingConsumablesOffset + i]));
        }
    }

    private static string GetItemName(IReadOnlyList<string> itemNames, int index)
    {
        // An index outside the list gives an empty label instead of throwing. This covers a
        // negative base when there are more consumables than names.
        return index >= 0 && index < itemNames.Count ? itemNames[index] : string.Empty;
    }

    protected override void OnCommit()
    {
        if (HasError)
        {
            // Nothing was loaded, so no ROM bytes are touched.
            base.OnCommit();
            return;
        }

        if (StartingConsumables.Any(row => row.HasErrors))
        {
            // This returns before any byte is written and without calling the base commit.
            Shell.ShowToast("Fix the highlighted field(s) before saving.");
            return;
        }

        ProjectSession session = Shell.CurrentSession!;
        byte[] rom = session.Project.Rom!;
        ProjectData data = session.Data;

        rom[data.RomValues.GetOffset("BridgeSceneOffset")] = BridgeSceneChoices[SelectedBridgeSceneIndex].Value;
        rom[data.RomValues.GetOffset("HasCanoeOffset")] = HasCanoe ? (byte)1 : (byte)0;
        rom[data.RomValues.GetOffset("ShipVisOffset")] = HasShip ? (byte)1 : (byte)0;
        rom[data.RomValues.GetOffset("AirshipVisOffset")] = HasAirship ? (byte)1 : (byte)0;
        rom[data.RomValues.GetOffset("BridgeVisOffset")] = HasBridge ? (byte)1 : (byte)0;
        rom[data.RomValues.GetOffset("CanalVisOffset")] = HasCanal ? (byte)1 : (byte)0;

        int startingItemsOffset = data.RomValues.GetOffset("StartingItemsOffset");
        for (int i = 0; i < StartingItems.Count; i++)
        {
            // Items are stored only as 1 or 0, so a loaded value of 2 is saved back as 1.
            rom[startingItemsOffset + i] = StartingItems[i].IsChecked ? (byte)1 : (byte)0;
        }

        int startingConsumablesOffset = data.RomValues.GetOffset("StartingConsumablesOffset");
        for (int i = 0; i < StartingConsumables.Count; i++)
        {
            rom[startingConsumablesOffset + i] = (byte)int.Parse(StartingConsumables[i].ValueText);
        }

        session.Serialization.Save(session.Project, session.Data, rom, new[] { "Bank00BaseOffset" });
        // The session is marked saved only after Save returns. An exception from Save skips this
        // call.
        MarkSessionSaved();
        base.OnCommit();
    }
}
