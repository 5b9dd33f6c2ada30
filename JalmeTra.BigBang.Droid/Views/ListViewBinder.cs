/*
 * Sets an adapter on a list view and undoes that binding on disposal. Disposal first removes the
 * adapter from the list, then disposes the adapter. Each step is skipped when that object's Java
 * handle is already zero.
 */
using System;
using Android.Widget;


namespace JalmeTra.BigBang.Droid.Views
{
    public class ListViewBinder : IDisposable
    {
        private ListView _listView;
        private IListAdapter _adapter;

        public ListViewBinder(ListView listView, IListAdapter adapter)
        {
            this._listView = listView;
            this._listView.Adapter = this._adapter = adapter;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the public Dispose passes true, and only that path releases anything.
            if (!disposing)
            {
                return;
            }

            if (this._listView != null && this._listView.Handle != IntPtr.Zero)
            {
                this._listView.Adapter = null;
            }

            if (this._adapter != null && this._adapter.Handle != IntPtr.Zero)
            {
                this._adapter.Dispose ();
            }
        }
    }
}
