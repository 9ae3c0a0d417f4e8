using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BooruNav.Services;
using BooruNav.ViewModels;
using Servers.Booru;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

namespace BooruNav.Tests
{
    [Collection(nameof(AppCollection))]
    public class StartupTests
    {
        readonly AppFixture app;
        public StartupTests(AppFixture app) => this.app = app;

        // First launch (AppFixture): with the back-end down the first stage fails with its
        // message and offers Retry; once it is back, Retry resumes there, every stage passes, the
        // load completes, and with nothing saved the restore-failure path opens the main screen.
        [Fact]
        public void FirstLaunch_BackEndDown_FirstStageFails_RetryResumesAndEveryStagePasses()
        {
            Assert.Equal("Failed to connect to the internet", app.FirstStageError);
            Assert.Equal("Retry", app.FirstStageAction);
            Assert.False(app.LoadCompletedWhileDown);

            Assert.True(SplashViewModel.IsLoadCompleted);
            Assert.True(State.IsInitialized);
            Assert.NotNull(State.SettingsSet);
            Assert.True(State.NewsManager.NewsFetched);
            Assert.True(State.ApplicationEngine.AttemptedRestore);
        }

        // Start-up with one back-end address refusing (nothing listens there) and the other up, either
        // way round: start-up still reaches the main screen.
        [Fact]
        public async Task OneBackEndAddressRefusing_StartUpReachesTheMainScreen()
        {
            var port = AppFixture.FreePort();
            await using var backend = await BackendServer.StartAsync(port);
            var refusing = $"https://127.0.0.1:{AppFixture.FreePort()}/api";
            using var canonicalRefusing = new SettingsTests.Launcher(Path.Combine(Path.GetTempPath(), "boorunav-startup-" + Guid.NewGuid()), port, ("BOORUNAV_API_URL", refusing));
            using var fallbackRefusing = new SettingsTests.Launcher(Path.Combine(Path.GetTempPath(), "boorunav-startup-" + Guid.NewGuid()), port, ("BOORUNAV_FALLBACK_API_URL", refusing));
            canonicalRefusing.GrantAndWaitForMain();
            fallbackRefusing.GrantAndWaitForMain();
        }

        // The canonical address answering an error at once while the fallback is still on its way:
        // the check waits for the fallback and takes it.
        [Fact]
        public async Task CanonicalAnsweringAnError_TheFallbackStillAnsweringIsTaken()
        {
            var port = AppFixture.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var down = context.Request.Url.AbsolutePath.StartsWith("/down/");
                    _ = Task.Run(async () =>
                    {
                        if (!down)
                            await Task.Delay(500);
                        context.Response.StatusCode = down ? 503 : 200;
                        context.Response.Close();
                    });
                }
            });
            var saved = (Environment.GetEnvironmentVariable("BOORUNAV_API_URL"), Environment.GetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL"));
            try
            {
                Environment.SetEnvironmentVariable("BOORUNAV_API_URL", $"http://127.0.0.1:{port}/down/api");
                Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", $"http://127.0.0.1:{port}/up/api");
                await State.AppInfo.RevalidateEndpoints();
                Assert.Equal($"http://127.0.0.1:{port}/up/api", State.AppInfo.ApiUrl);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BOORUNAV_API_URL", saved.Item1);
                Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", saved.Item2);
                await State.AppInfo.RevalidateEndpoints();
            }
        }

        // A fresh install's start asks for the storage permission; Ignore reaches the grid,
        // and then a post's Download saves no file and stays on offer. (Grant is taken by every
        // other start, AppFixture's included, where downloads land.)
        [Fact]
        public async Task StoragePermissionIgnored_GridOpens_ButDownloadSavesNoFile()
        {
            var port = AppFixture.FreePort();
            await using var backend = await BackendServer.StartAsync(port);
            await using var sites = await BooruSites.StartAsync();
            var dataFolder = Path.Combine(Path.GetTempPath(), "boorunav-startup-" + Guid.NewGuid());
            using var launcher = new SettingsTests.Launcher(dataFolder, port, ("BOORUNAV_HOST_MAP", "safebooru.org=" + sites.Urls["gelbooru"]));
            Assert.Contains("tv_prompt_message TextView \"Booru Nav needs permissions to download pictures\"", launcher.WaitFor("btn_prompt_action_1 Button \"Ignore\""));
            launcher.Run("tap btn_prompt_action_1");
            var thumbnail = Regex.Match(launcher.WaitFor("ThreadSafeImageView"), @"(\d+) ThreadSafeImageView").Groups[1].Value;
            Assert.StartsWith("activity PostActivity", launcher.Run("tap " + thumbnail));
            launcher.Run("menu Download");
            Assert.Contains("menu Download \"Download\"\n", launcher.Run("wait 1").Replace("\r", ""));
            Assert.False(Directory.Exists(Path.Combine(dataFolder, "external")) && Directory.EnumerateFiles(Path.Combine(dataFolder, "external"), "*", SearchOption.AllDirectories).Any());
        }

        // Pumps the scheduler the way the engine loop does until the condition holds.
        static async Task PumpUntil(Func<bool> condition)
        {
            for (var deadline = DateTime.Now.AddSeconds(10); !condition(); await Task.Delay(10))
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                await OperationsManager.ExecuteIfPendingAndNotBusy();
            }
        }

        // The start-up runs as one long queued operation while the splash watchers queue under
        // another key: one key is served in order, one at a time, and never blocks another key.
        [Fact]
        public async Task QueuedOperations_RunInOrderPerKey_AndKeysDoNotBlockEachOther()
        {
            var log = new List<string>();
            var release = new TaskCompletionSource();
            OperationsManager.AddQueuedPendingOperation("a", null, null, async (s, p) => { lock (log) log.Add("a1"); await release.Task; });
            OperationsManager.AddQueuedPendingOperation("a", null, null, (s, p) => { lock (log) log.Add("a2"); return Task.CompletedTask; });
            OperationsManager.AddQueuedPendingOperation("b", null, null, (s, p) => { lock (log) log.Add("b1"); return Task.CompletedTask; });

            await PumpUntil(() => { lock (log) return log.Contains("a1") && log.Contains("b1"); });
            await Task.Delay(50);
            await OperationsManager.ExecuteIfPendingAndNotBusy();
            lock (log) Assert.DoesNotContain("a2", log);

            release.SetResult();
            await PumpUntil(() => { lock (log) return log.Contains("a2"); });
        }

        // A failing operation must not keep its queue blocked.
        [Fact]
        public async Task QueuedOperation_ThatThrows_FreesItsQueue()
        {
            var ran = false;
            OperationsManager.AddQueuedPendingOperation("c", null, null, (s, p) => throw new InvalidOperationException());
            OperationsManager.AddQueuedPendingOperation("c", null, null, (s, p) => { ran = true; return Task.CompletedTask; });
            await PumpUntil(() => ran);
        }

        // A recycled view drops its image request; one already started can't be taken back.
        [Fact]
        public async Task PendingOperation_CanBeCancelledBySenderUntilItStarts()
        {
            var sender = new object();
            var ran = false;
            OperationsManager.AddPendingOperation(sender, null, (s, p) => { ran = true; return Task.CompletedTask; }, 60000);
            Assert.True(OperationsManager.CancelIfHasPendingOperation(sender));
            Assert.False(OperationsManager.CancelIfHasPendingOperation(sender));
            await OperationsManager.ExecuteIfPendingAndNotBusy();
            Assert.False(ran);
        }
    }
}
