/*
 * Names the image file formats Png, Bmp8 and Bmp4.
 */
namespace DraleVel.Models
{
    public enum ImageFileFormat
    {
        Png,
        Bmp8,
        Bmp4
    }
}
