/*
 * Fetches pages of posts from a booru's JSON posts endpoint and turns them into image data items,
 * and maps the user's content filter to a rating search tag. DoGetPostsAt builds the query from
 * the searched tags, sends it through the shared HttpClient and reads the body into the nested
 * PostsWrapper, Post and Image classes. Each usable post becomes an ImageDataItem with typed tags
 * and full, sample and thumbnail images. Handler settings are saved as JSON under short keys, and
 * obsolete write-only properties still accept the longer key names when reading.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Enums;
using DalbeNia.Models;
using DalbeNia.Services;
using AuthenticationType = DalbeNia.Enums.AuthenticationType;
using StandardContentFilter = DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.StandardContentFilter;
using static DalbeNia.BooruClient.Enums.BooruAPIHandlerQualityLevel;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Opt-in serialization, so only members marked JsonProperty are written; ContentFilter lives
    /// in Settings and is not saved by this class.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class E621v2APIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
    {
        #region Overridden properties

        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => Acceptable;
        
        /// <summary>
        /// Returns a new empty array on every access.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs => new (string, string)[] {};

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character | TagType.Species;

        #endregion

        #region Overridden methods

        /// <summary>
        /// Saved under the short key "ppp"; this value, not the itemsPerPage argument, sets the
        /// limit parameter of each request.
        /// </summary>
        [JsonProperty(PropertyName = "ppp")]
        public override int PostsPerPage { get; set; } = 20;
        
        public StandardContentFilter ContentFilter 
        { 
            get => Settings.ContentFilter; 
            set => Settings.ContentFilter = value; 
        }
        
        /// <summary>
        /// Has only a setter, so JSON using the old "PostsPerPage" key fills PostsPerPage when
        /// read, while writing emits only "ppp".
        /// </summary>
        [Obsolete, JsonProperty(PropertyName = "PostsPerPage")]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            var imageDataItemList = new List<ImageDataItem>();
            // Spaces become underscores before URL-encoding, and tags are joined with a literal
            // plus: "long hair" and "cat" give "long_hair+cat".
            var tags = string.Join("+", TagsSearched.Select((t) => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
            // The caller's page is zero-based and the endpoint's is one-based, so page 0 requests
            // page=1.
            var url = $"{BooruProfile.URL}/posts.json?limit={PostsPerPage}&tags={tags}&page={page + 1}";
            var requestUri = new Uri(url);

            // The client is created once, on first use, and reused by later calls.
            if (HttpClient == null) HttpClient = Web.GetNewHttpClient(BooruProfile);
            
            // The interception callback decides, per error response, whether that response is
            // handled specially before the result comes back here.
            var response = await Web.GetRestResponseFromJson<PostsWrapper>(HttpClient, GetAPIRequestTo(requestUri), ShouldInterceptPostsErrorResponse);
            
            // Only an OK status produces items; any other status falls through and an empty array
            // is returned.
            switch (response.Status)
            {
                case System.Net.HttpStatusCode.OK:
                    var wrapper = response.Result;
                    if (wrapper.posts?.Count > 0)
                    {
                        foreach (var post in wrapper.posts)
                        {
                            // The full image and thumbnail URIs are built without null checks, so
                            // posts missing either URL are skipped rather than added.
                            if (post.file?.url == null || post.preview?.url == null)
                                continue;

                            // Yields between posts so a long page does not hold the calling
                            // context for the whole loop.
                            await Task.Yield();
                            
                            var tagRefs = new List<TagReference>();
                            if (post.tags != null)
                            {
                                foreach (var entry in post.tags)
                                {
                                    // Each key of the tags dictionary names a category; keys not
                                    // listed here still keep their tags, typed Unknown.
                                    switch (entry.Key)
                                    {
                                        case "general":
                                            // Reverses the query encoding: "long_hair " becomes
                                            // "long hair".
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.General, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                        case "species":
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.Species, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                        case "character":
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.Character, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                        case "artist":
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.Artist, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                        case "copyright":
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.Copyright, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                        default:
                                            tagRefs.AddRange(entry.Value.Select((x) => new TagReference
                                            {
                                                Type = TagType.Unknown, 
                                                CompositeText = x.Trim().Replace('_', ' '),
                                            }));
                                            break;
                                    }
                                }
                            }
                            
                            // Ordinal comparison gives a culture-independent, case-sensitive order
                            // by Text.
                            tagRefs.Sort((a, b) => String.CompareOrdinal(a.Text, b.Text));

                            // Several sources are joined with " , ", a single source is used as
                            // is, and a null or empty array gives an empty string.
                            imageDataItemList.Add(ImageDataItemPropagator.Propagate(new ImageDataItem
                            {
                                SourceLink = post.sources == null || post.sources.Length == 0
                                    ? string.Empty
                                    : post.sources.Length > 1
                                        ? string.Join(" , ", post.sources)
                                        : post.sources[0],
                                PostLink = Utilities.GetCompleteURL($"/posts/{post.id}", BooruProfile.URL),
                                PageNumber = page,
                                Rating = RatingHelper.FromString(post.rating),
                                PostId = post.id,
                                Tags = tagRefs,
                                FullImage = new FullImageData
                                {
                                    Uri = (new Uri(Utilities.GetCompleteURL(post.file.url, BooruProfile.URL))),
                                    Width = post.file?.width ?? 0,
                                    Height = post.file?.height ?? 0
                                },
                                LargeImage = post.sample is not {has: true} || post.sample.url is null
                                    ? null
                                    : new MediumImageData
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL(post.sample.url, BooruProfile.URL)), 
                                        Width = post.sample?.width ?? 0, 
                                        Height = post.sample?.height ?? 0,
                                    },
                                Thumbnail = new ThumbnailImageData
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL(post.preview.url, BooruProfile.URL)),
                                    Width = post.preview?.width ?? 0,
                                    Height = post.preview?.height ?? 0,
                                }
                            }));
                        }
                    }
                    break;
            }

            return imageDataItemList.ToArray();
        }

        /// <summary>
        /// Returns true only for a 410 Gone response on a profile that is not a test profile; every
        /// other case returns false.
        /// </summary>
        private async Task<bool> ShouldInterceptPostsErrorResponse(HttpResponseMessage response, JsonRestResponse<PostsWrapper> restResponse)
        {
            if (!BooruProfile.IsTestProfile && restResponse.Status == System.Net.HttpStatusCode.Gone)
                return true;
            
            return false;
        }

        /// <summary>
        /// Each flag combination becomes one tag: a single rating is required outright, while two
        /// ratings are given by excluding the third, so Safe|Questionable yields
        /// "-rating:explicit".
        /// </summary>
        protected override string DoGetRatingTag()
        {
            StandardContentFilter contentFilter = ContentFilter;

            switch (contentFilter)
            {
                case StandardContentFilter.Safe:
                    return "rating:safe";
                case StandardContentFilter.Safe | StandardContentFilter.Questionable:
                    return "-rating:explicit";
                case StandardContentFilter.Safe | StandardContentFilter.Explicit:
                    return "-rating:questionable";
                // All, None and any unlisted combination return null, so no rating tag is
                // produced.
                case StandardContentFilter.All:
                    return null;
                case StandardContentFilter.Questionable:
                    return "rating:questionable";
                case StandardContentFilter.Questionable | StandardContentFilter.Explicit:
                    return "-rating:safe";
                case StandardContentFilter.Explicit:
                    return "rating:explicit";
                case StandardContentFilter.None:
                default:
                    return null;
            }
        }
        #endregion

        #region IAuthenticatableAPIHandler implementation

        /// <summary>
        /// Not serialized; always Basic for this handler.
        /// </summary>
        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.Basic;

        /// <summary>
        /// Saved under "u"; the obsolete UsernameEX below accepts the older "Username" key when
        /// reading.
        /// </summary>
        [JsonProperty(PropertyName = "u")] 
        public string Username { get; set; }
		
        [Obsolete, JsonProperty(PropertyName = "Username")] 
        public string UsernameEX { set => Username = value; }
		
        /// <summary>
        /// Saved under "p", in the same JSON as the other settings; PasswordEX accepts the older
        /// "Password" key.
        /// </summary>
        [JsonProperty(PropertyName = "p")] 
        public string Password { get; set; }
		
        [Obsolete, JsonProperty(PropertyName = "Password")] 
        public string PasswordEX { set => Password = value; }

        #endregion
		
		#region Supporting classes

		/// <summary>
		/// Opt-out, so every public property binds by its lowercase name to the matching key of the
		/// posts response.
		/// </summary>
		[JsonObject(MemberSerialization.OptOut)]
		public class PostsWrapper
		{
			public List<Post> posts { get; set; }
		}
		
		[JsonObject(MemberSerialization.OptOut)]
		public class Post
		{
			public long id { get; set; }
			public string[] sources { get; set; }
			/// <summary>
			/// Maps a category name such as "general" or "artist" to that category's tag strings.
			/// </summary>
			public Dictionary<string, List<string>> tags { get; set; }
			/// <summary>
			/// Parsed by RatingHelper.FromString into the item's Rating.
			/// </summary>
			public string rating { get; set; }
			public Image file { get; set; }
			public Image sample { get; set; }
			public Image preview { get; set; }
		}

		[JsonObject(MemberSerialization.OptOut)]
		public class Image
		{
			/// <summary>
			/// Nullable so a key absent from the response stays null; DoGetPostsAt reads has only
			/// on sample.
			/// </summary>
			public bool? has { get; set; }
			public int? width { get; set; }
			public int? height { get; set; }
			public string ext { get; set; }
			public int? size { get; set; }
			public string md5 { get; set; }
			/// <summary>
			/// May be relative; DoGetPostsAt resolves it against the profile URL before making a
			/// Uri.
			/// </summary>
			public string url { get; set; }
		}
		
		#endregion
    }
}
