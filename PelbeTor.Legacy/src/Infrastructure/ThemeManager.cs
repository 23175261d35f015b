using System.Windows;

namespace PelbeTor.Desktop.Infrastructure;

/// <summary>
/// Applies the dark or light brush dictionary (Themes/Dark.xaml, Themes/Light.xaml) to the
/// application and remembers the choice in %LOCALAPPDATA%/PelbeTor-Legacy/theme.txt.
/// </summary>
public static class ThemeManager
{
    private static ResourceDictionary? applied;

    private static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor-Legacy", "theme.txt");

    public static AppTheme CurrentTheme { get; private set; } = AppTheme.Dark;

    /// <summary>Raised after the theme dictionary has been swapped.</summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>Loads the stored choice (dark when none or unreadable) and applies it.</summary>
    public static void Initialize()
    {
        var theme = AppTheme.Dark;
        try
        {
            if (File.Exists(PreferencePath) && Enum.TryParse(File.ReadAllText(PreferencePath).Trim(), out AppTheme stored)
                && Enum.IsDefined(stored))
                theme = stored;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        Apply(theme);
    }

    public static void ToggleTheme()
    {
        Apply(CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, CurrentTheme.ToString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void Apply(AppTheme theme)
    {
        var resources = Application.Current.Resources.MergedDictionaries;
        var dictionary = new ResourceDictionary
        {
            Source = new Uri($"/PelbeTor.Legacy;component/src/Themes/{theme}.xaml", UriKind.Relative)
        };
        if (applied is not null) resources.Remove(applied);
        resources.Add(dictionary);
        applied = dictionary;
        CurrentTheme = theme;
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }
}
