// Stand-in for Android.Graphics.BitmapFactory: SkiaSharp decodes; undecodable data gives null, as on Android.
using SkiaSharp;

namespace Android.Graphics;

public class BitmapFactory : Java.Lang.Object
{
    public static Bitmap DecodeFile(string pathName)
    {
        if (!File.Exists(pathName))
            return null;
        using var file = File.OpenRead(pathName);
        return DecodeStream(file);
    }

    /// <summary>Reads the stream to its end (it stays open) and decodes it to an Argb8888 bitmap.</summary>
    public static Bitmap DecodeStream(Stream stream)
    {
        if (stream == null)
            return null;
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        using var data = SKData.CreateCopy(bytes.ToArray());
        using var codec = SKCodec.Create(data);
        if (codec == null)
            return null;
        var sk = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
        return sk == null ? null : new Bitmap(sk);
    }
}
