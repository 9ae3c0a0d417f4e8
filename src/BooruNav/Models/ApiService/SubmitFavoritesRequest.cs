/*
 * Two favorites payloads that share the booru, search tags, gallery and owner fields. Deletion
 * names a post only by its id, while submission sends the whole post item.
 */
using DalbeNia.Booru.Models;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    /// <summary>
    /// Removes one post, identified by id and booru, from a gallery.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    class DeleteFavoriteRequest
    {
        [JsonProperty("p")]
        public long PostId { get; set; }
        [JsonProperty("b")]
        public BooruReference Booru { get; set; }
        [JsonProperty("s")]
        public TagReference[] Search { get; set; }

        [JsonProperty("g")]
        public long GalleryId { get; set; }
        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }

    /// <summary>
    /// Adds one full post item to a gallery.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    class SubmitFavoritesRequest
    {
        [JsonProperty("p")]
        public ImageDataItem Post { get; set; }
        [JsonProperty("b")]
        public BooruReference Booru { get; set; }
        [JsonProperty("s")]
        public TagReference[] Search { get; set; }

        [JsonProperty("g")]
        public long GalleryId { get; set; }
        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }
}
