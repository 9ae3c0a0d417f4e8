using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AndroidStandIn;
using BooruNav.Droid;
using BooruNav.Services;
using BooruNav.ViewModels;
using Servers;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

namespace BooruNav.Tests
{
    // The app's start-up state is process-wide, so these tests run alone, after the app's one
    // first launch in this process (FirstLaunch), whichever test class runs first.
    [CollectionDefinition(nameof(StartupTests), DisableParallelization = true)]
    public class StartupCollection : ICollectionFixture<FirstLaunch> { }

    // Job 1 on the device: the app is launched with the back-end down; what the splash shows is
    // kept, then the back-end is started and Retry tapped, and the launch runs until the main
    // screen is up. StartupTests checks what was seen; the other tests of the collection go on
    // with this device, since the app starts only once per process.
    public sealed class FirstLaunch : IAsyncLifetime
    {
        BackendServer backend;
        internal Device Device { get; private set; }
        internal string ErrorMessage, FirstAction;
        internal bool CompletedWhileDown;

        static async Task WaitFor(Func<bool> condition)
        {
            for (var deadline = DateTime.Now.AddSeconds(60); !condition(); await Task.Delay(50))
                if (DateTime.Now > deadline)
                    throw new TimeoutException(Device.Current?.Describe() + string.Join(" | ", Device.Current?.Errors ?? new()));
        }

        public async Task InitializeAsync()
        {
            LoopbackCertificate.Get();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("BOORUNAV_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_SITE_URL", $"https://127.0.0.1:{port}/");
            // The default booru profile names an outside host; its requests end at a dead local
            // proxy instead of leaving the machine.
            System.Net.Http.HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);

            var device = Device = Device.Start(typeof(State).Assembly, Path.Combine(Path.GetTempPath(), "boorunav-startup-" + Guid.NewGuid()));
            await WaitFor(() => State.SplashViewModel?.IsError == true);
            ErrorMessage = State.SplashViewModel.ErrorMessage;
            FirstAction = State.SplashViewModel.TaskActions[0].Label;
            CompletedWhileDown = SplashViewModel.IsLoadCompleted;

            backend = await BackendServer.StartAsync(port);
            device.Tap("btn_error_action_1");
            await WaitFor(() => device.TopActivity is MainActivity);
        }

        public async Task DisposeAsync()
        {
            Device?.Dispose();
            if (backend != null)
                await backend.DisposeAsync();
        }
    }

    [Collection(nameof(StartupTests))]
    public class StartupTests
    {
        readonly FirstLaunch firstLaunch;
        public StartupTests(FirstLaunch firstLaunch) => this.firstLaunch = firstLaunch;

        // With the back-end down the first stage fails with its message and offers Retry; once
        // it is back, Retry resumes there, every stage passes, the load completes, and with
        // nothing saved the restore-failure path opens the main screen.
        [Fact]
        public void FirstLaunch_BackEndDown_FirstStageFails_RetryResumesAndEveryStagePasses()
        {
            Assert.Equal("Failed to connect to the internet", firstLaunch.ErrorMessage);
            Assert.Equal("Retry", firstLaunch.FirstAction);
            Assert.False(firstLaunch.CompletedWhileDown);

            Assert.True(SplashViewModel.IsLoadCompleted);
            Assert.True(State.IsInitialized);
            Assert.NotNull(State.SettingsSet);
            Assert.True(State.NewsManager.NewsFetched);
            Assert.True(State.ApplicationEngine.AttemptedRestore);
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
