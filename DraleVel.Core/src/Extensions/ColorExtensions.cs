/*
 * Formats a Color as a nine-character "#AARRGGBB" string with alpha first and two uppercase hex
 * digits per channel.
 */
using System.Drawing;
using DraleVel.Types;

namespace DraleVel.Extensions
{
    public static class ColorExtensions
    {
        public static string ToHex(this Color color)
        {
            return string.Create(9, color, static (span, c) =>
            {
                span[0] = '#';
                byte[] bytes = [c.A, c.R, c.G, c.B];
                // Channel i lands at offset 1 + 2i, e.g. G (i = 2) fills characters 5 and 6.
                for (int i = 0; i < bytes.Length; ++i) bytes[i].TryFormat(span[(1 + i * 2)..], out _, "X2");
            });
        }
    }
}
