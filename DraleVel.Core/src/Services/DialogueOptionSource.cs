/*
 * Lists sixteen sources a dialogue option's value can come from, and whether that value is one
 * byte or a two-byte word.
 */
namespace DraleVel.Services;

public enum DialogueOptionSource
{
    DialogueText,
    Sprite,
    Battle,
    Weapon,
    Armor,
    Gold,
    NNTeleport,
    NOTeleport,
    ItemIndex,
    ItemAddress,
    MapAddress,
    ItemOrMapAddress,
    ItemOrCanoeAddress,
    Fanfare,
    RawDecimal,
    RawHex,
}

public enum DialogueValueWidth
{
    /// <summary>A single byte.</summary>
    Byte,
    /// <summary>A word (two bytes).</summary>
    Word,
}
