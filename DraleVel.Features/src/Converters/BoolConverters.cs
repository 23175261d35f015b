using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DraleVel.Converters;

/// <summary>A selected swatch or tile gets a border; an unselected one none.</summary>
public sealed class BoolToBorderThicknessConverter : IValueConverter
{
    public static readonly BoolToBorderThicknessConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new Thickness(value is true ? 2 : 0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>True when a count is above zero (keyed resource).</summary>
public sealed class CountToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IConvertible && System.Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Visible when a count is above zero (keyed resource; Avalonia visibility is a bool).</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IConvertible && System.Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
