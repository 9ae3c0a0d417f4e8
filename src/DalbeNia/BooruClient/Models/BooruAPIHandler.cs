using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Bumptech.Glide;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Helpers;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Interfaces;
using DalbeNia.Services;
using Newtonsoft.Json;

namespace DalbeNia.BooruClient.Models
{
    /// <summary>
    /// The base of the site adapters: each adapter turns one kind of site's answers into posts
    /// (<see cref="DoGetPostsAt"/>) and, where the site offers it, tag suggestions. This class
    /// builds the searched tags from the settings, wraps each fetch in a <see cref="BooruAPIResponse"/>
    /// and filters the posts that must not be shown.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class BooruAPIHandler
    {
        private List<TagReference> tagsSearched;

        internal BooruProfile BooruProfile { get; set; }

        internal IBooruClientSettings Settings { get; private set; }

        internal bool IsInitialized => BooruProfile != null;

        internal bool HasSettings => Settings != null;

        /// <summary>
        /// Created from the profile on first use, by <see cref="GetHttpClientAsync"/> or by the
        /// adapter itself.
        /// </summary>
        protected HttpClient HttpClient { get; set; }

        /// <summary>
        /// Each failed suggestion request uses one attempt; with none left, no more are made.
        /// Adapters that rotate between endpoints pick one by this count.
        /// </summary>
        protected int TagSuggestionsAttemptsRemaining { get; set; } = 3;

        /// <summary>
        /// How many suggestions the current request asks the site for.
        /// </summary>
        protected int TagSuggestionsLimit { get; private set; } = 10;

        internal abstract BooruAPIHandlerQualityLevel APIHandlerQualityLevel { get; }

        /// <summary>
        /// Hosts this adapter is known to serve: Item1 is the host, Item2 the protocol.
        /// </summary>
        internal abstract (string, string)[] CompatibleFQDNs { get; }

        public abstract TagType SupportedTagTypes { get; }

        public virtual int PostsPerPage { get; set; } = 20;

        /// <summary>
        /// Write-only alias that reads settings saved under the old key.
        /// </summary>
        public virtual int PostsPerPageEX { set => PostsPerPage = value; }

        internal virtual bool CanFavorite => true;

        /// <summary>
        /// The searched tags, taken from the settings when a search starts: the user's tags
        /// (blacklisted ones only when the site filters them) and the rating tag of the content
        /// filter when the settings filter content by tag.
        /// </summary>
        protected internal IEnumerable<TagReference> TagsSearched => tagsSearched ??= GetTagsSearched();

        /// <summary>
        /// The searched tags without the blacklisted ones.
        /// </summary>
        protected IEnumerable<TagReference> TagsWhitelisted => TagsSearched.Where(t => !t.IsBlacklisted);

        public bool CanProvideTagSuggestions => TagSuggestionsAttemptsRemaining > 0;

        internal void Initialize(IBooruClientSettings settings, BooruProfile profile)
        {
            if (!ReferenceEquals(BooruProfile, profile))
                HttpClient = null;
            Settings = settings;
            BooruProfile = profile;
            tagsSearched = null;
        }

        /// <summary>
        /// Forgets the tags of the last search, so the next page is fetched with the current ones.
        /// </summary>
        internal void PrepareForNewSearch() => tagsSearched = null;

        public string GetRatingTag() => DoGetRatingTag();

        public Task<BooruAPIResponse> GetPostsAt(int page, bool onlyPostIds) => GetPostsAt(page, PostsPerPage, onlyPostIds);

        /// <summary>
        /// Fetches one page (0 is the first). An empty page means there are no more results; an
        /// error is returned as a failed response, never thrown.
        /// </summary>
        public async Task<BooruAPIResponse> GetPostsAt(int page, int itemsPerPage, bool onlyPostIds = false)
        {
            try
            {
                await GetHttpClientAsync().ConfigureAwait(false);
                var items = await DoGetPostsAt(page, itemsPerPage, onlyPostIds).ConfigureAwait(false) ?? Array.Empty<ImageDataItem>();
                if (items.Length == 0)
                    return new BooruAPIResponse { ResponseType = ResponseType.NoMoreResults, Items = items };

                foreach (var item in items)
                {
                    item.PageNumber = page;
                    item.BooruProfile ??= BooruProfile;
                    item.BooruReference ??= new BooruReference { Name = BooruProfile.Name, Fqdn = BooruProfile.Fqdn };
                }

                return new BooruAPIResponse { ResponseType = ResponseType.Correct, Items = items.Where(IsAcceptable).ToArray() };
            }
            catch (Exception e)
            {
                return new BooruAPIResponse { ResponseType = ResponseType.Failed, Exception = e };
            }
        }

        public async Task<IEnumerable<TagReference>> GetTagSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
        {
            var excluded = excludeTags?.Select(t => t.Text).ToList() ?? new List<string>();
            TagSuggestionsLimit = limit + excluded.Count;
            try
            {
                await GetHttpClientAsync().ConfigureAwait(false);
                var suggestions = await DoGetTagSuggestionsFor(text).ConfigureAwait(false);
                return suggestions.Where(t => !excluded.Contains(t.Text)).Take(limit).ToList();
            }
            catch (Exception)
            {
                TagSuggestionsAttemptsRemaining--;
                return Enumerable.Empty<TagReference>();
            }
        }

        internal Task<HttpClient> GetHttpClientAsync() => Task.FromResult(HttpClient ??= Web.GetNewHttpClient(BooruProfile));

        /// <summary>
        /// Opens a connection to the site once per profile, so the first page does not wait for
        /// the handshake. A site that does not answer is left for the first page to report.
        /// </summary>
        internal async Task PrepareIfNeeded()
        {
            if (BooruProfile == null || BooruProfile.TlsPrewarmed)
                return;
            BooruProfile.TlsPrewarmed = true;
            try
            {
                using var request = GetAPIRequestTo(new Uri(BooruProfile.URL));
                request.Method = HttpMethod.Head;
                using var response = await (await GetHttpClientAsync().ConfigureAwait(false)).SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A GET request to the site, with the adapter's credentials when it has both.
        /// </summary>
        protected HttpRequestMessage GetAPIRequestTo(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (this is IAuthenticableAPIHandler authenticable && !string.IsNullOrEmpty(authenticable.Username) && !string.IsNullOrEmpty(authenticable.Password))
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{authenticable.Username}:{authenticable.Password}")));
            return request;
        }

        /// <summary>
        /// A GET request for an image, sent as if from the site's own pages.
        /// </summary>
        internal HttpRequestMessage GetImageRequestTo(Uri uri)
        {
            var request = GetAPIRequestTo(uri);
            request.Headers.Referrer = new Uri(BooruProfile.URL + "/");
            return request;
        }

        internal RequestBuilder GetGlideImageRequestTo(BasicImageData imageData, RequestManager glide) => glide.Load(imageData.Url);

        /// <summary>
        /// Restores on an item read back from storage what the adapter sets on fresh items.
        /// </summary>
        internal virtual void PatchItem(ImageDataItem idi)
        {
        }

        protected abstract Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds);

        /// <summary>
        /// The tag that asks the site for the ratings of the content filter, or null for none.
        /// </summary>
        protected virtual string DoGetRatingTag() => null;

        internal virtual Task<IEnumerable<TagReference>> DoGetTagSuggestionsFor(string text) => Task.FromResult(Enumerable.Empty<TagReference>());

        private List<TagReference> GetTagsSearched()
        {
            var tags = Settings?.Tags?.Where(t => !t.IsTagSeparator && !(t.IsBlacklisted && Settings.FilterBlacklistsLocally)).ToList() ?? new List<TagReference>();
            if (Settings != null && Settings.UseATagForContentFiltering && DoGetRatingTag() is string ratingTag)
                tags.Add(new TagReference { CompositeText = ratingTag, Type = TagType.Rating });
            return tags;
        }

        /// <summary>
        /// Drops what the site was not asked to filter: blacklisted tags (when filtered here),
        /// ratings outside the content filter (when it is not sent as a tag), and what the super
        /// safe filter refuses.
        /// </summary>
        private bool IsAcceptable(ImageDataItem item)
        {
            if (Settings == null)
                return true;
            if (Settings.FilterBlacklistsLocally && Settings.Tags.Any(b => b.IsBlacklisted && item.Tags?.Any(t => WildcardMatchHelper.IsMatch(t.Text, b.Text)) == true))
                return false;
            if (!Settings.UseATagForContentFiltering && this is IStandardContentFilterableAPIHandler && item.Rating != Rating.Unknown && ((int)item.Rating & (int)Settings.ContentFilter) == 0)
                return false;
            return !(Settings is ISuperSafeFilterSettings superSafeFilterSettings) || !SuperSafeFilterManager.IsReady || SuperSafeFilterManager.IsContentAcceptable(item, superSafeFilterSettings);
        }
    }
}
