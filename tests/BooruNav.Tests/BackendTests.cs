using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AndroidStandIn;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

namespace BooruNav.Tests
{
    // The app's state is process-wide, so these run one at a time with the start-up tests.
    [Collection(nameof(StartupTests))]
    public class BackendTests
    {
        static async Task WaitFor(Func<bool> condition)
        {
            for (var deadline = DateTime.Now.AddSeconds(30); !condition(); await Task.Delay(50))
                Assert.True(DateTime.Now < deadline, "timed out");
        }

        // Job: a signed-in user favourites a post. The back-end keeps it, and the check the app
        // runs over a loaded page marks that post and not the one beside it.
        [Fact]
        public async Task SignedInUser_FavouritesAPost_AndTheCheckMarksOnlyThatPost()
        {
            await using var backend = await BackendServer.StartAsync();
            Environment.SetEnvironmentVariable("BOORUNAV_API_URL", backend.ApiUrl);
            Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", backend.ApiUrl);
            Environment.SetEnvironmentVariable("BOORUNAV_SITE_URL", backend.BaseUrl);
            // The default booru profile names an outside host: requests to it end at a dead local proxy.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);
            using var device = Device.Start(typeof(State).Assembly, Path.Combine(Path.GetTempPath(), "boorunav-backend-" + Guid.NewGuid()));
            await WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized);

            var captcha = await State.AuthManager.GetCaptcha();
            var login = await State.AuthManager.TryLoggingInWithCredentials("tester", "tester-pass", false, captcha.Key, backend.CaptchaAnswer(captcha.Key));
            Assert.True(login.IsSuccessful, login.ErrorMessage);
            Assert.Equal("tester", State.ApiService.UserInfo.Username);

            var profile = State.SettingsSet.LocalSettings.SelectedBooruProfileItem;
            var favourite = new ImageDataItem { PostId = 42, BooruProfile = profile };
            var added = await State.ApiService.AddPostToFavoritesAsync(favourite);
            Assert.True(added.IsSuccessStatusCode, added.Message);
            Assert.Equal(1, added.Result.AddedPostsCount);

            // A fresh start knows nothing locally: the marks come from the back-end.
            State.ApiService.ClearState();
            var neighbour = new ImageDataItem { PostId = 43, BooruProfile = profile };
            Assert.NotNull(await State.ApiService.CheckIfAreFavorites(new[] { neighbour, favourite }));
            Assert.True(State.ApiService.HadAlreadyBeenFavorited(favourite));
            Assert.False(State.ApiService.HadAlreadyBeenFavorited(neighbour));
            await State.ApplicationEngine.StopAsync();
        }
    }
}
