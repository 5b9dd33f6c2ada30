/*
 * Checks the image factories and the PNG and GRF converters against bitmaps painted pixel by
 * pixel. Make builds a bitmap, Png encodes it, Pixels decodes a PNG back to ARGB ints and Row
 * reads one row through the internal image type, so every test compares plain int arrays. Colours
 * are compared as ints through the Black and White fields.
 */
using System.Text;
using Android.Graphics;
using Xunit;
using Zebra.Sdk.Graphics;
using Zebra.Sdk.Graphics.Internal;
using SharedFactory = Zebra.Sdk.Graphics.Shared.ZebraImageFactory;

namespace Sdk.Tests;

public class GraphicsTests
{
    /// <summary>
    /// Colours as the ARGB ints that GetPixels and GetRow return, so arrays compare directly.
    /// </summary>
    static readonly int Black = Color.Black, White = Color.White;

    static Bitmap Make(int width, int height, Func<int, int, Color> colorAt)
    {
        var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, colorAt(x, y));
        return bitmap;
    }

    static byte[] Png(Bitmap bitmap)
    {
        var stream = new MemoryStream();
        bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
        return stream.ToArray();
    }

    static int[] Pixels(byte[] png)
    {
        using var bitmap = BitmapFactory.DecodeStream(new MemoryStream(png));
        var pixels = new int[bitmap.Width * bitmap.Height];
        bitmap.GetPixels(pixels, 0, bitmap.Width, 0, 0, bitmap.Width, bitmap.Height);
        return pixels;
    }

    /// <summary>
    /// Reaches the row reader through the internal image type, which each factory result is cast
    /// to.
    /// </summary>
    static int[] Row(ZebraImageI image, int y) => ((ZebraImageInternal)image).GetRow(y);

    static byte[] DitheredPng(ZebraImageI image)
    {
        var png = new MemoryStream();
        image.WriteDitheredPng(png);
        return png.ToArray();
    }

    [Fact]
    public void BothFactoriesGiveTheImageFromBitmapPathStreamAndBytes()
    {
        // 3x2 with the middle column red, so row 1 reads White, Red, White whichever source made
        // the image.
        var bitmap = Make(3, 2, (x, y) => x == 1 ? Color.Red : Color.White);
        var png = Png(bitmap);
        var path = System.IO.Path.GetTempFileName();
        File.WriteAllBytes(path, png);
        try
        {
            // One image each from a bitmap, a temp file path, a stream and raw bytes through the
            // shared factory.
            var images = new[]
            {
                ZebraImageFactory.GetImage(bitmap), ZebraImageFactory.GetImage(path),
                ZebraImageFactory.GetImage(new MemoryStream(png)), SharedFactory.Current.GetImage(png),
            };
            Assert.All(images, image => Assert.Equal((3, 2, $"{White} {(int)Color.Red} {White}"), (image.Width, image.Height, string.Join(" ", Row(image, 1)))));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void GetRowGivesNullPastTheLastRow()
    {
        // A 2x2 image has rows 0 and 1; asking for row 2 gives null.
        Assert.Null(Row(ZebraImageFactory.GetImage(Make(2, 2, (x, y) => Color.Red)), 2));
    }

    [Fact]
    public void ScaleImageResizesAndRejectsSizesBelowOne()
    {
        // 4x2 with the left half black; scaling to 2x1 keeps one pixel per half, Black then White,
        // and a width of 0 is refused.
        var image = ZebraImageFactory.GetImage(Make(4, 2, (x, y) => x < 2 ? Color.Black : Color.White));
        Assert.False(image.ScaleImage(0, 1));
        Assert.True(image.ScaleImage(2, 1));
        Assert.Equal((2, 1), (image.Width, image.Height));
        Assert.Equal(new[] { Black, White }, Row(image, 0));
    }

    [Fact]
    public void DitheredPngKeepsBlackAndWhiteMixesGreyAndItsBase64IsThatPng()
    {
        // Opaque mid grey, the case dithering must mix.
        var grey = new Color(unchecked((int)0xFF808080));
        // Top two rows: black where (x + y) % 3 == 0, such as (0,0) and (2,1), white elsewhere;
        // the lower two rows are grey.
        var image = ZebraImageFactory.GetImage(Make(10, 4, (x, y) => y >= 2 ? grey : (x + y) % 3 == 0 ? Color.Black : Color.White));
        var png = DitheredPng(image);
        var pixels = Pixels(png);

        // Index i is x = i % 10, y = i / 10, so pure black and white pixels pass through dithering
        // unchanged.
        for (int i = 0; i < 20; i++)
            Assert.Equal((i % 10 + i / 10) % 3 == 0 ? Black : White, pixels[i]);
        // The 20 grey pixels dither to between 8 and 12 black, roughly half, and every one of them
        // is pure black or white.
        Assert.InRange(pixels.Skip(20).Count(p => p == Black), 8, 12);
        Assert.Equal(20, pixels.Skip(20).Count(p => p == Black || p == White));
        // The base64 text, read as UTF-8, decodes to the same bytes WriteDitheredPng wrote.
        Assert.Equal(png, Convert.FromBase64String(Encoding.UTF8.GetString(image.GetDitheredB64EncodedPng())));
    }

    [Fact]
    public void PngToGrfAndBackGivesTheDitheredImageForAWidthNotAMultipleOf8()
    {
        // Width 10 is not a multiple of 8, and the level rises with x and y; pixel (0,0) is level
        // 0, black.
        var png = Png(Make(10, 3, (x, y) => new Color(unchecked((int)0xFF000000 | (x * 25 + y * 40) * 0x010101))));

        var grf = PngToGrfConverter.PngToGrf(new MemoryStream(png));

        // One bit per pixel, rows padded to whole bytes: 10 pixels take 2 bytes per row, times 3
        // rows gives 6.
        Assert.Equal(2 * 3, grf.Length);
        // Black pixel (0,0) sets the first byte's top bit, so a set bit is black and the leftmost
        // pixel sits in the top bit.
        Assert.Equal(0x80, grf[0] & 0x80);
        // Converting the GRF back must give the same pixels as dithering the source PNG.
        Assert.Equal(Pixels(DitheredPng(ZebraImageFactory.GetImage(new MemoryStream(png)))), Pixels(GrfToPngConverter.GrfToPng(new MemoryStream(grf), 10, 3)));
    }

    [Fact]
    public void GrfToPngDrawsMissingDataBlack()
    {
        // Width 3 needs one byte per row: 0x00 makes the first row white, and the second row has
        // no byte, so it is drawn black.
        var pixels = Pixels(GrfToPngConverter.GrfToPng(new MemoryStream(new byte[] { 0x00 }), 3, 2));
        Assert.Equal(new[] { White, White, White, Black, Black, Black }, pixels);
    }

    [Fact]
    public void NullArgumentsAndUndecodableDataThrowArgumentException()
    {
        // Bytes that are no image, passed to each entry point that decodes.
        var junk = Encoding.ASCII.GetBytes("not an image");
        Assert.Throws<ArgumentException>(() => ZebraImageFactory.GetImage((Bitmap)null));
        Assert.Throws<ArgumentException>(() => ZebraImageFactory.GetImage((string)null));
        Assert.Throws<ArgumentException>(() => ZebraImageFactory.GetImage((Stream)null));
        Assert.Throws<ArgumentException>(() => SharedFactory.Current.GetImage(junk));
        // A path to no file fails the same way as undecodable bytes.
        Assert.Throws<ArgumentException>(() => SharedFactory.Current.GetImage("/nonexistent/image.png"));
        Assert.Throws<ArgumentException>(() => PngToGrfConverter.PngToGrf(new MemoryStream(junk)));
    }
}
