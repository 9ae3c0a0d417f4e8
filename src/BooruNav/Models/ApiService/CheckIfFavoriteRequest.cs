/*
 * Request body asking which posts in the given booru post groups are already favorites in one
 * gallery for one owner, written by Json.NET under short keys.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class CheckIfFavoriteRequest
    {
        [Required]
        [JsonProperty("pg")]
        internal IEnumerable<PostsGroup> PostsGroups { get; set; }
        [Required]
        [JsonProperty("g")]
        internal long GalleryId { get; set; }
        [Required]
        [JsonProperty("o")]
        internal long OwnerId { get; set; }
    }
}
