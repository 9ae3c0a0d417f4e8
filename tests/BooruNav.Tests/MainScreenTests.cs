using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using BooruNav.Droid;
using Xunit;

namespace BooruNav.Tests
{
    [Collection(nameof(AppCollection))]
    public class MainScreenTests
    {
        readonly AppFixture app;
        public MainScreenTests(AppFixture app) { this.app = app; }

        // On the device, as the launcher drives it: after start-up the main grid
        // shows the posts of the selected profile, a local booru profile added through Settings
        // takes its place, a tap on a thumbnail opens the post screen, and Set Tags searches by
        // the tag typed.
        [Fact]
        public async Task MainGrid_ShowsLocalBooru_ThumbnailOpensPost_SetTagsSearchesByTag()
        {
            var device = app.Device;
            await app.WaitFor(() => app.Grid()?.Items?.Count > 0);

            // A profile for the local Danbooru site, added and selected in Settings.
            app.Run("menu action_settings", "select spSelectedProfile 1", "tap btnYesIAgree",
                "type booruprofile_etsitename Local", "type booruprofile_etURL " + new Uri(app.Sites.Urls["danbooru"]).Authority,
                "tap booruprofile_btn_compatibility_check");
            await app.WaitFor(() => device.Run(() => ((Android.Widget.TextView)device.FindView("booruprofile_tvstatus")).Text) == "OK");
            app.Run("menu action_save", "select spSelectedProfile 1", "menu action_save");
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
            Assert.Contains("toolbar Toolbar \"Local\"", device.Describe());

            var thumbnail = device.Run(() => ((ViewGroup)((ViewGroup)device.FindView("rvImageGrid")).GetChildAt(0)).GetChildAt(0));
            app.Run("tap " + thumbnail.Id);
            await app.WaitFor(() => device.TopActivity is PostActivity);
            app.Run("back");
            await app.WaitFor(() => device.TopActivity is MainActivity);

            app.Run("menu action_set_tags", "type actv_enter_new_tag fox", "tap btn_add_new_tag", "menu action_set");
            // The grid is emptied and refilled with the posts tagged fox only.
            await app.WaitFor(() => device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0
                && device.Run(() => app.Grid().Items.All(post => post.Tags.Any(tag => tag.Text == "fox"))));
        }
    }
}
