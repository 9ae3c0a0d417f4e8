/*
 * Layout settings for the thumbnail grid: column and row counts, size ratio, outer margins and
 * spacing, plus the margin, scaling and sizing strategies. Each is stored under a short uppercase
 * key.
 */
using Newtonsoft.Json;
using BooruNav.Models.ApiService;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptOut)]
    class ThumbnailGridSettings
    {
        [JsonProperty("MM")]
        internal ThumbnailMarginStrategy MarginStrategy { get; set; } = ThumbnailMarginStrategy.Between;
        [JsonProperty("SCM")]
        internal ThumbnailScalingStrategy ScalingStrategy { get; set; }
        [JsonProperty("SZM")]
        internal ThumbnailSizingStrategy SizingStrategy { get; set; }
        [JsonProperty("X")]
        internal int Columns { get; set; }
        [JsonProperty("Y")]
        internal int Rows { get; set; }
        /// <summary>
        /// Defaults to 0.7 when the saved settings carry no ratio.
        /// </summary>
        [JsonProperty("R")]
        internal double Ratio { get; set; } = 0.7;
        [JsonProperty("MT")]
        internal int MarginTop { get; set; }
        [JsonProperty("ML")]
        internal int MarginLeft { get; set; }
        [JsonProperty("MB")]
        internal int MarginBottom { get; set; }
        [JsonProperty("MR")]
        internal int MarginRight { get; set; }
        [JsonProperty("MBC")]
        internal int MarginBetweenColumns { get; set; }
        [JsonProperty("MBR")]
        internal int MarginBetweenRows { get; set; }
        [JsonProperty("MBI")]
        internal int MarginBetweenItems { get; set; }

        /// <summary>
        /// On only when thumbnails are not scaled and have no gap between them.
        /// </summary>
        [JsonIgnore]
        internal bool BackgroundHighlight { get { return this.ScalingStrategy == ThumbnailScalingStrategy.None && this.MarginBetweenItems == 0; } }
    }
}
