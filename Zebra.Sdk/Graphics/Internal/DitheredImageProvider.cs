using System;
using System.IO;

namespace Zebra.Sdk.Graphics.Internal
{
    /// <summary>
    /// Floyd-Steinberg dithering to a 1-bit raster: each row padded to whole bytes, most significant bit first,
    /// a set bit white and a clear bit black. Transparent pixels count as white; padding bits are white.
    /// </summary>
    internal static class DitheredImageProvider
    {
        public static void GetDitheredImage(ZebraImageInternal image, Stream output)
        {
            int width = image.Width;
            var row = new byte[(width + 7) / 8];
            // Errors carried to this row and the next, in sixteenths, with one spare entry at each side.
            var current = new int[width + 2];
            var next = new int[width + 2];
            for (int y = 0; y < image.Height; y++)
            {
                int[] pixels = image.GetRow(y);
                Array.Clear(row);
                for (int x = 0; x < width; x++)
                {
                    int level = Luminance(pixels[x]) + current[x + 1] / 16;
                    bool white = level >= 128;
                    int error = level - (white ? 255 : 0);
                    current[x + 2] += error * 7;
                    next[x] += error * 3;
                    next[x + 1] += error * 5;
                    next[x + 2] += error;
                    if (white)
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                }
                for (int x = width; x < row.Length * 8; x++)
                    row[x / 8] |= (byte)(0x80 >> (x % 8));
                output.Write(row, 0, row.Length);
                (current, next) = (next, current);
                Array.Clear(next);
            }
        }

        private static int Luminance(int argb)
        {
            int a = (argb >> 24) & 0xFF, r = (argb >> 16) & 0xFF, g = (argb >> 8) & 0xFF, b = argb & 0xFF;
            int gray = (r * 299 + g * 587 + b * 114) / 1000;
            return (gray * a + 255 * (255 - a)) / 255;
        }
    }
}
