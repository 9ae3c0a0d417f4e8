/*
 * Fetches post pages from a Rails-based board through its JSON API. When no tags are searched it
 * lists posts.json, and otherwise it queries search.json. Each request carries a filter_id chosen
 * from the content filter, which is stored in Settings rather than on the handler. The response
 * deserializes into Result, and each post with a thumbnail becomes an ImageDataItem. Tags are
 * classified by their prefix and the rating is derived from those tags. After propagation, each
 * item is patched to use its ID as the filename.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
	/// <summary>
	/// API Handler for the Ruby on Rails engine based image boards
	/// </summary>
	[JsonObject(MemberSerialization.OptOut)]
	public class RailsAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
	{
		internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

		public override TagType SupportedTagTypes =>
			TagType.General |
			TagType.Artist |
			TagType.Character;

		internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

		#region DATA

		[JsonProperty("ppp")]
		public override int PostsPerPage { get; set; } = 20;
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

		/// <summary>
		/// JsonIgnore keeps the filter out of the handler's own saved data, and reads and writes go
		/// to Settings.
		/// </summary>
		[JsonIgnore]
		public StandardContentFilter ContentFilter {
			get => Settings.ContentFilter;
			set => Settings.ContentFilter = value; 
		}

		#endregion

		#region HELPERS

		[JsonObject(MemberSerialization.OptOut)]
		public struct Result
		{
			public int total { get; set; }
			public Post[] images { get; set; }
			/// <summary>
			/// Whichever of "images" or "search" appears in the JSON fills the same array, and if
			/// both appear the one read last wins.
			/// </summary>
			public Post[] search { get => images; set => images = value; }
		}

		[JsonObject(MemberSerialization.OptOut)]
		public struct Post
		{
			public long id { get; set; }
			public string tags { get; set; }
			public string source_url { get; set; }
			public int height { get; set; }
			public int width { get; set; }
			/// <summary>
			/// These four sizes are get-only, so they are computed from width and height rather
			/// than deserialized. The cast drops any fractional part.
			/// </summary>
			public int sample_height { get => (int)ScaleHelper.DownscaleToFitDimensions((width, height), (1024, 1024)).height; }
			public int sample_width { get => (int)ScaleHelper.DownscaleToFitDimensions((width, height), (1024, 1024)).width; }
			public int preview_height { get => (int)ScaleHelper.DownscaleToFitDimensions((width, height), (250, 250)).height; }
			public int preview_width { get => (int)ScaleHelper.DownscaleToFitDimensions((width, height), (250, 250)).width; }
			public Representations representations { get; set; }
			public DateTime created_at { get; set; }
			public DateTime updated_at { get; set; }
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


		#endregion

		protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
		{
			List<ImageDataItem> items = new List<ImageDataItem>();
			// Each tag is encoded, and the tags are joined with the encoded "&&" ("%26%26"), so
			// "a" and "b" become "a%26%26b".
			string searchTags = String.Join(WebUtility.UrlEncode("&&"), TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText)));
			// With no tags, posts.json is used. Otherwise q carries the tags. filter_id is "2"
			// whenever the Explicit flag is set, including in combinations, and "1" otherwise.
			// Page is sent one-based.
			string url =
				$"{BooruProfile.URL}/" + 
				(String.IsNullOrWhiteSpace(searchTags) ? $"posts.json?page={page + 1}" : $"search.json?&q={searchTags}&page={page + 1}") +
				$"&filter_id=" + (ContentFilter.HasFlag(StandardContentFilter.Explicit) ? "2" : "1");
			Uri navUri = new Uri(url);
			if (HttpClient == null)
				HttpClient = Web.GetNewHttpClient(BooruProfile);
			await Task.Yield();
			string json = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));
			await Task.Yield();
			var results = JsonConvert.DeserializeObject<Result>(json);
			// A null or empty images array gives an empty result.
			if (results.images?.Any() == true)
			{
				foreach (Post post in results.images)
				{
					// Posts without a thumb representation are skipped, so only these reach the
					// URI constructors.
					if (post.representations.thumb != null)
					{
						// Tags are comma-separated and are trimmed and lowercased before
						// classification.
						var unprocessedTags = post.tags.Split(",").Select(x => x.Trim().ToLower());

						// "artist:" tags become Artist and "oc:" tags become Character. All other
						// non-blank tags become General, and the whole list is sorted by Text.
						var tags = unprocessedTags.Where(t => t.StartsWith("artist:"))
						.Select(t => new Booru.Models.TagReference { CompositeText = t, Type = Booru.Enums.TagType.Artist })
						.Concat(unprocessedTags.Where(t => t.StartsWith("oc:"))
						.Select(t => new Booru.Models.TagReference { CompositeText = t, Type = Booru.Enums.TagType.Character }))
						.Concat(unprocessedTags.Where(t => !String.IsNullOrWhiteSpace(t) && !t.StartsWith("artist:") && !t.StartsWith("oc:"))
						.Select(t => new Booru.Models.TagReference { CompositeText = t, Type = Booru.Enums.TagType.General }))
						.OrderBy(t => t.Text).ToList();
						await Task.Yield();
						// LargeImage is null when there is no large representation. A .webm
						// thumbnail URL is changed to .gif.
						var item = new ImageDataItem
						{
							SourceLink = post.source_url,
							PostLink = $"/{post.id}".GetCompleteURL(BooruProfile.URL),
							PageNumber = page,
							PostId = post.id,
							Tags = tags,
							Rating = RatingHelper.FromDerpiboooruTags(tags),
							FullImage = new FullImageData { Uri = new Uri(post.representations.full), Width = post.width, Height = post.height },
							LargeImage = post.representations.large == null ? null : new MediumImageData { Uri = new Uri(post.representations.large), Width = post.sample_width, Height = post.sample_height },
							Thumbnail = new ThumbnailImageData { Uri = new Uri(post.representations.thumb.Replace(".webm", ".gif")), Width = post.preview_width, Height = post.preview_height }
						};
						item = ImageDataItemPropagator.Propagate(item);
						// The patch runs after propagation, so UseIDAsFilename stays set on the
						// final item.
						PatchItem(item);
						items.Add(item);
					}
				}
				await Task.Yield();
			}
			return items.ToArray();
		}

		/// <summary>
		/// Matches exact filter values only, so a combination of flags returns null.
		/// </summary>
		protected override string DoGetRatingTag()
		{
			switch (ContentFilter)
			{
				case StandardContentFilter.Safe: return "safe";
				case StandardContentFilter.Questionable: return "questionable";
				case StandardContentFilter.Explicit: return "explicit";
				default: return null;
			}
		}

		internal override void PatchItem(ImageDataItem idi)
		{
			base.PatchItem(idi);

			idi.UseIDAsFilename = true;
		}
	}
}
