namespace JalmeTra.BigBang.Interfaces;

public interface IAnalytics
{
    bool Enabled { get; set; }
    void Init();
    void SetUser(string identifier, Dictionary<string, string> userProperties);
    void LogViewLoaded(string name);
    void LogViewUnloaded(string name);
    void LogViewDisplayed(string name);
    void LogViewHidden(string name);
    void LogError(string name, string title, string message);
    void LogEvent(string action, string category, string eventName, string eventData);
    void LogPerformance(string category, TimeSpan performanceCounter, Dictionary<string, string> values = null);
    void LogEvent(string eventId);
    void LogEvent(string eventId, string paramName, string value);
    void LogEvent(string eventId, IDictionary<string, string> parameters);
    void SetUserId(string userId);
    void SetCurrentScreen(string screen, string className);
}
