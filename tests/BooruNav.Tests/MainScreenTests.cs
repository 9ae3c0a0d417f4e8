using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Views;
using AndroidStandIn;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid;
using BooruNav.Droid.Adapters;
using BooruNav.ViewModels;
using Servers;
using Servers.Booru;
using BackendServer = Servers.Backend.BackendServer;
using Xunit;

namespace BooruNav.Tests
{
    // The app's start-up state is process-wide, so this runs alone, with the start-up tests.
    [Collection(nameof(StartupTests))]
    public class MainScreenTests
    {
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static async Task WaitFor(Device device, Func<bool> condition, int seconds = 60)
        {
            for (var deadline = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(50))
                Assert.True(DateTime.Now < deadline, "timed out: " + device.Describe() + string.Join(" | ", device.Errors));
        }

        static ThumbnailGridAdapter<MainViewModel> Grid(Device device) =>
            (ThumbnailGridAdapter<MainViewModel>)device.Run(() => ((RecyclerView)device.FindView("rvImageGrid")).GetAdapter());

        // Jobs 4, 6 and 10 on the device, as the launcher drives it: after start-up the main grid
        // shows the posts of a local booru profile added through Settings, a tap on a thumbnail
        // opens the post screen, and Set Tags searches by the tag typed.
        [Fact]
        public async Task MainGrid_ShowsLocalBooru_ThumbnailOpensPost_SetTagsSearchesByTag()
        {
            LoopbackCertificate.Get();
            var port = FreePort();
            Environment.SetEnvironmentVariable("BOORUNAV_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL", $"https://127.0.0.1:{port}/api");
            Environment.SetEnvironmentVariable("BOORUNAV_SITE_URL", $"https://127.0.0.1:{port}/");
            // The default profile names an outside host; its requests end at a dead local proxy.
            System.Net.Http.HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);
            await using var backend = await BackendServer.StartAsync(port);
            await using var sites = await BooruSites.StartAsync(FreePort());

            using var device = Device.Start(typeof(State).Assembly, Path.Combine(Path.GetTempPath(), "boorunav-main-" + Guid.NewGuid()));
            await WaitFor(device, () => device.TopActivity is MainActivity);

            // A profile for the local Danbooru site, added and selected in Settings; each command
            // is one the launcher reads, and waits until the app is idle.
            var shell = new Shell(device);
            void Run(params string[] commands) { foreach (var c in commands) Assert.DoesNotContain("error:", shell.Execute(c)); }
            Run("menu action_settings", "select spSelectedProfile 1", "tap btnYesIAgree",
                "type booruprofile_etsitename Local", "type booruprofile_etURL " + new Uri(sites.Urls["danbooru"]).Authority,
                "tap booruprofile_btn_compatibility_check");
            await WaitFor(device, () => device.Run(() => ((Android.Widget.TextView)device.FindView("booruprofile_tvstatus")).Text) == "OK");
            Run("menu action_save", "select spSelectedProfile 1", "menu action_save");
            await WaitFor(device, () => device.TopActivity is MainActivity && Grid(device)?.Items?.Count > 0);
            Assert.Contains("toolbar Toolbar \"Local\"", device.Describe());

            var thumbnail = device.Run(() => ((ViewGroup)((ViewGroup)device.FindView("rvImageGrid")).GetChildAt(0)).GetChildAt(0));
            Run("tap " + thumbnail.Id);
            await WaitFor(device, () => device.TopActivity is PostActivity);
            Run("back");
            await WaitFor(device, () => device.TopActivity is MainActivity);

            Run("menu action_set_tags", "type actv_enter_new_tag fox", "tap btn_add_new_tag", "menu action_set");
            // The grid is emptied and refilled with the posts tagged fox only.
            await WaitFor(device, () => device.TopActivity is MainActivity && Grid(device)?.Items?.Count > 0
                && device.Run(() => Grid(device).Items.All(post => post.Tags.Any(tag => tag.Text == "fox"))));
        }
    }
}
