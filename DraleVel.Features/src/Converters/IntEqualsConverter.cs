using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace DraleVel.Converters;

/// <summary>
/// True when the bound number equals the parameter (radio buttons over one number); checking a button writes its
/// parameter back.
/// </summary>
public sealed class IntEqualsConverter : IValueConverter
{
    public static readonly IntEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IConvertible && parameter is not null
           && System.Convert.ToInt32(value, CultureInfo.InvariantCulture) == System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is not null
            ? System.Convert.ChangeType(System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture),
                Nullable.GetUnderlyingType(targetType) ?? targetType, CultureInfo.InvariantCulture)
            : BindingOperations.DoNothing;
}
