/*
 * Settings payload returned by the server, with its body deserialized as T. Creation and update
 * times travel as tick counts and are exposed as UTC DateTimes.
 */
using System;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class SettingsResponse<T>
    {
        [JsonProperty("i")]
        public long SettingsId { get; set; }
        [JsonProperty("j")]
        public T Json { get; set; }
        [JsonProperty("g")]
        public bool Global { get; set; }
        /// <summary>
        /// Ticks from the wire become a UTC DateTime, and null stays null in both directions, so
        /// the value round-trips.
        /// </summary>
        [JsonProperty("c")]
        public long? CreatedAtTicks
        {
            set { CreatedAt = value.HasValue ? new DateTime(value.Value, DateTimeKind.Utc) : null; }
            get { return CreatedAt.HasValue ? CreatedAt.Value.Ticks : null as long?; }
        }
        [JsonIgnore]
        internal DateTime? CreatedAt { get; set; }
        [JsonProperty("u")]
        public long? UpdatedAtTicks
        {
            set { UpdatedAt = value.HasValue ? new DateTime(value.Value, DateTimeKind.Utc) : null; }
            get { return UpdatedAt.HasValue ? UpdatedAt.Value.Ticks : null as long?; }
        }
        [JsonIgnore]
        internal DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Identifies which settings area this payload belongs to.
        /// </summary>
        [JsonProperty("t")]
        public SettingsTarget Target { get; set; }
    }
}
