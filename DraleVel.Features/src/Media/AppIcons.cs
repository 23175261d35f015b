using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;

namespace DraleVel.Media;

/// <summary>
/// Loads the app's own icons from their avares:// paths: SVG files as vector images, anything else as bitmaps.
/// </summary>
public static class AppIcons
{
    private static readonly ConcurrentDictionary<string, IImage?> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// The icon at <paramref name="path"/>, or null when the path is empty or names no loadable image, so callers can fall
    /// back to another icon.
    /// </summary>
    public static IImage? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        return Cache.GetOrAdd(path, LoadUncached);
    }

    private static IImage? LoadUncached(string path)
    {
        try
        {
            var uri = new Uri(path, UriKind.RelativeOrAbsolute);
            if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return SvgSource.Load(path, null) is { } svg ? new SvgImage { Source = svg } : null;
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
