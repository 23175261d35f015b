/*
 * Moves graphic data between a made ROM and image files. The cursor region's palette entries are
 * set and its bitmap is exported to an indexed image. One tile is then edited, and the image goes
 * through the codec in each format. It is imported against the original bitmap, written back, and
 * checked pixel by pixel and entry by entry. A raw CHR and palette encoding is checked on its own,
 * and an unknown image header is refused.
 */
using DraleVel.Models;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Tests.Core;

/// <summary>A graphic region exported as PNG, BMP and raw CHR, edited, and imported back.</summary>
public class GraphicsTransferTests
{
    [Theory]
    [InlineData(ImageFileFormat.Png)]
    [InlineData(ImageFileFormat.Bmp8)]
    [InlineData(ImageFileFormat.Bmp4)]
    public void ImageExportEditImport(ImageFileFormat format)
    {
        var data = TestGame.NewData();
        var rom = TestGame.MakeRom(data);
        var region = DefaultGraphicRegions.CreateCursor();
        var entries = region.PaletteVariants[0].Entries;
        // Slot 0 is never written, yet the closing check expects all four entries to read back as
        // this array.
        byte[] colours = [0x0F, 0x16, 0x27, 0x30];
        for (int slot = 1; slot < 4; slot++)
            GraphicRegionWriter.WriteEntry(rom, data, entries[slot], colours[slot]);

        var bitmap = GraphicRegionReader.ReadBitmap(rom, data, region);
        // The row count is TileCount / SheetColumns in integer division, so the layout covers
        // every tile only when the count divides evenly.
        var layout = ChrImageLayout.Sequential(region.SheetColumns, region.TileCount / region.SheetColumns);
        var palette = new ChrImagePalette(
            entries.Select(e => NesPalette.Colors[GraphicRegionReader.ReadEntry(rom, data, e)]).ToArray(),
            entries.Select(e => e.IsTransparent).ToArray());
        var image = ChrImageConverter.Export(bitmap, layout, palette);
        // The edit: a diagonal in colour 3 across the first tile.
        for (int i = 0; i < 8; i++)
            image.Pixels[i * image.Width + i] = 3;

        using var file = new MemoryStream();
        IndexedImageCodec.Write(file, image, format);
        var result = ChrImageConverter.Import(IndexedImageCodec.Read(file.ToArray()), bitmap, layout, palette);
        Assert.Null(result.Error);
        Assert.True(result.HasChanges);
        GraphicRegionWriter.WriteBitmap(rom, data, region, result.Bitmap);

        var back = GraphicRegionReader.ReadBitmap(rom, data, region);
        // Bitmap bytes hold 64 pixels per tile, row by row, so i * 8 + i is pixel (i, i) of tile
        // 0. Pixel 1 keeps the blank ROM's 0.
        Assert.All(Enumerable.Range(0, 8), i => Assert.Equal(3, back[i * 8 + i]));
        Assert.Equal(0, back[1]);
        Assert.Equal(colours, entries.Select(e => GraphicRegionReader.ReadEntry(rom, data, e)));
    }

    [Fact]
    public void RawChrAndPalette()
    {
        var bitmap = new byte[4 * 64];
        for (int i = 0; i < bitmap.Length; i++)
            bitmap[i] = (byte)(i * 7 % 4);
        var chr = RawGraphicFile.EncodeChr(bitmap);
        // Each tile's 64 two-bit pixels pack into 16 bytes.
        Assert.Equal(4 * 16, chr.Length);
        Assert.Equal(bitmap, RawGraphicFile.DecodeChr(chr, 4));
        Assert.Equal(new byte[] { 0x16, 0x27, 0x0F, 0x0F }, RawGraphicFile.EncodePalette([0x16, 0x27]).Take(4));
    }

    [Fact]
    public void UnknownImageFormatRefused()
    {
        var error = Assert.Throws<InvalidDataException>(() => IndexedImageCodec.Read("GIF89a"u8.ToArray()));
        Assert.Equal("Unsupported image format - use a PNG or BMP file.", error.Message);
    }
}
