using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DraleVel.Services;

namespace DraleVel.ViewModels;

/// <summary>Names and pre-rendered poses for the Classes page's sprite panel.</summary>
public sealed record ClassSprite(string Name, IImage Standing, IImage DeadGrayscale);

/// <summary>
/// Renders each class's standing and dead/grayscale 24x24 sprites into bitmaps.
/// </summary>
public static class ClassSpriteBuilder
{
    /// <summary>
    /// The loop index is used as the class number when decoding, so classNames must be in the same
    /// order as the classes in the ROM. Both poses are 24x24.
    /// </summary>
    public static List<ClassSprite> BuildAll(byte[] rom, DraleVel.Types.ProjectData data, List<string> classNames)
    {
        var sprites = new List<ClassSprite>(classNames.Count);
        for (var i = 0; i < classNames.Count; i++)
        {
            var standing = ClassSpriteReader.DecodeStanding(rom, data, i);
            var dead = ClassSpriteReader.DecodeDeadGrayscale(rom, data, i);
            sprites.Add(new ClassSprite(
                classNames[i],
                BitmapBuilder.CreateBitmap(standing, 24, 24),
                BitmapBuilder.CreateBitmap(dead, 24, 24)));
        }
        return sprites;
    }
}
