using Android.Graphics;
using System.IO;
using Zebra.Sdk.Graphics.Internal.Android;

namespace Zebra.Sdk.Graphics
{
    /// <summary>
    /// Creates <see cref="ZebraImageI"/> instances.
    /// </summary>
    public class ZebraImageFactory
    {
        /// <exclude />
        private ZebraImageFactory()
        {
        }

        /// <summary>
        /// Returns a <see cref="ZebraImageI"/> instance for the specified image.
        /// 
        /// Will throw an exception if the the image is null.
        /// </summary>
        /// <param name="image">The image file.</param>
        /// <returns>The <see cref="ZebraImageI"/> instance.</returns>
        public static ZebraImageI GetImage(Bitmap image)
        {
            // ZebraImage throws ArgumentException for a null bitmap.
            return new ZebraImage(image);
        }

        /// <summary>
        /// Returns a <see cref="ZebraImageI"/> by loading the image from the specified
        /// fully-qualified path.
        /// 
        /// Will throw an exception if the path is null or the image could not be loaded.
        /// </summary>
        /// <param name="fullPath">The full path to the image.</param>
        /// <returns>The <see cref="ZebraImageI"/> instance.</returns>
        public static ZebraImageI GetImage(string fullPath)
        {
            // Throws ArgumentException when the path is null or empty, or when BitmapFactory
            // cannot decode the file.
            return new ZebraImage(fullPath);
        }

        /// <summary>
        /// Returns a <see cref="ZebraImageI"/> for the provided <see cref="Stream"/>.
        /// 
        /// Will throw an exception if the stream is null or if there is no
        /// image associated with the stream.
        /// </summary>
        /// <param name="imageData">The data of the image.</param>
        /// <returns>The <see cref="ZebraImageI"/> instance.</returns>
        public static ZebraImageI GetImage(Stream imageData)
        {
            // Throws ArgumentException for a null stream or for data BitmapFactory cannot decode.
            // The stream is read but not disposed.
            return new ZebraImage(imageData);
        }
    }
}
