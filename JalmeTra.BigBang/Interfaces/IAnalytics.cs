/*
 * Contract that Logger resolves from the Locator to pass on each app event with its four strings.
 */
namespace JalmeTra.BigBang.Interfaces
{
    public interface IAnalytics
    {
        void LogEvent(string action, string category, string eventName, string eventData);
    }
}
