namespace DraleVel.ViewModels;

/// <summary>The kinds of raw graphic data that the Raw Graphics import/export offers.</summary>
public enum RawGraphicKind
{
    /// <summary>Tiles, as CHR bytes (.chr).</summary>
    Chr,
    /// <summary>Palettes, as NES colour indexes (.pal).</summary>
    Palette,
    /// <summary>A nametable (.nam).</summary>
    Nametable,
}
