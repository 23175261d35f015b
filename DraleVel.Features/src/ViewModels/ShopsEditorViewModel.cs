/*
 * Edits shop data inside the project's ROM byte array. Each shop type has ten shops, and each shop
 * is reached through a pointer table entry. That entry points either at a single price or at up to
 * five item slots with their prices. On every selection change, the values on screen are written
 * back into the ROM before the next shop is read. The _isLoadingSelection flag silences the change
 * handlers while code sets bound properties. Slot, pointer and graphics commands go through
 * ShopRomService or the region view model, and commit saves the ROM regions named in SaveTargets
 * along with the project data.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraleVel.Extensions;
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;
using SkiaSharp;

namespace DraleVel.ViewModels;

public partial class ShopsEditorViewModel : EditorPageViewModelBase
{
    /// <summary>
    /// Passed to Serialization.Save in OnCommit to choose which ROM regions get written.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> SaveTargets =
    [
        "Bank00BaseOffset",
        "ShopOffset",
        "ShopStart",
        "ItemPriceOffset",
        "GoldItemPriceOffset",
        "Bank09ChrData",
        "ShopBoxPaletteOffset"
    ];

    public override string DisplayName => "Shops";

    public override string BackgroundColorHex => System.Drawing.Color.FromArgb(64, System.Drawing.Color.Red).ToHex();

    /// <summary>
    /// Set only in the constructor, when there is no session or the ROM is empty; the selection and
    /// starting-gold handlers, commit and graphics opening check it and stop early.
    /// </summary>
    public bool HasError { get; }

    public string ErrorMessage { get; } = string.Empty;

    public ObservableCollection<string> ShopTypeNames { get; } = [];

    public ObservableCollection<string> ShopLabels { get; } = [];

    public System.Collections.Generic.IReadOnlyList<string> ItemNames { get; } = [];

    public ObservableCollection<ShopItemSlotViewModel> Items { get; } = [];

    public RenamePromptViewModel RenamePrompt { get; } = new();

    public ConfirmPromptViewModel ConfirmPrompt { get; } = new();

    [ObservableProperty]
    private int _selectedShopTypeIndex;

    [ObservableProperty]
    private int _selectedShopIndex;

    [ObservableProperty]
    private string _kabText = "0";

    [ObservableProperty]
    private string _pointerText = "0";

    [ObservableProperty]
    private bool _canChangePointer;

    [ObservableProperty]
    private bool _hasPriceMode;

    [ObservableProperty]
    private string _priceText = "0";

    [ObservableProperty]
    private string _startingGoldText = "0";

    [ObservableProperty]
    private GraphicRegionSetViewModel? _activeShopGraphics;

    /// <summary>
    /// Shared by reference with the slot price lookups and with every ShopRomService call, so all
    /// edits land in this one array.
    /// </summary>
    private byte[] _rom = [];
    /// <summary>
    /// Number of item slots in the shown shop; stays -1 until the first load.
    /// </summary>
    private int _currentNumItems = -1;
    /// <summary>
    /// While true, the selection, pointer and starting-gold change handlers return without storing,
    /// loading or writing.
    /// </summary>
    private bool _isLoadingSelection;
    /// <summary>
    /// Address of the pointer table entry for the shown shop; slot and pointer commands act on it.
    /// </summary>
    private int _currentPtrTableOffset;
    /// <summary>
    /// Address the pointer entry resolves to, where StoreCurrentShop writes the shown values.
    /// </summary>
    private int _currentDataOffset;

    private ProjectData _data = null!;
    private ShopRomService.Offsets? _offsets;

    public ShopsEditorViewModel(ShellViewModel shell)
        : base(shell)
    {
        // On error the constructor returns before anything is filled, leaving Items and
        // ShopTypeNames empty and _offsets null.
        var rom = Shell.CurrentSession?.Project.Rom;
        if (rom is null || rom.Length == 0)
        {
            HasError = true;
            ErrorMessage = Shell.CurrentSession is null
                ? "No project is currently loaded."
                : "Project has no ROM data loaded.";
            return;
        }

        _rom = rom;
        _data = Shell.CurrentSession.Data;
        _offsets = ShopRomService.GetOffsets(_data);

        foreach (var type in ShopRomService.ShopTypeNames)
        {
            ShopTypeNames.Add(type);
        }

        ItemNames = TreasureItemCatalog.BuildNames(rom, _data);

        // Five slots are built once and reused for every shop; each looks up an item's base price
        // in the current ROM.
        for (int i = 0; i < 5; i++)
        {
            Items.Add(new ShopItemSlotViewModel(
                i,
                ItemNames,
                itemIndex => ShopRomService.ReadItemPrice(_rom, _offsets!, itemIndex)));
        }

        // The flag keeps this assignment from writing the same value straight back through
        // OnStartingGoldTextChanged.
        _isLoadingSelection = true;
        StartingGoldText = ShopRomService.ReadStartingGold(_rom, _offsets).ToString();
        _isLoadingSelection = false;

        LoadShopTypeLabels(0);
        LoadCurrentShop(0, 0);
    }

    private void LoadShopTypeLabels(int shopType)
    {
        ShopLabels.Clear();
        // Labels are stored flat, ten per type: shop type 2 shows labels 20 to 29.
        int startIndex = shopType * 10;
        for (int i = 0; i < 10; i++)
        {
            ShopLabels.Add(_data.Labels.Shop[startIndex + i]);
        }
    }

    private void LoadCurrentShop(int shopType, int shopIndex)
    {
        _currentPtrTableOffset = ShopRomService.GetPointerTableOffset(shopType, shopIndex, _offsets!);
        _currentDataOffset = ShopRomService.ReadDataOffset(_rom, _currentPtrTableOffset, _offsets!);

        // Setting the pointer text here must not enable the change-pointer button, so the flag is
        // raised and the button is then disabled explicitly.
        _isLoadingSelection = true;
        PointerText = _currentDataOffset.ToString("X");
        CanChangePointer = false;
        _isLoadingSelection = false;

        HasPriceMode = ShopRomService.HasPrice(shopType);

        var sd = ShopRomService.LoadValues(_rom, _offsets!, _currentDataOffset, HasPriceMode);

        _currentNumItems = sd.NumItems;

        // In price mode the shop has one price and no item list, so every slot and its button is
        // hidden.
        if (HasPriceMode)
        {
            PriceText = sd.Price.ToString();
            foreach (var slot in Items)
            {
                slot.IsVisible = false;
                slot.IsButtonVisible = false;
            }
        }
        else
        {
            for (int i = 0; i < Items.Count; i++)
            {
                var slot = Items[i];
                // With NumItems 3, slots 0 to 2 are shown with "Remove Item", slot 3 is hidden but
                // offers "Add Item", and slot 4 is hidden entirely. With 5 items there is no add
                // slot.
                if (i < sd.NumItems)
                {
                    slot.IsVisible = true;
                    slot.SetFromRom(sd.ItemIndices[i], sd.ItemPrices[i]);
                    slot.RemoveButtonText = "Remove Item";
                    slot.IsButtonVisible = true;
                }
                else if (i == sd.NumItems && sd.NumItems < 5)
                {
                    slot.IsVisible = false;
                    slot.RemoveButtonText = "Add Item";
                    slot.IsButtonVisible = true;
                }
                else
                {
                    slot.IsVisible = false;
                    slot.IsButtonVisible = false;
                }
            }
        }

        // Free space is recounted on every load, so it reflects any slot or pointer change just
        // made.
        KabText = ShopRomService.FindKab(_rom, _offsets!).ToString();
    }

    private void StoreCurrentShop()
    {
        var sd = new ShopRomService.ShopSlotData
        {
            HasPrice = HasPriceMode,
            NumItems = _currentNumItems
        };

        // If the price text does not parse, the value already in the ROM is read back, so the
        // write leaves it unchanged.
        if (HasPriceMode)
        {
            sd.Price = int.TryParse(PriceText, out int p)
                ? p
                : ShopRomService.LoadValues(_rom, _offsets!, _currentDataOffset, true).Price;
        }
        else
        {
            for (int i = 0; i < _currentNumItems; i++)
            {
                int itemIndex = Items[i].SelectedItemIndex;
                sd.ItemIndices[i] = itemIndex;
                // An item price that does not parse falls back to the item's base price, or to 0
                // when no item is selected.
                sd.ItemPrices[i] = int.TryParse(Items[i].PriceText, out int p)
                    ? p
                    : itemIndex >= 0
                        ? ShopRomService.ReadItemPrice(_rom, _offsets!, itemIndex)
                        : 0;
            }
        }

        ShopRomService.StoreValues(_rom, _offsets!, _currentDataOffset, sd);

        // Starting gold is written here as well, so commit and selection changes save it even
        // though edits also write it directly.
        if (int.TryParse(StartingGoldText, out int gold))
        {
            ShopRomService.WriteStartingGold(_rom, _offsets!, gold);
        }
    }

    [RelayCommand]
    private void RenameShopLabel()
    {
        // Example: type 1, shop 4 gives label 14. The index is checked against the label list
        // before anything is shown.
        int globalIndex = SelectedShopTypeIndex * 10 + SelectedShopIndex;
        if (globalIndex < 0 || globalIndex >= _data.Labels.Shop.Count)
        {
            return;
        }

        RenamePrompt.Open("Rename Shop", ShopLabels[SelectedShopIndex], 30, newName =>
        {
            // Replacing the selected label drops the list's selection to -1. As on a shop-type change, the flag keeps
            // that from storing and loading, and the selection is put back.
            int shopIndex = SelectedShopIndex;
            _isLoadingSelection = true;
            ShopLabels[shopIndex] = newName;
            SelectedShopIndex = shopIndex;
            _isLoadingSelection = false;
            _data.Labels.Shop[globalIndex] = newName;
        });
    }

    [RelayCommand]
    private void ChangePointer()
    {
        // Edits are stored at the old data offset before the pointer moves. Every exit path
        // reloads, which resets PointerText and disables the button again.
        StoreCurrentShop();

        // The pointer box holds hex without a prefix, the same form LoadCurrentShop writes with
        // "X".
        if (!int.TryParse(PointerText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int newOffset))
        {
            Shell.ShowToast("Pointer must be a valid hex value.");
            LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
            return;
        }

        if (!ShopRomService.TryChangePointer(
            _rom, _offsets!, _currentPtrTableOffset, newOffset,
            out string message))
        {
            Shell.ShowToast(message);
            LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
            return;
        }

        LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
    }

    [RelayCommand]
    private void RemoveOrAddItem(int id)
    {
        StoreCurrentShop();

        // The first call passes false. If the service asks for confirmation, the same call is
        // repeated with true only after the user agrees.
        var result = ShopRomService.RemoveOrAddItemSlot(
            _rom, _offsets!, _currentPtrTableOffset, id, _currentNumItems, false);
        if (result == ShopRomService.ShopSlotActionResult.NeedsBoundaryConfirmation)
        {
            // Reads _currentNumItems when the prompt is confirmed, not when the command ran.
            void doRemoveOrAdd()
            {
                ShopRomService.RemoveOrAddItemSlot(
                    _rom, _offsets!, _currentPtrTableOffset, id, _currentNumItems, true);
                LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
            }

            ConfirmPrompt.Open(
                "Data Boundary Warning",
                "This data is not within standard boundaries.\nIncreasing the size of this data may result in overwriting something.\nAre you sure you want to continue?",
                doRemoveOrAdd);
            return;
        }

        if (result == ShopRomService.ShopSlotActionResult.NotEnoughKab)
        {
            Shell.ShowToast("Don't have enough KAB. Could not increase shop size.");
            return;
        }

        LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
    }

    [RelayCommand]
    private void DeleteSlot()
    {
        // Only the two failure results stop here; any other result goes on to the confirmation
        // prompt.
        var check = ShopRomService.CanDeleteSlot(
            _rom, _offsets!, _currentPtrTableOffset);
        switch (check)
        {
            case ShopRomService.ShopSlotActionResult.LastSlotCannotDelete:
                Shell.ShowToast("This is the last slot. Cannot delete the last slot.");
                return;
            case ShopRomService.ShopSlotActionResult.NotInStandardBoundaries:
                Shell.ShowToast("The slot is not in the standard shop boundaries. Cannot remove slot.");
                return;
        }

        // The count is captured now because the confirmation runs later.
        int numItems = _currentNumItems;

        ConfirmPrompt.Open("Delete Slot", "Really delete this slot?", () =>
        {
            ShopRomService.DeleteSlotConfirmed(
                _rom, _offsets!, _currentPtrTableOffset, numItems);
            LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
        });
    }

    [RelayCommand]
    private void NewSlot()
    {
        // The current edits are stored first, so the new slot is created against up-to-date ROM
        // contents.
        StoreCurrentShop();

        if (ShopRomService.NewSlot(_rom, _offsets!, _currentPtrTableOffset, HasPriceMode)
            == ShopRomService.ShopSlotActionResult.NotEnoughKab)
        {
            Shell.ShowToast("Not enough KAB. Cannot create a new slot.");
            return;
        }

        LoadCurrentShop(SelectedShopTypeIndex, SelectedShopIndex);
    }

    [RelayCommand]
    private void OpenShopGraphics()
    {
        if (HasError)
        {
            return;
        }

        var viewModel = new GraphicRegionSetViewModel(DefaultGraphicRegions.CreateShops(_rom, _data), _rom, _data);
        // The region at the same index as the selected shop type is preselected.
        viewModel.SelectedRegion = viewModel.Regions[SelectedShopTypeIndex];

        ActiveShopGraphics = viewModel;
    }

    [RelayCommand]
    private void SaveShopGraphics()
    {
        // Changes are applied to the ROM only when the region set is dirty; the editor closes
        // either way.
        if (ActiveShopGraphics is { IsDirty: true } regionSet)
        {
            regionSet.Apply(_rom);
        }

        ActiveShopGraphics = null;
    }

    [RelayCommand]
    private void CancelShopGraphics()
    {
        ActiveShopGraphics = null;
    }

    protected override void OnCommit()
    {
        if (HasError)
        {
            base.OnCommit();
            return;
        }

        // Pending field edits reach the ROM before the regions are serialized.
        StoreCurrentShop();

        var session = Shell.CurrentSession!;
        session.Serialization.Save(session.Project, session.Data, _rom, SaveTargets);
        ProjectFileService.SaveData(session.Project, session.Data);

        MarkSessionSaved();

        base.OnCommit();
    }

    partial void OnSelectedShopTypeIndexChanged(int value)
    {
        if (_isLoadingSelection || HasError)
        {
            return;
        }

        StoreCurrentShop();
        LoadShopTypeLabels(value);

        // Resetting the shop index under the flag keeps OnSelectedShopIndexChanged from storing or
        // loading a shop of the old type.
        _isLoadingSelection = true;
        SelectedShopIndex = 0;
        _isLoadingSelection = false;

        LoadCurrentShop(value, 0);
    }

    partial void OnSelectedShopIndexChanged(int value)
    {
        if (_isLoadingSelection || HasError)
        {
            return;
        }

        // The shop being left is stored before the new one is loaded, so its edits are kept.
        StoreCurrentShop();
        LoadCurrentShop(SelectedShopTypeIndex, value);
    }

    partial void OnPointerTextChanged(string value)
    {
        if (_isLoadingSelection)
        {
            return;
        }

        // Any user edit of the pointer text enables the change-pointer command.
        CanChangePointer = true;
    }

    partial void OnStartingGoldTextChanged(string value)
    {
        if (_isLoadingSelection || HasError)
        {
            return;
        }

        // Each parsable edit is written to the ROM at once; text that does not parse is ignored.
        if (int.TryParse(value, out int gold))
        {
            ShopRomService.WriteStartingGold(_rom, _offsets!, gold);
        }
    }
}
