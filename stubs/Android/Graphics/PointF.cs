// Stand-in for Android.Graphics.PointF: a class, so list.Last().X = x changes the stored point.
namespace Android.Graphics;

public class PointF : Java.Lang.Object
{
    public PointF() { }

    public float X { get; set; }

    public float Y { get; set; }
}
