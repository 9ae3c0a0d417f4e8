/*
 * One favorites gallery as reported by the server: its id, name, owner, system flag, and current
 * post count against its limit. Json.NET uses its default member handling here.
 */
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    class FavoritesGallery
    {
        [JsonProperty("i")]
        public long GalleryId { get; set; }
        [JsonProperty("n")]
        public string Name { get; set; }
        [JsonProperty("is")]
        public bool IsSystem { get; set; }
        [JsonProperty("pc")]
        public int PostsCount { get; set; }
        [JsonProperty("pl")]
        public int PostsLimit { get; set; }
        [JsonProperty("o")]
        public long OwnerId { get; set; }
    }
}
