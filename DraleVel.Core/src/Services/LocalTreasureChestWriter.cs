/*
 * Writes the values LocalTreasureChestReader reads: the chest item as index + 1 and the item price
 * as a little-endian 16-bit value.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalTreasureChestWriter
{
    public static void WriteItemIndex(byte[] rom, ProjectData data, int tcIndex, int itemIndex)
    {
        int offset = data.RomValues.GetOffset("TreasureOffset") + tcIndex;
        rom[offset] = (byte)(itemIndex + 1);
    }

    public static void WriteItemPrice(byte[] rom, ProjectData data, int itemIndex, int price)
    {
        // Prices over 65535 are clamped so the value fits in two bytes.
        if (price > 65535)
            price = 65535;

        int offset = data.RomValues.GetOffset("ItemPriceOffset") + (itemIndex << 1);
        rom[offset] = (byte)(price & 255);
        rom[offset + 1] = (byte)(price >> 8);
    }
}
