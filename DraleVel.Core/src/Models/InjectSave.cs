namespace DraleVel.Models;

/// <summary>
/// Names of the save targets (the ROM areas a serializer writes back) that graphic regions name
/// through nameof.
/// </summary>
public enum InjectSave
{
    Bank00BaseOffset,
    Bank09ChrData,
    Bank09ChrData2,
    MinigameChr,
    MinimapCrestChr,
    MinimapCrestPlacement,
    MinimapNametable,
    MinimapSpriteChr,
    MinimapTitleChr,
    MinimapTitlePlacement,
    OrbChr,
    OverworldPatternTableOffset,
    StorySecondaryAttrib,
}
