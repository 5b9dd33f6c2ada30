using JalmeTra.BigBang.Interfaces;
using Splat;

namespace JalmeTra.BigBang.XamForms
{
    /// <summary>
    /// App-wide event log: writes the event to the log and hands it to the IAnalytics registered in the Locator.
    /// </summary>
    public class Logger : IEnableLogger
    {
        public static Logger Current { get; } = new();

        public void LogEvent(string action, string category, string eventName, string eventData)
        {
            this.Log().Info($"[event] {action} {category} {eventName} {eventData}");
            Locator.Current.GetService<IAnalytics>()?.LogEvent(action, category, eventName, eventData);
        }
    }
}
