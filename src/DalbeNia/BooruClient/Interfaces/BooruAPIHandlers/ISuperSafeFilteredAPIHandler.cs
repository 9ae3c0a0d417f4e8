using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates a class that can determine wether an image is within
    /// a SSF configuration or not
    /// </summary>
    internal interface ISuperSafeFilteredAPIHandler
    {
        /// <summary>
        /// Determines if the URL is acceptable
        /// </summary>
        /// <param name="idi">data item containing the URL of the item to check</param>
        /// <returns>true if it is acceptable, false otherwise</returns>
        bool IsContentAcceptable(ImageDataItem idi);

        /// <summary>
        /// Determines if a tag is acceptable for this service (used to filter custom
        /// tags/overrides)
        /// </summary>
        /// <param name="text">the tag to be checked</param>
        /// <returns>true if the tag is acceptable, false otherwise</returns>
        bool IsTagAcceptable(string text);
    }
}
