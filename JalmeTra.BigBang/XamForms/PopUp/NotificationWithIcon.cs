using ReactiveUI;

namespace JalmeTra.BigBang.XamForms.PopUp
{
    /// <summary>
    /// What a loading notification shows; a change made while it is shown reaches the popup's labels.
    /// </summary>
    public class NotificationWithIcon : ReactiveObject
    {
        private string _header;
        private string _message;
        private string _icon;

        public string Header { get => _header; set => this.RaiseAndSetIfChanged(ref _header, value); }
        public string Message { get => _message; set => this.RaiseAndSetIfChanged(ref _message, value); }
        public string Icon { get => _icon; set => this.RaiseAndSetIfChanged(ref _icon, value); }
    }
}
