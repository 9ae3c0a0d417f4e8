/*
 * Searches an IbSearch site's image API and turns each image into an ImageDataItem. DoGetPostsAt
 * runs inside the base class's GetPostsAt, which has already created HttpClient and catches
 * anything thrown here. The post link and the thumbnail address are built from the id and folder,
 * because the answer gives only the file's path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// API handler for IbSearch, an image search over other boards: "api/v1/images.json". Files
    /// are found by their "path", thumbnails by folder and id.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class IBSearchAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.ThirdParty;

        internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

        public override TagType SupportedTagTypes => TagType.General;

        /// <summary>
        /// Stored as "ppp"; older profiles keep the value under "PostsPerPage", which the
        /// write-only PostsPerPageEX reads.
        /// </summary>
        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        [JsonProperty("PostsPerPage")] [Obsolete] public override int PostsPerPageEX { set => PostsPerPage = value; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
            // The query is the tags joined by spaces, with underscores inside each tag; pages
            // start at 1.
            var query = WebUtility.UrlEncode(string.Join(" ", TagsSearched.Select(t => t.CompositeText.Replace(" ", "_"))));
            // Example: page 0 with 20 items per page asks for limit=20&page=1.
            var uri = new Uri($"{BooruProfile.URL}/api/v1/images.json?q={query}&limit={itemsPerPage}&page={page + 1}");
            // No credentials are sent, since this adapter is not IAuthenticableAPIHandler.
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
            // A "null" answer becomes an empty list, which the base class reports as
            // NoMoreResults.
            foreach (var image in JsonConvert.DeserializeObject<Image[]>(json) ?? Array.Empty<Image>())
            {
                // Yields between images so a long page does not hold the calling context.
                await Task.Yield();
                // The thumbnail size is not in the answer, so it is derived from the full size
                // against a 250 by 250 box.
                var thumbnailSize = ScaleHelper.DownscaleToFitDimensions((image.width, image.height), (250, 250));
                // Example: id 42 in folder 3 gives the post link "/images/42" and the thumbnail
                // "/t3/42.jpg", both completed against the profile's URL. The tag string is split
                // on spaces, with underscores turned back into spaces. The dates are the fetch
                // time.
                items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
                {
                    PageNumber = page,
                    PostId = image.id,
                    PostLink = Utilities.GetCompleteURL($"/images/{image.id}", BooruProfile.URL),
                    SourceLink = image.source,
                    Source = image.source,
                    Rating = RatingHelper.FromString(image.rating),
                    Tags = (image.tags ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') }).ToList(),
                    FullImage = new FullImageData { Uri = new Uri(Utilities.GetCompleteURL(image.path, BooruProfile.URL)), Width = image.width, Height = image.height },
                    Thumbnail = new ThumbnailImageData { Uri = new Uri(Utilities.GetCompleteURL($"/t{image.folder}/{image.id}.jpg", BooruProfile.URL)), Width = thumbnailSize.width, Height = thumbnailSize.height },
                    Date = DateTime.Now,
                    UpdatedOn = DateTime.Now
                }));
            }
            return items.ToArray();
        }

        /// <summary>
        /// Every public property is read (OptOut), matched to the JSON keys by these exact names;
        /// absent fields keep their defaults.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Image
        {
            public long id { get; set; }
            public string path { get; set; }
            public int folder { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public string tags { get; set; }
            public string rating { get; set; }
            public string source { get; set; }
        }
    }
}
