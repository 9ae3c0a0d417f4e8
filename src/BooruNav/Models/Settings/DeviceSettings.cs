/*
 * Holds the stored per-device preferences. Json.NET runs in opt-in mode, so only members marked
 * JsonProperty are read or written. Each stored preference uses a short key, and many have a
 * write-only twin under the long key that forwards into the same property, so either key loads the
 * value but saving writes only the short one. JsonIgnore members and the unmarked
 * UseColorNavigationBar get their in-code defaults back on every load.
 * CurrentThumbnailGridSettings picks a grid layout from purchase state and screen orientation,
 * reading through the owning SettingsSet.
 */
using System;
using BooruNav.Services;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [Android.Runtime.Register("boorunav.Models.Settings.DeviceSettings")]
    [JsonObject(MemberSerialization.OptIn)]
    public class DeviceSettings : StorableSettings
    {

        /// <summary>
        /// Set-only, so Json.NET can read the long key but never writes it back; if a document
        /// holds both keys, whichever is read last wins, because both setters write
        /// UseATagForContentFiltering.
        /// </summary>
        [Obsolete]
        [JsonProperty("UseATagForContentFiltering")]
        public bool UseATagForContentFilteringEX { set { UseATagForContentFiltering = value; } }



        /// <summary>
        /// Fixed at true and left out of JSON; SettingsSet exposes it as the tag identifier's
        /// IsEnabled, so stored settings cannot switch the identifier off.
        /// </summary>
        [JsonIgnore]
        public bool UseTagIdentifier => true;

        [JsonProperty("uatfcf")]
        public bool UseATagForContentFiltering { get; set; } = true;



        [Obsolete]
        [JsonProperty("UseTagsHistory")]
        public bool UseTagsHistoryEX { set { UseTagsHistory = value; } }

        [JsonProperty("uth")]
        public bool UseTagsHistory { get; set; } = true;



        [Obsolete]
        [JsonProperty("MaxParallelDownloads")]
        public int MaxParallelDownloadsEX { set { MaxParallelDownloads = value; } }

        /// <summary>
        /// No bounds are checked here; any stored integer, zero or negative included, loads as is.
        /// </summary>
        [JsonProperty("mpd")]
        public int MaxParallelDownloads { get; set; } = 4;



        [Obsolete]
        [JsonProperty("ImageQualityMode")]
        public ImageQualityMode ImageQualityModeEX { set { ImageQualityMode = value; } }

        /// <summary>
        /// Internal members are still serialized because JsonProperty names them explicitly.
        /// </summary>
        [JsonProperty("iqm")]
        internal ImageQualityMode ImageQualityMode { get; set; } = ImageQualityMode.Balanced;

        [Obsolete]
        [JsonProperty("BandwidthLevel")]
        public BandwidthLevel BandwidthLevelEX { set { BandwidthLevel = value; } }

        [JsonProperty("bl")]
        public BandwidthLevel BandwidthLevel { get; set; } = BandwidthLevel.Good;



        [Obsolete]
        [JsonProperty("LatencyLevel")]
        public LatencyLevel LatencyLevelEX { set { LatencyLevel = value; } }

        [JsonProperty("ll")]
        public LatencyLevel LatencyLevel { get; set; } = LatencyLevel.Good;



        /// <summary>
        /// Ignored by JSON, so ZoomStrategy returns to Average after each load; MarginsOnZoomFactor
        /// below behaves the same way with 0.25.
        /// </summary>
        [JsonIgnore]
        public ZoomStrategy ZoomStrategy { get; set; } = ZoomStrategy.Average;

        [Obsolete]
        [JsonProperty("CreateMarginsOnZoom")]
        public bool CreateMarginsOnZoomEX { set { CreateMarginsOnZoom = value; } }

        [JsonProperty("cmoz")]
        public bool CreateMarginsOnZoom { get; set; } = true;

        [JsonIgnore]
        public double MarginsOnZoomFactor { get; set; } = 0.25;



        [Obsolete]
        [JsonProperty("DefaultZoomFactor")]
        public double DefaultZoomFactorEX { set { DefaultZoomFactor = value; } }

        [JsonProperty("dzf")]
        public double DefaultZoomFactor { get; set; } = 1.2;

        /// <summary>
        /// No initializer, so it defaults to false, unlike most flags here.
        /// </summary>
        [JsonProperty("izoe")]
        public bool IncreaseZoomOnEdges { get; set; }

        [Obsolete]
        [JsonProperty("IncreaseZoomOnEdges")]
        public bool IncreaseZoomOnEdgesEX { set { IncreaseZoomOnEdges = value; } }



        [Obsolete]
        [JsonProperty("UIScaleStrategy")]
        public UIScaleStrategy UIScaleStrategyEX { set { UIScaleStrategy = value; } }

        [JsonProperty("uss")]
        public UIScaleStrategy UIScaleStrategy { get; set; } = UIScaleStrategy.ScaleToScreenOrWindow;



        [Obsolete]
        [JsonProperty("CustomUIScaleFactor")]
        public double CustomUIScaleFactorEX { set { CustomUIScaleFactor = value; } }

        [JsonProperty("cusf")]
        public double CustomUIScaleFactor { get; set; } = 1;

        [Obsolete]
        [JsonProperty("ReduceSpeedRestrictions")]
        public bool ReduceSpeedRestrictionsEX { set { ReduceSpeedRestrictions = value; } }

        [JsonProperty("rsr")]
        public bool ReduceSpeedRestrictions { get; set; } = true;



        [Obsolete]
        [JsonProperty("StoragePath")]
        public string StoragePathEX { set { StoragePath = value; } }

        /// <summary>
        /// Defaults to "/" until a stored path replaces it; nothing here checks that the path
        /// exists.
        /// </summary>
        [JsonProperty("stp")]
        public string StoragePath { get; set; } = "/";

        /// <summary>
        /// Constant true and not stored, like UseTagIdentifier.
        /// </summary>
        [JsonIgnore]
        public bool AlwaysDisplayTopBarBackArrow => true;



        [Obsolete]
        [JsonProperty("LoadContentFromLocalIfAvailable")]
        public bool LoadContentFromLocalIfAvailableEX { set { LoadContentFromLocalIfAvailable = value; } }

        [JsonProperty("lcflia")]
        public bool LoadContentFromLocalIfAvailable { get; set; } = true;

        [JsonProperty("ucfip")]
        public bool UseCachingForImprovingPerformance { get; set; } = true;

        [Obsolete]
        [JsonProperty("UseCachingForImprovingPerformance")]
        public bool UseCachingForImprovingPerformanceEX { set { UseCachingForImprovingPerformance = value; } }



        /// <summary>
        /// Each grid layout starts as its own fresh instance, so the layouts never share defaults;
        /// CurrentThumbnailGridSettings chooses only among the landscape, portrait and dynamic
        /// ones, not the split-window one.
        /// </summary>
        [JsonProperty("VTGS")]
        internal ThumbnailGridSettings VerticalThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();



        [JsonProperty("HTGS")]
        internal ThumbnailGridSettings HorizontalThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();


        [JsonProperty("SWTGS")]
        internal ThumbnailGridSettings SplitWindowThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();


        [JsonProperty("DTGS")]
        internal ThumbnailGridSettings DynamicThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();


        /// <summary>
        /// Private and unmarked, so it is never serialized; changes to it last only as long as this
        /// object.
        /// </summary>
        private ThumbnailGridSettings DefaultThumbnailGridSettings = new ThumbnailGridSettings();

        /// <summary>
        /// Computed on every read, so it follows orientation changes without any caching.
        /// </summary>
        [JsonIgnore]
        internal ThumbnailGridSettings CurrentThumbnailGridSettings
        {
            get
            {
                // Without the ad-free purchase every orientation shares
                // DefaultThumbnailGridSettings, so the stored per-orientation layouts apply only
                // once IsAdFree is true.
                if (State.IAPManager.IsAdFree)
                {
                    // Reads through SettingsSet.DeviceSettings rather than this instance, so the
                    // back-reference that SettingsSet assigns must be in place before this getter
                    // runs.
                    switch (State.Screen.Orientation)
                    {
                        case DalbeNia.Emvvm.Enums.ScreenOrientation.Landscape:
                            return SettingsSet.DeviceSettings.HorizontalThumbnailGridSettings;
                        case DalbeNia.Emvvm.Enums.ScreenOrientation.Portrait:
                            return SettingsSet.DeviceSettings.VerticalThumbnailGridSettings;
                        // Unknown and any other orientation value fall back to the dynamic layout.
                        case DalbeNia.Emvvm.Enums.ScreenOrientation.Unknown:
                        default:
                            return SettingsSet.DeviceSettings.DynamicThumbnailGridSettings;
                    }
                }
                else
                {
                    return DefaultThumbnailGridSettings;
                }
            }
        }

        /// <summary>
        /// No default, so it stays null until a token is stored.
        /// </summary>
        [JsonProperty("st")]
        internal string StorageToken { get; set; }

        /// <summary>
        /// Nullable, so besides true and false it keeps a third state, null, when no preference is
        /// stored.
        /// </summary>
        [JsonProperty("srsp")]
        internal bool? ShouldRestoreStatePreference { get; set; }

        [JsonProperty("ups")]
        public bool UsePagingSlider { get; set; } = true;

        [JsonProperty("pspo")]
        public int PagingSliderPageOffset { get; set; } = 200;

        [JsonProperty("sss")]
        internal bool ShouldSaveState { get; set; } = true;

        /// <summary>
        /// No initializer, so it starts at 0; ShowPaginatorResolution and ShowPaginatorDate
        /// likewise start false.
        /// </summary>
        [JsonProperty("po")]
        internal int PaginatorOffset { get; set; }

        [JsonProperty("spr")]
        internal bool ShowPaginatorResolution { get; set; }

        [JsonProperty("spd")]
        internal bool ShowPaginatorDate { get; set; }


        [JsonProperty("sp")]
        internal bool ShowPaginator { get; set; } = true;

        /// <summary>
        /// No initializer, so the enum's zero member applies when nothing is stored.
        /// </summary>
        [JsonProperty("stk")]
        internal ThemeKind SelectedThemeKind { get; set; }

        [JsonProperty("atode")]
        internal bool AllowThemeOverrideDuringEvents { get; set; } = true;


        [JsonProperty("apv")]
        public bool AutoPlayVideos { get; set; } = true;


        [JsonProperty("sdb")]
        internal bool ShowDownloadButton { get; set; } = true;

        [JsonProperty("sfb")]
        internal bool ShowFavoriteButton { get; set; } = true;

        [JsonProperty("im")]
        internal bool IsMuted { get; set; }

        /// <summary>
        /// Starts at 1; nothing here clamps it, so any stored double is accepted.
        /// </summary>
        [JsonProperty("vvl")]
        internal double VideoVolumeLevel { get; set; } = 1;

        [JsonProperty("ults")]
        public bool UseLocalTagSuggestions { get; set; } = false;

        [JsonProperty("usts")]
        public bool UseSiteTagsAutocompleteIfPossible { get; set; } = true;

        [JsonProperty("uats")]
        public bool UseAlternativeTagsAutocompleteIfPossible { get; set; } = true;

        [JsonProperty("ucsb")]
        public bool UseColorStatusBar { get; set; } = true;

        /// <summary>
        /// It has no JsonProperty, so under opt-in serialization it is never saved and reads false
        /// after every load.
        /// </summary>
        public bool UseColorNavigationBar { get; set; } = false;
    }
}
