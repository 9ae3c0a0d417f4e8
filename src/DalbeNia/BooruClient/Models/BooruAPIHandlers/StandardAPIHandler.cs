using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Services;
using DalbeNia.Interfaces.AppInfo;
using DalbeNia.Services;
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// Lists a gallery kept by the app's back-end (the user's favourites or downloads history):
    /// the profile's host is that service's address. Each post comes back as it was sent to the
    /// gallery, with the site it came from.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class StandardAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Acceptable;

        internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

        public override TagType SupportedTagTypes => TagType.General | TagType.Artist | TagType.Copyright | TagType.Character | TagType.Species;

        [JsonProperty("ppp")] public override int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// True for the favourites, false for the downloads history.
        /// </summary>
        [JsonProperty("pf")] public bool IsPersonalFavorites { get; set; }

        /// <summary>
        /// When set, only the posts of the gallery <see cref="GalleryId"/> of <see cref="OwnerId"/>
        /// are listed.
        /// </summary>
        [JsonProperty("gm")] public bool IsGalleryMode { get; set; }

        [JsonProperty("g")] public long GalleryId { get; set; }

        [JsonProperty("o")] public long OwnerId { get; set; }

        protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            // Newest first; pages start at 1. The request is signed with the user's session.
            var tags = string.Join("+", TagsSearched.Select(t => WebUtility.UrlEncode(t.CompositeText.Replace(" ", "_"))));
            var gallery = IsGalleryMode ? $"&g={GalleryId}&o={OwnerId}" : string.Empty;
            var uri = new Uri($"{BooruProfile.URL}/posts.json?page={page + 1}&limit={itemsPerPage}&tags={tags}{gallery}");
            // The answer is a bare JSON array of the gallery's posts.
            using var request = BooruNav.State.AppInfo.GetAuthenticatedHttpRequestTo(uri, JwtTokenKind.Session);
            var posts = await Web.GetURLJsonAs<GalleryPost[]>(BooruNav.State.AppInfo.HttpClient, request).ConfigureAwait(false);

            return (posts ?? Array.Empty<GalleryPost>()).Select(x =>
            {
                // Images are fetched from the site of the post, through a profile for that site.
                x.Post.BooruReference = x.Booru;
                x.Post.BooruProfile = BooruAPIHandlersManager.GetTemporaryProfileFor(x.Booru);
                return x.Post;
            }).ToArray();
        }

        /// <summary>
        /// A post of the gallery, in the form it was added.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class GalleryPost
        {
            [JsonProperty("p")] public ImageDataItem Post { get; set; }
            [JsonProperty("b")] public BooruReference Booru { get; set; }
        }
    }
}
