/*
 * Encodes a 1024-byte palette-index bitmap back into a sprite graphic's 16 CHR tiles. Each 64-byte
 * block goes to the tile PicFormation assigns, matching ReadPixelBitmap.
 */
using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

public static class LocalSpriteGraphicWriter
{
    public static void WritePixelBitmap(byte[] rom, ProjectData data, int graphicIndex, byte[] bitmap)
    {
        int offset = data.RomValues.GetOffset("MapSpritePatternTableOffset") + (graphicIndex << 8);
        var block = new byte[64];

        for (int id = 0; id < 16; id++)
        {
            Array.Copy(bitmap, id * 64, block, 0, 64);
            byte romBlock = LocalSpriteGraphicReader.PicFormation[id];
            ChrTileDecoder.EncodeTile(rom, offset + romBlock * LocalSpriteGraphicReader.TileCount, block);
        }
    }
}
