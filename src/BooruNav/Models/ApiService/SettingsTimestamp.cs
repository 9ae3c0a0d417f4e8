/*
 * Lightweight id and update time for a stored settings entry. The time is sent as ticks and kept
 * as a UTC DateTime.
 */
using System;
using Newtonsoft.Json;
using DalbeNia.Emvvm.Interfaces;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class SettingsTimestamp : IStatefulAsJson
    {
        /// <summary>
        /// Implemented explicitly and ignored by JSON, so the stored state text never becomes part
        /// of the payload.
        /// </summary>
        [JsonIgnore]
        string IStatefulAsJson.StateJson { get; set; }
        [JsonProperty("i")]
        internal long? SettingsId { get; set; }
        [JsonProperty("u")]
        internal long? UpdatedAtTicks
        {
            set { UpdatedAt = value.HasValue ? new DateTime(value.Value, DateTimeKind.Utc) : null; }
            get { return UpdatedAt.HasValue ? UpdatedAt.Value.Ticks : null as long?; }
        }
        internal DateTime? UpdatedAt { get; set; }
    }
}
