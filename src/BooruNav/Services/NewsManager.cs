/*
 * Fetches a remote master-data document once per instance, retrying on failure, and spreads it
 * across app state: server lists, per-host API handler hints, filter data handed to
 * SuperSafeFilterManager, news items appended to News, and pledge-progress settings. Initialize
 * must run first, because it loads the persisted NewsHistory that IsInitialized checks; until then
 * FetchNews returns at once and the unread and progress properties report nothing.
 * LatestNewsReadId is reconciled against the fetched news and persisted through MarkAsRead. Many
 * exposed values are computed properties, so state changes raise notifications for their
 * dependents explicitly.
 */
using BooruNav.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// Holds both the persisted read position and the in-memory result of the last fetch; UI code
    /// binds to its computed properties rather than to the raw master data.
    /// </summary>
    public class NewsManager : ObservableObject
    {
        private bool newsFetched = false;
        public bool NewsFetched
        {
            get => newsFetched;
            set
            {
                // UnreadNewsAvailable, UnreadNewsCount and NewestNewsId are computed from News,
                // which FetchNews fills before setting this flag, so their notifications are
                // raised here to refresh bindings once the fetch completes.
                if (SetProperty(ref newsFetched, value))
                {
                    OnPropertyChanged(nameof(UnreadNewsAvailable));
                    OnPropertyChanged(nameof(UnreadNewsCount));
                    OnPropertyChanged(nameof(NewestNewsId));
                }
            }
        }

        /// <summary>
        /// These three maps are replaced wholesale on a successful fetch with the instances from
        /// the master data, not merged.
        /// </summary>
        [JsonProperty("availableTSServers")]
        internal Dictionary<string, string> AvailableTagsSuggestionsServers = new Dictionary<string, string>();

        [JsonProperty("availableTBServers")]
        internal Dictionary<string, string> AvailableTagsBundlesServers = new Dictionary<string, string>();

        [JsonProperty("availableAAServers")]
        internal Dictionary<string, string> AvailableAcceleratedAPIServers = new Dictionary<string, string>();

        /// <summary>
        /// Maps each host name to an API handler name, flattened from the master data's hint list
        /// during FetchNews.
        /// </summary>
        internal Dictionary<string, string> ApiHints= new Dictionary<string, string>();

        private ObservableCollection<NewsItem> news = new ObservableCollection<NewsItem>();
        public ObservableCollection<NewsItem> News 
        { 
            get => news;
            set => SetProperty(ref news, value);
        }

        /// <summary>
        /// Opt-in serialization writes only the private field, so the file holds the read position
        /// alone; -1 means no position has been recorded yet.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class NewsHistoryDefinition : ObservableObject
        {
            [JsonProperty]
            private int latestNewsReadId = -1;
            public int LatestNewsReadId
            {
                get => latestNewsReadId;
                set => SetProperty(ref latestNewsReadId, value);
            }
        }

        private NewsHistoryDefinition newsHistory;
        public NewsHistoryDefinition NewsHistory
        {
            get => newsHistory;
            set => SetProperty(ref newsHistory, value);
        }

        private bool failedToFetchNews = false;
        public bool FailedToFetchNews
        {
            get => failedToFetchNews;
            set => SetProperty(ref failedToFetchNews, value);
        }

        /// <summary>
        /// NewsHistory is only assigned by Initialize, so this is false until that call completes.
        /// </summary>
        public bool IsInitialized => NewsHistory != null;

        /// <summary>
        /// Before Initialize both unread properties report nothing, even if News already holds
        /// items.
        /// </summary>
        public int UnreadNewsCount => IsInitialized ? News.Count(x => !x.HasBeenRead) : 0;

        public bool UnreadNewsAvailable => IsInitialized ? News.Any(x => !x.HasBeenRead) : false;

        /// <summary>
        /// Returns -1 for an empty list, the same value as an unset LatestNewsReadId, so the
        /// comparisons in FetchNews and MarkAsRead line up.
        /// </summary>
        public int NewestNewsId => News.Count > 0 ? News.Max(x => x.Id) : -1;

        /// <summary>
        /// Settings for the pledge progress banner, deserialized from the master data's patreon
        /// field.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class PatreonMasterDataDefinition : ObservableObject
        {
            [JsonProperty]
            private int goal = 0;
            public int Goal
            {
                get => goal;
                set => SetProperty(ref goal, value);
            }

            [JsonProperty]
            private int pledged = 0;
            public int Pledged
            {
                get => pledged;
                set => SetProperty(ref pledged, value);
            }

            [JsonProperty]
            private string progressBarColor = null;
            public string ProgressBarColor
            {
                get => progressBarColor;
                set => SetProperty(ref progressBarColor, value);
            }

            [JsonProperty]
            private bool showProgressBar = false;
            public bool ShowProgressBar
            {
                get => showProgressBar;
                set => SetProperty(ref showProgressBar, value);
            }

            [JsonProperty]
            private string specialMessage= null;
            public string SpecialMessage
            {
                get => specialMessage;
                set => SetProperty(ref specialMessage, value);
            }

            [JsonProperty]
            private string specialMessageColor = null;
            public string SpecialMessageColor
            {
                get => specialMessageColor;
                set => SetProperty(ref specialMessageColor, value);
            }

            [JsonProperty]
            private string specialThanks = null;
            public string SpecialThanks
            {
                get => specialThanks;
                set => SetProperty(ref specialThanks, value);
            }

            [JsonProperty]
            private string specialThanksColor = null;
            public string SpecialThanksColor
            {
                get => specialThanksColor;
                set => SetProperty(ref specialThanksColor, value);
            }

            [JsonProperty]
            private string specialThanksBadgeColor = null;
            public string SpecialThanksBadgeColor
            {
                get => specialThanksBadgeColor;
                set => SetProperty(ref specialThanksBadgeColor, value);
            }


            [JsonProperty]
            private bool showPatreonProgressTemporally = false;
            public bool ShowPatreonProgressTemporally
            {
                get => showPatreonProgressTemporally;
                set => SetProperty(ref showPatreonProgressTemporally, value);
            }

            [JsonProperty]
            private bool allowPercentageOverflow = false;
            public bool AllowPercentageOverflow
            {
                get => allowPercentageOverflow;
                set => SetProperty(ref allowPercentageOverflow, value);
            }
        }

        private PatreonMasterDataDefinition PatreonMasterData { get; set; }

        /// <summary>
        /// Goal &gt; 0 is required here, which keeps the percentage below from dividing by zero.
        /// </summary>
        public bool PatreonProgressAvailable => IsInitialized && PatreonMasterData != null ? PatreonMasterData.Goal > 0 && PatreonMasterData.ShowProgressBar : false;

        /// <summary>
        /// Integer arithmetic truncates: Pledged 199 and Goal 1000 give 19900 / 1000 = 19; Pledged
        /// 300 and Goal 200 give 150.
        /// </summary>
        public int PatreonProgressPercentage => PatreonProgressAvailable ? (PatreonMasterData.Pledged * 100) / PatreonMasterData.Goal : 0;

        /// <summary>
        /// With Pledged 300 and Goal 200 this shows 100% unless AllowPercentageOverflow is set, in
        /// which case it shows 150%.
        /// </summary>
        public string PatreonProgressPercentageText => PatreonProgressAvailable ? $"{(PatreonMasterData.AllowPercentageOverflow ? PatreonProgressPercentage : Math.Min(PatreonProgressPercentage, 100))}%" : "";

        public string PatreonProgressText => PatreonProgressAvailable ? $"${PatreonMasterData.Pledged} of ${PatreonMasterData.Goal} per month" : "";

        public string PatreonSpecialMessage => PatreonMasterData?.SpecialMessage;

        /// <summary>
        /// When the user is ad-free and the special-thanks color yields a value, that color
        /// overrides the progress bar color; otherwise the bar's own hex string is used.
        /// </summary>
        public (int R, int G, int B, int A)? PatreonProgressBarColor => PatreonSpecialThanksColor ?? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.ProgressBarColor);

        public (int R, int G, int B, int A)? PatreonSpecialMessageColor => PatreonSpecialThanksColor ?? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialMessageColor);

        /// <summary>
        /// The special-thanks text and colors are offered only while IAPManager reports the user as
        /// ad-free, and are null otherwise.
        /// </summary>
        public string PatreonSpecialThanks => State.IAPManager.IsAdFree ? PatreonMasterData?.SpecialThanks : null;

        public (int R, int G, int B, int A)? PatreonSpecialThanksColor => State.IAPManager.IsAdFree ? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialThanksColor) : null;

        public (int R, int G, int B, int A)? PatreonSpecialThanksBadgeColor => State.IAPManager.IsAdFree ? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialThanksBadgeColor) : null;


        /// <summary>
        /// Shape of the fetched JSON; only fields marked JsonProperty are read.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        internal class NewsMasterDataDefinition : ObservableObject
        {
            [JsonProperty]
            private PatreonMasterDataDefinition patreon;
            internal PatreonMasterDataDefinition Patreon
            {
                get => patreon;
                set => SetProperty(ref patreon, value);
            }

            [JsonProperty]
            private NewsItem[] news;
            internal NewsItem[] News
            {
                get => news;
                set => SetProperty(ref news, value);
            }

            [JsonProperty]
            private SuperSafeFilterDataDefinition[] superSafeFilterData;
            internal SuperSafeFilterDataDefinition[] SuperSafeFilterData
            {
                get => superSafeFilterData;
                set => SetProperty(ref superSafeFilterData, value);
            }

            [JsonProperty]
            private string[] availableServers;
            internal string[] AvailableServers
            {
                get => availableServers;
                set => SetProperty(ref availableServers, value);
            }

            [JsonProperty("availableTSServers")]
            internal Dictionary<string, string> AvailableTagsSuggestionsServers = new Dictionary<string, string>();

            [JsonProperty("availableTBServers")]
            internal Dictionary<string, string> AvailableTagsBundlesServers = new Dictionary<string, string>();

            [JsonProperty("availableAAServers")]
            internal Dictionary<string, string> AvailableAcceleratedAPIServers = new Dictionary<string, string>();

            /// <summary>
            /// Each hint lists one handler and several hosts, for example handler a with hosts x
            /// and y, which FetchNews turns into two entries in ApiHints.
            /// </summary>
            [JsonProperty("ah")]
            internal List<ApiHandlerHint> ApiHints= new List<ApiHandlerHint>();
        }

        internal class ApiHandlerHint
        {
            [JsonProperty("a")]
            internal string ApiHandler { get; set; }

            [JsonProperty("f")]
            internal List<string> Fqdns { get; set; }
        }

        /// <summary>
        /// Takes the Object from the settings load of NewsHistory.json; once assigned,
        /// IsInitialized becomes true.
        /// </summary>
        public async Task Initialize()
        {
            NewsHistory = (await SettingsManager
                .TryLoadingOrGetNew<NewsHistoryDefinition>(AppFolder.Settings, "NewsHistory.json")).Object;
        }

        public async Task FetchNews()
        {
            // FetchingNews prevents overlapping calls, and NewsFetched ensures a successful fetch
            // is not repeated.
            if (!IsInitialized || FetchingNews || NewsFetched)
            {
                return;
            }

            // Any exception counts as one attempt; attempts follow one another without delay, and
            // after the fifth failure FailedToFetchNews is set.
            int attempts = 0;
            const int maxAttempts = 5;

            FetchingNews = true;

            while (true)
            {
                try
                {
                    FailedToFetchNews = false;

                    // The request carries the app name, platform and version as query parameters.
                    var master = await State.AppInfo.ResolveHttpRequestAndParseJson<NewsMasterDataDefinition>(
                        State.AppInfo.GetHttpRequestTo(
                            uri: new Uri($"{State.AppInfo.ApiUrl}/booru-nav/news-master-data?app={State.AppInfo.AppNameWithoutSpaces}&platform={State.AppInfo.AppPlatform}&version={State.AppInfo.AppVersion}")));

                    AvailableAcceleratedAPIServers = master.AvailableAcceleratedAPIServers; 
                    AvailableTagsBundlesServers = master.AvailableTagsBundlesServers;
                    AvailableTagsSuggestionsServers = master.AvailableTagsSuggestionsServers;
                    // Each host in a hint becomes its own key, all pointing to that hint's
                    // handler.
                    foreach (var apiHint in master.ApiHints)
                    {
                        foreach (var fqdn in apiHint.Fqdns)
                        {
                            ApiHints.Add(fqdn, apiHint.ApiHandler);
                        }
                    }

                    SuperSafeFilterManager.PostInitialize(master.SuperSafeFilterData);

                    PatreonMasterData = master.Patreon;

                    var fetchedNews = master.News;

                    bool enforceUpdate = false;

                    foreach (var n in fetchedNews)
                    {
                        News.Add(n);
                    }

                    // On first use the read position is set one below the newest id: with a newest
                    // id of 7 it becomes 6. With no news it stays at -1.
                    if (NewsHistory.LatestNewsReadId < 0)
                    {
                        NewsHistory.LatestNewsReadId = Math.Max(NewestNewsId - 1, -1);
                    }

                    // If the stored position is ahead of the server, for example 10 against a
                    // newest id of 7, it is clamped to 7 and saved below through MarkAsRead.
                    if (NewsHistory.LatestNewsReadId > NewestNewsId)
                    {
                        NewsHistory.LatestNewsReadId = NewestNewsId;
                        enforceUpdate = true;
                    }

                    NewsFetched = true;

                    // The progress banner is only offered when nothing is unread and the master
                    // data allows it. The backing field is set directly; the notification is
                    // raised below, when the banner starts.
                    if (!UnreadNewsAvailable && CanShowPatreonProgressTemporally)
                    {
                        showingPatreonProgressTemporally = true;
                    }

                    // enforceMark makes MarkAsRead save the clamped position even though it now
                    // equals NewestNewsId.
                    if (enforceUpdate)
                    {
                        await MarkAsRead(true);
                    }

                    // The banner task is not awaited, so FetchNews finishes while the ten-second
                    // display is still running.
                    if (showingPatreonProgressTemporally)
                    {
                        OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
                        ShowPatreonProgressTemporally().ConfigureAwait(false);
                    }

                    break;
                }
                catch (Exception)
                {
                    // Reaching maxAttempts stops the loop; otherwise the request is retried.
                    attempts++;
                    if (attempts == maxAttempts)
                    {
                        FailedToFetchNews = true;
                        break;
                    }

                    continue;
                }
            }

            // Cleared after success and after final failure alike, so a later call can run again
            // only if NewsFetched is still false.
            FetchingNews = false;
        }

        /// <summary>
        /// Marks everything up to NewestNewsId as read and also hides the temporary banner.
        /// </summary>
        public async Task MarkAsRead(bool enforceMark = false)
        {
            // Without enforcement, nothing happens before a successful fetch, so an empty News
            // cannot overwrite the stored position with -1.
            if(!enforceMark)
            {
                if (!IsInitialized || !NewsFetched)
                {
                    return;
                }
            }

            ShowingPatreonProgressTemporally = false;

            // The settings file is written only when the position changes or when the call is
            // forced.
            if(enforceMark || NewestNewsId != NewsHistory.LatestNewsReadId)
            {
                NewsHistory.LatestNewsReadId = NewestNewsId;
                await SettingsManager.TrySaving<NewsHistoryDefinition>(
                    instance: NewsHistory, onSaving: null, AppFolder.Settings, "NewsHistory.json", CompressionAlgorithm.None);

                OnPropertyChanged(nameof(UnreadNewsAvailable));
                OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
            }
        }

        /// <summary>
        /// FetchNews reads this once, just after the fetch, to decide whether the banner starts.
        /// </summary>
        public bool CanShowPatreonProgressTemporally => IsInitialized && PatreonProgressAvailable && IsInitialized ? PatreonMasterData.ShowPatreonProgressTemporally : false;

        private bool showingPatreonProgressTemporally = false;
        public bool ShowingPatreonProgressTemporally
        {
            get => showingPatreonProgressTemporally;
            set => SetProperty(ref showingPatreonProgressTemporally, value);
        }

        /// <summary>
        /// Shows the banner for ten seconds; MarkAsRead can hide it earlier by clearing the same
        /// flag.
        /// </summary>
        public async Task ShowPatreonProgressTemporally()
        {
            ShowingPatreonProgressTemporally = true;

            await Task.Delay(10000);

            ShowingPatreonProgressTemporally = false;
        }

        /// <summary>
        /// Set only for the duration of FetchNews, as the re-entry guard checked at its start.
        /// </summary>
        private bool FetchingNews = false;
    }
}
