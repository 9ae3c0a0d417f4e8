/*
 * Server reply to a favorites submission, giving how many posts were added and to which gallery.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;


namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class SubmitFavoritesResponse
    {
        [Required]
        [JsonProperty("ac")]
        internal int AddedPostsCount { get; set; }
        [JsonProperty("g")]
        internal long GalleryId { get; set; }
    }
}
