using System;
using System.Threading.Tasks;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using Xunit;

namespace BooruNav.Tests
{
    [Collection(nameof(AppCollection))]
    public class BackendTests
    {
        readonly AppFixture app;
        public BackendTests(AppFixture app) { this.app = app; }

        // Job: a signed-in user favourites a post. The back-end keeps it, and the check the app
        // runs over a loaded page marks that post and not the one beside it.
        [Fact]
        public async Task SignedInUser_FavouritesAPost_AndTheCheckMarksOnlyThatPost()
        {
            var backend = app.Backend;
            await app.WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized);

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
        }
    }
}
