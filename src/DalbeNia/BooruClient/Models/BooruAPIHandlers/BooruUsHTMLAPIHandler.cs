/*
 * Scrapes a booru site's HTML pages to get post listings, and calls a JSON autocomplete endpoint
 * for tag suggestions. DoGetPostsAt first loads one search-results page and parses each
 * thumbnail's title attribute into score, rating and prefixed tags. Unless only post ids are
 * wanted, it then fetches each post's view page one at a time. That page refines tag categories
 * and supplies the size, the full image or video URL, and the date. The HttpClient is created on
 * first use and shared by both request paths, and the content filter is read through Settings.
 */
#nullable enable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftCircuits.HtmlMonkey;
using System;
using System.Collections.Generic;
using System.IO;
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

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers;

[JsonObject(MemberSerialization.OptIn)]
public class BooruUsHTMLAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
{
    /// <summary>
    /// Serialization is opt-in, so only the short-keyed members and the obsolete setters below are
    /// written to or read from JSON.
    /// </summary>
    internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;

    internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

    public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

    [JsonProperty("ppp")]
    public override int PostsPerPage { get; set; } = 20;

    /// <summary>
    /// Forwards to Settings, so this handler has no separate filter state; DoGetPostsAt and
    /// DoGetRatingTag both read it from there.
    /// </summary>
    public StandardContentFilter ContentFilter
    {
        get => Settings.ContentFilter;
        set => Settings.ContentFilter = value;
    }

    [JsonIgnore]
    public AuthenticationType AuthenticationType => AuthenticationType.Basic;

    /// <inheritdoc cref="IAuthenticableAPIHandler.Username"/>
    [JsonProperty("u")]
    public string? Username { get; set; }

    /// <inheritdoc cref="IAuthenticableAPIHandler.Password"/>
    [JsonProperty("p")]
    public string? Password { get; set; }

    /// <summary>
    /// These setters are write-only and keyed by the full property names, so JSON that uses those
    /// keys still fills the short-keyed properties.
    /// </summary>
    [Obsolete, JsonProperty(nameof(PostsPerPage))]
    public override int PostsPerPageEX
    {
        set => this.PostsPerPage = value;
    }

    [Obsolete, JsonProperty(nameof(Username))]
    public string UsernameEX
    {
        set => this.Username = value;
    }

    [Obsolete, JsonProperty(nameof(Password))]
    public string PasswordEX
    {
        set => this.Password = value;
    }

    /// <summary>
    /// The selectors are parsed once per instance and reused for every page. The same
    /// "div.container" pattern serves as the error box on the list page and as the post body on the
    /// view page.
    /// </summary>
    private readonly SelectorCollection errorMessageSelector = Selector.ParseSelector("div.container");
    private readonly SelectorCollection thumbnailContainerSelector = Selector.ParseSelector("div.thumbail-container > div");
    private readonly SelectorCollection thumbnailLinkSelector = Selector.ParseSelector("a");
    private readonly SelectorCollection thumbnailImageSelector = Selector.ParseSelector("img");
    private readonly SelectorCollection postContainerSelector = Selector.ParseSelector("div.container");
    private readonly SelectorCollection tagSelector = Selector.ParseSelector("li");
    private readonly SelectorCollection tagTextSelector = Selector.ParseSelector("a");
    private readonly SelectorCollection imgSelector = Selector.ParseSelector("img");
    private readonly SelectorCollection videoSourceSelector = Selector.ParseSelector("video > source");
    private readonly SelectorCollection pageNumbersSelector = Selector.ParseSelector("div.pagination > b");

    public BooruUsHTMLAPIHandler()
    {
    }

#nullable disable
    /// <summary>
    /// Intermediate scrape results, filled in two passes (list page, then view page) before
    /// conversion to ImageDataItem.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class Post
    {
        public long postId { get; set; }

        public List<string> sources { get; set; }
        public Tag[] tags { get; set; }
        public int score { get; set; }
        public string rating { get; set; }
        public Image thumbnail { get; set; }
        public Image mediumImage { get; set; }
        public Image largeImage { get; set; }
        public Image zoomImage { get; set; }
        public Image fullImage { get; set; }
        public DateTime date { get; set; }
    }

    [JsonObject(MemberSerialization.OptOut)]
    public class Tag
    {
        public string text;
        /// <summary>
        /// Holds a TagType value cast to int, so it can be overwritten once the view page reveals
        /// the tag's category.
        /// </summary>
        public int type;
    }

    [JsonObject(MemberSerialization.OptOut)]
    public class Image
    {
        public string url;
        public int width;
        public int height;
    }
#nullable enable

    protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
    {
        List<ImageDataItem> results = new List<ImageDataItem>();

        // With no rating allowed at all, nothing is requested and an empty array is returned.
        if (ContentFilter == StandardContentFilter.None) return results.ToArray();

        // Tags are joined with '+', each already URL-encoded with spaces as underscores. With no
        // tags the literal query "all" is sent. The count is taken from Settings.Tags but the
        // values from TagsSearched.
        string tags = Settings.Tags.Count > 0 ? string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_")))) : "all";
        int profilePage = page;
        string URL = BooruProfile.URL + $"/index.php?r=posts/index&q={tags}&page={profilePage}";
        Uri imageListPageUri = new Uri(URL);

        // The client is created lazily and kept for later calls, including tag suggestions.
        HttpClient ??= Web.GetNewHttpClient(BooruProfile, false);

        await Task.Yield();

        List<Post> posts = new List<Post>();

        using Web.DisposableResponseStream responseA = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(imageListPageUri));
        {
            String responseTextA = await StreamHelper.ReadFullyAsStringAsync(responseA.Stream);
            HtmlDocument htmlDocumentA = HtmlDocument.FromHtml(responseTextA);

            IEnumerable<HtmlElementNode> postsA = thumbnailContainerSelector.Find(htmlDocumentA.RootNodes);
            // No thumbnails is not by itself treated as the end. Only the two error texts below
            // end the call early; otherwise the pagination check decides.
            if (!postsA.Any())
            {
                var errorMessages = errorMessageSelector.Find(htmlDocumentA.RootNodes);

                // Past the first page, any container whose text contains "id:" is taken as the end
                // of the listing.
                if (page > 0)
                {
                    if (errorMessages.Any(x => x.Text?.Contains("id:") ?? false))
                    {
                        return results.ToArray();
                    }
                }

                if (errorMessages.Any(x => x.Text?.ToLower().Contains("no results") ?? false))
                {
                    return results.ToArray(); //there are no results for this query
                }
            }

            IEnumerable<HtmlElementNode> pages = pageNumbersSelector.Find(htmlDocumentA.RootNodes);

            bool isPageValid = false;
            foreach (HtmlElementNode p in pages)
            {
                // The bold pagination entry marks the current page, and the site counts from one.
                // For example, page 0 is valid only if a bold "1" is present. If no entry matches,
                // the call returns empty even when thumbnails were found.
                if (p.Text?.Trim().Equals((page + 1).ToString()) == true)
                {
                    isPageValid = true;
                    break;
                }
            }
            if (!isPageValid)
            {
                return results.ToArray();
            }

            foreach (var element in postsA)
            {
                List<Tag> tagz = new List<Tag>();
                int score = 0;
                string rating = "e";

                // Despite the names, imageContainerElement is the element's first anchor and
                // linkElement is the first img inside that anchor.
                HtmlElementNode imageContainerElement = thumbnailLinkSelector.Find(new HtmlNode[] { element }).First();
                HtmlElementNode linkElement = thumbnailImageSelector.Find(new HtmlNode[] { imageContainerElement }).First();
                linkElement.Attributes.TryGetValue("title", out var attr);

                // The decoded title is a ", "-separated list. For example, "score:5, rating:s,
                // artist:foo_bar, cat" yields score 5, rating "s", an Artist tag "foo_bar" and an
                // Unknown tag "cat". Items are lowercased before matching.
                foreach (var item in WebUtility.HtmlDecode(attr.Value).Split(", ", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        string t = item.Trim().ToLower();
                        if (t.StartsWith("score:"))
                        {
                            score = Convert.ToInt32(t.Replace("score:", ""));
                        }
                        else if (t.StartsWith("rating:"))
                        {
                            rating = t.Substring("rating:".Length);
                        }
                        else
                        {
                            var type = TagType.Unknown;

                            if (t.StartsWith("artist:")) { type = TagType.Artist; t = t.Substring("artist:".Length); }
                            if (t.StartsWith("character:")) { type = TagType.Character; t = t.Substring("character:".Length); }
                            if (t.StartsWith("series:")) { type = TagType.Copyright; t = t.Substring("series:".Length); }

                            tagz.Add(new Tag() { text = t.Trim(), type = (int)type });
                        }
                    }
                }

                // The post id is taken from the anchor's id attribute, or from the img's if the
                // anchor has none. Only ids above zero produce a post.
                imageContainerElement.Attributes.TryGetValue("id", out var pstId);

                if (pstId == null)
                    linkElement.Attributes.TryGetValue("id", out pstId);

                if (pstId != null && int.Parse(pstId.Value) > 0)
                {
                    linkElement.Attributes.TryGetValue("src", out var tsmb);

                    posts.Add(new Post()
                    {
                        postId = long.Parse(pstId.Value),
                        thumbnail = new Image()
                        {
                            url = tsmb.Value
                        },
                        rating = rating,
                        score = score,
                        sources = null,
                        tags = tagz.ToArray()
                    });
                }
            }
        }

        // In id-only mode the view pages are never fetched, so no tags, sizes or URLs are
        // returned.
        if (onlyPostIds)
        {
            results.AddRange(posts.Select(x => new ImageDataItem() { PostId = x.postId }));
        }
        else
        {
            // Each post costs one extra request, made sequentially. The post is updated in place
            // and stored back at the same index.
            for (int i = 0; i < posts.Count; i++)
            {
                var post = posts[i];

                using var responseB = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(new Uri($"{BooruProfile.URL}/index.php?r=posts/view&id={post.postId}")));
                {
                    String responseTextB = await StreamHelper.ReadFullyAsStringAsync(responseB.Stream);
                    HtmlDocument htmlDocumentB = HtmlDocument.FromHtml(responseTextB);
                    // Only the first "div.container" on the view page is searched for tags, stats
                    // and media.
                    HtmlElementNode postDataContainer = postContainerSelector.Find(htmlDocumentB.RootNodes).First();

                    {
                        IEnumerable<HtmlElementNode> tagNodes = tagSelector.Find(new HtmlNode[] { postDataContainer });

                        // The flag is never reset. Once any li has fewer than two child nodes, it
                        // and every later li are treated as plain stat lines, so tag items must
                        // come before the stats.
                        bool AreCategoriesAvailable = true;

                        foreach (var tag in tagNodes)
                        {
                            tag.Attributes.TryGetValue("class", out var cls);
                            var type = cls.Value;

                            string tagText = string.Empty;
                            if (tag.Children.Count < 2)
                                AreCategoriesAvailable = false;

                            if (AreCategoriesAvailable)
                            {
                                HtmlElementNode tagTextElement = tagTextSelector.Find(new HtmlNode[] { tag }).First();
                                tagText = tagTextElement.Text;
                            }
                            else
                            {
                                tagText = tag.Text;
                            }

                            if (AreCategoriesAvailable)
                            {
                                // The anchor text must equal the tag text from the thumbnail title
                                // exactly, and that text was lowercased. A tag that is not found
                                // keeps its earlier type, and unknown class names change nothing.
                                var tagRef = post.tags.Where(x => x.text == tagText).FirstOrDefault();
                                if (tagRef != null)
                                {
                                    switch (type)
                                    {
                                        case "artist-tag":
                                            tagRef.type = (int)TagType.Artist;
                                            break;
                                        case "character-tag":
                                            tagRef.type = (int)TagType.Character;
                                            break;
                                        case "copyright-tag":
                                            tagRef.type = (int)TagType.Copyright;
                                            break;
                                        case "general-tag":
                                            tagRef.type = (int)TagType.General;
                                            break;
                                        case "metadata-tag":
                                            tagRef.type = (int)TagType.Metadata;
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // The date is the time of scraping, set whenever a stat line is
                                // seen. A post with no stat lines keeps the default DateTime.
                                post.date = DateTime.Now;

                                if (tagText.StartsWith("Score: "))
                                {
                                    int.TryParse(tagText.Substring("Score: ".Length).Split(" ")[0], out var scr);
                                    post.score = scr;
                                }
                                else if (tagText.StartsWith("Size: "))
                                {
                                    // For example, "Size: 1200w x 800h" splits on "x" into "1200w
                                    // " and " 800h". Trimming, then removing the trailing letter,
                                    // gives width 1200 and height 800. A failed parse leaves 0.
                                    int.TryParse(tagText.Substring("Size: ".Length).Split("x")[0].Trim().TrimEnd('w'), out var w);
                                    int.TryParse(tagText.Substring("Size: ".Length).Split("x")[1].Trim().TrimEnd('h'), out var h);

                                    // This first guess at the full URL is built from the thumbnail
                                    // URL. It drops "thumbnail_", inserts "/images" after the host
                                    // and swaps "assets" for "img". The media search below
                                    // replaces it when a match is found.
                                    post.fullImage = new Image()
                                    {
                                        url = post.thumbnail.url.Replace("thumbnail_", "").Replace(BooruProfile.FQDN, $"{BooruProfile.FQDN}/images").Replace("assets", "img"),
                                        width = w,
                                        height = h
                                    };

                                    (double x, double y) dim = ScaleHelper.DownscaleToFitDimensions((w, h), (270, 270));
                                    // Thumbnail dimensions are not in the listing, so they are
                                    // derived from the full size scaled down to fit a 270 by 270
                                    // box.
                                    post.thumbnail.width = (int)dim.x;
                                    post.thumbnail.height = (int)dim.y;
                                }
                            }
                        }
                    }

                    {
                        IEnumerable<HtmlElementNode> sources = imgSelector.Find(new HtmlNode[] { postDataContainer });

                        bool hasURL = false;

                        foreach (var source in sources)
                        {
                            if (source.Attributes.TryGetValue("src", out var attr))
                            {
                                // Files are matched by base name, ignoring extension. For example,
                                // a thumbnail ".../thumbnail_abc.jpg" matches an img
                                // ".../abc.png". The first match wins.
                                if (Path.GetFileNameWithoutExtension(attr.Value) == Path.GetFileNameWithoutExtension(post.thumbnail.url.Replace("thumbnail_", "")))
                                {
                                    post.fullImage.url = attr.Value;
                                    hasURL = true;
                                    break;
                                }
                            }
                        }

                        IEnumerable<HtmlElementNode> videoSources = videoSourceSelector.Find(new HtmlNode[] { postDataContainer });

                        foreach (var source in videoSources)
                        {
                            if (source.Attributes.TryGetValue("src", out var attr))
                            {
                                if (Path.GetFileNameWithoutExtension(attr.Value) == Path.GetFileNameWithoutExtension(post.thumbnail.url.Replace("thumbnail_", "")))
                                {
                                    // A matching video source replaces the URL unless the current
                                    // URL already ends in ".mp4". Either way it counts as found.
                                    if (!post.fullImage.url.ToLower().EndsWith(".mp4"))
                                        post.fullImage.url = attr.Value;
                                    hasURL = true;
                                }
                            }
                        }

                        // The exception ends the whole call, so one post without a matching image
                        // or video loses the entire page.
                        if (!hasURL)
                            throw new Exception("Failed to read image URL");
                    }

                    posts[i] = post;
                }

                await Task.Yield();
            }

            await Task.Yield();

            foreach (var post in posts)
            {
                // Tag text goes back from underscores to spaces. Date and UpdatedOn are the same
                // scrape time, and no source link is known.
                results.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                {
                    SourceLink = string.Empty,

                    PostLink = Utilities.GetCompleteURL($"/index.php?r=posts/view&id={post.postId}", BooruProfile.URL),

                    PageNumber = page,

                    Rating = RatingHelper.FromString(post.rating),

                    PostId = post.postId,

                    Tags = post.tags.Select(t => new TagReference()
                    {
                        CompositeText = t.text.Replace("_", " "),
                        Type = (TagType)t.type
                    }).ToList(),

                    Thumbnail = post.thumbnail.url == null ? null : new ThumbnailImageData
                    {
                        Uri = new Uri(post.thumbnail.url),
                        Width = post.thumbnail.width,
                        Height = post.thumbnail.height,
                    },

                    FullImage = post.fullImage.url == null ? null : new FullImageData
                    {
                        Uri = new Uri(post.fullImage.url),
                        Width = post.fullImage.width,
                        Height = post.fullImage.height,
                    },

                    Score = post.score,

                    Date = post.date,
                    UpdatedOn = post.date,

                    Sources = post.sources
                }));
            }
        }

        await Task.Yield();

        return results.ToArray();
    }

    /// <summary>
    /// Each combination of allowed ratings becomes a single include or exclude tag. For example,
    /// Safe with Questionable becomes "-rating:explicit". All, None and any combination not listed
    /// add no rating tag.
    /// </summary>
    protected override string? DoGetRatingTag()
    {
        switch (this.ContentFilter)
        {
            case StandardContentFilter.Safe: return "rating:safe";
            case StandardContentFilter.Safe | StandardContentFilter.Questionable: return "-rating:explicit";
            case StandardContentFilter.Safe | StandardContentFilter.Explicit: return "-rating:questionable";
            case StandardContentFilter.All: return null;
            case StandardContentFilter.Questionable: return "rating:questionable";
            case StandardContentFilter.Questionable | StandardContentFilter.Explicit: return "-rating:safe";
            case StandardContentFilter.Explicit: return "rating:explicit";

            case StandardContentFilter.None:
            default:
                return null;
        }
    }

    internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
    {
        var results = new List<TagReference>();

        // Suggestions are only fetched when the profile URL contains "danbooru.donmai.us"; for any
        // other site an empty result is returned.
        if (BooruProfile.URL.Contains("danbooru.donmai.us"))
        {
            // The doubled braces survive interpolation as "{0}", which string.Format then fills.
            // For example, "blue eyes" is sent as "blue_eyes", URL-encoded.
            var request = $"{BooruProfile.URL}/tags/autocomplete.json?search%5Bname_matches%5D={{0}}";
            request = string.Format(request, WebUtility.UrlEncode(text.Replace(' ', '_')));

            var requestUri = new Uri(request);

            HttpClient ??= Web.GetNewHttpClient(BooruProfile, false);

            string json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(requestUri));

            await Task.Yield();

            // Each array entry must carry "name", "category" and "post_count". The category number
            // is read as a DanbooruCategoryType before it is mapped to this app's tag type.
            var jresult = Newtonsoft.Json.Linq.JArray.Parse(json);
            foreach (var jObject in jresult)
            {
                await Task.Yield();
                results.Add(new TagReference()
                {
                    CompositeText = Utilities.ToBooruNavTagFormat(jObject["name"].Value<string>()),
                    Type = Utilities.ToBooruNavType((DanbooruCategoryType)jObject["category"].Value<int>()),
                    PostsCount = jObject["post_count"].Value<int>(),
                    TagHighlight = TagHighlight.Suggestion
                });
            }
        }

        return results.ToArray();
    }
}
