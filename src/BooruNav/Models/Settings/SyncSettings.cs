/*
 * User choice of which data areas to sync. It converts both ways between separate flags and the
 * packed SettingsTarget value. Downloads and tags history are always on, so every packed value
 * includes them.
 */
using Newtonsoft.Json;
using BooruNav.Models.ApiService;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptOut)]
    class SyncSettings
    {
        [JsonProperty("as")]
        internal bool SyncAppSettings { get; set; }

        [JsonProperty("ds")]
        internal bool SyncDeviceSettings { get; set; }

        [JsonProperty("fp")]
        internal bool SyncFavoritePosts { get; set; }

        /// <summary>
        /// The getter is fixed at true and the setter discards its value, so JSON input or the
        /// constructor cannot turn these two off.
        /// </summary>
        [JsonProperty("dh")]
        internal bool SyncDownloadsHistory { get => true; set {} }
        [JsonProperty("th")]
        internal bool SyncTagsHistory { get => true; set {} }

        public SyncSettings() {}

        /// <summary>
        /// Unpacks each flag into its bool. Only the first three take effect, because the last two
        /// setters ignore what they are given.
        /// </summary>
        internal SyncSettings(SettingsTarget syncSettingsReduced)
        {
            SyncAppSettings = syncSettingsReduced.HasFlag(SettingsTarget.Cloud);
            SyncDeviceSettings = syncSettingsReduced.HasFlag(SettingsTarget.Device);
            SyncFavoritePosts = syncSettingsReduced.HasFlag(SettingsTarget.Favorites);
            SyncDownloadsHistory = syncSettingsReduced.HasFlag(SettingsTarget.Downloads);
            SyncTagsHistory = syncSettingsReduced.HasFlag(SettingsTarget.Tags);
        }

        /// <summary>
        /// Packs the bools into flags. Cloud alone gives Cloud, Downloads and Tags, because the
        /// last two are always true.
        /// </summary>
        internal SettingsTarget ToSyncSettingsReduced()
        {
            return
                (SyncAppSettings ? SettingsTarget.Cloud : 0) |
                (SyncDeviceSettings ? SettingsTarget.Device : 0) |
                (SyncFavoritePosts ? SettingsTarget.Favorites : 0) |
                (SyncDownloadsHistory ? SettingsTarget.Downloads : 0) |
                (SyncTagsHistory ? SettingsTarget.Tags : 0);
        }

        /// <summary>
        /// Copies by packing to flags and unpacking again, which carries all five values over.
        /// </summary>
        internal SyncSettings Clone()
        {
            return new SyncSettings(ToSyncSettingsReduced());
        }
    }
}
