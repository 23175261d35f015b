/*
 * Lists three teleport kinds: from the overworld, between standard maps, and to the overworld.
 */
namespace DraleVel.Models
{
    public enum TeleportKind
    {
        FromOverworld,
        BetweenStandardMaps,
        ToOverworld
    }
}
