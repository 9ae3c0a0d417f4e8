using System;
using Android.App;
using Android.OS;
using BooruNav.Services;

namespace DalbeNia.Emvvm.Helpers
{
    internal static class MarshalHelper
    {
        /// <summary>
        /// Runs the action at once on the UI thread; from any other thread it is posted there.
        /// </summary>
        internal static void RunOnUiThread(Activity activity, Action action)
        {
            if (Looper.MainLooper.Thread == Java.Lang.Thread.CurrentThread())
                action();
            else
                Marshaller.MarshalTask(action, activity);
        }
    }
}
