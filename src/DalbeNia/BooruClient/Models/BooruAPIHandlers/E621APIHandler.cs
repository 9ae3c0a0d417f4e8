/*
 * Fetches one page of posts from an E621-style post/index.json endpoint and converts the posts
 * that have a file URL into ImageDataItems. DoGetPostsAt joins the tags into the query, sends it
 * through the shared HttpClient with ShouldInterceptPostsErrorResponse as a callback, and
 * deserializes the body into Post structs. When a non-test profile gets a 403 whose error mentions
 * "Outdated API", a new E621v2APIHandler repeats the request and then replaces this handler on the
 * profile. DoGetRatingTag turns the content filter flags into a single include or exclude rating
 * term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using ImageDataItemPropagator = DalbeNia.BooruClient.Helpers.ImageDataItemPropagator;
using Thumbnail = DalbeNia.BooruClient.Models.ImageData.ThumbnailImageData;
using LargeImage = DalbeNia.BooruClient.Models.ImageData.MediumImageData;
using FullImage = DalbeNia.BooruClient.Models.ImageData.FullImageData;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Opt-in serialization stores only the JsonProperty members, so ContentFilter, which forwards
    /// to Settings, is kept with the shared settings instead.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class E621APIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get; } = BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// Empty, so no host-name pairs are declared compatible with this handler.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs { get; } = new (string, string)[]
        {
        };

        public override TagType SupportedTagTypes { get; } = 
            TagType.General | TagType.Artist | TagType.Copyright | TagType.Character | TagType.Species ;

        public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value;  }

        /// <summary>
        /// Write-only: it accepts the long "PostsPerPage" key when reading JSON and copies the
        /// value into PostsPerPage, which is saved under "ppp".
        /// </summary>
        [JsonProperty("PostsPerPage")] [Obsolete] public override int PostsPerPageEX { set => PostsPerPage = value; }

        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        [JsonIgnore] public AuthenticationType AuthenticationType => AuthenticationType.Basic;

        /// <summary>
        /// Username used to log into E621, if API access is permitted
        /// </summary>
        [JsonProperty("u")] public string Username { get; set; }

        /// <summary>
        /// Username used to log into E621, if API access is permitted
        /// </summary>
        [JsonProperty("Username")] [Obsolete] public string UsernameEX { set => Username = value; }

        /// <summary>
        /// Password used to log into E621, if API access is permitted
        /// </summary>
        [JsonProperty("p")] public string Password { get; set; }

        /// <summary>
        /// Password used to log into E621, if API access is permitted
        /// </summary>
        [JsonProperty("Password")] [Obsolete] public string PasswordEX { set => Password = value; }

        /// <summary>
        /// Predicate handed to the REST helper; it returns true only when the profile is not a test
        /// profile, the status is 403 Forbidden, and the error text contains "Outdated API". A null
        /// error counts as false.
        /// </summary>
        private async Task<bool> ShouldInterceptPostsErrorResponse(HttpResponseMessage response, JsonRestResponse<Post[]> restResponse)
        {
            if (BooruProfile.IsTestProfile == false)
                if (restResponse.Status == HttpStatusCode.Forbidden)
                    if (restResponse.Error?.Contains("Outdated API") ?? false)
                        return true;
            return false;
        }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
                
            // Spaces in each tag become underscores before encoding, and tags are joined with "+",
            // so "long hair" and "blue eyes" give "long_hair+blue_eyes". Profiles whose Fqdn
            // starts with "beho" send TagsWhitelisted instead of TagsSearched.
            var t = string.Join("+", (BooruProfile.Fqdn.StartsWith("beho") ? TagsWhitelisted : TagsSearched).Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));

            // The page argument is zero-based and the endpoint is one-based, so page 0 requests
            // page=1.
            var r = $"{BooruProfile.URL}/post/index.json?limit={itemsPerPage}&tags={t}&page={page+1}";

            var navUri = new Uri(r);
            // Created on the first call and reused for later ones.
            HttpClient ??= Web.GetNewHttpClient(BooruProfile);
            // Start assembling request
            await Task.Yield();
            var response = await Web.GetRestResponseFromJson<Post[]>(HttpClient, GetAPIRequestTo(navUri), ShouldInterceptPostsErrorResponse);
            // Applies the same three-part test as ShouldInterceptPostsErrorResponse to the
            // returned response.
            if (BooruProfile.IsTestProfile == false)
                if (response.Status == HttpStatusCode.Forbidden)
                    if (response.Error?.Contains("Outdated API") ?? false)
                    {   // Intercept posts if a new version of the E62X API is found
                        // The replacement handler gets the same Settings and profile and fetches
                        // the same page and size, so the caller still receives the page it asked
                        // for.
                        var nextHandler = new E621v2APIHandler();
                        nextHandler.Initialize(Settings, BooruProfile);
                        var posts = await nextHandler.GetPostsAt(page, itemsPerPage);
                        // Swapping the profile's handler routes later requests for this profile
                        // through the newer handler.
                        BooruProfile.BooruAPIHandler = nextHandler;
                        return posts.Items;
                    }

            await Task.Yield();
            // A null or empty result array skips the loop and yields an empty array.
            var api = response.Result;
            if (api != null && api.Length > 0)
                foreach (var post in api)
                {
                    await Task.Yield();
                    // Posts without a file URL are left out, so the returned array can be shorter
                    // than itemsPerPage.
                    if (!string.IsNullOrWhiteSpace(post.file_url))
                    {
                        // SourceLink is empty when there are no sources, the single source when
                        // there is one, and all sources joined with " , " when there are several.
                        // Tags are split on spaces, blank entries are dropped and underscores turn
                        // back into spaces, with no type assigned. The file, sample and preview
                        // URLs pass through GetCompleteURL with the profile URL before parsing. A
                        // null score becomes 0. Date and UpdatedOn both come from the change
                        // timestamp and fall back to the current time when conversion yields null.
                        var item = ImageDataItemPropagator.Propagate(new ImageDataItem
                        {
                            // Set values
                            SourceLink = post.sources != null && post.sources.Count > 0 ? post.sources.Count > 1 ? string.Join(" , ", post.sources) : post.sources[0] : string.Empty, PostLink = Utilities.GetCompleteURL(string.Format("/post/show/{0}", post.id), BooruProfile.URL),
                            PageNumber = page, Rating = RatingHelper.FromString(post.rating), PostId = post.id,
                            Tags = post.tags.Split(' ').Where(t => string.IsNullOrWhiteSpace(t) == false).Select(t => new TagReference {CompositeText = t.Trim().Replace('_', ' ')}).ToList(),
                            FullImage = new FullImage { Uri = new Uri(Utilities.GetCompleteURL(post.file_url, BooruProfile.URL)), Width = post.width, Height = post.height },
                            LargeImage = new LargeImage { Uri = new Uri(Utilities.GetCompleteURL(post.sample_url, BooruProfile.URL)), Width = post.sample_width, Height = post.sample_height },
                            Thumbnail = new Thumbnail { Uri = new Uri(Utilities.GetCompleteURL(post.preview_url, BooruProfile.URL)), Width = post.preview_width, Height = post.preview_height },
                            ParentId = post.parent_id, Score = post.score ?? 0, Date = TimeHelper.UnixTimeStampToDateTime(post.change) ?? DateTime.Now,
                            UpdatedOn = TimeHelper.UnixTimeStampToDateTime(post.change) ?? DateTime.Now, Sources = post.sources
                        });
                        items.Add(item);
                    }
                }
            await Task.Yield();
            return items.ToArray();
        }

        /// <summary>
        /// Each single flag selects that rating and each pair of flags excludes the third, so Safe
        /// | Questionable gives "-rating:explicit"; any value not listed gives null.
        /// </summary>
        protected override string DoGetRatingTag() => ContentFilter switch
        {
            StandardContentFilter.Safe => "rating:safe",
            StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
            StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
            StandardContentFilter.All => null, // For all, we will send no rating value
            StandardContentFilter.Questionable => "rating:questionable",
            StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
            StandardContentFilter.Explicit => "rating:explicit",
            _ => null
        };

        /// <summary>
        /// Opt-out serialization binds each public property by name, so members follow the API's
        /// snake_case keys. Unlike the Derpibooru post, the sample and preview sizes here are read
        /// from the response.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public long id { get; set; }
            /// <summary>
            /// Nullable, so a post without a parent keeps ParentId null.
            /// </summary>
            public int? parent_id { get; set; }
            public List<string> sources { get; set; }
            /// <summary>
            /// A single space-separated string, which DoGetPostsAt splits into tag references.
            /// </summary>
            public string tags { get; set; }
            public string rating { get; set; }


            public int height { get; set; }
            public int width { get; set; }

            public string file_url { get; set; }

            public int sample_height { get; set; }

            public int sample_width { get; set; }

            public string sample_url { get; set; }

            public int preview_height { get; set; }

            public int preview_width { get; set; }

            public string preview_url { get; set; }
            /// <summary>
            /// Nullable, so a null score or change is accepted; DoGetPostsAt replaces them with 0
            /// and the current time.
            /// </summary>
            public int? score { get; set; }
            public int? change { get; set; }
        }
    }
}
