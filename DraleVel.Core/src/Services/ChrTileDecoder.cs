using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Decodes and encodes 2bpp planar tiles.
/// Each 8x8 tile occupies 16 bytes: eight bytes of the low bitplane, then
/// eight bytes of the high bitplane.
/// </summary>
public static class ChrTileDecoder
{
    /// <summary>
    /// Reads 16 bytes from tileOffset and returns 64 colour numbers from 0 to 3 in row-major order.
    /// </summary>
    public static byte[] DecodeTile(byte[] rom, int tileOffset)
    {
        var pixels = new byte[64];
        for (int row = 0; row < 8; row++)
        {
            byte low  = rom[tileOffset + row];
            byte high = rom[tileOffset + row + 8];
            for (int px = 0; px < 8; px++)
            {
                // The most significant bit is the leftmost pixel.
                int bit = 7 - px;
                int b0 = (low  >> bit) & 1;
                int b1 = (high >> bit) & 1;
                // The high plane supplies bit 1. Low 1 with high 0 gives 1, and both set gives 3.
                pixels[row * 8 + px] = (byte)((b1 << 1) | b0);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Only the low two bits of each index are stored. Higher bits are dropped, so a value of 5 is
    /// written as 1.
    /// </summary>
    public static void EncodeTile(byte[] rom, int tileOffset, byte[] colorIndices)
    {
        for (int row = 0; row < 8; row++)
        {
            byte low = 0, high = 0;
            for (int px = 0; px < 8; px++)
            {
                byte idx = colorIndices[row * 8 + px];
                int bit = 7 - px;
                if ((idx & 1) != 0) low  |= (byte)(1 << bit);
                if ((idx & 2) != 0) high |= (byte)(1 << bit);
            }
            rom[tileOffset + row]     = low;
            rom[tileOffset + row + 8] = high;
        }
    }
}
