/*
 * Server reply to a favorite deletion, giving how many posts were removed and the gallery they
 * were removed from.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;


namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class DeleteFavoriteResponse
    {
        [Required]
        [JsonProperty("dc")]
        internal int DeletedPostsCount { get; set; }
        [JsonProperty("g")]
        internal long GalleryId { get; set; }
    }
}
