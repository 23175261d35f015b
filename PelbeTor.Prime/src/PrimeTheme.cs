/*
 * Switches the application between light and dark palettes by replacing brush resources under
 * fixed keys. Plot controls in open windows are then asked to redraw. Series maps a few named
 * colours onto themed series brushes.
 */
using System.Windows;
using System.Windows.Media;
using PelbeTor.Core;

namespace PelbeTor.Prime.App;

internal static class PrimeTheme
{
    /// <summary>
    /// Set only by Apply.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// FindResource throws when the key is absent, so this depends on resources already being
    /// present.
    /// </summary>
    public static Brush Brush(string key) => (Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// This touches Application resources and windows, so it must run on the UI thread. Replacing
    /// the entries updates DynamicResource references.
    /// </summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, light, darkColor) in Palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkColor : light));
            // Freezing makes the brush immutable and shareable across threads.
            brush.Freeze();
            System.Windows.Application.Current.Resources[key] = brush;
        }
        foreach (Window w in System.Windows.Application.Current.Windows) Refresh(w);
    }

    /// <summary>
    /// Walks the visual tree depth first and descends into children even below a plot it has
    /// already refreshed.
    /// </summary>
    private static void Refresh(System.Windows.DependencyObject node)
    {
        if (node is ScientificPlot p) p.RefreshTheme();
        else if (node is CurvePlot c) c.InvalidateVisual();
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            Refresh(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// Only exact colour matches are mapped, so Colors.RoyalBlue (#4169E1) becomes SeriesBlueBrush
    /// (#80B5FF when dark). Non-solid brushes and any other colour are returned unchanged.
    /// </summary>
    public static Brush Series(System.Windows.Media.Brush original)
    {
        if (original is not SolidColorBrush sb) return original;
        var key = sb.Color == System.Windows.Media.Colors.RoyalBlue ? "SeriesBlueBrush"
            : sb.Color == System.Windows.Media.Colors.DarkOrange ? "SeriesOrangeBrush"
            : sb.Color == System.Windows.Media.Colors.Teal ? "SeriesTealBrush"
            : sb.Color == System.Windows.Media.Colors.MediumVioletRed ? "SeriesPinkBrush"
            : sb.Color == System.Windows.Media.Colors.OliveDrab ? "SeriesGreenBrush"
            : sb.Color == System.Windows.Media.Colors.DarkViolet ? "SeriesVioletBrush"
            : sb.Color == System.Windows.Media.Colors.Gray ? "MutedBrush"
            : null;
        // The returned brush is the current resource, so a caller that keeps it holds the old
        // colour after a theme switch.
        return key == null ? original : Brush(key);
    }

    // (resource key, light colour, dark colour)
    private static readonly (string Key, string Light, string Dark)[] Palette = {
        ("CanvasBrush", "#F3F5FA", "#101827"),
        ("PanelBrush", "#FFFFFF", "#182235"),
        ("InkBrush", "#1E2D43", "#E8EEF9"),
        ("MutedBrush", "#536477", "#B8C5D9"),
        ("LineBrush", "#DCE3EE", "#41516B"),
        ("GridBrush", "#EDF1F6", "#2C3B52"),
        ("SoftBrush", "#EAF0F8", "#243349"),
        ("FieldBrush", "#FFFFFF", "#1D293C"),
        ("FieldBorderBrush", "#8090A7", "#6B7E9A"),
        ("ReadOnlyBrush", "#F2F5FA", "#202F43"),
        ("DisabledBrush", "#E4E9F0", "#222D40"),
        ("DisabledInkBrush", "#566579", "#ACBAD0"),
        ("SelectionBrush", "#DAE8FA", "#354B68"),
        ("SelectionInkBrush", "#122E53", "#F5F8FF"),
        ("AccentBrush", "#B45309", "#B45309"),
        ("AccentTextBrush", "#9A4909", "#FFBF80"),
        ("SeriesBlueBrush", "#4169E1", "#80B5FF"),
        ("SeriesOrangeBrush", "#AF5100", "#FFB459"),
        ("SeriesTealBrush", "#008080", "#5FD9D1"),
        ("SeriesPinkBrush", "#C71585", "#FFA5DB"),
        ("SeriesGreenBrush", "#527420", "#B6DB75"),
        ("SeriesVioletBrush", "#9400D3", "#C3ADFF")
    };
}
