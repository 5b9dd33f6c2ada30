// Stand-in for Rg.Plugins.Popup: a popup stack shown on the phone (printed through Phone.Output) that gets the back press first.
using Android.Content;
using Android.Util;
using Android.Scene;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static void Init(Context context) => Log.Info("Popup", "Initialized");

        // The top popup gets the back press (closed unless it handles it); with no popup the fallback runs.
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            var top = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (top == null)
            {
                backPressedHandler?.Invoke();
                return false;
            }
            if (!top.SendBackButtonPressed())
                Device.BeginInvokeOnMainThread(async () => await PopupNavigation.Instance.RemovePageAsync(top));
            return true;
        }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage { }
}

namespace Rg.Plugins.Popup.Contracts
{
    /// <summary>
    /// Only push and remove: the library's IPopupNavigation also has PopAsync, PopAllAsync and push
    /// and pop events.
    /// </summary>
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new Navigation();

        sealed class Navigation : IPopupNavigation
        {
            readonly List<PopupPage> _stack = new();
            readonly Dictionary<PopupPage, System.ComponentModel.PropertyChangedEventHandler> _watchers = new();
            public IReadOnlyList<PopupPage> PopupStack { get { lock (_stack) return _stack.ToList(); } }

            /// <summary>
            /// animate is ignored and the task is complete at once; the library awaits the page's
            /// animation.
            /// </summary>
            public Task PushAsync(PopupPage page, bool animate = true)
            {
                lock (_stack)
                {
                    if (_stack.Contains(page)) throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                    _stack.Add(page);
                    _watchers[page] = OnLabelChanged;
                }
                foreach (var label in Labels(page)) label.PropertyChanged += OnLabelChanged;
                Phone.Output("[Popup] " + Text(page));
                page.SendAppearing();
                return Task.CompletedTask;

                void OnLabelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == Label.TextProperty.PropertyName) Phone.Output("[Popup] " + Text(page));
                }
            }

            public Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                System.ComponentModel.PropertyChangedEventHandler watcher;
                lock (_stack)
                    if (!_stack.Remove(page) || !_watchers.Remove(page, out watcher)) throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
                foreach (var label in Labels(page)) label.PropertyChanged -= watcher;
                page.SendDisappearing();
                Phone.Output("[Popup closed] " + Text(page));
                return Task.CompletedTask;
            }

            static string Text(Page page) => string.Join(" | ", Labels(page).Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t)));

            static IEnumerable<Label> Labels(Element element) =>
                element is Label label ? new[] { label } : ((IElementController)element).LogicalChildren.SelectMany(Labels);
        }
    }
}
