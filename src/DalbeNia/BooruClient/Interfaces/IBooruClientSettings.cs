using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using System.Collections.Generic;

namespace DalbeNia.BooruClient.Interfaces
{
    /// <summary>
    /// Designates the configuration used when browsing BooruClient boorus.
    /// </summary>
    interface IBooruClientSettings
    {
        /// <summary>
        /// Gets a value indicating whether the application will use the A: 
        /// tag to filter spoiler content.
        /// </summary>
        /// <value><c>true</c> if use A tag for content filtering; otherwise, <c>false</c>.</value>
        bool UseATagForContentFiltering { get; }
        /// <summary>
        /// Gets a value indicating whether to manually filter blacklisted content.
        /// False if tag syntax is to be used whenever possible.
        /// </summary>
        bool FilterBlacklistsLocally { get; }

        /// <summary>
        /// Gets a list containing tags used by the API.
        /// <para>
        /// Danbooru will make them used AND OR NOT operations,
        /// Derpibooru AND and NOT
        /// </para>
        /// </summary>
        IList<TagReference> Tags { get; }

        /// <summary>
        /// Gets or sets a value that indicates the content type (SFW-NSFW mode) that
        /// must be used for operations, and should be returned from the API
        /// </summary>
        StandardContentFilter ContentFilter { get; set; }
    }
}
