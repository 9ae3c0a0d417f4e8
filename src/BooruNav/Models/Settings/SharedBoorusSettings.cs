/*
 * Holds the content filter shared across booru profiles, stored under "cf" with a write-only twin
 * for the long key. It implements the standard filterable handler interface, so it can be treated
 * like a handler. GetRatingTag turns the flags into a search tag: one rating gives that rating,
 * and two ratings exclude the third, so Safe|Questionable gives "-rating:explicit". All three
 * ratings, or none, give null.
 */
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.Settings
{
    [Android.Runtime.Register("boorunav.Models.Settings.SharedBoorusSettings")]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]   
    public class SharedBoorusSettings : StorableSettings, IStandardContentFilterableAPIHandler
    {
        /// <summary>
        /// Defaults to Safe only.
        /// </summary>
        private StandardContentFilter contentFilter = StandardContentFilter.Safe;

        [JsonProperty("cf")]
        public StandardContentFilter ContentFilter
        {
            get { return contentFilter; }
            set { SetProperty(ref contentFilter, value); }
        }

        [Obsolete]
        [JsonProperty("ContentFilter")]
        public StandardContentFilter ContentFilterEX { set { ContentFilter = value; } }

        /// <summary>
        /// The rating tag for the shared filter, in the same form as the e621 handler's; null when
        /// all ratings or none are selected.
        /// </summary>
        public string GetRatingTag() => ContentFilter switch
        {
            StandardContentFilter.Safe => "rating:safe",
            StandardContentFilter.Questionable => "rating:questionable",
            StandardContentFilter.Explicit => "rating:explicit",
            StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
            StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
            StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
            _ => null
        };
    }
}
