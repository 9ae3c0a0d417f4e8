/*
 * Persists the tags a user has entered, each with its type, usage count and last-use time, as a
 * StorableSettings object for Json.NET.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using DalbeNia.Booru.Enums;
using BooruNav.Models.Settings;
using Newtonsoft.Json;

namespace BooruNav.Models.TagsHistory
{
    [JsonObject(MemberSerialization.OptIn)]
	internal class TagRecord
	{
        [JsonProperty] internal string Text;
        [JsonProperty] internal TagType TagType;
        [JsonProperty] internal int UsageCount;
        [JsonProperty] internal DateTime LastTimeUsed;
	}

	[Register("boorunav.Models.TagsHistory.TagsHistory")]
	[JsonObject(MemberSerialization.OptIn)]
	internal class TagsHistory : StorableSettings
	{
		/// <summary>
		/// Starts empty, so JSON lacking this member gives an empty list rather than null.
		/// </summary>
		[JsonProperty] internal List<TagRecord> TagRecords { get; set; } = new List<TagRecord>();
    }
}
