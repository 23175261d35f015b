namespace DraleVel.ViewModels;

/// <summary>Image measures shared by the graphics views.</summary>
public static class ImageUtilities
{
    /// <summary>Pixels per side of an NES tile.</summary>
    public const int TileSizePx = 8;
}
