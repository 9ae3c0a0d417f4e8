/*
 * Fetches posts and tag suggestions from Safebooru-style sites. Posts come from the dapi listing:
 * its markup is parsed with HtmlMonkey selectors into private Post records, whose URLs are then
 * adjusted before each one is mapped to an ImageDataItem. Tag suggestions come from one of three
 * autocomplete endpoints, chosen by TagSuggestionsAttemptsRemaining modulo 3 and by flags that
 * record which endpoint has already worked. Those suggestions are then queued for type
 * identification. Credentials and posts-per-page are serialized under short JSON names, and
 * obsolete setters still accept the longer names.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;


using Newtonsoft.Json;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using static BooruNav.State;
using Newtonsoft.Json.Linq;
using DalbeNia.Services;
using SoftCircuits.HtmlMonkey;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.Helpers;
using DalbeNia.BooruClient.Enums;
using DalbeNia.Booru.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// <seealso href="https://safebooru.org"/>
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SafebooruAPIHandler : BooruAPIHandler, IStrengthenedFilteringAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Created on first use by the autocomplete.php branch of DoGetTagSuggestionsFor and reused
        /// by later calls to stream-deserialize TagSuggestion objects.
        /// </summary>
        private Newtonsoft.Json.JsonSerializer jsonSerializer;

        /// <summary>
        /// This class represents a post in Safebooru.
        /// </summary>
        private struct Post
        {
            /// <summary>
            /// Each property mirrors one attribute of a post element. Numeric attributes that are
            /// missing or blank become 0, and text attributes that are missing become null.
            /// </summary>
            internal long id { get; set; }
            internal string source { get; set; }
            internal string tags { get; set; }
            internal int preview_height { get; set; }
            internal int preview_width { get; set; }
            internal string preview_url { get; set; }
            internal int sample_height { get; set; }
            internal int sample_width { get; set; }
            internal string sample_url { get; set; }
            internal int height { get; set; }
            internal int width { get; set; }
            internal string file_url { get; set; }
            internal string rating { get; set; }
            internal string created_at { get; set; }
            internal int score { get; set; }
            /// <summary>
            /// Nullable because the change and parent_id attributes may be absent. A null change
            /// makes UpdatedOn fall back to created_at.
            /// </summary>
            internal int? change { get; set; }
            internal int? parent_id { get; set; }
        }

        /// <summary>
        /// This class represents a list of posts or pools in Safebooru with additional information like counts. 
        /// </summary>
        /// <typeparam name="T">Any type, usually used with results of Posts and Pools.</typeparam>
        private struct Result<T>
        {
            /// <summary>
            /// Count and Offset are read from the posts root element, and Items holds one entry per
            /// post child element.
            /// </summary>
            internal int Count { get; set; }
            internal T[] Items { get; set; }
            internal int Offset { get; set; }
        }

        /// <summary>
        /// Represents a tag suggestion in Safebooru.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct TagSuggestion
        {
            /// <summary>
            /// The text of the tag.
            /// </summary>
            public string label { get; set; }

            /// <summary>
            /// The text of the tag. Used in text searches.
            /// </summary>
            public string value { get; set; }
        }

        /// <summary>
        /// Exposes to the base handler how good this handler's support for the site is.
        /// </summary>
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;
        /// <summary>
        /// Pairs of host and scheme that this handler accepts, here the same host over https and
        /// http.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs => new (string, string)[] {
            ("safebooru.org", "https"),
            ("safebooru.org", "http")
        };

        /// <summary>
        /// Each flag is set after its autocomplete endpoint has returned parsed results. From then
        /// on the flag forces its branch to be chosen, ahead of the remainder test on
        /// TagSuggestionsAttemptsRemaining.
        /// </summary>
        bool succededWithA = false;
        bool succededWithB = false;
        bool succededWithC = false;

        /// <summary>
        /// Only these four categories are reported as supported, so other tag types are not offered
        /// for this site.
        /// </summary>
        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        /// <summary>
        /// The amount of posts that will be shown per page by the API.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// DO NOT USE.
        /// </summary>
        [Obsolete, JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <inheritdoc/>
        [JsonIgnore]
        public DalbeNia.Enums.AuthenticationType AuthenticationType => DalbeNia.Enums.AuthenticationType.Basic;

        /// <inheritdoc/>
        [JsonProperty("u")]
        public string Username { get; set; }

        /// <summary>
        /// DO NOT USE.
        /// </summary>
        [Obsolete, JsonProperty("Username")]
        public string UsernameEX { set => Username = value; }

        /// <inheritdoc/>
        [JsonProperty("p")]
        public string Password { get; set; }

        /// <summary>
        /// DO NOT USE.
        /// </summary>
        [Obsolete, JsonProperty("Password")]
        public string PasswordEX { set => Password = value; }

        /// <summary>
        /// Indicates if this handler should only work with Safebooru.
        /// </summary>
        protected virtual bool IsSafebooruOnly => true;

        /// <summary>
        /// Matches the root posts element, whose count and offset attributes describe the whole
        /// result set.
        /// </summary>
        readonly SelectorCollection postsHeaderSelector = Selector.ParseSelector("posts");
        /// <summary>
        /// Matches each post element that is a direct child of posts; every match becomes one Post.
        /// </summary>
        readonly SelectorCollection postsSelector = Selector.ParseSelector("posts > post");

        /// <summary>
        /// Initializes a new instance of the <see cref="SafebooruAPIHandler"/> with parameters for JSON deserialization.
        /// </summary>
        public SafebooruAPIHandler()
        {
            // Nine is a multiple of three, so 9 % 3 == 0 and the first suggestion request goes to
            // the autocomplete2 endpoint.
            TagSuggestionsAttemptsRemaining = 9;
        }

        /// <summary>
        /// Returns an empty array when the host does not match, when the response has no posts
        /// element or no post children, or when an InvalidOperationException is raised. In that
        /// last case, items mapped before the error are still returned.
        /// </summary>
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<ImageDataItem> items = new List<ImageDataItem>();
            // When IsSafebooruOnly is true, any profile whose host is not exactly safebooru.org
            // gets no posts. Subclasses can override the property to lift this.
            if (IsSafebooruOnly && !BooruProfile.FQDN.Equals("safebooru.org"))
                return items.ToArray();

            // Spaces inside a tag become underscores before encoding, and separate tags are joined
            // with '+', so the tags "blue sky" and "cat" become "blue_sky+cat" after encoding.
            string tags = string.Join("+", TagsSearched.Select(t => StringHelper.UrlEncodeAndEscapeOperators(t.CompositeText.Replace(" ", "_"), true)));
            // The page number is passed straight as pid, so page=2 with itemsPerPage=20 produces
            // "...index.php?limit=20&page=dapi&s=post&q=index&tags=...&pid=2".
            string url = string.Format("{0}/index.php?limit={1}&page=dapi&s=post&q=index&tags={2}&pid={3}",
                BooruProfile.URL, itemsPerPage, tags, page);
            Uri navUri = new Uri(url);
            // Yielding makes the rest of the method run as a continuation, so the caller gets
            // control back before the request starts.
            await Task.Yield();
            string html = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));
            try
            {
                HtmlDocument document = HtmlDocument.FromHtml(html);
                // A response without a posts root element, such as an error page, ends the call
                // with an empty result.
                HtmlElementNode postsList = postsHeaderSelector.Find(document.RootNodes).FirstOrDefault();
                if (postsList is null) { return items.ToArray(); }
                var postsNodes = postsSelector.Find(document.RootNodes);

                // Every number is parsed with the invariant culture, so digit parsing does not
                // depend on the user's locale. A present but non-numeric value makes int.Parse
                // throw a FormatException, which the catch below does not handle.
                Result<Post> posts = new Result<Post>
                {
                    Count = postsList.Attributes.TryGetValue("count", out var temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                    Offset = postsList.Attributes.TryGetValue("offset", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                    Items = postsNodes.Select(post => new Post
                    {
                        change = post.Attributes.TryGetValue("change", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : new int?(),
                        created_at = post.Attributes.TryGetValue("created_at", out temp) ? temp.Value : null,
                        file_url = post.Attributes.TryGetValue("file_url", out temp) ? temp.Value : null,
                        height = post.Attributes.TryGetValue("height", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        id = post.Attributes.TryGetValue("id", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? long.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        parent_id = post.Attributes.TryGetValue("parent_id", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : new int?(),
                        preview_height = post.Attributes.TryGetValue("preview_height", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        preview_url = post.Attributes.TryGetValue("preview_url", out temp) ? temp.Value : null,
                        preview_width = post.Attributes.TryGetValue("preview_width", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        rating = post.Attributes.TryGetValue("rating", out temp) ? temp.Value : null,
                        sample_height = post.Attributes.TryGetValue("sample_height", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        sample_url = post.Attributes.TryGetValue("sample_url", out temp) ? temp.Value : null,
                        sample_width = post.Attributes.TryGetValue("sample_width", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        score = post.Attributes.TryGetValue("score", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0,
                        source = post.Attributes.TryGetValue("source", out temp) ? temp.Value : null,
                        tags = post.Attributes.TryGetValue("tags", out temp) ? temp.Value : null,
                        width = post.Attributes.TryGetValue("width", out temp) && !string.IsNullOrWhiteSpace(temp.Value) ? int.Parse(temp.Value, CultureInfo.InvariantCulture) : 0
                    }).ToArray()
                };


                if (posts.Items is null || posts.Items.Length == 0)
                    return items.ToArray();

                for (int ix = 0; ix < posts.Items.Length; ix++)
                {
                    var i = posts.Items[ix];
                    // Yields between posts so that mapping a long page does not hold the thread in
                    // one stretch.
                    await Task.Yield();

                    // Replaces the thumbnail's extension with .jpg, cutting at the last dot, so
                    // "thumbnails/1/thumbnail_x.png" becomes "thumbnails/1/thumbnail_x.jpg".
                    i.preview_url = i.preview_url.Substring(0, i.preview_url.LastIndexOf('.')) + ".jpg";
                    // The full file is used as the sample when there is no sample URL, when the
                    // sample URL equals the file URL, or when the sample has the same dimensions
                    // as the full image. Otherwise the sample's extension becomes .jpg. A sample
                    // that falls back to file_url later makes LargeImage null.
                    if (i.sample_url is null || (i.file_url.Equals(i.sample_url) || (i.sample_width == i.width && i.sample_height == i.height)))
                        i.sample_url = i.file_url;
                    else
                        i.sample_url = i.sample_url.Substring(0, i.sample_url.LastIndexOf('.')) + ".jpg";

                    // Runs only for profiles whose host has 'x' as its third character from the
                    // end.
                    if (BooruProfile.FQDN[BooruProfile.Fqdn.Length - 3] == 'x')
                    {
                        if (i.preview_url != null)
                        {
                            var index = i.preview_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                            if (i.preview_url[index] != '/')
                            {
                                i.preview_url = i.preview_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + '/');
                            }
                        }
                        // The same check as for the thumbnail, applied to the sample URL.
                        if (i.sample_url != null)
                        {
                            var index = i.sample_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                            if (i.sample_url[index] != '/')
                            {
                                i.sample_url = i.sample_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + '/');
                            }
                        }
                        // The same check again, applied to the full-file URL.
                        if (i.file_url != null)
                        {
                            var index = i.file_url.IndexOf(BooruProfile.Fqdn) + BooruProfile.Fqdn.Length + 1;
                            if (i.file_url[index] != '/')
                            {
                                i.file_url = i.file_url.Replace(BooruProfile.Fqdn, BooruProfile.Fqdn + '/');
                            }
                        }
                    }

                    // The post link is built from the post id against the profile's base URL, and
                    // relative file, sample and preview URLs are completed against that same base.
                    items.Add(ImageDataItemPropagator.Propagate(new ImageDataItem()
                    {
                        PostLink = Utilities.GetCompleteURL($"/index.php?page=post&s=view&id={i.id}", BooruProfile.URL),
                        SourceLink = i.source,
                        PageNumber = page,
                        PostId = i.id,
                        Rating = RatingHelper.FromString(i.rating),
                        Tags = WebUtility.HtmlDecode(i.tags).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => new TagReference
                        {
                            CompositeText = t.Trim().Replace('_', ' '),
                        }).ToList(),
                        FullImage = new FullImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(i.file_url, BooruProfile.URL)),
                            Width = i.width,
                            Height = i.height
                        },
                        LargeImage = i.file_url.Equals(i.sample_url) ? null : new MediumImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(i.sample_url, BooruProfile.URL)),
                            Width = i.sample_width,
                            Height = i.sample_height
                        },
                        Thumbnail = new ThumbnailImageData
                        {
                            Uri = new Uri(Utilities.GetCompleteURL(i.preview_url, BooruProfile.URL)),
                            Width = i.preview_width,
                            Height = i.preview_height
                        },
                        ParentId = i.parent_id,
                        Score = i.score,
                        Date = DateTime.ParseExact(i.created_at, "ddd MMM dd HH:mm:ss K yyyy", CultureInfo.InvariantCulture),
                        UpdatedOn = TimeHelper.UnixTimeStampToDateTime(i.change) ?? DateTime.ParseExact(i.created_at, "ddd MMM dd HH:mm:ss K yyyy", CultureInfo.InvariantCulture),
                        Source = i.source,
                    }));
                }
            }
            catch (InvalidOperationException)
            {
                // Returns the posts mapped so far instead of failing the whole page. For example,
                // if the third post throws, the first two are still returned.
                return items.ToArray();
            }
            return items.ToArray();
        }

        /// <summary>
        /// Runs only while attempts remain or once some endpoint has worked. Otherwise it returns
        /// an empty list, which is still passed to TagIdentifier.
        /// </summary>
        internal async override Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            List<TagReference> results = new List<TagReference>();

            if (TagSuggestionsAttemptsRemaining > 0 || succededWithA || succededWithB || succededWithC)
            {
                string jsonResponse;
                // The first branch whose remainder matches or whose flag is set wins. So once
                // succededWithA is set, every later call uses autocomplete2, whatever the counter
                // holds. With no flags set, 9, 8 and 7 remaining pick the first, third and second
                // branch in turn.
                if (TagSuggestionsAttemptsRemaining % 3 == 0 || succededWithA)
                {
                    // This endpoint returns a JSON array of objects carrying label, category and
                    // post_count. Those fields give the tag text, tag type and usage count
                    // directly.
                    string url = BooruProfile.URL + "/index.php?page=autocomplete2&term={0}&type=tag_query";
                    url = string.Format(url, WebUtility.UrlEncode(text.Replace(" ", "_")));
                    Uri uri = new Uri(url);

                    // A client is created only when none exists yet, and it is then kept on the
                    // handler for later requests.
                    if (HttpClient is null)
                        HttpClient = Web.GetNewHttpClient(BooruProfile, false);

                    jsonResponse = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
                    await Task.Yield();
                    JArray array = JArray.Parse(jsonResponse);
                    foreach (JToken jObject in array)
                    {
                        await Task.Yield();
                        results.Add(new TagReference()
                        {
                            CompositeText = Utilities.ToBooruNavTagFormat(jObject["label"].Value<string>()),
                            Type = Utilities.ToBooruNavType(jObject["category"].Value<string>()),
                            PostsCount = jObject["post_count"].Value<int>(),
                            TagHighlight = TagHighlight.Suggestion,
                        });
                    }
                    // Set only after the whole response parsed, so an exception above leaves the
                    // flag unset and does not pin this endpoint.
                    succededWithA = true;
                }
                else if (TagSuggestionsAttemptsRemaining % 3 == 1 || succededWithB)
                {
                    // The term only has its spaces replaced with underscores here, and is appended
                    // to the query without URL encoding.
                    string url = BooruProfile.URL + "/autocomplete.php?q=" + text.Replace(" ", "_");
                    Uri uri = new Uri(url);
                    jsonSerializer ??= new JsonSerializer();
                    using (var drs = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(uri)))
                    using (var sr = new StreamReader(drs.Stream))
                    using (JsonReader reader = new JsonTextReader(sr))
                    {
                        // Expects a top-level array. If the first token is anything else, the
                        // using blocks close with no results, yet succededWithB is still set.
                        reader.Read();
                        if (reader.TokenType == JsonToken.StartArray)
                        {
                            reader.Read();
                            // Deserialize consumes one whole object and leaves the reader on its
                            // EndObject. The Read below then moves to the next StartObject or to
                            // EndArray, and EndArray ends the loop.
                            while (reader.TokenType == JsonToken.StartObject)
                            {
                                var tagSuggestion = jsonSerializer.Deserialize<TagSuggestion>(reader);
                                await Task.Yield();
                                results.Add(new TagReference()
                                {
                                    CompositeText = Utilities.ToBooruNavTagFormat(tagSuggestion.value),
                                    TagHighlight = TagHighlight.Suggestion,
                                });
                                reader.Read();
                            }
                        }
                    }
                    succededWithB = true;
                }
                else if (TagSuggestionsAttemptsRemaining % 3 == 2 || succededWithC)
                {
                    // This endpoint returns a plain JSON array of tag strings, so each element is
                    // read as a string with no category or count.
                    string url = BooruProfile.URL + "/index.php?page=autocomplete&term={0}";
                    url = string.Format(url, WebUtility.UrlEncode(text.Replace(" ", "_")));
                    Uri uri = new Uri(url);

                    if (HttpClient is null)
                        HttpClient = Web.GetNewHttpClient(BooruProfile, false);

                    jsonResponse = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
                    await Task.Yield();
                    JArray array = JArray.Parse(jsonResponse);
                    foreach (JToken jObject in array)
                    {
                        await Task.Yield();
                        results.Add(new TagReference()
                        {
                            CompositeText = Utilities.ToBooruNavTagFormat(jObject.Value<string>()),
                            TagHighlight = TagHighlight.Suggestion,
                        });
                    }
                    // As with the other endpoints, the flag is reached only when the request and
                    // parsing have not thrown.
                    succededWithC = true;
                }
            }

            //Required to get type information.
            TagIdentifier.AddPendingToIdentify(results);
            // Returns the same list that was handed to TagIdentifier.
            return results;
        }
    }
}
