namespace DraleVel.Models;

/// <summary>
/// Default labels for special tile identifiers.
/// </summary>
public static class DefaultSpecialTileLabels
{
    /// <summary>
    /// Creates the default special tile labels.
    /// </summary>
    /// <returns>The default special tile labels.</returns>
    public static List<string> CreateDefaults() =>
    [
        "Door - Open Rooms",
        "Door - Close Rooms",
        "Door - Locked Door",
        "Move - Need Crown",
        "Move - Need Cube",
        "Move - Need 4 Orbs",
        "Orb - Earth Orb",
        "Orb - Fire Orb",
        "Orb - Water Orb",
        "Orb - Air Orb",
        "Misc - Lower HP",
        "Misc - Use Lute",
        "Misc - Use Rod",
    ];
}
