// Stand-in for Android.Graphics.Paint over a SkiaSharp SKPaint.
using SkiaSharp;

namespace Android.Graphics;

/// <summary>
/// Unlike Android's Paint, nothing is settable.
/// </summary>
public class Paint : Java.Lang.Object
{
    internal SKPaint Sk { get; private set; } = new();

    public Paint() { }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Sk?.Dispose();
            Sk = null;
        }
        base.Dispose(disposing);
    }
}
