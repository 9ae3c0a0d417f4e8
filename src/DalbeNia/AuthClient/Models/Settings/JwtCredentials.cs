/*
 * Keeps app and session JWTs with their expiry dates under short JSON keys, with only attributed
 * members serialized. Write-only setters for the older single-token keys "t" and "e" copy each
 * value into both new slots, but only where a slot is still empty.
 */
using System;
using Newtonsoft.Json;

namespace DalbeNia.AuthClient.Models.Settings
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class JwtCredentials
    {
        [JsonProperty("t")]
        internal string TokenLegacy
        {
            // The "at" or "st" value wins in either JSON order, since a later new key overwrites
            // this copy and an earlier one blocks it.
            set
            {
                if (AppToken == null)
                    AppToken = value;
                if (SessionToken == null)
                    SessionToken = value;
            }
        }

        [JsonProperty("e")]
        internal DateTime? ExpirationDateLegacy
        {
            set
            {
                if (!AppTokenExpirationDate.HasValue)
                    AppTokenExpirationDate = value;
                if (!SessionTokenExpirationDate.HasValue)
                    SessionTokenExpirationDate = value;
            }
        }

        [JsonProperty("at")]
        public string AppToken { get; set; }

        [JsonProperty("aed")]
        public DateTime? AppTokenExpirationDate { get; set; }

        [JsonProperty("st")]
        public string SessionToken { get; set; }

        [JsonProperty("sted")]
        public DateTime? SessionTokenExpirationDate { get; set; }
    }
}
