/*
 * Gives the setting keys and default tints for the square and land selection, both "#AARRGGBB" red
 * with different alpha.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public static class WorldMapSquareTints
    {
        public const string SquareTintKey = "BSelectSquareTint";
        public const string LandTintKey = "BSelectLandTint";

        public const string DefaultSquareTint = "#40FF0000";
        public const string DefaultLandTint = "#B0FF0000";
    }
}
