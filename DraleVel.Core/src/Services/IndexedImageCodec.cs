/*
 * Converts indexed images to and from PNG and BMP bytes. Write picks an encoder by format and
 * streams the whole file to the output; Read recognises the file by its leading signature, hands
 * it to the matching parser and turns low-level indexing or argument errors into an
 * InvalidDataException with a readable message. The BMP reader always returns one ARGB value per
 * pixel, and also fills Indices and Palette when the file is 8 bits or fewer per pixel. The PNG
 * helpers cover the per-row decoding steps (unpacking samples, undoing row filters, converting
 * samples to ARGB), and the nested Crc32 class supplies chunk checksums. Images wider or taller
 * than MaxDimension are rejected by ValidateDimensions.
 */
using DraleVel.Models;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace DraleVel.Services;

/// <summary>
/// PNG and BMP codecs for indexed pixel-art images. Everything is parsed and encoded here, with
/// no platform imaging dependency.
///
///   - PNG output: 8-BIT INDEXED (color type 3) so the palette is preserved byte for byte,
///     with a tRNS chunk keeping transparent entries transparent.
///   - BMP output: 4 and 8-bit indexed.
///   - BMP input: 1, 2, 4 and 8-bit indexed, 16-bit (555 by default, or bitfield masks), 24-bit,
///     and 32-bit (plain, or with bitfield / alpha masks).
///
/// Anything else is rejected with a clear message rather than mangled.
/// </summary>
public static partial class IndexedImageCodec
{
    /// <summary>
    /// Upper bound for both width and height in ValidateDimensions; at 16384 x 16384 a single ARGB
    /// buffer is still within int indexing.
    /// </summary>
    private const int MaxDimension = 16384;

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any format value other than the three handled cases,
    /// so new formats must be added here explicitly.
    /// </summary>
    public static void Write(Stream output, IndexedImage image, ImageFileFormat format)
    {
        switch (format)
        {
            case ImageFileFormat.Png:
                WritePng(output, image);
                break;
            case ImageFileFormat.Bmp8:
                WriteBmp(output, image, 8);
                break;
            case ImageFileFormat.Bmp4:
                WriteBmp(output, image, 4);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// A file that starts with neither the PNG signature nor "BM" falls through the try block and
    /// gets the unsupported-format message.
    /// </summary>
    public static DecodedImage Read(byte[] data)
    {
        try
        {
            // StartsWith on the span compares all eight signature bytes and simply returns false
            // for shorter input, so a tiny file is not an error here.
            if (data.AsSpan().StartsWith(PngSignature))
                return ReadPng(data);
            if (data.Length >= 2 && data[0] == (byte)'B' && data[1] == (byte)'M')
                return ReadBmp(data);
        }
        catch (InvalidDataException) { throw; } // already a useful, specific message
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException
                                     or ArgumentException or EndOfStreamException)
        {
            // The original exception is kept as InnerException for diagnostics while the caller
            // sees one uniform message.
            throw new InvalidDataException("The image file is truncated or damaged.", ex);
        }

        throw new InvalidDataException("Unsupported image format - use a PNG or BMP file.");
    }

    // ---- PNG ----------------------------------------------------------------

    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    private static void WritePng(Stream output, IndexedImage image)
    {
        output.Write(PngSignature);

        // IHDR is 13 bytes: width, height, depth, color type, then compression, filter and
        // interlace bytes left at 0 (deflate, standard filtering, no interlace).
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0), image.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), image.Height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 3; // color type: indexed
        WritePngChunk(output, "IHDR", ihdr);

        // Palette entries are split as 0xRRGGBB: bits 16-23 red, 8-15 green, 0-7 blue; any higher
        // bits are dropped by the byte casts.
        var plte = new byte[image.Palette.Length * 3];
        for (var i = 0; i < image.Palette.Length; i++)
        {
            plte[i * 3] = (byte)(image.Palette[i] >> 16);
            plte[i * 3 + 1] = (byte)(image.Palette[i] >> 8);
            plte[i * 3 + 2] = (byte)image.Palette[i];
        }
        WritePngChunk(output, "PLTE", plte);

        // A null Transparent array means no tRNS chunk at all, so every palette entry is opaque.
        var transparent = image.Transparent;
        if (transparent != null)
        {
            // tRNS may stop after the last transparent entry
            var lastTransparent = Array.LastIndexOf(transparent, true);
            // Example: Transparent = [false, true, false, false] gives lastTransparent 1 and alpha
            // bytes [255, 0]; entries past the chunk count as opaque.
            if (lastTransparent >= 0)
            {
                // If no entry is transparent, LastIndexOf returns -1 and the chunk is skipped
                // instead of writing an all-opaque one.
                var alpha = new byte[lastTransparent + 1];
                for (var i = 0; i <= lastTransparent; i++)
                    alpha[i] = transparent[i] ? (byte)0 : (byte)255;
                WritePngChunk(output, "tRNS", alpha);
            }
        }

        // Filter byte 0 (None) ahead of every row.
        var raw = new byte[(image.Width + 1) * image.Height];
        // Example: width 3, height 2 gives an 8-byte buffer; row 0 pixels land at 1..3 and row 1
        // at 5..7, leaving bytes 0 and 4 as the zero filter bytes.
        for (var y = 0; y < image.Height; y++)
            Array.Copy(image.Pixels, y * image.Width, raw, y * (image.Width + 1) + 1, image.Width);

        // The zlib stream must be disposed before idat.ToArray so it flushes its final block and
        // checksum; leaveOpen keeps idat readable after that.
        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(raw);

        WritePngChunk(output, "IDAT", idat.ToArray());
        WritePngChunk(output, "IEND", Array.Empty<byte>());
    }

    /// <summary>
    /// Chunk layout is big-endian length, four ASCII type bytes, data, then CRC; the same 4-byte
    /// stack buffer is reused for length and CRC.
    /// </summary>
    private static void WritePngChunk(Stream output, string type, byte[] data)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
        output.Write(header);

        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // Standard CRC-32 framing: start at all ones, run type then data through the table, and
        // invert the result.
        var crc = Crc32.Update(Crc32.Update(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(header, crc);
        output.Write(header); // CRC over type+data
    }

    /// <summary>Reads sample number <paramref name="sampleIndex"/> of a row at its native bit depth.</summary>
    private static int ReadSample(byte[] row, int sampleIndex, int bitDepth)
    {
        // At 16 bits each sample is two big-endian bytes, so sample n starts at byte 2n.
        if (bitDepth == 8) return row[sampleIndex];
        if (bitDepth == 16) return (row[sampleIndex * 2] << 8) | row[sampleIndex * 2 + 1];
        // Sub-byte samples are packed most-significant first
        var bitIndex = sampleIndex * bitDepth;
        // Example: depth 2, sample 5 gives bitIndex 10, byte 1, shift 8-2-2 = 4, mask 3, so bits
        // 5-4 of that byte are returned.
        return (row[bitIndex >> 3] >> (8 - bitDepth - (bitIndex & 7))) & ((1 << bitDepth) - 1);
    }

    /// <summary>
    /// Takes one pixel's samples in PNG channel order; maxSample is the largest value at the given
    /// depth and is only used for depths below 8.
    /// </summary>
    private static uint ToArgb(int colorType, ReadOnlySpan<int> s, int bitDepth, int maxSample, byte[] trns)
    {
        // Scale a raw sample up to 8 bits (sub-byte depths keep their full spread)
        uint Scale(int v) => bitDepth switch
        {
            8 => (uint)v,
            16 => (uint)(v >> 8),
            _ => (uint)(v * 255 / maxSample),
        };
        // tRNS for gray and RGB stores one 16-bit big-endian key per channel; index selects which
        // two bytes to compare, and a too-short chunk never matches.
        bool MatchesTrns(int index, int value)
            => trns != null && trns.Length >= index * 2 + 2
               && ((trns[index * 2] << 8) | trns[index * 2 + 1]) == value;

        // The color is transparent only when every channel equals its key; anything else gets
        // alpha 255.
        switch (colorType)
        {
            case 0: // gray, optional tRNS key
                {
                    int alpha = MatchesTrns(0, s[0]) ? 0 : 255;
                    uint g = Scale(s[0]);
                    return (uint)(alpha << 24) | g << 16 | g << 8 | g;
                }
            // For RGB all three channels must match their keys at once; a partial match stays
            // opaque.
            case 2: // RGB, optional tRNS key
                {
                    int alpha = MatchesTrns(0, s[0]) && MatchesTrns(1, s[1]) && MatchesTrns(2, s[2]) ? 0 : 255;
                    return (uint)(alpha << 24) | Scale(s[0]) << 16 | Scale(s[1]) << 8 | Scale(s[2]);
                }
            // Gray plus alpha stores alpha as the second sample, which is scaled the same way as
            // the color samples.
            case 4: // gray + alpha
                {
                    var g = Scale(s[0]);
                    return Scale(s[1]) << 24 | g << 16 | g << 8 | g;
                }
            // Color type 6 and any other value land here and read four samples as R, G, B, A.
            default: // RGBA
                return Scale(s[3]) << 24 | Scale(s[0]) << 16 | Scale(s[1]) << 8 | Scale(s[2]);
        }
    }

    /// <summary>
    /// Undoes one row's filter in place using the already-decoded previous row; bytesPerPixel sets
    /// how far back left and upLeft reach.
    /// </summary>
    private static void Unfilter(byte filter, byte[] current, byte[] previous, int bytesPerPixel)
    {
        // up = same offset in the previous row. Writes go directly to `current`; no aliasing.
        for (var x = 0; x < current.Length; x++)
        {
            // Left and upLeft count as 0 for the first pixel's bytes, as the PNG filter rules
            // require.
            var left = x < bytesPerPixel ? 0 : current[x - bytesPerPixel];
            var up = previous[x];
            var upLeft = x < bytesPerPixel ? 0 : previous[x - bytesPerPixel];
            // Additions wrap modulo 256 through the byte cast, matching how the encoder
            // subtracted; type 3 averages in int before adding.
            current[x] = filter switch
            {
                0 => current[x],
                1 => (byte)(current[x] + left),
                2 => (byte)(current[x] + up),
                3 => (byte)(current[x] + (left + up) / 2),
                4 => (byte)(current[x] + Paeth(left, up, upLeft)),
                _ => throw new InvalidDataException("The PNG file uses an unknown row filter."),
            };
        }
    }

    /// <summary>
    /// Picks whichever of left, up or up-left is closest to left + up - upLeft, preferring a then b
    /// on ties; example a=10, b=20, c=15 gives p=15, distances 5, 5, 0, so c is returned.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    // ---- BMP ----------------------------------------------------------------

    private static void WriteBmp(Stream output, IndexedImage image, int bitsPerPixel)
    {
        // Every BMP this writer produces carries a full color table of 2^bitsPerPixel entries: 16
        // for 4-bit, 256 for 8-bit.
        var paletteSize = 1 << bitsPerPixel;
        // Checking the palette size up front keeps every stored index representable at the chosen
        // depth.
        if (image.Palette.Length > paletteSize)
            throw new ArgumentException($"A {bitsPerPixel}-bit bitmap holds at most {paletteSize} colors.", nameof(image));

        // Each row is padded out to a 4-byte boundary
        var rowBytes = (image.Width * bitsPerPixel + 31) / 32 * 4;
        // File header 14 + info header 40 + color table; example 8-bit gives 1078, 4-bit gives
        // 118.
        var pixelOffset = 14 + 40 + paletteSize * 4;
        // The buffer starts zeroed, which supplies the row padding, the reserved fields,
        // compression 0 and the color table's fourth byte, and lets the 4-bit path OR nibbles in.
        var data = new byte[pixelOffset + rowBytes * image.Height];
        // bfh covers the whole buffer, so offsets past 14 here address the BITMAPINFOHEADER fields
        // directly.
        Span<byte> bfh = data.AsSpan(0);

        data[0] = (byte)'B';
        data[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bfh[2..], data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bfh[10..], pixelOffset);
        BinaryPrimitives.WriteInt32LittleEndian(bfh[14..], 40); // BITMAPINFOHEADER size
        BinaryPrimitives.WriteInt32LittleEndian(bfh[18..], image.Width);
        BinaryPrimitives.WriteInt32LittleEndian(bfh[22..], image.Height);
        BinaryPrimitives.WriteInt16LittleEndian(bfh[26..], 1); // color planes
        BinaryPrimitives.WriteInt16LittleEndian(bfh[28..], (short)bitsPerPixel);
        BinaryPrimitives.WriteInt32LittleEndian(bfh[34..], rowBytes * image.Height);
        BinaryPrimitives.WriteInt32LittleEndian(bfh[38..], 2835); // 72 DPI expressed in pixels per meter
        BinaryPrimitives.WriteInt32LittleEndian(bfh[42..], 2835);

        // BGRX color table; unused indexed slots repeat entry 0 so the exported image has no black holes
        for (var i = 0; i < paletteSize; i++)
        {
            // Reading image.Palette[0] assumes a palette of at least one entry when slots are left
            // unfilled.
            var color = i < image.Palette.Length ? image.Palette[i] : image.Palette[0];
            var o = 54 + i * 4;
            data[o] = (byte)color;
            data[o + 1] = (byte)(color >> 8);
            data[o + 2] = (byte)(color >> 16);
        }

        for (var row = 0; row < image.Height; row++)
        {
            // Example: height 4 writes image row 0 into the last stored row (index 3), since BMP
            // rows run bottom-up when the height is positive.
            var rowOffset = pixelOffset + (image.Height - 1 - row) * rowBytes; // bottom-up
            for (var x = 0; x < image.Width; x++)
            {
                var index = image.Pixels[row * image.Width + x];
                // For 4-bit output each pair of pixels shares one byte; an odd last pixel leaves
                // the low nibble as 0.
                if (bitsPerPixel == 8)
                    data[rowOffset + x] = index;
                else // high nibble holds the left pixel
                    data[rowOffset + (x >> 1)] |= (byte)((x & 1) == 0 ? (index << 4) : (index & 0x0F));
            }
        }

        output.Write(data);
    }

    /// <summary>
    /// Parses the headers, color table or channel masks, then decodes every pixel to ARGB; for
    /// indexed depths it also keeps the raw indices.
    /// </summary>
    private static DecodedImage ReadBmp(byte[] data)
    {
        var span = data.AsSpan();
        var pixelOffset = BinaryPrimitives.ReadInt32LittleEndian(span[10..]);
        var dibSize = BinaryPrimitives.ReadInt32LittleEndian(span[14..]);

        int width, height, bitsPerPixel, paletteEntries;
        var compression = 0;
        var entrySize = 4;
        // Bitfield masks for 16/32-bit files saved with BI_BITFIELDS / BI_ALPHABITFIELDS
        uint redMask = 0, greenMask = 0, blueMask = 0, alphaMask = 0;

        // The 12-byte OS/2 header uses 16-bit fields and 3-byte color-table entries with no entry
        // count, so the full 2^bpp table is read.
        if (dibSize == 12) // OS/2 1.x
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(span[18..]);
            height = BinaryPrimitives.ReadInt16LittleEndian(span[20..]);
            bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(span[24..]);
            entrySize = 3;
            paletteEntries = 0;
        }
        else if (dibSize >= 40) // BITMAPINFOHEADER and anything built from it
        {
            // Height is signed: negative means rows are stored top-down, which is handled after
            // the header is read.
            width = BinaryPrimitives.ReadInt32LittleEndian(span[18..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(span[22..]);
            bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(span[28..]);
            compression = BinaryPrimitives.ReadInt32LittleEndian(span[30..]);
            paletteEntries = BinaryPrimitives.ReadInt32LittleEndian(span[46..]);
        }
        else
            throw new InvalidDataException("The BMP file has an unknown header layout.");

        // Compression codes 1 and 2 are the RLE variants; 3 and 6 add bitfield masks; 0 is plain
        // RGB.
        if (compression is 1 or 2)
            throw new InvalidDataException("RLE-compressed bitmaps aren't supported - re-save the image uncompressed.");
        if (compression is not (0 or 3 or 6))
            throw new InvalidDataException("The BMP file uses an unsupported compression.");

        // The color table follows the DIB header; a plain BITMAPINFOHEADER stores its masks in between.
        var masksOffset = 14 + dibSize;
        // Masks are read at fixed offsets 54-69, which is right after a 40-byte header and also
        // inside the V4/V5 header's own mask fields.
        if (compression == 3 || compression == 6) // BI_BITFIELDS / BI_ALPHABITFIELDS
        {
            redMask = BinaryPrimitives.ReadUInt32LittleEndian(span[54..]);
            greenMask = BinaryPrimitives.ReadUInt32LittleEndian(span[58..]);
            blueMask = BinaryPrimitives.ReadUInt32LittleEndian(span[62..]);
            if (compression == 6 || dibSize >= 56)
                alphaMask = BinaryPrimitives.ReadUInt32LittleEndian(span[66..]);
            // Only a bare 40-byte header keeps its masks outside the header, so the color table
            // moves past 12 or 16 mask bytes; example compression 3 puts it at 66.
            if (dibSize == 40)
                masksOffset += compression == 6 ? 16 : 12;
        }
        else if (bitsPerPixel == 16)
        {
            // 555 is the default when no masks are stored (BI_RGB)
            redMask = 0x7C00;
            greenMask = 0x03E0;
            blueMask = 0x001F;
        }

        // Math.Abs turns a top-down negative height into the real row count once the direction has
        // been noted.
        var bottomUp = height >= 0;
        height = Math.Abs(height);
        ValidateDimensions(width, height);

        uint[] bitmapPalette = null;

        if (bitsPerPixel <= 8)
        {
            if (bitsPerPixel is not (1 or 2 or 4 or 8))
                throw new InvalidDataException("The BMP file uses an unsupported bit depth.");

            // Example: 8-bit with paletteEntries 16 reads 16 colors, with 0 reads 256, and with
            // 300 is capped at 256.
            var colorCount = paletteEntries > 0 ? Math.Min(paletteEntries, 1 << bitsPerPixel) : 1 << bitsPerPixel;
            bitmapPalette = new uint[colorCount];
            for (var i = 0; i < colorCount; i++)
            {
                var o = masksOffset + i * entrySize;
                // Color-table entries are stored B, G, R, so bytes are swapped into ARGB and given
                // full alpha.
                bitmapPalette[i] = 0xFF000000u | ((uint)data[o + 2] << 16) | ((uint)data[o + 1] << 8) | data[o];
            }
        }
        else if (bitsPerPixel is not (16 or 24 or 32))
            throw new InvalidDataException("The BMP file uses an unsupported bit depth.");

        // Rows are padded to 4 bytes; example width 10 at 24 bits gives (240+31)/32*4 = 32 bytes.
        var rowStride = (width * bitsPerPixel + 31) / 32 * 4;
        // The multiplication is done in long so a large stride times height cannot wrap before the
        // bounds test.
        if (pixelOffset < 0 || pixelOffset + (long)rowStride * height > data.Length)
            throw new InvalidDataException("The BMP file's image data is truncated.");

        var argb = new uint[width * height];
        var indices = bitmapPalette != null ? new byte[width * height] : null;

        for (var row = 0; row < height; row++)
        {
            // For bottom-up files the first output row is read from the last stored row.
            var rowOffset = pixelOffset + (bottomUp ? height - 1 - row : row) * rowStride;
            for (var x = 0; x < width; x++)
            {
                var pixelIndex = row * width + x;
                switch (bitsPerPixel)
                {
                    // Sub-byte pixels are packed most-significant first, the same unpacking as
                    // ReadSample; a value beyond a short color table is rejected instead of
                    // indexing out of range.
                    case 1 or 2 or 4 or 8:
                        {
                            var bitIndex = x * bitsPerPixel;
                            var value = (data[rowOffset + (bitIndex >> 3)] >> (8 - bitsPerPixel - (bitIndex & 7))) & ((1 << bitsPerPixel) - 1);
                            if (value >= bitmapPalette.Length)
                                throw new InvalidDataException("The BMP file references a color outside its palette.");
                            indices[pixelIndex] = (byte)value;
                            argb[pixelIndex] = bitmapPalette[value];
                            break;
                        }
                    case 16:
                        {
                            argb[pixelIndex] = FromMasks(BinaryPrimitives.ReadUInt16LittleEndian(span[(rowOffset + x * 2)..]),
                                                         redMask, greenMask, blueMask, alphaMask);
                            break;
                        }
                    case 24: // BGR
                        {
                            var o = rowOffset + x * 3;
                            argb[pixelIndex] = 0xFF000000u | ((uint)data[o + 2] << 16) | ((uint)data[o + 1] << 8) | data[o];
                            break;
                        }
                    // With compression 0 the top byte is ignored and alpha is forced to 255; with
                    // masks the alpha mask, if any, decides.
                    default: // 32-bit: BITMAPINFO carries no alpha, the V4/V5 alpha mask may
                        {
                            var value = BinaryPrimitives.ReadUInt32LittleEndian(span[(rowOffset + x * 4)..]);
                            argb[pixelIndex] = compression == 0
                                ? 0xFF000000u | (value & 0x00FFFFFFu)
                                : FromMasks(value, redMask, greenMask, blueMask, alphaMask);
                            break;
                        }
                }
            }
        }

        return new DecodedImage
        {
            Width = width,
            Height = height,
            Argb = argb,
            Indices = indices,
            Palette = bitmapPalette,
        };
    }

    /// <summary>
    /// Expands a masked 16/32-bit pixel to ARGB; an image without an alpha mask is treated as opaque.
    /// </summary>
    private static uint FromMasks(uint value, uint redMask, uint greenMask, uint blueMask, uint alphaMask)
        => (alphaMask == 0 ? 0xFFu : Channel(value, alphaMask)) << 24
           | Channel(value, redMask) << 16
           | Channel(value, greenMask) << 8
           | Channel(value, blueMask);

    /// <summary>
    /// Scales a masked field to 8 bits: fields narrower than 8 bits are scaled up to 0-255, wider
    /// ones keep their high byte. An empty mask yields 0.
    /// </summary>
    private static uint Channel(uint value, uint mask)
    {
        // A zero mask would make TrailingZeroCount return 32 and the scale divide by zero, so
        // empty channels return 0 early.
        if (mask == 0)
            return 0;
        var shift = BitOperations.TrailingZeroCount(mask);
        var bits = BitOperations.PopCount(mask);
        var maxValue = (1u << bits) - 1;
        var raw = (value & mask) >> shift;
        // Example: 5-bit mask 0x7C00 gives shift 10 and maxValue 31; raw 31 becomes 255 and raw 16
        // becomes 131.
        if (bits < 8)
            return raw * 255 / maxValue;
        return raw >> (bits - 8); // 8-bit and wider fields collapse to the high byte
    }

    private static void ValidateDimensions(int width, int height)
    {
        // Height is checked after Math.Abs, so a top-down file with a valid size passes; zero and
        // negative sizes are refused.
        if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
            throw new InvalidDataException("The image has invalid or unsupported dimensions.");
    }

    /// <summary>CRC-32 table-driven implementation (IEEE, reflected) for PNG chunk checksums.</summary>
    private static class Crc32
    {
        /// <summary>
        /// The table is built once on first use of the class and shared by every Update call.
        /// </summary>
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// Update does not invert; callers seed with 0xFFFFFFFF and invert the result, which lets
        /// one CRC span several buffers, as type and data are in WritePngChunk.
        /// </summary>
        public static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var bit = 0; bit < 8; bit++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
    }
}
