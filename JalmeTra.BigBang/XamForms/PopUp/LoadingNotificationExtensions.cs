using System.Reactive;
using System.Reactive.Linq;
using Rg.Plugins.Popup.Services;
using Splat;
using Xamarin.Forms;

namespace JalmeTra.BigBang.XamForms.PopUp
{
    public static class LoadingNotificationExtensions
    {
        /// <summary>
        /// Shows each notification in the LoadingNotification registered in the Locator, pushing the popup
        /// when it is not already shown (a shown one just takes the new texts).
        /// </summary>
        public static IObservable<Unit> ShowLoadingNotification(this IObservable<NotificationWithIcon> source, Page page) =>
            source.SelectMany(async notification =>
            {
                var popup = Locator.Current.GetService<LoadingNotification>();
                popup.ViewModel = notification;
                if (!PopupNavigation.Instance.PopupStack.Contains(popup))
                    await PopupNavigation.Instance.PushAsync(popup);
                return Unit.Default;
            });

        /// <summary>
        /// Removes the registered LoadingNotification if it is shown; dismissing one that is not shown does nothing.
        /// </summary>
        public static IObservable<Unit> DismissLoadingNotification(this IObservable<Unit> source, Page page) =>
            source.SelectMany(async _ =>
            {
                var popup = Locator.Current.GetService<LoadingNotification>();
                if (popup != null && PopupNavigation.Instance.PopupStack.Contains(popup))
                    await PopupNavigation.Instance.RemovePageAsync(popup);
                return Unit.Default;
            });
    }
}
