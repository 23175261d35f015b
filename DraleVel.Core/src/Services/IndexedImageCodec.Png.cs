/*
 * Decodes a PNG held in memory into a DecodedImage. It walks the chunks after the signature and
 * gathers the header fields, the palette, the transparency data and all IDAT bodies. It then
 * inflates the joined data with zlib and unfilters it row by row into ARGB pixels. Indexed files
 * also keep their indices and palette.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DraleVel.Services;

public static partial class IndexedImageCodec
{
    /// <summary>
    /// Reads a non-interlaced PNG of any standard colour type and bit depth. Indexed files (colour
    /// type 3) also give their indices and palette, with tRNS alpha applied to the palette.
    /// </summary>
    private static DecodedImage ReadPng(byte[] data)
    {
        // colorType starts at -1 because 0 is a valid (greyscale) colour type, so -1 is how a file
        // with no IHDR chunk is detected after the loop.
        int width = 0, height = 0, bitDepth = 0, colorType = -1, interlace = 0;
        byte[] plte = null, trns = null;
        using var idat = new MemoryStream();

        // Each chunk is a 4-byte big-endian length, a 4-byte ASCII type, the body and a 4-byte
        // CRC, which is why each step moves 12 + length bytes.
        var pos = PngSignature.Length;
        while (pos + 8 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            // The 12L makes the sum 64-bit, so a huge length can't overflow past the check. A
            // length with its top bit set reads as negative and is rejected too.
            if (length < 0 || pos + 12L + length > data.Length)
                throw new InvalidDataException("The PNG file is truncated or damaged.");
            var body = data.AsSpan(pos + 8, length);
            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    bitDepth = body[8];
                    colorType = body[9];
                    interlace = body[12];
                    break;
                case "PLTE": plte = body.ToArray(); break;
                case "tRNS": trns = body.ToArray(); break;
                // A PNG may split its compressed stream over several IDAT chunks, so their bodies
                // are appended in file order.
                case "IDAT": idat.Write(body); break;
            }
            pos += 12 + length;
            // The loop stops after IEND, so any bytes after it are ignored.
            if (type == "IEND") break;
        }

        if (colorType < 0)
            throw new InvalidDataException("The PNG file has no header.");
        ValidateDimensions(width, height);
        if (interlace != 0)
            throw new InvalidDataException("Interlaced PNG files aren't supported - re-save the image without interlacing.");

        // Samples per pixel: greyscale 1, RGB 3, indexed 1, greyscale+alpha 2, RGBA 4.
        var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("The PNG file uses an unknown color type.") };
        if (colorType == 3 && plte == null)
            throw new InvalidDataException("The indexed PNG file has no palette.");

        var bitsPerPixel = channels * bitDepth;
        // Rows are rounded up to whole bytes. For example, width 10 at 2 bits per pixel gives 20
        // bits, so rowBytes = (20 + 7) / 8 = 3.
        var rowBytes = (width * bitsPerPixel + 7) / 8;
        // This is the distance the filters look back. Depths below 8 bits use 1, and 8-bit RGBA
        // gives 32 / 8 = 4.
        var bytesPerPixel = Math.Max(1, bitsPerPixel / 8);

        byte[] raw;
        using (var zlib = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
        using (var inflated = new MemoryStream())
        {
            zlib.CopyTo(inflated);
            raw = inflated.ToArray();
        }
        // Every row starts with one filter-type byte, so the data needs (rowBytes + 1) * height
        // bytes. The long keeps that product from overflowing.
        if (raw.Length < (long)(rowBytes + 1) * height)
            throw new InvalidDataException("The PNG file's image data is truncated.");

        uint[] palette = null;
        if (colorType == 3)
        {
            palette = new uint[plte.Length / 3];
            for (var i = 0; i < palette.Length; i++)
            {
                // tRNS may be shorter than the palette, and entries past its end stay fully
                // opaque.
                uint alpha = trns != null && i < trns.Length ? trns[i] : 255u;
                palette[i] = alpha << 24 | (uint)plte[i * 3] << 16 | (uint)plte[i * 3 + 1] << 8 | plte[i * 3 + 2];
            }
        }

        var argb = new uint[width * height];
        var indices = colorType == 3 ? new byte[width * height] : null;
        // previous starts as zeros, which is the prior row PNG filters use for the first row. The
        // two buffers swap after each row instead of copying.
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        // This is the largest sample value, e.g. 255 at bit depth 8 and 65535 at 16.
        var maxSample = (1 << bitDepth) - 1;
        Span<int> samples = stackalloc int[4];

        for (var y = 0; y < height; y++)
        {
            var rowStart = y * (rowBytes + 1);
            Array.Copy(raw, rowStart + 1, current, 0, rowBytes);
            // The row's first byte selects the filter that undoes the current row in place.
            Unfilter(raw[rowStart], current, previous, bytesPerPixel);

            for (var x = 0; x < width; x++)
            {
                var pixel = y * width + x;
                if (colorType == 3)
                {
                    var index = ReadSample(current, x, bitDepth);
                    // An index at or past the palette length is rejected, for example index 5 with
                    // a 4-entry palette.
                    if (index >= palette.Length)
                        throw new InvalidDataException("The PNG file references a color outside its palette.");
                    indices[pixel] = (byte)index;
                    argb[pixel] = palette[index];
                    continue;
                }
                for (var c = 0; c < channels; c++)
                    samples[c] = ReadSample(current, x * channels + c, bitDepth);
                argb[pixel] = ToArgb(colorType, samples, bitDepth, maxSample, trns);
            }

            (previous, current) = (current, previous);
        }

        // Indices and Palette stay null unless the file is indexed.
        return new DecodedImage
        {
            Width = width,
            Height = height,
            Argb = argb,
            Indices = indices,
            Palette = palette,
        };
    }
}
