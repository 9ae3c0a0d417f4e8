/*
 * Request and response shapes for a tag bundle exchange, serialized with the opt-in JSON keys
 * timestampOnly, fqdn and timestamp.
 */
using DalbeNia.Helpers;
using Newtonsoft.Json;
using System;

namespace DalbeNia.Booru.Models.ApiServices
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class TagBundleRequest
    {
        private string fqdn = String.Empty;

        [JsonProperty("timestampOnly")]
        internal bool TimestampOnly { get; set; }
        [JsonProperty("fqdn")]
        internal string FQDN
        {
            get => fqdn;
            // The setter stores the MD5 checksum of the given value, not the value itself, so FQDN
            // reads back the hash and the hash is what goes into the JSON.
            set => fqdn = fqdn = value.GetChecksumFor(DalbeNia.Enums.ChecksumAlgorithm.MD5);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class TagBundleTimestamp
    {
        [JsonProperty("timestamp")]
        internal string Timestamp { get; set; }
    }
}
