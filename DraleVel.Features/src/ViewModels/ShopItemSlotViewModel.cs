using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraleVel.ViewModels
{
    /// <summary>
    /// ViewModel for a single item shop slot
    /// </summary>
    public partial class ShopItemSlotViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isVisible;

        [ObservableProperty]
        private bool _isButtonVisible;

        [ObservableProperty]
        private int _selectedItemIndex;

        /// <summary>
        /// The "Remove Item" / "Add Item" button label.
        /// </summary>
        [ObservableProperty]
        private string _removeButtonText = "Remove Item";

        [ObservableProperty]
        private string _priceText = "0";

        public int SlotNumber { get; }

        public IReadOnlyList<string> ItemNames { get; }

        private readonly Func<int, int> _lookupItemPrice;
        private bool _suppressPriceLookup;

        public ShopItemSlotViewModel(int slotNumber, IReadOnlyList<string> itemNames, Func<int, int> lookupItemPrice)
        {
            SlotNumber = slotNumber;
            ItemNames = itemNames;
            _lookupItemPrice = lookupItemPrice;
        }

        /// <summary>
        /// Update the slot from ROM data, suppressing the price auto-lookup that
        /// SelectedItemIndex would otherwise trigger (the ROM price should win).
        /// </summary>
        public void SetFromRom(int itemIndex, int price)
        {
            // The generated setter runs OnSelectedItemIndexChanged synchronously, so the lookup
            // there sees this flag and is skipped.
            _suppressPriceLookup = true;
            SelectedItemIndex = itemIndex;
            _suppressPriceLookup = false;
            // Set last so the slot shows the price stored in the ROM.
            PriceText = price.ToString();
        }

        /// <summary>
        /// Runs only when the index actually changes, so re-picking the same item keeps an edited
        /// price.
        /// </summary>
        partial void OnSelectedItemIndexChanged(int value)
        {
            if (_suppressPriceLookup)
            {
                return;
            }

            // An index outside ItemNames, such as -1, keeps the current price.
            if (value < 0 || value >= ItemNames.Count)
            {
                return;
            }

            PriceText = _lookupItemPrice(value).ToString();
        }
    }
}
