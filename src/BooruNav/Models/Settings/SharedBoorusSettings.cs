using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using Newtonsoft.Json;
using System;

namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Rating filter shared by the sites; also acts as a content-filterable handler so the safe
    /// filter can test it.
    /// </summary>
    [Android.Runtime.Register("boorunav.Models.Settings.SharedBoorusSettings")]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]   
    public class SharedBoorusSettings : StorableSettings, IStandardContentFilterableAPIHandler
    {
        private StandardContentFilter contentFilter = StandardContentFilter.Safe;

        /// <summary>
        /// Starts as Safe; stored under "cf", with the old "ContentFilter" key still read.
        /// </summary>
        [JsonProperty("cf")]
        public StandardContentFilter ContentFilter
        {
            get { return contentFilter; }
            set { SetProperty(ref contentFilter, value); }
        }

        [Obsolete]
        [JsonProperty("ContentFilter")]
        public StandardContentFilter ContentFilterEX { set { ContentFilter = value; } }
    }
}
