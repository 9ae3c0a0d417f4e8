using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Servers.Booru;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

namespace BooruNav.Tests
{
    // Each app here runs in a launcher process of its own, against servers in this process: the
    // app's state is static, so only a new process on the same data folder restarts it.
    public class SettingsTests
    {
        // The launcher (example/Launcher) on a data folder, driven line by line as its README says;
        // the pairs given after the port override its environment.
        internal sealed class Launcher : IDisposable
        {
            const string LastHelpLine = "  dialog 1/2/3 presses the positive/negative/neutral button.";
            readonly Process process;

            public Launcher(string dataFolder, int backendPort, params (string Name, string Value)[] environment)
            {
                var start = new ProcessStartInfo("dotnet")
                {
                    ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Launcher.dll"), "--data", dataFolder },
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                start.Environment["BOORUNAV_API_URL"] = start.Environment["BOORUNAV_FALLBACK_API_URL"] = $"https://127.0.0.1:{backendPort}/api";
                start.Environment["BOORUNAV_SITE_URL"] = $"https://127.0.0.1:{backendPort}/";
                // The first-run profile names an outside host; its requests end at a dead local proxy.
                start.Environment["HTTP_PROXY"] = start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:9";
                start.Environment["NO_PROXY"] = "127.0.0.1";
                foreach (var (name, value) in environment)
                    start.Environment[name] = value;
                process = Process.Start(start);
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                Run("show");
            }

            // One command; returns the screen it answers with.
            public string Run(string command)
            {
                process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("help");
                var screen = new StringBuilder();
                for (string line; (line = process.StandardOutput.ReadLine()) != LastHelpLine;)
                    screen.AppendLine(line ?? throw new InvalidOperationException("the launcher ended: " + screen));
                Assert.DoesNotContain("error:", screen.ToString());
                return screen.ToString();
            }

            public string WaitFor(string text, int seconds = 60)
            {
                for (var deadline = DateTime.Now.AddSeconds(seconds); ; )
                {
                    var screen = Run("show");
                    if (screen.Contains(text))
                        return screen;
                    Assert.True(DateTime.Now < deadline, "timed out waiting for " + text + ":\n" + screen);
                }
            }

            // A fresh install asks for the storage permission on its first start: Grant, as a user does.
            public void GrantAndWaitForMain()
            {
                WaitFor("btn_prompt_action_2 Button \"Grant\"");
                Run("tap btn_prompt_action_2");
                WaitFor("activity MainActivity");
            }

            public void Dispose()
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                    process.Kill(true);
                process.Dispose();
            }
        }

        // The settings screen opens from the main screen's menu; a change saved
        // there is read back after the app restarts, while one left with Back is not.
        [Fact]
        public async Task SavedChangeIsReadBackAfterRestart_DiscardedOneIsNot()
        {
            var port = AppFixture.FreePort();
            await using var backend = await BackendServer.StartAsync(port);
            var dataFolder = Path.Combine(Path.GetTempPath(), "boorunav-settings-" + Guid.NewGuid());

            using (var app = new Launcher(dataFolder, port))
            {
                app.GrantAndWaitForMain();
                Assert.StartsWith("activity SettingsActivity", app.Run("menu action_settings"));
                app.Run("tap llBehavior");
                Assert.Contains("cbShowPaginatorDate CheckBox \"[x]", app.Run("tap cbShowPaginatorDate"));
                Assert.StartsWith("activity MainActivity", app.Run("menu action_save"));
                app.Run("menu action_settings");
                Assert.Contains("cbShowPaginatorResolution CheckBox \"[x]", app.Run("tap cbShowPaginatorResolution"));
                Assert.StartsWith("activity MainActivity", app.Run("back"));
            }

            using (var app = new Launcher(dataFolder, port))
            {
                app.WaitFor("activity MainActivity");
                app.Run("menu action_settings");
                var screen = app.Run("tap llBehavior");
                Assert.Contains("cbShowPaginatorDate CheckBox \"[x]", screen);
                Assert.Contains("cbShowPaginatorResolution CheckBox \"[ ]", screen);
            }
        }

        // Another profile picked in Settings changes the site the main screen browses once
        // saved; picked and left with Back, it is neither browsed nor kept after a restart. The
        // profile is for the Rails site, whose handler must read back from the settings.
        [Fact]
        public async Task SwitchingTheProfile_ChangesTheSiteBrowsed_OnlyWhenSaved()
        {
            var port = AppFixture.FreePort();
            await using var backend = await BackendServer.StartAsync(port);
            await using var sites = await BooruSites.StartAsync();
            var dataFolder = Path.Combine(Path.GetTempPath(), "boorunav-settings-" + Guid.NewGuid());

            using (var app = new Launcher(dataFolder, port))
            {
                // A second profile, for the local Rails site, added through the profile editor.
                app.GrantAndWaitForMain();
                foreach (var command in new[] { "menu action_settings", "select spSelectedProfile 1", "tap btnYesIAgree",
                    "type booruprofile_etsitename Local", "type booruprofile_etURL " + new Uri(sites.Urls["rails"]).Authority,
                    "tap booruprofile_btn_compatibility_check" })
                    app.Run(command);
                app.WaitFor("booruprofile_tvstatus TextView \"OK\"");
                app.Run("menu action_save");
                app.Run("select spSelectedProfile 1");
                Assert.Contains("toolbar Toolbar \"Safebooru\"", app.Run("back"));
            }

            using (var app = new Launcher(dataFolder, port))
            {
                // The first-run profile's site is out of reach, the local one answers.
                Assert.Contains("toolbar Toolbar \"Safebooru\"", app.WaitFor("Connection refused"));
                app.Run("menu action_settings");
                app.Run("select spSelectedProfile 1");
                app.Run("menu action_save");
                var screen = app.WaitFor("ThreadSafeImageView");
                Assert.Contains("toolbar Toolbar \"Local\"", screen);
                Assert.DoesNotContain("Connection refused", screen);
            }
        }

        // Subscriber-only options while billing answers unpaid: after a subscription button's
        // purchase flow the theme and grid controls and the subscriber-only check boxes are still
        // disabled or hidden, and the subscription offers still shown.
        [Fact]
        public async Task SubscriberOnlyOptions_StayLockedWhileBillingAnswersUnpaid()
        {
            var port = AppFixture.FreePort();
            await using var backend = await BackendServer.StartAsync(port);
            using var app = new Launcher(Path.Combine(Path.GetTempPath(), "boorunav-settings-" + Guid.NewGuid()), port);
            app.GrantAndWaitForMain();
            app.Run("menu action_settings");
            app.Run("tap btnSubscription_Basic");
            app.Run("wait 2");
            app.Run("back");
            app.Run("menu action_settings");
            app.Run("tap llDisplay");
            var screen = app.Run("tap llBehavior");
            Assert.Contains("spTheme Spinner (disabled)", screen);
            Assert.Contains("sbTGSColumns SeekBar \"0/7\" (disabled)", screen);
            Assert.Contains("cbLoadContentFromLocalIfAvailable CheckBox \"[x] \" (disabled)", screen);
            Assert.DoesNotContain("cbReplaceThumbnailsWithLargerPictures", screen);
            Assert.Contains("btnSubscription_Basic Button", screen);
        }
    }
}
