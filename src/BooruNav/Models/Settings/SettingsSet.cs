/*
 * Root object that ties the five settings groups together and exposes them to the tag identifier,
 * the super-safe filter and the booru client through explicit interface implementations. The
 * constructor and every group setter point the group's SettingsSet back-reference at this
 * instance, which the groups use to reach each other. Four groups are serialized; RuntimeSettings
 * is not, so its page and tags persist only through LocalSettings' pass-through properties.
 * Interface members read the selected profile on every call, so they follow profile changes
 * without extra wiring.
 */
using BooruNav.Services;
using DalbeNia.Booru.Interfaces;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Interfaces;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SettingsSet : ObservableObject, ITagIdentifierSettings, ISuperSafeFilterSettings, IBooruClientSettings
    {
        private CloudSettings cloudSettings = new CloudSettings();
        private DeviceSettings deviceSettings = new DeviceSettings();
        private LocalSettings localSettings = new LocalSettings();
        private RoamingSettings roamingSettings = new RoamingSettings();
        private RuntimeSettings runtimeSettings = new RuntimeSettings();

        [JsonProperty]
        public CloudSettings CloudSettings
        {
            get
            {
                return cloudSettings;
            }
            // The back-reference is assigned after SetProperty, so a group attached from JSON or
            // code can reach its siblings; null is stored as is, and interface members that read
            // through it would then throw.
            set
            {
                SetProperty(ref cloudSettings, value);
                if (cloudSettings != null)
                    cloudSettings.SettingsSet = this;
            }
        }
        [JsonProperty]
        public DeviceSettings DeviceSettings
        {
            get { return deviceSettings; }
            set
            {
                SetProperty(ref deviceSettings, value);
                if (deviceSettings != null)
                    deviceSettings.SettingsSet = this;
            }
        }

        [JsonProperty]
        public LocalSettings LocalSettings
        {
            get { return localSettings; }
            set
            {
                SetProperty(ref localSettings, value);
                if (localSettings != null)
                    localSettings.SettingsSet = this;
            }
        }

        [JsonProperty]
        public RoamingSettings RoamingSettings
        {
            get { return roamingSettings; }
            set
            {
                SetProperty(ref roamingSettings, value);
                if (roamingSettings != null)
                    roamingSettings.SettingsSet = this;
            }
        }

        [JsonIgnore]
        public RuntimeSettings RuntimeSettings
        {
            get { return runtimeSettings; }
            set
            {
                SetProperty(ref runtimeSettings, value);
                if (runtimeSettings != null)
                    runtimeSettings.SettingsSet = this;
            }
        }

        /// <summary>
        /// Field initializers create the default groups before this body runs, so linking them here
        /// makes a new set usable without assigning any group.
        /// </summary>
        public SettingsSet()
        {
            cloudSettings.SettingsSet = this;
            deviceSettings.SettingsSet = this;
            localSettings.SettingsSet = this;
            roamingSettings.SettingsSet = this;
            runtimeSettings.SettingsSet = this;
        }

        #region Interface implementations
        #region ITagIdentifierSettings implementation

        [JsonIgnore]
        bool ITagIdentifierSettings.IsEnabled => DeviceSettings.UseTagIdentifier;

        [JsonIgnore]
        bool ITagIdentifierSettings.IsAnyProfileSelected => LocalSettings.SelectedBooruProfileItem != null;

        /// <summary>
        /// Gives an empty string rather than null when no profile is selected.
        /// </summary>
        [JsonIgnore]
        string ITagIdentifierSettings.Fqdn => LocalSettings.SelectedBooruProfileItem?.FQDN ?? string.Empty;

        [JsonIgnore]
        bool ITagIdentifierSettings.SafeMode => SettingsManager.IsDefaultSafebooru(LocalSettings.SelectedBooruProfileItem);

        [JsonIgnore]
        string ITagIdentifierSettings.SpecificTBETag 
        { 
            get => LocalSettings.SelectedBooruProfileItem?.TagBundleETag ?? string.Empty;
            set
            {
                if (LocalSettings.SelectedBooruProfileItem != null)
                    LocalSettings.SelectedBooruProfileItem.TagBundleETag = value;
            }
        }

        [JsonIgnore]
        DateTime ITagIdentifierSettings.SpecificTBTimestamp
        {
            // The fallback is computed on each read as a week before the current time, so with no
            // profile selected the value is always in the past.
            get => LocalSettings.SelectedBooruProfileItem?.NextTagBundleCheckTime ?? DateTime.Now.AddDays(-7);
            set
            {
                if (LocalSettings.SelectedBooruProfileItem != null)
                    LocalSettings.SelectedBooruProfileItem.NextTagBundleCheckTime = value;
            }
        }

        [JsonIgnore]
        string ITagIdentifierSettings.DefaultTBETag 
        {
            // A null stored ETag reads as an empty string; the setter stores whatever it is given,
            // null included.
            get => LocalSettings.DefaultTBETag ?? string.Empty;
            set => LocalSettings.DefaultTBETag = value;
        }

        [JsonIgnore]
        DateTime ITagIdentifierSettings.DefaultTBTimestamp
        {
            get => LocalSettings.DefaultTBTimestamp;
            set => LocalSettings.DefaultTBTimestamp = value;
        }

        [JsonIgnore]
        string ITagIdentifierSettings.MacroTBETag
        {
            get => LocalSettings.MacroTBETag ?? string.Empty;
            set => LocalSettings.MacroTBETag = value;
        }

        [JsonIgnore]
        DateTime ITagIdentifierSettings.MacroTBTimestamp
        {
            get => LocalSettings.MacroTBTimestamp;
            set => LocalSettings.MacroTBTimestamp = value;
        }

        [JsonIgnore]
        IDictionary<string, string> ITagIdentifierSettings.AvailableTagsBundlesServers => State.NewsManager.AvailableTagsBundlesServers;
        [JsonIgnore]
        IDictionary<string, string> ITagIdentifierSettings.AvailableTagSuggestionsServers => State.NewsManager.AvailableTagsSuggestionsServers;

        /// <summary>
        /// Saves the whole set, not only the tag identifier's values.
        /// </summary>
        async Task ITagIdentifierSettings.SaveAsync()
        {
            await SettingsManager.SaveSettings(this);
        }

        [JsonIgnore]
        bool ITagIdentifierSettings.UseLocalTagSuggestions => DeviceSettings.UseLocalTagSuggestions;

        #endregion
        #region ISuperSafeFilterSettings implementation

        [JsonIgnore]
        bool ISuperSafeFilterSettings.IsEnabled
        {
            get
            {
                // Checks run in this order: the default Safebooru profile always counts as
                // filtered. A handler with a standard content filter counts as filtered unless the
                // Explicit flag is set, so Safe|Questionable gives true and Safe|Explicit gives
                // false. Super-safe and strengthened handlers count as filtered.
                try
                {
                    if (SettingsManager.IsDefaultSafebooru(LocalSettings.SelectedBooruProfileItem))
                        return true;
                    BooruProfile booruProfile = LocalSettings.SelectedBooruProfileItem;
                    if(booruProfile.BooruAPIHandler is IStandardContentFilterableAPIHandler api)
                    {
                        if (api.ContentFilter.HasFlag(StandardContentFilter.Explicit))
                            return false;
                        else
                            return true;
                    }
                    else if (booruProfile.BooruAPIHandler is ISuperSafeFilteredAPIHandler || booruProfile.BooruAPIHandler is IStrengthenedFilteringAPIHandler)
                        return true;
                }
                catch (Exception e)
                { }
                // Reached for any other handler kind and after any exception; with no profile
                // selected, the BooruAPIHandler access throws and ends here as false, unless the
                // Safebooru check already returned true.
                return false;
            }
        }

        string ISuperSafeFilterSettings.Fqdn => LocalSettings.SelectedBooruProfileItem?.FQDN ?? string.Empty;

        /// <summary>
        /// The null-conditional chain gives null when no profile is selected.
        /// </summary>
        SuperSafeFilterDataDefinition ISuperSafeFilterSettings.SSFD => this?.LocalSettings?.SelectedBooruProfileItem?.SSFD;

        #endregion
        #region IBooruClientSettings implementation

        bool IBooruClientSettings.UseATagForContentFiltering => DeviceSettings.UseATagForContentFiltering;

        bool IBooruClientSettings.FilterBlacklistsLocally => CloudSettings.FilterBlacklistsLocally;

        /// <summary>
        /// Returns the live runtime collection, so the client sees the same tags and changes the
        /// same tags.
        /// </summary>
        IList<TagReference> IBooruClientSettings.Tags => RuntimeSettings.Tags;
        StandardContentFilter IBooruClientSettings.ContentFilter 
        { 
            // Reads and writes both go to the shared booru settings inside CloudSettings rather
            // than to the selected profile.
            get => CloudSettings.SharedBoorusSettings.ContentFilter; 
            set => CloudSettings.SharedBoorusSettings.ContentFilter = value; 
        }

        #endregion
        #endregion

    }
}
