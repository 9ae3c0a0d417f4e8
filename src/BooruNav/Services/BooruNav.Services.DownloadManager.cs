/*
 * Runs the app's download queue. Image items become DownloadInfo records, which are persisted and
 * added to a pending list. They are promoted to an active list up to the device's parallel limit,
 * fetched over HTTP (or from an in-memory cache) and then routed to finished, cancelled, invalid,
 * failed or back to pending. Initialize must run first, because AddNewDownload and
 * StartIfPendingAndNotBusy do nothing until IsInitialized is set. At startup, persisted records
 * are reloaded, matched to booru profiles and queued again. The lists and
 * DownloadsSummary.Downloads are shared static state, guarded by locking the list objects
 * themselves.
 */
using Android.Content;
using Android.OS;
using BooruNav.Enums;
using BooruNav.Models;
using BooruNav.Models.Settings;
using DalbeNia;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Enums;
using DalbeNia.Models;
using DalbeNia.Models.Settings;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

#nullable enable
namespace BooruNav.Services
{
    internal static class DownloadManager
    {
        /// <summary>
        /// Read on every use, so a change to the device setting takes effect at the next
        /// StartIfPendingAndNotBusy call.
        /// </summary>
        private static int MaxParallelDownloads
        {
            get { return State.SettingsSet.DeviceSettings.MaxParallelDownloads; }
        }

        /// <summary>
        /// Id counter for DownloadInfo records. It is loaded from the "di" tracker at startup and
        /// pre-incremented by AddPendingDownloads, so the first id handed out is one above the
        /// loaded value.
        /// </summary>
        private static int NextId = 1;
        /// <summary>
        /// Holds every queued or done download, newest first because AddPendingDownloads inserts at
        /// index 0. Its list is also the lock for duplicate checks.
        /// </summary>
        internal static DownloadsSummary DownloadsSummary { get; set; } = new DownloadsSummary();

        /// <summary>
        /// FIFO queue: StartIfPendingAndNotBusy takes from index 0, while retries and re-queued
        /// records are appended at the end.
        /// </summary>
        private static List<DownloadInfo> pendingDownloads { get; set; } = new List<DownloadInfo>();
        private static List<DownloadInfo> cancelledDownloads { get; set; } = new List<DownloadInfo>();
        private static List<DownloadInfo> activeDownloads { get; set; } = new List<DownloadInfo>();
        private static List<DownloadInfo> finishedDownloads { get; set; } = new List<DownloadInfo>();
        internal static bool IsInitialized { get; private set; } = false;
        
        /// <summary>
        /// Single-slot gate taken by FindPendingDownloads and ClearState when called with lockless
        /// false; Initialize passes true and skips it.
        /// </summary>
        private static SemaphoreSlim startupSemaphore = new(1, 1);

        private static string uriPrefix = "file://";

        /// <summary>
        /// Stored as the "di" file in the settings folder; "ni" is the JSON key under which NextId
        /// is kept.
        /// </summary>
        internal class DownloadsTracker
        {
            [JsonProperty("ni")] internal int NextId { get; set; } = 1;
        }

        /// <summary>
        /// Restores persisted downloads without taking the startup gate, then marks the manager
        /// ready.
        /// </summary>
        internal static async Task Initialize()
        {
            await FindPendingDownloads(true).ConfigureAwait(false);
            IsInitialized = true;
        }

        /// <summary>
        /// Host-to-profile cache for SetOptimalBooruProfileForView. It is discarded whenever
        /// State's CloudSettings compares unequal to the instance it was built for.
        /// </summary>
        private static CloudSettings? _matchingCacheSettings;
        private static Dictionary<string, BooruProfile>? _matchingCache;

        internal static async Task ClearState(bool lockless = false)
        {
            // Before initialization this returns at once unless called locklessly, as
            // FindPendingDownloads' error handler does.
            if (!IsInitialized && !lockless) return;
            bool hasLock = false;
            if (!lockless)
            {
                await startupSemaphore.WaitAsync().ConfigureAwait(false);
                hasLock = true;
            }
            if (hasLock) startupSemaphore.Release();
        }

        /// <summary>
        /// With lockless true the semaphore is skipped, so the caller must keep other runs of this
        /// method and ClearState from overlapping.
        /// </summary>
        internal static async Task FindPendingDownloads(bool lockless)
        {
            bool hasLock = false;
            if (!lockless)
            {
                await startupSemaphore.WaitAsync().ConfigureAwait(false);
                hasLock = true;
            }
            try
            {
                try
                {
                    // If the tracker file exists, NextId resumes from its stored value. Otherwise
                    // a tracker holding 1 is written so that later starts find a file.
                    if (await DalbeNia.Services.FileManager.ExistsAsync(AppFolder.Settings, "di").ConfigureAwait(false))
                        NextId = (await SettingsManager.TryLoadingOrGetNew<DownloadsTracker>(AppFolder.Settings, "di").ConfigureAwait(false)).Object.NextId;
                    else
                    {
                        await SettingsManager.TrySaving(new DownloadsTracker() { NextId = 1 }, null, AppFolder.Settings, "di").ConfigureAwait(false);
                        NextId = 1;
                    }

                    // Loads every GZip-compressed JSON record in the downloads-info folder as
                    // pairs of file name and record.
                    IEnumerable<(string, DownloadInfo)> downloadsInfoFiles = await FileManager.ReadObjectsFromJSONFolderAsync<DownloadInfo>(AppFolder.DownloadsInfo, "", CompressionAlgorithm.GZipFast).ConfigureAwait(false);
                    // Records without an ImageDataItem have nothing to download, so their files
                    // are deleted instead of restored.
                    foreach ((string name, DownloadInfo downloadInfo) resumableDownload in downloadsInfoFiles.Where(x =>
                        x.Item2.ImageDataItem == null))
                        await DalbeNia.Services.FileManager.DeleteAsync(AppFolder.DownloadsInfo, resumableDownload.name).ConfigureAwait(false);
                    // Deferred query over the loaded records; it is enumerated again by the loop
                    // below and by the calls after it.
                    IEnumerable<DownloadInfo>? resumableDownloads = downloadsInfoFiles
                        .Select(x => x.Item2).Where(x => x.ImageDataItem != null);
                    if (resumableDownloads is not null && resumableDownloads.Any())
                    {
                        List<DownloadInfo> downloadsToCancel = new List<DownloadInfo>();
                        foreach (DownloadInfo resumableDownload in resumableDownloads.OrderByDescending(x => x.Id))
                        {
                            // Records are walked from the highest id down, and NextId is raised
                            // past a larger restored id. For example, NextId 5 and a record with
                            // id 9 give NextId 10.
                            if (resumableDownload.Id > NextId) NextId = resumableDownload.Id + 1;
                            resumableDownload.ImageDataItem = ImageDataItemPropagator.Propagate(resumableDownload.ImageDataItem);
                            // IsRestored makes StartDownload wait an extra 7 seconds when the
                            // download starts within 10 seconds of app startup.
                            resumableDownload.IsRestored = true;
                            resumableDownload.LoggedTo = StatefulLocation.ActiveFolder;
                        }
                        if (resumableDownloads is not null)
                        {
                            resumableDownloads = resumableDownloads.Where(x => !downloadsToCancel.Contains(x));
                            // Profiles are matched before queuing with no fallback profile, so an
                            // item that no rule or booru reference matches keeps a null profile.
                            SetOptimalBooruProfileForView(resumableDownloads.Select(x => x.ImageDataItem), null);
                            // AddPendingDownloads assigns each record a fresh id via ++NextId, so
                            // restored records do not keep their stored ids.
                            Marshaller.MarshalTask(() => AddPendingDownloads(resumableDownloads));
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure during restore falls through to ClearState without the lock,
                    // because the caller may already hold it. Errors there are swallowed so
                    // startup still completes.
                    try
                    {
                        await ClearState(true).ConfigureAwait(false);
                    }
                    catch (Exception) { }
                }
            }
            finally
            {
                // Released only when this call took the semaphore, which it does only with
                // lockless false.
                if (hasLock) startupSemaphore.Release();
            }
        }

        /// <summary>
        /// Resolves a profile for each image item in order: cached host hit, then a profile whose
        /// FQDN ends the host, then a sibling-subdomain match, then a temporary profile built from
        /// the item's booru reference, then the fallback. An item that already carried a profile
        /// keeps it when no rule matches.
        /// </summary>
        internal static void SetOptimalBooruProfileForView(IEnumerable<ImageDataItem> idis, BooruProfile? fallbackBooruProfile = null)
        {
            // The cache is tied to one CloudSettings instance, so replacing the settings object
            // invalidates every cached host.
            if (_matchingCacheSettings != State.SettingsSet.CloudSettings)
            {
                _matchingCacheSettings = State.SettingsSet.CloudSettings;
                _matchingCache = new Dictionary<string, BooruProfile>();
            }
            Dictionary<string, BooruProfile> tmp = _matchingCache!;
            // The same lock is taken by DoGetOptimalBooruProfileForDownload, so both walk the
            // profile list under one lock.
            lock (State.SettingsSet.CloudSettings!.BooruProfiles)
            {
                foreach (ImageDataItem idi in idis)
                {
                    // The booru reference's Fqdn is preferred; otherwise the full image URI must
                    // be non-null to supply a host.
                    var urlHost = idi.BooruReference?.Fqdn ?? idi.FullImage.Uri!.Host;
                    // Only suffix and sibling-domain matches are cached. Temporary and fallback
                    // results are recomputed on every call.
                    if (tmp.TryGetValue(urlHost, out BooruProfile cachedBooruProfile)) idi.BooruProfile = cachedBooruProfile;
                    else
                    {
                        foreach (BooruProfile booruProfile in ((IEnumerable<BooruProfile>)State.SettingsSet.CloudSettings.BooruProfiles))
                        {
                            // Plain suffix test without a dot boundary, with the first profile in
                            // list order winning. For example, host "cdn.site.com" matches FQDN
                            // "site.com".
                            if (urlHost.EndsWith(booruProfile.FQDN))
                            {
                                idi.BooruProfile = booruProfile;
                                tmp[urlHost] = booruProfile;
                                break;
                            }
                        }
                        if (idi.BooruProfile is null)
                        {
                            // Hosts under ".booru.org" skip the sibling-subdomain rule and go
                            // straight to the temporary or fallback profile.
                            if (!urlHost.EndsWith(".booru.org"))
                            {
                                var split = urlHost.Split(".", StringSplitOptions.None);
                                if (split.Length >= 3)
                                {
                                    string urlRest = urlHost.Substring(split[0].Length + 1);
                                    foreach (BooruProfile booruProfile in ((IEnumerable<BooruProfile>)State.SettingsSet.CloudSettings.BooruProfiles))
                                    {
                                        if (
                                            booruProfile.Fqdn.EndsWith(urlRest)
                                            && booruProfile.Fqdn.EndsWith(urlRest)
                                            && (booruProfile.Fqdn.Length > urlRest.Length ? booruProfile.Fqdn[booruProfile.Fqdn.Length - urlRest.Length - 1] == '.' : true)
                                        )
                                        {
                                            idi.BooruProfile = booruProfile;
                                            tmp[urlHost] = booruProfile;
                                            break;
                                        }
                                    }
                                }
                            }
                            // A temporary profile is asked for only when the item carries a booru
                            // reference; the fallback is applied only if that yields null as well.
                            if (idi.BooruProfile is null && idi.BooruReference is not null) idi.BooruProfile = BooruAPIHandlersManager.GetTemporaryProfileFor(idi.BooruReference!);
                            if (idi.BooruProfile is null) idi.BooruProfile = fallbackBooruProfile;
                        }
                    }
                }
            }

            // Runs outside the lock, so every item with a handler is patched, including cache hits
            // and items that kept an existing profile.
            foreach (ImageDataItem idi in idis)
                if (idi.BooruProfile?.BooruAPIHandler is not null) idi.BooruProfile.BooruAPIHandler.PatchItem(idi);
        }

        /// <summary>
        /// Runs three passes from strictest to loosest: matching ID and UUID, then ID alone, then
        /// host suffix. The first hit in list order wins; otherwise the fallback is returned.
        /// </summary>
        private static BooruProfile? DoGetOptimalBooruProfileForDownload(DownloadInfo downloadInfo, BooruProfile? fallbackBooruProfile = null)
        {
            lock (State.SettingsSet.CloudSettings!.BooruProfiles)
            {
                foreach (BooruProfile booruProfile in State.SettingsSet.CloudSettings.BooruProfiles)
                    if (downloadInfo.BooruProfileID == booruProfile.ID && downloadInfo.BooruProfileUUID == booruProfile.UUID) return booruProfile;
                foreach (BooruProfile booruProfile in State.SettingsSet.CloudSettings.BooruProfiles)
                    if (downloadInfo.BooruProfileID == booruProfile.ID) return booruProfile;
                foreach (BooruProfile booruProfile in State.SettingsSet.CloudSettings.BooruProfiles)
                    if (downloadInfo.Uri.Host.EndsWith(booruProfile.FQDN)) return booruProfile;
            }
            return fallbackBooruProfile;
        }

        internal static BooruProfile? GetOptimalBooruProfileForDownload(DownloadInfo downloadInfo, BooruProfile? fallbackBooruProfile = null)
        {
            BooruProfile? booruProfile = DoGetOptimalBooruProfileForDownload(downloadInfo, fallbackBooruProfile);
            // The matched profile's handler patches the download's image item before the profile
            // is returned.
            if (booruProfile?.BooruAPIHandler is not null) booruProfile.BooruAPIHandler.PatchItem(downloadInfo.ImageDataItem);
            return booruProfile;
        }

        /// <summary>
        /// Sets the image's local URI and relative path only when the computed destination already
        /// exists in the pictures folder; otherwise both stay unchanged.
        /// </summary>
        internal static async Task SetLocalUriAsync(BooruProfile booruProfile, ImageDataItem idi)
        {
            var imageDataItemFile = idi.FullImage;
            if (imageDataItemFile?.FileName is not null)
                if (booruProfile?.Name is not null)
                {
                    // Builds the same destination path a new download would use, so the existence
                    // check looks where StartDownload writes.
                    DownloadInfo downloadInfo = GetDownloadInfoFor(booruProfile, idi);
                    if (await FileManager.ExistsAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath!))
                    {
                        imageDataItemFile.LocalUri = FileManager.GetItemAUri(AppFolder.BooruNavPictures, downloadInfo.DestinationPath!);
                        imageDataItemFile.LocalRelativePath = downloadInfo.DestinationPath;
                    }
                }
        }

        internal static bool HadAlreadyBeenQueuedOrDownloaded(ImageDataItem? idi)
        {
            if (idi is null) return false;
            // The item's own flag wins when set. Otherwise the summary is scanned for a download
            // whose URI equals the full image URI.
            if (idi.HadAlreadyBeenDownloadedOrQueued is null)
            {
                Uri fileUri = idi.FullImage.Uri!;
                // Monitor locks are re-entrant, so this works when called from
                // AddPendingDownloads, which already holds this lock.
                lock (DownloadsSummary.Downloads)
                {
                    foreach (DownloadInfo queuedOrDoneDownload in DownloadsSummary.Downloads)
                        if (queuedOrDoneDownload.Uri.Equals(fileUri)) return true;
                    return false;
                }
            }
            else return (bool)idi.HadAlreadyBeenDownloadedOrQueued!;
        }

        private static DownloadInfo GetDownloadInfoFor(BooruProfile booruProfile, ImageDataItem? idi = null)
        {
            var imageDataItemFile = idi!.FullImage!;
            string? filename = imageDataItemFile.FileName;
            int dotPos = filename!.LastIndexOf('.');
            // A name without an extension gets the MIME subtype appended. For example, "abc" with
            // "image/png" becomes "abc.png", with dotPos set to 3.
            if (dotPos == -1 && imageDataItemFile.MimeType is not null && imageDataItemFile.MimeType.Contains('/'))
            {
                dotPos = filename.Length;
                filename += "." + imageDataItemFile.MimeType.Substring(imageDataItemFile.MimeType.IndexOf('/') + 1);
            }
            // Searches backward for '?' only in the part from the dot to the end. For example,
            // "a.jpg?x=1" becomes "a.jpg"; a name with no dot and no usable MIME type is left as
            // is.
            var paramsPos = dotPos == -1 ? -1 : filename.LastIndexOf('?', filename.Length - 1, filename.Length - dotPos);
            if (paramsPos != -1) filename = filename.Substring(0, paramsPos);

            // ID and UUID come from the profile selected in local settings, while the booruProfile
            // argument only supplies the folder name. With UseIDAsFilename, post 123 and "a.jpg"
            // give "123.jpg".
            return new()
            {
                BooruProfileID = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.ID,
                BooruProfileUUID = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.UUID,
                DestinationFileName = idi.UseIDAsFilename ? idi.PostId.ToString() + System.IO.Path.GetExtension(filename) : FileManager.GetValidFilenameFor(filename),
                DestinationFolder = booruProfile.Name.ToValidFolderName(),
                ImageDataItem = idi
            };
        }

        /// <summary>
        /// Requires initialization, an item and a named profile. The record is persisted via
        /// LogToFile before queuing, and false comes back if the item was already queued or
        /// downloaded.
        /// </summary>
        internal static bool AddNewDownload(BooruProfile booruProfile, ImageDataItem? idi)
        {
            if (!IsInitialized) return false;
            if (idi is null) return false;
            if (booruProfile?.Name is null) return false;
            DownloadInfo downloadInfo = GetDownloadInfoFor(booruProfile, idi);
            downloadInfo.LogToFile();
            return AddPendingDownload(downloadInfo);
        }

        private static bool AddPendingDownload(DownloadInfo downloadInfo)
        {
            if (downloadInfo is null) return false;
            return AddPendingDownloads(new[] { downloadInfo });
        }
        
        /// <summary>
        /// Returns false if any record in the batch was a duplicate, but the others are still
        /// queued. Each accepted record gets the next id, goes to the front of the summary and the
        /// back of the queue, and Refresh runs once per batch.
        /// </summary>
        private static bool AddPendingDownloads(IEnumerable<DownloadInfo> downloadInfos)
        {
            if (downloadInfos is null) return false;
            bool retVal = true;
            lock (pendingDownloads)
            {
                lock (DownloadsSummary.Downloads)
                {
                    foreach (DownloadInfo downloadInfo in downloadInfos)
                    {
                        if (HadAlreadyBeenQueuedOrDownloaded(downloadInfo.ImageDataItem))
                        {
                            retVal = false;
                            continue;
                        }
                        downloadInfo.Id = ++NextId;
                        DownloadsSummary.Downloads.Insert(0, downloadInfo);
                        pendingDownloads.Add(downloadInfo);
                    }
                    DownloadsSummary.Refresh();
                }
            }
            return retVal;
        }

        internal static int StartIfPendingAndNotBusy()
        {
            // Returns 0 without touching the queue before initialization or while downloads cannot
            // be saved.
            if (!IsInitialized || !FileManager.CanSaveDownloads) return 0;
            lock (activeDownloads)
            {
                lock (pendingDownloads)
                {
                    // The count starts at the number already active and stops at
                    // MaxParallelDownloads. For example, a limit of 3 with 1 active starts at most
                    // 2.
                    for (int i = activeDownloads.Count; pendingDownloads.Count > 0 && i < MaxParallelDownloads; i++)
                    {
                        DownloadInfo downloadInfo = pendingDownloads[0];
                        pendingDownloads.RemoveAt(0);
                        if (!downloadInfo.IsPending)
                        {
                            MarkDownloadAsFinished(downloadInfo);
                            continue;
                        }
                        activeDownloads.Add(downloadInfo);
                        // Started without awaiting; StartDownload removes its record from
                        // activeDownloads when it ends.
                        StartDownload(downloadInfo).ConfigureAwait(false);
                    }
                }
            }
            return pendingDownloads.Count;
        }

        internal static async Task StartDownload(DownloadInfo downloadInfo)
        {
            // A locked or cancelling record leaves the active list. It returns to the queue only
            // if it is still pending and not cancelling.
            if (downloadInfo.IsLocked || downloadInfo.IsCancelling)
            {
                lock (activeDownloads)
                {
                    activeDownloads.Remove(downloadInfo);
                }
                if (!downloadInfo.IsCancelling && downloadInfo.IsPending)
                    lock (pendingDownloads)
                    {
                        pendingDownloads.Add(downloadInfo);
                    }
                return;
            }
            downloadInfo.LockAndNotifyDownloadStarting();
            // Without a token the record is unlocked and dropped from the active list, and its
            // status is left as it was.
            if (!downloadInfo.TryGetCancellationToken(out var ct))
            {
                downloadInfo.Unlock();
                lock (activeDownloads)
                {
                    activeDownloads.Remove(downloadInfo);
                }
                return;
            }
            bool cancelled = false, success = false;
            bool doDelete = false;
            string? errorMessage = null;
            try
            {
                // Initial 3-second pause, skipped when cancellation was already requested.
                if (!ct.IsCancellationRequested) await Task.Delay(3000).ConfigureAwait(false);
                await FileManager.CreateOrOpenFolderAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationFolder).ConfigureAwait(false);
                bool fileAlreadyExists = await FileManager.ExistsAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath).ConfigureAwait(false);
                if (fileAlreadyExists && !downloadInfo.MeasuredFile) await downloadInfo.ForceMeasureIfDownloadedAsync().ConfigureAwait(false);
                // With ad-free and local-content settings, an existing file is attached to the
                // current item in place, BitmapEnabled being turned off during the change and
                // restored. The download then continues with a propagated copy made through a JSON
                // round-trip.
                if ((State.IAPManager?.IsAdFree ?? false) && (State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable ?? false) && fileAlreadyExists && downloadInfo.ImageDataItem.FullImage.LocalUri is null)
                {
                    ImageDataItem? newIdi = ImageDataItemPropagator.Propagate(ImageDataItemPropagator.DepropagateClone(downloadInfo.ImageDataItem, JsonConvert.DeserializeObject<ImageDataItem>(JsonConvert.SerializeObject(downloadInfo.ImageDataItem))));
                    bool isBitmapEnabled = downloadInfo.ImageDataItem.FullImage.BitmapEnabled;
                    if (isBitmapEnabled) downloadInfo.ImageDataItem.FullImage.BitmapEnabled = false;
                    downloadInfo.ImageDataItem.FullImage.LocalUri = FileManager.GetItemAUri(AppFolder.BooruNavPictures, downloadInfo.DestinationPath);
                    downloadInfo.ImageDataItem.FullImage.LocalRelativePath = downloadInfo.DestinationPath;
                    if (isBitmapEnabled) downloadInfo.ImageDataItem.FullImage.BitmapEnabled = isBitmapEnabled;
                    downloadInfo.ImageDataItem = newIdi;
                }
                downloadInfo.NotifyStarting();
                if (downloadInfo.IsRestored && DateTime.Now < State.StartupTime.AddSeconds(10)) await Task.Delay(7000).ConfigureAwait(false);
                // Faulted records wait a random delay drawn from RandomGenerator.GetRandom(3400,
                // 17700), in milliseconds, before retrying.
                if (downloadInfo.IsFaulted) await Task.Delay(RandomGenerator.GetRandom(3400, 17700)).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    return;
                }
                // An existing file counts as success without downloading. The finished step then
                // renames any leftover ".part" file or otherwise refreshes the file's timestamp.
                if (fileAlreadyExists)
                {
                    success = true;
                    return;
                }
                if (cancelled) return;

                // Bytes already held in the LRU cache for this URI are written directly, with no
                // HTTP request.
                byte[]? cachedImageBytes = LruCache.Lookup(downloadInfo.Uri);
                if (cachedImageBytes is null)
                {
                    // The selected profile is the fallback. A null profile leads to the
                    // missing-profile error, which is retried.
                    BooruProfile? booruProfile = GetOptimalBooruProfileForDownload(downloadInfo, State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem);
                    HttpClient? httpClient = booruProfile is null ? null : await booruProfile.BooruAPIHandler!.GetHttpClientAsync().ConfigureAwait(false);
                    if (httpClient is not null)
                    {
                        // Data goes to DestinationPath plus ".part"; MarkDownloadAsFinished
                        // renames it to the final name on success.
                        using (Stream fileStream = await FileManager.CreateFileStreamAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath + ".part").ConfigureAwait(false))
                        {
                            using (HttpClientDownloadWithProgress hcdwp = new(httpClient, booruProfile?.BooruAPIHandler?.GetImageRequestTo(downloadInfo.Uri!), ct, fileStream))
                            {
                                downloadInfo.NotifyStarting();
                                // The handler receives the total first but passes the downloaded
                                // count first to NotifyInProgress.
                                hcdwp.ProgressChanged += (totalBytes, downloadedBytes, percentage) => downloadInfo.NotifyInProgress(downloadedBytes, totalBytes, percentage);
                                using DownloadResult dr = await hcdwp.StartDownload().ConfigureAwait(false);
                                // Invalid is marked invalid and not retried; Error is marked
                                // failed and requeued; any other status counts as cancelled.
                                switch (dr.Status)
                                {
                                    case DownloadResultStatus.Success: success = true; break;
                                    case DownloadResultStatus.Invalid: errorMessage = dr.ErrorMessage; break;
                                    case DownloadResultStatus.Error: errorMessage = dr.ErrorMessage; doDelete = true; break;
                                    default: cancelled = true; break;
                                }
                            }
                        }
                    }
                    else
                    {
                        success = false;
                        doDelete = true;
                        errorMessage = "Missing profile for the source site.";
                    }
                }
                else
                {
                    // Cache path: writes straight to the final name, reporting progress 0 and then
                    // 100 percent.
                    downloadInfo.NotifyInProgress(0, cachedImageBytes.Length, 0);
                    await FileManager.CreateFileAsyncSafe(AppFolder.BooruNavPictures, downloadInfo.DestinationPath, cachedImageBytes).ConfigureAwait(false);
                    downloadInfo.NotifyInProgress(cachedImageBytes.Length, cachedImageBytes.Length, 100);
                    success = true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A permission error takes the failed-and-requeue path, like other exceptions
                // below.
                success = false;
                doDelete = true;
                errorMessage = "Unable to write the file (write permissions denied on the download folder).";
            }
            catch (Exception)
            {
                success = false;
                doDelete = true;
                errorMessage = "Unexpected error";
            }
            finally
            {
                try
                {
                    lock (activeDownloads)
                    {
                        // Every outcome first drops the record from the active list, then routes
                        // it by the flags set above.
                        activeDownloads.Remove(downloadInfo);
                    }
                    if (cancelled) MarkDownloadAsCancelled(downloadInfo);
                    else
                    {
                        if (success)
                        {
                            await MarkDownloadAsFinished(downloadInfo).ConfigureAwait(false);
                        }
                        else
                        {
                            if (!doDelete) MarkDownloadAsInvalid(downloadInfo, errorMessage);
                            else
                            {
                                if (errorMessage is not null) MarkDownloadAsFailed(downloadInfo, errorMessage);
                                // Requeued only if CanAutoRetry allows it; otherwise
                                // MarkDownloadAsPending cancels the record.
                                MarkDownloadAsPending(downloadInfo);
                            }
                        }
                    }
                }
                catch (Exception ex) { }
                finally
                {
                    // Unlock runs even if routing throws, so the record can be started again
                    // later.
                    downloadInfo.Unlock();
                }
            }
        }

        internal static void MarkDownloadAsFailed(DownloadInfo downloadInfo, string? errorMessage)
        {
            lock (activeDownloads)
            {
                activeDownloads.Remove(downloadInfo);
            }
            // Without a message the status reads "FAILED". The record is not requeued here.
            downloadInfo.NotifyFaulted(errorMessage is null ? "FAILED" : errorMessage);
        }

        internal static void MarkDownloadAsInvalid(DownloadInfo downloadInfo, string? errorMessage)
        {
            lock (activeDownloads)
            {
                activeDownloads.Remove(downloadInfo);
            }
            downloadInfo.NotifyInvalid(errorMessage);
        }

        /// <summary>
        /// Appends the record to the back of the queue and persists it again when auto-retry is
        /// allowed or forced; otherwise it is cancelled.
        /// </summary>
        internal static void MarkDownloadAsPending(DownloadInfo downloadInfo, bool forceRetry = false)
        {
            if (downloadInfo.CanAutoRetry || forceRetry)
            {
                downloadInfo.NotifyQueued();
                lock (pendingDownloads)
                {
                    pendingDownloads.Add(downloadInfo);
                }
                downloadInfo.LogToFile();
            }
            else MarkDownloadAsCancelled(downloadInfo);
        }

        private static async Task MarkDownloadAsFinished(DownloadInfo downloadInfo)
        {
            // No-op once the status is Finished, so repeated calls neither add duplicates nor move
            // files again.
            if (downloadInfo.Status != DownloadStatus.Finished)
            {
                downloadInfo.NotifyFinished();
                lock (finishedDownloads)
                {
                    finishedDownloads.Add(downloadInfo);
                }
                // A ".part" file replaces any file at the final name by deleting it first, then
                // renaming the part to DestinationFileName.
                if (await FileManager.ExistsAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath + ".part").ConfigureAwait(false))
                {
                    if (await FileManager.ExistsAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath).ConfigureAwait(false)) await FileManager.DeleteAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath).ConfigureAwait(false);
                    await FileManager.RenameAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath + ".part", downloadInfo.DestinationFileName!).ConfigureAwait(false);
                }
                else
                {
                    try
                    {
                        // Without a part file, the existing file's modified time is refreshed, and
                        // errors are ignored.
                        await FileManager.UpdateModifiedTimestampAsync(AppFolder.BooruNavPictures, downloadInfo.DestinationPath!).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Below Android 10 (Q), a media-scan broadcast is sent so the new file is indexed.
                if (Build.VERSION.SdkInt < BuildVersionCodes.Q)
                {
                    Intent media_scan_intent = new Intent(Intent.ActionMediaScannerScanFile);
                    media_scan_intent.SetData(FileManager.GetItemAUri(AppFolder.BooruNavPictures, downloadInfo.DestinationPath!));
                    Platform.AppContext.SendBroadcast(media_scan_intent);
                }
                if ((State.IAPManager?.IsAdFree ?? false) && (State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable ?? false))
                {
                    // Points the full image at the saved file and propagates the local image,
                    // ignoring propagation errors.
                    downloadInfo.ImageDataItem!.FullImage!.LocalUri = FileManager.GetItemAUri(AppFolder.BooruNavPictures, downloadInfo.DestinationPath!);
                    downloadInfo.ImageDataItem!.FullImage!.LocalRelativePath = downloadInfo.DestinationPath;
                    try
                    {
                        await ImageDataItemPropagator.LocalImagePropagateAsync(downloadInfo.ImageDataItem!).ConfigureAwait(false);
                    }
                    catch (Exception ex) {}

                    foreach (BasicImageData? x in new BasicImageData?[] { downloadInfo.ImageDataItem!.MediumImage, downloadInfo.ImageDataItem!.LargeImage, downloadInfo.ImageDataItem!.ZoomImage, downloadInfo.ImageDataItem!.FullImage })
                        if (x!.Uri == downloadInfo.ImageDataItem!.Thumbnail!.Uri || (x!.Bitmap is null && x.BitmapEnabled))
                            if (x.BitmapEnabled)
                            {
                                x.BitmapEnabled = false;
                                x.BitmapEnabled = true;
                            }
                }

                // Removes the persisted record; the text passed is the message used if that fails.
                downloadInfo.UnlogFromFile("Cannot mark as finished (will retry on app restart)");
            }
        }

        internal static void MarkDownloadAsCancelled(DownloadInfo downloadInfo, string? statusText = null)
        {
            // Returns early on a record already Cancelled, so it is not added to
            // cancelledDownloads twice.
            if (downloadInfo.Status == DownloadStatus.Cancelled) return;
            downloadInfo.NotifyCancelled();
            // A queued item leaves the queue, which would otherwise take it for finished.
            lock (pendingDownloads)
            {
                pendingDownloads.Remove(downloadInfo);
            }
            lock (cancelledDownloads)
            {
                cancelledDownloads.Add(downloadInfo);
            }
            // The persisted record is removed, so a cancelled download is not restored at next
            // startup.
            downloadInfo.UnlogFromFile("Could not remove from pending");
        }

        internal static void MarkDownloadAsFaulted(DownloadInfo downloadInfo, string? statusText = null)
        {
            // Only the status text changes; with no text given the current one is kept, and no
            // list is touched.
            downloadInfo.NotifyFaulted(statusText is null ? downloadInfo.StatusText : statusText);
        }
    }
}
