/*
 * Implements Danbooru access for the booru client: it builds post-search and tag-autocomplete
 * requests from the profile URL, sends them through the shared HttpClient, and turns the JSON
 * replies into ImageDataItem and TagReference objects. DoGetPostsAt deserializes each post into
 * the nested Post struct, builds a categorized tag list, and resolves full, large and thumbnail
 * image links against the profile URL. DoGetRatingTag turns the ContentFilter flags into a single
 * rating search term. Tag suggestions switch between two autocomplete endpoints based on the
 * parity of TagSuggestionsAttemptsRemaining and on two success flags that persist across calls.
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
using Newtonsoft.Json.Linq;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Represents a Booru API handler for Danbooru
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class DanbooruAPIHandler:
        BooruAPIHandler,
        IAuthenticableAPIHandler, 
        IPostsPerPageSelectableAPIHandler, 
        IStandardContentFilterableAPIHandler,
        ITagAutocompletingAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

        /// <summary>
        /// Returns a new, empty array on every access.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs =>
            new (string, string)[]
            {
            };

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

#region Options
        /// <summary>
        /// A filter for content ratings
        /// </summary>
        public StandardContentFilter ContentFilter
        {
            // The filter is stored in Settings, not in this object, so reads and writes go
            // straight through to it.
            get => Settings.ContentFilter;
            set => Settings.ContentFilter = value;
        }

        /// <summary>
        /// Posts per page (legacy setting name)
        /// </summary>
        [JsonProperty("PostsPerPage"), Obsolete]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <summary>
        /// Serialized under the short key "ppp". A fresh handler asks for 20 posts per page until a
        /// stored value or a setter replaces it.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;
#endregion

#region Authentication
        /// <summary>
        /// Fixed to Basic and excluded from serialization, so it is never read from or written to
        /// saved settings.
        /// </summary>
        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.Basic;
        
        /// <summary>
        /// Persisted under the short key "u". Older data that uses the key "Username" reaches this
        /// property through the write-only UsernameEX.
        /// </summary>
        [JsonProperty("u")]
        public string? Username { get; set; }

        /// <summary>
        /// Write-only, so Json.NET can read the legacy key but never writes it back out. Only the
        /// "u" key is produced on save.
        /// </summary>
        [JsonProperty("Username"), Obsolete]
        public string UsernameEX { set => Username = value; }


        /// <summary>
        /// Persisted under the short key "p". The legacy "Password" key is still accepted through
        /// the write-only PasswordEX.
        /// </summary>
        [JsonProperty("p")]
        public string? Password { get; set; }
        
        [JsonProperty("Password"), Obsolete]
        public string PasswordEX { set => Password = value; }
#endregion
        
        public DanbooruAPIHandler()
        {
            // With 6 remaining, the first suggestion request uses the tag autocomplete endpoint,
            // because 6 is even.
            TagSuggestionsAttemptsRemaining = 6;  // Set in our defaults
        }

        /// <summary>
        /// Passed to Web.GetRestResponseFromJson as its interception callback. It returns true only
        /// when the profile is not a test profile and the status is 410 Gone. Every other case,
        /// test profiles included, returns false.
        /// </summary>
        private async Task<bool> ShouldInterceptPostsErrorResponse(HttpResponseMessage response, JsonRestResponse<Post[]> restResponse)
        {
            if (BooruProfile.IsTestProfile == false && restResponse.Status == HttpStatusCode.Gone)
            {
                return true;
            }

            return false;
        }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var results = new List<ImageDataItem>();
            // Spaces become underscores before URL encoding, and the terms are joined with "+".
            // For example, "blue sky" and "cat" become "blue_sky+cat".
            var tags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
            // The caller's page index is zero-based while the API's is one-based. Page 0 is
            // therefore requested as page=1.
            var urlRequest = $"{BooruProfile.URL}/posts.json?limit={itemsPerPage}&tags={tags}&page={page + 1}";
            var uri = new Uri(urlRequest);
            var restResponse = await Web.GetRestResponseFromJson<Post[]>(HttpClient, GetAPIRequestTo(uri), ShouldInterceptPostsErrorResponse);
            
            // Only a 200 response yields posts. Any other status, or a null or empty array, makes
            // the method return an empty array rather than throw.
            switch (restResponse.Status)
            {
                case HttpStatusCode.OK:
                    var posts = restResponse.Result;

                    if (posts?.Any() == true)
                    {
                        foreach (var post in posts)
                        {
                            // Yields once per post so that a large page does not hold the caller's
                            // context for the whole loop.
                            await Task.Yield();
                            if (string.IsNullOrWhiteSpace(post.file_url))  // Skip posts without a file
                                continue;

                            // Each category string is space-separated with underscores standing
                            // for spaces. For example, "long_hair" becomes the General tag "long
                            // hair". The final list, meta tags included, is ordered by Text.
                            var tagsList = 
                                   /* Artists */ (post.tag_string_artist ?? string.Empty).Split(' ')
                                    .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                    .Select(t => new TagReference {CompositeText = t.Trim().Replace('_', ' '), Type = TagType.Artist})
                                    .Concat(
                                        /* Characters */ (post.tag_string_character ?? string.Empty).Split(' ')
                                            .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                            .Select(t => new TagReference{CompositeText = t.Trim().Replace('_', ' '), Type = TagType.Character})
                                    )
                                    .Concat(
                                        /* Copyright */ (post.tag_string_copyright ?? string.Empty).Split(' ')
                                            .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                            .Select(t => new TagReference{CompositeText = t.Trim().Replace('_', ' '), Type = TagType.Copyright})
                                    )
                                    .Concat(
                                        /* General Tags */ (post.tag_string_general ?? string.Empty).Split(' ')
                                            .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                            .Select(t => new TagReference{CompositeText = t.Trim().Replace('_', ' '), Type = TagType.General})
                                    )
                                    .OrderBy(t => t.Text)
                                    .ToList()
                                    .Concat(
                                        /* Meta */ (post.tag_string_meta ?? string.Empty).Split(' ')
                                            .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                            .Select(t => new TagReference{CompositeText = t.Trim().Replace('_', ' '), Type = TagType.Metadata})
                                    )
                                    .OrderBy(t => t.Text)
                                    .ToList();

                            // Used only when no categorized tag string produced anything.
                            // tag_string is preferred, then tags, and every tag from these gets
                            // type Unknown.
                            if (tagsList.Count == 0)
                            {
                                // Fall back to the combined tag string instead.
                                tagsList = (post.tag_string ?? post.tags ?? string.Empty).Split(' ')
                                    .Where(t => string.IsNullOrWhiteSpace(t) == false)
                                    .Select(t => new TagReference {CompositeText = t.Trim().Replace('_', ' '), Type = TagType.Unknown})
                                    .ToList();
                            }

                            // PageNumber keeps the zero-based page index passed in, not the
                            // one-based number sent to the API.
                            results.Add(Helpers.ImageDataItemPropagator.Propagate(new ImageDataItem
                            {
                                PageNumber = page,
                                Rating = RatingHelper.FromString(post.rating),
                                PostId = post.id,
                                PostLink = Utilities.GetCompleteURL($"/posts/{post.id}", BooruProfile.URL),
                                SourceLink = post.source,
                                Tags = tagsList,
                                FullImage = new FullImageData 
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(
                                        (string.CompareOrdinal(post.file_ext?.ToLower(), "zip") == 0 && post.has_large == true)
                                            ? (post.large_file_url ?? post.file_url)
                                            : post.file_url, BooruProfile.URL)),
                                    Width = post.image_width,
                                    Height = post.image_height
                                },
                                LargeImage = post.has_large == true ? new MediumImageData 
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.large_file_url, BooruProfile.URL)),
                                    Width = post.sample_width,
                                    Height = post.sample_height
                                }  : null,
                                Thumbnail = new ThumbnailImageData
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.preview_file_url, BooruProfile.URL)),
                                    Width = post.preview_width,
                                    Height = post.preview_height
                                },
                                ParentId = post.parent_id,
                                Score = post.score ?? 0,
                                Date = post.created_at ?? DateTime.Now,
                                UpdatedOn = post.updated_at ?? DateTime.Now,
                                Source = post.source
                            }));
                        }
                    }
                    break;
                default:
                    break;
            }

            return results.ToArray();
        }

        /// <summary>
        /// Maps each combination of the three rating flags to one term. A single flag becomes an
        /// inclusive "rating:" tag, and two flags become an exclusion of the third. For example,
        /// Safe|Questionable gives "-rating:explicit". None and All return null, as does any value
        /// not listed.
        /// </summary>
        protected override string? DoGetRatingTag()
        {
            switch (ContentFilter)
            {
                case StandardContentFilter.None:
                default:
                    return null;
                case StandardContentFilter.Safe:
                    return "rating:safe";
                case StandardContentFilter.Safe | StandardContentFilter.Questionable:
                    return "-rating:explicit";
                case StandardContentFilter.Safe | StandardContentFilter.Explicit:
                    return "-rating:questionable";
                case StandardContentFilter.All:
                    return null;
                case StandardContentFilter.Questionable:
                    return "rating:questionable";
                case StandardContentFilter.Questionable | StandardContentFilter.Explicit:
                    return "-rating:safe";
                case StandardContentFilter.Explicit:
                    return "rating:explicit";
            }
        }

        /// <summary>
        /// OptOut means every public property maps to the JSON field of the same name.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public long id { get; set; }
            public string tag_string_artist { get; set; }
            public string tag_string_character { get; set; }
            public string tag_string_copyright { get; set; }
            public string tag_string_general { get; set; }
            public string tag_string_meta { get; set; }
            public string tag_string { get; set; }
            public string tags { get; set; }
            public bool? has_large { get; set; }
            public string rating { get; set; }
            public int image_height { get; set; }
            public int image_width { get; set; }

            /// <summary>
            /// Computed from the original dimensions rather than read from the response, because
            /// these are get-only. The sample is sized to fit a width of 850.
            /// </summary>
            public int sample_height => (int) ScaleHelper.DownscaleToFitWidth((image_width, image_height), 850).height;
            public int sample_width => (int) ScaleHelper.DownscaleToFitWidth((image_width, image_height), 850).width;

            /// <summary>
            /// Preview dimensions are likewise derived from the original size, scaled to fit inside
            /// a 150 by 150 box.
            /// </summary>
            public int preview_height => (int) ScaleHelper.ScaleToFitDimensions((image_width, image_height), (150, 150)).height;

            public int preview_width => (int) ScaleHelper.ScaleToFitDimensions((image_width, image_height), (150, 150)).width;
            public string file_url { get; set; }
            public string file_ext { get; set; }
            public string large_file_url { get; set; }
            public string preview_file_url { get; set; }
            public string source { get; set; }
            public int? parent_id { get; set; }
            public int? score { get; set; }
            public DateTime? created_at { get; set; }
            public DateTime? updated_at { get; set; }
        }

        /// <summary>
        /// Each flag is set after its endpoint returned a parsable array. Once set, it stays true
        /// for the life of the handler and keeps this method issuing requests after the attempt
        /// count runs out.
        /// </summary>
        private bool succededWithA;
        private bool succededWithB;
        
        /// <summary>
        /// Requests are made only while attempts remain or after one endpoint has already
        /// succeeded. Otherwise an empty list is returned without any request.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
            var results = new List<TagReference>();

            // Alternate between the tag autocomplete endpoint and the general
            // autocomplete endpoint, sticking with whichever one has succeeded
            
            if ((TagSuggestionsAttemptsRemaining > 0) || succededWithA || succededWithB)
            {
                string json;

                // The tag endpoint is chosen whenever the remaining count is even or it has
                // succeeded before. Its entries provide "name", "category" and "post_count".
                if (((TagSuggestionsAttemptsRemaining % 2) == 0) || succededWithA)
                {
                    var request = $@"{BooruProfile.URL}/tags/autocomplete.json?search%5Bname_matches%5D={WebUtility.UrlEncode(text.Replace(" ", "_"))}";
                    var uri = new Uri(request);
                    json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
                    await Task.Yield();
                    // A download or parse failure throws here, before succededWithA is set, and
                    // the exception leaves this method.
                    var arr = JArray.Parse(json);

                    foreach (var jObject in arr)
                    {
                        await Task.Yield();
                        results.Add(new TagReference
                        {
                            CompositeText = Utilities.ToBooruNavTagFormat(jObject["name"].Value<string>()),
                            Type = Utilities.ToBooruNavType((DanbooruCategoryType) jObject["category"].Value<int>()),
                            PostsCount = jObject["post_count"].Value<int>(),
                            TagHighlight = TagHighlight.Suggestion
                        });
                    }

                    succededWithA = true;
                }
                else if (((TagSuggestionsAttemptsRemaining % 2) == 1) || succededWithB)
                {
                    // The general autocomplete endpoint is queried with type tag_query. Its
                    // entries carry the tag text in "label" instead of "name".
                    var request = $@"{BooruProfile.URL}/autocomplete.json?search%5Btype%5D=tag_query&search%5Bquery%5D={WebUtility.UrlEncode(text.Replace(" ", "_"))}";
                    var uri = new Uri(request);
                    json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(uri));
                    await Task.Yield();
                    var arr = JArray.Parse(json);

                    foreach (var jObject in arr)
                    {
                        await Task.Yield();
                        results.Add(new TagReference
                        {
                            CompositeText = Utilities.ToBooruNavTagFormat(jObject["label"].Value<string>()),
                            Type = Utilities.ToBooruNavType((DanbooruCategoryType) jObject["category"].Value<int>()),
                            PostsCount = jObject["post_count"].Value<int>(),
                            TagHighlight = TagHighlight.Suggestion
                        });
                    }

                    // Set only after every entry was read without an exception, in the same way as
                    // succededWithA.
                    succededWithB = true;
                }
            }

            return results;
        }
    }
}
