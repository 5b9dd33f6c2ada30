// Stand-in for Android.Graphics.Bitmap: the pixels live in a SkiaSharp SKBitmap, which also does PNG and scaling.
using SkiaSharp;

namespace Android.Graphics;

public sealed class Bitmap : Java.Lang.Object
{
    internal SKBitmap Sk { get; private set; }

    internal Bitmap(SKBitmap sk) => Sk = sk;

    public int Width => Sk.Width;

    public int Height => Sk.Height;

    public static Bitmap CreateBitmap(int width, int height, Config config)
    {
        if (width <= 0 || height <= 0)
            throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        var sk = new SKBitmap(new SKImageInfo(width, height, config.ColorType, config.AlphaType));
        sk.Erase(SKColors.Transparent);
        return new Bitmap(sk);
    }

    public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
    {
        if (dstWidth <= 0 || dstHeight <= 0)
            throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
        return new Bitmap(src.Sk.Resize(src.Sk.Info.WithSize(dstWidth, dstHeight), sampling));
    }

    public void SetPixel(int x, int y, Color color)
    {
        CheckArea(x, y, 1, 1);
        Sk.SetPixel(x, y, new SKColor(unchecked((uint)color.ToArgb())));
    }

    /// <summary>Fills <paramref name="pixels"/> with unpremultiplied packed ARGB values, as Android does.</summary>
    public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
    {
        CheckArea(x, y, width, height);
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                pixels[offset + row * stride + col] = unchecked((int)(uint)Sk.GetPixel(x + col, y + row));
    }

    public bool Compress(CompressFormat format, int quality, Stream stream)
    {
        using var data = Sk.Encode(format.Format, quality);
        if (data == null)
            return false;
        data.SaveTo(stream);
        return true;
    }

    void CheckArea(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new Java.Lang.IllegalArgumentException($"pixel area ({x}, {y}, {width}x{height}) must lie inside the {Width}x{Height} bitmap");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Sk?.Dispose();
            Sk = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only Argb8888 and Rgb565 exist, of Android's configs that also include Alpha8 and RgbaF16.
    /// </summary>
    public sealed class Config : Java.Lang.Object
    {
        public static Config Argb8888 { get; } = new(SKImageInfo.PlatformColorType, SKAlphaType.Premul);
        public static Config Rgb565 { get; } = new(SKColorType.Rgb565, SKAlphaType.Opaque);

        internal SKColorType ColorType { get; }
        internal SKAlphaType AlphaType { get; }

        Config(SKColorType colorType, SKAlphaType alphaType) => (ColorType, AlphaType) = (colorType, alphaType);
    }

    /// <summary>
    /// Only Png exists, where Android also offers Jpeg and Webp.
    /// </summary>
    public sealed class CompressFormat : Java.Lang.Object
    {
        public static CompressFormat Png { get; } = new(SKEncodedImageFormat.Png);

        internal SKEncodedImageFormat Format { get; }

        CompressFormat(SKEncodedImageFormat format) => Format = format;
    }
}
