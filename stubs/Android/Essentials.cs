// Stands in for the Android-only part of Xamarin.Essentials that the app calls (Platform, Browser, Clipboard, Share).
// The NuGet netstandard build only throws on these. Nothing leaves the machine: the browser and share sheet
// are recorded by the host, and the clipboard keeps its text.
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidStandIn;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static Tracker tracker;

        public static Context AppContext { get; private set; }
        public static Activity CurrentActivity => tracker?.Current;

        public static void Init(Activity activity, Bundle bundle)
        {
            AppContext = activity.Application ?? (Context)activity;
            if (tracker == null || tracker.Application != activity.Application)
            {
                tracker = new Tracker(activity.Application);
                activity.Application?.RegisterActivityLifecycleCallbacks(tracker);
            }
            tracker.Current = activity;
        }

        /// <summary>Follows the activity in front, as Essentials does through the lifecycle callbacks.</summary>
        sealed class Tracker : Java.Lang.Object, Application.IActivityLifecycleCallbacks
        {
            public Tracker(Application application) { Application = application; }
            public Application Application { get; }
            public Activity Current { get; set; }
            public void OnActivityCreated(Activity activity, Bundle savedInstanceState) => Current = activity;
            public void OnActivityResumed(Activity activity) => Current = activity;
            public void OnActivityDestroyed(Activity activity) { if (Current == activity) Current = null; }
            public void OnActivityPaused(Activity activity) { }
            public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }
            public void OnActivityStarted(Activity activity) { }
            public void OnActivityStopped(Activity activity) { }
        }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri) { Device.Current?.Opened("browser", uri); return Task.CompletedTask; }
        public static Task OpenAsync(Uri uri) => OpenAsync(uri?.ToString());
    }

    public static class Clipboard
    {
        public static string Text { get; private set; }
        public static bool HasText => !string.IsNullOrEmpty(Text);
        public static Task SetTextAsync(string text) { Text = text; return Task.CompletedTask; }
        public static Task<string> GetTextAsync() => Task.FromResult(Text);
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        /// <summary>The share sheet is recorded with the text and the link, on one line.</summary>
        public static Task RequestAsync(ShareTextRequest request)
        {
            Device.Current?.Opened("share", ((request?.Text != null ? request.Text + " " : "") + request?.Uri).Replace("\r", "").Replace("\n", "\\n"));
            return Task.CompletedTask;
        }
        public static Task RequestAsync(string text) => RequestAsync(new ShareTextRequest { Text = text });
    }
}
