/*
 * Connects the app to its account backend. It keeps the signed-in user's info, syncs cloud-wide
 * and per-device settings in both directions, and records favorites and download history in remote
 * galleries. Events from AuthManager drive the user lifecycle: login clears and then loads user
 * info, a restored session only loads it, and logout clears the sync files, trackers and favorites
 * state. Settings sync runs through two SettingsSyncTracker instances, whose delegates fetch,
 * sanitize, prepare and apply settings in State.SettingsSet; each tracker has its own single-slot
 * semaphore and timestamp file. Favorite and download submissions are first written to disk as
 * queue files and deleted on success, so SubmitQueuedItemsAsync can resend them later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BooruNav.Helpers;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using DalbeNia.AuthClient.Services;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Interfaces.AppInfo;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DeviceInformation = BooruNav.Models.ApiService.DeviceInformation;

namespace BooruNav.Services
{
    /// <summary>
    /// Extends ObservableObject so views can bind UserInfo, whose setter goes through SetProperty
    /// to raise the change notification.
    /// </summary>
    internal sealed class ApiService : ObservableObject
    {
        /// <summary>
        /// Supplies the base API URL, the HttpClient, the authenticated GET/POST request builders
        /// and the AuthenticationTypeSet that most methods check before any network call.
        /// </summary>
        private IAuthenticatedServiceAppInfo _appInfo;
        private IDynamicUserAgentNetAppInfo _dynamicUserAgentAppInfo;
        private AuthManager _authManager;

        /// <summary>
        /// Starts as an empty response rather than null, so IsSyncEnabled and other readers have an
        /// instance before any login; ClearUserInfo restores this empty state.
        /// </summary>
        private UserInfoResponse userInfo = new UserInfoResponse();

        public UserInfoResponse UserInfo
        {
            get => userInfo;
            set => SetProperty(ref userInfo, value, nameof(UserInfo));
        }

        /// <summary>
        /// Gallery list from GetGalleriesInfo; it is null until that call succeeds and again after
        /// ClearUserInfo.
        /// </summary>
        private FavoritesInfoResponse favoritesInfo;

        /// <summary>
        /// Set by the first permissions-changed renewal in GetUserShortInfo and never reset, so the
        /// renew-and-retry happens at most once per instance.
        /// </summary>
        private bool attemptedForcedTokenRenewal;

        /// <summary>
        /// Bit flags, so states combine: for example, Pushing | FirstTime is 4 + 8 = 12. The code
        /// tests bits with &amp; instead of equality where combined states matter. Disabled is 0
        /// and has no bit to test.
        /// </summary>
        [Flags]
        internal enum SettingsSyncStatus
        {
            Disabled = 0,
            Polling = 1,
            Pulling = 2,
            Pushing = 4,
            FirstTime = 8,
            Synchronized = 16,
            OutOfSync = 32,
            Diverged = 64,
            ErrorDuringSync = 128
        }

        /// <summary>
        /// Set only at the end of InitializeSync, after both pulls; CanRunSync stays false until
        /// then.
        /// </summary>
        private bool InitializedSync;
        private SettingsSyncTracker<CloudSettings> CloudSettingsTracker;
        private SettingsSyncTracker<DeviceSettings> DeviceSettingsTracker;

        /// <summary>
        /// Builds fresh trackers with Disabled status, null timestamps, empty checksums and new
        /// semaphores. It runs from the constructor and from ClearUserInfo, so no per-account sync
        /// state carries over to the next account.
        /// </summary>
        private void ResetTrackers()
        {
            // Cloud settings are posted as global and matched to server entries through the Cloud
            // target bit; the timestamp is stored in "___cst".
            CloudSettingsTracker = new SettingsSyncTracker<CloudSettings>(this)
            {
                Status = SettingsSyncStatus.Disabled,
                Target = SettingsTarget.Cloud,
                SettingsAreGlobal = true,
                Filename = "___cst",
                DivergeOnConflict = false,
                FetchSettings = () => State.SettingsSet?.CloudSettings,
                ApplySettings = newSettings =>
                {
                    // Assigning replaces the whole CloudSettings object. Code still holding the
                    // old reference keeps the old values, and the SettingsManager cache is cleared
                    // right after.
                    State.SettingsSet.CloudSettings = newSettings;
                    SettingsManager.ClearCache();
                },
                SanitizeSettings = originalSettings =>
                {
                    // The JSON round trip makes a deep copy, so the fields stripped below never
                    // touch the live settings. This sanitized clone is what gets checksummed and
                    // uploaded.
                    var sanitizedClone = JsonConvert.DeserializeObject<CloudSettings>(JsonConvert.SerializeObject(originalSettings));

                    // Shared booru settings are never uploaded: the clone carries an empty
                    // instance, and PrepareToApplySettings puts the local one back on pull.
                    sanitizedClone.SharedBoorusSettings = new SharedBoorusSettings();

                    // A null profile list is treated as empty, so sanitizing does not throw on it.
                    foreach (var booruProfile in sanitizedClone.BooruProfiles ?? Enumerable.Empty<BooruProfile>())
                    {
                        // The fav-icon flag and the tag bundle check state are set to constants.
                        // They therefore never affect the checksum, and a change to only these
                        // fields does not trigger a push.
                        booruProfile.HasFavIco = false;
                        booruProfile.NextTagBundleCheckTime = new DateTime(2012, 12, 12);
                        booruProfile.TagBundleETag = null;

                        // Credentials are cleared only on handlers that implement
                        // IAuthenticableAPIHandler; other handler types are uploaded as they are.
                        if (booruProfile.BooruAPIHandler is IAuthenticableAPIHandler booruAPIHandler)
                        {
                            booruAPIHandler.Username = null;
                            booruAPIHandler.Password = null;
                        }
                    }

                    return sanitizedClone;
                },
                PrepareToApplySettings = sanitizedSettings =>
                {
                    // Pulled settings arrive in sanitized form; this merges the local-only values
                    // from the current settings back in before they are applied.
                    var currentSettings = State.SettingsSet.CloudSettings;

                    // Keeps the local shared settings, and falls back to the pulled empty instance
                    // only when the local one is null.
                    sanitizedSettings.SharedBoorusSettings = currentSettings.SharedBoorusSettings ?? sanitizedSettings.SharedBoorusSettings;

                    foreach (var booruProfile in sanitizedSettings.BooruProfiles)
                    {
                        // A pulled profile matches a local one only when both ID and UUID are
                        // equal. Unmatched pulled profiles keep their sanitized values, so they
                        // carry no credentials and a reset fav-icon and tag bundle state.
                        var currentBooruProfile = currentSettings.BooruProfiles
                            .FirstOrDefault(x => x.ID == booruProfile.ID && x.UUID == booruProfile.UUID);

                        if (currentBooruProfile != null)
                        {
                            booruProfile.HasFavIco = currentBooruProfile.HasFavIco;
                            booruProfile.NextTagBundleCheckTime = currentBooruProfile.NextTagBundleCheckTime;
                            booruProfile.TagBundleETag = currentBooruProfile.TagBundleETag;
                            // The whole local handler object replaces the pulled one. This keeps
                            // the local credentials, and it also means that handler settings in
                            // the pulled profile are not applied to a profile that already exists.
                            booruProfile.BooruAPIHandler = currentBooruProfile.BooruAPIHandler;
                        }
                    }

                    return sanitizedSettings;
                },
                ResetSettings = () => State.SettingsSet.CloudSettings = State.PreviewingSettingsSet.CloudSettings = new CloudSettings()
            };

            // Device settings are posted with Global false and matched by the Device target bit;
            // the timestamp is stored in "___dst".
            DeviceSettingsTracker = new SettingsSyncTracker<DeviceSettings>(this)
            {
                Status = SettingsSyncStatus.Disabled,
                Target = SettingsTarget.Device,
                SettingsAreGlobal = false,
                Filename = "___dst",
                DivergeOnConflict = false,
                FetchSettings = () => State.SettingsSet?.DeviceSettings,
                ApplySettings = newSettings =>
                {
                    State.SettingsSet.DeviceSettings = newSettings;
                    SettingsManager.ClearCache();
                },
                SanitizeSettings = originalSettings =>
                {
                    var sanitizedClone = JsonConvert.DeserializeObject<DeviceSettings>(JsonConvert.SerializeObject(originalSettings));

                    // Storage path and token stay on the device: they are uploaded as "/" and
                    // null, so differences in them never change the checksum.
                    sanitizedClone.StoragePath = "/";
                    sanitizedClone.StorageToken = null;

                    return sanitizedClone;
                },
                PrepareToApplySettings = sanitizedSettings =>
                {
                    var currentSettings = State.SettingsSet.DeviceSettings;

                    // The local value wins unless it is null. For example, a null local
                    // StoragePath with a pulled "/" gives "/".
                    sanitizedSettings.StoragePath = currentSettings.StoragePath ?? sanitizedSettings.StoragePath;
                    sanitizedSettings.StorageToken = currentSettings.StorageToken ?? sanitizedSettings.StorageToken;

                    return sanitizedSettings;
                },
                ResetSettings = () => State.SettingsSet.DeviceSettings = State.PreviewingSettingsSet.DeviceSettings = new DeviceSettings()
            };
        }

        /// <summary>
        /// Holds the sync state for one kind of settings, plus the delegates that read and write
        /// it, so PullSettingsAsync and PushSettingsAsync run the same flow for cloud and device
        /// settings.
        /// </summary>
        private class SettingsSyncTracker<T> where T : class
        {
            private ApiService _apiService;
            private SettingsSyncStatus status;
            /// <summary>
            /// Checksum of the last sanitized settings JSON seen locally. While it is empty, any
            /// computed checksum differs from it, so the next push posts.
            /// </summary>
            internal string LatestJsonMD5 = string.Empty;
            /// <summary>
            /// Single slot: a pull and a push on the same tracker never overlap. SemaphoreSlim is
            /// not reentrant, so code that holds it must not await another pull or push on the same
            /// tracker.
            /// </summary>
            internal SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            internal Func<T> FetchSettings;
            internal Action<T> ApplySettings;
            internal Func<T, T> SanitizeSettings;
            internal Func<T, T> PrepareToApplySettings;
            internal Action ResetSettings;
            /// <summary>
            /// Server entry id and UpdatedAt that this device last synced. It is null until it is
            /// loaded from Filename or set by a pull; after a first-time sync with no server entry,
            /// SettingsId stays null until a push succeeds.
            /// </summary>
            internal SettingsTimestamp Timestamp;
            internal string Filename;
            internal SettingsTarget Target;
            internal bool DivergeOnConflict;
            internal bool SettingsAreGlobal;
            /// <summary>
            /// Marks that a pull has already checked this tracker. The first such check either
            /// seeds LatestJsonMD5 or, when new settings were downloaded, sets SkipNextPush.
            /// </summary>
            internal bool FirstPollCompleted;
            /// <summary>
            /// Makes the next push with a changed checksum only record that checksum instead of
            /// posting, so settings that were just pulled are not sent straight back.
            /// </summary>
            internal bool SkipNextPush;

            internal SettingsSyncTracker(ApiService apiService)
            {
                _apiService = apiService;
            }

            /// <summary>
            /// Each change is mirrored to the DeviceInformation registered through
            /// NotifySyncStatusAt, using Marshaller.MarshalTask. Both trackers write to that same
            /// object, so it shows whichever tracker changed last.
            /// </summary>
            internal SettingsSyncStatus Status
            {
                get => status;
                set
                {
                    if (status != value)
                    {
                        if (_apiService?.notifySyncStatusDeviceInfo != null
                            && _apiService?.notifySyncStatusDeviceInfo?.SyncStatus != value)
                        {
                            Marshaller.MarshalTask(() =>
                            {
                                // Checked again inside the task because notifySyncStatusDeviceInfo
                                // can be replaced or cleared between scheduling the task and
                                // running it.
                                if (_apiService?.notifySyncStatusDeviceInfo != null)
                                {
                                    if (_apiService?.notifySyncStatusDeviceInfo?.SyncStatus != value)
                                    {
                                        _apiService.notifySyncStatusDeviceInfo.SyncStatus = value;
                                    }
                                }
                            });
                        }

                        // The field is updated at once, without waiting for the marshalled copy to
                        // run.
                        status = value;
                    }
                }
            }
        }

        /// <summary>
        /// Target for status mirroring; setting it to null stops the mirroring.
        /// </summary>
        private DeviceInformation notifySyncStatusDeviceInfo;

        /// <summary>
        /// Does nothing without authentication. With no timestamp, it lists all server settings and
        /// adopts the newest entry for this target. With a timestamp, it polls that entry's
        /// timestamp and downloads the entry only when the server copy is newer. A 404 on download
        /// drops the timestamp, so the next pull takes the listing path again.
        /// </summary>
        private async Task PullSettingsAsync<T>(SettingsSyncTracker<T> tracker) where T : class
        {
            if (_appInfo.AuthenticationTypeSet != AuthenticationType.None)
            {
                // The finally block below releases the semaphore, which also covers each early
                // return.
                await tracker.Semaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    // The timestamp is kept in memory, so its file is read only on the first pull
                    // or push after startup or after ResetTrackers.
                    if (tracker.Timestamp == null)
                    {
                        var timestampPresence = await SettingsManager.ExistsAsync(tracker.Filename).ConfigureAwait(false);

                        if (timestampPresence != FilePresence.NotFound)
                        {
                            // Only a Disabled status is raised to Polling here; any other status
                            // is left as it is.
                            if (tracker.Status == SettingsSyncStatus.Disabled)
                            {
                                tracker.Status = SettingsSyncStatus.Polling;
                            }

                            tracker.Timestamp = await SettingsManager.TryLoadingJson<SettingsTimestamp>(
                                tracker.Filename,
                                timestampPresence,
                                CompressionAlgorithm.GZip
                            ).ConfigureAwait(false);
                        }
                    }

                    // Still no timestamp: this device has not synced this target before, or its
                    // timestamp was dropped.
                    if (tracker.Timestamp == null)
                    {
                        using (var request = _appInfo.GetAuthenticatedHttpRequestTo(
                            new Uri($"{ApiUrl}/settings"),
                            JwtTokenKind.Session
                        ))
                        {
                            using (var response = await Web.ResolveRequestAsRestResponse<IEnumerable<SettingsResponse<T>>>(
                                _appInfo.HttpClient,
                                request
                            ).ConfigureAwait(false))
                            {
                                // An "RS" action code logs out, resets both trackers' settings and
                                // resets all stored settings, whichever tracker is pulling; this
                                // path leaves the tracker's status unchanged.
                                if (response.ActionRequiredCode == "RS")
                                {
                                    await _authManager.TryLoggingOut().ConfigureAwait(false);
                                    CloudSettingsTracker.ResetSettings();
                                    DeviceSettingsTracker.ResetSettings();
                                    await SettingsManager.ResetSettings().ConfigureAwait(false);
                                }
                                else if (response.IsSuccessStatusCode)
                                {
                                    // Server entries may carry several target bits; an entry
                                    // counts when it shares any bit with this tracker's Target.
                                    var settingsTargeted = response.Result.Where(x => (x.Target & tracker.Target) != 0);

                                    if (settingsTargeted.Any())
                                    {
                                        tracker.Status = SettingsSyncStatus.Pulling | SettingsSyncStatus.FirstTime;

                                        // Keeps the later UpdatedAt, and when either value is null
                                        // the right-hand entry wins. For example, with t1 < t2,
                                        // the list [A at t2, B at t1, C with null] folds as A vs
                                        // B, which keeps A, then A vs C, which keeps C.
                                        var mostRecent = settingsTargeted.Aggregate((i1, i2) =>
                                             ((i1.UpdatedAt != null && i2.UpdatedAt != null) && i1.UpdatedAt > i2.UpdatedAt) ? i1 : i2
                                        );

                                        tracker.Timestamp = new SettingsTimestamp()
                                        {
                                            SettingsId = mostRecent.SettingsId,
                                            UpdatedAt = mostRecent.UpdatedAt
                                        };

                                        // The pulled JSON goes through PrepareToApplySettings when
                                        // one is set, so local-only fields survive the apply.
                                        tracker.ApplySettings(
                                            tracker.PrepareToApplySettings != null
                                            ? tracker.PrepareToApplySettings(mostRecent.Json)
                                            : mostRecent.Json
                                        );

                                        tracker.Status = SettingsSyncStatus.Synchronized;
                                    }
                                    else
                                    {
                                        // No server entry exists yet. The empty timestamp
                                        // (SettingsId null) is saved, and the next push posts this
                                        // device's settings as a first-time entry.
                                        tracker.Status = SettingsSyncStatus.Pushing | SettingsSyncStatus.FirstTime;
                                        tracker.Timestamp = new SettingsTimestamp();
                                    }

                                    // Seeds LatestJsonMD5 from the current settings, sanitized
                                    // exactly as a push would send them, so a later push posts
                                    // only if something has changed since.
                                    var newSettingsJun = JObject.FromObject(
                                        tracker.SanitizeSettings != null
                                        ? tracker.SanitizeSettings(tracker.FetchSettings())
                                        : tracker.FetchSettings()
                                    );

                                    var newSettingsMD5 = ChecksumHelper.GetChecksumFor(
                                        newSettingsJun.ToString(Formatting.None),
                                        ChecksumAlgorithm.MD5
                                    );

                                    tracker.LatestJsonMD5 = newSettingsMD5;

                                    tracker.FirstPollCompleted = true;

                                    // The settings set is written before the timestamp file that
                                    // records where the settings came from.
                                    await SettingsManager.SaveSettings(State.SettingsSet);

                                    await SettingsManager.TrySavingStatefulAsJson(
                                        tracker.Timestamp,
                                        AppFolder.Settings,
                                        tracker.Filename,
                                        CompressionAlgorithm.GZip
                                    ).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A timestamp without a SettingsId, such as the empty one from a
                        // first-time sync that has not yet pushed, skips polling.
                        if (tracker.Timestamp.SettingsId != null)
                        {
                            // Polling is set only when neither the Polling nor the Pulling bit is
                            // present, so a Pulling | OutOfSync status left by a push conflict is
                            // kept.
                            if ((tracker.Status & (SettingsSyncStatus.Polling | SettingsSyncStatus.Pulling)) == 0)
                            {
                                tracker.Status = SettingsSyncStatus.Polling;
                            }

                            // The cheap check comes first: only the entry's timestamp is fetched,
                            // not its settings.
                            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(
                                new Uri($"{ApiUrl}/settings/{tracker.Timestamp.SettingsId}/timestamp"),
                                JwtTokenKind.Session
                            ))
                            {
                                using (var response = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(
                                    _appInfo.HttpClient,
                                    request
                                ).ConfigureAwait(false))
                                {
                                    // The same "RS" handling as in the listing path, except that
                                    // the tracker is marked OutOfSync and the pull stops here.
                                    if (response.ActionRequiredCode == "RS")
                                    {
                                        await _authManager.TryLoggingOut().ConfigureAwait(false);
                                        CloudSettingsTracker.ResetSettings();
                                        DeviceSettingsTracker.ResetSettings();
                                        await SettingsManager.ResetSettings().ConfigureAwait(false);

                                        tracker.Status = SettingsSyncStatus.OutOfSync;

                                        return;
                                    }
                                    else if (response.IsSuccessStatusCode)
                                    {
                                        // The server copy is newer, so control falls through to
                                        // the full download below.
                                        if (response.Result.UpdatedAt > tracker.Timestamp.UpdatedAt)
                                        {
                                            if ((tracker.Status & SettingsSyncStatus.Pulling) == 0)
                                            {
                                                tracker.Status = SettingsSyncStatus.Pulling;
                                            }
                                        }
                                        else
                                        {
                                            // Up to date. On the first poll, the checksum is
                                            // seeded here, so a push with unchanged settings sends
                                            // nothing.
                                            tracker.Status = SettingsSyncStatus.Synchronized;

                                            if(!tracker.FirstPollCompleted)
                                            {
                                                var newSettingsJun = JObject.FromObject(
                                                    tracker.SanitizeSettings != null
                                                    ? tracker.SanitizeSettings(tracker.FetchSettings())
                                                    : tracker.FetchSettings()
                                                );

                                                var newSettingsMD5 = ChecksumHelper.GetChecksumFor(
                                                    newSettingsJun.ToString(Formatting.None),
                                                    ChecksumAlgorithm.MD5
                                                );

                                                tracker.LatestJsonMD5 = newSettingsMD5;

                                                tracker.FirstPollCompleted = true;
                                            }

                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // A polling error changes only the status; the timestamp
                                        // and settings stay as they were for the next pull to
                                        // retry.
                                        tracker.Status = SettingsSyncStatus.Polling | SettingsSyncStatus.ErrorDuringSync;

                                        return;
                                    }
                                }
                            }

                            // The server copy is newer. On a first poll, LatestJsonMD5 was not
                            // seeded from the settings about to be applied, so the next push would
                            // see a difference and post them back; SkipNextPush turns that push
                            // into a checksum update.
                            var shouldSkipNextPush = !tracker.FirstPollCompleted;

                            tracker.FirstPollCompleted = true;

                            if ((tracker.Status & SettingsSyncStatus.Pulling) == 0)
                            {
                                tracker.Status = SettingsSyncStatus.Pulling;
                            }

                            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(
                                new Uri($"{ApiUrl}/settings/{tracker.Timestamp.SettingsId}"),
                                JwtTokenKind.Session
                            ))
                            {
                                using (var response = await Web.ResolveRequestAsRestResponse<SettingsResponse<T>>(
                                    _appInfo.HttpClient,
                                    request
                                ).ConfigureAwait(false))
                                {
                                    // Same "RS" handling as during polling: logout, reset and
                                    // OutOfSync.
                                    if (response.ActionRequiredCode == "RS")
                                    {
                                        await _authManager.TryLoggingOut().ConfigureAwait(false);
                                        CloudSettingsTracker.ResetSettings();
                                        DeviceSettingsTracker.ResetSettings();
                                        await SettingsManager.ResetSettings().ConfigureAwait(false);

                                        tracker.Status = SettingsSyncStatus.OutOfSync;
                                    }
                                    else if (response.IsSuccessStatusCode)
                                    {
                                        // The full entry's UpdatedAt is checked again; settings,
                                        // timestamp and timestamp file change only when it is
                                        // still newer.
                                        if (response.Result.UpdatedAt > tracker.Timestamp.UpdatedAt)
                                        {
                                            tracker.ApplySettings(
                                                tracker.PrepareToApplySettings != null
                                                ? tracker.PrepareToApplySettings(response.Result.Json)
                                                : response.Result.Json
                                            );

                                            // The existing timestamp object is updated in place
                                            // instead of being replaced.
                                            tracker.Timestamp.SettingsId = response.Result.SettingsId;
                                            tracker.Timestamp.UpdatedAt = response.Result.UpdatedAt;

                                            await SettingsManager.SaveSettings(State.SettingsSet);

                                            await SettingsManager.TrySavingStatefulAsJson(
                                                tracker.Timestamp,
                                                AppFolder.Settings,
                                                tracker.Filename,
                                                CompressionAlgorithm.GZip
                                            ).ConfigureAwait(false);

                                            tracker.Status = SettingsSyncStatus.Synchronized;
                                        }
                                        else
                                        {
                                            tracker.Status = SettingsSyncStatus.Synchronized;
                                        }

                                        // Set after the status is final, so the very next
                                        // PushSettingsAsync on this tracker records the checksum
                                        // without posting.
                                        if (shouldSkipNextPush)
                                        {
                                            tracker.SkipNextPush = true;
                                        }
                                    }
                                    else if (response.Status == System.Net.HttpStatusCode.NotFound)
                                    {
                                        // The entry is gone on the server. Deleting the timestamp
                                        // file and nulling Timestamp sends the next pull down the
                                        // first-time listing path.
                                        await SettingsManager.ForceDeleteAsync(tracker.Filename).ConfigureAwait(false);

                                        tracker.Timestamp = null;

                                        tracker.Status = SettingsSyncStatus.FirstTime | SettingsSyncStatus.OutOfSync;
                                    }
                                    else
                                    {
                                        // Other failures leave the timestamp and settings
                                        // unchanged.
                                        tracker.Status = SettingsSyncStatus.OutOfSync | SettingsSyncStatus.ErrorDuringSync;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    tracker.Semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Builds a request from the sanitized current settings and posts it only when its checksum
        /// differs from LatestJsonMD5, then stores the returned timestamp. Under a "UT" action code
        /// it either reposts without an entry id or schedules a pull. Like the pull, it does
        /// nothing without authentication.
        /// </summary>
        private async Task PushSettingsAsync<T>(SettingsSyncTracker<T> tracker) where T : class
        {
            if (_appInfo.AuthenticationTypeSet != AuthenticationType.None)
            {
                // Set inside the semaphore and acted on after its release, because
                // PullSettingsAsync waits on the same non-reentrant semaphore and would never get
                // it from in here.
                var pullAfterPush = false;

                await tracker.Semaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    // The request is built before the timestamp is resolved. SettingsId and
                    // UpdatedAt are filled in below only when a timestamp exists, and are left
                    // unset otherwise.
                    var settingsRequest = new SettingsSyncRequest()
                    {
                        Global = tracker.SettingsAreGlobal,
                        Json = JObject.FromObject(
                            tracker.SanitizeSettings != null
                            ? tracker.SanitizeSettings(tracker.FetchSettings())
                            : tracker.FetchSettings()
                        ),
                        Target = tracker.Target
                    };

                    // The same lazy timestamp load as in PullSettingsAsync, but without any status
                    // change.
                    if (tracker.Timestamp == null)
                    {
                        var timestampPresence = await SettingsManager.ExistsAsync(tracker.Filename).ConfigureAwait(false);

                        if (timestampPresence != FilePresence.NotFound)
                        {
                            tracker.Timestamp = await SettingsManager.TryLoadingJson<SettingsTimestamp>(
                                tracker.Filename,
                                timestampPresence,
                                CompressionAlgorithm.GZip
                            ).ConfigureAwait(false);
                        }
                    }

                    if (tracker.Timestamp != null)
                    {
                        settingsRequest.SettingsId = tracker.Timestamp.SettingsId;
                        settingsRequest.UpdatedAt = tracker.Timestamp.UpdatedAt;
                    }

                    // Uses the same compact JSON form as PullSettingsAsync, so pulls and pushes of
                    // identical settings produce equal checksums.
                    var newSettingsMD5 = ChecksumHelper.GetChecksumFor(
                        settingsRequest.Json.ToString(Formatting.None),
                        ChecksumAlgorithm.MD5
                    );

                    // Only a checksum change triggers a push. The new checksum is stored when this
                    // push is skipped; a push that fails clears it, so the next push retries.
                    if (string.CompareOrdinal(newSettingsMD5, tracker.LatestJsonMD5) != 0)
                    {
                        tracker.LatestJsonMD5 = newSettingsMD5;

                        if (tracker.SkipNextPush)
                        {
                            tracker.SkipNextPush = false;
                        }
                        else
                        {
                            // FirstTime is added while no server entry id is known.
                            tracker.Status = tracker.Timestamp?.SettingsId != null
                                ? SettingsSyncStatus.Pushing
                                : SettingsSyncStatus.Pushing | SettingsSyncStatus.FirstTime;

                            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(
                                new Uri($"{ApiUrl}/settings"),
                                settingsRequest,
                                JwtTokenKind.Session
                            ))
                            {
                                using (var response = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(
                                    _appInfo.HttpClient,
                                    request
                                ).ConfigureAwait(false))
                                {
                                    // Under "UT", the local copy is reposted when
                                    // DivergeOnConflict is set or the server's UpdatedAt is
                                    // earlier than the UpdatedAt this request carried; otherwise
                                    // the server copy is pulled.
                                    if (response.ActionRequiredCode == "UT")
                                    {
                                        if (tracker.DivergeOnConflict || (response.Result.UpdatedAt < settingsRequest.UpdatedAt))
                                        {
                                            // Dropping SettingsId reposts the same settings
                                            // without an entry id. The returned timestamp then
                                            // points the tracker at the entry the server reports,
                                            // and the status carries Diverged.
                                            settingsRequest.SettingsId = null;

                                            tracker.Status = SettingsSyncStatus.Pushing | SettingsSyncStatus.Diverged;

                                            using (var sRequest = _appInfo.PostAuthenticatedHttpRequestTo(
                                                new Uri($"{ApiUrl}/settings"),
                                                settingsRequest,
                                                JwtTokenKind.Session
                                            ))
                                            {
                                                using (var sResponse = await Web.ResolveRequestAsRestResponse<SettingsTimestamp>(
                                                    _appInfo.HttpClient,
                                                    sRequest
                                                ).ConfigureAwait(false))
                                                {
                                                    if (sResponse.IsSuccessStatusCode)
                                                    {
                                                        tracker.Status = SettingsSyncStatus.Synchronized | SettingsSyncStatus.Diverged;

                                                        // A tracker without a timestamp takes the server's
                                                        // object whole; otherwise the existing object is
                                                        // updated in place.
                                                        if (tracker.Timestamp == null)
                                                        {
                                                            tracker.Timestamp = sResponse.Result;
                                                        }
                                                        else
                                                        {
                                                            tracker.Timestamp.SettingsId = sResponse.Result.SettingsId;
                                                            tracker.Timestamp.UpdatedAt = sResponse.Result.UpdatedAt;
                                                        }

                                                        await SettingsManager.TrySavingStatefulAsJson(
                                                            tracker.Timestamp,
                                                            AppFolder.Settings,
                                                            tracker.Filename,
                                                            CompressionAlgorithm.GZip
                                                        ).ConfigureAwait(false);
                                                    }
                                                    else
                                                    {
                                                        // Diverged stays set so the status still shows the
                                                        // conflict; the cleared checksum makes the next push
                                                        // post again.
                                                        tracker.Status = SettingsSyncStatus.Diverged | SettingsSyncStatus.ErrorDuringSync;
                                                        tracker.LatestJsonMD5 = string.Empty;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The status switches to Pulling | OutOfSync, and the
                                            // pull runs after the finally block has released the
                                            // semaphore.
                                            tracker.Status = SettingsSyncStatus.Pulling | SettingsSyncStatus.OutOfSync;

                                            pullAfterPush = true;
                                        }
                                    }
                                    else if (response.IsSuccessStatusCode)
                                    {
                                        // The server accepted the post; its returned id and
                                        // UpdatedAt become the tracker's timestamp and are saved
                                        // to the tracker's file.
                                        tracker.Status = SettingsSyncStatus.Synchronized;

                                        if (tracker.Timestamp == null)
                                        {
                                            tracker.Timestamp = response.Result;
                                        }
                                        else
                                        {
                                            tracker.Timestamp.SettingsId = response.Result.SettingsId;
                                            tracker.Timestamp.UpdatedAt = response.Result.UpdatedAt;
                                        }

                                        await SettingsManager.TrySavingStatefulAsJson(
                                            tracker.Timestamp,
                                            AppFolder.Settings,
                                            tracker.Filename,
                                            CompressionAlgorithm.GZip
                                        ).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        tracker.LatestJsonMD5 = string.Empty;

                                        // A request that carried an entry id reports OutOfSync;
                                        // one without an id is still a first-time sync.
                                        if (settingsRequest.SettingsId != null)
                                        {
                                            tracker.Status = SettingsSyncStatus.OutOfSync | SettingsSyncStatus.ErrorDuringSync;
                                        }
                                        else
                                        {
                                            tracker.Status = SettingsSyncStatus.FirstTime | SettingsSyncStatus.ErrorDuringSync;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    tracker.Semaphore.Release();
                }

                // The pull re-acquires the semaphore and runs the normal timestamp poll for this
                // tracker.
                if (pullAfterPush)
                {
                    await PullSettingsAsync(tracker).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// This public pull covers only cloud settings; device settings are pulled only in
        /// InitializeSync. syncSettingsCache must already be loaded, because it is dereferenced
        /// without a null check.
        /// </summary>
        internal async Task PullSettingsAsync()
        {
            if (syncSettingsCache.SyncAppSettings)
            {
                await PullSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Pushes cloud settings and then device settings, each gated by its own flag; a push whose
        /// checksum is unchanged returns without a request.
        /// </summary>
        internal async Task PushSettingsAsync()
        {
            if (syncSettingsCache.SyncAppSettings)
            {
                await PushSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
            }

            if (syncSettingsCache.SyncDeviceSettings)
            {
                await PushSettingsAsync(DeviceSettingsTracker).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Seeds the given device info with the cloud tracker's current status, then keeps it as
        /// the target that receives later status changes from either tracker. Passing null stops
        /// the updates.
        /// </summary>
        internal void NotifySyncStatusAt(DeviceInformation deviceInfo)
        {
            if (deviceInfo != null)
            {
                Marshaller.MarshalTask(() => deviceInfo.SyncStatus = CloudSettingsTracker.Status);
            }

            notifySyncStatusDeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Both flags must be exactly true; a null UserInfo gives false.
        /// </summary>
        internal bool IsSyncEnabled => UserInfo?.IsLoggedIn == true && UserInfo?.IsSyncEnabled == true;
        /// <summary>
        /// Also requires that InitializeSync has finished and that the app is initialized and not
        /// restoring.
        /// </summary>
        internal bool CanRunSync => IsSyncEnabled && InitializedSync && State.IsInitialized && !State.IsInRestoreProcess;
        internal bool CanSyncFavorites => CanRunSync && syncSettingsCache.SyncFavoritePosts;
        /// <summary>
        /// Download history sync follows the SyncAppSettings flag.
        /// </summary>
        internal bool CanSyncDownloads => CanRunSync && syncSettingsCache.SyncAppSettings;

        /// <summary>
        /// Null until FetchSyncSettings or SaveSyncSettings sets it. Pull, push, InitializeSync and
        /// the Can* properties read it without a null check.
        /// </summary>
        private SyncSettings syncSettingsCache;

        /// <summary>
        /// Once the cache is set, "___ss" is not read again. A missing file or a failed load gives
        /// a default SyncSettings, which is then cached.
        /// </summary>
        internal async Task<SyncSettings> FetchSyncSettings()
        {
            if (syncSettingsCache != null)
            {
                return syncSettingsCache;
            }

            SyncSettings syncSettings = null;

            var syncSettingPresence = await SettingsManager.ExistsAsync("___ss").ConfigureAwait(false);

            if (syncSettingPresence != FilePresence.NotFound)
            {
                syncSettings = await SettingsManager.TryLoadingJson<SyncSettings>("___ss", syncSettingPresence, CompressionAlgorithm.GZip).ConfigureAwait(false);
            }

            return syncSettingsCache = syncSettings ?? new SyncSettings();
        }

        /// <summary>
        /// The cache is updated before the save starts, so readers see the new flags whatever the
        /// outcome of the write.
        /// </summary>
        internal Task SaveSyncSettings(SyncSettings syncSettings)
        {
            syncSettingsCache = syncSettings;

            return SettingsManager.TrySavingJson(syncSettings, "___ss", CompressionAlgorithm.GZip);
        }

        /// <summary>
        /// Non-success responses give a default SyncSettings instead of an error.
        /// </summary>
        internal async Task<SyncSettings> PullSyncSettings()
        {
            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/sync-settings"), JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<SyncSettings>(
                    _appInfo.HttpClient,
                    request
                ).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode ? response.Result : new SyncSettings();
                }
            }
        }

        /// <summary>
        /// The response is only disposed; nothing from it reaches the caller.
        /// </summary>
        internal async Task PushSyncSettings(SyncSettings syncSettings)
        {
            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri($"{ApiUrl}/sync-settings"), syncSettings, JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                }
            }
        }

        /// <summary>
        /// Persisted favorites state. OptIn serialization writes only the two delta maps, under
        /// "fpd" and "ufpd". Each map goes from a booru host (Fqdn) to post ids.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        private class ApiServiceState : DalbeNia.Emvvm.Interfaces.IStatefulAsJson
        {
            [JsonIgnore]
            string DalbeNia.Emvvm.Interfaces.IStatefulAsJson.StateJson { get; set; }

            [JsonProperty("fpd")]
            internal Dictionary<string, List<long>> FavoritedPostsDelta { get; set; } = new Dictionary<string, List<long>>();

            [JsonProperty("ufpd")]
            internal Dictionary<string, List<long>> UnfavoritedPostsDelta { get; set; } = new Dictionary<string, List<long>>();

            /// <summary>
            /// False after any delta change and true after a save or load; SaveState writes only
            /// while it is false.
            /// </summary>
            [JsonIgnore]
            internal bool IsMaterialized { get; private set; }

            internal void NotifyStateChanged()
            {
                IsMaterialized = false;
            }

            internal void NotifyStateMaterialized()
            {
                IsMaterialized = true;
            }
        }

        /// <summary>
        /// Result of GetAccessToAsync: a service status and, on success, a booru profile that
        /// points at the service's Default gallery.
        /// </summary>
        internal class FavoritesAccessResponse
        {
            internal bool IsSuccessful => ServiceStatusCode == ServiceStatusCode.Ok;
            internal ServiceStatusCode ServiceStatusCode { get; set; }
            internal DalbeNia.BooruClient.Models.Settings.BooruProfile BooruProfile { get; set; }
        }

        /// <summary>
        /// In-memory indexes from booru host to post ids, used by HadAlreadyBeenFavorited and
        /// HadAlreadyBeenDownloaded. LoadState rebuilds FavoritedPosts from the persisted deltas;
        /// DownloadedPosts is never persisted.
        /// </summary>
        private Dictionary<string, List<long>> DownloadedPosts = new Dictionary<string, List<long>>();
        private Dictionary<string, List<long>> FavoritedPosts = new Dictionary<string, List<long>>();

        private ApiServiceState state = new ApiServiceState();

        /// <summary>
        /// Read through the current state object, so they follow the new object when LoadState or
        /// ClearState replaces it.
        /// </summary>
        private Dictionary<string, List<long>> FavoritedPostsDelta => state.FavoritedPostsDelta;
        private Dictionary<string, List<long>> UnfavoritedPostsDelta => state.UnfavoritedPostsDelta;

        /// <summary>
        /// A two-step save. Step 1 runs under the lock on FavoritedPostsDelta, which AcknowledgeAs
        /// and AcknowledgeAsNot also take, and produces a JSON preview. Step 2 writes that preview
        /// to "aps" in the State folder outside the lock. The state is marked materialized whether
        /// or not step 1 allowed a save.
        /// </summary>
        internal async Task SaveState()
        {
            if (!state.IsMaterialized)
            {
                string stateJsonPreview = null;
                bool canSave;

                lock (FavoritedPostsDelta)
                {
                    canSave = SettingsManager.TrySavingLockedStatefulAsJsonStep1(state, out stateJsonPreview);
                }

                if (canSave)
                {
                    await SettingsManager.TrySavingLockedStatefulAsJsonStep2(
                        state, stateJsonPreview, AppFolder.State, "aps", CompressionAlgorithm.None
                    ).ConfigureAwait(false);
                }

                // Marked here even when nothing was written, so SaveState does not try again until
                // the next delta change.
                state.NotifyStateMaterialized();
            }
        }

        /// <summary>
        /// Replaces state with the stored deltas and replays them into FavoritedPosts, adding
        /// favorited ids first and then removing unfavorited ones. For example, fpd {h:[5,7]} and
        /// ufpd {h:[7]} leave h with 5 added and 7 removed.
        /// </summary>
        internal async Task LoadState()
        {
            var statePresence = await SettingsManager.ExistsAsync(
                AppFolder.State, "aps"
            ).ConfigureAwait(false);

            if (statePresence != FilePresence.NotFound)
            {
                // The loaded object replaces state entirely, so FavoritedPostsDelta and
                // UnfavoritedPostsDelta now read the stored maps.
                state = await SettingsManager.TryLoadingStatefulAsJson<ApiServiceState>(
                    AppFolder.State, "aps", statePresence, CompressionAlgorithm.None
                ).ConfigureAwait(false);

                foreach (var postsGroup in FavoritedPostsDelta)
                {
                    if (!FavoritedPosts.TryGetValue(postsGroup.Key, out var existingPosts))
                    {
                        FavoritedPosts.Add(postsGroup.Key, existingPosts = new ());
                    }

                    foreach (var checksum in postsGroup.Value)
                    {
                        ListHelper.AddBValue(existingPosts, checksum);
                    }
                }

                foreach (var postsGroup in UnfavoritedPostsDelta)
                {
                    // A host that appears only in the unfavorited delta still gets an empty list.
                    if (!FavoritedPosts.TryGetValue(postsGroup.Key, out var existingPosts))
                    {
                        FavoritedPosts.Add(postsGroup.Key, existingPosts = new ());
                    }

                    foreach (var checksum in postsGroup.Value)
                    {
                        ListHelper.RemoveBValue(existingPosts, checksum);
                    }
                }

                // The replay does not dirty the state, so the next SaveState skips writing until
                // something changes.
                state.NotifyStateMaterialized();
            }
        }

        /// <summary>
        /// Drops both indexes and the delta state without writing anything. The new ApiServiceState
        /// starts with IsMaterialized false, so the next SaveState writes the empty deltas.
        /// </summary>
        internal void ClearState()
        {
            FavoritedPosts = new ();
            DownloadedPosts = new ();

            state = new ApiServiceState();
        }

        /// <summary>
        /// Chooses between the favorites and downloads service URLs, queue folders ("fq"/"dq") and
        /// local indexes.
        /// </summary>
        private enum HistoryKind
        {
            Favorite,
            Download
        }

        /// <summary>
        /// Queues the post on disk, looks up the Default system gallery and the service URL for the
        /// kind, and posts to "/add-post". On success it updates the local index and deletes the
        /// queue file. A failed precondition returns a synthetic Unauthorized response with message
        /// "NG" and -1 counts, and leaves the queue file in place for SubmitQueuedItemsAsync.
        /// </summary>
        private async Task<RestResponse<SubmitFavoritesResponse>> AddPostToAsync(DalbeNia.Booru.Models.ImageDataItem idi, HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new RestResponse<SubmitFavoritesResponse>()
                {
                    Status = System.Net.HttpStatusCode.Unauthorized,
                    Message = "NG",
                    Result = new SubmitFavoritesResponse()
                    {
                        AddedPostsCount = -1,
                        GalleryId = -1
                    }
                };
            }

            // The post is queued before any network work, so it survives a failed or interrupted
            // submission.
            await QueueForSubmissionAsync(historyKind, new[] { idi });

            // Gallery info is fetched only while it is not cached.
            if (favoritesInfo == null)
            {
                var fetchedInfo = await GetGalleriesInfo();

                if (!fetchedInfo)
                {
                    return new RestResponse<SubmitFavoritesResponse>()
                    {
                        Status = System.Net.HttpStatusCode.Unauthorized,
                        Message = "NG",
                        Result = new SubmitFavoritesResponse()
                        {
                            AddedPostsCount = -1,
                            GalleryId = -1
                        }
                    };
                }
            }

            // The target is the first system gallery named exactly "Default" (ordinal comparison);
            // the delete, access and check paths repeat the same lookup.
            var targetGallery = favoritesInfo.Galleries
                .Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0)
                .FirstOrDefault();

            // Favorites and downloads each have their own service URL in the user info.
            var currentServicesUrls = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);

            if (currentServicesUrls.Url == null || targetGallery == null)
            {
                return new RestResponse<SubmitFavoritesResponse>()
                {
                    Status = System.Net.HttpStatusCode.Unauthorized,
                    Message = "NG",
                    Result = new SubmitFavoritesResponse()
                    {
                        AddedPostsCount = -1,
                        GalleryId = -1
                    }
                };
            }

            // The request carries the current search tags, minus blacklisted, read-only and
            // separator entries.
            var submitReq = new SubmitFavoritesRequest()
            {
                Booru = new DalbeNia.Booru.Models.BooruReference()
                {
                    Name = idi.BooruProfile.Name,
                    Fqdn = idi.BooruProfile.Fqdn
                },
                GalleryId = targetGallery.GalleryId,
                OwnerId = targetGallery.OwnerId,
                Post = idi,
                Search = State.SettingsSet.RuntimeSettings.Tags
                    .Where(x => !x.IsBlacklisted && !x.IsReadOnly && !x.IsTagSeparator)
                    .ToArray()
            };

            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(currentServicesUrls.Url + "/add-post"), submitReq, JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<SubmitFavoritesResponse>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Success records the post in the local index (for favorites, in the
                        // persisted delta as well) and then deletes its queue file. A failed
                        // response leaves both untouched.
                        AcknowledgeAs(historyKind, new[] { idi }, true);

                        await DequeueForSubmissionAsync(historyKind, new[] { idi }).ConfigureAwait(false);
                    }

                    return response;
                }
            }
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> AddPostToFavoritesAsync(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            return AddPostToAsync(idi, HistoryKind.Favorite);
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> AddPostToDownloadsHistoryAsync(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            return AddPostToAsync(idi, HistoryKind.Download);
        }

        /// <summary>
        /// Mirrors AddPostToAsync but posts to "/delete-post". It dequeues first, so a pending
        /// queued add for the same post is not resubmitted later, even if this delete then fails.
        /// </summary>
        private async Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromAsync(DalbeNia.Booru.Models.ImageDataItem idi, HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new RestResponse<SubmitFavoritesResponse>()
                {
                    Status = System.Net.HttpStatusCode.Unauthorized,
                    Message = "NG",
                    Result = new SubmitFavoritesResponse()
                    {
                        AddedPostsCount = -1,
                        GalleryId = -1
                    }
                };
            }

            await DequeueForSubmissionAsync(historyKind, new[] { idi });

            if (favoritesInfo == null)
            {
                var fetchedInfo = await GetGalleriesInfo();

                if (!fetchedInfo)
                {
                    return new RestResponse<SubmitFavoritesResponse>()
                    {
                        Status = System.Net.HttpStatusCode.Unauthorized,
                        Message = "NG",
                        Result = new SubmitFavoritesResponse()
                        {
                            AddedPostsCount = -1,
                            GalleryId = -1
                        }
                    };
                }
            }

            var targetGallery = favoritesInfo.Galleries
                .Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0)
                .FirstOrDefault();

            var currentServicesUrls = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);

            if (currentServicesUrls.Url == null || targetGallery == null)
            {
                return new RestResponse<SubmitFavoritesResponse>()
                {
                    Status = System.Net.HttpStatusCode.Unauthorized,
                    Message = "NG",
                    Result = new SubmitFavoritesResponse()
                    {
                        AddedPostsCount = -1,
                        GalleryId = -1
                    }
                };
            }

            var submitReq = new DeleteFavoriteRequest()
            {
                Booru = new DalbeNia.Booru.Models.BooruReference()
                {
                    Name = idi.BooruProfile.Name,
                    Fqdn = idi.BooruProfile.Fqdn
                },
                GalleryId = targetGallery.GalleryId,
                OwnerId = targetGallery.OwnerId,
                PostId = idi.PostId,
                Search = State.SettingsSet.RuntimeSettings.Tags
                    .Where(x => !x.IsBlacklisted && !x.IsReadOnly && !x.IsTagSeparator)
                    .ToArray()
            };

            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(currentServicesUrls.Url + "/delete-post"), submitReq, JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<SubmitFavoritesResponse>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Only a successful delete updates the local index; deletes have no queue
                        // of their own.
                        AcknowledgeAsNot(historyKind, new[] { idi }, true);
                    }

                    return response;
                }
            }
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromFavoritesAsync(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            return DeletePostFromAsync(idi, HistoryKind.Favorite);
        }

        internal Task<RestResponse<SubmitFavoritesResponse>> DeletePostFromDownloadsHistoryAsync(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            return DeletePostFromAsync(idi, HistoryKind.Download);
        }

        /// <summary>
        /// Marks posts as present. The first dictionary group gets each post id added and the
        /// second gets it removed. For favorites with asDelta, the id is added to FavoritedPosts
        /// and FavoritedPostsDelta and removed from UnfavoritedPostsDelta; without asDelta, only
        /// FavoritedPosts changes. Downloads touch only DownloadedPosts.
        /// </summary>
        private void AcknowledgeAs(HistoryKind historyKind, IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis, bool asDelta = false)
        {
            var postDictionaryGroup = historyKind == HistoryKind.Favorite
                ? asDelta ? new[] { new[] { FavoritedPosts, FavoritedPostsDelta }, new[] { UnfavoritedPostsDelta } }
                : new[] { new[] { FavoritedPosts }, new Dictionary<string, List<long>>[0] }
                : new[] { new[] { DownloadedPosts }, new Dictionary<string, List<long>>[0] };

            foreach (var existingPostsDictionary in postDictionaryGroup[0])
            {
                // Each dictionary is locked while its lists change; HadAlreadyBeen* and SaveState
                // take the same locks.
                lock (existingPostsDictionary)
                {
                    foreach (var idi in idis)
                    {
                        // A missing host list is created on demand, even in the removal group.
                        if (!existingPostsDictionary.TryGetValue(idi.BooruProfile.Fqdn, out var existingPosts))
                        {
                            existingPostsDictionary.Add(idi.BooruProfile.Fqdn, existingPosts = new List<long>());
                        }

                        ListHelper.AddBValue(existingPosts, idi.PostId);
                    }
                }
            }

            foreach (var existingPostsDictionary in postDictionaryGroup[1])
            {
                lock (existingPostsDictionary)
                {
                    foreach (var idi in idis)
                    {
                        if (!existingPostsDictionary.TryGetValue(idi.BooruProfile.Fqdn, out var existingPosts))
                        {
                            existingPostsDictionary.Add(idi.BooruProfile.Fqdn, existingPosts = new List<long>());
                        }

                        ListHelper.RemoveBValue(existingPosts, idi.PostId);
                    }
                }
            }

            // asDelta dirties the persisted state even for downloads, whose lists are not part of
            // it.
            if (asDelta)
            {
                state.NotifyStateChanged();
            }
        }

        /// <summary>
        /// The inverse of AcknowledgeAs. For favorites with asDelta, it removes the id from
        /// FavoritedPosts and FavoritedPostsDelta and adds it to UnfavoritedPostsDelta, so a later
        /// LoadState replay removes it again.
        /// </summary>
        private void AcknowledgeAsNot(HistoryKind historyKind, IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis, bool asDelta = false)
        {
            var postDictionaryGroup = historyKind == HistoryKind.Favorite
                ? asDelta ? new[] { new[] { FavoritedPosts, FavoritedPostsDelta }, new[] { UnfavoritedPostsDelta } }
                : new[] { new[] { FavoritedPosts }, new Dictionary<string, List<long>>[0] }
                : new[] { new[] { DownloadedPosts }, new Dictionary<string, List<long>>[0] };

            foreach (var existingPostsDictionary in postDictionaryGroup[0])
            {
                lock (existingPostsDictionary)
                {
                    foreach (var idi in idis)
                    {
                        if (!existingPostsDictionary.TryGetValue(idi.BooruProfile.Fqdn, out var existingPosts))
                        {
                            existingPostsDictionary.Add(idi.BooruProfile.Fqdn, existingPosts = new List<long>());
                        }

                        ListHelper.RemoveBValue(existingPosts, idi.PostId);
                    }
                }
            }

            foreach (var existingPostsDictionary in postDictionaryGroup[1])
            {
                lock (existingPostsDictionary)
                {
                    foreach (var idi in idis)
                    {
                        if (!existingPostsDictionary.TryGetValue(idi.BooruProfile.Fqdn, out var existingPosts))
                        {
                            existingPostsDictionary.Add(idi.BooruProfile.Fqdn, existingPosts = new List<long>());
                        }

                        ListHelper.AddBValue(existingPosts, idi.PostId);
                    }
                }
            }

            if (asDelta)
            {
                state.NotifyStateChanged();
            }
        }

        /// <summary>
        /// The public acknowledgements change only the in-memory index and never the persisted
        /// deltas.
        /// </summary>
        internal void AcknowledgeAsFavorited(IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis)
        {
            AcknowledgeAs(HistoryKind.Favorite, idis);
        }

        internal void AcknowledgeAsNotFavorited(IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis)
        {
            AcknowledgeAsNot(HistoryKind.Favorite, idis);
        }

        internal bool HadAlreadyBeenFavorited(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            lock (FavoritedPosts)
            {
                // A missing BooruProfile looks up the empty-string host.
                return FavoritedPosts.TryGetValue(idi.BooruProfile?.Fqdn ?? string.Empty, out var posts) && posts.Contains(idi.PostId);
            }
        }

        internal bool HadAlreadyBeenDownloaded(DalbeNia.Booru.Models.ImageDataItem idi)
        {
            lock (DownloadedPosts)
            {
                return DownloadedPosts.TryGetValue(idi.BooruProfile?.Fqdn ?? string.Empty, out var posts) && posts.Contains(idi.PostId);
            }
        }

        /// <summary>
        /// Maps failures to service codes: no authentication gives Unauthorized, a failed gallery
        /// fetch or a missing Default gallery gives Unavailable, and a non-Ok service URL status is
        /// passed through. On success it builds a booru profile that points at the service.
        /// </summary>
        private async Task<FavoritesAccessResponse> GetAccessToAsync(HistoryKind historyKind)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new FavoritesAccessResponse() { ServiceStatusCode = ServiceStatusCode.Unauthorized };
            }

            if (favoritesInfo == null)
            {
                var fetchedInfo = await GetGalleriesInfo();

                if (!fetchedInfo)
                {
                    return new FavoritesAccessResponse() { ServiceStatusCode = ServiceStatusCode.Unavailable };
                }
            }

            var targetGallery = favoritesInfo.Galleries
                .Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0)
                .FirstOrDefault();

            var currentServicesUrls = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);

            // The service's own status is checked before the gallery, so a disabled service
            // reports its own code.
            if (currentServicesUrls.ServiceStatusCode != ServiceStatusCode.Ok)
            {
                return new FavoritesAccessResponse() { ServiceStatusCode = currentServicesUrls.ServiceStatusCode };
            }

            // An account without its "Default" system gallery has nothing to open.
            if (targetGallery == null)
            {
                return new FavoritesAccessResponse() { ServiceStatusCode = ServiceStatusCode.Unavailable };
            }

            var favoritesBooru = new DalbeNia.BooruClient.Models.Settings.BooruProfile()
            {
                Name = historyKind == HistoryKind.Favorite ? "Favorites" : "Downloads",
                Fqdn = currentServicesUrls.Url.Replace("https://", "") ?? "",
                Protocols = new System.Collections.Generic.List<string>()
                {
                    "https"
                },
                BooruAPIHandler = new DalbeNia.BooruClient.Models.BooruAPIHandlers.StandardAPIHandler()
                {
                    IsPersonalFavorites = historyKind == HistoryKind.Favorite,
                    IsGalleryMode = true,
                    GalleryId = targetGallery.GalleryId,
                    OwnerId = targetGallery.OwnerId
                }
            };

            // The handler is initialized with this profile before the profile is returned; its
            // first argument is null.
            favoritesBooru.BooruAPIHandler.Initialize(null, favoritesBooru);

            return new FavoritesAccessResponse()
            {
                BooruProfile = favoritesBooru,
                ServiceStatusCode = currentServicesUrls.ServiceStatusCode
            };
        }

        internal Task<FavoritesAccessResponse> GetAccessToFavoritesAsync()
        {
            return GetAccessToAsync(HistoryKind.Favorite);
        }

        internal Task<FavoritesAccessResponse> GetAccessToDownloadsAsync()
        {
            return GetAccessToAsync(HistoryKind.Download);
        }

        /// <summary>
        /// Groups items by booru host, joining runs of the same host even when other hosts come
        /// between them, then sorts each group's ids and items by descending post id. For example,
        /// a:1, a:5, b:3, a:2 gives groups a [5, 2, 1] and b [3], in first-seen order.
        /// ApplyCheckResult reads its bits in exactly this order.
        /// </summary>
        private IEnumerable<PostsGroup> GetGroupedForCheck(IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis)
        {
            var output = new List<PostsGroup>();

            PostsGroup currentGroup = null;

            foreach (var idi in idis)
            {
                // A new run starts on the first item or whenever the host differs from the current
                // run's host.
                if (currentGroup == null || !string.Equals(currentGroup.Booru.Fqdn, idi.BooruProfile.Fqdn, StringComparison.Ordinal))
                {
                    if (currentGroup != null)
                    {
                        // Closing a run: its items join an earlier group with the same host if one
                        // exists; otherwise the run becomes a new group.
                        var existingGroup = output.Find(x => string.Equals(x.Booru.Fqdn, currentGroup.Booru.Fqdn, StringComparison.Ordinal));

                        if (existingGroup != null)
                        {
                            existingGroup.PostIds.AddRange(currentGroup.PostIds);
                            existingGroup.SourceItems.AddRange(currentGroup.SourceItems);
                        }
                        else
                        {
                            output.Add(currentGroup);
                        }

                        currentGroup = null;
                    }

                    currentGroup = new PostsGroup()
                    {
                        PostIds = new List<long>(),
                        SourceItems = new List<DalbeNia.Booru.Models.ImageDataItem>(),
                        Booru = new DalbeNia.Booru.Models.BooruReference()
                        {
                            Fqdn = idi.BooruProfile.Fqdn
                        }
                    };
                }

                currentGroup.PostIds.Add(idi.PostId);
                currentGroup.SourceItems.Add(idi);
            }

            // Flushes the final run, which the loop itself never closes.
            if (currentGroup != null)
            {
                var existingGroup = output.Find(x => string.Equals(x.Booru.Fqdn, currentGroup.Booru.Fqdn, StringComparison.Ordinal));

                if (existingGroup != null)
                {
                    existingGroup.PostIds.AddRange(currentGroup.PostIds);
                    existingGroup.SourceItems.AddRange(currentGroup.SourceItems);
                }
                else
                {
                    output.Add(currentGroup);
                }

                currentGroup = null;
            }

            foreach (var outputEntry in output)
            {
                outputEntry.PostIds = outputEntry.PostIds.OrderByDescending(x => x).ToList();

                //reorder the source items since the posts where reordered independently
                outputEntry.SourceItems = outputEntry.SourceItems.OrderByDescending(x => x.PostId).ToList();
            }

            return output;
        }

        /// <summary>
        /// Decodes the base64 result into bits, most significant bit first in each byte, and pairs
        /// bit i with the i-th item across the groups in order; each set bit marks its item in the
        /// local favorites index. For example, the single byte 0xA0 over the items a5, a2, a1, b3
        /// marks a5 and a1.
        /// </summary>
        private void ApplyCheckResult(IEnumerable<PostsGroup> postGroups, string result)
        {
            var idisToMark = new List<DalbeNia.Booru.Models.ImageDataItem>();

            var i = 0;

            // Trailing bits beyond the last item are never read, which covers the padding of the
            // final byte.
            var bits = Convert.FromBase64String(result).SelectMany(GetBits).ToArray();

            foreach (var postGroup in postGroups)
            {
                foreach (var idi in postGroup.SourceItems)
                {
                    if (bits[i++])
                    {
                        idisToMark.Add(idi);
                    }
                }
            }

            AcknowledgeAsFavorited(idisToMark);
        }

        /// <summary>
        /// Asks the service which of the favoritable items are present and applies the answer
        /// locally. It returns null when it cannot run (no items, F set on the first item, no
        /// authentication, no gallery info, a non-Ok service or no Default gallery) or when the
        /// request fails. It returns an empty string when no item can be favorited, and otherwise
        /// the raw result for CheckIfAreFavoritesWithCache to reapply later.
        /// </summary>
        private async Task<string> CheckIfAre(HistoryKind historyKind, IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis, string cache = null)
        {
            if (idis == null || !idis.Any() || idis.First().F)
            {
                return null;
            }

            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return null;
            }

            if (favoritesInfo == null)
            {
                var fetchedInfo = await GetGalleriesInfo();

                if (!fetchedInfo)
                {
                    return null;
                }
            }

            // Only items whose handler reports CanFavorite are sent, so the bits in the answer
            // line up with this filtered list and not with the input.
            idis = idis.Where(x => x?.BooruProfile?.BooruAPIHandler?.CanFavorite == true).ToList();

            if (!idis.Any())
            {
                return string.Empty;
            }

            var targetGallery = favoritesInfo.Galleries
                .Where(x => x.IsSystem && string.CompareOrdinal(x.Name, "Default") == 0)
                .FirstOrDefault();

            var currentServicesUrls = (historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads);

            if (currentServicesUrls.ServiceStatusCode != ServiceStatusCode.Ok || targetGallery == null)
            {
                return null;
            }

            var postDictionary = historyKind == HistoryKind.Favorite
                ? FavoritedPosts
                : DownloadedPosts;

            // Grouping comes from the same method ApplyCheckResult uses later, so the request
            // order and the bit order match.
            var postGroups = GetGroupedForCheck(idis);

            var req = new CheckIfFavoriteRequest()
            {
                GalleryId = targetGallery.GalleryId,
                OwnerId = targetGallery.OwnerId,
                PostsGroups = postGroups
            };

            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri((historyKind == HistoryKind.Favorite ? userInfo.ServicesUrls.Favorites : userInfo.ServicesUrls.Downloads).Url + "/check-if-present"), req, JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<string>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        ApplyCheckResult(postGroups, response.Result);

                        return response.Result;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Yields the eight bits of a byte from most to least significant. For example, 5
        /// (00000101) gives five false values, then true, false, true.
        /// </summary>
        private static IEnumerable<bool> GetBits(byte b)
        {
            for (int i = 7; i >= 0; i--)
            {
                yield return ((b >> i) % 2 == 0 ? 0 : 1) == 1;
            }
        }

        internal Task<string> CheckIfAreFavorites(IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis, string cache = null)
        {
            return CheckIfAre(HistoryKind.Favorite, idis, cache);
        }

        /// <summary>
        /// Reapplies saved check results without network calls. The filtered items are split into
        /// consecutive ranges of RangeLength. Each range with a non-null CacheValue is regrouped
        /// and decoded on its own, and a null range is skipped but still advances the position. For
        /// example, (3, x), (2, null), (4, y) applies x to items 0 to 2 and y to items 5 to 8.
        /// </summary>
        internal void CheckIfAreFavoritesWithCache(IList<DalbeNia.Booru.Models.ImageDataItem> idis, IEnumerable<(int RangeLength, string CacheValue)> favoriteFlags)
        {
            if (idis == null || !idis.Any())
            {
                return;
            }

            // Uses the same filter as CheckIfAre, so the ranges line up with the results that
            // method produced.
            idis = idis.Where(x => x?.BooruProfile?.BooruAPIHandler?.CanFavorite == true).ToList();

            if (!idis.Any())
            {
                return;
            }

            var idx = 0;

            foreach (var favFlag in favoriteFlags)
            {
                // Stops once the position reaches the end of the list; any remaining flags are
                // ignored.
                if (idx >= idis.Count)
                {
                    return;
                }

                if (favFlag.CacheValue != null)
                {
                    ApplyCheckResult(GetGroupedForCheck(idis.Skip(idx).Take(favFlag.RangeLength)), favFlag.CacheValue);
                }

                idx += favFlag.RangeLength;
            }
        }

        /// <summary>
        /// Writes one gzip file per post under "fq" or "dq" in the State folder, named from the
        /// profile URL's host with dots turned into dashes, plus the post id; for example, host
        /// a.b.c and post 42 give "fq/a-b-c_42". A file is written only when ExistsAsync does not
        /// report Found, and any exception is swallowed.
        /// </summary>
        private async Task QueueForSubmissionAsync(HistoryKind historyKind, IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis)
        {
            try
            {
                var dir = historyKind == HistoryKind.Favorite ? "fq" : "dq";

                foreach (var idi in idis)
                {
                    var filename = dir + "/" + new Uri(idi.BooruProfile.URL).Host.Replace(".", "-") + "_" + idi.PostId;

                    var presence = await SettingsManager.ExistsAsync(AppFolder.State, filename);

                    if (presence != FilePresence.Found)
                    {
                        await SettingsManager.TrySavingJson(idi, AppFolder.State, filename, CompressionAlgorithm.GZipFast);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the same file names that QueueForSubmissionAsync builds. Errors are swallowed,
        /// so a failed delete leaves the item queued.
        /// </summary>
        private async Task DequeueForSubmissionAsync(HistoryKind historyKind, IEnumerable<DalbeNia.Booru.Models.ImageDataItem> idis)
        {
            try
            {
                var dir = historyKind == HistoryKind.Favorite ? "fq" : "dq";

                foreach (var idi in idis)
                {
                    var filename = dir + "/" + new Uri(idi.BooruProfile.URL).Host.Replace(".", "-") + "_" + idi.PostId;

                    await SettingsManager.ForceDeleteAsync(AppFolder.State, filename);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resends the queued items from "fq" and then "dq" through the normal add paths, which
        /// delete each file on success. One counter spans both queues, so at most four posts go out
        /// per call, favorites first: with 3 favorites and 5 downloads, all 3 favorites and 1
        /// download are sent. Any exception ends the call silently.
        /// </summary>
        internal async Task SubmitQueuedItemsAsync()
        {
            try
            {
                var submittedItems = 0;

                var fqs = await FileManager.ReadObjectsFromJSONFolderAsync<DalbeNia.Booru.Models.ImageDataItem>(AppFolder.State, "fq", CompressionAlgorithm.GZipFast).ConfigureAwait(false);

                var fqIdis = fqs.Select(x => x.Item2);

                DownloadManager.SetOptimalBooruProfileForView(fqIdis);

                foreach (var idi in fqIdis)
                {
                    // The counter still rises for items past the limit, so once it passes four, no
                    // download is sent either.
                    if (++submittedItems <= 4)
                    {
                        await AddPostToFavoritesAsync(idi);
                    }
                }

                var dqs = await FileManager.ReadObjectsFromJSONFolderAsync<DalbeNia.Booru.Models.ImageDataItem>(AppFolder.State, "dq", CompressionAlgorithm.GZipFast).ConfigureAwait(false);

                var dqIdis = dqs.Select(x => x.Item2);

                DownloadManager.SetOptimalBooruProfileForView(dqIdis);

                foreach (var idi in dqIdis)
                {
                    if (++submittedItems <= 4)
                    {
                        await AddPostToDownloadsHistoryAsync(idi);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal async Task<bool> GetGalleriesInfo()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return false;
            }

            // Without a galleries service URL there is nothing to ask, and callers treat false as
            // unavailable.
            if (userInfo.ServicesUrls.Galleries.Url == null)
            {
                return false;
            }

            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(userInfo.ServicesUrls.Galleries.Url + "/short-info"), JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<FavoritesInfoResponse>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The result is kept until the account changes and read by every favorite
                        // and download call; it is only fetched again while it is null.
                        favoritesInfo = response.Result;

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A fresh login discards everything from the previous account before loading; a restored
        /// session keeps the cached state and only reloads user info.
        /// </summary>
        private async Task OnLoggedIn()
        {
            await ClearUserInfo().ConfigureAwait(false);

            await LoadUserInfo().ConfigureAwait(false);
        }

        private async Task OnRestoredSession()
        {
            await LoadUserInfo().ConfigureAwait(false);
        }

        private async Task OnLoggedOut()
        {
            await ClearUserInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// Subscribes to the auth manager's events and builds the trackers, so the sync methods
        /// never find them null.
        /// </summary>
        internal ApiService(IAuthenticatedServiceAppInfo appInfo, IDynamicUserAgentNetAppInfo dynamicUserAgentAppInfo, AuthManager authManager)
        {
            _appInfo = appInfo;
            _dynamicUserAgentAppInfo = dynamicUserAgentAppInfo;
            _authManager = authManager;

            _authManager.LoggedIn += OnLoggedIn;
            _authManager.RestoredSession += OnRestoredSession;
            _authManager.LoggedOut += OnLoggedOut;

            ResetTrackers();
        }

        /// <summary>
        /// Base of the settings, sync-settings, user and device endpoints; favorites, downloads and
        /// galleries use URLs from the user info instead.
        /// </summary>
        private string ApiUrl => _appInfo.ApiUrl + "/booru-nav";

        /// <summary>
        /// Applies the copy cached in "___usi" first, then asks the server. GetUserShortInfo
        /// applies and saves the fresh copy itself, so its return value is not used here.
        /// </summary>
        private async Task LoadUserInfo()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return;
            }

            var cachedUserInfoPresence = await SettingsManager.ExistsAsync("___usi").ConfigureAwait(false);

            if (cachedUserInfoPresence != FilePresence.NotFound)
            {
                var cachedUserInfo = await SettingsManager.TryLoadingJson<UserInfoResponse>("___usi", cachedUserInfoPresence, CompressionAlgorithm.GZip).ConfigureAwait(false);

                // The cached copy is always treated as a standard user; the server call afterwards
                // replaces it when it succeeds. A copy that fails to load is skipped.
                if (cachedUserInfo != null)
                {
                    cachedUserInfo.Kind = UserKind.Standard;

                    await ApplyUserInfo(cachedUserInfo).ConfigureAwait(false);
                }
            }

            var apiUserInfo = await GetUserShortInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// Saves non-null info to "___usi", publishes it through the observable UserInfo property
        /// and then refreshes the user agent. A null value is published but not saved.
        /// </summary>
        private async Task ApplyUserInfo(UserInfoResponse userInfo)
        {
            if (userInfo != null)
            {
                await SaveUserInfo(userInfo).ConfigureAwait(false);
            }

            UserInfo = userInfo;

            _dynamicUserAgentAppInfo.UpdateUserAgent();
        }

        private static Task SaveUserInfo(UserInfoResponse userInfo)
        {
            return SettingsManager.TrySavingJson(userInfo, "___usi", CompressionAlgorithm.GZip);
        }

        /// <summary>
        /// Resets account-bound state: in-memory user and gallery info, stored sync flags, settings
        /// timestamp files, trackers, cached user info, favorites state and both submission queues.
        /// </summary>
        private async Task ClearUserInfo()
        {
            UserInfo = new UserInfoResponse();
            favoritesInfo = null;

            await SettingsManager.ForceDeleteAsync("___ss").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___cst").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___pst").ConfigureAwait(false);
            await SettingsManager.ForceDeleteAsync("___dst").ConfigureAwait(false);
            // Trackers are rebuilt after their timestamp files are deleted, so the new trackers
            // start without a timestamp and take the first-time path on the next pull.
            ResetTrackers();

            await SettingsManager.ForceDeleteAsync("___usi").ConfigureAwait(false);

            ClearState();

            _dynamicUserAgentAppInfo.UpdateUserAgent();

            // Deletes both queue folders, so posts that were never submitted are not sent under
            // the next account.
            await SettingsManager.ForceDeleteAsync(AppFolder.State, "fq");
            await SettingsManager.ForceDeleteAsync(AppFolder.State, "dq");
        }

        /// <summary>
        /// On OK, it applies and returns the server's user info. If PermissionsChanged is set and
        /// no renewal has been tried yet, it first renews the app token and repeats the call once.
        /// Unauthorized logs out; any other status returns null and leaves user info as it was.
        /// </summary>
        private async Task<UserInfoResponse> GetUserShortInfo()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return null;
            }

            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/user/short-info"), JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<UserInfoResponse>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    switch (response.Status)
                    {
                        case System.Net.HttpStatusCode.OK:
                            {
                                if (!attemptedForcedTokenRenewal && response.Result.PermissionsChanged)
                                {
                                    attemptedForcedTokenRenewal = true;

                                    // The app token is renewed here, while the request itself uses
                                    // the session token.
                                    await _authManager.PermissionsChangedRenewCredentials(JwtTokenKind.App);

                                    return await GetUserShortInfo();
                                }

                                await ApplyUserInfo(response.Result).ConfigureAwait(false);

                                return response.Result;
                            }
                        case System.Net.HttpStatusCode.Unauthorized:
                            {
                                await _authManager.TryLoggingOut().ConfigureAwait(false);

                                break;
                            }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the sync flags, then pulls cloud and device settings as enabled, in that order and
        /// awaited, before setting InitializedSync.
        /// </summary>
        internal async Task InitializeSync()
        {
            await FetchSyncSettings().ConfigureAwait(false);

            if (syncSettingsCache.SyncAppSettings)
            {
                await PullSettingsAsync(CloudSettingsTracker).ConfigureAwait(false);
            }

            if (syncSettingsCache.SyncDeviceSettings)
            {
                await PullSettingsAsync(DeviceSettingsTracker).ConfigureAwait(false);
            }

            // These calls are not awaited. Through GetAccessToAsync, a call fetches favoritesInfo
            // when it is still null.
            GetAccessToFavoritesAsync().ConfigureAwait(false);
            GetAccessToDownloadsAsync().ConfigureAwait(false);

            InitializedSync = true;
        }

        /// <summary>
        /// Describes this Android device from platform settings: the Android ID as the key, the
        /// build brand and product as manufacturer and model, and the given name or else the global
        /// device name.
        /// </summary>
        private BooruNav.Models.ApiService.DeviceRegistrationRequest GetCurrentDeviceRegistrationRequest(string deviceName = null)
        {
            var details = new BooruNav.Models.ApiService.DeviceRegistrationRequest()
            {
                Key = Android.Provider.Settings.Secure.GetString(Xamarin.Essentials.Platform.AppContext.ContentResolver, Android.Provider.Settings.Secure.AndroidId),
                Manufacturer = Android.OS.Build.Brand,
                Model = Android.OS.Build.Product,
                OperatingSystemKind = "Android",
                Name = deviceName ?? Android.Provider.Settings.Global.GetString(Xamarin.Essentials.Platform.AppContext.ContentResolver, Android.Provider.Settings.Global.DeviceName),
                OperatingSystemName = Android.OS.Build.Display ?? "Android",
                OperatingSystemVersion = $"Android {Android.OS.Build.VERSION.SdkInt} ({Android.OS.Build.VERSION.Release})"
            };

            return details;
        }

        /// <summary>
        /// Registration uses an elevated token, unlike most calls here, which use the session
        /// token; the response is returned as is.
        /// </summary>
        internal async Task<IRestResponse<DeviceInformationId>> RegisterDeviceAsync(DeviceInformation deviceInfo)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new RestResponse<DeviceInformationId>() { Status = System.Net.HttpStatusCode.Unauthorized, Message = "NG" };
            }

            using (var request = _appInfo.PostAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/user/device"), deviceInfo, JwtTokenKind.Elevated))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<DeviceInformationId>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    return response;
                }
            }
        }

        internal async Task<RestResponse<DeviceInformation>> GetCurrentDeviceRegistrationAsync()
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new RestResponse<DeviceInformation>() { Status = System.Net.HttpStatusCode.Unauthorized, Message = "NG" };
            }

            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/user/device"), JwtTokenKind.Session))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<DeviceInformation>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The server response is returned without change.
                        var currDevInfo = GetCurrentDeviceRegistrationRequest();
                    }

                    return response;
                }
            }
        }

        /// <summary>
        /// Lists the registered devices with an elevated token, passing this device's key in the
        /// query, and labels each device by how close it is to this one. With
        /// addNewAndAnonymousDeviceOptions, the result becomes a picker list: this device as New
        /// first, the server devices ordered by MatchKind's numeric value, an anonymous entry if
        /// none came back, and a final "Do not sync" entry.
        /// </summary>
        internal async Task<RestResponse<IEnumerable<DeviceInformation>>> GetDevicesInformationAsync(bool forSetupDevice, bool addNewAndAnonymousDeviceOptions)
        {
            if (_appInfo.AuthenticationTypeSet == AuthenticationType.None)
            {
                return new RestResponse<IEnumerable<DeviceInformation>>() { Status = System.Net.HttpStatusCode.Unauthorized, Message = "NG" };
            }

            var currentDeviceInformation = GetCurrentDeviceRegistrationRequest();

            using (var request = _appInfo.GetAuthenticatedHttpRequestTo(new Uri(ApiUrl + "/user/devices?k=" + currentDeviceInformation.Key), JwtTokenKind.Elevated))
            {
                using (var response = await Web.ResolveRequestAsRestResponse<IEnumerable<DeviceInformation>>(_appInfo.HttpClient, request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        foreach (var d in response.Result)
                        {
                            // The checks run in order and the first match wins: the name
                            // "Anonymous device", then a key match, then the same manufacturer,
                            // model and OS kind ignoring case, then the same OS kind alone. A
                            // device that matches none keeps the MatchKind it arrived with.
                            if (d.Name == "Anonymous device")
                            {
                                d.MatchKind = DeviceMatchKind.Anonymous;
                            }
                            else if (d.IsMatchingKey)
                            {
                                d.MatchKind = DeviceMatchKind.Match;
                            }
                            else if (d.Manufacturer.ToLowerInvariant() == currentDeviceInformation.Manufacturer.ToLowerInvariant()
                                && d.Model.ToLowerInvariant() == currentDeviceInformation.Model.ToLowerInvariant()
                                && d.OperatingSystemKind.ToLowerInvariant() == currentDeviceInformation.OperatingSystemKind.ToLowerInvariant())
                            {
                                d.MatchKind = DeviceMatchKind.Similar;
                            }
                            else if (d.OperatingSystemKind.ToLowerInvariant() == currentDeviceInformation.OperatingSystemKind.ToLowerInvariant())
                            {
                                d.MatchKind = forSetupDevice ? DeviceMatchKind.SecondarySimilar : DeviceMatchKind.Other;
                            }
                        }

                        if (addNewAndAnonymousDeviceOptions)
                        {
                            var deviceList = new List<DeviceInformation>();

                            // DeviceRegistrationRequest fits in this list because it derives from
                            // DeviceInformation. SyncSettingsReduced is the bitwise complement of
                            // SettingsTarget.None.
                            deviceList.Add(new DeviceRegistrationRequest()
                            {
                                DeviceId = currentDeviceInformation.DeviceId,
                                HasPin = false,
                                IsMatchingKey = true,
                                Key = currentDeviceInformation.Key,
                                LastTimeSync = null,
                                Manufacturer = currentDeviceInformation.Manufacturer,
                                MatchKind = DeviceMatchKind.New,
                                Model = currentDeviceInformation.Model,
                                Name = currentDeviceInformation.Name,
                                OperatingSystemKind = currentDeviceInformation.OperatingSystemKind,
                                OperatingSystemName = currentDeviceInformation.OperatingSystemName,
                                OperatingSystemVersion = currentDeviceInformation.OperatingSystemVersion,
                                SyncSettingsReduced = ~SettingsTarget.None
                            });

                            // The server devices follow the New entry, sorted by the integer value
                            // of MatchKind.
                            deviceList.AddRange(response.Result.OrderBy(x => (int)x.MatchKind));

                            // Only one anonymous entry appears: the placeholder is added only when
                            // no server device is named "Anonymous device".
                            if (!deviceList.Any(x => x.Name == "Anonymous device"))
                            {
                                deviceList.Add(new DeviceRegistrationRequest()
                                {
                                    HasPin = false,
                                    IsMatchingKey = false,
                                    Key = "anonymous",
                                    LastTimeSync = null,
                                    Manufacturer = "Unknown",
                                    MatchKind = DeviceMatchKind.Anonymous,
                                    Model = "device",
                                    Name = "Anonymous device",
                                    OperatingSystemKind = "???",
                                    OperatingSystemName = "Unknown",
                                    OperatingSystemVersion = "OS",
                                    SyncSettingsReduced = ~SettingsTarget.None
                                });
                            }

                            // The "Do not sync" option always comes last, with DeviceId 0 and
                            // MatchKind None.
                            deviceList.Add(new DeviceInformation()
                            {
                                DeviceId = 0,
                                HasPin = false,
                                IsMatchingKey = false,
                                LastTimeSync = null,
                                Manufacturer = "",
                                MatchKind = DeviceMatchKind.None,
                                Model = "",
                                Name = "Do not sync",
                                OperatingSystemKind = "",
                                OperatingSystemName = "",
                                OperatingSystemVersion = ""
                            });

                            response.Result = deviceList;
                        }
                    }

                    return response;
                }
            }
        }
    }
}
