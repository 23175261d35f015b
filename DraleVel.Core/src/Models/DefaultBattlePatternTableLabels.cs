using System.Collections.Generic;

namespace DraleVel.Models;

/// <summary>
/// Provides hardcoded labels for the sixteen battle pattern table names (0-15, truncated to fit an 80px cell).
/// </summary>
public static class DefaultBattlePatternTableLabels
{
    /// <summary>
    /// Must keep exactly sixteen entries, indexed by PatternTableIndex 0–15. A new list is built on
    /// every call.
    /// </summary>
    public static List<string> CreateDefaults() => [
        "Imp - Wolf - Iguana - Giant",
        "Sahag - Pirate - Shark - BigEye",
        "Bone - Creep - Hyena - Ogre",
        "Asp - Lobster - Bull - Troll",
        "Image - Geist - Worm - Eye",
        "Medusa - Catman - Pede - Tiger",
        "Vamp - Gargoyle - Earth - Dragon 1",
        "Slime - Spider - Manticor - Ankylo",
        "Mummy - Coctric - Wyvern - Tyro",
        "Caribe - Gator - Ocho - Hydra",
        "Sentry - Water - Naga - Chimera",
        "Wizard - Garland - Dragon 2 - Golem",
        "Badman - Astos - Madpony - Warmech",
        "Kary -- Lich",
        "Kraken -- Tiamat",
        " ---- Chaos ----",
    ];
}
