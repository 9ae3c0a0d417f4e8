/*
 * Fetches post pages and tag suggestions from a Danbooru-style board. Posts come from find_posts,
 * and the response body is parsed as markup with HtmlMonkey even though the URL ends in .json. The
 * posts element supplies the count and offset. Its post children are mapped into a private Post
 * struct and then into ImageDataItem objects, and tag children are used when there are no post
 * children. Tag suggestions come from a JSON object that maps tag names to post counts.
 * Credentials and page size are saved under short JSON keys, and Obsolete write-only setters
 * accept the long names when deserializing.
 */
using SoftCircuits.HtmlMonkey;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using static BooruNav.State;


namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
	/// <summary>
	/// API Handler for the Danbooru engine based image boards
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class DanbooruExAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
	{
		/// <summary>
		/// Matches the root posts element, which carries the count and offset attributes.
		/// </summary>
		private readonly SelectorCollection postsHeaderSelector = Selector.ParseSelector("posts");
		private readonly SelectorCollection postsSelector = Selector.ParseSelector("posts > post");
		/// <summary>
		/// Used only when postsSelector finds nothing, so tag elements are read with the same
		/// attribute names as post elements.
		/// </summary>
		private readonly SelectorCollection mistypedPostsSelector = Selector.ParseSelector("posts > tag");

		internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

		internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

		#region DATA

		[JsonProperty("ppp")]
		public override int PostsPerPage { get; set; } = 20;
		/// <summary>
		/// Write-only, so the long key can be read into PostsPerPage but is never written back out.
		/// </summary>
		[Obsolete]
		[JsonProperty("PostsPerPage")]
		public override int PostsPerPageEX { set => PostsPerPage = value; }

		[JsonIgnore]
		public AuthenticationType AuthenticationType => AuthenticationType.Basic;

		[JsonProperty("u")]
		public string Username { get; set; }
		[Obsolete]
		[JsonProperty("Username")]
		public string UsernameEX { set => Username = value; }

		[JsonProperty("p")]
		public string Password { get; set; }
		[Obsolete]
		[JsonProperty("Password")]
		public string PasswordEX { set => Password = value; }

		public override TagType SupportedTagTypes => 
			TagType.General |
			TagType.Artist |
			TagType.Copyright |
			TagType.Character;

		#endregion

		#region HELPERS

		/// <summary>
		/// MistypedItems and Items share one backing array, so setting either one replaces both.
		/// </summary>
		struct Result<T>
		{
			internal int Count { get; set; }
			internal T[] Items { get; set; }
			internal T[] MistypedItems { get => Items; set => Items = value; }
			internal int Offset { get; set; }
		}

		struct Post
		{
			internal long id { get; set; }
			internal int score { get; set; }
			internal string rating { get; set; }
			internal string tags { get; set; }
			internal string source { get; set; }
			internal int preview_height { get; set; }
			internal int preview_width { get; set; }
			internal string preview_url { get; set; }
			internal int height { get; set; }
			internal int width { get; set; }
			internal string file_name { get; set; }
			internal string file_url { get; set; }
			internal string date { get; set; }
		}

		/// <summary>
		/// Callback for Web.GetRestResponseFromJson. It never reads the HttpResponseMessage. It
		/// returns true only for a non-test profile that gets a 500 whose error text contains
		/// "anonymous users" in any letter case.
		/// </summary>
		private async Task<bool> ShouldInterceptPostsErrorResponse(HttpResponseMessage response, JsonRestResponse<Stream> restResponse)
		{
			if (!BooruProfile.IsTestProfile)
			{
				if (restResponse.Status == HttpStatusCode.InternalServerError &&
					restResponse.Error.ToLower().Contains("anonymous users"))
					return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Walks the whole markup response synchronously, then builds items. It returns an empty
		/// array for a missing posts element, a zero count, no matching elements or an unhandled
		/// status.
		/// </summary>
		protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
		{
			List<ImageDataItem> items = new List<ImageDataItem>();
			// Spaces become underscores before encoding, and the tags are joined with a literal
			// '+'. For example, "blue sky" and "cat" become "blue_sky+cat".
			string tags = String.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
			// The page argument is zero-based and the server's page is one-based, so page 0
			// requests page=1.
			string url =
				$"{BooruProfile.URL}/api/danbooru/find_posts/index.json" +
				$"?limit={itemsPerPage}" +
				$"&tags={tags}" +
				$"&page={page + 1}";
			Uri navUri = new Uri(url);
			// The client is created on first use and reused by both request methods.
			if (HttpClient == null)
				HttpClient = Web.GetNewHttpClient(BooruProfile);
			JsonRestResponse<Stream> jsonResponse = await Web.GetRestResponseFromJson(HttpClient, GetAPIRequestTo(navUri), ShouldInterceptPostsErrorResponse);
			// Only a 200 response is parsed.
			if (jsonResponse.Status == HttpStatusCode.OK)
			{
				string content = await jsonResponse.Result.ReadFullyAsStringAsync();
				HtmlDocument document = HtmlDocument.FromHtml(content);
				// Without a posts element there is nothing to read, so the empty list is returned.
				HtmlElementNode postsHeaderNode = postsHeaderSelector.Find(document.RootNodes).FirstOrDefault();
				if (postsHeaderNode == null)
				{
					return items.ToArray();
				}
				var posts = postsSelector.Find(document.RootNodes);
				var mistypedPosts = mistypedPostsSelector.Find(document.RootNodes);
				HtmlAttribute attrib;
				// Numeric attributes that are missing or blank become 0, and missing text
				// attributes become null. A non-numeric value makes int.Parse or long.Parse throw.
				// The single attrib variable is overwritten by each TryGetValue in turn.
				Result<Post> mistypedResult = new Result<Post>
				{
					Count = postsHeaderNode.Attributes.TryGetValue("count", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
					Offset = postsHeaderNode.Attributes.TryGetValue("offset", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
					Items = (posts.Any() ? posts : mistypedPosts).Select(post => new Post
					{
						date = post.Attributes.TryGetValue("date", out attrib) ? attrib.Value : null,
						file_name = post.Attributes.TryGetValue("file_name", out attrib) ? attrib.Value : null,
						file_url = post.Attributes.TryGetValue("file_url", out attrib) ? attrib.Value : null,
						height = post.Attributes.TryGetValue("height", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
						id = post.Attributes.TryGetValue("id", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? long.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
						preview_height = post.Attributes.TryGetValue("preview_height", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
						preview_url = post.Attributes.TryGetValue("preview_url", out attrib) ? attrib.Value : null,
						preview_width = post.Attributes.TryGetValue("preview_width", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
						rating = post.Attributes.TryGetValue("rating", out attrib) ? attrib.Value : null,
						score = post.Attributes.TryGetValue("score", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0,
						source = post.Attributes.TryGetValue("source", out attrib) ? attrib.Value : null,
						tags = post.Attributes.TryGetValue("tags", out attrib) ? attrib.Value : null,
						width = post.Attributes.TryGetValue("width", out attrib) && !String.IsNullOrWhiteSpace(attrib.Value) ? int.Parse(attrib.Value, NumberFormatInfo.InvariantInfo) : 0
					}).ToArray()
				};
				await Task.Yield();
				// Both conditions must hold, so a count of 0 yields no items even when post
				// elements exist.
				if (mistypedResult.Count > 0 && mistypedResult.Items?.Length > 0)
				{
					foreach (Post post in mistypedResult.Items)
					{
						await Task.Yield();
						// Posts without a file URL are skipped.
						if (!String.IsNullOrWhiteSpace(post.file_url))
						{
							// Tags are split on spaces, underscores become spaces and the text is
							// lowercased, so "Blue_Sky" becomes "blue sky". Full and large images
							// both use file_url. Their sizes take the larger of the full and
							// preview values, so a width of 0 falls back to preview_width. Date
							// and UpdatedOn both parse the date attribute, and a post without one
							// makes DateTime.Parse throw.
							items.Add(
								ImageDataItemPropagator.Propagate(
									new ImageDataItem
									{
										SourceLink = post.source,
										PostLink = $"/post/view/{post.id}".GetCompleteURL(BooruProfile.URL),
										PageNumber = page,
										PostId = post.id,
										Rating = RatingHelper.FromString(post.rating),
										Tags = post.tags
											.Split(' ').Where(t => !String.IsNullOrWhiteSpace(t))
											.Select(t => new Booru.Models.TagReference
											{
												CompositeText = t.Trim().Replace('_', ' ').ToLower()
											}).ToList(),
										FullImage = new FullImageData { Uri = new Uri(post.file_url.GetCompleteURL(BooruProfile.URL)), Width = Math.Max(post.width, post.preview_width), Height = Math.Max(post.height, post.preview_height) },
										LargeImage = new MediumImageData { Uri = new Uri(post.file_url.GetCompleteURL(BooruProfile.URL)), Width = Math.Max(post.width, post.preview_width), Height = Math.Max(post.height, post.preview_height) },
										Thumbnail = new ThumbnailImageData { Uri = new Uri(post.preview_url.GetCompleteURL(BooruProfile.URL)), Width = post.preview_width, Height = post.preview_height },
										Date = DateTime.Parse(post.date, CultureInfo.InvariantCulture),
										UpdatedOn = DateTime.Parse(post.date, CultureInfo.InvariantCulture)
									}
								));
						}
					}
				}
			}
			else if (jsonResponse.Status == HttpStatusCode.InternalServerError && jsonResponse.Error.ToLower().Contains("anonymous users"))
				throw new Exception(jsonResponse.Error.Substring(jsonResponse.Error.ToLower().IndexOf("anonymous users")).Split('<')[0].Trim() + " at " + BooruProfile.Fqdn);
			// A 500 mentioning anonymous users throws above, with a message cut from that phrase
			// up to the first '<' plus the profile FQDN. Every other non-200 status returns the
			// empty array.
			return items.ToArray();
		}

		/// <summary>
		/// Each key of the returned JSON object is a tag and each value is its post count. For
		/// example, {"cat":120} gives one suggestion "cat" with PostsCount 120.
		/// </summary>
		internal override async Task<IEnumerable<Booru.Models.TagReference>> DoGetTagSuggestionsFor(string text)
		{
			List<Booru.Models.TagReference> results = new List<Booru.Models.TagReference>();

			string url = BooruProfile.URL + "/api/internal/autocomplete?s={0}&limit={1}";
			// The text gets the same space-to-underscore change as search tags, and the limit is
			// TagSuggestionsLimit.
			url = String.Format(url,
				WebUtility.UrlEncode(text.Replace(" ", "_")),
				TagSuggestionsLimit);
			Uri navUri = new Uri(url);

			if (HttpClient == null)
				HttpClient = Web.GetNewHttpClient(BooruProfile);
			string json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));

			// Task.Yield gives control back between steps so long loops do not hold the caller's
			// context.
			await Task.Yield();
			JObject jObject = JObject.Parse(json);
			foreach (var tag in jObject)
			{
				await Task.Yield();
				results.Add(new Booru.Models.TagReference
				{
					CompositeText = Utilities.ToBooruNavTagFormat(tag.Key),
					PostsCount = tag.Value.Value<int>(),
					TagHighlight = Booru.Enums.TagHighlight.Suggestion
				});
			}
			// Suggestions are queued with TagIdentifier before return, and their types are not
			// filled in here.
			TagIdentifier.AddPendingToIdentify(results);

			return results;
		}
	}
}
