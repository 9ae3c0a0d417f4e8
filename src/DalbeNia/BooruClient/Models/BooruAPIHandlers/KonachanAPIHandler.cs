/*
 * Reads Moebooru-style sites: pages of posts from post.json and tag suggestions from tag.json. The
 * username and password are saved with the profile under "u" and "p", and the base class's
 * GetAPIRequestTo sends them as Basic authentication when both are set. The content filter is
 * turned into a rating tag by DoGetRatingTag, and the base class adds that tag to TagsSearched
 * when the settings filter by tag. When they do not, the base class drops out-of-filter ratings
 * itself after the fetch. Suggestion failures are counted against the base class's attempts.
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
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// API handler for Moebooru sites (Konachan, yande.re): "post.json" and "tag.json".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class KonachanAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler, ITagAutocompletingAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

        internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        /// <summary>
        /// Not saved with the adapter: it reads and writes the shared settings, so it needs
        /// Initialize to have run.
        /// </summary>
        public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value; }

        /// <summary>
        /// Stored as "ppp"; the old "PostsPerPage" key is still read through PostsPerPageEX.
        /// </summary>
        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        [JsonProperty("PostsPerPage")] [Obsolete] public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <summary>
        /// Not saved; Basic matches the header GetAPIRequestTo builds from Username and Password.
        /// </summary>
        [JsonIgnore] public AuthenticationType AuthenticationType => AuthenticationType.Basic;

        /// <summary>
        /// Saved under "u"; a profile saved under the old "Username" key is read through
        /// UsernameEX.
        /// </summary>
        [JsonProperty("u")] public string Username { get; set; }

        [JsonProperty("Username")] [Obsolete] public string UsernameEX { set => Username = value; }

        /// <summary>
        /// Saved under "p"; the old "Password" key is read through PasswordEX. The header is sent
        /// only when both this and Username are non-empty.
        /// </summary>
        [JsonProperty("p")] public string Password { get; set; }

        [JsonProperty("Password")] [Obsolete] public string PasswordEX { set => Password = value; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
            // Same tag form as Danbooru: spaces become underscores, tags are joined with '+', and
            // the site's pages start at 1.
            var tags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
            // Example: tags "blue sky" and "-rating:explicit" give
            // tags=blue_sky+-rating%3Aexplicit, and page 0 is sent as page=1.
            var uri = new Uri($"{BooruProfile.URL}/post.json?limit={itemsPerPage}&tags={tags}&page={page + 1}");
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
            // A "null" answer gives no posts, so the base class reports NoMoreResults.
            var posts = JsonConvert.DeserializeObject<Post[]>(json);
            foreach (var post in posts ?? Array.Empty<Post>())
            {
                // Yields between posts so a long page does not hold the calling context.
                await Task.Yield();
                // Posts hidden from the site's index come without files.
                if (string.IsNullOrWhiteSpace(post.file_url))
                    continue;
                // A missing score counts as 0. The date comes from created_at, or the fetch time
                // when it cannot be converted. UpdatedOn prefers change over created_at. The
                // thumbnail uses the actual_preview sizes.
                items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
                {
                    PageNumber = page,
                    PostId = post.id,
                    PostLink = Utilities.GetCompleteURL($"/post/show/{post.id}", BooruProfile.URL),
                    SourceLink = post.source,
                    Source = post.source,
                    Rating = RatingHelper.FromString(post.rating),
                    Score = post.score ?? 0,
                    ParentId = post.parent_id,
                    Tags = (post.tags ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => new TagReference { CompositeText = t.Trim().Replace('_', ' ') }).ToList(),
                    FullImage = new FullImageData { Uri = new Uri(Utilities.GetCompleteURL(post.file_url, BooruProfile.URL)), Width = post.width, Height = post.height },
                    // The sample is listed only when it is smaller than the file.
                    LargeImage = string.IsNullOrWhiteSpace(post.sample_url) || post.sample_url == post.file_url ? null
                        : new MediumImageData { Uri = new Uri(Utilities.GetCompleteURL(post.sample_url, BooruProfile.URL)), Width = post.sample_width, Height = post.sample_height },
                    Thumbnail = new ThumbnailImageData { Uri = new Uri(Utilities.GetCompleteURL(post.preview_url, BooruProfile.URL)), Width = post.actual_preview_width, Height = post.actual_preview_height },
                    Date = TimeHelper.UnixTimeStampToDateTime(post.created_at) ?? DateTime.Now,
                    UpdatedOn = TimeHelper.UnixTimeStampToDateTime(post.change ?? post.created_at) ?? DateTime.Now
                }));
            }
            return items.ToArray();
        }

        /// <summary>
        /// One allowed rating is asked for, two are asked for by leaving out the third.
        /// </summary>
        protected override string DoGetRatingTag() => ContentFilter switch
        {
            StandardContentFilter.Safe => "rating:safe",
            StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
            StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
            StandardContentFilter.Questionable => "rating:questionable",
            StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
            StandardContentFilter.Explicit => "rating:explicit",
            _ => null
        };

        /// <summary>
        /// Tags whose name starts with the text, most used first.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            // The wildcard is added after encoding so it stays a literal "*": "blue s" becomes
            // name=blue_s*. The limit is TagSuggestionsLimit, the caller's limit plus the excluded
            // tags, so 3 wanted with 2 excluded asks for 5.
            var uri = new Uri($"{BooruProfile.URL}/tag.json?name={WebUtility.UrlEncode(text.Replace(" ", "_"))}*&order=count&limit={TagSuggestionsLimit}");
            // A failed request throws to GetTagSuggestionsFor, which spends one of the remaining
            // attempts and returns no suggestions.
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
            // The site's numeric tag type is read as DanbooruCategoryType before being mapped to
            // this app's tag type.
            return JArray.Parse(json).Select(tag => new TagReference
            {
                CompositeText = Utilities.ToBooruNavTagFormat(tag["name"].Value<string>()),
                Type = Utilities.ToBooruNavType((DanbooruCategoryType)tag["type"].Value<int>()),
                PostsCount = tag["count"].Value<int>(),
                TagHighlight = TagHighlight.Suggestion
            }).ToList();
        }

        /// <summary>
        /// The int? fields accept a JSON null; the code then falls back to 0 for score and to
        /// created_at for change.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public long id { get; set; }
            public string tags { get; set; }
            public int? created_at { get; set; }
            public int? change { get; set; }
            public string source { get; set; }
            public int? score { get; set; }
            public string rating { get; set; }
            public int? parent_id { get; set; }
            public string file_url { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public string sample_url { get; set; }
            public int sample_width { get; set; }
            public int sample_height { get; set; }
            public string preview_url { get; set; }
            public int actual_preview_width { get; set; }
            public int actual_preview_height { get; set; }
        }
    }
}
