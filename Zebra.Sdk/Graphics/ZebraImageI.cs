using System.IO;

namespace Zebra.Sdk.Graphics
{
    /// <summary>
    /// An image the SDK can print: what both ZebraImageFactory classes return.
    /// </summary>
    public interface ZebraImageI
    {
        int Width { get; }

        int Height { get; }

        /// <summary>Resizes the image; false (and no change) unless both sizes are positive.</summary>
        bool ScaleImage(int width, int height);

        /// <summary>Writes the 1-bit dithered image as PNG.</summary>
        void WriteDitheredPng(Stream pngDataStream);

        /// <summary>The dithered PNG as Base64 text, in UTF-8 bytes.</summary>
        byte[] GetDitheredB64EncodedPng();
    }
}
