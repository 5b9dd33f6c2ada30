// Stand-in for Android.Graphics.Canvas: draws into its bitmap through a SkiaSharp SKCanvas.
using SkiaSharp;

namespace Android.Graphics;

/// <summary>
/// Unlike Android's Canvas, only DrawColor and DrawBitmap exist here.
/// </summary>
public class Canvas : Java.Lang.Object
{
    SKCanvas sk;

    public Canvas(Bitmap bitmap) => sk = new SKCanvas(bitmap.Sk);

    public void DrawColor(Color color)
    {
        sk.Clear(new SKColor(unchecked((uint)color.ToArgb())));
        sk.Flush();
    }

    public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
    {
        sk.DrawBitmap(bitmap.Sk, left, top, paint?.Sk);
        sk.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            sk?.Dispose();
            sk = null;
        }
        base.Dispose(disposing);
    }
}
