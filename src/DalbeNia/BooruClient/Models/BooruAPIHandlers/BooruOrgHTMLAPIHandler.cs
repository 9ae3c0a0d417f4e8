/*
 * Fetches one page of posts from a booru-style site by reading its HTML pages, and suggests tags
 * through a JSON endpoint for one host. DoGetPostsAt requests the list page, turns each thumbnail
 * into a Post with tags, score and rating taken from the image's title text, and stops there when
 * only post IDs are wanted. Otherwise it requests each post's view page for source, score, size,
 * date and picture URL, then maps every Post to an ImageDataItem. HttpClient is created on first
 * use by either request method and kept for later calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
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
using SoftCircuits.HtmlMonkey;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
	/// <summary>
	/// With opt-in serialization only members marked JsonProperty are stored: "ppp", "u" and "p"
	/// are written, while the obsolete setter-only properties still accept the older names when
	/// settings are read back.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
    public class BooruOrgHTMLAPIHandler : BooruAPIHandler ,IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler, ITagAutocompletingAPIHandler
    {
	    /// <summary>
	    /// Rating tags are never assigned in this file. The selectors follow the site's pages: each
	    /// thumbnail is a link in a "thumb" span, and a post's page has its details in the tag
	    /// list block and its picture in the image with id "image".
	    /// </summary>
	    private readonly List<string> ratingTags;
	    private readonly SelectorCollection thumbLinkSelector = Selector.ParseSelector("span.thumb > a");
	    private readonly SelectorCollection thumbImageSelector = Selector.ParseSelector("img");
	    private readonly SelectorCollection postImageSelector = Selector.ParseSelector("img#image");
	    private readonly SelectorCollection tagListSelector = Selector.ParseSelector("div#tag_list");

	    ///<inheritdoc/>
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get; } = BooruAPIHandlerQualityLevel.Bad;

	    /// <summary>
	    /// The empty array means no host names are listed as compatible with this handler.
	    /// </summary>
	    internal override (string, string)[] CompatibleFQDNs { get; } = new (string, string)[] { };

	    /// <inheritdoc />
        public override TagType SupportedTagTypes { get; } =
			TagType.General | TagType.Artist | TagType.Copyright | TagType.Character;

        ///<inheritdoc/>
		public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value; }
		///<inheritdoc/>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

		///<inheritdoc/>
        [Obsolete]
        [JsonProperty("PostsPerPage")]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

		///<inheritdoc/>
        [JsonIgnore]
        public AuthenticationType AuthenticationType { get; } = AuthenticationType.Basic;

        ///<inheritdoc/>
        [JsonProperty("u")]
        public string Username { get; set; }

        ///<inheritdoc/>
        [Obsolete]
        [JsonProperty("Username")]
        public string UsernameEX { set => Username = value; }

        ///<inheritdoc/>
        [JsonProperty("p")]
        public string Password { get; set; }
	    
	    ///<inheritdoc/>
        [Obsolete]
        [JsonProperty("Password")]
        public string PasswordEX { set => Password = value; }

        #region API Main methods

        /// <inheritdoc />
        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
	        // Stays empty and is returned as is when the filter allows nothing or the list page
	        // has no thumbnails.
	        var items = new List<ImageDataItem>();
	        // NO CONTENT = NO REQUEST
	        if (ContentFilter == StandardContentFilter.None) return items.ToArray();

	        // Spaces become underscores to match the site's tag form, and the tags are
	        // URL-encoded and joined with '+'. "all" is sent when no tags are set.
	        var tags = Settings.Tags.Count > 0 ? string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_")))) : "all";
	        // pid is an item offset, not a page number: page 2 with 20 items per page sends
	        // pid=40, and page 0 sends pid=0.
	        var url = $"{BooruProfile.URL}/index.php?page=post&s=list&tags={tags}&pid={page * itemsPerPage}";
            var navUri = new Uri(url);

            // SEND HTTP REQUEST
            if (HttpClient == null)
                HttpClient = Web.GetNewHttpClient(BooruProfile);
			await Task.Yield();

            var posts = new List<Post>();
            using (var drs = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(navUri)))
            {
	            // The whole response is read into a string so it can be sanitized before the HTML
	            // parser sees it.
	            var responseString = await StreamHelper.ReadFullyAsStringAsync(drs.Stream).ConfigureAwait(false);

	            var sanitized = HtmlHelper.SanitizeHtml(responseString);
	            var theDoc = HtmlDocument.FromHtml(sanitized);
				var thumbLinks = thumbLinkSelector.Find(theDoc.RootNodes);
	            // A page with no thumbnail links ends the call at once with an empty array, so no
	            // view pages are requested.
	            if (!thumbLinks.Any())
	            {
		            return items.ToArray();
	            }
	            foreach (var thumbLink in thumbLinks)
	            {
		            // The search is scoped to this one link node, so each post takes the first img
		            // inside its own link.
		            var imgElem = thumbImageSelector.Find((IEnumerable<HtmlNode>) new[] { thumbLink }).FirstOrDefault();
		            if (imgElem != null)
		            {
			            var thisTags = new List<Tag>();
			            var score = 0;
			            // These are the values kept when the title text has no score or rating
			            // entry.
			            var rating = "e";
			            imgElem.Attributes.TryGetValue("title", out var metaData);
			            var metaDataStr = metaData?.Value;
			            if (metaData != null)
			            {
				            // The title holds space-separated entries after HTML decoding, for
				            // example "score:12 rating:safe artist:name tag"; score and rating
				            // entries set fields, and the rest become tags.
				            var splitTags = WebUtility.HtmlDecode(metaDataStr).Split(' ', StringSplitOptions.RemoveEmptyEntries);
				            foreach (var tag in splitTags)
				            {
					            if (string.IsNullOrWhiteSpace(tag))
						            continue;

					            var fixedTag = tag.Trim().ToLower(CultureInfo.InvariantCulture);
					            if (fixedTag.StartsWith("score:", StringComparison.Ordinal))
						            score = int.Parse(fixedTag.Replace("score:", ""), CultureInfo.InvariantCulture);
					            else if (fixedTag.StartsWith("rating:", StringComparison.Ordinal))
						            rating = fixedTag.Substring("rating:".Length);
					            else
					            {
						            // The prefix checks run one after another on the text already
						            // stripped by earlier checks, and a tag with no known prefix
						            // stays General.
						            var tagType = TagType.General;
						            if (fixedTag.StartsWith("artist:", StringComparison.Ordinal))
						            {
							            tagType = TagType.Artist;
							            fixedTag = fixedTag.Substring("artist:".Length);
						            }

						            if (fixedTag.StartsWith("character:", StringComparison.Ordinal))
						            {
							            tagType = TagType.Character;
							            fixedTag = fixedTag.Substring("character:".Length);
						            }

						            if (fixedTag.StartsWith("series:", StringComparison.Ordinal))
						            {
							            tagType = TagType.Copyright;
							            fixedTag = fixedTag.Substring("series:".Length);
						            }

						            thisTags.Add(new Tag() {text = fixedTag.Trim(),type = (int) tagType});
					            }
				            }

				            // The ID is read from the link first and from the image only if the
				            // link has none; a leading "p" is dropped before parsing, so "p12345"
				            // gives 12345. Thumbnails without an ID or a src are left out.
				            if (thumbLink.Attributes.TryGetValue("id", out var id) || imgElem.Attributes.TryGetValue("id", out id))
				            {
					            if (imgElem.Attributes.TryGetValue("src", out var thumbnailUrl))
					            {
						            posts.Add(new Post()
						            {
							            postId = long.Parse(id.Value.StartsWith("p", StringComparison.Ordinal) ? id.Value.Substring(1) : id.Value, CultureInfo.InvariantCulture),
							            thumbnail = new Image() {url = thumbnailUrl.Value},
							            rating = rating,
							            score = score,
							            sources = null,
							            tags = thisTags.ToArray()
						            });
					            }
				            }
			            }
		            }
	            }
			}

            // Test profiles keep only the first two posts, which limits the view-page requests
            // below to two.
            if (BooruProfile.IsTestProfile && posts.Count > 2)
            {
	            posts.RemoveRange(2, posts.Count - 2);
            }

            // With only IDs wanted, no view pages are fetched and each item carries just its
            // PostId.
            if (onlyPostIds)
            {
	            items.AddRange(posts.Select(x => new ImageDataItem() {PostId = x.postId}));
            }
            else
            {
	            await Task.Yield();
				// POST TAG AND SIZE
				// ----------------------------------

				// FOR EACH POST
				for (var i = 0; i < posts.Count; ++i)
				{
					var post = posts[i];

					// The view page is always requested over https, while the post link built
					// later keeps the profile URL as written.
					var fixedUri = new Uri($"{BooruProfile.URL.Replace("http://", "https://")}/index.php?page=post&s=view&id={post.postId}");
					// SEND HTTP REQUEST
					using (var drs = await Web.GetURLContentStreamV2(HttpClient, GetAPIRequestTo(fixedUri)).ConfigureAwait(false))
					{
						var response2String = await StreamHelper.ReadFullyAsStringAsync(drs.Stream).ConfigureAwait(false);
						var response2 = HtmlDocument.FromHtml(HtmlHelper.SanitizeHtml(response2String));
						var width = 0;
						var height = 0;
						// All four regexes below read the inner HTML of this one tag list block;
						// each pattern needs a '<' after its value, so the value must be followed
						// by markup within that block.
						var imgTags = tagListSelector.Find(response2.RootNodes).FirstOrDefault();
						var imgTagsHtml = imgTags.InnerHtml;
						// URL LIST
						var sourcesMatch = Regex.Match(imgTagsHtml, "Source:[\\s](.*)\\<+");
						// A blank source leaves sources null, the same as the list stage set.
						if (sourcesMatch.Groups?.Count == 2)
						{
							var source = sourcesMatch.Groups[1].Value.Trim();
							post.sources = !string.IsNullOrWhiteSpace(source) ? new List<string>() {source } : null;
						}

						// SCORE
						var scoreMatch = Regex.Match(imgTagsHtml, "Score:[\\s]*([-]{0,1}[0-9]+).*\\<+");
						// A score found here replaces the one parsed from the thumbnail title.
						if (scoreMatch.Groups?.Count == 2)
							post.score = Int32.Parse(scoreMatch.Groups[1].Value,CultureInfo.InvariantCulture);

						// WIDTH HEIGHT
						var sizeMatch = Regex.Match(imgTagsHtml, "Size:[\\s]*([0-9]+)x([0-9]+).*\\<+");
						// width and height stay 0 when no Size entry matches; they serve as the
						// fallback size for the picture and as input to the thumbnail size.
						if (sizeMatch.Groups?.Count == 3)
						{
							width = Int32.Parse(sizeMatch.Groups[1].Value, CultureInfo.InvariantCulture);
							height = Int32.Parse(sizeMatch.Groups[2].Value, CultureInfo.InvariantCulture);
						}

						// DATE
						var dateMatch = Regex.Match(imgTagsHtml, "Posted:[\\s]*([0-9]+-[0-9]+-[0-9]+\\s[0-9]+:[0-9]+:[0-9]+).*\\<+");
						if (dateMatch.Groups?.Count == 2)
							post.date = DateTime.Parse(dateMatch.Groups[1].Value, CultureInfo.InvariantCulture);

						// IMAGE
						var img = postImageSelector.Find(response2.RootNodes).First();

						// height and width attributes on the picture win over the Size text when
						// present.
						img.Attributes.TryGetValue("src", out var imgUrl);
						img.Attributes.TryGetValue("height", out var imgHeight);
						img.Attributes.TryGetValue("width", out var imgWidth);

						// The picture is first stored as largeImage and then checked against
						// fullImage below.
						post.largeImage = new Image()
						{
							url = imgUrl.Value,
							height = imgHeight != null ? Int32.Parse(imgHeight.Value, CultureInfo.InvariantCulture) : height,
							width = imgWidth != null ? Int32.Parse(imgWidth.Value, CultureInfo.InvariantCulture) : width
						};

						// make sure there is always full image
						if (post.fullImage.url == null)
						{
							// Nothing sets fullImage before this point, so its url is null here;
							// the picture therefore moves to fullImage and largeImage is reset to
							// an empty Image, which the mapping below turns into a null
							// LargeImage.
							post.fullImage = post.largeImage;
							post.largeImage = new Image();
						}

						// The thumbnail size comes from the Size text values and a 150 by 150 box,
						// not from the picture's attributes.
						var thumbDimension = ScaleHelper.DownscaleToFitDimensions((width, height), (150, 150));

						post.thumbnail = new Image()
						{
							url = post.thumbnail.url,
							width = (int) thumbDimension.width,
							height = (int) thumbDimension.height
						};

						// Post is a struct, so post is a copy; writing it back stores the changes
						// made in this pass.
						posts[i] = post;
						await Task.Yield();
					}
				}

				await Task.Yield();

				// PARSE RESULT AND CONVERT IT TO IMAGE DATA ITEM
				// ----------------------------------------------
				foreach (var post in posts)
				{
					// An Image with a null url means that size is absent and maps to null; tag
					// text gets underscores turned back into spaces for display.
					items.Add(
						ImageDataItemPropagator.Propagate(
							new ImageDataItem()
							{
								SourceLink = string.Empty,
								PostLink = Utilities.GetCompleteURL($"/index.php?page=post&s=view&id={post.postId}", BooruProfile.URL),
								PageNumber = page,
								Rating = RatingHelper.FromString(post.rating),
								PostId = post.postId,
								Tags = post.tags.Select(t => new TagReference() {CompositeText = t.text.Replace("_", " "), Type = (TagType)t.type}).ToList(),
								Thumbnail = post.thumbnail.url != null
									? new ThumbnailImageData()
									{
										Uri = new Uri(post.thumbnail.url),
										Width = post.thumbnail.width,
										Height = post.thumbnail.height
									}
									: null,
								MediumImage = post.mediumImage.url != null
									? new MediumImageData()
									{
										Uri = new Uri(post.mediumImage.url),
										Width = post.mediumImage.width,
										Height = post.mediumImage.height
									}
									: null,
								LargeImage = post.largeImage.url != null
									? new LargeImageData()
									{
										Uri = new Uri(post.largeImage.url),
										Width = post.largeImage.width,
										Height = post.largeImage.height
									}
									: null,
								ZoomImage = post.zoomImage.url != null
									? new ZoomImageData()
									{
										Uri = new Uri(post.zoomImage.url),
										Width = post.zoomImage.width,
										Height = post.zoomImage.height
									}
									: null,
								FullImage = post.fullImage.url != null
									? new FullImageData()
									{
										Uri = new Uri(post.fullImage.url),
										Width = post.fullImage.width,
										Height = post.fullImage.height
									}
									: null,
								Score = post.score,
								Date = post.date,
								UpdatedOn = post.date,
								Sources = post.sources
							}));
				}
            }

            await Task.Yield();
            return items.ToArray();
        }
        #endregion
		///<inheritdoc/>
        protected override string DoGetRatingTag()
        {
            // A single allowed rating is asked for directly, two allowed ratings are expressed by
            // excluding the third, and All, None or any other value adds no rating tag.
            return ContentFilter switch
            {
	            StandardContentFilter.Safe => "rating:safe",
	            StandardContentFilter.Safe | StandardContentFilter.Questionable => "-rating:explicit",
	            StandardContentFilter.Safe | StandardContentFilter.Explicit => "-rating:questionable",
	            StandardContentFilter.All => null,
	            StandardContentFilter.Questionable => "rating:questionable",
	            StandardContentFilter.Questionable | StandardContentFilter.Explicit => "-rating:safe",
	            StandardContentFilter.Explicit => "rating:explicit",
	            StandardContentFilter.None => null,
	            _ => null
            };
        }

        /// <summary>
        /// Only profiles whose URL contains the checked host get suggestions; for any other profile
        /// the result is an empty array and no request is made.
        /// </summary>
        internal override async Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text)
        {
	        var results = new List<TagReference>();
	        // BECAUSE OF SIMILIARITY WITH DANBOORU, WE USE IT HERE
	        if (BooruProfile.URL.Contains("danbooru.donmai.us"))
	        {
		        // {0} is filled below with the typed text, spaces changed to underscores and
		        // URL-encoded, so "blue sky" is sent as blue_sky.
		        var url = BooruProfile.URL + "/tags/autocomplete.json?search%5Bname_matches%5D={0}";

		        url = string.Format(url, WebUtility.UrlEncode(text.Replace(" ", "_")));

		        var navUri = new Uri(url);

		        // REQUEST AND POPULATE DATA INTO ListItems
		        if (HttpClient == null)
			        HttpClient = Web.GetNewHttpClient(BooruProfile);
		        var json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));
				await Task.Yield();

		        // The reply is expected to be a JSON array of objects with name, category and
		        // post_count; the numeric category is cast to DanbooruCategoryType before
		        // conversion to a tag type.
		        var ja = JArray.Parse(json);

		        foreach (var jsonResult in ja)
		        {
			        await Task.Yield();
			        results.Add(new TagReference()
			        {
				        CompositeText = jsonResult["name"].Value<string>().ToBooruNavTagFormat(),
				        Type = ((DanbooruCategoryType) jsonResult["category"].Value<int>()).ToBooruNavType(),
				        PostsCount = jsonResult["post_count"].Value<int>(),
				        TagHighlight = TagHighlight.Suggestion
			        });
		        }
	        }

	        return results.ToArray();
        }

        /// <summary>
        /// Holds one post's parsed values between the list stage and the view-page stage; opt-out
        /// serialization includes all public members.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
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

        /// <summary>
        /// A default Image has a null url and zero width and height, which the item mapping reads
        /// as no image.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Image
        {
	        public string url;
	        public int width;
	        public int height;
        }

        /// <summary>
        /// type holds a TagType value stored as an int.
        /// </summary>
        [JsonObject(MemberSerialization.OptOut)]
        public struct Tag
        {
	        public string text;
	        public int type;
        }
		
    }
}
