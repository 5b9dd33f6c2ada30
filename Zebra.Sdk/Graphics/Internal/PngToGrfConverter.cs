/*
 * Decodes PNG data to a bitmap and wraps it through ZebraImageFactory. DitheredImageProvider then
 * writes the dithered raster through a NaughtyBitOutputStream into memory, and those bytes are
 * returned. Undecodable data gives a null bitmap, which the ZebraImage constructor rejects with
 * ArgumentException.
 */
using Android.Graphics;
using System;
using System.IO;
using Zebra.Sdk.Graphics.Internal.Android;

#pragma warning disable CS0618 // Type or member is obsolete

namespace Zebra.Sdk.Graphics.Internal
{
    class PngToGrfConverter
    {
        public static byte[] PngToGrf(Stream pngData)
        {
            using (var bitmap = BitmapFactory.DecodeStream(pngData))
            {
                using (var tempOS = new MemoryStream())
                {
                    NaughtyBitOutputStream bitOutputStream = new NaughtyBitOutputStream(tempOS);
                    DitheredImageProvider.GetDitheredImage((ZebraImageInternal)ZebraImageFactory.GetImage(bitmap), bitOutputStream);

                    return tempOS.ToArray();
                }
            }
        }

        /// <summary>
        /// Copies the stream byte by byte until ReadByte returns -1, then rewinds to position 0 so
        /// the copy reads from its start.
        /// </summary>
        private static MemoryStream PngStreamToMemoryStream(Stream pngData)
        {
            MemoryStream memory = new MemoryStream();
            int data = 0;
            while ((data = pngData.ReadByte()) != -1)
            {
                memory.WriteByte((byte)data);
            }

            memory.Position = 0;
            return memory;
        }
    }
}
