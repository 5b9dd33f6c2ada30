/*
 * Tears down a view tree depth first: each child is handled recursively before its parent.
 * Progress bar and image drawables are then unhooked and disposed, the background is cleared, and
 * the view's managed wrapper is disposed. A null view, or one whose native handle is already zero,
 * is skipped.
 */
using System;

using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace JalmeTra.BigBang.Droid
{
    public static class ViewExtensions
    {
        public static void RemoveAndDisposeChildren(this View vIn)
        {
            var vToRemove = vIn;
            if (vToRemove == null || vToRemove.Handle == IntPtr.Zero)
            {
                return;
            }

            var vg = vToRemove as ViewGroup;

            if (vg != null)
            {
                // Walks the children from the last index to the first. The recursion disposes each
                // child's wrapper but does not detach it; the parent's RemoveAllViews below does
                // that.
                for (var i = vg.ChildCount - 1; i >= 0; i--)
                {
                    RemoveAndDisposeChildren(vg.GetChildAt(i));
                }

                // AdapterView throws on RemoveAllViews, so its children are disposed but stay
                // attached.
                if (!(vg is AdapterView))
                {
                    vg.RemoveAllViews();
                }
            }

            var pb = vToRemove as ProgressBar;
            if (pb != null)
            {
                if (pb.IndeterminateDrawable != null)
                {
                    // Clearing the callback first unhooks the drawable from the view before its
                    // wrapper is disposed.
                    pb.IndeterminateDrawable.SetCallback(null);
                    pb.IndeterminateDrawable.Dispose();
                    pb.IndeterminateDrawable = null;
                }

                if (pb.ProgressDrawable != null)
                {
                    pb.ProgressDrawable.SetCallback(null);
                    pb.ProgressDrawable.Dispose();
                    pb.ProgressDrawable = null;
                }
            }

            if (vToRemove is ImageView imageView)
            {
                var imageViewDrawable = imageView.Drawable;
                if (imageViewDrawable != null)
                {
                    imageViewDrawable.SetCallback(null);
                    imageViewDrawable.Dispose();
                }

                imageView.SetImageDrawable(null);
            }

            if (vToRemove is ImageButton imageButton)
            {
                var imageButtonDrawable = imageButton.Drawable;
                if (imageButtonDrawable != null)
                {
                    imageButtonDrawable.SetCallback(null);
                    imageButtonDrawable.Dispose();
                }

                imageButton.SetImageDrawable(null);
            }

            vToRemove.Background = null;

            vToRemove.Dispose();
        }
    }
}
