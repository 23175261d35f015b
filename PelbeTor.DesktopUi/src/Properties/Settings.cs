using System.Configuration;

namespace PelbeTor.DesktopUi.Properties;

/// <summary>
/// Per-user settings of the library (the form a Settings.settings designer file gives): the
/// representation last chosen in the ramp-average window.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("model")]
    public string RampMapPeak1DVisualization
    {
        get => (string)this[nameof(RampMapPeak1DVisualization)];
        set => this[nameof(RampMapPeak1DVisualization)] = value;
    }
}
