using System;
using Android.App;
using Android.OS;

namespace BooruNav.Services
{
    /// <summary>
    /// Posts work to the UI thread, through the given activity or the main looper, and returns at
    /// once. Without an activity the work is always queued, even when the caller is already on the
    /// UI thread. Exceptions from the work are swallowed.
    /// </summary>
    internal static class Marshaller
    {
        private static Handler handler;

        internal static void MarshalTask(Action action, Activity activity = null)
        {
            void run()
            {
                try
                {
                    action();
                }
                catch (Exception) { }
            }

            if (activity != null) activity.RunOnUiThread(run);
            else (handler ??= new Handler(Looper.MainLooper)).Post(run);
        }
    }
}
