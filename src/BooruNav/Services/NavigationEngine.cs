/*
 * Drives one feed of image posts. Each loop tick requests pages from the profile's API handler
 * into a pending queue, then moves at most one queued item per tick into the observable Items
 * list, after filtering and de-duplication. Favorite status is checked for items in chunks, and
 * FavoriteFlags records one slot per chunk. SaveCurrentState writes the new tail of Items as
 * compressed batch files under "nb/<GUID>" and the engine itself as JSON under "n". RequestReset
 * sets a flag; the next tick clears queues, flags and Items before restarting.
 */
using Android.Runtime;
using Android.Text.Style;
using DalbeNia.BooruClient.Helpers;
using BooruNav.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Services;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using Org.Apache.Http.Client;
using Org.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// OptIn means only members marked with JsonProperty are written, so the saved state holds the
    /// flags, GUID, batch list, batch key, page and favorite flags; FavoriteCheckedCount,
    /// ExistingPostIds and the checkpoints are not written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class NavigationEngine : StatefulEngine
    {
        [JsonProperty("cr")]
        internal bool CanRun { get; set; } = true;

        [JsonProperty("cf")]
        internal bool CanFetch { get; set; } = true;

        /// <summary>
        /// Names the folder "nb/&lt;GUID&gt;" that holds this engine's batch files, so two engines
        /// never write into each other's batches.
        /// </summary>
        [JsonProperty("i")]
        internal string GUID { get; set; } = Guid.NewGuid().ToString();

        [JsonProperty("ibts")]
        internal bool IsBoundToSettings { get; set; } = true;

        /// <summary>
        /// Relative paths of batch files written since the last clear, in save order. Access is
        /// locked because batches are added after an await.
        /// </summary>
        [JsonProperty("sb")]
        internal List<string> SavedBatches = new List<string>();
        internal InterestManager InterestManager { get; private set; } = new InterestManager();
        private bool FailingToReadLocal = false;
        private int FavoriteCheckedCount = 0;
        /// <summary>
        /// Post ids already moved into Items, used to reject repeats unless AllowDuplicateIds is
        /// set.
        /// </summary>
        private List<long> ExistingPostIds = new List<long>(4096);
        private bool AllowDuplicateIds = false;
        /// <summary>
        /// A batch is due once more than this many items have been added since the last checkpoint,
        /// or once the time interval below has passed with any new items.
        /// </summary>
        private const int ItemIntervalBetweenCheckpoints = 100;
        private int LastBatchItemCheckpoint = 0;
        private TimeSpan TimeIntervalBetweenCheckpoints = TimeSpan.FromSeconds(7);
        private DateTime LastBatchTimeCheckpoint = DateTime.Now;

        // This key must not be changed as it ensures
        // that the same execution will create batches
        // under the same group.
        [JsonProperty("bk")]
        internal string BatchKey = string.Empty;

        /// <summary>
        /// Parameterless constructor that keeps every property at its default; Json.NET uses a
        /// public parameterless constructor when it restores a saved engine.
        /// </summary>
        public NavigationEngine() { }
        internal NavigationEngine(ObservableViewModel rootViewModel, bool isRoot = false, bool isBoundToSettings = true,
            bool canRun = true, bool allowDuplicateIds = false, bool canFetch = true) : base(isRoot)
        {
            IsBoundToSettings = isBoundToSettings;
            CanRun = canRun;
            AllowDuplicateIds = allowDuplicateIds;
            CanFetch = canFetch;
        }

        /// <summary>
        /// Sets the checkpoint to the current Items count, so items already present at start (for
        /// example restored ones) are not saved again as a new batch.
        /// </summary>
        protected internal override void OnReadyToStart()
        {
            base.OnReadyToStart();
            // Indicate last saved checkpoint
            LastBatchItemCheckpoint = Items.Count;
            // Also registers the engine with the application tracker, which UnregisterFromTracker
            // undoes.
            LastBatchTimeCheckpoint = DateTime.Now;
            State.ApplicationEngine.TrackNavigationEngine(this);
        }

        internal void UnregisterFromTracker()
        {
            try
            {
                State.ApplicationEngine.RemoveNavigationEngine(this);
            }
            catch (Exception exc)
            {

            }
            finally
            {
                // Runs even when removal from the tracker throws, so the engine always leaves its
                // frozen state.
                Unfreeze();
            }
        }

        /// <summary>
        /// Swaps the backing collection and returns the engine so the call can be chained after
        /// construction.
        /// </summary>
        internal NavigationEngine ItemsOverride(ObservableCollection<ImageDataItem> setItems)
        {
            Items = setItems;
            return this;
        }

        /// <summary>
        /// Writes one batch of items as a GZip file named "&lt;key&gt;-&lt;previous checkpoint&gt;"
        /// and moves both checkpoints forward. With a key K, a previous checkpoint of 200 and
        /// batchCheckpoint 301, the file is "nb/&lt;GUID&gt;/K-200" and the next batch starts at
        /// item 301.
        /// </summary>
        async Task SaveContentMetadataBatch(string expectedKey, int batchCheckpoint, ImageDataItem[] batch)
        {
            // Nothing is written for an empty batch or before the API handler is initialized, and
            // in that case the checkpoints stay where they were.
            if (batch.Length == 0 || BooruProfile?.BooruAPIHandler?.IsInitialized != true)
            {
                return;
            }

            try
            {
                // The batch is written only under the key it was requested with, so a batch never
                // lands under a different group.
                if (expectedKey == BatchKey)
                {
                    // Assign a new batch key only if it is the
                    // first save in the execution
                    if (BatchKey == string.Empty)
                        expectedKey = BatchKey = BooruProfile?.ID?.Substring(0, 8) + "-" +
                            BooruProfile?.UUID?.Substring(0, 8) + "-" +
                            ChecksumHelper.GetChecksumFor(String.Join(",", BooruProfile?.BooruAPIHandler?.TagsSearched?.Select(x => x.CompositeText)), ChecksumAlgorithm.MD5).Substring(0, 12);

                    // The old checkpoint is kept because it names the file, while the new one
                    // marks where the next batch begins.
                    var previousCheckpoint = LastBatchItemCheckpoint;
                    LastBatchItemCheckpoint = batchCheckpoint;
                    LastBatchTimeCheckpoint = DateTime.Now;
                    var path = string.Format("{0}-{1}", expectedKey, previousCheckpoint);
                    await SettingsManager.TrySaving(batch, null, AppFolder.State,
                        Path.Combine("nb", GUID, path), CompressionAlgorithm.GZipFast).ConfigureAwait(false);
                    // Locked because saves can finish on other threads while
                    // ClearContentMetadataBatches clears the same list.
                    lock (SavedBatches)
                        SavedBatches.Add(path);
                }
            }
            catch (Exception exc)
            {

            }
        }

        /// <summary>
        /// Deletes and recreates this engine's batch folder, empties SavedBatches, sets the item
        /// checkpoint back to zero and rebuilds BatchKey from the current profile and tags.
        /// </summary>
        async Task ClearContentMetadataBatches()
        {
            if (BooruProfile?.BooruAPIHandler?.IsInitialized != true)
            {
                return;
            }

            try
            {
                // The folder is deleted only if it exists and is always recreated afterwards, so
                // later batch writes have a folder to write into.
                if (await FileManager.ExistsAsync(AppFolder.State, Path.Combine("nb", GUID))
                    .ConfigureAwait(false))
                {
                    await FileManager.DeleteAsync(AppFolder.State, Path.Combine("nb", GUID))
                        .ConfigureAwait(false);
                }
                await FileManager.CreateOrOpenFolderAsync(AppFolder.State, Path.Combine("nb", GUID))
                    .ConfigureAwait(false);
                lock (SavedBatches)
                    SavedBatches.Clear();
                LastBatchTimeCheckpoint = DateTime.Now;
                LastBatchItemCheckpoint = 0;
                BatchKey = BooruProfile?.ID?.Substring(0, 8) + "-" +
                                BooruProfile?.UUID?.Substring(0, 8) + "-" +
                                ChecksumHelper.GetChecksumFor(String.Join(",", BooruProfile?.BooruAPIHandler?.TagsSearched?.Select(x => x.CompositeText)), ChecksumAlgorithm.MD5).Substring(0, 12);
            }
            catch (Exception exc)
            {

            }
            finally
            {
                // The request flag is cleared even on failure, so SaveCurrentState does not retry
                // the clear on every call.
                _clearStateRequested = false;
            }
        }

        private string statusMessage;
        private bool finishedSearch;
        private BooruProfile booruProfile;
        private Task<BooruAPIResponse> apiResponseTask = null;
        private bool _clearStateRequested = false;

        internal string StatusMessage
        {
            get => statusMessage;
            set => SetProperty(ref statusMessage, value);
        }
        internal bool FinishedSearch
        {
            get => finishedSearch;
            set => SetProperty(ref finishedSearch, value);
        }
        [JsonProperty("p")]
        internal int CurrentPage { get; set; } = 0;
        internal ObservableCollection<ImageDataItem> Items
        {
            get => items;
            set => items = value;
        }
        /// <summary>
        /// When the engine is bound to settings, a new profile whose handler has no settings yet is
        /// initialized from State.SettingsSet before it is stored. Null and the same profile skip
        /// this step.
        /// </summary>
        internal BooruProfile BooruProfile
        {
            get => booruProfile;
            set
            {
                if(value != null && booruProfile != value)
                {
                    if(IsBoundToSettings)
                    {
                        if (!value.BooruAPIHandler.HasSettings)
                        {
                            value.BooruAPIHandler.Initialize(State.SettingsSet, value);
                        }
                    }
                }
                if (SetProperty(ref booruProfile, value))
                    OnPropertyChanged(nameof(BooruProfile));
            }
        }
        bool IsInitialized { get; set; } = false;

        void InitializeWithSettings()
        {
            BooruProfile = State.SettingsSet?.LocalSettings.SelectedBooruProfileItem;
            IsInitialized = true;
        }

        void InitializeWithoutSettings()
        {
            
        }

        
        /// <summary>
        /// Posts fetched from the API but not yet shown, consumed one at a time from the front by
        /// OnLoopTick.
        /// </summary>
        List<ImageDataItem> OnQueue = new List<ImageDataItem>(368);
        ObservableCollection<ImageDataItem> items = new ObservableCollection<ImageDataItem>();
        /// <summary>
        /// Number of items that still get the longer warm-up delay after they are added.
        /// </summary>
        int warmUpAmount = 5;

        /// <summary>
        /// One entry per favorite check, as the chunk size and its flag string; the flag stays null
        /// until that check finishes.
        /// </summary>
        [JsonProperty("ff")]
        internal List<(int Size, string FavoriteFlags)> FavoriteFlags { get; set; } = new List<(int Size, string FavoriteFlags)>();

        /// <summary>
        /// Runs one step of the feed: favorite sync, page fetching, moving one item into Items,
        /// then a pacing delay. It returns 1 right after a reset or when a reset or cancellation is
        /// seen, and otherwise 20 while a page request is pending, 1 when the recent items are in
        /// use or an item was taken, and 0 otherwise.
        /// </summary>
        protected override async Task<int> OnLoopTick(CancellationToken cancellationToken)
        {
            // Nothing happens until settings exist and the application has tried to restore its
            // state.
            if (State.SettingsSet == null || !State.ApplicationEngine.AttemptedRestore)
                return 0;

            // The reset runs inside the loop, so queues are cleared between ticks and not while a
            // tick is using them.
            if (ResetRequested)
            {
                PerformReset();
                return 1;
            }

            bool substantialWorkCompleted = false;

            // Sends the next chunk of up to 50 unchecked items for a favorite check. With 130
            // items and 100 already checked, items 100 to 129 are sent and the count becomes 130.
            if (State.ApiService.CanSyncFavorites &&
               FavoriteCheckedCount < Items.Count)
            {
                int amountCount = 0;
                ImageDataItem[] favoritableImageDataItems = null;

                lock (Items)
                {
                    amountCount = Math.Min(50, Items.Count - FavoriteCheckedCount);

                    favoritableImageDataItems = Items
                        .Skip(FavoriteCheckedCount)
                        .Take(amountCount)
                        .ToArray();
                }

                FavoriteCheckedCount += favoritableImageDataItems.Length;
                // The check is not awaited, so the tick continues while it runs and
                // CheckForFavorites stores its result later.
                CheckForFavorites(favoritableImageDataItems, cancellationToken).ConfigureAwait(false);

                substantialWorkCompleted = true;
            }

            // An engine that cannot fetch still does favorite syncing but stops here.
            if (!CanFetch)
                return substantialWorkCompleted ? 1 : 0;

            if (!IsInitialized)
            {
                if (IsBoundToSettings)
                    InitializeWithSettings();
                else
                    InitializeWithoutSettings();
            }

            // Pre-warm TLS once per profile
            if (BooruProfile?.BooruAPIHandler != null && !BooruProfile.TlsPrewarmed)
            {
                // Awaited once per profile before the first request, until the profile reports
                // TlsPrewarmed.
                await (booruProfile?.BooruAPIHandler?.PrepareIfNeeded());
            }

            if (!State.NewsManager.NewsFetched)
                return 0;

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            bool NearbyAreInUse = false;

            bool hasItemToDisplay = false;

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            // No posts are handled until the content filter manager reports ready.
            if (!SuperSafeFilterManager.IsReady)
                return 0;

            // A finished request is processed once and then cleared, which allows the next request
            // to be sent.
            if (apiResponseTask != null)
            {
                if (apiResponseTask.IsCompletedSuccessfully)
                {
                    var apiResponse = apiResponseTask.Result;
                    apiResponseTask = null;
                    if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                        return 1;
                    switch (apiResponse.ResponseType)
                    {
                        case ResponseType.NoMoreResults:
                            FinishedSearch = true;
                            break;
                        case ResponseType.Failed:
                            StatusMessage = apiResponse.StatusMessage;
                            break;
                        case ResponseType.Correct:
                            StatusMessage = "";
                            lock (OnQueue)
                            {
                                OnQueue.AddRange(apiResponse.Items);
                            }
                            // The page advances only on a successful response, so a failed page is
                            // asked for again.
                            CurrentPage++;
                            InvalidateMaterialized();
                            if (State.ApiService.CanSyncFavorites)
                            {
                                FavoriteCheckedCount += apiResponse.Items.Length;
                                CheckForFavorites(apiResponse.Items, cancellationToken).ConfigureAwait(false);
                            }
                            break;
                    }
                }
                else if (apiResponseTask.IsCompleted ||
                    apiResponseTask.IsFaulted ||
                    apiResponseTask.IsCanceled)
                {
                    // A task that ended without success leaves the page as it was, so the next
                    // request asks for the same page again.
                    apiResponseTask = null;
                }
            }
            else if (BooruProfile?.BooruAPIHandler != null)
                lock (Items)
                {
                    // Looks at the last PostsPerPage items for one in use. With PostsPerPage 40
                    // and 25 items the start is -15, so it is set to 0 and more posts count as
                    // needed. With 100 items, items 60 to 99 are checked.
                    var startPosToCheck = Items.Count - BooruProfile.BooruAPIHandler.PostsPerPage;
                    if (startPosToCheck < 0)
                    {
                        startPosToCheck = 0;
                        NearbyAreInUse = true;
                    }
                    else
                        for (int i = startPosToCheck; i < Items.Count; i++)
                            if (Items[i].IsInUse)
                            {
                                NearbyAreInUse = true;
                                break;
                            }
                }

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            // A new page is requested only when no request is pending, the search has not ended
            // and the recent items are in use.
            if (apiResponseTask == null &&
                !finishedSearch &&
                NearbyAreInUse)
            {
                // Limits how far the queue is filled ahead. With an OnScreenAmount of 4, requests
                // stop at 68 queued items for ad-free users and at 32 for the others.
                if (OnQueue.Count < (State.IAPManager.IsAdFree ? ImageDataItem.OnScreenAmount * 17 : ImageDataItem.OnScreenAmount * 8))
                {
                    apiResponseTask = BooruProfile.BooruAPIHandler.GetPostsAt(CurrentPage, BooruProfile.BooruAPIHandler.PostsPerPage, false);
                }
            }

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            ImageDataItem item = null;
            // At most one item leaves the queue per tick, which together with the delays below
            // paces how fast Items grows.
            lock (OnQueue)
                if (OnQueue.Count > 0)
                {
                    if (State.NewsManager.NewsFetched ||
                        State.NewsManager.FailedToFetchNews)
                    {
                        hasItemToDisplay = true;
                        item = OnQueue.FirstOrDefault();
                        OnQueue.RemoveAt(0);
                    }
                }

            if (item == null)
            {
                if (finishedSearch && StatusMessage != "No more results found")
                {
                    StatusMessage = "No more results found";
                }

                if (apiResponseTask != null)
                    return 20;
                else
                    return (NearbyAreInUse || hasItemToDisplay) ? 1 : 0;
            }

            // Ignore potentially unsupported content
            if (State.SettingsSet?.CloudSettings?.IgnoreUnsupportedContent == true)
            {
                // Items with no full-image file name are dropped. Names are lower case, so the
                // extensions below match in lower case only, and names without an extension pass.
                var lcfName = item?.FullImage?.LowerCaseFileName;
                if (lcfName == null)
                {
                    item = null;
                }
                else if (Path.HasExtension(lcfName))
                {
                    string extension = Path.GetExtension(lcfName);
                    switch (extension)
                    {
                        case ".txt":
                        case ".swf":
                        case ".flv":
                        case ".zip":
                        case ".rar":
                        case ".7z":
                        case ".gz":
                        case ".xz":
                        case ".tar":
                            item = null;
                            break;
                    }
                }
            }

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            // When AddBValue returns false for the post id, the item is dropped, so a post seen
            // earlier does not appear twice.
            if (item != null && !AllowDuplicateIds)
            {
                lock (ExistingPostIds)
                    if (!ExistingPostIds.AddBValue(item.PostId))
                        item = null;
            }

            if (item != null)
            {
                // The first exception from local propagation turns it off for every later item
                // until ClearData resets the flag.
                if (!FailingToReadLocal)
                {
                    try
                    {
                        await ImageDataItemPropagator.LocalImagePropagateAsync(item);
                    }
                    catch (Exception exc)
                    {
                        FailingToReadLocal = true;
                    }
                }
                // The reset checks are repeated inside the marshalled callback because it may run
                // after a reset has started. FrontShadow is set for items added in batch download
                // mode.
                Marshaller.MarshalTask(() =>
                {
                    if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                        return;
                    item.FrontShadow = State.ApplicationEngine.ApplicationMode == ApplicationMode.BatchDownloadMode;
                    lock (Items)
                        Items.Add(item);
                });
            }

            // The shorter delays apply only when the user is ad-free and has
            // ReduceSpeedRestrictions on. With a cooldown factor of 1, the first five items wait
            // 600 ms on the slow path and 190 ms on the fast one, and later items wait 100 ms and
            // 40 ms.
            if (!State.IAPManager.IsAdFree || !(State.SettingsSet?.DeviceSettings?.ReduceSpeedRestrictions == true))
            {
                if (warmUpAmount > 0)
                {
                    warmUpAmount--;
                    await Task.Delay((int)(500 * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                }
                await Task.Delay((int)(100 *
                    DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
            }
            else
            {
                if (warmUpAmount > 0)
                {
                    warmUpAmount--;
                    await Task.Delay((int)(150 *
                        DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                }
                await Task.Delay((int)(40 *
                    DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
            }

            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return 1;

            if (apiResponseTask != null)
                return 20;
            else
                return (NearbyAreInUse || hasItemToDisplay) ? 1 : 0;
        }

        /// <summary>
        /// The slot is taken before the await, so the entries keep the order in which the checks
        /// were sent even when their results arrive in a different order.
        /// </summary>
        private async Task CheckForFavorites(ImageDataItem[] idis, CancellationToken cancellationToken)
        {
            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return;
            // Each entry pairs a chunk's length with its flag string, in the order the checks are
            // sent: the entry is kept before the check runs and filled when it finishes.
            int slot;
            lock (FavoriteFlags)
            {
                slot = FavoriteFlags.Count;
                FavoriteFlags.Add((idis.Length, null));
            }
            var fals = await State.ApiService.CheckIfAreFavorites(idis).ConfigureAwait(false);
            if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                return;
            // After a reset clears the list, the slot can lie past its end and the result is
            // dropped.
            lock (FavoriteFlags)
                if (slot < FavoriteFlags.Count)
                    FavoriteFlags[slot] = (idis.Length, fals);
            InvalidateMaterialized();
        }

        /// <summary>
        /// Saves a new batch of items and then the engine's JSON under "n/&lt;atPosition&gt;", if
        /// one of the checkpoint conditions holds. A pending clear of the batch folder is done
        /// first.
        /// </summary>
        protected internal async Task SaveCurrentState(int atPosition)
        {
            if (ThreadConflict)
                return;
            if (State.IsInitialized && State.ApplicationEngine.CanSaveState &&
                !State.ApplicationEngine.ClearingState)
            {
                if (_clearStateRequested)
                {
                    await ClearContentMetadataBatches().ConfigureAwait(false);
                    // If another clear was requested while this one ran, the save is skipped so
                    // that it does not write into state that is about to be cleared.
                    if (_clearStateRequested)
                        return;
                }
                // A batch is due when more than 100 items were added during a search, when 7
                // seconds passed with the item count changed, or when the search ended with items
                // not yet saved. With a checkpoint of 200 and 301 items, the first condition
                // holds.
                if ((!FinishedSearch && LastBatchItemCheckpoint + ItemIntervalBetweenCheckpoints < Items.Count) ||
                    (LastBatchTimeCheckpoint + TimeIntervalBetweenCheckpoints < DateTime.Now &&
                    Items.Count != LastBatchItemCheckpoint) ||
                    (FinishedSearch && Items.Count != LastBatchItemCheckpoint))
                {
                    // Register first checkpoint as 0 in case
                    // this execution is the first one.
                    if (SavedBatches.Count == 0)
                        LastBatchItemCheckpoint = 0;

                    // Takes every item past the checkpoint. The first batch of an execution starts
                    // at item 0, so restored items are included as well.
                    ImageDataItem[] batch = null;
                    lock (Items)
                    {
                        batch = Items.Skip(LastBatchItemCheckpoint).ToArray();
                    }

                    try
                    {
                        // Items.Count is passed as the new checkpoint, so the next batch starts
                        // where this one ends.
                        await SaveContentMetadataBatch(BatchKey, Items.Count, batch).ConfigureAwait(false);
                        // A failed or throwing save is reported to the application engine;
                        // NotifyMaterialized runs only after the JSON save succeeds.
                        var result = await SettingsManager.TrySavingStatefulAsJson(this, AppFolder.State,
                            "n" + Path.DirectorySeparatorChar + atPosition.ToString(), CompressionAlgorithm.GZipFast).ConfigureAwait(false);
                        if (result)
                        {
                            NotifyMaterialized();
                            State.ApplicationEngine.NotifySuccessfulStateSavingAttempt();
                        }
                        else
                        {
                            State.ApplicationEngine.NotifyFailedStateSavingAttempt();
                        }
                    }
                    catch (Exception)
                    {
                        State.ApplicationEngine.NotifyFailedStateSavingAttempt();
                    }
                }
            }
        }

        internal void RequestReset()
        {
            ResetRequested = true;
        }

        /// <summary>
        /// Stops the engine, clears all data and sets the page to the configured start page. The
        /// engine restarts only when the marshalled cleanup in ClearData calls CompleteReset.
        /// </summary>
        private void PerformReset()
        {
            IsResetting = true;
            Abort(EngineStatusCode.NotStarted);
            ClearData();
            CurrentPage = State.SettingsSet.RuntimeSettings.StartFromPage;
            BooruProfile?.BooruAPIHandler?.PrepareForNewSearch();
            ResetRequested = false;
        }
        /// <summary>
        /// Each list is cleared under its own lock. If clearing throws, the lists are replaced with
        /// new empty ones.
        /// </summary>
        private void ClearData()
        {
            try
            {
                lock (OnQueue)
                    OnQueue.Clear();
                lock (FavoriteFlags)
                    FavoriteFlags.Clear();
                lock (ExistingPostIds)
                    ExistingPostIds.Clear();
                RequestClearState();
            }
            catch (Exception exc)
            {
                OnQueue = new List<ImageDataItem>();
                FavoriteFlags = new List<(int Size, string FavoriteFlags)>();
                ExistingPostIds = new List<long>();
            }
            finally
            {
                // These search flags are reset even on failure, so the next tick initializes the
                // profile again and allows local reads again.
                FinishedSearch = false;
                apiResponseTask = null;
                IsInitialized = false;
                FailingToReadLocal = false;
                Marshaller.MarshalTask(() =>
                {
                    try
                    {
                        List<ImageDataItem> array = null;
                        lock(Items)
                        {
                            // Items are copied and emptied under the lock, then bitmaps are turned
                            // off on the copy outside it.
                            array = new List<ImageDataItem>(Items);
                            Items.Clear();
                        }
                        StatusMessage = string.Empty;
                        foreach (var item in array)
                        {
                            item.Thumbnail.BitmapEnabled = false;
                            item.MediumImage.BitmapEnabled = false;
                            item.LargeImage.BitmapEnabled = false;
                            item.ZoomImage.BitmapEnabled = false;
                            item.FullImage.BitmapEnabled = false;
                        }
                    }
                    catch (Exception exc) { }
                    finally
                    {
                        CompleteReset();
                    }
                });
            }
            RequestClearState();
        }

        /// <summary>
        /// Called only at the end of the marshalled cleanup, so the engine restarts only after
        /// Items has been emptied.
        /// </summary>
        private void CompleteReset()
        {
            IsResetting = false;
            Start(true);
        }

        /// <summary>
        /// Only sets a flag; the next SaveCurrentState does the clearing before it writes a new
        /// batch.
        /// </summary>
        protected internal void RequestClearState()
        {
            _clearStateRequested = true;
        }
    }
}
