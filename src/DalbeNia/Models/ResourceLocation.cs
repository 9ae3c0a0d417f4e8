using DalbeNia.Enums;
using Newtonsoft.Json;

namespace DalbeNia.Models
{
    /// <summary>
    /// Where a resource (e.g. a profile picture) can be loaded from.
    /// </summary>
    public class ResourceLocation
    {
        [JsonProperty("t")]
        public ResourceLocationType Type { get; set; }

        [JsonProperty("u")]
        public string Url { get; set; }
    }
}
