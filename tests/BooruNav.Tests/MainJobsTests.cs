using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid;
using BooruNav.Droid.Adapters;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using Xunit;

namespace BooruNav.Tests
{
    [Collection(nameof(AppCollection))]
    public class MainJobsTests
    {
        readonly AppFixture app;
        public MainJobsTests(AppFixture app) { this.app = app; }

        MainViewModel Main => (MainViewModel)State.NavigationStack.First();

        // The main screen's grid is rvImageGrid, the gallery's recyclerView.
        ThumbnailGridAdapter<T> Grid<T>() where T : GalleryViewModel => app.Device.Run(() =>
            ((RecyclerView)app.Device.FindViews("rvImageGrid").Concat(app.Device.FindViews("recyclerView")).FirstOrDefault())?.GetAdapter()) as ThumbnailGridAdapter<T>;

        // The text of a visible view, or null when none is shown.
        string Text(string id) => app.Device.Run(() => (app.Device.FindViews(id).FirstOrDefault() as TextView)?.Text);

        // The id of the image in the N-th thumbnail of the grid on screen (they have no resource id).
        string Thumbnail(int n) => app.Device.Run(() =>
            ((ViewGroup)((ViewGroup)app.Device.FindView("rvImageGrid")).GetChildAt(n)).GetChildAt(0).Id.ToString());

        async Task SignInAsync()
        {
            await app.WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized);
            var captcha = await State.AuthManager.GetCaptcha();
            var login = await State.AuthManager.TryLoggingInWithCredentials("tester", "tester-pass", false, captcha.Key, app.Backend.CaptchaAnswer(captcha.Key));
            Assert.True(login.IsSuccessful, login.ErrorMessage);
            await app.WaitFor(() => State.ApiService.UserInfo.IsLoggedIn);
        }

        // The grid fetches the search page after page until the site has no more, and the
        // paginator reads the page of the first post on screen out of the pages loaded: the
        // first page at the top, the last one once scrolled to the end, where the status line
        // says that no more results were found.
        [Fact]
        public async Task Grid_LoadsPagesUntilNoMore_AndThePaginatorFollowsTheScroll()
        {
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && Grid<MainViewModel>()?.Items?.Count > 0);
            var main = Main;
            await app.WaitFor(() => Text("tvPaginatorStatus")?.EndsWith("+") == false);
            Assert.Null(Text("tvStatusMessage"));
            var pages = app.Device.Run(() => main.Items.Select(x => x.PageNumber).ToList());
            // Pages come in order, each after the one before.
            Assert.Equal(pages.OrderBy(x => x), pages);
            Assert.Equal(Enumerable.Range(0, pages.Last() + 1), pages.Distinct());

            app.Run("scroll rvImageGrid 1000000");
            await app.WaitFor(() => Text("tvPaginatorStatus") == $"Page {pages.Last() + 1}/{pages.Last() + 1}");
            await app.WaitFor(() => Text("tvStatusMessage") == "No more results found");
            app.Run("scroll rvImageGrid -1000000");
            await app.WaitFor(() => Text("tvPaginatorStatus") == $"Page 1/{pages.Last() + 1}" && Text("tvStatusMessage") == null);
        }

        // In batch mode taps select thumbnails, "Download all highlighted" queues exactly
        // those posts, and Cancel goes back to the standard mode.
        [Fact]
        public async Task BatchMode_SelectedThumbnails_AreQueuedForDownload()
        {
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && Grid<MainViewModel>()?.Items?.Count > 2);
            var screen = app.Run("menu action_batch_download_mode");
            Assert.Contains("menu action_download_all_highlighted", screen);
            Assert.Equal(ApplicationMode.BatchDownloadMode, State.ApplicationEngine.ApplicationMode);

            app.Run("tap " + Thumbnail(0), "tap " + Thumbnail(1), "tap " + Thumbnail(2), "tap " + Thumbnail(2));
            var chosen = app.Device.Run(() => Grid<MainViewModel>().Items.Take(2).ToList());
            Assert.All(chosen, x => Assert.False(x.FrontShadow));
            Assert.True(app.Device.Run(() => Grid<MainViewModel>().Items[2].FrontShadow));

            app.Run("menu action_download_all_highlighted");
            lock (DownloadManager.DownloadsSummary.Downloads)
                Assert.All(chosen, x => Assert.Contains(DownloadManager.DownloadsSummary.Downloads, d => d.Uri.Equals(x.FullImage.Uri)));
            Assert.Empty(Main.SelectedItems);

            // The same posts chosen again are not queued a second time.
            var queued = DownloadManager.DownloadsSummary.Downloads.Count;
            app.Run("tap " + Thumbnail(0), "tap " + Thumbnail(1), "menu action_download_all_highlighted");
            Assert.Equal(queued, DownloadManager.DownloadsSummary.Downloads.Count);

            screen = app.Run("menu action_cancel");
            Assert.Equal(ApplicationMode.StandardMode, State.ApplicationEngine.ApplicationMode);
            Assert.Contains("menu action_batch_download_mode", screen);
            Assert.DoesNotContain("menu action_download_all_highlighted", screen);
        }

        // Batch mode from a long press: it enters batch mode with the pressed post selected, and opens
        // no post.
        [Fact]
        public async Task LongPressOnAThumbnail_EntersBatchModeWithThatPostSelected()
        {
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && Grid<MainViewModel>()?.Items?.Count > 1);
            var screen = app.Run("longtap " + Thumbnail(1));
            Assert.IsType<MainActivity>(app.Device.TopActivity);
            Assert.Equal(ApplicationMode.BatchDownloadMode, State.ApplicationEngine.ApplicationMode);
            Assert.Contains("menu action_download_all_highlighted", screen);
            var items = app.Device.Run(() => Grid<MainViewModel>().Items.ToList());
            Assert.Equal(new[] { items[1] }, Main.SelectedItems);
            Assert.False(items[1].FrontShadow);
            Assert.True(items[0].FrontShadow);

            app.Run("menu action_standard_mode");
            Assert.Equal(ApplicationMode.StandardMode, State.ApplicationEngine.ApplicationMode);
        }

        // A signed-in user opens Favorites from the drawer and sees the post they
        // favourited; logging out takes two taps on Logout, after which the drawer offers the
        // login again and hides Favorites.
        [Fact]
        public async Task SignedIn_FavoritesGalleryShowsFavouritedPost_LogoutNeedsADoubleTap()
        {
            await SignInAsync();
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && Grid<MainViewModel>()?.Items?.Count > 0);
            var post = app.Device.Run(() => Grid<MainViewModel>().Items[0]);
            var added = await State.ApiService.AddPostToFavoritesAsync(post);
            Assert.True(added.IsSuccessStatusCode, added.Message);
            Assert.True(State.ApiService.HadAlreadyBeenFavorited(post));

            app.Run("menu home");
            Assert.Contains("menu action_favorites", app.Run("show"));
            app.Run("menu action_favorites");
            await app.WaitFor(() => app.Device.TopActivity is GalleryActivity && Grid<GalleryViewModel>()?.Items?.Count > 0);
            Assert.Contains("MainMenuToolbar Toolbar \"Favorites\"", app.Run("show"));
            Assert.Contains(app.Device.Run(() => Grid<GalleryViewModel>().Items.ToList()), x => x.PostId == post.PostId);
            // Grouped by date: a group comes before the posts.
            Assert.IsType<ImageDataItemGroup>(((GalleryViewModel)State.NavigationStack.Last()).UngroupedItems[0]);
            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);

            var screen = app.Run("menu home", "menu action_logout");
            Assert.Contains("toast: Double tap", screen);
            Assert.True(State.ApiService.UserInfo.IsLoggedIn);
            app.Run("menu home", "menu action_logout");
            await app.WaitFor(() => !State.ApiService.UserInfo.IsLoggedIn);
            screen = app.Run("menu home");
            Assert.Contains("menu action_login", screen);
            Assert.DoesNotContain("menu action_favorites", screen);
            Assert.DoesNotContain("menu action_logout", screen);
            // What was known of the account is gone.
            Assert.False(State.ApiService.HadAlreadyBeenFavorited(post));
            app.Run("back");
        }

        // Favorites' gate: when the back-end says the favourites need a subscription, the drawer's
        // Favorites only shows a toast with that status code and no gallery opens.
        [Fact]
        public async Task FavoritesNeedingASubscription_ShowTheStatusCode_AndOpenNoGallery()
        {
            app.Backend.SetServiceState("f", "subscription-required");
            try
            {
                await SignInAsync();
                await app.WaitFor(() => app.Device.TopActivity is MainActivity);
                // Toasts are in the screens since the last one.
                string toasts = app.Run("menu home", "menu action_favorites");
                await app.WaitFor(() => (toasts += app.Run("show")).Contains("toast: Failed to access favorites! Status code: 2"));
                Assert.IsType<MainActivity>(app.Device.TopActivity);
            }
            finally
            {
                app.Backend.SetServiceState("f", null);
                await State.AuthManager.TryLoggingOut();
                await app.WaitFor(() => !State.ApiService.UserInfo.IsLoggedIn);
            }
        }

        // The news screen lists the back-end's news and the supporters' progress, and
        // leaving it marks them read, which clears the unread badge on the main screen.
        [Fact]
        public async Task News_ShowsItemsAndPatreonProgress_LeavingMarksThemRead()
        {
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && State.NewsManager.NewsFetched);
            var main = Main;
            var screen = app.Run(main.ShowingNewsBadge ? "menu action_news" : "menu action_about");
            await app.WaitFor(() => app.Device.TopActivity is NewsActivity);
            screen = app.Run("show");
            Assert.Contains("Welcome", screen);
            Assert.Contains("Tag suggestions", screen);
            Assert.Contains("Thank you for your support", screen);
            Assert.Contains("75%", screen);
            Assert.Contains(State.AppInfo.AppVersion, screen);

            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            Assert.Equal(0, State.NewsManager.UnreadNewsCount);
            Assert.False(main.ShowingNewsBadge);
            Assert.Contains("menu action_about", app.Run("show"));
        }

        // For a subscriber the theme and grid options are enabled, and a theme and
        // a column count chosen there and saved are in effect. The back-end's user info makes the
        // user one: a store purchase, once IAPManager has seen it, stays for the app's run.
        [Fact]
        public async Task Subscriber_ChoosesThemeAndColumns_AndBothTakeEffect()
        {
            app.Backend.SetUserKind("tester", 2);
            try
            {
                await SignInAsync();
                await app.WaitFor(() => app.Device.TopActivity is MainActivity && State.IAPManager.IsAdFree);
                var screen = app.Run("menu action_settings", "tap llDisplay");
                Assert.Contains("spTheme Spinner", screen);
                Assert.DoesNotMatch(@"(spTheme|sbTGSColumns) .*\(disabled\)", screen);
                app.Run("select spTheme 1", "seek sbTGSColumns 3", "menu action_save");
                Assert.Equal(ThemeKind.ScarletDark, ThemeManager.SelectedThemeKind);
                await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Device.Run(() =>
                    ((GridLayoutManager)((RecyclerView)app.Device.FindView("rvImageGrid")).GetLayoutManager()).SpanCount) == 3);
            }
            finally
            {
                app.Backend.SetUserKind("tester", 1);
                await State.AuthManager.TryLoggingOut();
                await app.WaitFor(() => !State.ApiService.UserInfo.IsLoggedIn);
                // Back on the main screen, the grid takes the default columns again.
                app.Run("menu action_settings", "back");
            }
        }
    }
}
