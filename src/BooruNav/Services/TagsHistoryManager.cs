/*
 * Keeps a history of used tags for autocompletion: Initialize loads TagsHistory.json into
 * State.TagsHistory, lookups return records whose text starts with the typed input, usage counting
 * adds or updates records, and SaveTagsHistory writes them back. The Json string from the last
 * load or save is handed to SettingsManager.TrySaving and replaced by what it returns. Lookups,
 * counting and saving do nothing before Initialize completes or while UseTagsHistory is off.
 */
using Android.Hardware.Camera2;
using BooruNav.Models.TagsHistory;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Enums;
using DalbeNia.Models.Settings;
using DalbeNia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    static class TagsHistoryManager
    {
        private static string json;

        internal static string Json { get => json; set => json = value; }

        internal static bool initialized = false;

        internal static async Task Initialize()
        {
            var result = await SettingsManager.TryLoadingOrGetNew<TagsHistory>(
                AppFolder.Settings,
                "TagsHistory.json");

            State.TagsHistory = result.Object;
            Json = result.Json;
            
            initialized = true;
        }

        internal static ObservableCollection<TagRecord> GetTagRecordsForInput(string userInput, int limit)
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return new ObservableCollection<TagRecord>();

            // Input is trimmed and lowercased, matched by ordinal prefix, sorted by text and cut
            // to limit: " cat " matches "cat_ears" and "catgirl".
            userInput = userInput.Trim().ToLower();

            if (string.IsNullOrEmpty(userInput))
                return new ObservableCollection<TagRecord>();

            IEnumerable<TagRecord> tagIdentifiers = State.TagsHistory.TagRecords
                .Where(tr => tr.Text.StartsWith(userInput, StringComparison.Ordinal))
                .OrderBy(tr => tr.Text)
                .Take(limit);

            return new ObservableCollection<TagRecord>(tagIdentifiers);
        }

        internal static void AddToUsageCountOf(TagReference tagReference)
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return;

            var tagRecord = State.TagsHistory.TagRecords.Where(tr => string.Compare(tr.Text, tagReference.CompositeText) == 0).OrderBy(tr => tr.Text).FirstOrDefault();

            // An unknown tag is added with a usage count of 1 and the list is re-sorted by text; a
            // known one gets a new timestamp and a higher count.
            if (tagRecord == null)
            {
                State.TagsHistory.TagRecords.Add(new TagRecord()
                {
                    TagType = tagReference.Type,
                    Text = tagReference.CompositeText,
                    UsageCount = 1,
                    LastTimeUsed = DateTime.Now
                });
                State.TagsHistory.TagRecords.Sort((a, b) => string.Compare(a.Text, b.Text));
            }
            else
            {
                // The stored type is replaced only when the incoming type has flags other than
                // Aliased, so a merely Aliased reference keeps the earlier type.
                if ((tagReference.Type & ~TagType.Aliased) != 0)
                    tagRecord.TagType = tagReference.Type;

                tagRecord.LastTimeUsed = DateTime.Now;
                tagRecord.UsageCount++;
            }
        }

        internal static async Task SaveTagsHistory()
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return;

            Json = await SettingsManager.TrySaving<TagsHistory>(State.TagsHistory, Json, AppFolder.Settings, "TagsHistory.json", CompressionAlgorithm.None);
        }
        /// <summary>
        /// Orders records by Text through string.CompareTo, which is culture-sensitive.
        /// </summary>
        private class TagComparer : IComparer<TagRecord>
        {
            public int Compare(TagRecord a, TagRecord b)
            {
                return a.Text.CompareTo(b.Text);
            }
        }
    }
}
