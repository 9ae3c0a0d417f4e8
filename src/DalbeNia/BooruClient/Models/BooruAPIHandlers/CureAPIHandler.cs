/*
 * Searches a Cure site's JSON API and turns each result into an ImageDataItem. The base class's
 * GetPostsAt creates HttpClient and then calls DoGetPostsAt. DoGetPostsAt builds the query from
 * TagsSearched, takes the rating filter from the shared settings and shifts the page number by
 * one. When the answer reports no success it throws, and the base class turns that into a failed
 * response. Response and Result mirror the JSON fields by their exact names.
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
    /// API handler for Cure, a search over other boards: "booru/api/json". The content filter is
    /// sent as the "f" parameter rather than as a tag.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CureAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.ThirdParty;

        internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

        public override TagType SupportedTagTypes => TagType.General;

        /// <summary>
        /// Not saved with the adapter because it lives in the shared settings, so it can only be
        /// read or set once Initialize has supplied them.
        /// </summary>
        public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value; }

        /// <summary>
        /// Saved under the short key "ppp"; profiles saved under the old key are still read through
        /// PostsPerPageEX.
        /// </summary>
        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// Having no getter, this is only read from stored JSON and never written back.
        /// </summary>
        [JsonProperty("PostsPerPage")] [Obsolete] public override int PostsPerPageEX { set => PostsPerPage = value; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
            // Example: the tags "blue sky" and "cat" become "blue_sky cat", which UrlEncode turns
            // into "blue_sky+cat".
            var query = WebUtility.UrlEncode(string.Join(" ", TagsSearched.Select(t => t.CompositeText.Replace(" ", "_"))));
            // "f" is s, q or e for one rating and a for any other filter; "o=r" lists the newest
            // first; pages start at 1.
            var filter = ContentFilter switch
            {
                StandardContentFilter.Safe => "s",
                StandardContentFilter.Questionable => "q",
                StandardContentFilter.Explicit => "e",
                _ => "a"
            };
            // "s" is the page size; page 0 of this class becomes p=1.
            var uri = new Uri($"{BooruProfile.URL}/booru/api/json?q={query}&o=r&s={itemsPerPage}&f={filter}&p={page + 1}");
            // This adapter is not IAuthenticableAPIHandler, so GetAPIRequestTo adds no
            // Authorization header.
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
            var response = JsonConvert.DeserializeObject<Response>(json);
            // The thrown message is the site's own error, or a fallback naming the host;
            // GetPostsAt catches it and returns a Failed response.
            if (!response.success)
                throw new Exception(response.error ?? $"{BooruProfile.Fqdn} did not answer the search");
            // A missing results array yields no items, which GetPostsAt reports as NoMoreResults.
            foreach (var result in response.results ?? Array.Empty<Result>())
            {
                // Yields between results, so other work on the same context can run while a long
                // page is processed.
                await Task.Yield();
                // The API gives no thumbnail size, so one is derived from the full image's width
                // and height against a 250 by 250 box.
                var thumbnailSize = ScaleHelper.DownscaleToFitDimensions((result.width, result.height), (250, 250));
                // Tags are split on spaces and underscores turned back into spaces ("blue_sky"
                // becomes "blue sky"). Relative URLs are completed against the profile's URL. Date
                // and UpdatedOn are the fetch time because the result carries no date.
                items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
                {
                    PageNumber = page,
                    PostId = result.id,
                    PostLink = result.page,
                    SourceLink = result.sourceURL,
                    Source = result.sourceURL,
                    Rating = RatingHelper.FromString(result.rating),
                    Tags = (result.tag ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') }).ToList(),
                    FullImage = new FullImageData { Uri = new Uri(Utilities.GetCompleteURL(result.url, BooruProfile.URL)), Width = result.width, Height = result.height },
                    Thumbnail = new ThumbnailImageData { Uri = new Uri(Utilities.GetCompleteURL(result.previewURL, BooruProfile.URL)), Width = thumbnailSize.width, Height = thumbnailSize.height },
                    Date = DateTime.Now,
                    UpdatedOn = DateTime.Now
                }));
            }
            return items.ToArray();
        }

        /// <summary>
        /// OptOut means every public property is read; the lowercase names must match the JSON
        /// keys.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Response
        {
            public bool success { get; set; }
            public string error { get; set; }
            public Result[] results { get; set; }
        }

        /// <summary>
        /// A field missing from a result keeps its default: null for strings, 0 for the id and
        /// sizes.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Result
        {
            public long id { get; set; }
            public string url { get; set; }
            public string previewURL { get; set; }
            public string page { get; set; }
            public string sourceURL { get; set; }
            public string tag { get; set; }
            public string rating { get; set; }
            public int width { get; set; }
            public int height { get; set; }
        }
    }
}
