using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Widget;
using BooruNav.Droid;
using BooruNav.ViewModels;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Services;
using Xunit;

namespace BooruNav.Tests
{
    // Booru profiles, the content agreement, the app account and Sync, driven on the
    // started app. Each test signs out again and ends on the main screen.
    [Collection(nameof(AppCollection))]
    public class AccountJobsTests
    {
        readonly AppFixture app;
        public AccountJobsTests(AppFixture app) { this.app = app; }

        static readonly FieldInfo CaptchaKey = typeof(LoginViewModel).GetField("captchaKey", BindingFlags.NonPublic | BindingFlags.Instance);

        string Text(string id, int index = 0) => app.Device.Run(() => ((TextView)app.Device.FindView(id, index)).Text);

        System.Collections.ObjectModel.ObservableCollection<BooruProfile> Profiles => State.SettingsSet.CloudSettings.BooruProfiles;

        async Task Ready()
        {
            await app.WaitFor(() => SplashViewModel.IsLoadCompleted && State.IsInitialized && app.Device.TopActivity != null);
            while (app.Device.TopActivity is not MainActivity)
                app.Run("back");
            if (State.ApiService.UserInfo.IsLoggedIn || State.AuthManager.HasElevatedPermissions)
                await State.AuthManager.TryLoggingOut();
        }

        async Task SignIn()
        {
            var captcha = await State.AuthManager.GetCaptcha();
            var login = await State.AuthManager.TryLoggingInWithCredentials("tester", "tester-pass", false, captcha.Key, app.Backend.CaptchaAnswer(captcha.Key));
            Assert.True(login.IsSuccessful, login.ErrorMessage);
        }

        async Task SignOutToMain()
        {
            while (app.Device.TopActivity is not MainActivity)
                app.Run("back");
            await State.AuthManager.TryLoggingOut();
        }

        async Task OpenSyncSetup()
        {
            app.Run("menu action_syncSettings");
            await app.WaitFor(() => app.Device.TopActivity is SyncSetupActivity && app.Device.FindViews("tvName").Count >= 3);
        }

        async Task SignInWithCaptchaOnScreen()
        {
            await app.WaitFor(() => app.Device.TopActivity is LoginActivity);
            var login = (LoginViewModel)State.NavigationStack.Last();
            await app.WaitFor(() => !string.IsNullOrEmpty((string)CaptchaKey.GetValue(login)));
            var key = (string)CaptchaKey.GetValue(login);
            app.Run("type et_username tester", "type et_password tester-pass", "type et_captcha_text " + app.Backend.CaptchaAnswer(key), "tap btn_sign_in");
        }

        // Sync set up as the user goes: Sync in the drawer, "new device", a name, register.
        async Task RegisterThroughScreens(string name)
        {
            await SignIn();
            await OpenSyncSetup();
            app.Run("tap tvName 0");
            await app.WaitFor(() => app.Device.TopActivity is SyncDeviceActivity);
            app.Run("type etRegisterDeviceRequest_Name " + name, "menu mi_registerDevice");
            await app.WaitFor(() => app.Device.TopActivity is SyncSettingsActivity && Text("tvSyncSettings_Name") == name);
        }

        // A profile for the local Danbooru site put at the end of the list, taken out again by
        // the returned action, which also puts back the selection and the agreement.
        Action AddLocalProfile(string name)
        {
            var settings = State.SettingsSet;
            var selected = settings.LocalSettings.SelectedBooruProfileIndex;
            var signed = settings.CloudSettings.UCGAgreementHasBeenSigned;
            var profile = new BooruProfile { Name = name, FQDN = new Uri(app.Sites.Urls["danbooru"]).Authority, Protocols = new List<string> { "http" } };
            profile.BooruAPIHandler = BooruAPIHandlersManager.GetBooruAPIHandlerObjectFor("Danbooru");
            profile.BooruAPIHandler.Initialize(settings, profile);
            Profiles.Add(profile);
            return () =>
            {
                foreach (var added in Profiles.Where(p => p.Name.StartsWith(name)).ToList())
                    Profiles.Remove(added);
                State.SettingsSet.LocalSettings.SelectedBooruProfileIndex = selected;
                State.SettingsSet.CloudSettings.UCGAgreementHasBeenSigned = signed;
                SettingsManager.SaveSettings(State.SettingsSet).Wait();
            };
        }

        // Opens Settings at a spinner entry; the agreement is signed when it is asked for.
        void PickInSettings(int position)
        {
            app.Run("menu action_settings", $"select spSelectedProfile {position}");
            if (app.Device.TopActivity is UserGeneratedContentAgreementActivity)
                app.Run("tap btnYesIAgree");
        }

        // Beside MainScreenTests' add: an address that is up but is no booru fails the
        // check and cannot be saved; typing another address takes the check back to IDLE, a
        // booru there passes it, and changing the address again cancels the pass. Leaving
        // unsaved adds nothing.
        [Fact]
        public async Task AddProfile_NoBooruAtTheAddress_FailsAndCannotBeSaved_AnotherAddressChecksAgain()
        {
            await Ready();
            var count = Profiles.Count;
            PickInSettings(count);
            await app.WaitFor(() => app.Device.TopActivity is BooruProfileActivity);

            app.Run("type booruprofile_etsitename Nope", "type booruprofile_etURL " + new Uri(app.Backend.BaseUrl).Authority,
                "tap booruprofile_btn_compatibility_check");
            await app.WaitFor(() => Text("booruprofile_tvstatus") == "FAILED");
            Assert.Contains("menu action_save \"Save\" (disabled)", app.Run("show"));

            app.Run("type booruprofile_etURL HTTP://" + new Uri(app.Sites.Urls["danbooru"]).Authority);
            Assert.Equal("IDLE", Text("booruprofile_tvstatus"));
            Assert.Equal(new Uri(app.Sites.Urls["danbooru"]).Authority, ((BooruProfileViewModel)State.NavigationStack.Last()).FQDN);
            app.Run("tap booruprofile_btn_compatibility_check");
            await app.WaitFor(() => Text("booruprofile_tvstatus") == "OK");
            Assert.DoesNotContain("(disabled)", app.Run("show").Split('\n').Single(l => l.Contains("menu action_save")));

            // A passed check does not carry over to another address.
            app.Run("type booruprofile_etURL " + new Uri(app.Backend.BaseUrl).Authority);
            Assert.Equal("CANCELLED", Text("booruprofile_tvstatus"));
            Assert.Contains("menu action_save \"Save\" (disabled)", app.Run("show"));

            app.Run("back", "back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            Assert.Equal(count, Profiles.Count);
        }

        // "Edit profile" edits the selected profile in place (the address locked); the
        // site login is kept only when both user name and password are given.
        [Fact]
        public async Task EditProfile_RenamesInPlace_AndKeepsTheSiteLoginOnlyAsAPair()
        {
            await Ready();
            var restore = AddLocalProfile("Mine");
            try
            {
                var index = Profiles.Count - 1;
                State.SettingsSet.LocalSettings.SelectedBooruProfileIndex = index;
                PickInSettings(Profiles.Count + 1);
                await app.WaitFor(() => app.Device.TopActivity is BooruProfileActivity);
                var screen = app.Run("show");
                Assert.StartsWith("activity BooruProfileActivity \"Edit profile\"", screen);
                Assert.Contains("booruprofile_etsitename EditText \"Mine\"", screen);
                Assert.Contains("booruprofile_etURL EditText \"" + new Uri(app.Sites.Urls["danbooru"]).Authority + "\" (disabled)", screen);

                app.Run("type booruprofile_etsitename Mine renamed", "type etUsername alice", "menu action_save");
                await app.WaitFor(() => app.Device.TopActivity is SettingsActivity);
                var handler = (DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.IAuthenticableAPIHandler)Profiles[index].BooruAPIHandler;
                Assert.Equal("Mine renamed", Profiles[index].Name);
                Assert.Null(handler.Username);

                app.Run($"select spSelectedProfile {Profiles.Count + 1}");
                await app.WaitFor(() => app.Device.TopActivity is BooruProfileActivity);
                app.Run("type etUsername alice", "type etPassword secret", "menu action_save");
                await app.WaitFor(() => app.Device.TopActivity is SettingsActivity);
                handler = (DalbeNia.BooruClient.Interfaces.BooruAPIHandlers.IAuthenticableAPIHandler)Profiles[index].BooruAPIHandler;
                Assert.Equal(("alice", "secret"), (handler.Username, handler.Password));
                Assert.Equal(index + 1, Profiles.Count);
                app.Run("back");
                await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            }
            finally
            {
                restore();
            }
        }

        // While the agreement is unsigned, picking another site asks for it. Refusing
        // (or Back) falls back to the default Safebooru; agreeing signs it and keeps the pick, without
        // refusing on the way (which would switch the main grid's site).
        [Theory]
        [InlineData("tap btnYesIAgree")]
        [InlineData("tap btnNoIRefuse")]
        [InlineData("back")]
        public async Task Agreement_RefusedFallsBackToSafebooru_AgreedKeepsThePick(string answer)
        {
            var agree = answer == "tap btnYesIAgree";
            await Ready();
            var restore = AddLocalProfile("Mine");
            try
            {
                State.SettingsSet.CloudSettings.UCGAgreementHasBeenSigned = false;
                var engine = ((MainViewModel)State.NavigationStack.First()).NavigationContext.Engine;
                await app.WaitFor(() => engine.Items.Count > 0);
                var firstPost = engine.Items[0];
                app.Run("menu action_settings", $"select spSelectedProfile {Profiles.Count - 1}");
                await app.WaitFor(() => app.Device.TopActivity is UserGeneratedContentAgreementActivity);

                app.Run(answer);
                await app.WaitFor(() => app.Device.TopActivity is SettingsActivity);
                var settings = State.SettingsViewModel;
                Assert.Equal(agree, settings.SettingsSet.CloudSettings.UCGAgreementHasBeenSigned);
                if (agree)
                {
                    Assert.Equal("Mine", settings.SelectedBooruProfileItem.Name);
                    Assert.False(engine.ResetRequested || engine.IsResetting);
                    Assert.Same(firstPost, engine.Items.FirstOrDefault());
                }
                else
                {
                    Assert.True(SettingsManager.IsDefaultSafebooru(settings.SelectedBooruProfileItem));
                }
                app.Run("back");
                await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            }
            finally
            {
                restore();
            }
        }

        // A wrong captcha answer shows the error and brings a new captcha; the right one
        // signs in, and the drawer swaps Log in for the account's items.
        [Fact]
        public async Task Login_WrongCaptchaShowsErrorAndANewCaptcha_RightAnswerSignsIn()
        {
            await Ready();
            app.Run("menu action_login");
            await app.WaitFor(() => app.Device.TopActivity is LoginActivity);
            var login = (LoginViewModel)State.NavigationStack.Last();
            await app.WaitFor(() => !string.IsNullOrEmpty((string)CaptchaKey.GetValue(login)));
            var firstKey = (string)CaptchaKey.GetValue(login);

            // Without a captcha answer the button sends nothing, so the captcha stays.
            app.Run("type et_username tester", "type et_password tester-pass", "tap btn_sign_in");
            Assert.Equal(firstKey, (string)CaptchaKey.GetValue(login));
            Assert.False(login.HasErrorMessage);

            app.Run("type et_captcha_text wrong", "tap btn_sign_in");
            await app.WaitFor(() => login.HasErrorMessage && !string.IsNullOrEmpty((string)CaptchaKey.GetValue(login)) && (string)CaptchaKey.GetValue(login) != firstKey);
            Assert.Contains("tv_error_message TextView \"", app.Run("show"));
            Assert.False(State.ApiService.UserInfo.IsLoggedIn);

            app.Run("type et_captcha_text " + app.Backend.CaptchaAnswer((string)CaptchaKey.GetValue(login)), "tap btn_sign_in");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && State.ApiService.UserInfo.Username == "tester");
            var drawer = app.Run("menu home");
            Assert.Contains("tvUsername TextView \"tester\"", drawer);
            Assert.Contains("menu action_logout", drawer);
            Assert.Contains("menu action_syncSettings", drawer);
            Assert.DoesNotContain("menu action_login", drawer);
            app.Run("back");
            await SignOutToMain();
        }

        // Restoring the session with a cached user info that cannot be read skips it and
        // still takes the account's info from the back-end, which is cached again.
        [Fact]
        public async Task RestoredSession_UnreadableCachedUserInfo_StillFetchesTheBackEndsInfo()
        {
            await Ready();
            await SignIn();
            try
            {
                await SettingsManager.TrySavingJson("not user info", "___usi", CompressionAlgorithm.GZip);
                await State.AuthManager.LoadCredentials();
                var cached = await SettingsManager.TryLoadingJson<Models.ApiService.UserInfoResponse>("___usi", await SettingsManager.ExistsAsync("___usi"), CompressionAlgorithm.GZip);
                Assert.Equal("tester", cached?.Username);
            }
            finally
            {
                await SignOutToMain();
            }
        }

        // The setup list offers this device as new, an anonymous device and "Do not
        // sync"; "Do not sync" goes back with Sync off; back from "new device" the list still
        // answers, and the anonymous device links at once and opens Sync settings.
        [Fact]
        public async Task SyncSetup_DoNotSyncGoesBack_AfterNewDeviceAndBack_AnonymousDeviceLinksAndOpensSyncSettings()
        {
            await Ready();
            await SignIn();
            app.Run("menu action_syncSettings");
            await app.WaitFor(() => app.Device.TopActivity is SyncSetupActivity && app.Device.FindViews("tvName").Count >= 3);
            var names = app.Device.FindViews("tvName").Select(v => ((TextView)v).Text).ToList();
            Assert.Equal("Do not sync", names.Last());
            app.Run($"tap tvName {names.Count - 1}");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            Assert.False(State.ApiService.IsSyncEnabled);

            app.Run("menu action_syncSettings");
            await app.WaitFor(() => app.Device.TopActivity is SyncSetupActivity && app.Device.FindViews("tvName").Count >= 3);
            names = app.Device.FindViews("tvName").Select(v => ((TextView)v).Text).ToList();
            app.Run("tap tvName 0");
            await app.WaitFor(() => app.Device.TopActivity is SyncDeviceActivity);
            app.Run("back");
            app.Run($"tap tvName {names.IndexOf("Anonymous device")}");
            await app.WaitFor(() => app.Device.TopActivity is SyncSettingsActivity && Text("tvSyncSettings_Name") == "Anonymous device");
            Assert.True(State.ApiService.IsSyncEnabled);
            Assert.Equal(2, app.Device.Activities.Count);
            await SignOutToMain();
        }

        // The setup list from a session without the elevated token (it lives in memory only, so a restart
        // drops it): Sync asks for the login first, then goes on to the setup over the main screen.
        [Fact]
        public async Task SyncItem_WithoutElevatedToken_AsksForLoginThenOpensSetup()
        {
            await Ready();
            await SignIn();
            typeof(DalbeNia.AuthClient.Services.AuthManager).GetField("elevatedToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(State.AuthManager, null);
            app.Run("menu action_syncSettings");
            await SignInWithCaptchaOnScreen();
            await app.WaitFor(() => app.Device.TopActivity is SyncSetupActivity && app.Device.FindViews("tvName").Count >= 3);
            Assert.Equal(new[] { typeof(MainActivity), typeof(SyncSetupActivity) }, app.Device.Activities.Select(a => a.GetType()));
            await SignOutToMain();
        }

        // A blank name is refused by the back-end and the screen stays with Sync off;
        // the name typed then is registered for this device, and Sync settings open over the
        // main screen.
        [Fact]
        public async Task RegisterDevice_BlankNameStays_TypedNameTurnsSyncOnAndOpensSyncSettings()
        {
            await Ready();
            await SignIn();
            await OpenSyncSetup();
            app.Run("tap tvName 0");
            await app.WaitFor(() => app.Device.TopActivity is SyncDeviceActivity);
            var registration = (SettingsSyncDeviceViewModel)State.NavigationStack.Last();
            app.Run("type etRegisterDeviceRequest_Name", "menu mi_registerDevice");
            await app.WaitFor(() => registration.ErrorMessage != "");
            Assert.IsType<SyncDeviceActivity>(app.Device.TopActivity);
            Assert.False(State.ApiService.IsSyncEnabled);

            var name = "Phone " + Guid.NewGuid().ToString("N").Substring(0, 6);
            app.Run("type etRegisterDeviceRequest_Name " + name, "menu mi_registerDevice");
            await app.WaitFor(() => app.Device.TopActivity is SyncSettingsActivity && Text("tvSyncSettings_Name") == name);
            Assert.Equal(new[] { typeof(MainActivity), typeof(SyncSettingsActivity) }, app.Device.Activities.Select(a => a.GetType()));
            Assert.True(State.ApiService.IsSyncEnabled);
            Assert.Equal(name, (await State.ApiService.GetCurrentDeviceRegistrationAsync()).Result.Name);
            await SignOutToMain();
        }

        // "Done" keeps the switches here and on the back-end; "Skip" drops the changes.
        [Fact]
        public async Task SyncSettings_DoneSavesAndPushesTheSwitches_SkipDropsChanges()
        {
            await Ready();
            await RegisterThroughScreens("Tablet");
            await app.WaitFor(() => app.Run("show").Contains("swSyncFavoritePosts Switch \"[x]"));
            app.Run("tap swSyncFavoritePosts", "menu mi_completeSyncSettings");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            await app.WaitFor(() => !State.ApiService.PullSyncSettings().Result.SyncFavoritePosts);
            Assert.False((await State.ApiService.FetchSyncSettings()).SyncFavoritePosts);
            Assert.True((await State.ApiService.FetchSyncSettings()).SyncAppSettings);

            app.Run("menu action_syncSettings");
            await app.WaitFor(() => app.Device.TopActivity is SyncSettingsActivity && app.Run("show").Contains("swSyncFavoritePosts Switch \"[ ]"));
            app.Run("tap swSyncAppSettings", "menu mi_skipSyncSettings");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            Assert.True((await State.ApiService.FetchSyncSettings()).SyncAppSettings);
            Assert.True((await State.ApiService.PullSyncSettings()).SyncAppSettings);
            await SignOutToMain();
        }

        // Unlink asks first; Cancel keeps the device linked, OK signs it out of the
        // account and closes the screen.
        [Fact]
        public async Task UnlinkDevice_CancelKeepsIt_OkSignsTheDeviceOut()
        {
            await Ready();
            await RegisterThroughScreens("Laptop");
            app.Run("tap btnUnlinkDevice", "dialog 2");
            Assert.IsType<SyncSettingsActivity>(app.Device.TopActivity);
            Assert.True(State.ApiService.IsSyncEnabled);

            app.Run("tap btnUnlinkDevice", "dialog 1");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && !State.ApiService.UserInfo.IsLoggedIn);
            Assert.False(State.AuthManager.HasElevatedPermissions);
            Assert.False(State.ApiService.IsSyncEnabled);
            Assert.Contains("menu action_login", app.Run("menu home"));
            app.Run("back");
        }
    }
}
