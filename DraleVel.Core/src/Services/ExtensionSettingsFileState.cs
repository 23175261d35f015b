namespace DraleVel.Services;

/// <summary>
/// The state of an extension settings file.
/// </summary>
public enum ExtensionSettingsFileState
{
    /// <summary>The file is one this program can use.</summary>
    Usable,

    /// <summary>The file cannot be used.</summary>
    Corrupt,

    /// <summary>The file uses a newer version than this program understands.</summary>
    TooNew,
}
