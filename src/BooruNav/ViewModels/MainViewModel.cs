/*
 * Drives the main gallery screen and mirrors news and Patreon progress state from
 * State.NewsManager into bindable properties. Activate subscribes to the news manager's change
 * notifications and Deactivate unsubscribes, so changes are forwarded only between those calls.
 * Reaching this screen is also what marks app initialization as finished and ends any restore
 * process.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Models.ApiServices;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Services;
using DalbeNia.Helpers;
using static DalbeNia.Services.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DalbeNia.Enums;

namespace BooruNav.ViewModels {
	internal class MainViewModel : GalleryViewModel {
		public MainViewModel() {
			Kind = "m";
		}

		private protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}

			// Base
			base.Dispose(disposing);
		}

		~MainViewModel() {
			// Call Dispose(false) to make sure NET Framework gets to clean stuff too
			Dispose(false);
		}

		public override void OnNavigatedTo() {
			base.OnNavigatedTo();

			// Assume Initialization Complete on MainViewModel
			State.AppHasSucessfullyInitialized = true;
			State.IsInRestoreProcess = false;
			// Changes made while the handler was detached were not forwarded, so once news has
			// arrived the dependent counts and flags are raised again on every navigation here.
			if (NewsFetched) {
				OnPropertyChanged(nameof(UnreadNewsCount));
				OnPropertyChanged(nameof(UnreadNewsAvailable));
				OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
			}
		}

		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null) {
			// Always throws; callers must use the overload that supplies a navigation context.
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		internal override bool Activate<T>(NavigationContext navigationContext, bool isGrouping, bool useFavoritesFormat, Func<T, bool> onSuccess, Action? onFailure = null) {
			// Start Listening To Changes
			State.NewsManager.PropertyChanged += NewsManager_PropertyChanged;

			return base.Activate<T>(navigationContext, isGrouping, useFavoritesFormat, onSuccess, onFailure);
		}

		public override void Deactivate() {
			// Stop Listening To Changes
			State.NewsManager.PropertyChanged -= NewsManager_PropertyChanged;

			base.Deactivate();
		}

		private void NewsManager_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
			// Maps each news manager property to the view model properties derived from it. For
			// example, a change to UnreadNewsAvailable also raises ShowingNewsBadge, because the
			// badge depends on it. Property names not listed are ignored.
			switch (e.PropertyName) {
				case "NewsFetched": OnPropertyChanged(nameof(NewsFetched));	return;
				case "UnreadNewsAvailable":		OnPropertyChanged(nameof(ShowingNewsBadge)); OnPropertyChanged(nameof(UnreadNewsAvailable));	return;
				case "UnreadNewsCount":	OnPropertyChanged(nameof(UnreadNewsCount));	return;
				case "ShowingPatreonProgressTemporally":	OnPropertyChanged(nameof(ShowingNewsBadge)); OnPropertyChanged(nameof(ShowingPatreonProgressTemporally)); OnPropertyChanged(nameof(PatreonProgressPercentageText)); return;
			}
		}

		public bool NewsFetched => State.NewsManager.NewsFetched;
		public bool UnreadNewsAvailable => State.NewsManager.UnreadNewsAvailable;
		public int UnreadNewsCount => State.NewsManager.UnreadNewsCount;
		public bool ShowingPatreonProgressTemporally => State.NewsManager.ShowingPatreonProgressTemporally;
        public string PatreonProgressPercentageText => State.NewsManager.PatreonProgressPercentageText;
        /// <summary>
        /// The special-thanks badge color wins when it is set; otherwise the normal progress bar
        /// color is used, or null when neither is set.
        /// </summary>
        public (int r, int g, int b, int a)? PatreonProgressBarColor => State.NewsManager.PatreonSpecialThanksBadgeColor ?? State.NewsManager.PatreonProgressBarColor;
		/// <summary>
		/// Example: no unread news but progress shown temporarily gives true, so the badge also
		/// covers the Patreon case.
		/// </summary>
		public bool ShowingNewsBadge => UnreadNewsAvailable || ShowingPatreonProgressTemporally;
    }
}
