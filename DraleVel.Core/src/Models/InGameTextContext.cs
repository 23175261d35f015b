/*
 * Sorts in-game text into fifteen contexts, from item and weapon names through dialogue to
 * credits.
 */
namespace DraleVel.Models
{
    public enum InGameTextContext
    {
        Items,
        Weapons,
        Armor,
        Gold,
        Magic,
        Classes,
        SpecialAttacks,
        Enemies,
        Dialogue,
        BattleMessages,
        Intro,
        Shop,
        StatusMenu,
        Story,
        Credits,
    }
}
