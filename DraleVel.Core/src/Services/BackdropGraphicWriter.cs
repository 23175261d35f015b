using DraleVel.Models;
using DraleVel.Types;

namespace DraleVel.Services;

/// <summary>Writes a backdrop back, the inverse of BackdropGraphicReader.</summary>
public static class BackdropGraphicWriter
{
    public static void Write(byte[] rom, ProjectData data, int backdropIndex, BackdropGraphicData graphic)
    {
        int tileOffset = BackdropGraphicReader.TileOffset(data, backdropIndex);
        for (int tile = 0; tile < BackdropGraphicData.TileCount; tile++)
        {
            var pixels = new byte[BackdropGraphicData.BytesPerTile];
            Array.Copy(graphic.Bitmap, tile * BackdropGraphicData.BytesPerTile, pixels, 0, pixels.Length);
            // EncodeTile keeps the low two bits, the colour slot; the palette-line nibble is dropped.
            ChrTileDecoder.EncodeTile(rom, tileOffset + tile * BackdropGraphicReader.ChrBytesPerTile, pixels);
        }
        Array.Copy(graphic.Palette, 0, rom, BackdropGraphicReader.PaletteOffset(data, backdropIndex), 4);
    }
}
