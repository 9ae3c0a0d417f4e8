using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates any BooruClient API handler that can change the
    /// amount of items per page to be downloaded
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    interface IPostsPerPageSelectableAPIHandler
    {
        /// <summary>
        /// Gets or sets the amount of posts (each containing 1 image) the API
        /// is to return on each query
        /// </summary>
        int PostsPerPage { get; set; }
    }
}
