using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using DraleVel.Types;

namespace DraleVel.Media;

/// <summary>
/// Turns an extension's own icon (the bytes of an image file, with its media type) into an image for its landing tile.
/// </summary>
public static class ExtensionIcons
{
    public static IImage? Resolve(IEditorExtension extension)
    {
        try { return Decode(extension.Icon, extension.IconMediaType); }
        catch (Exception) { return null; }
    }

    public static IImage? Resolve(IToolExtension extension)
    {
        try { return Decode(extension.Icon, extension.IconMediaType); }
        catch (Exception) { return null; }
    }

    /// <summary>Null when the extension has no icon or its bytes are no image.</summary>
    private static IImage? Decode(byte[]? icon, string? mediaType)
    {
        if (icon is not { Length: > 0 })
            return null;
        using var stream = new MemoryStream(icon, writable: false);
        if (string.Equals(mediaType, "image/svg+xml", StringComparison.OrdinalIgnoreCase))
            return SvgSource.LoadFromStream(stream) is { } svg ? new SvgImage { Source = svg } : null;
        return new Bitmap(stream);
    }
}
