/*
 * Keeps a grid and its adapter paired from construction until Dispose, which unhooks them in a
 * fixed order.
 */
using System;
using Android.Widget;


namespace JalmeTra.BigBang.Droid.Views
{
    /// <summary>
    /// The binder owns the adapter. Dispose detaches it from the grid and then disposes it.
    /// </summary>
    public class GridViewBinder : IDisposable
    {
        private GridView _gridView;
        private IListAdapter _adapter;

        public GridViewBinder(GridView gridView, IListAdapter adapter)
        {
            this._gridView = gridView;
            // Sets the field and the grid's adapter in one expression, so a null gridView throws
            // here.
            this._gridView.Adapter = this._adapter = adapter;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // When called with false, nothing is released.
            if (!disposing)
            {
                return;
            }

			if (this._gridView != null)
			{
				// Detaching first keeps the grid from using an adapter after it has been disposed.
				this._gridView.Adapter = null;				
			}

            if (this._adapter != null)
            {
                this._adapter.Dispose ();
            }
        }
    }
}
