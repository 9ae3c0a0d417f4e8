/*
 * Restarts the app by starting MainActivity in a new task, finishing the caller if it is an
 * Activity, then exiting the current process.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Java.Lang;

namespace BooruNav.Droid.PlatformUtils
{
	internal class ProcessPhoenix
	{
		public static void TriggerRebirth(Context context)
		{
			Intent intent = new Intent(context, typeof(MainActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			context.StartActivity(intent);
			if (context is Activity)
				((Activity)context).Finish();
			Runtime.GetRuntime().Exit(0);
		}
	}
}
