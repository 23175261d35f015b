/*
 * Reads a chest's item, stored as index + 1 so a stored 0 returns -1, and an item's price as a
 * 16-bit little-endian value, two bytes per item.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalTreasureChestReader
{
    public static int ReadItemIndex(byte[] rom, ProjectData data, int tcIndex)
    {
        int offset = data.RomValues.GetOffset("TreasureOffset") + tcIndex;
        return rom[offset] - 1;
    }

    public static int ReadItemPrice(byte[] rom, ProjectData data, int itemIndex)
    {
        int offset = data.RomValues.GetOffset("ItemPriceOffset") + (itemIndex << 1);
        return rom[offset] + (rom[offset + 1] << 8);
    }
}
