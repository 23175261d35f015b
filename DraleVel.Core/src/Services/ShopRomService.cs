using System;
using System.Buffers.Binary;

using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

// Shop-data operations shared by every editor over this ROM region. The UI tracks slot
// state and confirmations; the bytes - layout and what sits at the table's known
// offsets - live here.
//
// Stateless apart from ShopTypeNames: every call takes the ROM array and the offsets.
public static class ShopRomService
{
    /// <summary>
    /// The order is the shop type index: 4 and 5 (Clinic, Inn) are the types HasPrice picks out.
    /// </summary>
    public static readonly string[] ShopTypeNames =
    [
        "Weapon", "Armor", "White", "Black", "Clinic", "Inn", "Item"
    ];

    public const int ShopTypeCount = 7;
    public const int ShopsPerType = 10;
    public const int MaxItemsPerShop = 5;

    public static bool HasPrice(int shopType) => shopType is 4 or 5;   // Clinic or Inn: a price, no shop data

    public sealed record Offsets(
        int ShopOffset, int ShopPtrAdd, int ShopStart, int ShopEnd,
        int ShopMaxDataLength, int StartingGoldOffset, int ItemPriceOffset);

    public static Offsets GetOffsets(ProjectData data) => new(
        data.RomValues.GetOffset("ShopOffset"), data.RomValues.GetOffset("ShopPtrAdd"),
        data.RomValues.GetOffset("ShopStart"), data.RomValues.GetOffset("ShopEnd"),
        data.RomValues.GetOffset("ShopMaxDataLength"), data.RomValues.GetOffset("StartingGoldOffset"),
        data.RomValues.GetOffset("ItemPriceOffset"));

    /// <summary>
    /// Each type owns 20 bytes of table, ten 2-byte pointers. e.g. type 2, shop 3 sits at
    /// ShopOffset + 46.
    /// </summary>
    public static int GetPointerTableOffset(int shopType, int shopIndex, Offsets o) =>
        shopType * 20 + (shopIndex << 1) + o.ShopOffset;

    /// <summary>
    /// Stored pointers are relative. Adding ShopPtrAdd gives the ROM offset, and writers subtract
    /// it again.
    /// </summary>
    public static int ReadDataOffset(byte[] rom, int ptrTableOffset, Offsets o) =>
        BinaryPrimitives.ReadUInt16LittleEndian(rom.AsSpan(ptrTableOffset)) + o.ShopPtrAdd;

    private static void WritePointerRaw(byte[] rom, int ptrTableOffset, int rawValue) =>
        BinaryPrimitives.WriteUInt16LittleEndian(rom.AsSpan(ptrTableOffset), (ushort)rawValue);

    // ---------- price table ----------

    public static int ReadItemPrice(byte[] rom, Offsets o, int itemIndex)
    {
        int i = o.ItemPriceOffset + itemIndex * 2;
        // Little-endian word, indexed by the zero-based item index.
        return rom[i] + (rom[i + 1] << 8);
    }

    // ---------- space / pointer bookkeeping ----------

    // How much spare room is left between the last shop and the end of the shop data block.
    public static int FindKab(byte[] rom, Offsets o)
    {
        // The pointer table runs from ShopOffset up to ShopStart, where the data begins. Only
        // pointers strictly above ShopStart and below ShopEnd count.
        int highest = o.ShopStart;
        int highestPtr = 0;

        for (int i = o.ShopOffset; i < o.ShopStart; i += 2)
        {
            int ptr = (rom[i] + (rom[i + 1] << 8)) + o.ShopPtrAdd;
            if (ptr < o.ShopEnd && ptr > highest)
            {
                highest = ptr;
                highestPtr = i;
            }
        }

        // No slot pointed past ShopStart, so the whole block is reported as spare.
        if (highestPtr == 0)
            return o.ShopEnd - o.ShopStart;

        // 0x50 is 4 types × 20 bytes, the first Clinic slot. 0x78 is 6 × 20, just past the last
        // Inn slot.
        int priceShopPtrOffset = o.ShopOffset + 0x50;   // the Clinic and Inn pointer slots
        int priceShopLimit = o.ShopOffset + 0x78;

        if (highestPtr >= priceShopPtrOffset && highestPtr < priceShopLimit)
        {
            // Last slot points to a price, so the block ends with its 2 bytes
            return o.ShopEnd - highest - 2;
        }
        else
        {
            // Last slot points to a shop destination; shops end with a $00 terminator
            int j = highest;
            while (rom[j] != 0) j++;
            // Room is counted after the terminator: with ShopEnd 0x100 and $00 at 0xF0, 15 bytes
            // are spare.
            return o.ShopEnd - j - 1;
        }
    }

    public static int ReadStartingGold(byte[] rom, Offsets o)
    {
        // A 24-bit little-endian value across three bytes.
        return rom[o.StartingGoldOffset] + (rom[o.StartingGoldOffset + 1] << 8) + (rom[o.StartingGoldOffset + 2] << 16);
    }

    public static void WriteStartingGold(byte[] rom, Offsets o, int value)
    {
        // Clamped to what three bytes hold, 0 to 16,777,215.
        value = Math.Clamp(value, 0, 0xFFFFFF);
        rom[o.StartingGoldOffset] = (byte)(value & 0xFF);
        rom[o.StartingGoldOffset + 1] = (byte)((value >> 8) & 0xFF);
        rom[o.StartingGoldOffset + 2] = (byte)((value >> 16) & 0xFF);
    }

    // ---------- slot values (ROM <-> component) ----------

    public sealed class ShopSlotData
    {
        public bool HasPrice;                 // Clinic/Inn: a price word, no shop data
        public int Price;
        /// <summary>
        /// Stays -1 for price slots. DeleteSlotConfirmed reads -1 as a 2-byte price.
        /// </summary>
        public int NumItems = -1;             // weapon/armor/magic/item shops: $00 terminates, no count stored
        /// <summary>
        /// -1 marks an unused entry. There are five entries, matching MaxItemsPerShop.
        /// </summary>
        public readonly int[] ItemIndices = [-1, -1, -1, -1, -1];
        public readonly int[] ItemPrices = new int[MaxItemsPerShop];
    }

    public static ShopSlotData LoadValues(byte[] rom, Offsets o, int dataOffset, bool hasPrice)
    {
        var data = new ShopSlotData { HasPrice = hasPrice };

        if (hasPrice)
        {
            data.Price = rom[dataOffset] + (rom[dataOffset + 1] << 8);
            return data;
        }

        int itemCount = 0;
        while (rom[dataOffset + itemCount] != 0) itemCount++;
        // Capped at five even if more nonzero bytes follow before the $00.
        itemCount = Math.Min(itemCount, MaxItemsPerShop);

        data.NumItems = itemCount;
        for (int i = 0; i < itemCount; i++)
        {
            // The ROM stores item index + 1 so that $00 can end the list: byte 1 is item 0.
            int itemIndex = rom[dataOffset + i] - 1;
            data.ItemIndices[i] = itemIndex;
            data.ItemPrices[i] = ReadItemPrice(rom, o, itemIndex);
        }

        return data;
    }

    // Writes only the items that are populated: an item index below 0 leaves its byte
    // alone in ROM.
    public static void StoreValues(byte[] rom, Offsets o, int dataOffset, ShopSlotData data)
    {
        if (data.HasPrice)
        {
            int price = Math.Clamp(data.Price, 0, 0xFFFF);
            rom[dataOffset] = (byte)(price & 0xFF);
            rom[dataOffset + 1] = (byte)(price >> 8);
        }
        else
        {
            for (int i = 0; i < data.NumItems; i++)
            {
                int itemIndex = data.ItemIndices[i];
                if (itemIndex >= 0)
                {
                    int priceOffset = o.ItemPriceOffset + itemIndex * 2;
                    // Prices live in one table per item, so editing a price here changes it for
                    // every shop selling that item.
                    int price = Math.Clamp(data.ItemPrices[i], 0, 0xFFFF);
                    rom[priceOffset] = (byte)(price & 0xFF);
                    rom[priceOffset + 1] = (byte)(price >> 8);
                    rom[dataOffset + i] = (byte)(itemIndex + 1);
                }
            }
        }
    }

    public enum ShopSlotActionResult
    {
        Success,
        NeedsBoundaryConfirmation,
        NotEnoughKab,
        LastSlotCannotDelete,
        NotInStandardBoundaries
    }

    /// <summary>
    /// Add (empty data slot, id == numItems) or Remove (clear byte, id &lt; numItems) an
    /// item in a weapon/armor/magic/item shop's data.
    /// </summary>
    public static ShopSlotActionResult RemoveOrAddItemSlot(byte[] rom, Offsets o, int ptrTableOffset, int id, int numItems, bool confirmed)
    {
        // id equal to numItems means append. Any lower id removes that item.
        if (id == numItems)
            return AddItemSlot(rom, o, ptrTableOffset, id, confirmed);

        int shopDataOffset = ReadDataOffset(rom, ptrTableOffset, o);

        // Data already outside the known shop boundaries can be removed without shifting anything
        if (shopDataOffset < o.ShopStart || shopDataOffset >= o.ShopEnd)
        {
            // No shifting outside the block: a $00 at id ends the list there.
            rom[shopDataOffset + id] = 0x00;
            return ShopSlotActionResult.Success;
        }

        // Every pointer to data after this shop is moved back one byte, so each shop still finds
        // its first item once the bytes shift.
        int shopSlot = o.ShopOffset;
        while (shopSlot < o.ShopStart)
        {
            int currentPtrOffset = ReadDataOffset(rom, shopSlot, o);
            if (currentPtrOffset > shopDataOffset && currentPtrOffset < o.ShopEnd)
                WritePointerRaw(rom, shopSlot, currentPtrOffset - o.ShopPtrAdd - 1);
            shopSlot += 2;
        }

        int x = shopDataOffset + id;
        // Bytes shift down by one up to ShopEnd - 1. The last byte keeps its old value.
        while (x < o.ShopEnd - 1)
        {
            rom[x] = rom[x + 1];
            x++;
        }

        return ShopSlotActionResult.Success;
    }

    private static ShopSlotActionResult AddItemSlot(byte[] rom, Offsets o, int ptrTableOffset, int id, bool confirmed)
    {
        int shopDataOffset = ReadDataOffset(rom, ptrTableOffset, o);

        if (shopDataOffset < o.ShopStart || shopDataOffset >= o.ShopEnd)
        {
            if (!confirmed)
                return ShopSlotActionResult.NeedsBoundaryConfirmation;

            // Overwrites the old terminator with item byte 1 and writes a new $00 after it, over
            // whatever followed.
            rom[shopDataOffset + id] = 0x01;
            rom[shopDataOffset + id + 1] = 0x00;
            return ShopSlotActionResult.Success;
        }

        // Inserting shifts the whole block up one byte, so at least one spare byte is needed.
        if (FindKab(rom, o) < 1)
            return ShopSlotActionResult.NotEnoughKab;

        int shopSlot = o.ShopOffset;
        while (shopSlot < o.ShopStart)
        {
            int currentPtrOffset = ReadDataOffset(rom, shopSlot, o);
            if (currentPtrOffset > shopDataOffset && currentPtrOffset < o.ShopEnd)
                WritePointerRaw(rom, shopSlot, currentPtrOffset - o.ShopPtrAdd + 1);
            shopSlot += 2;
        }

        // Copies from the top down so no byte is overwritten before it moves. The byte at ShopEnd
        // - 1 is spare, given the check above.
        int x = o.ShopEnd - 2;
        while (x >= shopDataOffset + id)
        {
            rom[x + 1] = rom[x];
            x--;
        }

        // A new item starts as byte 1, which is item index 0.
        rom[shopDataOffset + id] = 0x01;
        return ShopSlotActionResult.Success;
    }

    /// <summary>
    /// Check a shop's slot before deletion. Returns NeedsBoundaryConfirmation when the slot
    /// can be deleted once the UI has confirmed it, LastSlotCannotDelete/NotInStandardBoundaries otherwise.
    /// </summary>
    public static ShopSlotActionResult CanDeleteSlot(byte[] rom, Offsets o, int ptrTableOffset)
    {
        int shopDataOffset = ReadDataOffset(rom, ptrTableOffset, o);
        if (shopDataOffset < o.ShopStart || shopDataOffset > o.ShopEnd)
            return ShopSlotActionResult.NotInStandardBoundaries;

        int lastValidPtr = o.ShopStart;
        int shopSlot = o.ShopOffset;
        while (shopSlot < o.ShopStart)
        {
            int currentPtrOffset = ReadDataOffset(rom, shopSlot, o);
            if (currentPtrOffset > lastValidPtr && currentPtrOffset < o.ShopEnd)
                lastValidPtr = currentPtrOffset;
            shopSlot += 2;
        }

        // The slot whose data sits highest in the block is refused.
        if (lastValidPtr == shopDataOffset)
            return ShopSlotActionResult.LastSlotCannotDelete;

        return ShopSlotActionResult.NeedsBoundaryConfirmation;
    }

    public static void DeleteSlotConfirmed(byte[] rom, Offsets o, int ptrTableOffset, int numItems)
    {
        int shopDataOffset = ReadDataOffset(rom, ptrTableOffset, o);
        // A price slot removes its 2-byte word. A shop slot removes numItems bytes.
        int bytesToRemove = numItems == -1 ? 2 : numItems;

        int shopSlot = o.ShopOffset;
        while (shopSlot < o.ShopStart)
        {
            int currentPtrOffset = ReadDataOffset(rom, shopSlot, o);
            if (currentPtrOffset > shopDataOffset && currentPtrOffset < o.ShopEnd)
                WritePointerRaw(rom, shopSlot, currentPtrOffset - o.ShopPtrAdd - bytesToRemove);
            shopSlot += 2;
        }

        // Shifts the rest of the block down. The last bytesToRemove bytes before ShopEnd keep
        // their old values.
        for (int x = shopDataOffset + bytesToRemove; x < o.ShopEnd; x++)
            rom[x - bytesToRemove] = rom[x];
    }

    /// <summary>
    /// Claim unused ROM space for a new slot (or new price entry, for Inn/Clinic types).
    /// </summary>
    public static ShopSlotActionResult NewSlot(byte[] rom, Offsets o, int ptrTableOffset, bool hasPrice)
    {
        // A new shop is just a $00 terminator, an empty list. A new price is a zero word.
        int bytesNeeded = hasPrice ? 2 : 1;
        if (FindKab(rom, o) < bytesNeeded)
            return ShopSlotActionResult.NotEnoughKab;

        // The new data goes right after the current last shop, at ShopEnd minus the spare room.
        int shopDataOffset = o.ShopEnd - FindKab(rom, o);
        for (int i = bytesNeeded - 1; i >= 0; i--)
            rom[shopDataOffset + i] = 0x00;

        WritePointerRaw(rom, ptrTableOffset, shopDataOffset - o.ShopPtrAdd);
        return ShopSlotActionResult.Success;
    }

    /// <summary>
    /// Change a shop slot's pointer to any address inside the shop data range.
    /// </summary>
    public static bool TryChangePointer(byte[] rom, Offsets o, int ptrTableOffset, int newAbsoluteAddress, out string error)
    {
        int newPtr = newAbsoluteAddress - o.ShopPtrAdd;
        // The range is relative and includes both ends: 0 through ShopMaxDataLength.
        if (newPtr < 0 || newPtr > o.ShopMaxDataLength)
        {
            error = $"Pointer is out of range.\nMust be between {o.ShopPtrAdd:X}-{o.ShopPtrAdd + o.ShopMaxDataLength:X}.";
            return false;
        }

        WritePointerRaw(rom, ptrTableOffset, newPtr);
        error = null;
        return true;
    }
}
