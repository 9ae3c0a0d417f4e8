using System;
using Android.App;
using Android.OS;

namespace BooruNav.Services
{
    /// <summary>
    /// Runs work on the UI thread: at once when the caller is already on it (as
    /// Activity.RunOnUiThread does), else posted through the given activity or the main looper,
    /// returning at once. Exceptions from the work are swallowed.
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
            else if (Looper.MyLooper() == Looper.MainLooper) run();
            else (handler ??= new Handler(Looper.MainLooper)).Post(run);
        }
    }
}
