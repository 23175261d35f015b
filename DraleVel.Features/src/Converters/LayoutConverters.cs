using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Input;

namespace DraleVel.Converters;

/// <summary>
/// Formats a number into a key gesture with the parameter as format ("Alt+D{0}" with 3 gives Alt+D3); null when the
/// result is no gesture.
/// </summary>
public sealed class KeyGestureFormatConverter : IValueConverter
{
    public static readonly KeyGestureFormatConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || parameter is not string format)
            return null;
        var text = string.Format(CultureInfo.InvariantCulture, format, value);
        try
        {
            return targetType == typeof(string) ? text : KeyGesture.Parse(text);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Tiles to pixels (8 per tile). With a parameter "l;t;r;b" it gives a Thickness whose sides are the tile count times
/// each factor ("0;8;8;0" gives a top and right of 8 px per tile).
/// </summary>
public sealed class TileSizeIntConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IConvertible)
            return parameter is string ? new Thickness(0) : 0.0;
        double tiles = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (parameter is string sides)
        {
            var f = sides.Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Thickness(tiles * f[0], tiles * f[1], tiles * f[2], tiles * f[3]);
        }
        return tiles * DraleVel.ViewModels.ImageUtilities.TileSizePx;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
