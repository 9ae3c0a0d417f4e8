using Newtonsoft.Json;
using System.Linq;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates a Booru API handler that can filter content by rating
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    interface IStandardContentFilterableAPIHandler
    {
        /// <summary>
        /// Gets or sets a value indicating the rating filters to be
        /// used with this API instance
        /// </summary>
        StandardContentFilter ContentFilter { get; set; }

        /// <summary>
        /// Gets the rating type nick (in tag format, for example rating:s for SFW as opposed to
        /// a character from an animated TV show, check out the spelling) that's currently
        /// set up as the content filter
        /// </summary>
        /// <returns>a string containing the content rating, or an empty string if no rating has been set</returns>
        string GetRatingTag();
    }
}
