using Xamarin.Forms;

namespace JalmeTra.BigBang.XamForms
{
    /// <summary>
    /// Base of the app's Forms Application; Current gives the running one with its MainPage.
    /// </summary>
    public abstract class ApplicationBase : Application
    {
        public static new ApplicationBase Current => Application.Current as ApplicationBase;
    }
}
