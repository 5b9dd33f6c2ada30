/*
 * Turns a packed one-bit raster into PNG bytes. GetImage reads the stream most significant bit
 * first, drawing a set bit black and a clear bit white, into an ARGB8888 bitmap. ImageToByteArray
 * then compresses that bitmap, which is disposed once the PNG bytes exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using AndroidBitmapConfig = Android.Graphics.Bitmap.Config;
using AndroidBitmap = Android.Graphics.Bitmap;
using AndroidColor = Android.Graphics.Color;

namespace Zebra.Sdk.Graphics.Internal
{
    class GrfToPngConverter
    {
        public static byte[] GrfToPng(Stream grfData, int width, int height)
        {
            using AndroidBitmap bitmap = GetImage(grfData, width, height);
            return ImageToByteArray(bitmap);
        }

        private static AndroidBitmap GetImage(Stream grfData, int width, int height)
        {
            int curBit = 0;
            AndroidBitmap bitmap = AndroidBitmap.CreateBitmap(width, height, AndroidBitmapConfig.Argb8888);

            // Each row starts on a whole byte, as the dithered raster pads it. A width of 10
            // consumes 2 bytes per row.
            byte curByte = (byte)grfData.ReadByte();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    bool isBlack = GetBit(curByte, curBit);
                    curBit++;
                    if (curBit > 7)
                    {
                        curBit = 0;
                        // At end of stream, ReadByte's -1 casts to 255, so missing data draws
                        // black pixels rather than failing.
                        curByte = (byte)grfData.ReadByte();
                    }
                    bitmap.SetPixel(j, i, isBlack ? AndroidColor.Black : AndroidColor.White);
                }
                // Skips the unused low bits of a row's last byte: width 10 uses 2 bits of the
                // second byte and drops 6.
                if (curBit != 0)
                {
                    curBit = 0;
                    curByte = (byte)grfData.ReadByte();
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Converts an image to a byte array
        /// </summary>
        private static byte[] ImageToByteArray(AndroidBitmap img)
        {
            byte[] byteArray = null;
            try
            {
                using (var stream = new MemoryStream())
                {
                    // Quality 100 has no effect, since PNG is lossless. Any failure is only logged
                    // and null is returned.
                    img.Compress(AndroidBitmap.CompressFormat.Png, 100, stream);
                    stream.Flush();

                    byteArray = stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            return byteArray;
        }

        private static bool GetBit(byte b, int index)
        {
            // Index 0 is the most significant bit: index 0 gives mask 0x80 and index 7 gives 0x01.
            int mask = 1 << (7 - index);
            return (b & mask) != 0;
        }
    }
}
