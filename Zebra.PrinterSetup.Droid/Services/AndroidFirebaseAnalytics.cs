/*
 * Sends analytics events to Firebase Analytics through IAnalytics. Init gets the Firebase instance
 * for the activity and sets Enabled. When analytics is not ready, each guarded logging method
 * calls Init instead of logging, so that call's event is dropped and a later call may succeed.
 * Logging methods build string dictionaries, and LogEvent copies them into an Android Bundle. The
 * view loaded, unloaded and hidden calls do nothing.
 */
using Android.OS;
namespace Zebra.PrinterSetup.Droid.Services;
using Android.Content;
using Android.Util;
using Firebase.Analytics;
using JalmeTra.BigBang.Interfaces;

public class AndroidFirebaseAnalytics : IAnalytics
{
    private FirebaseAnalytics _firebaseAnalytics;
    /// <summary>
    /// Null when the constructor's context is not an Activity, because the as cast yields null.
    /// </summary>
    private readonly Android.App.Activity _context;
    private string TAG = "AndroidFirebaseAnalytics";
    public AndroidFirebaseAnalytics(Context context)
    {
        _context = context as Android.App.Activity;
        Init();
    }

    public bool Enabled { get; set; }

    /// <summary>
    /// Exceptions are logged and swallowed, and Enabled is left as it was.
    /// </summary>
    public void Init()
    {
        try
        {
            _firebaseAnalytics = FirebaseAnalytics.GetInstance(_context);
            Enabled = _firebaseAnalytics != null;
        }
        catch (Exception e)
        {
            Log.Error(TAG, "Error Occured" + e.ToString());
        }
    }

    /// <summary>
    /// Only the identifier is sent; userProperties is ignored.
    /// </summary>
    public void SetUser(string identifier, Dictionary<string, string> userProperties)
    {
        _firebaseAnalytics.SetUserId(identifier);
    }

    public void LogViewLoaded(string name)
    {
        // feature is not being used
    }

    public void LogViewUnloaded(string name)
    {
        // feature is not being used
    }

    public void LogViewDisplayed(string name)
    {
        if (Enabled && _firebaseAnalytics != null)
        {
            // The view name is used as both the screen name and the class name.
            SetCurrentScreen(name, name);
        }
        else
        {
            this.Init();
        }
    }

    public void LogViewHidden(string name)
    {
        // feature is not being used
    }

    public void LogError(string name, string title, string message)
    {
        if (Enabled && _firebaseAnalytics != null)
        {
            var parameters = new Dictionary<string, string>() {
                        {  "Category", "User Interface" },
                        {  "Action", "User Error" },
                        {  "Name", name },
                        {  "Title", title },
                        {  "Message", message }
                    };
            // The view name becomes the Firebase event name, and the fixed Category and Action
            // mark the event as a user interface error.
            LogEvent(name, parameters);
        }
        else
        {
            this.Init();
        }
    }

    public void LogEvent(string action, string category, string eventName, string eventData)
    {
        if (Enabled && _firebaseAnalytics != null)
        {
            var parameters = new Dictionary<string, string>() {
                        {  "Category", category },
                        {  "Action", eventName },
                        {  "Name", action },
                        {  "Data", eventData }
                    };
            // eventName is both the event id and the Action value, while action is stored under
            // Name.
            LogEvent(eventName, parameters);
        }
        else
        {
            this.Init();
        }
    }

    public void LogPerformance(string category, TimeSpan performanceCounter, Dictionary<string, string> values = null)
    {
        if (Enabled && _firebaseAnalytics != null)
        {
            // A copy of the caller's values; "Category" and "LoadTime" replace any it holds.
            var parameters = values != null ? new Dictionary<string, string>(values) : new Dictionary<string, string>();

            parameters["Category"] = category;
            // Milliseconds are truncated toward zero, so 1234.9 ms is sent as "1234".
            parameters["LoadTime"] = $"{(long)performanceCounter.TotalMilliseconds}";
            LogEvent(category, parameters);
        }
        else
        {
            this.Init();
        }
    }

    public void LogEvent(string eventId)
    {
        LogEvent(eventId, null);
    }

    public void LogEvent(string eventId, string paramName, string value)
    {
        LogEvent(eventId, new Dictionary<string, string>() { { paramName, value } });
    }

    /// <summary>
    /// This method, LogEvent with a dictionary, and SetCurrentScreen get the instance on each call
    /// and do not check Enabled.
    /// </summary>
    public void SetUserId(string userId)
    {
        var analytics = FirebaseAnalytics.GetInstance(_context);
        analytics.SetUserId(userId);
    }

    public void LogEvent(string eventId, IDictionary<string, string> parameters)
    {
        var analytics = FirebaseAnalytics.GetInstance(_context);
        // A null dictionary logs the event without parameters; otherwise each pair becomes a
        // string extra in the Bundle.
        if (parameters == null)
        {
            analytics.LogEvent(eventId, null);
        }
        else
        {
            var bundle = new Bundle();
            foreach (var parameter in parameters)
            {
                bundle.PutString(parameter.Key, parameter.Value);
            }

            analytics.LogEvent(eventId, bundle);
        }
    }

    public void SetCurrentScreen(string screen, string className)
    {
        var analytics = FirebaseAnalytics.GetInstance(_context);
        analytics.SetCurrentScreen(_context, screen, className);
    }

}
