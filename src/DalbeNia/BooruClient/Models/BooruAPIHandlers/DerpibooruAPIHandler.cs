/*
 * Fetches one page of posts from a Derpibooru-style JSON search endpoint and turns each returned
 * post into an ImageDataItem. DoGetPostsAt builds the query URL from the searched tags and sends
 * it through the shared HttpClient, which is created lazily. It deserializes the body into the
 * nested Result, Post and Representations structs, sorts each post's tags into types by prefix,
 * and passes the assembled item to ImageDataItemPropagator. The page size and login details
 * persist through JSON under short keys, while the content filter lives in the shared Settings
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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
    /// Opt-in serialization reads and writes only members marked JsonProperty, so ContentFilter,
    /// which forwards to Settings, is not stored with the handler.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DerpibooruAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get; } = BooruAPIHandlerQualityLevel.Acceptable;

        public override TagType SupportedTagTypes { get; } = 
            TagType.General | TagType.Artist | TagType.Character; // https://derpibooru.org/tags/type:category

        /// <summary>
        /// No host-name pairs are listed, so this handler declares no compatible FQDNs.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs { get; } = new (string, string)[]
        {
        };

        public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value;  }

        /// <summary>
        /// This property has only a setter, so it acts only when reading JSON that still carries
        /// the long "PostsPerPage" key, copying the value into PostsPerPage; it is never written
        /// back out.
        /// </summary>
        [JsonProperty("PostsPerPage")] [Obsolete] public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <summary>
        /// Persisted under the short key "ppp"; 20 is used when no saved value exists.
        /// </summary>
        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        [JsonIgnore] public AuthenticationType AuthenticationType => AuthenticationType.Basic;

        /// <summary>
        /// Username used to log into Derpibooru, if API access is permitted
        /// </summary>
        [JsonProperty("u")] public string Username { get; set; }

        /// <summary>
        /// Username used to log into Derpibooru, if API access is permitted
        /// </summary>
        [JsonProperty("Username")] [Obsolete] public string UsernameEX { set => Username = value; }

        /// <summary>
        /// Password used to log into Derpibooru, if API access is permitted
        /// </summary>
        [JsonProperty("p")] public string Password { get; set; }

        /// <summary>
        /// Password used to log into Derpibooru, if API access is permitted
        /// </summary>
        [JsonProperty("Password")] [Obsolete] public string PasswordEX { set => Password = value; }

        /// <summary>
        /// The page argument is zero-based, and the result holds one item per post in the response.
        /// </summary>
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
                
            // Each tag's composite text is URL-encoded separately and the results are joined with
            // commas, so "pony" and "blue eyes" become "pony,blue+eyes".
            var t = string.Join(",", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText)));

            // The API numbers pages from one, so page 0 requests page=1; an empty or blank tag
            // list sends q=safe so the query is never empty.
            var r = $"{BooruProfile.URL}/api/v1/json/search?per_page={itemsPerPage}&page={page+1}&q={(string.IsNullOrWhiteSpace(t) ? "safe" : t)}&filter_id=56027"; // The default filter provides BETTER access

            var navUri = new Uri(r);
            // Created on the first call and reused afterwards.
            HttpClient ??= Web.GetNewHttpClient(BooruProfile);
            // Start assembling request
            await Task.Yield();
            // GetAPIRequestTo builds the request for navUri, and the response body is read as a
            // JSON string.
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));
            await Task.Yield();
            // Only the images array is used; if it is null or empty the loop is skipped and an
            // empty array is returned.
            var api = JsonConvert.DeserializeObject<Result>(json).images;
            if (api != null && api.Length > 0)
            {
                foreach (var post in api)
                    {
                        // Tags are trimmed and lowercased, then split by prefix: "artist:" tags
                        // become Artist, "oc:" tags become Character, and every other non-blank
                        // tag becomes General. The combined list is then ordered by each
                        // reference's Text rather than grouped by type.
                        var tags = post.tags.Select(x=>x.Trim().ToLower()).Where(t => t.StartsWith("artist:")).Select(t => new TagReference{ CompositeText = t, Type = TagType.Artist })
                            .Concat(post.tags.Select(x=>x.Trim().ToLower()).Where(t => t.StartsWith("oc:")).Select(t => new TagReference {CompositeText = t, Type = TagType.Character}))
                            .Concat(post.tags.Select(x=>x.Trim().ToLower()).Where(t => t.StartsWith("artist:") == false && t.StartsWith("oc:") == false && string.IsNullOrWhiteSpace(t) == false)
                            .Select(t => new TagReference {CompositeText = t, Type = TagType.General})).OrderBy(t=>t.Text).ToList();
                        // Yields between posts so that building a long page does not run as one
                        // uninterrupted continuation.
                        await Task.Yield();
                        // The post link is the site URL plus "/" and the numeric id, and the
                        // rating is derived from the typed tag list. The thumbnail URL has ".webm"
                        // replaced with ".gif" before it is parsed. Any representation URL that is
                        // not a valid absolute URI makes the Uri constructor throw, which ends the
                        // whole page.
                        var item = ImageDataItemPropagator.Propagate(new ImageDataItem{
                            // Set values
                            SourceLink = post.source_url, PostLink = Utilities.GetCompleteURL(string.Format("/{0}", post.id), BooruProfile.URL),
                            PageNumber = page, PostId = post.id, Tags = tags, Rating = RatingHelper.FromDerpiboooruTags(tags),
                            FullImage = new FullImage { Uri = new Uri(post.representations.full), Width = post.width, Height = post.height },
                            LargeImage = new LargeImage { Uri = new Uri(post.representations.large), Width = post.sample_width, Height = post.sample_height },
                            Thumbnail = new Thumbnail { Uri = new Uri(post.representations.thumb.Replace(".webm", ".gif")), Width = post.preview_width, Height = post.preview_height } });
                        items.Add(item);
                    }
                await Task.Yield();
            }
            return items.ToArray();
        }

        /// <summary>
        /// Maps the filter to a single rating word: Safe, Questionable and Explicit each give their
        /// own word, and None or any other value, including combined flags, yields null.
        /// </summary>
        protected override string DoGetRatingTag() => ContentFilter switch
        {
            StandardContentFilter.Safe => "safe",
            StandardContentFilter.Questionable => "questionable",
            StandardContentFilter.Explicit => "explicit",
            // For AND and None, which explicitly fetch all ratings, we will send no rating value
            StandardContentFilter.None => null,
            _ => null
        };

        /// <summary>
        /// Opt-out serialization binds every public property by name, which is why the members use
        /// the API's lowercase JSON keys.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Result
        {
            public int total { get; set; }
            public Post[] images { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public long id { get; set; }
            public string[] tags { get; set; }
            public string source_url { get; set; }

            public int height { get; set; }
            public int width { get; set; }

            /// <summary>
            /// The sample and preview sizes are read-only and are computed from width and height
            /// through ScaleHelper rather than read from the response. The sample fits a width of
            /// 850 and the preview fits a 150 by 150 box.
            /// </summary>
            public int sample_height => (int)ScaleHelper.DownscaleToFitWidth((width, height), 850).height;

            public int sample_width => (int)ScaleHelper.DownscaleToFitWidth((width, height), 850).width;

            public int preview_height => (int)ScaleHelper.ScaleToFitDimensions((width, height), (150, 150)).height;

            public int preview_width => (int)ScaleHelper.ScaleToFitDimensions((width, height), (150, 150)).width;

            /// <summary>
            /// Holds the URLs of the rendered versions; DoGetPostsAt uses only full, large and
            /// thumb.
            /// </summary>
            public Representations representations { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Representations
        {
            public string thumb_tiny { get; set; }
            public string thumb_small { get; set; }
            public string thumb { get; set; }
            public string small { get; set; }
            public string medium { get; set; }
            public string large { get; set; }
            public string tall { get; set; }
            public string full { get; set; }
        }
    }
}
