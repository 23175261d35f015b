/*
 * Wraps tightly packed BGRA pixels, stored row after row, in a 96 DPI unpremultiplied Avalonia
 * WriteableBitmap.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace DraleVel.ViewModels;

public static class BitmapBuilder
{
    public static WriteableBitmap CreateBitmap(byte[] bgraPixels, int width, int height)
    {
        var bitmap = new WriteableBitmap(
            new PixelSize(width, height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Unpremul);
        using var frame = bitmap.Lock();
        int rowLength = width * 4;
        for (int y = 0; y < height; y++)
            Marshal.Copy(bgraPixels, y * rowLength, frame.Address + y * frame.RowBytes, rowLength);
        return bitmap;
    }
}
