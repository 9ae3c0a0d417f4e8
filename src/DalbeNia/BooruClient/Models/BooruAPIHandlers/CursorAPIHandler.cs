/*
 * Adapts a cursor-paged image-board HTTP API to the app's booru model. DoGetPostsAt queries
 * /api/query/entity with the searched tags and turns each post into an ImageDataItem with a
 * synthetic falling post id, typed tags, a majority rating and image variants picked by width.
 * DoGetTagSuggestionsFor queries /api/query/tag for prefix completions, and both methods classify
 * tag keys the same way by their '#artist', '#character' or '#origin' suffix, or lack of one.
 * Paging follows the server's cursor, not the page number, so the instance carries cursor,
 * cursorPostId and firstTimeRun between calls: page 0 restarts from the top, and each later page
 * continues from the cursor the last response gave, so pages must be asked for in order. The
 * nested structs are Json.NET targets for the responses, and credentials and page size are saved
 * under short JSON names.
 */
using BooruNav;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.ImageData;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public partial class CursorAPIHandler : BooruAPIHandler, IAuthenticableAPIHandler, IPostsPerPageSelectableAPIHandler, ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Continuation token from the last non-empty response; after a page-0 reset it is null
        /// until a response arrives, and a call only makes a request while it is non-null, which
        /// includes this initial empty string.
        /// </summary>
        private string cursor = "";
        /// <summary>
        /// Counter behind the synthetic PostId values: each post takes the pre-decremented value,
        /// so ids fall by one per post across calls until page 0 resets it.
        /// </summary>
        private long cursorPostId = 9223372036854775803;
        /// <summary>
        /// Lets the first call made on this instance offset cursorPostId by the page it starts at.
        /// </summary>
        private bool firstTimeRun = true;

        internal override bool CanFavorite { get => false; }
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get => BooruAPIHandlerQualityLevel.Acceptable; }

        internal override (string, string)[] CompatibleFQDNs => new (string, string)[] {
        };

        /// <summary>
        /// Reads and writes Settings.ContentFilter directly; the handler keeps no copy.
        /// </summary>
        public StandardContentFilter ContentFilter { get => Settings.ContentFilter; set => Settings.ContentFilter = value; }

        /// <summary>
        /// These four flags match the four kinds of tag that the post and suggestion parsing
        /// produce.
        /// </summary>
        public override Booru.Enums.TagType SupportedTagTypes => Booru.Enums.TagType.General | Booru.Enums.TagType.Artist | Booru.Enums.TagType.Copyright | Booru.Enums.TagType.Character;

        /// <summary>
        /// Write-only, so a saved 'PostsPerPage' key is read into PostsPerPage on load but never
        /// written back; saves use 'ppp'.
        /// </summary>
        [JsonProperty(PropertyName = "PostsPerPage")]
        [Obsolete]
        public override int PostsPerPageEX { set => PostsPerPage = value; }

        /// <summary>
        /// DoGetPostsAt does not put this in the request URL; the server decides how many posts one
        /// response holds.
        /// </summary>
        [JsonProperty("ppp")]
        public override int PostsPerPage { get; set; } = 20;

        [JsonIgnore]
        public AuthenticationType AuthenticationType => AuthenticationType.Basic;

        /// <summary>
        /// Saved as 'u'; a 'Username' key is still read on load through UsernameEX, and Password
        /// works the same way with 'p'.
        /// </summary>
        [JsonProperty("u")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "Username")]
        [Obsolete]
        public string UsernameEX { set => Username = value; }

        [JsonProperty("p")]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "Password")]
        [Obsolete]
        public string PasswordEX { set => Password = value; }

        /// <summary>
        /// itemsPerPage and onlyPostIds are not read here, and page only labels the items, picks
        /// the reset, and offsets ids on the first call; once the server has returned a null
        /// cursor, later non-zero pages return an empty array without a request.
        /// </summary>
        protected async override Task<Booru.Models.ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            List<Booru.Models.ImageDataItem> items = new List<Booru.Models.ImageDataItem>();
            // On the instance's first call, ids start 300 below the top per page, e.g. a first
            // call for page 2 sets 9223372036854775803 - 600, and its first post gets one less.
            if (firstTimeRun)
            {
                firstTimeRun = false;
                cursorPostId = 9223372036854775803 - page * 300;
            }

            // Page 0 overrides that offset and drops any cursor, so a new search always starts
            // from the first result page.
            if (page == 0)
            {
                cursor = null;
                cursorPostId = 9223372036854775803;
            }

            if (page == 0 || cursor != null)
            {
                string url = BooruProfile.URL + "/api/query/entity";
                // Each tag's own spaces become underscores before the tags are joined with spaces,
                // so 'blue sky' and 'cat' give query=blue_sky+cat once URL-encoded.
                string query = "?query=" + WebUtility.UrlEncode(string.Join(" ", TagsSearched.Select(t => t.CompositeText.Replace(" ", "_"))));
                // With no tags the query part is left off, and the cursor must then open the query
                // string with '?' instead of '&'.
                if (query.Length != "?query=".Length)
                {
                    url += query;
                }
                if (cursor != null)
                {
                    url += (query.Length == "?query=".Length ? "?cursor=" : "&cursor=") + cursor;
                }

                Uri navUri = new Uri(url);

                await Task.Yield();

                string response = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));

                await Task.Yield();

                Response json = JsonConvert.DeserializeObject<Response>(response);

                // Only a non-empty page updates the cursor; an empty data array keeps the old
                // cursor and adds nothing, while a null cursor in a non-empty response ends
                // paging.
                if (json.data != null && json.data.Length > 0)
                {
                    cursor = json.cursor;
                    foreach (Post item in json.data)
                    {
                        await Task.Yield();
                        // The rating starts as 'e' and becomes the first letter of the rating key
                        // with the highest count, taken in the order the dictionary yields them; a
                        // later tie goes to a key starting with 'q'. E.g. {s:3, q:3} ends on 'q',
                        // and {q:3, s:3} keeps 'q'.
                        char rating = 'e';
                        if (item.ratings != null)
                        {
                            int qualityCounter = -1;
                            foreach (var rar in item.ratings)
                            {
                                if (rar.Value > qualityCounter || (rar.Value == qualityCounter && rar.Key[0] == 'q'))
                                {
                                    rating = rar.Key[0];
                                    qualityCounter = rar.Value;
                                }
                            }
                        }

                        // PostId takes the pre-decremented counter, so after a page-0 reset the
                        // first post gets 9223372036854775802 and each later post one less.
                        Booru.Models.ImageDataItem feedItem = new Booru.Models.ImageDataItem
                        {
                            PageNumber = page,
                            PostId = --cursorPostId,
                            Rating = Booru.Helpers.RatingHelper.FromString(rating.ToString()),
                        };
                        feedItem.Tags = item.tags.Where(t => t.Key.EndsWith("#artist")).Select(t => new Booru.Models.TagReference { CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Artist }).Concat(item.tags.Where(t => t.Key.EndsWith("#character")).Select(t => new Booru.Models.TagReference { CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Character })).Concat(item.tags.Where(t => t.Key.EndsWith("#origin")).Select(t => new Booru.Models.TagReference { CompositeText = t.Key.Substring(0, t.Key.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Copyright })).Concat(item.tags.Where(t => !t.Key.Contains("#")).Select(t => new Booru.Models.TagReference { CompositeText = t.Key.Replace('_', ' '), Type = Booru.Enums.TagType.General })).OrderBy(t => t.Text).ToList();

                        Booru.Models.ImageDataItem dataItem = feedItem;

                        // Each transforms entry maps a size spec to the data key used in
                        // /api/data/ URLs; the spec is parsed into a Transform.
                        List<Transform> transforms = new List<Transform>(item.transforms.Count);
                        foreach (var transform in item.transforms)
                        {
                            Transform realTransform = new Transform();
                            string[] dims = transform.Key.Split(':');
                            // An empty spec, or one with nothing before ':', stands for the
                            // original size from attributes.
                            if (transform.Key.Length == 0 || dims[0].Length == 0)
                            {
                                realTransform.width = item.attributes.width;
                                realTransform.height = item.attributes.height;
                            }
                            else
                            {
                                // Width is the number after the first '=' in the part before ':'
                                // (the whole part if there is no '='), capped at the original
                                // width; ScaleHelper gives the matching height. E.g.
                                // 'w=800:image/webp' on a 2000-wide post gives width 800 and type
                                // image/webp.
                                realTransform.width = Math.Min(int.Parse(dims[0].Substring(dims[0].IndexOf("=") + 1)), item.attributes.width);
                                realTransform.height = (int)ScaleHelper.DownscaleToFitWidth((item.attributes.width, item.attributes.height), realTransform.width).Item2;
                            }
                            // Text after ':' overrides the post's content type for this variant.
                            if (dims.Length > 1)
                            {
                                realTransform.contentType = dims[1];
                            }
                            else
                            {
                                realTransform.contentType = item.contentType;
                            }
                            realTransform.key = transform.Value;
                            transforms.Add(realTransform);
                        }

                        // Widest first, so the loop fills slots from largest to smallest.
                        transforms.Sort((a, b) => b.width - a.width);
                        int k = -1;

                        int displayW = (int)State.Screen.Width;
                        int displayH = (int)State.Screen.Height;

                        // Raises the Large, Medium and Thumbnail width thresholds by 200 when the
                        // user is ad-free and has SuperHeavyDataConsumptionMode on; the Zoom test
                        // is not affected.
                        int adjust = (State.IAPManager.IsAdFree && State.SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode) ? 200 : 0;

                        // The widest variant becomes FullImage, and each later one goes to the
                        // first branch whose guard holds; one that enters the Zoom or a Large
                        // branch but fails the ratio test is skipped, not tried against smaller
                        // slots. E.g. screen 1000x1000, adjust 0, squares 4000, 3000, 2000, 500,
                        // 300 give Full 4000, Zoom 3000 (ratio 3), Large 2000 (ratio 2), Medium
                        // 500, Thumbnail 300.
                        while (++k < transforms.Count)
                        {
                            dataItem.SourceLink = string.Empty;
                            dataItem.PostLink = Utilities.GetCompleteURL($"/p/{item.key}", BooruProfile.URL);
                            // A thumbnail ends the walk, so it is always the last slot filled.
                            if (dataItem.Thumbnail != null) break;
                            if (dataItem.FullImage == null)
                            {
                                dataItem.FullImage = new FullImageData
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                    Width = transforms[k].width,
                                    Height = transforms[k].height,
                                    MimeType = transforms[k].contentType
                                };
                            }
                            else if (dataItem.ZoomImage == null && transforms[k].width >= displayW)
                            {
                                if (transforms[k].width / (float)displayW >= 3 || transforms[k].height / (float)displayH >= 3)
                                {
                                    dataItem.ZoomImage = new ZoomImageData
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                        Width = transforms[k].width,
                                        Height = transforms[k].height,
                                        MimeType = transforms[k].contentType
                                    };
                                }
                            }
                            else if (dataItem.LargeImage == null && transforms[k].width >= 800 + adjust)
                            {
                                if (transforms[k].width / (float)displayW >= 2 || transforms[k].height / (float)displayH >= 2)
                                {
                                    dataItem.LargeImage = new LargeImageData
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                        Width = transforms[k].width,
                                        Height = transforms[k].height,
                                        MimeType = transforms[k].contentType
                                    };
                                }
                            }
                            else if (dataItem.LargeImage == null && transforms[k].width >= 600 + adjust)
                            {
                                // A second route to LargeImage: narrower variants qualify at 1.5
                                // times the screen instead of twice.
                                if (transforms[k].width / (float)displayW >= 1.5 || transforms[k].height / (float)displayH >= 1.5)
                                {
                                    dataItem.LargeImage = new LargeImageData
                                    {
                                        Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                        Width = transforms[k].width,
                                        Height = transforms[k].height,
                                        MimeType = transforms[k].contentType
                                    };
                                }
                            }
                            else if (dataItem.MediumImage == null && transforms[k].width >= 400 + adjust)
                            {
                                dataItem.MediumImage = new MediumImageData
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                    Width = transforms[k].width,
                                    Height = transforms[k].height,
                                    MimeType = transforms[k].contentType
                                };
                            }
                            else if (dataItem.Thumbnail == null && transforms[k].width < 400 + adjust)
                            {
                                dataItem.Thumbnail = new ThumbnailImageData
                                {
                                    Uri = new Uri(Utilities.GetCompleteURL($"/api/data/{transforms[k].key}", BooruProfile.URL)),
                                    Width = transforms[k].width,
                                    Height = transforms[k].height,
                                    MimeType = transforms[k].contentType
                                };
                            }
                        }

                        items.Add(Helpers.ImageDataItemPropagator.Propagate(dataItem));
                    }

                    await Task.Yield();
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// This site gets no rating tag, so callers receive null.
        /// </summary>
        protected override string DoGetRatingTag() => null;

        /// <summary>
        /// Asks for up to ten tags starting with text, with spaces sent as underscores, then
        /// classifies the names as posts do and marks each as a suggestion.
        /// </summary>
        internal async override Task<IEnumerable<Booru.Models.TagReference>> DoGetTagSuggestionsFor(string text)
        {
            List<Booru.Models.TagReference> results = new List<Booru.Models.TagReference>();

            string url = BooruProfile.URL + "/api/query/tag?prefix={0}&limit=10";
            url = string.Format(url, WebUtility.UrlEncode(text.Replace(" ", "_")));
            Uri navUri = new Uri(url);

            string response = await Web.GetURLContentV2(HttpClient, GetAPIRequestTo(navUri));

            await Task.Yield();

            // Each property name under 'data' is one tag key; the property values are not read.
            JObject tagsRaw = (JObject)JObject.Parse(response)["data"];

            List<string> tags = new List<string>();
            foreach (JProperty tag in tagsRaw.Properties())
            {
                tags.Add(tag.Name);
            }

            await Task.Yield();

            results.AddRange(tags.Where(t => t.EndsWith("#artist")).Select(t => new Booru.Models.TagReference { CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Artist, TagHighlight = Booru.Enums.TagHighlight.Suggestion }).Concat(tags.Where(t => t.EndsWith("#character")).Select(t => new Booru.Models.TagReference { CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Character, TagHighlight = Booru.Enums.TagHighlight.Suggestion })).Concat(tags.Where(t => t.EndsWith("#origin")).Select(t => new Booru.Models.TagReference { CompositeText = t.Substring(0, t.IndexOf('#')).Replace('_', ' '), Type = Booru.Enums.TagType.Copyright, TagHighlight = Booru.Enums.TagHighlight.Suggestion })).Concat(tags.Where(t => !t.Contains("#")).Select(t => new Booru.Models.TagReference { CompositeText = t.Replace('_', ' '), Type = Booru.Enums.TagType.General, TagHighlight = Booru.Enums.TagHighlight.Suggestion })).OrderBy(t => t.Text).ToList());

            return results;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Post
        {
            public string key { get; set; }
            public string contentType { get; set; }
            public Dictionary<string, int> tags { get; set; }
            public Dictionary<string, int> ratings { get; set; }
            public Dictionary<string, string> transforms { get; set; }
            public Attributes attributes { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct TagData
        {
            [JsonExtensionData]
            public Dictionary<string, JToken> tags { get; set; }
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct AttributeColor
        {
            public int r;
            public int g;
            public int b;
            public double a;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Attributes
        {
            public int width;
            public int height;
            public AttributeColor color;
            public AttributeColor edgeColor;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Response
        {
            public Post[] data;
            public string cursor;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct TagResponse
        {
            public TagData data;
        }

        [JsonObject(MemberSerialization.OptOut)]
        public struct Transform
        {
            public string contentType;
            public int width;
            public int height;
            public string key;
        }
    }
}
