// Stand-in for Android.Views: View/ViewGroup (a plain view tree), MotionEvent, Window, and the keyboard (InputMethodManager).
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;

namespace Android.Views
{
    public class View : Java.Lang.Object, Drawable.ICallback
    {
        /// <summary>
        /// The context is dropped; Android's View keeps it as its Context.
        /// </summary>
        public View(Context context) { }
        public View(Context context, IAttributeSet attrs) : this(context) { }

        internal ViewGroup Parent { get; set; }
        int _width, _height;
        public Drawable Background { get => _background; set => _background = Attach(_background, value); }
        Drawable _background;
        bool _focused;
        public bool IsDirty { get; private set; }

        // The window's token while the view is attached to a window.
        public IBinder WindowToken => Root is Window.DecorRoot root ? root.Window.Token : null;

        View Root => Parent == null ? this : Parent.Root;

        // A drawable shown by a view calls back into it; the replaced one is let go.
        protected Drawable Attach(Drawable old, Drawable value)
        {
            if (old != null && old != value && old.Handle != IntPtr.Zero && old.Callback == this) old.SetCallback(null);
            value?.SetCallback(this);
            return value;
        }

        public void SetBackgroundColor(Android.Graphics.Color color) => Background = new Android.Graphics.Drawables.ColorDrawable(color);
        public void Invalidate() => IsDirty = true;

        /// <summary>
        /// Always gives true; Android gives false for a view that can't take focus, and moves focus
        /// off the old view.
        /// </summary>
        public bool RequestFocus()
        {
            if (Root is Window.DecorRoot root) root.Focused = this;
            return _focused = true;
        }

        public virtual View FindFocus() => _focused ? this : null;

        // Lays the view out at w x h, as the window does (OnSizeChanged when the size changes).
        public void Layout(int l, int t, int r, int b)
        {
            int oldw = _width, oldh = _height;
            _width = r - l;
            _height = b - t;
            if (_width != oldw || _height != oldh) OnSizeChanged(_width, _height, oldw, oldh);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

        // Draws the background, then the view's content.
        public virtual void Draw(Android.Graphics.Canvas canvas)
        {
            if (Background is ColorDrawable cd) canvas.DrawColor(cd.Color);
            IsDirty = false;
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;
    }

    public class ViewGroup : View
    {
        readonly List<View> _children = new();
        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public void AddView(View child)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent.");
            _children.Add(child);
            child.Parent = this;
        }

        public void RemoveAllViews()
        {
            foreach (var c in _children) c.Parent = null;
            _children.Clear();
        }

        public override View FindFocus() => base.FindFocus() ?? _children.Select(c => c.FindFocus()).FirstOrDefault(f => f != null);
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly float _x, _y;
        MotionEvent(MotionEventActions action, float x, float y)
        {
            ActionMasked = action;
            _x = x;
            _y = y;
        }

        /// <summary>
        /// The times and the meta state are ignored, unlike Android, which keeps them on the event.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new(action, x, y);
        public MotionEventActions ActionMasked { get; }
        public float GetX() => _x;
        public float GetY() => _y;
    }

    public enum WindowFeatures { ActionBar = 8 }

    [Flags]
    public enum WindowManagerFlags { TranslucentStatus = 0x4000000, DrawsSystemBarBackgrounds = unchecked((int)0x80000000) }

    public class Window : Java.Lang.Object
    {
        public Window() => DecorView = new DecorRoot(this);

        internal IBinder Token { get; } = new Binder();
        public View DecorView { get; }
        WindowManagerFlags _flags;
        WindowFeatures _features;

        public bool RequestFeature(WindowFeatures featureId)
        {
            _features |= featureId;
            return true;
        }

        public void AddFlags(WindowManagerFlags flags) => _flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => _flags &= ~flags;

        internal sealed class DecorRoot : ViewGroup
        {
            public DecorRoot(Window window) : base(null) => Window = window;
            public Window Window { get; }
            public View Focused { get; set; }
            public override View FindFocus() => Focused?.Parent != null || Focused == this ? Focused : null;
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { NotAlways = 2 }

    // The soft keyboard: shown for one window at a time.
    public class InputMethodManager : Java.Lang.Object
    {
        public IBinder ShownFor { get; private set; }

        public bool ShowSoftInput(View view, int flags)
        {
            ShownFor = view.WindowToken;
            return ShownFor != null;
        }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (windowToken == null || windowToken != ShownFor) return false;
            ShownFor = null;
            Android.Scene.Phone.Output("I/InputMethodManager: keyboard hidden");
            return true;
        }
    }
}
