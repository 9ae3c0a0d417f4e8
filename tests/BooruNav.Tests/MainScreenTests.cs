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
    // The app's start-up state is process-wide, so this runs alone, with the start-up tests, on
    // the app they launched.
    [Collection(nameof(StartupTests))]
    public class MainScreenTests
    {
        readonly FirstLaunch firstLaunch;
        public MainScreenTests(FirstLaunch firstLaunch) => this.firstLaunch = firstLaunch;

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
            await using var sites = await BooruSites.StartAsync(FreePort());

            var device = firstLaunch.Device;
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
