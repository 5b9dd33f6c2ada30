// Stand-in for Xamarin.Forms' Android platform (Forms.Init, FormsAppCompatActivity) on the real Xamarin.Forms package:
// the main thread is the phone's main looper, DisplayAlert/DisplayActionSheet become phone dialogs. As the platform
// layer does, Init also sets ReactiveUI's main-thread scheduler (the main looper) and the Splat logger (the phone's log).
using System.Reactive.Concurrency;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Android.Scene;
using ReactiveUI;
using Splat;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static bool _initialized;

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            if (_initialized) return;
            _initialized = true;
            Device.PlatformServices = new PhonePlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(Phone.MainContext);
            Locator.CurrentMutable.RegisterConstant(new PhoneLogger(), typeof(Splat.ILogger));

            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Forms), Page.AlertSignalName, (_, a) =>
                Phone.ShowDialog(a.Title, a.Message, new[] { a.Accept, a.Cancel }.Where(b => b != null).ToArray(), answer => a.SetResult(answer == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Forms), Page.ActionSheetSignalName, (_, a) =>
                Phone.ShowDialog(a.Title, null, (a.Buttons ?? Enumerable.Empty<string>()).Append(a.Destruction).Append(a.Cancel).Where(b => b != null).ToArray(), a.SetResult));
        }

        // App logs (Splat) land in the phone's log, as on Android.
        sealed class PhoneLogger : Splat.ILogger
        {
            public Splat.LogLevel Level => Splat.LogLevel.Debug;
            public void Write(string message, Splat.LogLevel logLevel) => Write(null, message, null, logLevel);
            public void Write(Exception exception, string message, Splat.LogLevel logLevel) => Write(exception, message, null, logLevel);
            public void Write(string message, Type type, Splat.LogLevel logLevel) => Write(null, message, type, logLevel);

            public void Write(Exception exception, string message, Type type, Splat.LogLevel logLevel) =>
                Phone.Output($"{"DIWEF"[Math.Clamp((int)logLevel - 1, 0, 4)]}/{type?.Name ?? "App"}: {message}{(exception == null ? "" : " " + exception)}");
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        sealed class PhoneTicker : Ticker
        {
            Timer _timer;
            protected override void EnableTimer() =>
                _timer = new Timer(_ => Phone.Post(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => _timer?.Dispose();
        }

        sealed class PhonePlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Phone.IsMainThread;
            /// <summary>
            /// Always Light here, whereas Xamarin.Forms on Android follows the system's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);
            public Ticker CreateTicker() => new PhoneTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            /// <summary>
            /// Every name gives Color.Default, where Xamarin.Forms maps known names to Android
            /// system colors.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;
            /// <summary>
            /// Always 0 by 0, since no native view is measured as on Android.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(0, 0));
            /// <summary>
            /// Only writes the link to the output, where Android starts an activity to view it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Phone.Output($"[open] {uri}");
            public void QuitApplication() => Phone.Output("[quit]");

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
                NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12, _ => 14
            };

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Phone.Post(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
            }

            /// <summary>
            /// Xamarin.Forms downloads the stream over HTTP; this always throws.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                throw new NotSupportedException("This phone has no network access for " + uri);

            /// <summary>
            /// Xamarin.Forms returns the app's isolated storage; this always throws.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this phone.");
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Derives from Activity, not from AppCompatActivity as in Xamarin.Forms.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application _application;
        bool _started;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            // The page on screen is backed by the platform, so its alerts are shown at once instead of queued.
            application.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(application.MainPage); };
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            if (page != null) page.IsPlatformEnabled = true;
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (_application == null) return;
            if (_started) _application.SendResume();
            else
            {
                _started = true;
                _application.SendStart();
                _application.MainPage?.SendAppearing();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            _application?.SendSleep();
        }
    }
}
