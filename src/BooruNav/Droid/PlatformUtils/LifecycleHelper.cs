/*
 * Decides whether an activity must restart the app, and performs that restart by relaunching
 * SplashActivity in a fresh task; it also keeps a one-time deadline for lazy initialization.
 */
using System;
using Android.App;
using Android.Content;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;

#pragma warning disable 618
namespace BooruNav.Droid.PlatformUtils
{
	internal static class LifecycleHelper
	{
		private static DateTime? lazyInitializationOnlyBefore;
		private static bool submittedRestartCommand;

		/// <summary>
		/// Returns true for any arguments.
		/// </summary>
		internal static bool CheckIfRequiresInitialization(Activity activity, bool forDisposal, ObservableViewModel viewModel) => true; 

		private static bool IsLazyInitializationEnabled => !lazyInitializationOnlyBefore.HasValue || DateTime.Now < lazyInitializationOnlyBefore;

		internal static void DisableLazyInitialization()
		{
			// Only the first call sets the deadline, two seconds after that call; later calls
			// leave it unchanged.
			if(!lazyInitializationOnlyBefore.HasValue)
				lazyInitializationOnlyBefore = DateTime.Now.AddSeconds(2);
		}

		internal static bool IsLazyInitialization(Activity activity, bool forDisposal)
		{
			return false;
		}

		/// <summary>
		/// A restart is needed when the intent has no "__vmr" extra, or when State has no entry for
		/// its integer value; a missing integer reads as -1.
		/// </summary>
		internal static bool ShouldRestartApp(Activity activity, Context context) => !activity.Intent.HasExtra("__vmr") || !State.HasExtra(activity.Intent.GetIntExtra("__vmr", -1));

		internal static void RestartApp(Activity activity, Context context)
		{
			DoRestartApp(activity, context);
		}

		private static void DoRestartApp(Activity activity, Context context)
		{

			// State is notified before the splash activity is started.
			State.NotifyRestartInProgress();
			Intent intent = new Intent(context, typeof(SplashActivity));
			// ClearTask together with NewTask removes the existing task, so the splash screen
			// starts with an empty back stack.
			intent.AddFlags(ActivityFlags.ClearTask);
			intent.AddFlags(ActivityFlags.ClearTop);
			intent.AddFlags(ActivityFlags.NoAnimation);
			intent.AddFlags(ActivityFlags.NewTask);
			intent.AddFlags(ActivityFlags.SingleTop);
			activity.StartActivity(intent);
		}
	}
}
#pragma warning restore CS0618 // Type or member is obsolete
