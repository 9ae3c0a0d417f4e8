/*
 * Settings upload body. The settings travel as a raw JObject, and SettingsId is null when there is
 * no id to send.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class SettingsSyncRequest
    {
        [JsonProperty("i")]
        public long? SettingsId { get; set; }
        [JsonProperty("j")]
        public JObject Json { get; set; }
        [JsonProperty("g")]
        public bool Global { get; set; }
        [JsonProperty("t")]
        public SettingsTarget Target { get; set; }
        /// <summary>
        /// Same tick-based round trip as the response side: the ticks are stored as a UTC DateTime,
        /// and a null in either direction stays null.
        /// </summary>
        [JsonProperty("u")]
        public long? UpdatedAtTicks
        {
            set { UpdatedAt = value.HasValue ? new DateTime(value.Value, DateTimeKind.Utc) : null; }
            get { return UpdatedAt.HasValue ? UpdatedAt.Value.Ticks : null as long?; }
        }
        internal DateTime? UpdatedAt { get; set; }
    }
}
