// Places two stamps on an ImageOverlayView by touch, drags the second, draws the view and prints it
// ('#' stamp, '.' background), then tears the view tree down with RemoveAndDisposeChildren.
using Android.App;
using Android.Graphics;
using Android.Views;
using JalmeTra.BigBang.Droid;
using JalmeTra.BigBang.Droid.Views;

var stamp = Bitmap.CreateBitmap(4, 4, Bitmap.Config.Argb8888);
for (var i = 0; i < 16; i++) stamp.SetPixel(i % 4, i / 4, Color.Black);

var overlay = new ImageOverlayView(Application.Context) { BitmapToDraw = stamp };
overlay.Layout(0, 0, 24, 8);
foreach (var (action, x, y) in new[] { (MotionEventActions.Down, 4f, 4f), (MotionEventActions.Up, 4f, 4f),
             (MotionEventActions.Down, 10f, 4f), (MotionEventActions.Move, 19f, 4f), (MotionEventActions.Up, 19f, 4f) })
    overlay.OnTouchEvent(MotionEvent.Obtain(0, 0, action, x, y, 0));

var screen = Bitmap.CreateBitmap(24, 8, Bitmap.Config.Argb8888);
overlay.Draw(new Canvas(screen));
var row = new int[24];
for (var y = 0; y < 8; y++)
{
    screen.GetPixels(row, 0, 24, 0, y, 24, 1);
    Console.WriteLine(string.Concat(row.Select(p => p == Color.Black.ToArgb() ? '#' : '.')));
}

var root = new Window().DecorView;
((ViewGroup)root).AddView(overlay);
root.RemoveAndDisposeChildren();
Console.WriteLine($"torn down: overlay handle {(overlay.Handle == IntPtr.Zero ? "released" : "live")}, children left {((ViewGroup)root).ChildCount}");
