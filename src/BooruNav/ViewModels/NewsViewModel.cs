/*
 * Presents the news feed and Patreon progress held by State.NewsManager, and offers a retry when
 * fetching fails. The view model keeps no copies: every property reads straight from the news
 * manager. NewsManager_PropertyChanged raises the affected names again only while the screen is
 * shown, between OnNavigatedTo and OnNavigatedFrom. Activate must run first, because it creates
 * the command that RetryFetchNewsCommand returns.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using DalbeNia.Services;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using BooruNav.Models;
using System.Collections.ObjectModel;

namespace BooruNav.ViewModels {
	public class NewsViewModel : ObservableViewModel {
		/// <summary>
		/// Created in Activate and released in Dispose; null before activation.
		/// </summary>
		public RetryFetchNewsCommandDefinition?						retryFetchNewsCommand;

		public NewsViewModel() {
			Kind = "";
		}

		private protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}

			// Clear Lists
			GCHelper.DisposeAndSetNull(ref retryFetchNewsCommand);

			// Base
			base.Dispose(disposing);
		}

		~NewsViewModel() {
			Dispose(false);
		}

		public override void OnNavigatedTo() {
			// Start Listening To Changes
			State.NewsManager.PropertyChanged += NewsManager_PropertyChanged;
			base.OnNavigatedTo();
		}

		public override void OnNavigatedFrom() {
			// Stop Listening To Changes
			State.NewsManager.PropertyChanged -= NewsManager_PropertyChanged;
			base.OnNavigatedFrom();
		}

		public override bool Activate<T>(Func<T, bool> onSuccess, Action? onFailure = null) {
			retryFetchNewsCommand		= new RetryFetchNewsCommandDefinition(this);
			return base.Activate<T>(onSuccess, onFailure);
		}

		public ObservableCollection<NewsItem>		Items						=> State.NewsManager.News;
		public ICommand								RetryFetchNewsCommand		=> retryFetchNewsCommand!;

		/// <summary>
		/// True while neither success nor failure has been reported, so it turns false as soon as
		/// either flag is set.
		/// </summary>
		public bool									FetchingNews				=> !NewsFetched && !FailedToFetchNews;
		public bool									NewsFetched					=> State.NewsManager.NewsFetched;
		public bool									FailedToFetchNews			=> State.NewsManager.FailedToFetchNews;

		public bool									PatreonProgressAvailable	=> State.NewsManager.PatreonProgressAvailable;
		public int									PatreonProgressPercentage	=> State.NewsManager.PatreonProgressPercentage;
		public string?								PatreonProgressPercentageText=> State.NewsManager.PatreonProgressPercentageText;
		public string?								PatreonProgressText			=> State.NewsManager.PatreonProgressText;
		public (int r, int g, int b, int a)?	PatreonProgressBarColor		=> State.NewsManager.PatreonProgressBarColor;
		public string?								PatreonSpecialMessage		=> State.NewsManager.PatreonSpecialMessage;
		public string?								PatreonSpecialThanks		=> State.NewsManager.PatreonSpecialThanks;
		public (int r, int g, int b, int a)?	PatreonSpecialMessageColor	=> State.NewsManager.PatreonSpecialMessageColor;
		public (int r, int g, int b, int a)?	PatreonSpecialThanksColor	=> State.NewsManager.PatreonSpecialThanksColor;

		public string								CurrentVersionText			=> $"You are currently running Booru Nav version {State.AppInfo.AppVersion}.";

		private void NewsManager_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
			switch (e.PropertyName) {
				// A finished fetch also delivers the Patreon data, so every progress and message
				// property is raised together with the fetch state.
				case "NewsFetched":
					OnPropertyChanged(nameof(FetchingNews));
					OnPropertyChanged(nameof(NewsFetched));
					OnPropertyChanged(nameof(PatreonProgressAvailable));
					OnPropertyChanged(nameof(PatreonProgressBarColor));
					OnPropertyChanged(nameof(PatreonProgressPercentage));
					OnPropertyChanged(nameof(PatreonProgressPercentageText));
					OnPropertyChanged(nameof(PatreonProgressText));
					OnPropertyChanged(nameof(PatreonSpecialMessage));
					OnPropertyChanged(nameof(PatreonSpecialMessageColor));
					OnPropertyChanged(nameof(PatreonSpecialThanks));
					OnPropertyChanged(nameof(PatreonSpecialThanksColor));
					return;
				case "FailedToFetchNews":
					// Only the derived loading flag and the failure flag depend on this change.
					OnPropertyChanged(nameof(FetchingNews));	OnPropertyChanged(nameof(FailedToFetchNews));	return;
			}
		}

		public class RetryFetchNewsCommandDefinition : Command<NewsViewModel> {
			public RetryFetchNewsCommandDefinition(NewsViewModel forViewModel) : base(forViewModel) {
			}

			protected override bool CanExecute() {
				// Retry is offered only in the failed state. It is disabled once news has been
				// fetched, and also while no failure has been reported, which covers a fetch still
				// in progress.
				if (State.NewsManager.NewsFetched || !State.NewsManager.FailedToFetchNews) {
					return false;
				}

				return base.CanExecute();
			}

			protected override void Execute() {
				// The view picks up the outcome through the news manager property changes
				// forwarded above.
				State.NewsManager.FetchNews();
			}
		}
	}
}
