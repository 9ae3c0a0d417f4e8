using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates the ability of a BooruClient service to set a custom
    /// content filter for Derpibooru
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    interface IDerpibooruContentFilterableAPIHandler
    {
        /// <summary>
        /// Gets or sets a value indicating the filters
        /// to be used with this API instance for Derpibooru
        /// </summary>
        DerpibooruContentFilter ContentFilter { get; set; }
    }
}
