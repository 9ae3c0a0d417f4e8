/*
 * Server reply listing the user's favorites galleries under a single key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class FavoritesInfoResponse
    {
        [JsonProperty("g")]
        internal IEnumerable<FavoritesGallery> Galleries { get; set; }
    }
}
