/*
 * Implements the shared image factory interface by forwarding to the static ZebraImageFactory, so
 * every input becomes an Android-backed ZebraImage.
 */
using System.IO;

namespace Zebra.Sdk.Graphics.Internal
{
    internal class ZebraImageFactoryImpl : Zebra.Sdk.Graphics.Shared.IZebraImageFactory
    {
        public ZebraImageI GetImage(string fullPath)
        {
            return ZebraImageFactory.GetImage(fullPath);
        }

        public ZebraImageI GetImage(byte[] imageData)
        {
            // Disposing the stream right after the call is fine, because the ZebraImage
            // constructor decodes it at once.
            using (var memStream = new MemoryStream(imageData))
            {
                return GetImage(memStream);
            }
        }

        public ZebraImageI GetImage(Stream imageData)
        {
            return ZebraImageFactory.GetImage(imageData);
        }
    }
}
