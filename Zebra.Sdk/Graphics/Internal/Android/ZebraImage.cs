/*
 * Wraps an Android bitmap so the printing code can work with it. The constructors take a bitmap, a
 * file path or a stream, and reject null or undecodable input with ArgumentException.
 * WriteDitheredPng hands the image to DitheredImageProvider, unpacks the packed one-bit rows it
 * writes into an RGB565 bitmap and compresses that as PNG. GetDitheredB64EncodedPng returns the
 * same PNG as Base64 text in UTF-8 bytes. ScaleImage replaces the wrapped bitmap, so later reads
 * see the scaled pixels.
 */
using System;
using System.IO;
using AndroidBitmap = Android.Graphics.Bitmap;
using AndroidBitmapConfig = Android.Graphics.Bitmap.Config;
using AndroidColor = Android.Graphics.Color;

namespace Zebra.Sdk.Graphics.Internal.Android
{
    // android native implementation of ZebraImageI

    internal class ZebraImage : ZebraImageInternal, ZebraImageI, IDisposable
    {
        private AndroidBitmap image;

        private bool disposedValue = false;

        public ZebraImage(AndroidBitmap image)
        {
            this.image = image ?? throw new ArgumentException("Image arg cannot be null");
        }

        public ZebraImage(string imageFilePath)
        {
            if(String.IsNullOrEmpty(imageFilePath))
            {
                throw new ArgumentException("Image path arg cannot be null");
            }
            // DecodeFile returns null for a missing or undecodable file, which is turned into
            // ArgumentException.
            image = global::Android.Graphics.BitmapFactory.DecodeFile(imageFilePath);
            if (image == null)
            {
                throw new ArgumentException("Invalid image");
            }
        }

        public ZebraImage(Stream imageStream)
        {
            if (imageStream == null)
            {
                throw new ArgumentException("Image stream arg cannot be null");
            }
            image = global::Android.Graphics.BitmapFactory.DecodeStream(imageStream);
            if (image == null)
            {
                throw new ArgumentException("Invalid image");
            }
        }


        public int Height => image.Height;

        public int Width => image.Width;

        public byte[] GetDitheredB64EncodedPng()
        {
            using (var finalPng = new BinaryWriter(new MemoryStream()))
            {
                WriteDitheredPng(finalPng.BaseStream);
                return System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(((MemoryStream)(finalPng.BaseStream)).ToArray()));
            }
        }

        /// <summary>
        /// Returns one row of color ints from GetPixels; a rowIndex at or past Height gives null.
        /// </summary>
        public int[] GetRow(int rowIndex)
        {
            if (rowIndex >= image.Height)
                return null;

            var width = image.Width;
            var pixels = new int[width];
            image.GetPixels(pixels, 0, width, 0, rowIndex, width, 1);
            return pixels;
        }

        public bool ScaleImage(int width, int height)
        {
            if ((width <= 0) || (height <= 0))
                return false;

            // Non-positive sizes leave the image untouched and return false. Otherwise the bitmap
            // is replaced by a filtered, scaled copy.
            image = AndroidBitmap.CreateScaledBitmap(image, width, height, true);
            return true;
        }

        public void WriteDitheredPng(Stream pngDataStream)
        {
            using (var copy = new BinaryWriter(new MemoryStream()))
            {
                DitheredImageProvider.GetDitheredImage(this, copy.BaseStream);

                // create an image after removing the padding
                int widthInBytes = (Width / 8) + (Width % 8 == 0 ? 0 : 1);
                using AndroidBitmap newImage = AndroidBitmap.CreateBitmap(this.Width, this.Height, AndroidBitmapConfig.Rgb565);
                RemovePixelPaddingFromRaster(this.Width, this.Height, copy, newImage, widthInBytes);
                newImage.Compress(AndroidBitmap.CompressFormat.Png, 100, pngDataStream);
            }
        }

        /// <summary>
        /// Removes the extra padding from the image, since they're png stored row by row.
        /// </summary>
        private void RemovePixelPaddingFromRaster(int width, int height, BinaryWriter ditheredBytes, AndroidBitmap bufferedImage, int rowWidthInBytes)
        {
            // Pixel j of row i is bit 7 - j % 8 of byte i * rowWidthInBytes + j / 8, most
            // significant bit first; a clear bit becomes black and a set bit white. For width 10,
            // pixel 9 of row 1 is mask 0x40 in byte 3, and the last 6 bits of each row's second
            // byte are skipped.
            var byteBuffer = ((MemoryStream)(ditheredBytes.BaseStream)).ToArray();

            // check each rasterized image value to see if it's black or white
            byte color = 0;
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    color = byteBuffer[i * rowWidthInBytes + j / 8];
                    color = (byte)((color & (1 << (7 - (j % 8)))) == 0 ? 0 : 1);
                    bufferedImage.SetPixel(j, i, (color == 0) ? AndroidColor.Black : AndroidColor.White);
                }
            }
        }


        /// <summary>
        /// Calls after the first do nothing. The bitmap is only disposed when this is called with
        /// disposing true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if(image != null)
                    {
                        image.Dispose();
                        image = null;
                    }
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reached through an IDisposable reference or a
        /// using statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
        }
    }
}
