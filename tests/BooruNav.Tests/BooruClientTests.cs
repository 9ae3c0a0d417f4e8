using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BooruNav.Models.Settings;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using Newtonsoft.Json;
using Servers.Booru;
using Xunit;

namespace BooruNav.Tests
{
    public sealed class BooruSitesFixture : IAsyncLifetime
    {
        public BooruSites Sites { get; private set; }

        public async Task InitializeAsync()
        {
            Sites = await BooruSites.StartAsync();
            // A fresh SettingsSet drops whatever an earlier test class left in State; ProfileFor
            // replaces it again for each test.
            State.SettingsSet = new SettingsSet();
            // These three use ??=, so values already set in this process, for example by the app
            // fixture, are kept and only missing ones are filled.
            State.Screen ??= new DalbeNia.Emvvm.Models.Screen { Width = 1080, Height = 1920, MaxWidth = 1080, MaxHeight = 1920, ScaleFactor = 2.5, RawDpiX = 400, RawDpiY = 400 };
            State.VisualAdjuster ??= new BooruNav.Helpers.PhoneVisualAdjuster();
            State.IAPManager ??= new BooruNav.Services.IAPManager(new BooruNav.Services.ApiService(State.AppInfo, State.AppInfo, new DalbeNia.AuthClient.Services.AuthManager(State.AppInfo, "booru-nav", false)));
        }

        public async Task DisposeAsync() => await Sites.DisposeAsync();
    }

    // The handlers read the app's settings through State, so these tests run alone.
    [CollectionDefinition(nameof(BooruClientTests), DisableParallelization = true)]
    public class BooruClientCollection { }

    // The booru client against the local sites: one site of each kind, one corpus.
    [Collection(nameof(BooruClientTests))]
    public class BooruClientTests : IClassFixture<BooruSitesFixture>
    {
        private readonly BooruSites sites;

        public BooruClientTests(BooruSitesFixture fixture) => sites = fixture.Sites;

        private BooruProfile ProfileFor(string site, string adapter, params string[] tags)
        {
            // Each call swaps in a new SettingsSet, so a test sees only the All content filter and
            // the tags given here. The handler reads them through State, and the RuntimeSettings
            // tags become its search.
            var settings = State.SettingsSet = new SettingsSet();
            settings.CloudSettings.SharedBoorusSettings.ContentFilter = StandardContentFilter.All;
            foreach (var tag in tags)
                settings.RuntimeSettings.Tags.Add(new TagReference { CompositeText = tag });
            return new BooruProfile
            {
                Name = site,
                FQDN = sites.Hosts[site],
                Protocols = new List<string> { BooruSites.Sites.First(s => s.Name == site).Scheme },
                BooruAPIHandler = BooruAPIHandlersManager.GetBooruAPIHandlerObjectFor(adapter)
            };
        }

        /// <summary>
        /// Asks for page 0, 1, 2 and so on, with no upper bound. Only NoMoreResults ends the loop;
        /// any other type than Correct fails with the handler's StatusMessage. Every item must
        /// carry the number of the page it was fetched from.
        /// </summary>
        private static async Task<List<ImageDataItem>> AllPages(BooruAPIHandler handler)
        {
            var items = new List<ImageDataItem>();
            for (int page = 0; ; page++)
            {
                var response = await handler.GetPostsAt(page, false);
                if (response.ResponseType == ResponseType.NoMoreResults)
                    return items;
                Assert.True(response.ResponseType == ResponseType.Correct, response.StatusMessage);
                Assert.All(response.Items, item => Assert.Equal(page, item.PageNumber));
                items.AddRange(response.Items);
            }
        }

        [Theory]
        [InlineData("danbooru", "Danbooru")]
        [InlineData("shimmie", "DanbooruEx")]
        [InlineData("shimmie", "Shimmie2HTML")]
        [InlineData("derpibooru", "Derpibooru")]
        [InlineData("e621", "E621")]
        [InlineData("e621v2", "E621v2")]
        [InlineData("rails", "Rails")]
        [InlineData("gelbooru", "GenericOne")]
        [InlineData("booru-org", "BooruOrgHTML")]
        [InlineData("booru-us", "BooruUsHTML")]
        [InlineData("cursor", "Cursor")]
        [InlineData("konachan", "Konachan")]
        [InlineData("ibsearch", "IBSearch")]
        [InlineData("cure", "Cure")]
        [InlineData("rails", "Rails", "sword")]
        public async Task EachKindOfSiteGivesThePostsOfTheSearchedTagPageByPage(string site, string adapter, string secondTag = null)
        {
            // Tags are typed with spaces, as a user does; the corpus is searched with underscores,
            // so "long hair" becomes "long_hair".
            var tags = secondTag == null ? new[] { "long hair" } : new[] { "long hair", secondTag };
            var profile = ProfileFor(site, adapter, tags);

            var items = await AllPages(profile.BooruAPIHandler);

            var expected = sites.Corpus.Search(tags.Select(tag => tag.Replace(' ', '_')));
            Assert.Equal(expected.Count, items.Count);
            // Every returned item must carry each searched tag by its display text, not just the
            // same count as the corpus.
            Assert.All(items, item => Assert.All(tags, tag => Assert.Contains(item.Tags, t => t.Text == tag)));
            Assert.All(items, item => Assert.NotNull(item.FullImage?.Uri));
            if (adapter != "Cursor") // Cursor numbers its posts itself
                Assert.Equal(expected.Select(p => p.Id), items.Select(i => i.PostId));
        }

        [Theory]
        [InlineData("danbooru", "Danbooru")]
        [InlineData("shimmie", "Shimmie2HTML")]
        [InlineData("cursor", "Cursor")]
        [InlineData("konachan", "Konachan")]
        public async Task SitesThatOfferSuggestionsCompleteTheTypedText(string site, string adapter)
        {
            // Only handlers that implement ITagAutocompletingAPIHandler are listed in this theory,
            // so the cast holds for each case.
            var handler = (ITagAutocompletingAPIHandler)ProfileFor(site, adapter).BooruAPIHandler;

            // The prefix "s" is asked for three suggestions while "short hair" is already in the
            // search. The expected list is sorted, so the order the site answers in does not
            // matter.
            var suggestions = (await handler.GetTagSuggestionsFor("s", 3, new[] { new TagReference { CompositeText = "short hair" } })).ToList();

            Assert.Equal(new[] { "smile", "star harbor", "sword" }, suggestions.Select(t => t.Text).OrderBy(t => t));
        }

        [Fact]
        public async Task DetectionPicksTheAdapterOfEachSite()
        {
            foreach (var (name, _, adapter) in BooruSites.Sites)
            {
                // Protocols start empty, so detection must find the site's scheme and kind from
                // the host alone, for every site in BooruSites.Sites.
                var profile = new BooruProfile { Name = name, FQDN = sites.Hosts[name], Protocols = new List<string>() };

                var handler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(profile.FQDN, profile);

                Assert.Equal(adapter, BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(handler));
            }
        }

        [Fact]
        public async Task ContentFilterIsSentAsARatingTagOrAppliedHere()
        {
            var profile = ProfileFor("danbooru", "Danbooru", "long hair");
            State.SettingsSet.CloudSettings.SharedBoorusSettings.ContentFilter = StandardContentFilter.Safe;
            // PrepareForNewSearch rebuilds TagsSearched from the current settings. With the Safe
            // filter and a rating tag allowed, rating:safe is sent and every item comes back rated
            // Safe.
            profile.BooruAPIHandler.PrepareForNewSearch();

            Assert.Contains(profile.BooruAPIHandler.TagsSearched, t => t.CompositeText == "rating:safe");
            Assert.All(await AllPages(profile.BooruAPIHandler), item => Assert.Equal(Rating.Safe, item.Rating));

            // With the rating tag turned off, no Rating tag is sent. The count must still match
            // the corpus search with rating:s, so the filter is applied on the client.
            State.SettingsSet.DeviceSettings.UseATagForContentFiltering = false;
            profile.BooruAPIHandler.PrepareForNewSearch();
            var items = await AllPages(profile.BooruAPIHandler);

            Assert.DoesNotContain(profile.BooruAPIHandler.TagsSearched, t => t.Type == TagType.Rating);
            Assert.Equal(sites.Corpus.Search(new[] { "long_hair", "rating:s" }).Count, items.Count);
        }

        [Fact]
        public async Task BlacklistedTagsAreLeftOutOfTheSearchAndFilteredHereWhenSet()
        {
            // "-fox" is a blacklisted tag. With local filtering on, it is not sent to the site,
            // but the items still match the corpus search that excludes fox.
            var profile = ProfileFor("danbooru", "Danbooru", "long hair", "-fox");
            State.SettingsSet.CloudSettings.FilterBlacklistsLocally = true;
            profile.BooruAPIHandler.PrepareForNewSearch();

            var items = await AllPages(profile.BooruAPIHandler);

            Assert.DoesNotContain(profile.BooruAPIHandler.TagsSearched, t => t.IsBlacklisted);
            Assert.Equal(sites.Corpus.Search(new[] { "long_hair", "-fox" }).Count, items.Count);
        }

        [Fact]
        public async Task OldE621ApiHandsOverToTheNewOneWhenTheSiteSaysItIsOutdated()
        {
            // The old E621 adapter is pointed at the new-API site. After the first request the
            // profile holds an E621v2APIHandler and the page still comes back Correct.
            var profile = ProfileFor("e621v2", "E621", "long hair");

            var response = await profile.BooruAPIHandler.GetPostsAt(0, false);

            Assert.Equal(ResponseType.Correct, response.ResponseType);
            Assert.IsType<E621v2APIHandler>(profile.BooruAPIHandler);
        }

        [Fact]
        public async Task ASiteOfAnotherKindGivesAFailureAndUsesUpSuggestionAttempts()
        {
            // A Danbooru handler against the Rails site fails its first page. After six empty
            // suggestion answers it stops offering suggestions.
            var handler = ProfileFor("rails", "Danbooru", "long hair").BooruAPIHandler;

            Assert.Equal(ResponseType.Failed, (await handler.GetPostsAt(0, false)).ResponseType);
            for (int attempt = 0; attempt < 6; attempt++)
                Assert.Empty(await handler.GetTagSuggestionsFor("lo"));
            Assert.False(handler.CanProvideTagSuggestions);
        }

        [Fact]
        public void ProfileKeepsItsAdapterAndItsSettingsInJson()
        {
            var profile = ProfileFor("konachan", "Konachan");
            profile.BooruAPIHandler.PostsPerPage = 7;

            // A JSON round trip must rebuild the concrete handler type and keep its PostsPerPage,
            // here 7.
            var copy = JsonConvert.DeserializeObject<BooruProfile>(JsonConvert.SerializeObject(profile));

            Assert.IsType<KonachanAPIHandler>(copy.BooruAPIHandler);
            Assert.Equal(7, copy.BooruAPIHandler.PostsPerPage);
        }
    }
}
