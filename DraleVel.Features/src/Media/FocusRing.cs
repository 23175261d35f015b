using Avalonia;
using Avalonia.Media;
using DraleVel.Models;

namespace DraleVel.Media;

/// <summary>
/// The keyboard focus ring's colour, from the app settings: the OS accent colour ("System") or a custom colour.
/// </summary>
public static class FocusRing
{
    /// <summary>The stored token of the custom choice (<see cref="AppSettings.FocusRingColor"/>).</summary>
    private const string CustomToken = "Custom";

    /// <summary>The theme brush the focus adorner draws with; the app-wide resource set here overrides it.</summary>
    public const string BrushKey = "SystemControlFocusVisualPrimaryBrush";

    /// <summary>Used when no accent colour or custom colour can be read.</summary>
    private static readonly Color Fallback = Colors.DodgerBlue;

    public static bool IsCustom(AppSettings settings)
        => string.Equals(settings.FocusRingColor, CustomToken, StringComparison.OrdinalIgnoreCase);

    /// <summary>The stored custom colour (#RRGGBB); the system colour when none is stored or it doesn't parse.</summary>
    public static Color CustomColorOf(AppSettings settings)
        => Color.TryParse(settings.FocusRingCustomColor, out var color) ? color : SystemColor();

    /// <summary>Sets the focus ring's brush for the whole app. Does nothing before the Avalonia app exists.</summary>
    public static void Apply(AppSettings settings)
    {
        if (Application.Current is not { } app)
            return;
        app.Resources[BrushKey] = new SolidColorBrush(IsCustom(settings) ? CustomColorOf(settings) : SystemColor());
    }

    private static Color SystemColor()
        => Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? Fallback;
}
