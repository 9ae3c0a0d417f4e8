using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AndroidStandIn;
using BooruNav.Droid;
using BooruNav.Droid.Adapters;
using Servers;
using Servers.Booru;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

// The app, its settings and the server addresses are process-wide: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BooruNav.Tests
{
    // The app's start-up state is process-wide, so the app starts once for the test process, on
    // the stand-in device, against the local servers; every test that uses it runs in this
    // collection, one at a time, and leaves the app on the main screen.
    [CollectionDefinition(nameof(AppCollection), DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    public sealed class AppFixture : IAsyncLifetime
    {
        public Device Device { get; private set; }
        public Shell Shell { get; private set; }
        public BooruSites Sites { get; private set; }
        public BackendServer Backend { get; private set; }
        internal string FirstStageError, FirstStageAction;
        internal bool LoadCompletedWhileDown;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            LoopbackCertificate.Get();
            var port = FreePort();
            Sites = await BooruSites.StartAsync();
            Environment.SetEnvironmentVariable("BOORUNAV_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_SITE_URL", $"https://127.0.0.1:{port}/");
            // The profile made on first run names safebooru.org: the local Gelbooru-dialect site answers.
            Environment.SetEnvironmentVariable("BOORUNAV_HOST_MAP", "safebooru.org=" + Sites.Urls["gelbooru"]);

            // The first launch finds the back-end down: stage 1 fails and the splash offers Retry
            // (what it shows is kept for StartupTests). Then the back-end starts and Retry is tapped.
            Device = Device.Start(typeof(State).Assembly, Path.Combine(Path.GetTempPath(), "boorunav-app-" + Guid.NewGuid()));
            Shell = new Shell(Device);
            await WaitFor(() => State.SplashViewModel?.IsError == true, 90);
            FirstStageError = State.SplashViewModel.ErrorMessage;
            FirstStageAction = State.SplashViewModel.TaskActions[0].Label;
            LoadCompletedWhileDown = ViewModels.SplashViewModel.IsLoadCompleted;

            // Then, as on a fresh install, the storage permission step: Grant, as a user does.
            Backend = await BackendServer.StartAsync(port);
            Run("tap btn_error_action_1");
            await WaitFor(() => Device.FindViews("btn_prompt_action_2").Count > 0, 90);
            Run("tap btn_prompt_action_2");
            await WaitFor(() => Device.TopActivity is MainActivity, 90);
        }

        public async Task DisposeAsync()
        {
            Device?.Dispose();
            if (Backend != null)
                await Backend.DisposeAsync();
            if (Sites != null)
                await Sites.DisposeAsync();
        }

        // Runs launcher commands; each waits until the app is idle. Returns the last screen.
        public string Run(params string[] commands)
        {
            string screen = null;
            foreach (var command in commands)
            {
                screen = Shell.Execute(command);
                Assert.DoesNotContain("error:", screen);
            }
            return screen;
        }

        // The main screen's thumbnail grid.
        internal ThumbnailGridAdapter<ViewModels.MainViewModel> Grid() =>
            (ThumbnailGridAdapter<ViewModels.MainViewModel>)Device.Run(() => ((AndroidX.RecyclerView.Widget.RecyclerView)Device.FindView("rvImageGrid")).GetAdapter());

        public async Task WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (var deadline = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(50))
                Assert.True(DateTime.Now < deadline, "timed out: " + Device.Describe() + string.Join(" | ", Device.Errors));
        }
    }
}
