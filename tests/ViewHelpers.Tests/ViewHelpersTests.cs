using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Scene;
using Android.Support.V4.View;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using JalmeTra.BigBang.Droid;
using JalmeTra.BigBang.Droid.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViewHelpers.Tests;

public class ViewHelpersTests
{
    static readonly Android.Content.Context Context = Application.Context;

    /// <summary>
    /// Both downTime and eventTime are zero and metaState is empty, so only action and position
    /// vary between events.
    /// </summary>
    static MotionEvent Touch(MotionEventActions action, float x, float y) => MotionEvent.Obtain(0, 0, action, x, y, 0);

    /// <summary>
    /// Reads one pixel as a packed ARGB int, so it compares directly with Color.ToArgb() in the
    /// assertions.
    /// </summary>
    static int Pixel(Bitmap bitmap, int x, int y)
    {
        var p = new int[1];
        // Offset 0 with stride 1 and a 1×1 region fills exactly the one slot of p.
        bitmap.GetPixels(p, 0, 1, x, y, 1, 1);
        return p[0];
    }

    [Fact] // V1
    public void Overlay_places_drags_undoes_and_draws_copies()
    {
        var stamp = Bitmap.CreateBitmap(4, 4, Bitmap.Config.Argb8888);
        // Every one of the 16 pixels is opaque black, so any pixel covered by a stamp copy reads
        // black.
        for (var i = 0; i < 16; i++) stamp.SetPixel(i % 4, i / 4, Color.Black);
        var view = new ImageOverlayView(Context) { BitmapToDraw = stamp };
        view.Layout(0, 0, 20, 20);

        view.OnTouchEvent(Touch(MotionEventActions.Down, 5, 5));
        view.OnTouchEvent(Touch(MotionEventActions.Move, 12, 12));
        // The step from (12,12) to (14,14) is 2 px on each axis.
        view.OnTouchEvent(Touch(MotionEventActions.Move, 14, 14)); // under 4 px: ignored
        view.OnTouchEvent(Touch(MotionEventActions.Up, 14, 14));
        view.OnTouchEvent(Touch(MotionEventActions.Down, 3, 3));
        view.UndoLatest();

        var target = Bitmap.CreateBitmap(20, 20, Bitmap.Config.Argb8888);
        view.Draw(new Canvas(target));
        // A 4×4 stamp centred on (12,12) spans 10..13 on each axis, so (10,10) and (13,13) fall
        // inside it and (14,14) falls just outside.
        Assert.Equal(Color.Black.ToArgb(), Pixel(target, 10, 10)); // copy centred on (12,12)
        Assert.Equal(Color.Black.ToArgb(), Pixel(target, 13, 13));
        // The assertions expect red wherever no copy is drawn.
        Assert.Equal(Color.Red.ToArgb(), Pixel(target, 14, 14));
        Assert.Equal(Color.Red.ToArgb(), Pixel(target, 3, 3));  // undone

        // After Clear, a pixel that was inside the (12,12) copy is expected to read as the red
        // background.
        view.Clear();
        view.Draw(new Canvas(target));
        Assert.Equal(Color.Red.ToArgb(), Pixel(target, 11, 11));
    }

    [Fact]
    public void Overlay_undo_with_nothing_placed_skips_redraw_and_zero_size_keeps_going()
    {
        var view = new ImageOverlayView(Context);
        view.Layout(0, 0, 10, 10);
        view.Draw(new Canvas(Bitmap.CreateBitmap(10, 10, Bitmap.Config.Argb8888)));

        view.UndoLatest();
        // IsDirty stays false because an undo with nothing placed requests no redraw.
        Assert.False(view.IsDirty);
        // A zero-width layout must not throw.
        Assert.Null(Record.Exception(() => view.Layout(0, 0, 0, 10)));
    }

    sealed class ListAdapter : Java.Lang.Object, IListAdapter
    {
        /// <summary>
        /// Supplied by the test, so Dispose can report the view's current Adapter without holding
        /// the view itself.
        /// </summary>
        public Func<object> Probe;
        /// <summary>
        /// The sentinel tells "never disposed" apart from a null Adapter seen during disposal.
        /// </summary>
        public object AdapterAtDispose = "not disposed";
        protected override void Dispose(bool disposing) => AdapterAtDispose = Probe();
    }

    sealed class Pages : PagerAdapter
    {
        public Func<object> Probe;
        public object AdapterAtDispose = "not disposed";
        protected override void Dispose(bool disposing) => AdapterAtDispose = Probe();
    }

    [Fact] // V2
    public void Binders_attach_and_dispose_in_their_order()
    {
        var list = new ListView(Context);
        var listAdapter = new ListAdapter { Probe = () => list.Adapter };
        var listBinder = new ListViewBinder(list, listAdapter);
        var grid = new GridView(Context);
        var gridAdapter = new ListAdapter { Probe = () => grid.Adapter };
        var gridBinder = new GridViewBinder(grid, gridAdapter);
        var pager = new ViewPager(Context);
        var pages = new Pages { Probe = () => pager.Adapter };
        var pagerBinder = new ViewPagerBinder(pager, pages);
        Assert.Same(listAdapter, list.Adapter);
        Assert.Same(gridAdapter, grid.Adapter);
        Assert.Same(pages, pager.Adapter);

        listBinder.Dispose();
        gridBinder.Dispose();
        pagerBinder.Dispose();

        // A null here means the view's Adapter had already been cleared when the adapter's Dispose
        // ran.
        Assert.Null(listAdapter.AdapterAtDispose);   // detached, then disposed
        Assert.Null(gridAdapter.AdapterAtDispose);
        Assert.Null(pages.AdapterAtDispose);
        Assert.Null(list.Adapter);
        Assert.Null(grid.Adapter);
        Assert.Null(pager.Adapter);
    }

    [Fact]
    public void List_binder_leaves_a_list_with_zero_handle_alone()
    {
        var list = new ListView(Context);
        var adapter = new ListAdapter { Probe = () => "disposed" };
        var binder = new ListViewBinder(list, adapter);
        // Disposing the list first leaves it with a zero Handle before the binder is disposed.
        list.Dispose();

        binder.Dispose();

        // The list's Adapter is expected to stay attached, and the adapter's Handle is expected to
        // be zero.
        Assert.Same(adapter, list.Adapter);
        Assert.Equal(IntPtr.Zero, adapter.Handle);
    }

    [Fact] // V3
    public void DismissKeyboard_hides_it_for_the_focused_view_only()
    {
        // Phone holds static state, so it is reset before and after the test to keep the other
        // tests isolated.
        Phone.Reset();
        var activity = Phone.Launch<Activity>();
        var field = new View(activity);
        // The content view is set on the main thread through Phone.RunOnMain.
        Phone.RunOnMain(() => activity.SetContentView(field));
        var keyboard = (InputMethodManager)activity.GetSystemService(Android.Content.Context.InputMethodService);
        keyboard.ShowSoftInput(field, 0);

        activity.DismissKeyboard(); // nothing focused: left as is
        Assert.NotNull(keyboard.ShownFor);

        field.RequestFocus();
        activity.DismissKeyboard();
        Assert.Null(keyboard.ShownFor);
        Phone.Reset();
    }

    [Fact] // V4
    public void RemoveAndDisposeChildren_tears_the_tree_down()
    {
        var root = new ViewGroup(Context);
        var inner = new ViewGroup(Context);
        var progress = new ProgressBar(Context) { IndeterminateDrawable = new Drawable(), ProgressDrawable = new Drawable() };
        var button = new ImageButton(Context);
        var image = new Drawable();
        button.SetImageDrawable(image);
        var list = new ListView(Context);
        root.AddView(inner);
        inner.AddView(progress);
        root.AddView(button);
        root.AddView(list);
        // The indeterminate drawable is captured before teardown so it can still be checked once
        // the progress bar is disposed.
        var indeterminate = progress.IndeterminateDrawable;

        // The tree is root→inner→progress plus root→button and root→list, so teardown must recurse
        // through inner to reach progress.
        root.RemoveAndDisposeChildren();

        Assert.Equal(0, root.ChildCount);
        Assert.All(new Java.Lang.Object[] { root, inner, progress, button, list, image, indeterminate }, o => Assert.Equal(IntPtr.Zero, o.Handle));
        Assert.Null(image.Callback);
        Assert.Null(indeterminate.Callback);
        Assert.Null(progress.ProgressDrawable);
        Assert.Null(button.Drawable);
    }

    [Fact]
    public void RemoveAndDisposeChildren_stops_at_a_zero_handle()
    {
        var root = new ViewGroup(Context);
        var child = new View(Context);
        root.AddView(child);
        // Disposing root first gives it a zero Handle, so the helper is expected to do nothing:
        // the child stays attached and keeps a live handle.
        root.Dispose();

        root.RemoveAndDisposeChildren();

        Assert.Equal(1, root.ChildCount);
        Assert.NotEqual(IntPtr.Zero, child.Handle);
    }
}
