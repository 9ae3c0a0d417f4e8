/*
 * Carries a navigation mode and, when built from a view model, that view model as Parameter with
 * the mode set to Activation; the mode-only constructor leaves Parameter null.
 */
using Android.Content;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Interfaces;

namespace BooruNav.Droid.PlatformEvents
{
	internal class NavigationEventArgs 
	{
		internal ObservableViewModel Parameter { get; }
		internal NavigationMode NavigationMode { get; }

		internal NavigationEventArgs(NavigationMode navigationMode)
		{
			NavigationMode = navigationMode;
		}

		internal NavigationEventArgs(ObservableViewModel viewModel)
		{
			Parameter = viewModel;
			NavigationMode = NavigationMode.Activation;
		}
	}
}
