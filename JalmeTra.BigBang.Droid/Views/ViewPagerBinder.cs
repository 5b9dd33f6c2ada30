/*
 * Binds a PagerAdapter to a ViewPager in the constructor. Disposal clears the pager's adapter and
 * then disposes the adapter, without checking Java handles.
 */
using System;
using Android.Support.V4.View;


namespace JalmeTra.BigBang.Droid.Views
{
    public class ViewPagerBinder : IDisposable
    {
        private ViewPager _viewPager;
        private PagerAdapter _adapter;

        public ViewPagerBinder(ViewPager viewPager, PagerAdapter adapter)
        {
            this._viewPager = viewPager;
            this._viewPager.Adapter = this._adapter = adapter;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // Detaching first means the pager no longer refers to the adapter when the adapter is
            // disposed.
            if (this._viewPager != null)
            {
                this._viewPager.Adapter = null;
            }

            if (this._adapter != null)
            {
                this._adapter.Dispose ();
            }
        }
    }
}
