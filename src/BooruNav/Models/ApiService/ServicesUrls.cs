/*
 * Turns the three raw service strings from the user info reply into ServiceStatus objects as
 * Json.NET reads them. Each setter-only property parses its value straight away into the matching
 * read-only status.
 */
using System;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class ServicesUrls
    {
        /// <summary>
        /// Runs only when the key is present in the JSON; if the key is missing, Galleries stays
        /// null rather than becoming Unavailable.
        /// </summary>
        [JsonProperty("g")]
        internal string __galleriesUrl { set { Galleries = ParseServiceUrl(value); } }
        internal ServiceStatus Galleries { get; private set; }
        [JsonProperty("f")]
        internal string __favoritesUrl { set { Favorites = ParseServiceUrl(value); } }
        internal ServiceStatus Favorites { get; private set; }
        [JsonProperty("d")]
        internal string __downloadsUrl { set { Downloads = ParseServiceUrl(value); } }
        internal ServiceStatus Downloads { get; private set; }

        /// <summary>
        /// Maps the marker strings to their status codes and a JSON null to Unavailable. Any other
        /// value becomes Ok with an https address built from tokens. ABNS is replaced before ABN;
        /// in the other order, ABN would match the start of ABNS and leave a stray S.
        /// </summary>
        private ServiceStatus ParseServiceUrl(string url)
        {
            switch (url)
            {
                case "subscription-required": return new ServiceStatus() { ServiceStatusCode = ServiceStatusCode.RequiresSubscription };
                case "maintenance": return new ServiceStatus() { ServiceStatusCode = ServiceStatusCode.Maintenance };
                case null: return new ServiceStatus() { ServiceStatusCode = ServiceStatusCode.Unavailable };
                default: return new ServiceStatus() { ServiceStatusCode = ServiceStatusCode.Ok, Url = "https://" + url.Replace("KP", "services.example").Replace("ABNS", "api/booru-nav/supporter").Replace("ABN", "api/booru-nav") };
            }
        }
    }
}
