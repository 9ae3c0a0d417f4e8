/*
 * Post ids from one booru, grouped so a request can cover many posts across several boorus.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DalbeNia.Booru.Models;
using System.ComponentModel.DataAnnotations;


namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptOut)]
    class PostsGroup
    {
        /// <summary>
        /// Client-side items the ids came from; ignored by JSON, so they never go on the wire.
        /// </summary>
        [JsonIgnore]
        internal List<ImageDataItem> SourceItems { get; set; }
        [Required]
        [JsonProperty("p")]
        internal List<long> PostIds { get; set; }
        [Required]
        [JsonProperty("b")]
        internal BooruReference Booru { get; set; }
    }
}
