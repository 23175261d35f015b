namespace DraleVel.Models;

/// <summary>
/// Default labels for sprite graphics.
/// </summary>
public static class DefaultSpriteGraphicLabels
{
    /// <summary>
    /// Creates the default sprite graphic labels.
    /// </summary>
    /// <returns>The default sprite graphic labels.</returns>
    public static List<string> CreateDefaults() =>
    [
        "Princess",
        "Woman",
        "Fatty",
        "Dancer",
        "Orb",
        "Witch",
        "Prince",
        "Soldier",
        "Scholar",
        "Mohawk",
        "Boy",
        "Sage",
        "Dwarf",
        "Mermaid",
        "Lefein",
        "King",
        "Broom",
        "Bat",
        "Garland",
        "Pirate",
        "Fairy",
        "Robot",
        "Dragon",
        "Bahamut",
        "Female Elf",
        "Elf",
        "Elf Prince",
        "Plate",
        "Titan",
        "Vampire",
    ];
}
