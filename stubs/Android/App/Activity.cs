// Stand-in for Android.App.Activity and Application: lifecycle callbacks the phone (Android.Scene.Phone) drives.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Scene;

namespace Android.App
{
    public class Activity : Context
    {
        public Activity() { }

        public Intent Intent { get; internal set; }
        public Android.Views.Window Window { get; } = new();
        public Android.Views.View CurrentFocus => Window.DecorView.FindFocus();
        internal bool IsFinishing { get; private set; }
        /// <summary>
        /// Each call adds one more child here; Android's SetContentView replaces the earlier
        /// content.
        /// </summary>
        public void SetContentView(Android.Views.View view) => ((Android.Views.ViewGroup)Window.DecorView).AddView(view);
        internal bool Resumed;

        /// <summary>
        /// Empty here; Android's base OnCreate, OnPostCreate, OnResume and OnPause do framework
        /// work and throw SuperNotCalledException when an override skips them.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        public void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Phone.Post(() => Phone.Remove(this));
        }

        internal void PerformCreate(Bundle b) => OnCreate(b);
        internal void PerformPostCreate(Bundle b) => OnPostCreate(b);
        internal void PerformResume() { Resumed = true; OnResume(); }
        internal void PerformPause() { Resumed = false; OnPause(); }
        internal void PerformNewIntent(Intent i) => OnNewIntent(i);
        internal void PerformActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
    }

    public class Application : Context
    {
        static readonly Application Instance = new();
        public static Context Context => Instance;
    }

    public enum Result
    {
        Ok = -1
    }
}
