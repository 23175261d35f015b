/*
 * Two one-way WPF binding converters. One turns pulse-sequence and gradient-shape enum values into
 * display labels, and the other returns a highlight brush when a navigation index matches the
 * current page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Desktop.Infrastructure;

public sealed class ScientificNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        PulseSequence.PgseStimulatingEcho => "PGSE / PGSTE",
        PulseSequence.PgsteBipolarLongitudinalEddyCurrentDelay => "PGSTE-BPP",
        GradientShape.Rectangular => "Rectangular",
        GradientShape.Sinusoidal => "Senoidal",
        GradientShape.SmoothedSmsq10100 => "SMSQ10.100 · suavizada",
        _ => value
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class NavigationBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] is compared through its string form, so a string "2" matches an int page 2;
        // values[1] must already be an int.
        if (values.Length == 2 && int.TryParse(values[0]?.ToString(), out var selected)
            && values[1] is int page && selected == page)
        {
            // Falls back to transparent when there is no running application or no SelectedBrush
            // resource.
            return Application.Current?.TryFindResource("SelectedBrush") as Brush ?? Brushes.Transparent;
        }
        return Brushes.Transparent;
    }

    public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
