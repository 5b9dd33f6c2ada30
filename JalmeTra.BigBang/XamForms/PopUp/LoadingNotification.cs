using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace JalmeTra.BigBang.XamForms.PopUp
{
    /// <summary>
    /// The popup shown while the app searches or connects; its labels follow ViewModel's Header and Message.
    /// </summary>
    public class LoadingNotification : PopupPage
    {
        public LoadingNotification()
        {
            var header = new Label();
            header.SetBinding(Label.TextProperty, nameof(NotificationWithIcon.Header));
            var message = new Label();
            message.SetBinding(Label.TextProperty, nameof(NotificationWithIcon.Message));
            Content = new StackLayout { Children = { header, new ActivityIndicator { IsRunning = true }, message } };
            ViewModel = new NotificationWithIcon();
        }

        public NotificationWithIcon ViewModel
        {
            get => (NotificationWithIcon)BindingContext;
            set => BindingContext = value;
        }
    }
}
