// Stand-in for Android.Widget (adapter views, ProgressBar, ImageView/ImageButton) and Android.Support.V4.View (ViewPager).
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public interface IListAdapter : Android.Runtime.IJavaObject { }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }
        /// <summary>
        /// Only stored: no rows are made from it, unlike Android's ListView.
        /// </summary>
        public IListAdapter Adapter { get; set; }
    }

    public class GridView : AdapterView
    {
        public GridView(Context context) : base(context) { }
        public IListAdapter Adapter { get; set; }
    }

    public class ProgressBar : View
    {
        Drawable _indeterminate, _progress;
        public ProgressBar(Context context) : base(context) { }

        public Drawable IndeterminateDrawable { get => _indeterminate; set => _indeterminate = Attach(_indeterminate, value); }
        public Drawable ProgressDrawable { get => _progress; set => _progress = Attach(_progress, value); }
    }

    public class ImageView : View
    {
        Drawable _drawable;
        public ImageView(Context context) : base(context) { }

        public Drawable Drawable => _drawable;
        public void SetImageDrawable(Drawable drawable) => _drawable = Attach(_drawable, drawable);
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object { }

    public class ViewPager : Android.Views.ViewGroup
    {
        public ViewPager(Android.Content.Context context) : base(context) { }
        /// <summary>
        /// Only stored; Android's ViewPager builds its pages from the adapter.
        /// </summary>
        public PagerAdapter Adapter { get; set; }
    }
}
