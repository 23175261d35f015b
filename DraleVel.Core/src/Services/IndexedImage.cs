namespace DraleVel.Services;

/// <summary>
/// An image to write as indexed PNG/BMP: one palette index per pixel, row-major, Width * Height
/// long. Palette entries are RGB in the low 24 bits; Transparent, when given, flags palette
/// entries written as transparent.
/// </summary>
public sealed record IndexedImage(int Width, int Height, uint[] Palette, byte[] Pixels, bool[]? Transparent = null);

/// <summary>
/// An image read from a PNG or BMP file. Argb is always filled, one 0xAARRGGBB per pixel,
/// row-major. Indices and Palette are set only for indexed files and are null otherwise.
/// </summary>
public sealed class DecodedImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required uint[] Argb { get; init; }
    public byte[]? Indices { get; init; }
    public uint[]? Palette { get; init; }
}
