using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using BooruNav.Droid;
using BooruNav.ViewModels;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using Xunit;

namespace BooruNav.Tests
{
    // Set Tags, View Tags and the tag-suggestion rules, on the running app.
    [Collection(nameof(AppCollection))]
    public class TagsJobsTests
    {
        readonly AppFixture app;
        public TagsJobsTests(AppFixture app) { this.app = app; }

        T TopViewModel<T>() => (T)(object)State.NavigationStack.Last();

        // The row of a tag in the Set Tags / View Tags list, found by the text its button shows.
        LinearLayout Row(string list, string text) => app.Device.Run(() =>
        {
            var listView = (ViewGroup)app.Device.FindView(list);
            return Enumerable.Range(0, listView.ChildCount).Select(i => listView.GetChildAt(i)).OfType<LinearLayout>()
                .FirstOrDefault(row => Enumerable.Range(0, row.ChildCount).Select(i => row.GetChildAt(i))
                    .OfType<Button>().Any(b => b.Text == text));
        });

        // Taps a tag's text, then (when given) one of the buttons that appear: 0 is blacklist, 2 delete.
        void TapTag(string list, string text, int? button = null)
        {
            var row = Row(list, text) ?? throw new Exception(text + " not listed: " + app.Device.Describe());
            app.Device.Run(() => Enumerable.Range(0, row.ChildCount).Select(i => row.GetChildAt(i)).OfType<Button>().First(b => b.Text == text).PerformClick());
            app.Device.WaitIdle();
            if (button is int index)
            {
                app.Device.Run(() => row.GetChildAt(index).PerformClick());
                app.Device.WaitIdle();
            }
        }

        List<string> Search() => State.SettingsSet.RuntimeSettings.Tags.Select(t => t.CompositeText).ToList();

        void SetSearch(params string[] tags)
        {
            State.SettingsSet.RuntimeSettings.Tags = new System.Collections.ObjectModel.ObservableCollection<TagReference>(
                tags.Select(t => new TagReference { CompositeText = t }));
            State.SettingsSet.RuntimeSettings.StartFromPage = 0;
        }


        MainViewModel Main() => (MainViewModel)State.NavigationStack.First();

        // Puts a search in force the way Set does, and waits for the grid to refill.
        async Task ApplySearch(params string[] tags)
        {
            SetSearch(tags);
            State.ApplicationEngine.ChainPerformFastBooruAPISwitching(Main().NavigationContext.Engine);
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0
                && app.Device.Run(() => app.Grid().Items.All(post => tags.All(tag => post.Tags.Any(t => t.Text == tag)))));
        }

        // The site autocomplete is asked only for sites without a content filter of their own:
        // the first-run profile (safebooru.org, answered by the local Gelbooru-dialect site).
        async Task UseFirstRunProfile()
        {
            if (State.SettingsSet.LocalSettings.SelectedBooruProfileItem.FQDN == "safebooru.org")
                return;
            app.Run("menu action_settings", "select spSelectedProfile 0", "menu action_save");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
        }

        // Tags are selected, excluded with "-", removed one by one and all at once (an
        // excluded tag stays, the page goes back to the first); "No tags" shows once the list is
        // empty; leaving with Back keeps the saved search as it was.
        [Fact]
        public async Task SetTags_EditList_SelectExcludeRemoveClear()
        {
            SetSearch("fox");
            // The keyboard's Next key adds as the Add button does.
            app.Run("menu action_set_tags", "type actv_enter_new_tag Long_Hair ", "tap btn_add_new_tag",
                "type actv_enter_new_tag night", "enter actv_enter_new_tag");
            var vm = TopViewModel<SetTagsViewModel>();
            Assert.Equal(new[] { "fox", "long hair", "night" }, vm.CurrentlyUsingTags.Select(t => t.CompositeText).OrderBy(t => t));

            TapTag("lvCurrentlyUsingTags", "night", 0);
            Assert.NotNull(Row("lvCurrentlyUsingTags", "-night"));
            TapTag("lvCurrentlyUsingTags", "long hair", 2);
            Assert.Null(Row("lvCurrentlyUsingTags", "long hair"));

            app.Device.Run(() => vm.StartFromPage = 7);
            app.Run("tap btn_remove_all_tags");
            Assert.Equal(new[] { "-night" }, vm.CurrentlyUsingTags.Select(t => t.CompositeText));
            Assert.Equal(0, vm.StartFromPage);
            TapTag("lvCurrentlyUsingTags", "-night", 2);
            // Only the content filter's read-only rating tag, if the site has one, is left.
            Assert.Equal(vm.ViewingTags.Count == 0, app.Run("show").Contains("tv_no_tags"));

            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
            Assert.Equal(new[] { "fox" }, Search());
        }

        // A typed tag takes its type from the site's tag bundle by its whole name: "star" only
        // begins "star harbor", a copyright, and is left unidentified.
        [Fact]
        public async Task SetTags_TypedTag_TakesTheTypeOfTheSameNameOnly()
        {
            SetSearch();
            app.Run("menu action_set_tags", "type actv_enter_new_tag night", "enter actv_enter_new_tag",
                "type actv_enter_new_tag star", "enter actv_enter_new_tag");
            var vm = TopViewModel<SetTagsViewModel>();
            TagType Type(string text) => app.Device.Run(() => vm.CurrentlyUsingTags.Single(t => t.CompositeText == text).Type);
            await app.WaitFor(() => Type("night") == TagType.General && Type("star") != TagType.Unknown);
            Assert.Equal(TagType.UnknownI, Type("star"));
            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
        }

        // The page is typed (counted from 1) or dragged on the slider in 200-page
        // windows, the input mode is remembered, Zero page resets it, and the search starts there.
        [Fact]
        public async Task SetTags_ChooseStartPage_TextSliderZero_SearchStartsThere()
        {
            var slider = State.SettingsSet.DeviceSettings.UsePagingSlider;
            SetSearch();
            app.Run("menu action_set_tags");
            var vm = TopViewModel<SetTagsViewModel>();
            if (slider)
                app.Run("tap iv_change_to_textinput");
            Assert.False(State.SettingsSet.DeviceSettings.UsePagingSlider);

            app.Run("type et_start_from_page 451");
            Assert.Equal((450, 400, 599), (vm.StartFromPage, vm.MinPage, vm.MaxPage));
            var screen = app.Run("tap iv_change_to_seekbar");
            Assert.True(State.SettingsSet.DeviceSettings.UsePagingSlider);
            Assert.Contains("skb_start_from_page SeekBar \"50/199\"", screen);
            app.Run("seek skb_start_from_page 10");
            Assert.Equal(410, vm.StartFromPage);
            app.Run("tap btn_zero_page");
            Assert.Equal((0, 0, 399), (vm.StartFromPage, vm.MinPage, vm.MaxPage));

            app.Run("seek skb_start_from_page 1", "menu action_set");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0);
            Assert.Equal(1, State.SettingsSet.RuntimeSettings.StartFromPage);
            Assert.Equal(1, app.Device.Run(() => app.Grid().Items.First().PageNumber));

            State.SettingsSet.DeviceSettings.UsePagingSlider = slider;
            await ApplySearch();
        }

        // Set saves the edited list (an excluded tag included) and the page, counts the
        // new tags in the history, and the grid reloads with the posts of the new search.
        [Fact]
        public async Task SetTags_Set_RunsTheSearch_AndCountsNewTagsInHistory()
        {
            await ApplySearch("fox");
            app.Run("menu action_set_tags", "tap btn_remove_all_tags", "type actv_enter_new_tag long_hair", "tap btn_add_new_tag",
                "type actv_enter_new_tag night", "tap btn_add_new_tag");
            TapTag("lvCurrentlyUsingTags", "night", 0);
            app.Run("menu action_set");

            await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0
                && app.Device.Run(() => app.Grid().Items.All(post => post.Tags.Any(t => t.Text == "long hair") && !post.Tags.Any(t => t.Text == "night"))));
            Assert.Equal(new[] { "-night", "long hair" }, Search().OrderBy(t => t));
            Assert.Equal(0, State.SettingsSet.RuntimeSettings.StartFromPage);
            Assert.Contains(TagsHistoryManager.GetTagRecordsForInput("long", 5), r => r.Text == "long hair");
        }

        // From a post, View Tags lists its tags with the search's own preselected; a tag
        // of the post is selected, the search tag deselected, and Set returns to the one main
        // screen with a new search from page 0.
        [Fact]
        public async Task ViewTags_SearchByPostTags_ReturnsToMainWithNewSearch()
        {
            await ApplySearch("fox");
            State.SettingsSet.RuntimeSettings.StartFromPage = 3;
            var thumbnail = app.Device.Run(() => ((ViewGroup)((ViewGroup)app.Device.FindView("rvImageGrid")).GetChildAt(0)).GetChildAt(0));
            app.Run("tap " + thumbnail.Id);
            await app.WaitFor(() => app.Device.TopActivity is PostActivity);
            var post = TopViewModel<PostViewModel>().SelectedItem;
            var other = post.Tags.Select(t => t.Text).First(t => t != "fox");

            app.Run("menu ViewTags");
            await app.WaitFor(() => app.Device.TopActivity is ViewTagsActivity);
            var vm = TopViewModel<ViewTagsViewModel>();
            Assert.Equal(new[] { "fox" }, vm.CurrentlyUsingTags.Select(t => t.CompositeText));
            Assert.Superset(post.Tags.Select(t => t.CompositeText).ToHashSet(), vm.ViewingTags.Where(t => !t.IsReadOnly && !t.IsTagSeparator).Select(t => t.CompositeText).ToHashSet());

            TapTag("lvTags", other);
            TapTag("lvTags", "fox", 2);
            Assert.Equal(new[] { other }, vm.CurrentlyUsingTags.Select(t => t.CompositeText));
            app.Run("menu action_set");

            await app.WaitFor(() => app.Device.TopActivity is MainActivity && app.Grid()?.Items?.Count > 0
                && app.Device.Run(() => app.Grid().Items.All(p => p.Tags.Any(t => t.Text == other))));
            Assert.Single(app.Device.Activities);
            Assert.Single(State.NavigationStack);
            Assert.Equal(new[] { other }, Search());
            Assert.Equal(0, State.SettingsSet.RuntimeSettings.StartFromPage);
        }

        // Search suggestions: typing offers tags from the history and, without a suggestion
        // server for the site, from the site's own autocomplete; picking one adds it.
        [Fact]
        public async Task SetTags_Suggestions_FromHistoryAndSite_PickAdds()
        {
            await UseFirstRunProfile();
            SetSearch();
            TagsHistoryManager.AddToUsageCountOf(new TagReference { CompositeText = "flower" });
            app.Run("menu action_set_tags", "type actv_enter_new_tag f");
            var vm = TopViewModel<SetTagsViewModel>();
            await app.WaitFor(() => app.Device.Run(() => vm.TagSuggestions.Select(t => t.Text).ToList()) is var texts
                && texts.FirstOrDefault() == "flower" && texts.Contains("fox"));

            var position = app.Device.Run(() => vm.TagSuggestions.Select(t => t.Text).ToList().IndexOf("fox"));
            app.Run("select actv_enter_new_tag " + position);
            Assert.Equal(new[] { "fox" }, vm.CurrentlyUsingTags.Select(t => t.CompositeText));
            // The site is asked for what the history does not hold.
            app.Run("type actv_enter_new_tag bl");
            await app.WaitFor(() => app.Device.Run(() => vm.TagSuggestions.Any(t => t.Text == "blue sky")));
            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
        }

        // When the back-end has a suggestion server for the site, a user without a subscription
        // gets its suggestions (tags seen with the typed one, not only those it starts with) in
        // place of the site's, and tags already in the list are not offered.
        [Fact]
        public async Task SetTags_Suggestions_FromBackendServer_LeaveOutTagsInUse()
        {
            var fqdn = State.SettingsSet.LocalSettings.SelectedBooruProfileItem.FQDN;
            var key = fqdn.GetChecksumFor(ChecksumAlgorithm.MD5);
            app.Backend.AddBoorus(new[] { (fqdn, "Danbooru") });
            State.NewsManager.AvailableTagsSuggestionsServers[key] = app.Backend.ApiUrl + "/tags";
            try
            {
                SetSearch("highres");
                app.Run("menu action_set_tags", "type actv_enter_new_tag fox");
                var vm = TopViewModel<SetTagsViewModel>();
                await app.WaitFor(() => app.Device.Run(() => vm.TagSuggestions.Any(t => !t.Text.StartsWith("fox"))));
                Assert.DoesNotContain(app.Device.Run(() => vm.TagSuggestions.ToList()), t => t.Text == "highres");
            }
            finally
            {
                State.NewsManager.AvailableTagsSuggestionsServers.Remove(key);
                app.Run("back");
            }
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
        }

        // The content filter's rating tag is listed read-only on both tag screens: it takes no
        // selection, survives Remove all, and is never written into the search.
        [Fact]
        public void RatingTag_ReadOnly_NotSelectable_KeptByRemoveAll_NotSaved()
        {
            SetSearch("fox");
            var settings = new SettingsSet();
            settings.CloudSettings.SharedBoorusSettings.ContentFilter = StandardContentFilter.Safe;
            var profile = new BooruProfile { Name = "d", FQDN = "127.0.0.1", BooruAPIHandler = BooruAPIHandlersManager.GetBooruAPIHandlerObjectFor("Danbooru") };
            profile.BooruAPIHandler.Initialize(settings, profile);
            NavigationContext Context() => new NavigationContext { Engine = new NavigationEngine(null, isBoundToSettings: false, canRun: false) { BooruProfile = profile } };

            app.Device.Run(() =>
            {
                var setTags = new SetTagsViewModel();
                Assert.True(setTags.Activate<SetTagsViewModel>(Context(), _ => true));
                var rating = Assert.Single(setTags.ViewingTags, t => t.IsReadOnly && !t.IsTagSeparator);
                Assert.Equal("rating:safe", rating.CompositeText);
                Assert.False(setTags.SelectTagCommand.CanExecute(rating));
                setTags.RemoveAllTagsCommand.Execute(null);
                Assert.Equal(new[] { "rating:safe" }, setTags.ViewingTags.Where(t => !t.IsTagSeparator).Select(t => t.CompositeText));
                Assert.Empty(setTags.CurrentlyUsingTags);

                var post = new ImageDataItem { Tags = new List<TagReference> { new TagReference { CompositeText = "night" } } };
                var viewTags = new ViewTagsViewModel();
                var context = Context();
                context.SelectedItem = post;
                Assert.True(viewTags.Activate<ViewTagsViewModel>(context, _ => true));
                rating = Assert.Single(viewTags.ViewingTags, t => t.IsReadOnly && !t.IsTagSeparator);
                Assert.False(viewTags.SelectTagCommand.CanExecute(rating));
                viewTags.RemoveAllTagsCommand.Execute(null);
                Assert.True(rating.IsSelected);
                Assert.Empty(viewTags.CurrentlyUsingTags);
            });
        }

        // A suggestion whose row the drop-down never built (the field has no focus) can still be
        // typed later by the tag identifier: its row is built with the type when shown, and
        // follows the type from then on.
        [Fact]
        public async Task Suggestion_TypedWhileItsRowIsNotBuilt_DoesNoHarm()
        {
            app.Run("menu action_set_tags");
            var vm = TopViewModel<SetTagsViewModel>();
            app.Device.Run(() =>
            {
                var tag = new TagReference { CompositeText = "zz" };
                vm.TagSuggestions.SmartReplace(new[] { tag });
                vm.TagSuggestions.NotifyUpdated();
                tag.Type = TagType.Artist;

                // Once shown, the row follows later changes of type.
                var field = (AutoCompleteTextView)app.Device.FindView("actv_enter_new_tag");
                var row = (ViewGroup)field.Adapter.GetView(0, null, new ListView(field.Context));
                tag.Type = TagType.Character;
                Assert.Equal(tag.BackgroundColor, ((TextView)row.GetChildAt(0)).CurrentTextColor);
            });
            app.Run("back");
            await app.WaitFor(() => app.Device.TopActivity is MainActivity);
        }
    }
}
