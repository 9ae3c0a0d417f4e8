/*
 * Stores synced preferences: booru profiles, shared booru settings, read markers for info and
 * news, agreement state, and media and filtering switches. It extends StorableSettings and reports
 * 2 as its latest version. Json.NET writes each setting under a short key. Setter-only companion
 * properties take the same values from long-named keys; having no getter, they are read on load
 * but never written back.
 */
using System;
using System.Collections.ObjectModel;
using Android.Runtime;
using DalbeNia.BooruClient.Models.Settings;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [Register("boorunav.Models.Settings.CloudSettings")]
    [JsonObject(MemberSerialization.OptIn)]
    public class CloudSettings : StorableSettings
    {
        protected override int LatestVersion => 2;

        [JsonProperty("bp")] public ObservableCollection<BooruProfile> BooruProfiles { get => booruProfiles; set => SetProperty(ref booruProfiles, value); }
        [Obsolete]
        [JsonProperty("BooruProfiles")] public ObservableCollection<BooruProfile> BooruProfilesEX { set => SetProperty(ref booruProfiles, value, nameof(BooruProfilesEX)); }
        [JsonProperty("sbs")] public SharedBoorusSettings SharedBoorusSettings { get => sharedBoorusSettings; set => SetProperty(ref sharedBoorusSettings, value); }
        [Obsolete]
        [JsonProperty("SharedBoorusSettings")] public SharedBoorusSettings SharedBoorusSettingsEX { set => SetProperty(ref sharedBoorusSettings, value, nameof(SharedBoorusSettingsEX)); }

        /// <summary>
        /// When the key is absent, the info read marker defaults to 2, and the news read marker
        /// below defaults to -1.
        /// </summary>
        [JsonProperty("lir")] public int LatestInfoRead { get; set; } = 2;
        [Obsolete]
        [JsonProperty("LatestInfoRead")] public int LatestInfoReadEX { set { LatestInfoRead = value; } }
        [JsonProperty("lnr")] public int LatestNewsRead { get; set; } = -1;
        [Obsolete]
        [JsonProperty("LatestNewsReadRead")] public int LatestNewsReadEX { set { LatestNewsRead = value; } }

        /// <summary>
        /// Defaults to the time the object is constructed; a saved value replaces it on load.
        /// </summary>
        [JsonProperty("uaso")] public DateTime UCGAgreementSignedOn { get; set; } = DateTime.Now;
        [Obsolete]
        [JsonProperty("UCGAgreementSignedOn")] public DateTime UCGAgreementSignedOnEX { set { UCGAgreementSignedOn = value; } }
        [JsonProperty("uahbs")] public bool UCGAgreementHasBeenSigned { get; set; } = false;
        [Obsolete]
        [JsonProperty("UCGAgreementHasBeenSigned")] public bool UCGAgreementHasBeenSignedEX { set { UCGAgreementHasBeenSigned = value; } }

        /// <summary>
        /// Still has a getter, so unlike the setter-only companions it keeps being written under
        /// gtbt.
        /// </summary>
        [Obsolete]
        [JsonProperty("gtbt")] public bool GroupTagsByType { get; set; } = true;

        [JsonProperty("avp")] public bool AutoPlayVideos { get; set; } = true;
        [JsonProperty("alv")] public bool AutoLoopVideos { get; set; } = true;
        [JsonProperty("fbl")] public bool FilterBlacklistsLocally { get; set; } = false;
        /// <summary>
        /// Not marked Obsolete, but like the other companions it has no getter and is only read.
        /// </summary>
        [JsonProperty("FilterBlacklistsLocally")] public bool FilterBlacklistsLocallyEX { set { FilterBlacklistsLocally = value; } }
        [JsonProperty("iuk")] public bool IgnoreUnsupportedContent { get; set; } = true;
        [JsonProperty("sib")] public bool ShareImagesOnBoorus { get; set; } = true;

        /// <summary>
        /// Initialized here so that a fresh instance, or JSON lacking both keys, gives an empty
        /// profile list and default shared settings rather than null.
        /// </summary>
        private ObservableCollection<BooruProfile> booruProfiles = new ObservableCollection<BooruProfile>();
        private SharedBoorusSettings sharedBoorusSettings = new SharedBoorusSettings();
    }
}
