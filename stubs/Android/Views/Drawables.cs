// Stand-in for Android.Graphics.Drawables: Drawable (with its callback) and ColorDrawable.
namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public interface ICallback : Android.Runtime.IJavaObject { }
        /// <summary>
        /// Held strongly; Android's Drawable holds it weakly.
        /// </summary>
        public ICallback Callback { get; private set; }
        public void SetCallback(ICallback cb) => Callback = cb;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) => Color = color;
        public Color Color { get; }
    }
}
