using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using BooruNav.Droid;
using BooruNav.Droid.Adapters;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.ViewModels;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.ImageData;
using Xunit;

namespace BooruNav.Tests
{
    // The post viewer, opened from the main grid as a tap
    // opens it, and driven through its menu, buttons and touches.
    [Collection(nameof(AppCollection))]
    public class PostJobsTests
    {
        readonly AppFixture app;
        public PostJobsTests(AppFixture app) { this.app = app; }

        AndroidStandIn.Device Device => app.Device;

        PostViewModel Post() => Device.Run(() => DalbeNia.Emvvm.State.NavigationStack.OfType<PostViewModel>().LastOrDefault());

        bool Shows(string id) => Device.FindViews(id).Count > 0;

        /// <summary>Opens the first post of the main grid and waits for its picture.</summary>
        async Task<PostViewModel> OpenFirstPostAsync()
        {
            await app.WaitFor(() => Device.TopActivity is MainActivity && Device.Run(() =>
                ((RecyclerView)Device.FindView("rvImageGrid")).GetAdapter() is ThumbnailGridAdapter<MainViewModel> grid && grid.Items?.Count > 2));
            var thumbnail = Device.Run(() => ((ViewGroup)((ViewGroup)Device.FindView("rvImageGrid")).GetChildAt(0)).GetChildAt(0));
            app.Run("tap " + thumbnail.Id);
            await app.WaitFor(() => Device.TopActivity is PostActivity && Post() != null);
            var post = Post();
            await app.WaitFor(() => post.SelectedItem.MediumImage.BitmapLoaded);
            return post;
        }

        /// <summary>Opens the post screen over these items, as the grid and the downloads list do.</summary>
        void OpenPost(ObservableCollection<ImageDataItem> items, ImageDataItem selected)
        {
            var main = Device.Run(() => DalbeNia.Emvvm.State.NavigationStack.OfType<MainViewModel>().First());
            Device.Run(() => DalbeNia.Emvvm.State.TryActivateAndAddToStack<PostViewModel>(newViewModel =>
            {
                var intent = new Intent(Device.TopActivity, typeof(PostActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                Device.TopActivity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(main.NavigationContext.Clone(items, selected), onSuccess, onFailure)));
        }

        async Task BackToMainAsync()
        {
            while (Device.TopActivity is not MainActivity)
            {
                var top = Device.TopActivity;
                app.Run("back");
                await app.WaitFor(() => Device.TopActivity != top);
            }
        }

        /// <summary>
        /// Picks a menu item and waits for the animated message over the post (the animation keeps
        /// the screen busy until the message is gone, so the launcher's wait for idle would miss it).
        /// </summary>
        async Task ShowsMessageAfterAsync(string menuItem, string message)
        {
            Device.Menu(menuItem);
            await app.WaitFor(() => Shows("llMessages") && Device.Run(() => ((Android.Widget.TextView)Device.FindView("tvOperationMessage")).Text).StartsWith(message));
        }


        // The viewer keeps the screen on, a swipe shows the next post and its paginator,
        // and single taps hide then show the toolbar and the paginator.
        [Fact]
        public async Task Swipe_ShowsNextPost_AndTapsToggleTheOverlays()
        {
            var post = await OpenFirstPostAsync();
            Assert.Contains("tvPaginatorStatus TextView \"Post 1/", app.Run("show"));
            Assert.True((Device.TopActivity.Window.Flags & WindowManagerFlags.KeepScreenOn) != 0);

            app.Run("select viewPager 1");
            Assert.Same(post.Items[1], post.SelectedItem);
            Assert.Contains("tvPaginatorStatus TextView \"Post 2/", app.Run("show"));
            await app.WaitFor(() => post.SelectedItem.MediumImage.BitmapLoaded);

            app.Run("touch viewPager");
            await app.WaitFor(() => !Shows("toolbar") && !Shows("rlPaginator"));
            app.Run("touch viewPager");
            await app.WaitFor(() => Shows("toolbar") && Shows("rlPaginator"));

            await BackToMainAsync();
        }

        // A double tap on the post opens the zoom layer over it, which loads the zoom
        // picture; a pinch zooms within bounds; a double tap on the zoom layer leaves it.
        [Fact]
        public async Task DoubleTap_ZoomsIntoThePost_AndDoubleTapLeaves()
        {
            var post = await OpenFirstPostAsync();

            app.Run("doubletap viewPager");
            await app.WaitFor(() => post.ZoomImageDataItem == post.SelectedItem);
            Assert.True(Shows("imageViewerParent"));
            Assert.False(Shows("viewPager"));
            Assert.False(Shows("toolbar"));
            Assert.InRange(post.ZoomFactor, post.MinimumZoomFactor, post.MaximumZoomFactor);
            Assert.Equal(post.SelectedItem.ZoomImage.Width * post.ZoomFactor, post.ZoomLayoutWidth, 3);
            await app.WaitFor(() => post.SelectedItem.ZoomImage.BitmapLoaded);
            // A pinch sets the zoom within its bounds and sizes the layer to it.
            app.Run("pinch imageViewerParent 100");
            Assert.Equal(post.MaximumZoomFactor, post.ZoomFactor);
            Assert.Equal((int)(post.SelectedItem.ZoomImage.Width * post.MaximumZoomFactor), Device.Run(() => ((ViewGroup)Device.FindView("screenScrollViewLayout")).GetChildAt(0).LayoutParameters.Width));
            app.Run("pinch imageViewerParent 0.01");
            Assert.Equal(post.MinimumZoomFactor, post.ZoomFactor);

            app.Run("doubletap imageViewerParent");
            await app.WaitFor(() => post.ZoomImageDataItem == null && Shows("viewPager") && Shows("toolbar"));

            await BackToMainAsync();
        }

        // A video post gets the player bar at its start; pause, play, mute, forward, the
        // seek bar and backward act on the player (a no-op device that reports success).
        [Fact]
        public async Task VideoPost_PlayerBarPlaysMutesSeeksAndPauses()
        {
            await app.WaitFor(() => Device.TopActivity is MainActivity);
            var profile = State.SettingsSet.LocalSettings.SelectedBooruProfileItem;
            var video = ImageDataItemPropagator.Propagate(new ImageDataItem
            {
                PostId = 9001,
                BooruProfile = profile,
                FullImage = new FullImageData { Uri = new Uri(app.Sites.Urls["gelbooru"] + "/img/1/full.mp4"), Width = 1280, Height = 720 },
                Thumbnail = new ThumbnailImageData { Uri = new Uri(app.Sites.Urls["gelbooru"] + "/img/1/preview.jpg"), Width = 150, Height = 84 },
            });
            OpenPost(new ObservableCollection<ImageDataItem> { video }, video);
            await app.WaitFor(() => Device.TopActivity is PostActivity && Shows("llMediaPlayer")
                && Device.Run(() => ((Android.Widget.TextView)Device.FindView("tvCurrent")).Text) == "00:00");
            var player = Device.Run(() => ((PostsFlipViewerAdapter)((ViewPager)Device.FindView("viewPager")).Adapter).GetBinding(0).MediaPlayer);
            // Autoplay follows the settings; the bar shows Pause while the player plays.
            Assert.Equal(player.PlayWhenReady, Shows("btnPause"));
            Assert.NotEqual(player.PlayWhenReady, Shows("btnPlay"));

            // While paused, the bar polls the player on the UI thread, which is then never idle:
            // these two taps do not wait for it.
            if (player.PlayWhenReady)
                Device.Tap("btnPause");
            Assert.False(player.PlayWhenReady);
            Assert.True(Shows("btnPlay") && !Shows("btnPause"));
            Device.Tap("btnPlay");
            Assert.True(player.PlayWhenReady);
            Assert.True(Shows("btnPause") && !Shows("btnPlay"));

            app.Run("tap btnSound");
            Assert.Equal(0f, player.Volume);
            Assert.True(State.SettingsSet.DeviceSettings.IsMuted);
            app.Run("tap btnMute");
            Assert.Equal(1f, player.Volume);
            Assert.False(State.SettingsSet.DeviceSettings.IsMuted);

            app.Run("tap btnForward");
            Assert.Equal(5000, player.CurrentPosition);
            app.Run("seek sbCurrent 2");
            Assert.Equal(2000, player.CurrentPosition);
            app.Run("tap btnBackward");
            Assert.Equal(0, player.CurrentPosition);

            // A moving picture is no wallpaper.
            Assert.Contains("toast: Animated wallpapers are not (yet?) supported!", app.Run("menu SetWallpaper"));

            await BackToMainAsync();
        }

        // Favoriting needs sign-in, Sync, and favourites among what Sync keeps; then the
        // heart saves the post on the back-end, and removing it takes a second tap while the
        // warning shows.
        [Fact]
        public async Task FavoriteButton_NeedsSignInAndSync_ThenSavesAndRemovesAfterConfirmation()
        {
            await app.WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized);
            if (State.ApiService.UserInfo?.IsLoggedIn == true)
                await State.AuthManager.TryLoggingOut();
            var post = await OpenFirstPostAsync();
            Assert.Contains("toast: Please log-in and enable Sync to save Favorites!", app.Run("menu Favorite"));

            var captcha = await State.AuthManager.GetCaptcha();
            var login = await State.AuthManager.TryLoggingInWithCredentials("second", "second-pass", false, captcha.Key, app.Backend.CaptchaAnswer(captcha.Key));
            Assert.True(login.IsSuccessful, login.ErrorMessage);
            Assert.Contains("toast: Please enable Sync to save Favorites!", app.Run("menu Favorite"));
            try
            {
                // What the Sync set-up screen does once a device is chosen: first without
                // favourites among what it syncs, then with them.
                State.ApiService.UserInfo.IsSyncEnabled = true;
                await State.ApiService.SaveSyncSettings(new SyncSettings(SettingsTarget.Cloud));
                await State.ApiService.InitializeSync();
                Assert.Contains("toast: Please allow Sync to save Favorites!", app.Run("menu Favorite"));
                await State.ApiService.SaveSyncSettings(new SyncSettings(SettingsTarget.Favorites));

                var item = post.SelectedItem;
                Assert.False(State.ApiService.HadAlreadyBeenFavorited(item));
                await ShowsMessageAfterAsync("Favorite", "Saving favorite");
                await app.WaitFor(() => State.ApiService.HadAlreadyBeenFavorited(item) && post.IsFavorited);
                State.ApiService.ClearState();
                Assert.NotNull(await State.ApiService.CheckIfAreFavorites(new[] { item }));
                Assert.True(State.ApiService.HadAlreadyBeenFavorited(item));

                await ShowsMessageAfterAsync("Favorite", "Please confirm remove favorite");
                // A tap once the warning is gone asks again; a second one right after removes it.
                await app.WaitFor(() => !Shows("llMessages"));
                Assert.True(post.IsFavorited);
                app.Run("menu Favorite 2");
                await app.WaitFor(() => !State.ApiService.HadAlreadyBeenFavorited(item) && !post.IsFavorited);
                State.ApiService.ClearState();
                Assert.NotNull(await State.ApiService.CheckIfAreFavorites(new[] { item }));
                Assert.False(State.ApiService.HadAlreadyBeenFavorited(item));
            }
            finally
            {
                await State.AuthManager.TryLoggingOut();
                await BackToMainAsync();
            }
        }

        // The galleries a favourite goes to belong to the account: after signing out and in as
        // another user, favourites go to the new user's gallery, not the last one's.
        [Fact]
        public async Task Favorites_AfterSwitchingAccounts_GoToTheNewAccount()
        {
            await app.WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized);
            var item = new ImageDataItem { PostId = 7, BooruProfile = State.SettingsSet.LocalSettings.SelectedBooruProfileItem };
            try
            {
                foreach (var (user, password) in new[] { ("second", "second-pass"), ("tester", "tester-pass") })
                {
                    await State.AuthManager.TryLoggingOut();
                    var captcha = await State.AuthManager.GetCaptcha();
                    Assert.True((await State.AuthManager.TryLoggingInWithCredentials(user, password, false, captcha.Key, app.Backend.CaptchaAnswer(captcha.Key))).IsSuccessful);
                    var added = await State.ApiService.AddPostToFavoritesAsync(item);
                    Assert.True(added.IsSuccessStatusCode, user + ": " + added.Message);
                    Assert.True((await State.ApiService.DeletePostFromFavoritesAsync(item)).IsSuccessStatusCode);
                }
            }
            finally
            {
                await State.AuthManager.TryLoggingOut();
            }
        }

        // The menu shares the post as text naming it with the picture link,
        // copies the link, and sets the loaded picture as wallpaper and as lock screen.
        [Fact]
        public async Task Menu_SharesAndCopiesTheLink_AndSetsWallpaperAndLockScreen()
        {
            var post = await OpenFirstPostAsync();
            var link = post.SelectedItem.FullImage.Uri.AbsoluteUri;

            Device.Menu("ShareLink");
            var notes = new System.Collections.Generic.List<string>();
            await app.WaitFor(() => { notes.AddRange(Device.TakeNotes()); return notes.Any(n => n.StartsWith("share: ")); });
            var share = notes.First(n => n.StartsWith("share: "));
            Assert.Contains(" by ", share);
            Assert.Contains("Post URL: " + post.SelectedItem.PostLink, share);
            Assert.EndsWith(" " + link, share);

            Assert.Contains("toast: URL copied to clipboard", app.Run("menu CopyLinkToClipboard"));
            Assert.Equal(link, await Xamarin.Essentials.Clipboard.GetTextAsync());

            Assert.Contains("toast: Image set as wallpaper!", app.Run("menu SetWallpaper"));
            Assert.Contains("toast: Image set as lock screen!", app.Run("menu SetLockScreen"));

            await BackToMainAsync();
        }

        // The shared text names up to two characters then "and more", the searched ones first,
        // and the artist; without any it says so, and falls back to the source link.
        [Fact]
        public async Task ShareText_NamesCharactersSearchedFirst_AndArtists()
        {
            await app.WaitFor(() => State.TagIdentifier != null);
            var settings = new SettingsSet();
            settings.RuntimeSettings.Tags.Add(new TagReference { CompositeText = "vex" });
            var site = settings.LocalSettings.SelectedBooruProfileItem?.Name ?? settings.LocalSettings.SelectedBooruProfileItem?.FQDN ?? "some site";
            TagReference Tag(string text, TagType type) => new TagReference { CompositeText = text, Type = type };
            var post = new ImageDataItem
            {
                PostLink = "https://site.test/post/1",
                Tags = new System.Collections.Generic.List<TagReference>
                {
                    Tag("mira sol", TagType.Character), Tag("tomo aki", TagType.Character), Tag("ann", TagType.Character),
                    Tag("vex", TagType.Character), Tag("bo kwan", TagType.Artist), Tag("smile", TagType.General),
                },
            };
            Assert.Equal("**vex, mira sol and more** by **bo kwan** at " + site + Environment.NewLine + "Post URL: https://site.test/post/1",
                await State.TagIdentifier.GetSmartShareLink(post, settings));

            var bare = new ImageDataItem { SourceLink = "https://art.test/1", Tags = new System.Collections.Generic.List<TagReference> { Tag("smile", TagType.General) } };
            Assert.Equal("Work by an unknown artist at " + site + Environment.NewLine + "Source URL: https://art.test/1",
                await State.TagIdentifier.GetSmartShareLink(bare, settings));
        }

        // A report needs a reason; with one chosen it reaches the back-end with the post
        // and the device, and the screen closes back to the post.
        [Fact]
        public async Task Report_NeedsAReason_ThenReachesTheBackEnd()
        {
            var post = await OpenFirstPostAsync();
            var postId = post.SelectedItem.PostId;
            var before = app.Backend.Reports.Count;

            app.Run("menu ReportInappropriateContent");
            await app.WaitFor(() => Device.TopActivity is InappropriateContentReportActivity);
            Assert.Contains("toast: Please fill the reason for the report!", app.Run("tap btnSubmitReport"));
            // Going back from a listed reason to Other empties the reason.
            app.Run("tap rbViolence", "tap rbOther");
            Assert.Contains("toast: Please fill the reason for the report!", app.Run("tap btnSubmitReport"));
            app.Run("type etOther too much blood");
            Assert.Contains("toast: Report has been successfully submitted!", app.Run("tap btnSubmitReport"));
            await app.WaitFor(() => Device.TopActivity is PostActivity && app.Backend.Reports.Count > before);

            var report = app.Backend.Reports.Last();
            Assert.Equal(postId, report.PostId);
            Assert.Equal("too much blood", report.Reason);
            Assert.Equal(State.AppInfo.GetDeviceId(Device.TopActivity.ContentResolver), report.DeviceId);
            Assert.Contains(postId.ToString(), report.Json);

            await BackToMainAsync();
        }
    }
}
