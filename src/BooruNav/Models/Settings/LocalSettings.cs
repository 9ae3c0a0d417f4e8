/*
 * Stores per-installation values: tag-bundle timestamps and ETags, the selected profile index,
 * and, through pass-through properties, the runtime start page and tags, which SettingsSet does
 * not serialize itself. A JsonProperty without a name uses the property name as its key.
 */
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.Settings;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BooruNav.Models.Settings
{
    [Android.Runtime.Register("boorunav.Models.Settings.LocalSettings")]
    [JsonObject(MemberSerialization.OptIn)]
    public class LocalSettings : StorableSettings
    {
        /// <summary>
        /// The initializer runs at construction, so with no stored value the timestamp is the
        /// creation time T minus 7 days; MacroTBTimestamp works the same way.
        /// </summary>
        [JsonProperty("DTBTS")]
        internal DateTime DefaultTBTimestamp { get; set; } = DateTime.Now.AddDays(-7);

        [JsonProperty("DTBET")]
        internal string DefaultTBETag { get; set; } = string.Empty;

        [JsonProperty("MTBTS")]
        internal DateTime MacroTBTimestamp { get; set; } = DateTime.Now.AddDays(-7);

        [JsonProperty("MTBET")]
        internal string MacroTBETag { get; set; } = string.Empty;

        [JsonProperty]
        public int StartFromPage
        {
            get { return SettingsSet.RuntimeSettings.StartFromPage; }
            set
            {
                SettingsSet.RuntimeSettings.StartFromPage = value;
            }
        }
        [JsonProperty]
        public string[] Tags
        {
            get { return SettingsSet.RuntimeSettings.Tags.Select(t => t.CompositeText).ToArray(); }
            set
            {
                // Appends references that carry only composite text to the existing runtime
                // collection without clearing it; a null array throws inside Select.
                TagReference[] newData = value.Select(t => new TagReference { CompositeText = t }).ToArray();
                foreach (TagReference t in newData)
                {
                    SettingsSet.RuntimeSettings.Tags.Add(t);
                }
            }
        }

        private int selectedBooruProfileIndex;

        [JsonProperty]
        public int SelectedBooruProfileIndex
        {
            get
            {
                // An out-of-range index is reset to 0 and kept on read: with 3 profiles, index 5
                // reads as 0. With an empty list it still reads 0 while SelectedBooruProfileItem
                // is null.
                if (selectedBooruProfileIndex < 0 || selectedBooruProfileIndex >= SettingsSet.CloudSettings.BooruProfiles.Count)
                    selectedBooruProfileIndex = 0;
                return selectedBooruProfileIndex;
            }
            set
            {
                if (SetProperty(ref selectedBooruProfileIndex, value))
                    OnPropertyChanged(nameof(SelectedBooruProfileItem));
            }
        }

        public BooruProfile SelectedBooruProfileItem
        {
            get
            {
                if (selectedBooruProfileIndex < 0 || selectedBooruProfileIndex >= SettingsSet.CloudSettings.BooruProfiles.Count)
                    return null;
                return SettingsSet.CloudSettings.BooruProfiles[selectedBooruProfileIndex];
            }
            set
            {
                // IndexOf gives -1 for null or a profile not in the list, so the item then reads
                // null and the index getter later resets to 0.
                if (SetProperty(ref selectedBooruProfileIndex, SettingsSet.CloudSettings.BooruProfiles.IndexOf(value)))
                    OnPropertyChanged(nameof(SelectedBooruProfileIndex));
            }
        }

        [JsonProperty]
        public bool SuperHeavyDataConsumptionMode { get; set; }
    }
}
