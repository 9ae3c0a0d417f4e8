/*
 * Reads one page of an image board's post list as HTML and turns each thumbnail into an
 * ImageDataItem; it also asks the site's autocomplete endpoint for tag suggestions. DoGetPostsAt
 * parses each thumbnail's title text for tags, score, rating, full dimensions and file size.
 * Unless only ids are wanted, it then loads every post's own page, one at a time, to add its
 * source and full image URL. ParseTag turns a prefixed tag name into a typed TagReference for both
 * the list and the autocomplete paths. Both paths create the HttpClient on first use and reuse it
 * after that.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftCircuits.HtmlMonkey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#nullable enable

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// With opt-in serialization only members marked JsonProperty are written, so the content
    /// filter, which lives in Settings, is not stored with this handler.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Shimmie2HTMLAPIHandler :
        BooruAPIHandler,
        IAuthenticableAPIHandler,
        IPostsPerPageSelectableAPIHandler,
        ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// The list pages and the selectors follow the site's pages: each thumbnail is a
        /// "shm-thumb" link, and a post's page has its details in the "image_info" table and its
        /// picture in the image with id "main_image".
        /// </summary>
        private string _baseUrl = "/post/list";
        private readonly List<string> ratingTags = null!;
        private readonly SelectorCollection thumbLinkSelector = Selector.ParseSelector("a.shm-thumb");
        /// <summary>
        /// Applied to a single thumbnail link at a time, so it finds the img inside that link.
        /// </summary>
        private readonly SelectorCollection thumbImageSelector = Selector.ParseSelector("img");
        private readonly SelectorCollection postImageSelector = Selector.ParseSelector("img#main_image");
        private readonly SelectorCollection imageInfoSelector = Selector.ParseSelector("table.image_info");

        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;

        internal override (string, string)[] CompatibleFQDNs => new (string, string)[]
        {
        };

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        #region Settings
        /// <summary>
        /// Passes straight through to the profile Settings, so reads and writes go to the shared
        /// settings object.
        /// </summary>
        public StandardContentFilter ContentFilter
        {
            get => Settings.ContentFilter;
            set => Settings.ContentFilter = value;
        }

        /// <summary>
        /// Stored under the short key "ppp" and defaults to 20 when the key is absent.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// Write-only, so data saved under the older "PostsPerPage" key is still read into
        /// PostsPerPage but is never written back under that key.
        /// </summary>
        [Obsolete]
        [JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        #region IAuthenticableAPIHandler
        /// <summary>
        /// Not serialized; it always reports Basic authentication.
        /// </summary>
        [JsonIgnore]
        public DalbeNia.Enums.AuthenticationType AuthenticationType => DalbeNia.Enums.AuthenticationType.Basic;

        /// <summary>
        /// Stored under the short key "u"; the obsolete setter below accepts the older "Username"
        /// key.
        /// </summary>
        [JsonProperty("u")]
        public string Username { get; set; } = null!;

        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX { set => Username = value; }

        /// <summary>
        /// Stored under the short key "p"; the obsolete setter below accepts the older "Password"
        /// key.
        /// </summary>
        [JsonProperty("p")]
        public string Password { get; set; } = null!;

        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX { set => Password = value; }
        #endregion
        #endregion


        /// <summary>
        /// The page is zero-based here and one-based in the site URL. Results come from the
        /// thumbnail list and, unless onlyPostIds is set, from one extra request per post.
        /// </summary>
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var items = new List<ImageDataItem>();
            // With SafetyFilterOnly the method returns an empty array before making any request.
            if (ContentFilter == StandardContentFilter.SafetyFilterOnly)
                return items.ToArray();

            // Tags are joined with an encoded space between them and spaces become underscores
            // before URL encoding.
            var tagsStr = Settings.Tags.Count > 0 ? string.Join("%20", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_")))) : "";
            // Example: tags "blue sky" and "cat" on page 0 give "/post/list/blue_sky%20cat/1";
            // with no tags it is "/post/list/1".
            var url = BooruProfile.URL + string.Format("{0}/{1}{2}", _baseUrl, !string.IsNullOrWhiteSpace(tagsStr) ? tagsStr + "/" : "", page + 1);
            var navUri = new Uri(url);
            // The client is created on the first request and reused by later calls, including
            // autocomplete.
            HttpClient ??= Web.GetNewHttpClient(BooruProfile);
            await Task.Yield();
            var posts = new List<Post>();

            using (var drs = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(navUri)))
            {
                var rawHTML = await drs.Stream.ReadFullyAsStringAsync().ConfigureAwait(false);
                var doc = HtmlDocument.FromHtml(rawHTML.SanitizeHtml());
                var thumbLinkNodes = thumbLinkSelector.Find(doc.RootNodes);
                // A page without thumbnail links ends the call with an empty result.
                if (!thumbLinkNodes.Any())
                {
                    return items.ToArray();
                }

                foreach (var thumbLinkNode in thumbLinkNodes)
                {
                    // A thumbnail link without an img is skipped.
                    var thumbImgNode = thumbImageSelector.Find(new HtmlElementNode[] { thumbLinkNode }).FirstOrDefault();
                    if (thumbImgNode is null)
                        continue;

                    var tags = new List<TagReference>();
                    int score = 0;
                    // Stays "e" unless the title carries a "rating:" token.
                    string rating = "e";

                    // The title attribute carries the tags and metadata; a thumbnail without a
                    // title is skipped entirely, because everything below is inside this check.
                    thumbImgNode.Attributes.TryGetValue("title", out var title);
                    var desc = title?.Value;
                    if (title is not null)
                    {
                        thumbImgNode.Attributes.TryGetValue("width", out var width);
                        thumbImgNode.Attributes.TryGetValue("height", out var height);

                        // A missing width or height becomes 0.
                        var tW = int.Parse(width?.Value ?? "0");
                        var tH = int.Parse(height?.Value ?? "0");

                        var fW = 0;
                        var fH = 0;

                        var sizeInBytes = 0;

                        var htmlDecoded = WebUtility.HtmlDecode(desc);
                        // Text after each " // " is metadata; the part before the first one holds
                        // tags, score and rating. Example: "cat rating:s score:3 // 800x600 //
                        // 1.5MB" yields the segments "800x600" and "1.5MB".
                        var remainder = htmlDecoded.Contains(" // ") ? htmlDecoded.Split(" // ", StringSplitOptions.None).Skip(1) : null;
                        if (remainder is not null)
                        {
                            // Cuts the metadata off the end: in the example, 40 characters minus
                            // (7+4)+(5+4) leaves the 20 characters "cat rating:s score:3".
                            htmlDecoded = htmlDecoded.Substring(0, htmlDecoded.Length - remainder.Sum(x => x.Length + " // ".Length));
                            foreach (var rem in remainder)
                            {
                                // A segment with "x" is read as width x height, e.g. "800x600"
                                // sets 800 and 600.
                                if (rem.Contains("x"))
                                {
                                    var res = rem.Split("x", StringSplitOptions.None);
                                    fW = int.Parse(res[0]);
                                    fH = int.Parse(res[1]);
                                }
                                else if (rem.EndsWith("KB"))
                                {
                                    var numOnly = rem.Substring(0, rem.Length - "KB".Length);
                                    // Sizes use 1024 steps: "1.5MB" would give 1.5*1024*1024 =
                                    // 1572864 bytes.
                                    sizeInBytes = (int)(double.Parse(numOnly) * 1024);
                                }
                                else if (rem.EndsWith("MB"))
                                {
                                    var numOnly = rem.Substring(0, rem.Length - "MB".Length);
                                    sizeInBytes = (int)(double.Parse(numOnly) * 1024 * 1024);
                                }
                                else if (rem.EndsWith("GB"))
                                {
                                    var numOnly = rem.Substring(0, rem.Length - "GB".Length);
                                    sizeInBytes = (int)(double.Parse(numOnly) * 1024 * 1024 * 1024);
                                }
                                else if (rem.EndsWith("B"))
                                {
                                    // Checked last because "KB", "MB" and "GB" also end in "B".
                                    var numOnly = rem.Substring(0, rem.Length - "B".Length);
                                    sizeInBytes = int.Parse(numOnly);
                                }
                            }
                        }

                        // Each space-separated token is lower-cased; "score:" and "rating:" tokens
                        // set those values, and every other token becomes a tag.
                        foreach (var part in htmlDecoded.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (string.IsNullOrWhiteSpace(part))
                                continue;

                            var fixedStr = part.Trim().ToLower(CultureInfo.InvariantCulture);
                            if (fixedStr.StartsWith("score:", StringComparison.Ordinal))
                            {
                                // A negative score such as "score:-2" parses to -2.
                                score = int.Parse(fixedStr.Replace("score:", ""), CultureInfo.InvariantCulture);
                            }
                            else if (fixedStr.StartsWith("rating:", StringComparison.Ordinal))
                            {
                                rating = fixedStr.Substring("rating:".Length);
                            }
                            else
                            {
                                tags.Add(ParseTag(fixedStr));
                            }
                        }

                        // The id is taken from the link first and from the img only if the link
                        // has none.
                        if (thumbLinkNode.Attributes.TryGetValue("id", out var id) || thumbImgNode.Attributes.TryGetValue("id", out id))
                        {
                            if (thumbImgNode.Attributes.TryGetValue("src", out var src))
                            {
                                var numId = 0;
                                // Accepts ids like "thumb_123", "p123" or a plain "123", all
                                // giving 123.
                                if (id.Value.StartsWith("thumb_", StringComparison.Ordinal))
                                {
                                    numId = int.Parse(id.Value.Substring("thumb_".Length));
                                }
                                else if (id.Value.StartsWith("p", StringComparison.Ordinal))
                                {
                                    numId = int.Parse(id.Value.Substring(1));
                                }
                                else
                                {
                                    numId = int.Parse(id.Value);
                                }
                                // The full image gets only the title's dimensions here; its URL
                                // comes from the post page later, and sources start as null.
                                posts.Add(new Post
                                {
                                    postId = numId,
                                    thumbnail = new Shimmie2HTMLAPIHandler.Image
                                    {
                                        height = tH,
                                        url = src.Value,
                                        width = tW,
                                    },
                                    fullImage = new Shimmie2HTMLAPIHandler.Image
                                    {
                                        height = fH,
                                        width = fW,
                                    },
                                    rating = rating,
                                    score = score,
                                    sources = null,
                                    tags = tags,
                                    sizeInBytes = sizeInBytes,
                                });
                            }
                        }
                    }
                }
            }

            // Test profiles keep only the first two posts, which also limits the follow-up page
            // requests to two.
            if (BooruProfile.IsTestProfile && posts.Count > 2)
                posts.RemoveRange(2, posts.Count - 2);

            // Only the ids are returned, and no post pages are requested.
            if (onlyPostIds)
            {
                items.AddRange(posts.Select(x => new Booru.Models.ImageDataItem { PostId = x.postId }));
            }
            else
            {
                await Task.Yield();
                for (int i = 0; i < posts.Count; i++)
                {
                    var post = posts[i];
                    // Each post page is requested in turn over https, because the profile URL's
                    // http prefix is replaced.
                    using var drs2 = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(new Uri($"{BooruProfile.URL.Replace("http://", "https://")}/post/view/{post.postId}"))).ConfigureAwait(false);
                    var rawHTML2 = await drs2.Stream.ReadFullyAsStringAsync().ConfigureAwait(false);
                    var doc2 = HtmlDocument.FromHtml(rawHTML2.SanitizeHtml());

                    var fImgNode = imageInfoSelector.Find(doc2.RootNodes).FirstOrDefault();
                    var txt3 = fImgNode.Text;
                    var match = Regex.Match(txt3, @"Source[\s]+(.*)[\s]");
                    // The pattern has one group, so the count is 2 even when nothing matches; then
                    // the value is empty and sources end up null.
                    if (match.Groups?.Count == 2)
                    {
                        var str = match.Groups[1].Value.Trim();
                        // Only a well-formed absolute URI is kept as a source.
                        post.sources = !string.IsNullOrWhiteSpace(str) && Uri.IsWellFormedUriString(str, UriKind.Absolute) ? new List<string> { str } : null;
                    }
                    var postImageNode = postImageSelector.Find(doc2.RootNodes).First();
                    postImageNode.Attributes.TryGetValue("src", out var src);
                    // Keeps the dimensions parsed from the title and adds the URL from the
                    // main_image tag.
                    post.fullImage = new Image
                    {
                        url = src.Value,
                        height = post.fullImage.height,
                        width = post.fullImage.width,
                    };
                    // Post is a struct, so the edited copy has to be written back or the list
                    // keeps the old values.
                    posts[i] = post;
                    await Task.Yield();
                }
                await Task.Yield();

                foreach (var post in posts)
                {
                    // The medium, large and zoom images are never set on Post, so their URLs are
                    // null and those items stay null. Date is the default DateTime.
                    items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
                    {
                        SourceLink = string.Empty,
                        PostLink = Utilities.GetCompleteURL(string.Format("/index.php?page=post&s=view&id={0}", post.postId), BooruProfile.URL),
                        Thumbnail = post.thumbnail.url is null ? null : new ThumbnailImageData { Uri = new System.Uri(Utilities.GetCompleteURL(post.thumbnail.url, BooruProfile.URL)), Width = post.thumbnail.width, Height = post.thumbnail.height },
                        MediumImage = post.mediumImage.url is null ? null : new MediumImageData { Uri = new System.Uri(Utilities.GetCompleteURL(post.mediumImage.url, BooruProfile.URL)), Width = post.mediumImage.width, Height = post.mediumImage.height },
                        LargeImage = post.largeImage.url is null ? null : new LargeImageData { Uri = new System.Uri(Utilities.GetCompleteURL(post.largeImage.url, BooruProfile.URL)), Width = post.largeImage.width, Height = post.largeImage.height },
                        ZoomImage = post.zoomImage.url is null ? null : new ZoomImageData { Uri = new System.Uri(Utilities.GetCompleteURL(post.zoomImage.url, BooruProfile.URL)), Width = post.zoomImage.width, Height = post.zoomImage.height },
                        FullImage = post.fullImage.url is null ? null : new FullImageData { Uri = new System.Uri(Utilities.GetCompleteURL(post.fullImage.url, BooruProfile.URL)), Width = post.fullImage.width, Height = post.fullImage.height },
                        PageNumber = page,
                        Rating = RatingHelper.FromString(post.rating),
                        PostId = post.postId,
                        Score = post.score,
                        Date = post.date,
                        UpdatedOn = post.date,
                        Tags = post.tags,
                        Sources = post.sources,
                    }));
                }
            }

            await Task.Yield();
            return items.ToArray();
        }

        protected override string? DoGetRatingTag() => null;

        private TagReference ParseTag(string str)
        {
            str = str.ToLower();
            var type = TagType.Unknown;
            if (str.StartsWith("artist:", StringComparison.Ordinal))
            {
                type = TagType.Artist;
                str = str.Substring("artist:".Length);
            }
            if (str.StartsWith("character:", StringComparison.Ordinal))
            {
                type = TagType.Character;
                str = str.Substring("character:".Length);
            }
            if (str.StartsWith("series:", StringComparison.Ordinal))
            {
                type = TagType.Copyright;
                str = str.Substring("series:".Length);
            }
            if (str.StartsWith("streamer:", StringComparison.Ordinal))
            {
                type = TagType.Copyright;
                str = str.Substring("streamer:".Length);
            }

            return new TagReference()
            {
                Text = str.Replace("_", " "),
                Type = type,
            };
        }

        /// <summary>
        /// Spaces become underscores before encoding, e.g. "blue sky" is sent as s=blue_sky. The
        /// reply is read as a JSON object whose property names are tags and whose values are post
        /// counts.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            var results = new List<TagReference>();
            var str = BooruProfile.URL + "/api/internal/autocomplete?s={0}";
            str = string.Format(str, WebUtility.UrlEncode(text.Replace(" ", "_")));

            var url = new Uri(str);
            HttpClient ??= Web.GetNewHttpClient(BooruProfile);
            var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(url));
            await Task.Yield();

            // A reply of six characters or fewer is treated as having no suggestions and is not
            // parsed.
            if (json.Length > 6)
            {
                var res = JObject.Parse(json);
                foreach (var prop in res.Properties())
                {
                    var tr = ParseTag(prop.Name);
                    // The count must be an integer, or int.Parse throws.
                    tr.PostsCount = int.Parse(prop.Value.ToString());
                    tr.TagHighlight = TagHighlight.Suggestion;
                    results.Add(tr);
                }
            }
            return results.ToArray();
        }
        /// <summary>
        /// Holds one post's values between list parsing and item building; as a value type, each
        /// change must be stored back into its list slot.
        /// </summary>
        private struct Post
        {
            public long postId { get; set; }
            public List<string>? sources { get; set; }
            public List<TagReference> tags { get; set; }
            public int score { get; set; }
            public string rating { get; set; }
            public Image thumbnail { get; set; }
            public Image mediumImage { get; set; }
            public Image largeImage { get; set; }
            public Image zoomImage { get; set; }
            public Image fullImage { get; set; }
            public DateTime date { get; set; }
            public int sizeInBytes { get; set; }
        }
        /// <summary>
        /// A null url means the image is absent, and no ImageData is built for it.
        /// </summary>
        private struct Image
        {
            public string url;
            public int width;
            public int height;
        }
    }
}
